// Stand-in of the game's GUI API (Vintagestory.API.Client): composer, element helpers and elements the
// mod calls, with the game's signatures. Elements keep their state and handlers so the client stand-in
// can show them and fire them; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Cairo;
using Vintagestory.API.Common;

namespace Vintagestory.API.Client
{
    public delegate void SelectionChangedDelegate(string code, bool selected);
    public delegate void DrawDelegateWithBounds(Context ctx, ImageSurface surface, ElementBounds currentBounds);
    public delegate void RenderDelegateWithBounds(float deltaTime, ElementBounds currentBounds);

    public class GuiComposer : IDisposable
    {
        private readonly Dictionary<string, GuiElement> byKey = new();
        private readonly Stack<ElementBounds> parents = new();
        private readonly Stack<ElementBounds> clips = new();
        private bool composed;
        private bool disposed;

        public readonly ElementBounds Bounds;
        public readonly List<GuiElement> Elements = new();

        internal GuiComposer(ElementBounds bounds)
        {
            Bounds = bounds;
        }

        internal GuiComposer Add(GuiElement element, string key)
        {
            if (composed) return this;
            ElementBounds parent = parents.Count > 0 ? parents.Peek() : Bounds;
            if (element.Bounds.ParentBounds == null && element.Bounds != parent) parent.WithChildren(element.Bounds);
            element.ClipBounds = clips.Count > 0 ? clips.Peek() : null;
            Elements.Add(element);
            byKey[key ?? "element-" + Elements.Count] = element;
            return this;
        }

        internal GuiComposer PushClip(ElementBounds bounds)
        {
            if (!composed) clips.Push(bounds);
            return this;
        }

        internal GuiComposer PopClip()
        {
            if (!composed && clips.Count > 0) clips.Pop();
            return this;
        }

        public GuiComposer Compose(bool focusFirstElement = true)
        {
            if (composed) return this;
            composed = true;
            Bounds.CalcWorldBounds();
            foreach (GuiElement element in Elements) element.ComposeElements();
            return this;
        }

        public GuiComposer BeginChildElements()
        {
            if (!composed && Elements.Count > 0) parents.Push(Elements[^1].Bounds);
            return this;
        }

        public GuiComposer EndChildElements()
        {
            if (!composed && parents.Count > 0) parents.Pop();
            return this;
        }

        public void OnMouseWheel(MouseWheelEventArgs mouse)
        {
            foreach (GuiElement element in Elements)
            {
                if (mouse.IsHandled) return;
                element.OnMouseWheel(mouse);
            }
        }

        public GuiElement GetElement(string key) => byKey.TryGetValue(key, out GuiElement element) ? element : null;

        /// <summary>One frame of the composer's interactive elements; the client runs it while the dialog is open.</summary>
        public void Render(float deltaTime)
        {
            if (disposed) return;
            foreach (GuiElement element in Elements) element.RenderInteractiveElements(deltaTime);
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            foreach (GuiElement element in Elements) element.Dispose();
        }
    }

    public class GuiElement : IDisposable
    {
        public ElementBounds Bounds;
        /// <summary>The scissor the element was added under (BeginClip), null outside one.</summary>
        public ElementBounds ClipBounds;

        public GuiElement(ElementBounds bounds)
        {
            Bounds = bounds;
        }

        public virtual void ComposeElements() { }
        public virtual void RenderInteractiveElements(float deltaTime) { }
        public virtual void OnMouseWheel(MouseWheelEventArgs args) { }
        public virtual void Dispose() { }
    }

    public class GuiElementControl : GuiElement
    {
        public GuiElementControl(ElementBounds bounds) : base(bounds) { }
    }

    public class GuiElementTextBase : GuiElementControl
    {
        public string Text = string.Empty;
        public GuiElementTextBase(ElementBounds bounds, string text) : base(bounds) { Text = text ?? string.Empty; }
    }

    public class GuiElementEditableTextBase : GuiElementTextBase
    {
        private readonly Action<string> onTextChanged;

        public GuiElementEditableTextBase(ElementBounds bounds, Action<string> onTextChanged) : base(bounds, string.Empty)
        {
            this.onTextChanged = onTextChanged;
        }

        public void SetValue(string text, bool setCaretPosToEnd = true)
        {
            Text = text ?? string.Empty;
            onTextChanged?.Invoke(Text);
        }
    }

    public class GuiElementTextInput : GuiElementEditableTextBase
    {
        public string PlaceHolderText = string.Empty;
        public GuiElementTextInput(ElementBounds bounds, Action<string> onTextChanged) : base(bounds, onTextChanged) { }
        public void SetPlaceHolderText(string text) => PlaceHolderText = text ?? string.Empty;
    }

    public class GuiElementTextButton : GuiElementTextBase
    {
        private readonly ActionConsumable onClick;
        public GuiElementTextButton(ElementBounds bounds, string text, ActionConsumable onClick) : base(bounds, text) { this.onClick = onClick; }
        public bool Click() => onClick?.Invoke() ?? false;
    }

