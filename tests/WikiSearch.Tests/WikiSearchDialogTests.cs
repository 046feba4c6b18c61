/*
 * Drives the search window as a player would, by typing, picking from drop-downs, clicking buttons
 * and links, turning the wheel and dragging the scrollbar, then reads back its status, page, hint
 * and content. The tests cover the preloaded main page, suggestions, the forms a query can take,
 * anchors, history, reload, language, image textures, and an unreachable wiki in a separate
 * process.
 */
using System.Diagnostics;
using Vintagestory.API.Client;
using WikiSearch;
using Xunit;

/// <summary>The window's jobs against the local wiki (README: the test command starts it).</summary>
public class WikiSearchDialogTests
{
    private static readonly string Wiki = MediaWikiClient.WikiBaseUrl;

    [Fact]
    public void PreloadsTheMainPage()
    {
        using WikiWindow window = new();
        // A new window has the main page loaded before any input.
        Assert.Equal("Loaded: Main Page", window.Status);
        Assert.Equal("Page: " + Wiki + "/Main_Page", window.PageLine);
        Assert.Contains("Welcome to the Vintage Story Wiki", window.Content);
    }

    [Fact]
    public void SuggestsPagesWhileTypingAndClearsThemWhenEmptied()
    {
        using WikiWindow window = new();
        window.Type("ir");
        Assert.Equal(new[] { "Suggestions (2)", "1. Iron", "2. Iron/de" }, window.Suggestions);
        Assert.Equal("Suggestions: 2 matches.", window.Hint);

        // Emptying the box clears the list and asks for a character again.
        window.Type("");
        Assert.Equal(new[] { "No suggestions" }, window.Suggestions);
        Assert.Equal("Suggestions: type at least 1 character.", window.Hint);
    }

    [Fact]
    public void PickingASuggestionOpensIt()
    {
        using WikiWindow window = new();
        window.Type("ir");
        // Picking a suggestion opens it and puts its title in the query box.
        window.Pick("suggestionDropDown", "Iron/de");
        Assert.Equal(("Loaded: Iron/de", "Iron/de"), (window.Status, window.Query));
        Assert.Contains("Eisen", window.Content);
    }

    [Fact]
    public void OpensTitlesUrlsSearchTermsAndSearchPages()
    {
        using WikiWindow window = new();
        window.Open("iron");
        Assert.Equal(("Loaded: Iron", "Iron", "Page: " + Wiki + "/Iron"), (window.Status, window.Query, window.PageLine));
        Assert.Contains("Smelting", window.Content);

        window.Open(Wiki + "/Copper");
        Assert.Equal(("Loaded: Copper", Wiki + "/Copper"), (window.Status, window.Query));

        // A bare term and a search URL with the same term both land on the matching page; adding
        // fulltext gives the results page, whose content links to other pages.
        window.Open("bloomery");
        Assert.Equal("Loaded: Iron", window.Status);
        window.Open(Wiki + "/index.php?search=bloomery");
        Assert.Equal("Loaded: Iron", window.Status);

        window.Open(Wiki + "/index.php?search=iron&title=Special%3ASearch&fulltext=1");
        Assert.Equal("Loaded: Search results for \"iron\"", window.Status);
        Assert.Contains(window.Composer.Elements.OfType<GuiElementRichtext>(), t => t.Links.Any(l => l.Href == Wiki + "/Iron/de"));

        window.Open("zzqqxx");
        Assert.Equal("Loaded: Search results for \"zzqqxx\"", window.Status);

        // A special page with nothing behind it fails, while an empty query only gets a prompt.
        window.Open(Wiki + "/Special:Nothing");
        Assert.Equal("Page load failed: no content returned.", window.Status);

        window.Open("");
        Assert.Equal("Type a page title, search term, or wiki URL first.", window.Status);
    }

    [Fact]
    public void TheWheelAndTheScrollbarScrollTheContentWithinThePage()
    {
        using WikiWindow window = new();
        window.Open("iron");
        GuiElementRichtext heading = window.Composer.Elements.OfType<GuiElementRichtext>().Single(t => t.PlainText == "Mining");
        double top = heading.Bounds.absY;
        int max = window.Scroll.Max;
        Assert.True(max > 0);

        // Two wheel notches down scroll 100, so one notch is 50; the heading moves up by exactly
        // the scroll, and larger moves clamp to 0 and to the maximum.
        window.Wheel(-2);
        Assert.Equal((100, max), window.Scroll);
        Assert.Equal(top - 100, heading.Bounds.absY);
        window.Wheel(5);
        Assert.Equal(0, window.Scroll.Y);
        window.Drag(300);
        Assert.Equal((300, max), window.Scroll);
        Assert.Equal(top - 300, heading.Bounds.absY);
        window.Drag(100000);
        Assert.Equal((max, max), window.Scroll);
    }

