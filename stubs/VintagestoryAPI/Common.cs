// Stand-in of the game's API (Vintagestory.API.Common): the members the mod calls, with the game's signatures.
using System;

namespace Vintagestory.API.Common
{
    [Flags]
    public enum EnumAppSide { Server = 1, Client = 2, Universal = Server | Client }

    public delegate bool ActionConsumable();
    public delegate bool ActionConsumable<T>(T t1);

    public abstract class ModSystem
    {
        public virtual bool ShouldLoad(EnumAppSide forSide) => true;
        public virtual void StartClientSide(Vintagestory.API.Client.ICoreClientAPI api) { }
        public virtual void Dispose() { }
    }

    public interface ILogger
    {
        void Warning(string format, params object[] args);
        void Error(string format, params object[] args);
    }

    public interface IEventAPI
    {
        void EnqueueMainThreadTask(Action action, string code);
    }

    public interface ICoreAPI
    {
        ILogger Logger { get; }
        IEventAPI Event { get; }
    }

    public interface IBitmap
    {
        int Width { get; }
        int Height { get; }
        int[] Pixels { get; }
    }

    public abstract class BitmapRef : IDisposable, IBitmap
    {
        public abstract int Width { get; }
        public abstract int Height { get; }
        public abstract int[] Pixels { get; }
        public abstract void Dispose();
    }

    /// <summary>
    /// Reads only the size from a PNG header (no pixels are decoded; nothing is drawn). Data that
    /// is not a PNG is logged and gives a 1x1 bitmap, as the game's decoder does for bad data.
    /// </summary>
    public class BitmapExternal : BitmapRef
    {
        private readonly int width = 1;
        private readonly int height = 1;

        public BitmapExternal(byte[] data, int dataLength, ILogger logger)
        {
            byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
            if (data != null && dataLength >= 24 && data.AsSpan(0, 8).SequenceEqual(signature))
            {
                width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
                height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            }
            else
            {
                logger?.Warning("Unable to decode bitmap of {0} bytes", dataLength);
            }
        }

        public override int Width => width;
        public override int Height => height;
        public override int[] Pixels => new int[width * height];
        public override void Dispose() { }
    }
}

namespace Vintagestory.API.MathTools
{
    public class Vec4f
    {
        public float X, Y, Z, W;

        public Vec4f(float x, float y, float z, float w)
        {
            X = x; Y = y; Z = z; W = w;
        }
    }
}
