// Stand-in of the game client. It loads a mod from its folder as the game does (modinfo.json, the
// ModSystem classes in the mod's assemblies, ShouldLoad for the client, StartClientSide; Dispose on
// quit), then reads a player's input from standard input, one command a line, runs frames until
// nothing happens for a moment, and prints what the open dialog shows.
using System.Reflection;
using System.Text.Json;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.StandIn;

string root = AppContext.BaseDirectory;
while (!File.Exists(Path.Combine(root, "WikiSearch.slnx")) && Path.GetDirectoryName(root) is string up) root = up;
string modFolder = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine(root, "src", "bin", "Debug", "net8.0"));

using JsonDocument modInfo = JsonDocument.Parse(File.ReadAllText(Path.Combine(modFolder, "modinfo.json")));
string Info(string name) => modInfo.RootElement.EnumerateObject().FirstOrDefault(p => p.NameEquals(name) || p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).Value.ToString();
Console.WriteLine($"Mod {Info("modid")} {Info("version")} ({Info("type")}, side {Info("side")}) from {modFolder}");

ClientApi api = new();
HashSet<string> loaded = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetName().Name!).ToHashSet();
List<ModSystem> systems = new();
foreach (string dll in Directory.GetFiles(modFolder, "*.dll").Where(f => !loaded.Contains(Path.GetFileNameWithoutExtension(f))))
{
    foreach (Type type in Assembly.LoadFrom(dll).GetTypes().Where(t => t.IsSubclassOf(typeof(ModSystem)) && !t.IsAbstract))
    {
        ModSystem system = (ModSystem)Activator.CreateInstance(type)!;
        bool load = system.ShouldLoad(EnumAppSide.Client);
        Console.WriteLine($"ModSystem {type.FullName}: {(load ? "started" : "not for the client")}");
        if (!load) continue;
        system.StartClientSide(api);
        systems.Add(system);
    }
}
foreach ((string code, string name) in api.Input.HotkeyNames) Console.WriteLine($"Hotkey {api.Input.HotKey(code)}: {code} ({name})");
Console.WriteLine("Commands: key K | type <text> | click <button: < > Open Reload close> | pick <entry number or name> | link <n> | wheel <notches, + is up> | drag <y> | show | quit");
api.RunFramesUntilQuiet();

for (string? line; (line = Console.ReadLine()) != null;)
{
    string[] parts = line.Trim().Split(' ', 2);
    string command = parts[0].ToLowerInvariant(), arg = parts.Length > 1 ? parts[1].Trim() : string.Empty;
    if (command.Length == 0) continue;
    Console.WriteLine("> " + line.Trim());
    if (command == "quit") break;
    GuiDialog? dialog = api.Gui.OpenedGuis.LastOrDefault();
    List<GuiElement> elements = dialog?.SingleComposer?.Elements ?? new();
    string? problem = command switch
    {
        "key" => Enum.TryParse(arg, true, out GlKeys key) ? (api.Input.PressKey(key) ? null : $"Key {key}: not handled") : "No such key: " + arg,
        "show" => null,
        _ when dialog == null => "No dialog is open.",
        "type" => Do(elements.OfType<GuiElementTextInput>().FirstOrDefault(), input => input.SetValue(arg), "text box"),
        "click" => arg.Equals("close", StringComparison.OrdinalIgnoreCase)
            ? Do(elements.OfType<GuiElementDialogTitleBar>().FirstOrDefault(), bar => bar.Close(), "title bar")
            : Do(elements.OfType<GuiElementTextButton>().FirstOrDefault(b => b.Text.Equals(arg, StringComparison.OrdinalIgnoreCase)), b => b.Click(), "button " + arg),
        "pick" => Pick(elements, arg),
        "link" => Do(VisibleLinks(elements).Where((l, i) => arg == (i + 1).ToString()).Select(l => Tuple.Create(l.Text, l.Link)).FirstOrDefault(), l => l.Item1.ClickLink(l.Item2), "link " + arg),
        "wheel" => int.TryParse(arg, out int notches) ? Wheel(dialog, elements, notches) : "wheel needs a number",
        "drag" => float.TryParse(arg, out float y) ? Do(elements.OfType<GuiElementScrollbar>().FirstOrDefault(), s => s.DragTo(y), "scrollbar") : "drag needs a number",
        _ => "Unknown command: " + command,
    };
    if (problem != null) Console.WriteLine(problem);
    api.RunFramesUntilQuiet();
    Show();
}