    public class GuiElementDialogTitleBar : GuiElementTextBase
    {
        private readonly Action onClose;
        public GuiElementDialogTitleBar(ElementBounds bounds, string text, Action onClose) : base(bounds, text) { this.onClose = onClose; }
        public void Close() => onClose?.Invoke();
    }

    public class GuiElementDropDown : GuiElementTextBase
    {
        private readonly SelectionChangedDelegate onSelectionChanged;
        public string[] Values;
        public string[] Names;
        public int SelectedIndex;

        public GuiElementDropDown(ElementBounds bounds, string[] values, string[] names, int selectedIndex, SelectionChangedDelegate onSelectionChanged)
            : base(bounds, names.ElementAtOrDefault(selectedIndex))
        {
            Values = values; Names = names; SelectedIndex = selectedIndex;
            this.onSelectionChanged = onSelectionChanged;
        }

        /// <summary>Text keeps showing the old entry until an index is set.</summary>
        public void SetList(string[] values, string[] names)
        {
            Values = values; Names = names;
        }

        public void SetSelectedIndex(int selectedIndex)
        {
            SelectedIndex = selectedIndex;
            Text = Names.ElementAtOrDefault(selectedIndex) ?? string.Empty;
        }

        /// <summary>A player choosing an entry.</summary>
        public void Select(int index)
        {
            SetSelectedIndex(index);
            onSelectionChanged?.Invoke(Values[index], true);
        }
    }

    public class GuiElementScrollbar : GuiElementControl
    {
        public const float WheelStep = 50;
        private readonly Action<float> onNewScrollbarValue;
        public float VisibleHeight;
        public float TotalHeight;

        public GuiElementScrollbar(ElementBounds bounds, Action<float> onNewScrollbarValue) : base(bounds)
        {
            this.onNewScrollbarValue = onNewScrollbarValue;
        }

        public float CurrentYPosition { get; set; }

        public void SetHeights(float visibleHeight, float totalHeight)
        {
            VisibleHeight = visibleHeight;
            TotalHeight = totalHeight;
            onNewScrollbarValue?.Invoke(CurrentYPosition);
        }

        /// <summary>A player dragging the handle to a content position.</summary>
        public void DragTo(float y)
        {
            CurrentYPosition = Math.Clamp(y, 0, Math.Max(0, TotalHeight - VisibleHeight));
            onNewScrollbarValue?.Invoke(CurrentYPosition);
        }

        public override void OnMouseWheel(MouseWheelEventArgs args)
        {
            DragTo(CurrentYPosition - args.delta * WheelStep);
            args.SetHandled(true);
        }
    }

    public class GuiElementDynamicText : GuiElementTextBase
    {
        public GuiElementDynamicText(ElementBounds bounds, string text) : base(bounds, text) { }
        public void SetNewText(string text, bool autoHeight = false, bool forceRedraw = false, bool async = false) => Text = text ?? string.Empty;
    }

    /// <summary>Draws on its own surface the size of the element, at Compose and on Redraw.</summary>
    public class GuiElementCustomDraw : GuiElement
    {
        private readonly DrawDelegateWithBounds onDraw;
        /// <summary>Strokes and fills of the last draw that landed on the surface.</summary>
        public int VisibleMarks;

        public GuiElementCustomDraw(ElementBounds bounds, DrawDelegateWithBounds onDraw) : base(bounds) { this.onDraw = onDraw; }

        public override void ComposeElements() => Redraw();

        public void Redraw()
        {
            using ImageSurface surface = new(Format.Argb32, (int)Bounds.OuterWidth, (int)Bounds.OuterHeight);
            using Context ctx = new(surface);
            onDraw?.Invoke(ctx, surface, Bounds);
            VisibleMarks = ctx.VisibleMarks;
        }
    }

    public class GuiElementCustomRender : GuiElement
    {
        private readonly RenderDelegateWithBounds onRender;
        public GuiElementCustomRender(ElementBounds bounds, RenderDelegateWithBounds onRender) : base(bounds) { this.onRender = onRender; }
        public override void RenderInteractiveElements(float deltaTime) => onRender?.Invoke(deltaTime, Bounds);
    }

    public class RichTextComponent
    {
        public string DisplayText = string.Empty;
    }

    public class LinkTextComponent : RichTextComponent
    {
        public string Href;
    }

    /// <summary>Splits VTML into text and link components; other tags only style text and are dropped.</summary>
    public class GuiElementRichtext : GuiElement
    {
        private static readonly Regex TokenRegex = new(@"<a\s+href=""(?<href>[^""]*)""\s*>|</a\s*>|<br\s*/?>|<[^>]+>|[^<]+", RegexOptions.IgnoreCase);
        private readonly Action<LinkTextComponent> didClickLink;
        public readonly List<RichTextComponent> Components = new();

