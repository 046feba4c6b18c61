// Stand-in of the Cairo binding the game ships (GtkSharp CairoSharp shape). Nothing is drawn: a Context
// only follows the path and counts strokes and fills whose path reaches the surface.
using System;

namespace Cairo
{
    public enum Format { Argb32 }

    public abstract class Surface : IDisposable
    {
        public virtual void Dispose() { }
    }

    public class ImageSurface : Surface
    {
        public readonly int Width;
        public readonly int Height;

        public ImageSurface(Format format, int width, int height)
        {
            Width = width;
            Height = height;
        }
    }

    public class Context : IDisposable
    {
        private readonly ImageSurface surface;
        private double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
        public int VisibleMarks;

        public Context(Surface surface)
        {
            this.surface = surface as ImageSurface;
        }

        public double LineWidth { get; set; } = 2;

        public void Save() { }
        public void Restore() { }
        public void SetSourceRGBA(double r, double g, double b, double a) { }

        public void Rectangle(double x, double y, double width, double height)
        {
            AddPoint(x, y);
            AddPoint(x + width, y + height);
        }

        public void MoveTo(double x, double y) => AddPoint(x, y);
        public void LineTo(double x, double y) => AddPoint(x, y);

        public void FillPreserve() => Mark();

        public void Stroke()
        {
            Mark();
            minX = minY = double.MaxValue;
            maxX = maxY = double.MinValue;
        }

        private void AddPoint(double x, double y)
        {
            minX = Math.Min(minX, x); minY = Math.Min(minY, y);
            maxX = Math.Max(maxX, x); maxY = Math.Max(maxY, y);
        }

        private void Mark()
        {
            if (surface != null && maxX >= 0 && maxY >= 0 && minX < surface.Width && minY < surface.Height) VisibleMarks++;
        }

        public void Dispose() { }
    }
}