foreach (ModSystem system in systems) system.Dispose();
return;

static string? Do<T>(T? target, Action<T> action, string what)
{
    if (target == null) return "Not found: " + what;
    action(target);
    return null;
}

static string? Pick(List<GuiElement> elements, string entry)
{
    foreach (GuiElementDropDown dropDown in elements.OfType<GuiElementDropDown>())
    {
        int index = Array.FindIndex(dropDown.Names, name => name.StartsWith(entry + ". ") || name.Equals(entry, StringComparison.OrdinalIgnoreCase));
        if (index < 0) index = Array.FindIndex(dropDown.Values, value => value.Equals(entry, StringComparison.OrdinalIgnoreCase));
        if (index < 0) continue;
        dropDown.Select(index);
        return null;
    }
    return "No dropdown entry: " + entry;
}

string? Wheel(GuiDialog dialog, List<GuiElement> elements, int notches)
{
    ElementBounds? view = elements.Select(e => e.ClipBounds).FirstOrDefault(c => c != null);
    if (view != null) (api.Input.MouseX, api.Input.MouseY) = ((int)(view.absX + view.OuterWidth / 2), (int)(view.absY + view.OuterHeight / 2));
    dialog.OnMouseWheel(new MouseWheelEventArgs { delta = notches, deltaPrecise = notches });
    return null;
}

static bool Visible(GuiElement element)
{
    ElementBounds b = element.Bounds, clip = element.ClipBounds!;
    return b.absY < clip.absY + clip.OuterHeight && b.absY + b.OuterHeight > clip.absY && b.absX < clip.absX + clip.OuterWidth && b.absX + b.OuterWidth > clip.absX;
}

static IEnumerable<(GuiElementRichtext Text, LinkTextComponent Link)> VisibleLinks(List<GuiElement> elements)
    => elements.OfType<GuiElementRichtext>().Where(t => t.ClipBounds != null && Visible(t)).SelectMany(t => t.Links.Select(l => (t, l)));

void Show()
{
    GuiDialog? dialog = api.Gui.OpenedGuis.LastOrDefault();
    if (dialog == null)
    {
        Console.WriteLine("(the dialog is closed)");
        return;
    }

    List<GuiElement> elements = dialog.SingleComposer.Elements;
    Console.WriteLine("== " + elements.OfType<GuiElementDialogTitleBar>().FirstOrDefault()?.Text + " ==");
    foreach (GuiElement element in elements.Where(e => e.ClipBounds == null))
    {
        switch (element)
        {
            case GuiElementDynamicText text: Console.WriteLine(text.Text); break;
            case GuiElementTextInput input: Console.WriteLine($"Text box: [{input.Text}]"); break;
            case GuiElementDropDown dropDown: Console.WriteLine($"Dropdown [{dropDown.Text}]: {string.Join(" | ", dropDown.Names)}"); break;
        }
    }

    Console.WriteLine("-- content --");
    foreach (GuiElement element in elements.Where(e => e.ClipBounds != null && Visible(e)))
    {
        if (element is GuiElementRichtext text) Console.WriteLine(text.PlainText);
        if (element is GuiElementCustomDraw draw && elements.OfType<GuiElementCustomRender>().Any(r => r.Bounds == draw.Bounds))
        {
            int texture = api.Render.FrameDraws.FirstOrDefault(d => d.Bounds == draw.Bounds).TextureId;
            Console.WriteLine(texture > 0 ? $"[image: texture {texture}]" : draw.VisibleMarks > 0 ? "[image: placeholder]" : "[image: nothing drawn]");
        }
    }

    int number = 0;
    foreach ((GuiElementRichtext _, LinkTextComponent link) in VisibleLinks(elements)) Console.WriteLine($"link {++number}: {link.DisplayText} -> {link.Href}");
    foreach (string href in api.Gui.OpenedLinks) Console.WriteLine("Opened in the browser: " + href);
    api.Gui.OpenedLinks.Clear();
}