    [Fact]
    public void LinksOpenPagesJumpToAnchorsAndSendOutsideLinksToTheBrowser()
    {
        using WikiWindow window = new();
        // Act wraps the click so a page load can finish before the asserts; an outside link only
        // goes to the browser list.
        window.Act(() => window.ClickLink("https://example.org/"));
        Assert.Equal(new[] { "https://example.org/" }, window.Api.Gui.OpenedLinks);
        Assert.Equal("External link: https://example.org/", window.Status);

        window.Act(() => window.ClickLink(Wiki + "/Copper#Smelting"));
        Assert.Equal(("Loaded: Copper", "Page: " + Wiki + "/Copper#Smelting"), (window.Status, window.PageLine));
        int smelting = window.Scroll.Y;
        Assert.True(smelting > 0);

        // An anchor on the page being shown scrolls at once, with no request.
        window.Drag(0);
        // Called without Act, so the scroll must already have happened inside the click.
        window.ClickLink("#Smelting");
        Assert.Equal(smelting, window.Scroll.Y);
        Assert.Equal("Loaded: Copper", window.Status);
        window.ClickLink("#Nowhere");
        Assert.Equal("Anchor not found: #Nowhere", window.Status);

        window.Open(Wiki + "/Iron#Smelting");
        Assert.Equal("Loaded: Iron", window.Status);
        smelting = window.Scroll.Y;
        // Here the anchor lands strictly inside the range, so the later click is seen to restore
        // that position rather than clamp to an end.
        Assert.InRange(smelting, 1, window.Scroll.Max - 1);
        window.Drag(0);
        window.Act(() => window.ClickLink("#Smelting"));
        Assert.Equal(("Loaded: Iron", smelting), (window.Status, window.Scroll.Y));
    }

    [Fact]
    public void BackAndForwardWalkTheVisitedPagesAndReloadReloads()
    {
        using WikiWindow window = new();
        window.Click(">");
        Assert.Equal("No forward history.", window.Status);
        // The visited pages are now the main page, Iron and Copper.
        window.Open("iron");
        window.Open(Wiki + "/Copper");

        window.Click("<");
        Assert.Equal(("Loaded: Iron", "Page: " + Wiki + "/Iron"), (window.Status, window.PageLine));
        window.Click("<");
        Assert.Equal("Page: " + Wiki + "/Main_Page", window.PageLine);
        window.Click("<");
        Assert.Equal("No earlier history.", window.Status);
        window.Click(">");
        window.Click(">");
        Assert.Equal("Loaded: Copper", window.Status);

        window.Click("<");
        // Opening a page after going back drops the forward entries.
        window.Open(Wiki + "/Iron/de");
        window.Click(">");
        Assert.Equal("No forward history.", window.Status);
        window.Click("<");
        Assert.Equal("Loaded: Iron", window.Status);

        // Reload answers at once with a status, and the empty Act lets it finish on the same page.
        window.Button("Reload").Click();
        Assert.Equal("Reloading current page...", window.Status);
        window.Act(() => { });
        Assert.Equal(("Loaded: Iron", "Page: " + Wiki + "/Iron"), (window.Status, window.PageLine));
    }

    [Fact]
    public void ChoosingALanguageReloadsThePageInIt()
    {
        using WikiWindow window = new();
        window.Open("iron");
        // Switching language reloads the page through its Special:MyLanguage form with uselang=de.
        window.Pick("languageDropDown", "de");
        Assert.StartsWith("Lang: de |", window.Info);
        Assert.StartsWith("Page: " + Wiki + "/Special:MyLanguage/Iron", window.PageLine);
        Assert.EndsWith("uselang=de", window.PageLine);
        Assert.Contains("Eisen", window.Content);
    }

    [Fact]
    public void AnImageShowsItsPlaceholderUntilItsTextureIsDrawn()
    {
        using WikiWindow window = new();
        window.Type("iron");
        window.Button("Open").Click();
        Assert.Equal("Opening: iron", window.Status);
        // The click only starts the load; RunUntil turns frames until it is done.
        window.RunUntil(() => window.Status == "Loaded: Iron");
        Assert.Equal("Loaded: Iron", window.Status);
        List<GuiElement> elements = window.Composer.Elements;
        // The image is the custom-draw element sharing its bounds with a custom-render element;
        // before any frame, its placeholder marks show and nothing is drawn.
        GuiElementCustomDraw image = elements.OfType<GuiElementCustomDraw>().Single(d => elements.OfType<GuiElementCustomRender>().Any(r => r.Bounds == d.Bounds));
        Assert.True(image.VisibleMarks > 0);
        Assert.Empty(window.Api.Render.FrameDraws);

        // One frame draws the texture at the image's own bounds and hides the placeholder;
        // disposing the window frees every texture.
        window.Act(() => { });
        Assert.Equal(0, image.VisibleMarks);
        (int texture, ElementBounds bounds) = Assert.Single(window.Api.Render.FrameDraws);
        Assert.Same(image.Bounds, bounds);
        Assert.Contains(texture, window.Api.Render.LiveTextures);
        window.Dispose();
        Assert.Empty(window.Api.Render.LiveTextures);
    }

    [Fact]
    public void AWikiThatDoesNotAnswerGivesRequestFailed()
    {
        // The wiki's address is read once per process, so the client stand-in runs the mod in its own.
        string root = WikiImageCacheTests.RepoRoot();
        // Starts the client host on the built mod with the wiki address at a port where the
        // connection is refused, feeds it scripted input, and reads all output until it exits.
        ProcessStartInfo start = new("dotnet", [Path.Combine(root, "stubs/ClientHost/bin/Debug/net10.0/ClientHost.dll"), Path.Combine(root, "src/bin/Debug/net8.0")])
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            Environment = { ["WIKISEARCH_WIKI_URL"] = "http://127.0.0.1:9" },
        };
        using Process client = Process.Start(start)!;
        client.StandardInput.Write("key K\nquit\n");
        string output = client.StandardOutput.ReadToEnd();
        Assert.Contains("\nRequest failed: Connection refused (127.0.0.1:9)\n", output);
    }
}
