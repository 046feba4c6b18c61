using System.Diagnostics;
using Vintagestory.API.Client;
using Vintagestory.StandIn;
using WikiSearch;
using Xunit;

// One client at a time: a client waits for quiet, and the HTTP requests it watches are the whole process's.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The mod started in the client stand-in as the game starts it, its window opened with K, and a
/// player's input on it. Each action runs frames until the client is quiet.
/// </summary>
internal sealed class WikiWindow : IDisposable
{
    public readonly ClientApi Api = new();
    private readonly WikiSearchModSystem mod = new();

    public WikiWindow()
    {
        mod.StartClientSide(Api);
        Api.Input.PressKey(GlKeys.K);
        Api.RunFramesUntilQuiet();
    }

    public GuiComposer Composer => Api.Gui.OpenedGuis.Single().SingleComposer;
    private T Get<T>(string key) where T : GuiElement => (T)Composer.GetElement(key);
    public string Status => Get<GuiElementDynamicText>("statusText").Text;
    public string PageLine => Get<GuiElementDynamicText>("urlText").Text;
    public string Info => Get<GuiElementDynamicText>("contentInfo").Text;
    public string Hint => Get<GuiElementDynamicText>("suggestionHint").Text;
    public string Query => Get<GuiElementTextInput>("queryInput").Text;
    public string[] Suggestions => Get<GuiElementDropDown>("suggestionDropDown").Names;
    public List<string> Content => Composer.Elements.OfType<GuiElementRichtext>().Where(t => t.ClipBounds != null).Select(t => t.PlainText).ToList();

    public void Act(Action action)
    {
        action();
        Api.RunFramesUntilQuiet();
    }

    public void Type(string text) => Act(() => Get<GuiElementTextInput>("queryInput").SetValue(text));
    public GuiElementTextButton Button(string label) => Composer.Elements.OfType<GuiElementTextButton>().Single(b => b.Text == label);
    public void Click(string label) => Act(() => Button(label).Click());
    public void Drag(float y) => Act(() => Get<GuiElementScrollbar>("contentScrollbar").DragTo(y));

    /// <summary>The scroll position and its maximum, from the info line.</summary>
    public (int Y, int Max) Scroll
    {
        get
        {
            int[] values = Info[(Info.LastIndexOf(' ') + 1)..].Split('/').Select(int.Parse).ToArray();
            return (values[0], values[1]);
        }
    }

    public void Wheel(int notches)
    {
        ElementBounds view = Composer.Elements.First(e => e.ClipBounds != null).ClipBounds;
        (Api.Input.MouseX, Api.Input.MouseY) = ((int)(view.absX + 10), (int)(view.absY + 10));
        Act(() => Api.Gui.OpenedGuis.Single().OnMouseWheel(new MouseWheelEventArgs { delta = notches, deltaPrecise = notches }));
    }
    public void Open(string query) => Act(() => { Type(query); Click("Open"); });

    public void Pick(string dropDownKey, string value)
    {
        GuiElementDropDown dropDown = Get<GuiElementDropDown>(dropDownKey);
        Act(() => dropDown.Select(Array.IndexOf(dropDown.Values, value)));
    }

    /// <summary>Clicks the first link to href, without running frames.</summary>
    public void ClickLink(string href)
    {
        GuiElementRichtext text = Composer.Elements.OfType<GuiElementRichtext>().First(t => t.Links.Any(l => l.Href == href));
        text.ClickLink(text.Links.First(l => l.Href == href));
    }

    /// <summary>Runs frames only until the condition holds.</summary>
    public void RunUntil(Func<bool> condition)
    {
        Stopwatch time = Stopwatch.StartNew();
        while (!condition() && time.ElapsedMilliseconds < 30000) Api.RunFrame();
    }

    public void Dispose() => mod.Dispose();
}
