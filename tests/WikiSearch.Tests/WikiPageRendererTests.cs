/*
 * Builds render documents from hand-written wiki HTML at a width of 932 and checks the layout:
 * right floats, headings with anchors, inline markup turned into VTML, table and list styles,
 * images with captions, and the plain-text fallback when the HTML does not parse.
 */
using WikiSearch;
using Xunit;

public class WikiPageRendererTests
{
    private const double Width = 932;

    /// <summary>
    /// Fixes the title and URL so each test varies only the HTML and the plain text.
    /// </summary>
    private static WikiRenderDocument Render(string html, string text = "")
        => new WikiPageRenderer().Build(new WikiPageDocument { Title = "T", Url = "u", ContentHtml = html, ContentText = text }, Width);

    private static WikiTextElement Text(WikiRenderDocument document, string vtml)
        => document.Elements.OfType<WikiTextElement>().Single(e => e.Vtml == vtml);

    [Fact]
    public void LaysOutHeadingsInfoboxTablesListsAndImages()
    {
        WikiRenderDocument document = Render(
            "<div class=\"mw-parser-output\">"
            + "<table class=\"infobox\" style=\"float:right; width:300px;\"><caption>Iron</caption><tr><th>Type</th><td>Metal</td></tr></table>"
            + "<table class=\"infobox\"><tr><td>Second float</td></tr></table>"
            + "<h2><span class=\"mw-headline\" id=\"Smelting\">Smelting</span><span class=\"mw-editsection\">edit</span></h2>"
            + "<p>Beside the <b>infobox</b>&nbsp;text &mdash; two.</p>"
            + "<table class=\"wikitable\"><tr><th>Ore</th><th>Units</th></tr><tr><td>Hematite</td><td>5</td></tr></table>"
            + "<ol><li>Find</li><li>Mine<ul><li>Deep</li></ul></li></ol>"
            + "<p><a href=\"/File:Iron_ingot.png\" class=\"image\"><img alt=\"Iron ingot\" src=\"/images/2/2d/Iron_ingot.png\" width=\"64\" height=\"48\" /></a></p>"
            + "</div>");

        WikiBoxElement infobox = document.Elements.OfType<WikiBoxElement>().First();
        // A right float 300 wide starts at 932 - 300 = 632.
        Assert.Equal(Width - 300, infobox.X);
        Assert.True(document.TotalHeight >= infobox.Y + infobox.Height);
        // The edit-section span is left out of the heading text, and the anchor records the
        // heading's Y.
        Assert.Equal(Text(document, "Smelting").Y, document.Anchors["Smelting"]);
        Assert.True(Text(document, "Second float").Y > infobox.Y + infobox.Height, "a second float stacks below the first");
        // The paragraph beside the float is 932 - 316 = 616 wide, 16 less than the 632 left of it;
        // bold becomes strong, &nbsp; a space and &mdash; a dash.
        Assert.Equal(Width - 316, Text(document, "Beside the <strong>infobox</strong> text — two.").Width);
        Assert.Equal(WikiTextStyle.InfoboxCell, Text(document, "Metal").Style);

        WikiTextElement hematite = Text(document, "Hematite");
        Assert.Equal(WikiTextStyle.TableCell, hematite.Style);
        Assert.Equal(WikiTextStyle.TableHeader, Text(document, "Units").Style);
        Assert.True(hematite.Y > infobox.Y + infobox.Height, "a table goes below the float");

        Assert.Equal(WikiTextStyle.ListItem, Text(document, "1. Find").Style);
        // The nested bullet is indented to 24 and placed below its parent item.
        Assert.Equal(24, Text(document, "  • Deep").X);
        Assert.True(Text(document, "2. Mine").Y < Text(document, "  • Deep").Y);

        WikiImageElement image = Assert.Single(document.Elements.OfType<WikiImageElement>());
        // The relative source is resolved against the wiki base, the size comes from the width and
        // height attributes, and the alt text becomes a caption.
        Assert.Equal(MediaWikiClient.WikiBaseUrl + "/images/2/2d/Iron_ingot.png", image.Url);
        Assert.Equal((64.0, 48.0), (image.Width, image.Height));
        Assert.Equal(WikiTextStyle.Caption, Text(document, "Iron ingot").Style);
    }

    [Fact]
    public void HtmlThatDoesNotParseFallsBackToPlainParagraphs()
    {
        // The unclosed bold makes parsing fail, so the plain text is split on blank lines into
        // paragraphs, each escaped for VTML and stacked downward, with no anchors.
        WikiRenderDocument document = Render("<p>Broken <b>bold</p>", "First part.\n\nSecond <part>.");

        Assert.Equal(new[] { "First part.", "Second &lt;part&gt;." }, document.Elements.OfType<WikiTextElement>().Select(e => e.Vtml));
        Assert.True(document.Elements[1].Y > document.Elements[0].Y);
        Assert.Empty(document.Anchors);
    }
}
