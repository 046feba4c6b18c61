// Stand-in of the game's API (Vintagestory.API.Client): the members the mod calls, with the game's
// signatures and the behaviour shared/vsapi-members.md notes for them. Nothing is drawn.
using System;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Client
{
    public interface ICoreClientAPI : ICoreAPI
    {
        new IClientEventAPI Event { get; }
        IRenderAPI Render { get; }
        IGuiAPI Gui { get; }
        IInputAPI Input { get; }
    }

    public interface IClientEventAPI : IEventAPI { }

    public interface IInputAPI
    {
        int MouseX { get; }
        int MouseY { get; }
        bool MouseWorldInteractAnyway { get; set; }
        void RegisterHotKey(string hotkeyCode, string name, GlKeys key, HotkeyType type = HotkeyType.CharacterControls, bool altPressed = false, bool ctrlPressed = false, bool shiftPressed = false);
        void SetHotKeyHandler(string hotkeyCode, ActionConsumable<KeyCombination> handler);
    }

    public interface IGuiAPI
    {
        GuiComposer CreateCompo(string dialogName, ElementBounds bounds);
        void RequestFocus(GuiDialog guiDialog);
        void OpenLink(string href);
        void DeleteTexture(int textureid);
    }

    public interface IRenderAPI
    {
        void Render2DTexture(int textureid, ElementBounds bounds, float z = 50, Vec4f color = null);
        BitmapExternal BitmapCreateFromPng(byte[] pngdata);
        void LoadTexture(IBitmap bmp, ref LoadedTexture intoTexture, bool linearMag = false, int clampMode = 0, bool generateMipmaps = false);
    }

    public enum GlKeys { K = 93 }
    public enum HotkeyType { CharacterControls = 4 }
    public enum EnumDialogType { Dialog, HUD }
    public enum EnumDialogArea { None, CenterMiddle = 6 }
    public enum EnumButtonStyle { None, MainMenu, Normal, Small }

    public class KeyCombination
    {
        public int KeyCode;
    }

    public class LoadedTexture : IDisposable
    {
        private readonly ICoreClientAPI capi;
        public int TextureId;
        public int Width;
        public int Height;

        public LoadedTexture(ICoreClientAPI capi)
        {
            this.capi = capi;
        }

        public virtual void Dispose()
        {
            if (TextureId != 0) capi.Gui.DeleteTexture(TextureId);
            TextureId = 0;
        }
    }

    public class MouseWheelEventArgs
    {
        public int delta;
        public float deltaPrecise;
        public bool IsHandled { get; private set; }
        public void SetHandled(bool value = true) => IsHandled = value;
    }

    public abstract class GuiDialog : IDisposable
    {
        protected ICoreClientAPI capi;
        private GuiComposer singleComposer;
        private bool opened;

        public GuiDialog(ICoreClientAPI capi)
        {
            this.capi = capi;
        }

        public GuiComposer SingleComposer
        {
            get => singleComposer;
            set => singleComposer = value ?? throw new ArgumentNullException(nameof(value));
        }

        public abstract string ToggleKeyCombinationCode { get; }
        public virtual EnumDialogType DialogType => EnumDialogType.Dialog;
        public virtual bool Focusable => true;
        public virtual double InputOrder => 0.5;
        public virtual bool DisableMouseGrab => false;
        public virtual bool PrefersUngrabbedMouse => true;
        public virtual bool CaptureRawMouse() => false;
        public virtual bool CaptureAllInputs() => false;
        public virtual bool ShouldReceiveMouseEvents() => IsOpened();
        public virtual bool ShouldReceiveKeyboardEvents() => opened;
        public virtual bool IsOpened() => opened;

        /// <summary>The stand-in's Gui keeps the dialogs that asked for focus, which is how the client finds open ones.</summary>
        public virtual bool TryOpen()
        {
            if (!opened)
            {
                opened = true;
                capi.Gui.RequestFocus(this);
                OnGuiOpened();
            }
            return true;
        }

        public virtual bool TryClose()
        {
            if (opened)
            {
                opened = false;
                OnGuiClosed();
            }
            return true;
        }

        public virtual void OnGuiOpened() { }
        public virtual void OnGuiClosed() { }
        public virtual void OnMouseWheel(MouseWheelEventArgs args) => singleComposer?.OnMouseWheel(args);

        /// <summary>Run by the client every frame while the dialog is open.</summary>
        public virtual void OnRenderGUI(float deltaTime) => singleComposer?.Render(deltaTime);

        public virtual void Dispose() => singleComposer?.Dispose();
    }

    public class ElementBounds
    {
        public const double ScreenWidth = 1920, ScreenHeight = 1080;
        public ElementBounds ParentBounds;
        public System.Collections.Generic.List<ElementBounds> ChildBounds = new();
        public EnumDialogArea Alignment;
        public double fixedX, fixedY, fixedWidth, fixedHeight;
        private double renderX, renderY;

        public static ElementBounds Fixed(double fixedX, double fixedY, double fixedWidth, double fixedHeight)
            => new ElementBounds { fixedX = fixedX, fixedY = fixedY, fixedWidth = fixedWidth, fixedHeight = fixedHeight };

        public static ElementBounds FixedSize(double fixedWidth, double fixedHeight) => Fixed(0, 0, fixedWidth, fixedHeight);

        public ElementBounds WithAlignment(EnumDialogArea alignment)
        {
            Alignment = alignment;
            return this;
        }

        public ElementBounds WithChildren(params ElementBounds[] bounds)
        {
            foreach (ElementBounds child in bounds)
            {
                child.ParentBounds ??= this;
                ChildBounds.Add(child);
            }
            return this;
        }

        /// <summary>Screen position from the parent's last calculated one; children follow.</summary>
        public virtual void CalcWorldBounds()
        {
            double parentX = ParentBounds?.renderX ?? 0, parentY = ParentBounds?.renderY ?? 0;
            bool centered = ParentBounds == null && Alignment == EnumDialogArea.CenterMiddle;
            renderX = parentX + fixedX + (centered ? (ScreenWidth - OuterWidth) / 2 : 0);
            renderY = parentY + fixedY + (centered ? (ScreenHeight - OuterHeight) / 2 : 0);
            foreach (ElementBounds child in ChildBounds) child.CalcWorldBounds();
        }

        public virtual double absX => renderX;
        public virtual double absY => renderY;
        public virtual double OuterWidth => fixedWidth;
        public virtual double OuterHeight => fixedHeight;
    }

    public class CairoFont : IDisposable
    {
        public double UnscaledFontsize;

        public static CairoFont WhiteSmallText() => new CairoFont { UnscaledFontsize = 16 };
        public static CairoFont WhiteSmallishText() => new CairoFont { UnscaledFontsize = 18 };
        public static CairoFont WhiteMediumText() => new CairoFont { UnscaledFontsize = 20 };
        public static CairoFont WhiteDetailText() => new CairoFont { UnscaledFontsize = 14 };
        public CairoFont Clone() => new CairoFont { UnscaledFontsize = UnscaledFontsize };

        public CairoFont WithFontSize(float fontSize)
        {
            UnscaledFontsize = fontSize;
            return this;
        }

        public void Dispose() { }
    }
}