        public GuiElementRichtext(ElementBounds bounds, string vtmlCode, Action<LinkTextComponent> didClickLink) : base(bounds)
        {
            this.didClickLink = didClickLink;
            LinkTextComponent link = null;
            foreach (Match token in TokenRegex.Matches(vtmlCode ?? string.Empty))
            {
                string value = token.Value;
                if (token.Groups["href"].Success) Components.Add(link = new LinkTextComponent { Href = WebUtility.HtmlDecode(token.Groups["href"].Value) });
                else if (value.StartsWith("</a", StringComparison.OrdinalIgnoreCase)) link = null;
                else if (value.StartsWith("<br", StringComparison.OrdinalIgnoreCase)) Components.Add(new RichTextComponent { DisplayText = "\n" });
                else if (!value.StartsWith("<")) AddText(link, WebUtility.HtmlDecode(value));
            }
        }

        private void AddText(LinkTextComponent link, string text)
        {
            if (link != null) link.DisplayText += text;
            else Components.Add(new RichTextComponent { DisplayText = text });
        }

        public IEnumerable<LinkTextComponent> Links => Components.OfType<LinkTextComponent>();
        public string PlainText => string.Concat(Components.Select(c => c.DisplayText));

        /// <summary>A player clicking one of this element's links.</summary>
        public void ClickLink(LinkTextComponent link) => didClickLink?.Invoke(link);
    }

    public static partial class GuiComposerHelpers
    {
        public static GuiComposer AddShadedDialogBG(this GuiComposer composer, ElementBounds bounds, bool withTitleBar = true, double strokeWidth = 5, float alpha = 0.75f)
            => composer.Add(new GuiElement(bounds), null);

        public static GuiComposer AddDialogTitleBar(this GuiComposer composer, string text, Action onClose = null, CairoFont font = null, ElementBounds bounds = null, string key = null)
            => composer.Add(new GuiElementDialogTitleBar(bounds ?? ElementBounds.Fixed(0, 0, composer.Bounds.fixedWidth, 31), text, onClose), key);

        public static GuiComposer AddSmallButton(this GuiComposer composer, string text, ActionConsumable onClick, ElementBounds bounds, EnumButtonStyle style = EnumButtonStyle.Normal, string key = null)
            => composer.Add(new GuiElementTextButton(bounds, text, onClick), key);

        public static GuiComposer AddTextInput(this GuiComposer composer, ElementBounds bounds, Action<string> onTextChanged, CairoFont font = null, string key = null)
            => composer.Add(new GuiElementTextInput(bounds, onTextChanged), key);

        public static GuiComposer AddDropDown(this GuiComposer composer, string[] values, string[] names, int selectedIndex, SelectionChangedDelegate onSelectionChanged, ElementBounds bounds, CairoFont font, string key = null)
            => composer.Add(new GuiElementDropDown(bounds, values, names, selectedIndex, onSelectionChanged), key);

        public static GuiComposer AddVerticalScrollbar(this GuiComposer composer, Action<float> onNewScrollbarValue, ElementBounds bounds, string key = null)
            => composer.Add(new GuiElementScrollbar(bounds, onNewScrollbarValue), key);

        public static GuiComposer AddDynamicCustomDraw(this GuiComposer composer, ElementBounds bounds, DrawDelegateWithBounds onDraw, string key = null)
            => composer.Add(new GuiElementCustomDraw(bounds, onDraw), key);

        public static GuiComposer AddRichtext(this GuiComposer composer, string vtmlCode, CairoFont baseFont, ElementBounds bounds, Action<LinkTextComponent> didClickLink, string key = null)
            => composer.Add(new GuiElementRichtext(bounds, vtmlCode, didClickLink), key);

        public static GuiComposer AddCustomRender(this GuiComposer composer, ElementBounds bounds, RenderDelegateWithBounds onRender)
            => composer.Add(new GuiElementCustomRender(bounds, onRender), null);

        public static GuiElementTextInput GetTextInput(this GuiComposer composer, string key) => (GuiElementTextInput)composer.GetElement(key);
        public static GuiElementDropDown GetDropDown(this GuiComposer composer, string key) => (GuiElementDropDown)composer.GetElement(key);
        public static GuiElementScrollbar GetScrollbar(this GuiComposer composer, string key) => (GuiElementScrollbar)composer.GetElement(key);
        public static GuiElementCustomDraw GetCustomDraw(this GuiComposer composer, string key) => (GuiElementCustomDraw)composer.GetElement(key);
    }

    public static class GuiElementDynamicTextHelper
    {
        public static GuiComposer AddDynamicText(this GuiComposer composer, string text, CairoFont font, ElementBounds bounds, string key = null)
            => composer.Add(new GuiElementDynamicText(bounds, text), key);

        public static GuiElementDynamicText GetDynamicText(this GuiComposer composer, string key) => (GuiElementDynamicText)composer.GetElement(key);
    }

    public static class GuiElementInsetHelper
    {
        public static GuiComposer AddInset(this GuiComposer composer, ElementBounds bounds, int depth = 4, float brightness = 0.85f)
            => composer.Add(new GuiElement(bounds), null);
    }

    public static class GuiElementClipHelpler
    {
        public static GuiComposer BeginClip(this GuiComposer composer, ElementBounds bounds)
            => composer.Add(new GuiElement(bounds), null).PushClip(bounds).BeginChildElements();

        public static GuiComposer EndClip(this GuiComposer composer) => composer.PopClip().EndChildElements();
    }
}
