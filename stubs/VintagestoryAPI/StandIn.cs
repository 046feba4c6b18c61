// Stand-in of the game client's side of the API (not part of the game's API assembly): the client API
// object the game hands to mods, its main-thread queue and frame loop, hotkeys, open dialogs, links
// sent to the browser and numbered textures. The client stand-in (stubs/ClientHost) and the tests drive it.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Metrics;
using System.Linq;
using System.Threading;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.StandIn
{
    public sealed class ClientApi : ICoreClientAPI
    {
        private static long httpInUse;
        private static readonly MeterListener HttpListener;
        internal readonly int MainThreadId = Environment.CurrentManagedThreadId;

        /// <summary>Runs before the first client exists, so every HTTP request is counted from its start.</summary>
        static ClientApi()
        {
            HttpListener = StartHttpListener();
        }

        public ClientApi()
        {
            Render = new ClientRender(this);
            Gui = new ClientGui(this);
        }

        public ConsoleLogger Logger { get; } = new();
        public ClientEvents Event { get; } = new();
        public ClientRender Render { get; }
        public ClientGui Gui { get; }
        public ClientInput Input { get; } = new();

        ILogger ICoreAPI.Logger => Logger;
        IEventAPI ICoreAPI.Event => Event;
        IClientEventAPI ICoreClientAPI.Event => Event;
        IRenderAPI ICoreClientAPI.Render => Render;
        IGuiAPI ICoreClientAPI.Gui => Gui;
        IInputAPI ICoreClientAPI.Input => Input;

        /// <summary>One frame: the queued main-thread tasks, then every open dialog's GUI. Returns the tasks run.</summary>
        public int RunFrame(float deltaTime = 1 / 60f)
        {
            int tasks = Event.RunQueued();
            Render.FrameDraws.Clear();
            foreach (GuiDialog dialog in Gui.OpenedGuis.ToList()) dialog.OnRenderGUI(deltaTime);
            return tasks;
        }

        /// <summary>
        /// Runs frames until nothing has happened for the quiet time: no main-thread task and no HTTP
        /// request or response in flight anywhere in the process. Gives up after the limit.
        /// </summary>
        public void RunFramesUntilQuiet(int quietMs = 400, int limitMs = 60000)
        {
            Stopwatch total = Stopwatch.StartNew(), quiet = Stopwatch.StartNew();
            while (quiet.ElapsedMilliseconds < quietMs && total.ElapsedMilliseconds < limitMs)
            {
                if (RunFrame() > 0 || Interlocked.Read(ref httpInUse) > 0) quiet.Restart();
                Thread.Sleep(15);
            }
        }

        private static MeterListener StartHttpListener()
        {
            MeterListener listener = new();
            listener.InstrumentPublished = (instrument, l) =>
            {
                if (instrument.Meter.Name == "System.Net.Http" && instrument.Name is "http.client.active_requests" or "http.client.open_connections") l.EnableMeasurementEvents(instrument);
            };
            // A connection counts while in use: a response's body is read after its request is done.
            listener.SetMeasurementEventCallback<long>((instrument, value, tags, state) =>
            {
                bool inUse = instrument.Name == "http.client.active_requests";
                foreach (KeyValuePair<string, object> tag in tags) inUse |= tag.Key == "http.connection.state" && "active".Equals(tag.Value);
                if (inUse) Interlocked.Add(ref httpInUse, value);
            });
            listener.Start();
            return listener;
        }

        internal void RequireMainThread(string member)
        {
            if (Environment.CurrentManagedThreadId != MainThreadId) throw new InvalidOperationException(member + " called off the main thread");
        }
    }

    public sealed class ConsoleLogger : ILogger
    {
        public readonly List<string> Lines = new();

        public void Warning(string format, params object[] args) => Log("Warning", format, args);
        public void Error(string format, params object[] args) => Log("Error", format, args);

        private void Log(string level, string format, object[] args)
        {
            string line = "[" + level + "] " + (args.Length > 0 ? string.Format(format, args) : format);
            lock (Lines) Lines.Add(line);
            Console.Error.WriteLine(line);
        }
    }

    public sealed class ClientEvents : IClientEventAPI
    {
        private readonly ConcurrentQueue<Action> queue = new();

        public void EnqueueMainThreadTask(Action action, string code) => queue.Enqueue(action);

        internal int RunQueued()
        {
            int count = 0;
            while (queue.TryDequeue(out Action action))
            {
                action();
                count++;
            }
            return count;
        }
    }

    public sealed class ClientInput : IInputAPI
    {
        private readonly Dictionary<string, GlKeys> hotkeys = new();
        private readonly Dictionary<string, ActionConsumable<KeyCombination>> handlers = new();
        public readonly Dictionary<string, string> HotkeyNames = new();

        public int MouseX { get; set; }
        public int MouseY { get; set; }
        public bool MouseWorldInteractAnyway { get; set; }

        public void RegisterHotKey(string hotkeyCode, string name, GlKeys key, HotkeyType type = HotkeyType.CharacterControls, bool altPressed = false, bool ctrlPressed = false, bool shiftPressed = false)
        {
            hotkeys[hotkeyCode] = key;
            HotkeyNames[hotkeyCode] = name;
        }

        public void SetHotKeyHandler(string hotkeyCode, ActionConsumable<KeyCombination> handler) => handlers[hotkeyCode] = handler;

        public GlKeys? HotKey(string hotkeyCode) => hotkeys.TryGetValue(hotkeyCode, out GlKeys key) ? key : null;

        /// <summary>A key press: the handlers of the hotkeys on that key, until one handles it.</summary>
        public bool PressKey(GlKeys key)
        {
            foreach (string code in hotkeys.Where(h => h.Value == key).Select(h => h.Key).ToList())
            {
                if (handlers.TryGetValue(code, out var handler) && handler(new KeyCombination { KeyCode = (int)key })) return true;
            }
            return false;
        }
    }

    public sealed class ClientGui : IGuiAPI
    {
        private readonly ClientApi api;
        private readonly List<GuiDialog> focused = new();
        public readonly List<string> OpenedLinks = new();

        internal ClientGui(ClientApi api)
        {
            this.api = api;
        }

        public IEnumerable<GuiDialog> OpenedGuis => focused.Where(d => d.IsOpened());

        public GuiComposer CreateCompo(string dialogName, ElementBounds bounds) => new(bounds);

        public void RequestFocus(GuiDialog guiDialog)
        {
            focused.Remove(guiDialog);
            focused.Add(guiDialog);
        }

        /// <summary>The game asks the player, then opens the system browser; the stand-in keeps the link.</summary>
        public void OpenLink(string href)
        {
            OpenedLinks.Add(href);
            Console.Error.WriteLine("[Browser] " + href);
        }

        public void DeleteTexture(int textureid) => api.Render.LiveTextures.Remove(textureid);
    }

    public sealed class ClientRender : IRenderAPI
    {
        private readonly ClientApi api;
        private int lastTextureId;
        public readonly HashSet<int> LiveTextures = new();
        /// <summary>Textures drawn in the current frame, with where.</summary>
        public readonly List<(int TextureId, ElementBounds Bounds)> FrameDraws = new();

        internal ClientRender(ClientApi api)
        {
            this.api = api;
        }

        public void Render2DTexture(int textureid, ElementBounds bounds, float z = 50, Vec4f color = null)
        {
            api.RequireMainThread(nameof(Render2DTexture));
            if (LiveTextures.Contains(textureid)) FrameDraws.Add((textureid, bounds));
        }

        public BitmapExternal BitmapCreateFromPng(byte[] pngdata) => new(pngdata, pngdata.Length, api.Logger);

        public void LoadTexture(IBitmap bmp, ref LoadedTexture intoTexture, bool linearMag = false, int clampMode = 0, bool generateMipmaps = false)
        {
            api.RequireMainThread(nameof(LoadTexture));
            if (intoTexture.TextureId != 0) LiveTextures.Remove(intoTexture.TextureId);
            intoTexture.TextureId = ++lastTextureId;
            intoTexture.Width = bmp.Width;
            intoTexture.Height = bmp.Height;
            LiveTextures.Add(intoTexture.TextureId);
        }
    }
}
