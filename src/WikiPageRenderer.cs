/*
 * Converts a wiki page's HTML into a flat list of positioned text, image and box elements whose
 * text is VTML markup, with heights estimated rather than measured, for drawing in the game
 * client's GUI. Build wraps and parses the HTML as XML and finds the parser-output root. It then
 * walks the nodes through AppendBlock, which hands lists, tables and images to their own helpers
 * and turns inline content into VTML strings through AppendInlineNode. One LayoutState per Build
 * call holds the running vertical cursor and the extent of right-floated boxes, so blocks must be
 * added in document order and Finish must run last. When parsing throws or yields no elements, the
 * page's plain text is laid out as paragraphs instead.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Vintagestory.API.Client;

namespace WikiSearch;

/// <summary>
/// Has no instance fields; every helper is static and Build creates a fresh LayoutState for each
/// call, so one instance can render page after page.
/// </summary>
internal sealed class WikiPageRenderer {
    /// <summary>
    /// Matches any run between angle brackets; StripVtml uses it to reduce VTML to plain text for
    /// blankness checks and height estimates.
    /// </summary>
    private static readonly Regex TagRegex = new("<[^>]+>", RegexOptions.Compiled);
    /// <summary>
    /// Matches any run of whitespace, newlines included, so it collapses line breaks as well as
    /// spaces.
    /// </summary>
    private static readonly Regex MultiWhitespaceRegex = new(@"\s+", RegexOptions.Compiled);
    /// <summary>
    /// Matches named entities only: a letter and then letters or digits. Numeric references such as
    /// &amp;#160; start with '#', so they never match and are left to the XML parser, which
    /// understands character references itself.
    /// </summary>
    private static readonly Regex NamedEntityRegex = new("&([A-Za-z][A-Za-z0-9]*);", RegexOptions.Compiled);
    /// <summary>
    /// ShouldSkipElement drops any element whose class attribute holds one of these tokens, matched
    /// as a whole token and case-insensitively, together with its whole subtree, in both the block
    /// walker and the inline walker.
    /// </summary>
    private static readonly string[] SkipClassTokens = {
        "mw-pt-languages",
        "navigation-not-searchable",
        "noprint",
        "toc",
        "toccolours",
        "mw-editsection",
        "navbox",
        "catlinks",
        "printfooter",
        "authority-control",
        "mw-hidden-catlinks",
        "references-small",
        "metadata",
        "ambox",
        "sistersitebox",
        "portalbox",
        "navbox-styles"
    };

    /// <summary>
    /// Vertical space added after each text block, centered image and full-width table, and between
    /// fallback paragraphs.
    /// </summary>
    private const double BlockGap = 10;
    /// <summary>
    /// Gap between an image and its caption, and between an image and the text in a table cell.
    /// </summary>
    private const double SmallGap = 6;
    /// <summary>
    /// Horizontal margin added to a floated box's width when working out how much width text beside
    /// it loses.
    /// </summary>
    private const double FloatGap = 16;
    /// <summary>
    /// Used as PreferredWidth whenever a table gives no positive width. Only AddInfobox reads
    /// PreferredWidth.
    /// </summary>
    private const double InfoboxDefaultWidth = 300;
    /// <summary>
    /// Padding on each side inside table cells and caption bars.
    /// </summary>
    private const double TableCellPadding = 8;
    /// <summary>
    /// Padding between an outer box and its contents. It is also added below every float as
    /// clearance.
    /// </summary>
    private const double BoxPadding = 10;

    /// <summary>
    /// contentWidth is the layout width in the same units as element coordinates. Title and Url are
    /// always copied. The elements come from the HTML, or from the plain text when the HTML is
    /// blank, has no root, throws while parsing or laying out, or yields no elements.
    /// </summary>
    public WikiRenderDocument Build(WikiPageDocument page, double contentWidth) {
        WikiRenderDocument document = new() {
            Title = page.Title,
            Url = page.Url
        };

        // With no HTML there is nothing to parse, so ContentText is the only source.
        if (string.IsNullOrWhiteSpace(page.ContentHtml)) {
            LayoutFallbackText(document, page.ContentText, contentWidth);
            return document;
        }

        try {
            // The HTML is wrapped in a single root because the content may hold several
            // top-level nodes, which XML does not allow. Named entities such as &nbsp; are
            // decoded because the XML parser only knows the five XML entities.
            string xml = "<root>" + NormalizeHtmlForXml(page.ContentHtml) + "</root>";
            // PreserveWhitespace keeps whitespace-only text nodes, so spacing between inline
            // elements survives. AppendBlock drops the ones that normalize to nothing.
            XDocument parsed = XDocument.Parse(xml, LoadOptions.PreserveWhitespace);
            // Only the children of the mw-parser-output wrapper become blocks, so anything outside
            // it, such as page chrome, is not laid out.
            XElement? contentRoot = FindParserRoot(parsed.Root);
            if (contentRoot == null) {
                LayoutFallbackText(document, page.ContentText, contentWidth);
                return document;
            }

            LayoutState state = new(document, contentWidth);
            // Top-level children start at list depth 0.
            foreach (XNode node in contentRoot.Nodes()) {
                AppendBlock(node, state, 0);
            }

            // TotalHeight depends on both the cursor and the lowest float, so this must come after
            // every block has been added.
            state.Finish();
            // Every block can be skipped or blank, for example on a page made only of navboxes.
            // The plain text then stands in for an empty layout.
            if (document.Elements.Count == 0) {
                LayoutFallbackText(document, page.ContentText, contentWidth);
            }
        } catch {
            LayoutFallbackText(document, page.ContentText, contentWidth);
        }

        return document;
    }

    /// <summary>
    /// Clones before setting the size, so each returned font is its own object. These sizes are
    /// separate from the layout tables AverageCharWidth and LineHeight. Changing a size here
    /// without changing those makes the height estimates drift from the drawn text. ListItem and
    /// Quote share the default size of 15.
    /// </summary>
    public static CairoFont CreateFont(WikiTextStyle style) {
        return style switch {
            WikiTextStyle.Heading1 => CairoFont.WhiteMediumText().Clone().WithFontSize(25),
            WikiTextStyle.Heading2 => CairoFont.WhiteMediumText().Clone().WithFontSize(21),
            WikiTextStyle.Heading3 => CairoFont.WhiteSmallishText().Clone().WithFontSize(18),
            WikiTextStyle.Detail => CairoFont.WhiteDetailText().Clone().WithFontSize(13),
            WikiTextStyle.ListItem => CairoFont.WhiteSmallText().Clone().WithFontSize(15),
            WikiTextStyle.Quote => CairoFont.WhiteSmallText().Clone().WithFontSize(15),
            WikiTextStyle.TableHeader => CairoFont.WhiteSmallText().Clone().WithFontSize(14),
            WikiTextStyle.TableCell => CairoFont.WhiteSmallText().Clone().WithFontSize(14),
            WikiTextStyle.InfoboxTitle => CairoFont.WhiteSmallishText().Clone().WithFontSize(16),
            WikiTextStyle.InfoboxCell => CairoFont.WhiteSmallText().Clone().WithFontSize(14),
            WikiTextStyle.Caption => CairoFont.WhiteDetailText().Clone().WithFontSize(13),
            WikiTextStyle.Code => CairoFont.WhiteSmallText().Clone().WithFontSize(14),
            _ => CairoFont.WhiteSmallText().Clone().WithFontSize(15)
        };
    }

    /// <summary>
    /// DescendantsAndSelf runs in document order, so the outermost element with class
    /// mw-parser-output wins, and that can be the root itself. When none is found, the synthetic
    /// root is returned and the whole fragment is laid out.
    /// </summary>
    private static XElement? FindParserRoot(XElement? root) {
        if (root == null) {
            return null;
        }

        foreach (XElement element in root.DescendantsAndSelf()) {
            if (HasClassToken(element, "mw-parser-output")) {
                return element;
            }
        }

        return root;
    }

    /// <summary>
    /// Stacks one full-width Body element per paragraph from y = 0. Text is escaped, and single
    /// newlines inside a paragraph become &lt;br&gt;. Example: paragraphs of estimated heights 27
    /// and 48 sit at y = 0 and y = 37, and TotalHeight ends at 95, which includes the trailing
    /// BlockGap.
    /// </summary>
    private static void LayoutFallbackText(WikiRenderDocument document, string text, double contentWidth) {
        double y = 0;
        foreach (string paragraph in SplitParagraphs(text)) {
            double height = EstimateTextHeight(paragraph, WikiTextStyle.Body, contentWidth);
            document.Elements.Add(new WikiTextElement {
                X = 0,
                Y = y,
                Width = contentWidth,
                Height = height,
                Vtml = EscapeVtml(paragraph).Replace("\n", "<br>"),
                Style = WikiTextStyle.Body
            });
            y += height + BlockGap;
        }

        // With no paragraphs, for example null or whitespace-only text, no elements are added and
        // TotalHeight is still 1.
        document.TotalHeight = Math.Max(y, 1);
    }

    /// <summary>
    /// Turns CRLF and lone CR into LF, then splits on blank lines. Example: "a\n\n\nb" splits into
    /// "a" and "\nb", which trims to "b". Null text gives an empty sequence, and whitespace-only
    /// parts are dropped.
    /// </summary>
    private static IEnumerable<string> SplitParagraphs(string text) {
        string normalized = (text ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n');
        return normalized
            .Split(new[] { "\n\n" }, StringSplitOptions.RemoveEmptyEntries)
            .Select(part => part.Trim())
            .Where(part => part.Length > 0);
    }

    /// <summary>
    /// Block-level walker. Container elements recurse with the same listDepth, and every recognised
    /// block ends in one LayoutState call.
    /// </summary>
    private static void AppendBlock(XNode node, LayoutState state, int listDepth) {
        // Loose text directly inside a container becomes its own trimmed Body paragraph. Text
        // lying between two blocks in a div therefore stands as a separate block.
        if (node is XText textNode) {
            string text = NormalizeInlineText(textNode.Value);
            if (text.Length > 0) {
                state.AddTextBlock(EscapeVtml(text), WikiTextStyle.Body);
            }

            return;
        }

        // Comments, processing instructions and skipped elements produce nothing. A skipped
        // element's subtree is never visited.
        if (node is not XElement element || ShouldSkipElement(element)) {
            return;
        }

        // Lowercasing makes tag matching case-insensitive.
        switch (element.Name.LocalName.ToLowerInvariant()) {
            case "p":
                // A paragraph holding only an image, possibly inside a link, becomes a centered
                // image. Images inside ordinary text are dropped by the inline converter.
                if (TryParseStandaloneImage(element, out ImageSpec? paragraphImage)) {
                    state.AddImageBlock(paragraphImage!, false);
                    break;
                }

                // The anchor is the paragraph's own id, or else the id of the first mw-headline
                // element inside it.
                state.AddTextBlock(BuildInlineVtml(element.Nodes()), WikiTextStyle.Body, ExtractAnchorId(element));
                break;
            case "h1":
                state.AddTextBlock(BuildInlineVtml(element.Nodes()), WikiTextStyle.Heading1, ExtractAnchorId(element));
                break;
            case "h2":
                state.AddTextBlock(BuildInlineVtml(element.Nodes()), WikiTextStyle.Heading2, ExtractAnchorId(element));
                break;
            // Headings h3 to h6 all share the Heading3 style.
            case "h3":
            case "h4":
            case "h5":
            case "h6":
                state.AddTextBlock(BuildInlineVtml(element.Nodes()), WikiTextStyle.Heading3, ExtractAnchorId(element));
                break;
            case "blockquote":
                // The whole quote becomes one italic text block. Block elements inside it are
                // flattened by the inline converter, so lines only break where it contains <br>.
                state.AddTextBlock("<i>" + BuildInlineVtml(element.Nodes()) + "</i>", WikiTextStyle.Quote, ExtractAnchorId(element), 0);
                break;
            case "pre":
                // element.Value joins the text of every descendant, so inner markup is lost and
                // skipped-element rules do not apply here. Newlines stay raw, and the height
                // estimate counts each one as a hard line.
                state.AddTextBlock(EscapeVtml(element.Value), WikiTextStyle.Code, ExtractAnchorId(element), 0);
                break;
            case "ul":
                AppendList(element, state, listDepth, false);
                break;
            case "ol":
                AppendList(element, state, listDepth, true);
                break;
            case "table":
                AppendTable(element, state);
                break;
            case "div":
            case "section":
            case "article":
            case "main":
            case "span":
                // A container holding only an image is laid out as that image. It floats right
                // only if the container's own inline style says so.
                if (TryParseStandaloneImage(element, out ImageSpec? wrappedImage)) {
                    state.AddImageBlock(wrappedImage!, IsRightFloating(element));
                    break;
                }

                foreach (XNode child in element.Nodes()) {
                    AppendBlock(child, state, listDepth);
                }

                break;
            case "img":
                // Without a src or data-src, ParseImageSpec returns null and the img adds nothing.
                ImageSpec? image = ParseImageSpec(element, string.Empty);
                if (image != null) {
                    state.AddImageBlock(image, false);
                }

                break;
            // Unrecognised elements are unwrapped so their text still reaches the layout.
            default:
                foreach (XNode child in element.Nodes()) {
                    AppendBlock(child, state, listDepth);
                }

                break;
        }
    }

    /// <summary>
    /// Each li becomes its own ListItem text block. Its nested ul or ol are removed from its inline
    /// text and laid out after it, one level deeper. Depth indents twice: with two spaces per level
    /// inside the text, and with X = 24 per level. Example: the third item of an ordered list at
    /// depth 1 becomes "  3. " plus its content, at X = 24.
    /// </summary>
    private static void AppendList(XElement list, LayoutState state, int listDepth, bool ordered) {
        int index = 1;
        // Only direct li children are read, and other children of the list are ignored.
        foreach (XElement item in list.Elements().Where(el => el.Name.LocalName.Equals("li", StringComparison.OrdinalIgnoreCase))) {
            IEnumerable<XNode> inlineNodes = item.Nodes().Where(node => node is not XElement childEl || !IsListElement(childEl));
            string prefix = ordered ? $"{index}. " : "• ";
            string indent = new(' ', Math.Max(0, listDepth) * 2);
            string vtml = EscapeVtml(indent + prefix) + BuildInlineVtml(inlineNodes);
            state.AddTextBlock(vtml, WikiTextStyle.ListItem, ExtractAnchorId(item), listDepth * 24);

            // Only lists that are direct children of the li are treated as nested. Each one sets
            // its own ordered flag and restarts numbering at 1.
            foreach (XElement nested in item.Elements().Where(IsListElement)) {
                AppendList(nested, state, listDepth + 1, nested.Name.LocalName.Equals("ol", StringComparison.OrdinalIgnoreCase));
            }

            index++;
        }
    }

    private static void AppendTable(XElement table, LayoutState state) {
        // A table with no row holding td or th cells comes back null and is dropped, caption
        // included.
        TableSpec? spec = ParseTable(table);
        if (spec == null) {
            return;
        }

        // Infoboxes float at the right edge and later text flows to their left. Other tables first
        // clear any float and then span the full width.
        if (spec.IsInfobox) {
            state.AddInfobox(spec);
        } else {
            state.AddTable(spec);
        }
    }

    /// <summary>
    /// Flattens rows into specs. colspan is kept as a width weight and rowspan is ignored. Rows
    /// without td or th are skipped. Each cell keeps its flattened text and its first image apart,
    /// and layout stacks the image above the text.
    /// </summary>
    private static TableSpec? ParseTable(XElement table) {
        List<TableRowSpec> rows = new();
        foreach (XElement row in EnumerateTableRows(table)) {
            List<TableCellSpec> cells = new();
            foreach (XElement cell in row.Elements().Where(el => el.Name.LocalName.Equals("td", StringComparison.OrdinalIgnoreCase) || el.Name.LocalName.Equals("th", StringComparison.OrdinalIgnoreCase))) {
                ImageSpec? image = FindFirstImage(cell);
                cells.Add(new TableCellSpec {
                    IsHeader = cell.Name.LocalName.Equals("th", StringComparison.OrdinalIgnoreCase),
                    ColSpan = ParseInt(cell.Attribute("colspan")?.Value, 1),
                    Vtml = BuildTableCellVtml(cell),
                    Image = image,
                    AnchorId = ExtractAnchorId(cell)
                });
            }

            if (cells.Count > 0) {
                rows.Add(new TableRowSpec {
                    Cells = cells,
                    AnchorId = ExtractAnchorId(row)
                });
            }
        }

        if (rows.Count == 0) {
            return null;
        }

        // Example: width="250px" gives 250. "50%" parses to 0, so the style width is tried next,
        // and InfoboxDefaultWidth is used if that also fails.
        double preferredWidth = ParsePixelWidth(table.Attribute("width")?.Value);
        if (preferredWidth <= 0) {
            preferredWidth = ParsePixelWidth(GetStyleValue(table.Attribute("style")?.Value, "width"));
        }

        // Only a caption that is a direct child is read, and it is converted like a cell.
        XElement? caption = table.Elements().FirstOrDefault(el => el.Name.LocalName.Equals("caption", StringComparison.OrdinalIgnoreCase));
        string captionVtml = caption == null ? string.Empty : BuildTableCellVtml(caption);

        return new TableSpec {
            IsInfobox = HasClassToken(table, "infobox") || IsRightFloating(table),
            PreferredWidth = preferredWidth > 0 ? preferredWidth : InfoboxDefaultWidth,
            CaptionVtml = captionVtml,
            Rows = rows,
            AnchorId = ExtractAnchorId(table)
        };
    }

    /// <summary>
    /// Yields rows in source order, whether they are direct tr children or tr inside thead, tbody
    /// or tfoot. XML parsing inserts no implied tbody, so both shapes have to be handled here. Rows
    /// nested deeper, as in an inner table, are not yielded.
    /// </summary>
    private static IEnumerable<XElement> EnumerateTableRows(XElement table) {
        foreach (XElement child in table.Elements()) {
            string localName = child.Name.LocalName.ToLowerInvariant();
            if (localName == "tr") {
                yield return child;
                continue;
            }

            if (localName is "thead" or "tbody" or "tfoot") {
                foreach (XElement row in child.Elements().Where(el => el.Name.LocalName.Equals("tr", StringComparison.OrdinalIgnoreCase))) {
                    yield return row;
                }
            }
        }
    }

    /// <summary>
    /// Builds one VTML string for a cell. Paragraph-like children and list items are separated by
    /// &lt;br&gt;, nested tables contribute nothing, and the outer whitespace is trimmed.
    /// </summary>
    private static string BuildTableCellVtml(XElement cell) {
        StringBuilder sb = new();
        foreach (XNode child in cell.Nodes()) {
            AppendTableCellNode(child, sb);
        }

        return CleanupVtml(sb.ToString());
    }

    /// <summary>
    /// Text directly in a cell is collapsed and trimmed. Paragraph-like and list children get their
    /// own separators, and everything else goes through the inline converter.
    /// </summary>
    private static void AppendTableCellNode(XNode node, StringBuilder sb) {
        if (node is XText text) {
            string normalized = NormalizeInlineText(text.Value);
            if (normalized.Length > 0) {
                sb.Append(EscapeVtml(normalized));
            }

            return;
        }

        if (node is not XElement element || ShouldSkipElement(element)) {
            return;
        }

        string localName = element.Name.LocalName.ToLowerInvariant();
        if (localName is "p" or "div" or "section") {
            AppendParagraphLikeCellNode(element, sb);
            return;
        }

        if (localName is "ul" or "ol") {
            AppendCellList(element, sb, localName == "ol");
            return;
        }

        // A nested table adds no text. FindFirstImage searches all descendants of the cell, so an
        // image inside a nested table can still become the cell image.
        if (localName == "table") {
            return;
        }

        AppendInlineNode(element, sb);
    }

    /// <summary>
    /// Children that hold an image are removed, because the cell shows its image separately. Blank
    /// paragraphs are skipped. Example: the paragraphs "a" and "b" give
    /// "a&lt;br&gt;&lt;br&gt;b&lt;br&gt;". CleanupVtml only trims whitespace, so the trailing
    /// &lt;br&gt; stays. StripVtml removes these tags, so they add no lines to height estimates.
    /// </summary>
    private static void AppendParagraphLikeCellNode(XElement element, StringBuilder sb) {
        string vtml = BuildInlineVtml(element.Nodes().Where(node => !NodeContainsImage(node)));
        if (StripVtml(vtml).Length == 0) {
            return;
        }

        if (sb.Length > 0) {
            sb.Append("<br>");
        }

        sb.Append(vtml).Append("<br>");
    }

    /// <summary>
    /// Items are joined by &lt;br&gt; with no trailing break. Nested lists inside an item are left
    /// out entirely. A blank item is skipped but still uses up its number. Example: the ordered
    /// items "a", "" and "c" give "1. a&lt;br&gt;3. c".
    /// </summary>
    private static void AppendCellList(XElement list, StringBuilder sb, bool ordered) {
        int index = 1;
        foreach (XElement item in list.Elements().Where(el => el.Name.LocalName.Equals("li", StringComparison.OrdinalIgnoreCase))) {
            string prefix = ordered ? $"{index}. " : "• ";
            string vtml = BuildInlineVtml(item.Nodes().Where(node => node is not XElement childEl || !IsListElement(childEl)));
            if (StripVtml(vtml).Length == 0) {
                index++;
                continue;
            }

            if (sb.Length > 0) {
                sb.Append("<br>");
            }

            sb.Append(EscapeVtml(prefix)).Append(vtml);
            index++;
        }
    }

    /// <summary>
    /// Takes the first img, in document order, that is not itself skipped, and returns its parse,
    /// null included, without trying later images. A link href is attached only when the img's
    /// direct parent is an a.
    /// </summary>
    private static ImageSpec? FindFirstImage(XElement element) {
        foreach (XElement child in element.DescendantsAndSelf()) {
            if (ShouldSkipElement(child) || !child.Name.LocalName.Equals("img", StringComparison.OrdinalIgnoreCase)) {
                continue;
            }

            // ?? binds tighter than ?:, so a missing parent counts as "not a link".
            string linkHref = child.Parent?.Name.LocalName.Equals("a", StringComparison.OrdinalIgnoreCase) ?? false
                ? NormalizeHref(child.Parent.Attribute("href")?.Value)
                : string.Empty;
            return ParseImageSpec(child, linkHref);
        }

        return null;
    }

    /// <summary>
    /// Whitespace-only text nodes are ignored. This succeeds only when a single element remains and
    /// it is an img, an a holding an img, or a span or div holding an img at any depth. Any real
    /// text makes it fail, and the element is then laid out as text. Example: &lt;p&gt; &lt;a
    /// href="/File:X.png"&gt;&lt;img src="..."/&gt;&lt;/a&gt; &lt;/p&gt; gives an image whose
    /// LinkHref is the absolutised "/File:X.png".
    /// </summary>
    private static bool TryParseStandaloneImage(XElement element, out ImageSpec? image) {
        image = null;
        List<XNode> meaningfulNodes = element.Nodes().Where(node => node is not XText text || NormalizeInlineText(text.Value).Length > 0).ToList();
        if (meaningfulNodes.Count == 0) {
            return false;
        }

        if (meaningfulNodes.Count == 1 && meaningfulNodes[0] is XElement single) {
            if (single.Name.LocalName.Equals("img", StringComparison.OrdinalIgnoreCase)) {
                image = ParseImageSpec(single, string.Empty);
                return image != null;
            }

            if (single.Name.LocalName.Equals("a", StringComparison.OrdinalIgnoreCase)) {
                XElement? imageInside = single.Descendants().FirstOrDefault(desc => desc.Name.LocalName.Equals("img", StringComparison.OrdinalIgnoreCase));
                if (imageInside != null) {
                    // For a link wrapper, the link target is the a's own href, however deep the
                    // img sits.
                    image = ParseImageSpec(imageInside, NormalizeHref(single.Attribute("href")?.Value));
                    return image != null;
                }
            }

            if (single.Name.LocalName.Equals("span", StringComparison.OrdinalIgnoreCase) ||
                single.Name.LocalName.Equals("div", StringComparison.OrdinalIgnoreCase)) {
                XElement? imageInside = single.Descendants().FirstOrDefault(desc => desc.Name.LocalName.Equals("img", StringComparison.OrdinalIgnoreCase));
                if (imageInside != null) {
                    // For a span or div wrapper, a link is used only when the img's direct parent
                    // is an a.
                    string linkHref = imageInside.Parent?.Name.LocalName.Equals("a", StringComparison.OrdinalIgnoreCase) ?? false
                        ? NormalizeHref(imageInside.Parent.Attribute("href")?.Value)
                        : string.Empty;
                    image = ParseImageSpec(imageInside, linkHref);
                    return image != null;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// data-src covers lazily loaded images that leave src empty. Returns null only when neither
    /// attribute holds a usable value. The size returned is always positive, and AltText is never
    /// empty.
    /// </summary>
    private static ImageSpec? ParseImageSpec(XElement imageElement, string linkHref) {
        string? src = imageElement.Attribute("src")?.Value ?? imageElement.Attribute("data-src")?.Value;
        string normalizedSrc = NormalizeHref(src);
        if (normalizedSrc.Length == 0) {
            return null;
        }

        int width = ParseInt(imageElement.Attribute("width")?.Value, 0);
        int height = ParseInt(imageElement.Attribute("height")?.Value, 0);
        // If either size is missing or not positive, both are reread from data-file-width and
        // data-file-height. A value present there replaces even a valid width or height. Example:
        // width="120", no height, data-file-width="800", data-file-height="600" gives 800x600.
        // Without the data-file attributes it gives 120x180.
        if (width <= 0 || height <= 0) {
            width = ParseInt(imageElement.Attribute("data-file-width")?.Value, width <= 0 ? 240 : width);
            height = ParseInt(imageElement.Attribute("data-file-height")?.Value, height <= 0 ? 180 : height);
        }
        // Covers data-file values that are present but zero or negative, for example
        // data-file-width="0".
        if (width <= 0 || height <= 0) {
            width = 240;
            height = 180;
        }

        // Falls back from alt to title. A blank result becomes "image", so AddImageBlock's caption
        // branches run for every image built here. The text is normalised but not escaped, and
        // escaping happens where captions are created.
        string alt = imageElement.Attribute("alt")?.Value ?? imageElement.Attribute("title")?.Value ?? string.Empty;

        return new ImageSpec {
            Url = normalizedSrc,
            LinkHref = linkHref,
            AltText = NormalizeInlineText(alt).Length == 0 ? "image" : NormalizeInlineText(alt),
            PixelWidth = width,
            PixelHeight = height,
            AnchorId = ExtractAnchorId(imageElement)
        };
    }

    /// <summary>
    /// Converts and concatenates the nodes, then strips CR and trims. Wrappers use it recursively,
    /// so a wrapper whose content comes out empty disappears.
    /// </summary>
    private static string BuildInlineVtml(IEnumerable<XNode> nodes) {
        StringBuilder sb = new();
        foreach (XNode node in nodes) {
            AppendInlineNode(node, sb);
        }

        return CleanupVtml(sb.ToString());
    }

    /// <summary>
    /// Inline walker. It writes VTML into the shared builder, and nested formatting is built
    /// bottom-up through BuildInlineVtml.
    /// </summary>
    private static void AppendInlineNode(XNode node, StringBuilder sb) {
        if (node is XText text) {
            // Whitespace is collapsed, not trimmed, so words stay apart around bold text and links.
            string normalized = MultiWhitespaceRegex.Replace(WebUtility.HtmlDecode(text.Value).Replace('\u00A0', ' '), " ");
            if (normalized.Length > 0) {
                sb.Append(EscapeVtml(normalized));
            }

            return;
        }

        if (node is not XElement element || ShouldSkipElement(element)) {
            return;
        }

        switch (element.Name.LocalName.ToLowerInvariant()) {
            // Becomes a VTML line break. StripVtml removes it, so it does not add a line to height
            // estimates.
            case "br":
                sb.Append("<br>");
                break;
            case "b":
            case "strong":
                // Both bold tags map to VTML strong. Empty content emits no tags at all.
                AppendWrappedInline(sb, "strong", BuildInlineVtml(element.Nodes()));
                break;
            case "i":
            case "em":
                AppendWrappedInline(sb, "i", BuildInlineVtml(element.Nodes()));
                break;
            case "code":
            case "tt":
            case "kbd":
                // Code-like tags are only tinted with a fixed color, not set in a different font.
                AppendColoredInline(sb, "#d8c48c", BuildInlineVtml(element.Nodes()));
                break;
            case "font":
                // The tag's own color attribute is passed through. With no color, only the content
                // is written.
                AppendColoredInline(sb, element.Attribute("color")?.Value, BuildInlineVtml(element.Nodes()));
                break;
            case "span":
                // A span or link that holds any image is dropped along with its text, so inline
                // images and their captions in running text do not appear.
                if (NodeContainsImage(element)) {
                    break;
                }

                AppendStyledSpan(sb, element, BuildInlineVtml(element.Nodes()));
                break;
            case "a":
                if (NodeContainsImage(element)) {
                    break;
                }

                // Relative links are made absolute. A link with empty content is dropped, and one
                // with no usable href keeps its content unlinked.
                string href = NormalizeHref(element.Attribute("href")?.Value);
                string innerLink = BuildInlineVtml(element.Nodes());
                if (innerLink.Length == 0) {
                    break;
                }

                if (href.Length == 0) {
                    sb.Append(innerLink);
                    break;
                }

                // The href is escaped so quotes or ampersands in it cannot break the attribute.
                sb.Append("<a href=\"").Append(EscapeAttribute(href)).Append("\">").Append(innerLink).Append("</a>");
                break;
            // Other tags are unwrapped. This includes a bare img, which has no children and so
            // writes nothing.
            default:
                foreach (XNode child in element.Nodes()) {
                    AppendInlineNode(child, sb);
                }

                break;
        }
    }

    /// <summary>
    /// Only the inline style is read. Class-based styling is ignored. Font color goes innermost,
    /// then italic, then strong. Example: style="color:red;font-weight:bold" around "x" gives
    /// &lt;strong&gt;&lt;font color="red"&gt;x&lt;/font&gt;&lt;/strong&gt;. "bolder" counts as bold
    /// because it contains "bold", and "700" must match exactly, so "600" does not.
    /// </summary>
    private static void AppendStyledSpan(StringBuilder sb, XElement element, string inner) {
        if (inner.Length == 0) {
            return;
        }

        string style = element.Attribute("style")?.Value ?? string.Empty;
        string color = GetStyleValue(style, "color");
        string fontWeight = GetStyleValue(style, "font-weight");
        string fontStyle = GetStyleValue(style, "font-style");

        if (!string.IsNullOrWhiteSpace(color)) {
            inner = "<font color=\"" + EscapeAttribute(color.Trim()) + "\">" + inner + "</font>";
        }

        if (fontStyle.IndexOf("italic", StringComparison.OrdinalIgnoreCase) >= 0) {
            inner = "<i>" + inner + "</i>";
        }

        if (fontWeight.IndexOf("bold", StringComparison.OrdinalIgnoreCase) >= 0 || fontWeight == "700") {
            inner = "<strong>" + inner + "</strong>";
        }

        sb.Append(inner);
    }

    /// <summary>
    /// Writes nothing for empty content, so no empty tag pairs appear in the output.
    /// </summary>
    private static void AppendWrappedInline(StringBuilder sb, string tagName, string inner) {
        if (inner.Length == 0) {
            return;
        }

        sb.Append('<').Append(tagName).Append('>').Append(inner).Append("</").Append(tagName).Append('>');
    }

    /// <summary>
    /// The color is trimmed and escaped but otherwise passed through, whether it is a name or a hex
    /// value.
    /// </summary>
    private static void AppendColoredInline(StringBuilder sb, string? color, string inner) {
        if (inner.Length == 0) {
            return;
        }

        if (string.IsNullOrWhiteSpace(color)) {
            sb.Append(inner);
            return;
        }

        sb.Append("<font color=\"").Append(EscapeAttribute(color.Trim())).Append("\">").Append(inner).Append("</font>");
    }

    /// <summary>
    /// True for an img element itself or for any element with an img beneath it. Text nodes are
    /// always false.
    /// </summary>
    private static bool NodeContainsImage(XNode node) {
        return node is XElement element && element.DescendantsAndSelf().Any(desc => desc.Name.LocalName.Equals("img", StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsListElement(XElement element) {
        string name = element.Name.LocalName;
        return name.Equals("ul", StringComparison.OrdinalIgnoreCase) || name.Equals("ol", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Both walkers check every element here, so a match drops the element and its whole subtree.
    /// The checks cover: non-content tags; inline display:none; table-of-contents ids; footnote
    /// reference markers; and the class tokens in SkipClassTokens.
    /// </summary>
    private static bool ShouldSkipElement(XElement element) {
        string localName = element.Name.LocalName.ToLowerInvariant();
        if (localName is "script" or "style" or "noscript" or "input") {
            return true;
        }

        string style = element.Attribute("style")?.Value ?? string.Empty;
        // Removing spaces lets "display : none" match. Tabs and newlines are not removed.
        if (style.Replace(" ", string.Empty).IndexOf("display:none", StringComparison.OrdinalIgnoreCase) >= 0) {
            return true;
        }

        string id = element.Attribute("id")?.Value ?? string.Empty;
        // Matches the id "toc" exactly, or any id starting with "mw-toc", ignoring case.
        if (id.Equals("toc", StringComparison.OrdinalIgnoreCase) || id.StartsWith("mw-toc", StringComparison.OrdinalIgnoreCase)) {
            return true;
        }

        // Footnote markers such as [1] are sup elements with class reference. Other sup elements
        // are kept.
        if (localName == "sup" && HasClassToken(element, "reference")) {
            return true;
        }

        foreach (string token in SkipClassTokens) {
            if (HasClassToken(element, token)) {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Matches a whole token case-insensitively, so "toc" does not match "toclimit-3". Only spaces
    /// separate tokens, so a tab inside the attribute does not split it.
    /// </summary>
    private static bool HasClassToken(XElement element, string token) {
        string? classValue = element.Attribute("class")?.Value;
        if (string.IsNullOrWhiteSpace(classValue)) {
            return false;
        }

        return classValue
            .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
            .Any(part => part.Equals(token, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Only the inline float property is checked. The physical value "right" and the logical value
    /// "inline-end" both count.
    /// </summary>
    private static bool IsRightFloating(XElement element) {
        string style = element.Attribute("style")?.Value ?? string.Empty;
        string floatValue = GetStyleValue(style, "float");
        return floatValue.Equals("right", StringComparison.OrdinalIgnoreCase) ||
               floatValue.Equals("inline-end", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The element's own trimmed id comes first. Otherwise the id of the first mw-headline
    /// descendant is used, which covers headings whose id sits on an inner span. It also applies to
    /// paragraphs and tables, so a table holding such a span takes its id. Returns "" when neither
    /// exists.
    /// </summary>
    private static string ExtractAnchorId(XElement element) {
        string ownId = element.Attribute("id")?.Value?.Trim() ?? string.Empty;
        if (ownId.Length > 0) {
            return ownId;
        }

        XElement? headline = element
            .Descendants()
            .FirstOrDefault(desc => HasClassToken(desc, "mw-headline"));
        return headline?.Attribute("id")?.Value?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Splits declarations on ';' and each declaration on its first ':', so values such as URLs
    /// keep their own colons. The first matching declaration is returned, trimmed, with anything
    /// like !important kept. Example: "color: #fff; float:right" with "float" gives "right".
    /// </summary>
    private static string GetStyleValue(string? style, string propertyName) {
        if (string.IsNullOrWhiteSpace(style)) {
            return string.Empty;
        }

        foreach (string segment in style.Split(';')) {
            string[] pair = segment.Split(new[] { ':' }, 2);
            if (pair.Length != 2) {
                continue;
            }

            if (pair[0].Trim().Equals(propertyName, StringComparison.OrdinalIgnoreCase)) {
                return pair[1].Trim();
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Removes "px", then parses in the invariant culture, which accepts decimals, signs, exponents
    /// and outer whitespace. Example: "300px" gives 300. "20em" and "50%" fail and give 0, which
    /// callers read as "no width".
    /// </summary>
    private static double ParsePixelWidth(string? value) {
        if (string.IsNullOrWhiteSpace(value)) {
            return 0;
        }

        string trimmed = value.Trim().ToLowerInvariant().Replace("px", string.Empty);
        return double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed) ? parsed : 0;
    }

    /// <summary>
    /// A null or non-integer value gives the fallback. Example: "120.5" falls back, while " 120 "
    /// parses.
    /// </summary>
    private static int ParseInt(string? value, int fallback) {
        return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed) ? parsed : fallback;
    }

    private static string NormalizeHref(string? href) {
        if (string.IsNullOrWhiteSpace(href)) {
            return string.Empty;
        }

        string value = WebUtility.HtmlDecode(href.Trim());
        if (value.StartsWith("//", StringComparison.Ordinal)) {
            return "https:" + value;
        }

        if (value.StartsWith("/", StringComparison.Ordinal)) {
            return MediaWikiClient.WikiBaseUrl + value;
        }

        return value;
    }

    private static string NormalizeHtmlForXml(string html) {
        // The five XML entities stay as written so the XML parser decodes them as text. Decoding
        // &lt; here would inject markup. Other named entities are decoded, and names HtmlDecode
        // does not know are left as they are, which makes XDocument.Parse throw and sends Build to
        // the fallback.
        return NamedEntityRegex.Replace(html ?? string.Empty,
            match => match.Groups[1].Value is "amp" or "lt" or "gt" or "quot" or "apos" ? match.Value : WebUtility.HtmlDecode(match.Value));
    }

    /// <summary>
    /// Decodes, turns non-breaking spaces into spaces, collapses whitespace and trims. Null or
    /// blank input gives "".
    /// </summary>
    private static string NormalizeInlineText(string? value) {
        if (string.IsNullOrWhiteSpace(value)) {
            return string.Empty;
        }

        string decoded = WebUtility.HtmlDecode(value).Replace('\u00A0', ' ');
        return MultiWhitespaceRegex.Replace(decoded, " ").Trim();
    }

    /// <summary>
    /// Only CR characters and outer whitespace are removed, and markup is left untouched.
    /// </summary>
    private static string CleanupVtml(string text) {
        return text.Replace("\r", string.Empty).Trim();
    }

    /// <summary>
    /// &amp; is replaced first so the entities added next are not escaped again. Apostrophes are
    /// left alone, since every attribute written here is double-quoted. Null or empty input gives
    /// "".
    /// </summary>
    private static string EscapeVtml(string? text) {
        if (string.IsNullOrEmpty(text)) {
            return string.Empty;
        }

        return text
            .Replace("&", "&amp;")
            .Replace("<", "&lt;")
            .Replace(">", "&gt;")
            .Replace("\"", "&quot;");
    }

    /// <summary>
    /// Attribute values get the same escaping as text, which is enough because they are always
    /// written inside double quotes.
    /// </summary>
    private static string EscapeAttribute(string text) => EscapeVtml(text);

    /// <summary>
    /// Reduces VTML to trimmed plain text. Callers use it to test for blank content and to measure
    /// text for height estimates.
    /// </summary>
    private static string StripVtml(string vtml) {
        string raw = TagRegex.Replace(vtml ?? string.Empty, string.Empty);
        return WebUtility.HtmlDecode(raw).Replace('\u00A0', ' ').Trim();
    }

    /// <summary>
    /// Units per line are width divided by the style's average character width, with a minimum of
    /// 12. Height is lines × LineHeight + 6, and never less than LineHeight + 4. Example: Body text
    /// at width 600 gets 76 units per line. 200 ASCII characters wrap to 3 lines, giving 3 × 21 + 6
    /// = 69. Empty text gives 25.
    /// </summary>
    private static double EstimateTextHeight(string vtml, WikiTextStyle style, double width) {
        string text = StripVtml(vtml);
        if (text.Length == 0) {
            return LineHeight(style) + 4;
        }

        int unitsPerLine = Math.Max(12, (int)(width / AverageCharWidth(style)));
        int wrappedLines = CountWrappedLines(text, unitsPerLine);
        return Math.Max(LineHeight(style) + 4, (wrappedLines * LineHeight(style)) + 6);
    }

    /// <summary>
    /// Wraps by character count, not by word. ASCII characters take one unit and all others take
    /// two. Each hard newline starts a new line, and an empty hard line still counts as one. Since
    /// tags are already stripped, only raw newlines, such as those in pre text, create hard lines.
    /// </summary>
    private static int CountWrappedLines(string text, int unitsPerLine) {
        int wrappedLines = 0;
        foreach (string hardParagraph in text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n')) {
            if (hardParagraph.Length == 0) {
                wrappedLines++;
                continue;
            }

            int lineUnits = 0;
            foreach (char ch in hardParagraph) {
                int units = ch <= 127 ? 1 : 2;
                if (lineUnits + units > unitsPerLine) {
                    wrappedLines++;
                    lineUnits = 0;
                }

                lineUnits += units;
            }

            wrappedLines++;
        }

        return Math.Max(wrappedLines, 1);
    }

    /// <summary>
    /// Estimated width of one unit per style. A larger value gives fewer characters per line and
    /// therefore taller estimates.
    /// </summary>
    private static double AverageCharWidth(WikiTextStyle style) {
        return style switch {
            WikiTextStyle.Heading1 => 11,
            WikiTextStyle.Heading2 => 10,
            WikiTextStyle.Heading3 => 9,
            WikiTextStyle.TableHeader => 7.5,
            WikiTextStyle.TableCell => 7.2,
            WikiTextStyle.InfoboxTitle => 8.2,
            WikiTextStyle.InfoboxCell => 7.2,
            WikiTextStyle.Caption => 6.8,
            WikiTextStyle.Detail => 6.8,
            WikiTextStyle.Code => 7.4,
            _ => 7.8
        };
    }

    /// <summary>
    /// Height of one estimated line per style. It is also used directly for caption space under
    /// images.
    /// </summary>
    private static double LineHeight(WikiTextStyle style) {
        return style switch {
            WikiTextStyle.Heading1 => 31,
            WikiTextStyle.Heading2 => 27,
            WikiTextStyle.Heading3 => 23,
            WikiTextStyle.Detail => 18,
            WikiTextStyle.Caption => 17,
            WikiTextStyle.TableHeader => 20,
            WikiTextStyle.TableCell => 20,
            WikiTextStyle.InfoboxTitle => 22,
            WikiTextStyle.InfoboxCell => 20,
            WikiTextStyle.Code => 20,
            _ => 21
        };
    }

    /// <summary>
    /// Lays blocks out top to bottom on a single cursor. Right floats do not move the cursor. Text
    /// started above a float's bottom is narrowed to sit beside it, while centered images and
    /// full-width tables first jump below it.
    /// </summary>
    private sealed class LayoutState {
        private readonly WikiRenderDocument document;
        private readonly double contentWidth;
        /// <summary>
        /// Y of the next free spot in the main flow.
        /// </summary>
        private double currentY;
        /// <summary>
        /// Lowest float bottom so far, clearance included. It only ever grows.
        /// </summary>
        private double activeFloatBottom;
        /// <summary>
        /// Widest float so far plus FloatGap. It never shrinks, so a later narrower float still
        /// reserves this width while text sits beside it.
        /// </summary>
        private double activeFloatWidth;

        public LayoutState(WikiRenderDocument document, double contentWidth) {
            this.document = document;
            this.contentWidth = contentWidth;
        }

        /// <summary>
        /// Adds a 6-unit bottom margin below whichever reaches lower: the flow or a float.
        /// </summary>
        public void Finish() {
            document.TotalHeight = Math.Max(currentY, activeFloatBottom) + 6;
        }

        /// <summary>
        /// Blank text is dropped and its anchor is not registered. A block that starts beside a
        /// float keeps the narrowed width for its whole height, even if it runs past the float's
        /// bottom.
        /// </summary>
        public void AddTextBlock(string vtml, WikiTextStyle style, string anchorId = "", double indent = 0) {
            if (string.IsNullOrWhiteSpace(StripVtml(vtml))) {
                return;
            }

            double x = indent;
            double width = GetUsableWidth(indent);
            // Example: with contentWidth 800 and an infobox of width 300, activeFloatWidth is 316
            // and top-level text gets 484. Under 120 units the text jumps below the float and
            // takes the full width.
            if (width < 120) {
                MoveBelowFloat();
                width = GetUsableWidth(indent);
            }

            double height = EstimateTextHeight(vtml, style, width);
            document.Elements.Add(new WikiTextElement {
                X = x,
                Y = currentY,
                Width = width,
                Height = height,
                Vtml = vtml,
                Style = style,
                AnchorId = anchorId
            });

            // An anchor maps to the block's top y, in document coordinates.
            RegisterAnchor(anchorId, currentY);
            currentY += height + BlockGap;
        }

        /// <summary>
        /// Scales the image to at most its native width, and never up. The cap is 36% of the
        /// content width for right floats and 90% for centered images. Example: a 1000x500 image at
        /// contentWidth 800, centered, gets width 720, scale 0.72 and height 360.
        /// </summary>
        public void AddImageBlock(ImageSpec image, bool alignRight) {
            double maxWidth = Math.Min(image.PixelWidth, contentWidth * (alignRight ? 0.36 : 0.9));
            double scale = maxWidth / Math.Max(1, image.PixelWidth);
            double imageWidth = maxWidth;
            double imageHeight = image.PixelHeight * scale;
            // Reached when the scale is zero or negative, as happens when contentWidth is not
            // positive.
            if (imageHeight <= 0) {
                imageHeight = 180;
            }

            if (alignRight) {
                double boxWidth = imageWidth + BoxPadding * 2;
                // The box reserves one caption line. The caption element's own height comes
                // separately from EstimateTextHeight.
                double boxHeight = imageHeight + BoxPadding * 2 + (image.AltText.Length > 0 ? LineHeight(WikiTextStyle.Caption) + SmallGap : 0);
                // The floated box is flush with the right edge. It starts at the cursor or below
                // the previous float, whichever is lower.
                double boxX = contentWidth - boxWidth;
                // A float still active above holds the right edge, so this one stacks below it.
                double boxY = Math.Max(currentY, activeFloatBottom);

                document.Elements.Add(new WikiBoxElement {
                    X = boxX,
                    Y = boxY,
                    Width = boxWidth,
                    Height = boxHeight,
                    FillColor = new[] { 0.12, 0.12, 0.12, 0.92 },
                    BorderColor = new[] { 0.45, 0.45, 0.45, 1.0 }
                });

                document.Elements.Add(new WikiImageElement {
                    X = boxX + BoxPadding,
                    Y = boxY + BoxPadding,
                    Width = imageWidth,
                    Height = imageHeight,
                    Url = image.Url,
                    AltText = image.AltText,
                    LinkHref = image.LinkHref,
                    AnchorId = image.AnchorId
                });

                if (image.AltText.Length > 0) {
                    document.Elements.Add(new WikiTextElement {
                        X = boxX + BoxPadding,
                        Y = boxY + BoxPadding + imageHeight + SmallGap,
                        Width = imageWidth,
                        Height = EstimateTextHeight(EscapeVtml(image.AltText), WikiTextStyle.Caption, imageWidth),
                        Vtml = EscapeVtml(image.AltText),
                        Style = WikiTextStyle.Caption
                    });
                }

                // The float leaves currentY alone, so the text that follows flows to its left.
                RegisterAnchor(image.AnchorId, boxY);
                // BoxPadding below the box acts as clearance for content that later moves below
                // the float.
                activeFloatBottom = Math.Max(activeFloatBottom, boxY + boxHeight + BoxPadding);
                activeFloatWidth = Math.Max(activeFloatWidth, boxWidth + FloatGap);
                return;
            }

            // A centered image never sits beside a float.
            MoveBelowFloat();
            double x = Math.Max(0, (contentWidth - imageWidth) / 2);
            // Continuing the example: with the caption, the block is 360 + 17 + 6 = 383 high, x is
            // 40, and the cursor moves by 393.
            double height = imageHeight + (image.AltText.Length > 0 ? LineHeight(WikiTextStyle.Caption) + SmallGap : 0);

            document.Elements.Add(new WikiImageElement {
                X = x,
                Y = currentY,
                Width = imageWidth,
                Height = imageHeight,
                Url = image.Url,
                AltText = image.AltText,
                LinkHref = image.LinkHref,
                AnchorId = image.AnchorId
            });

            if (image.AltText.Length > 0) {
                document.Elements.Add(new WikiTextElement {
                    X = x,
                    Y = currentY + imageHeight + SmallGap,
                    Width = imageWidth,
                    Height = EstimateTextHeight(EscapeVtml(image.AltText), WikiTextStyle.Caption, imageWidth),
                    Vtml = EscapeVtml(image.AltText),
                    Style = WikiTextStyle.Caption
                });
            }

            RegisterAnchor(image.AnchorId, currentY);
            currentY += height + BlockGap;
        }

        /// <summary>
        /// Width is PreferredWidth raised to at least 220 and then capped at 38% of contentWidth,
        /// so the cap wins on narrow layouts. Example: PreferredWidth 300 at contentWidth 800 gives
        /// a width of 300, boxX 500 and an inner width of 280. At contentWidth 500 the width is
        /// 190.
        /// </summary>
        public void AddInfobox(TableSpec table) {
            double width = Math.Min(Math.Max(table.PreferredWidth, 220), contentWidth * 0.38);
            double innerWidth = width - BoxPadding * 2;
            double boxX = contentWidth - width;
            double boxY = Math.Max(currentY, activeFloatBottom);
            double cursorY = boxY + BoxPadding;

            // Contents are collected first because the outer box's height is only known once every
            // row is measured. The box then goes into Elements ahead of its contents.
            List<WikiRenderElement> localElements = new();

            if (!string.IsNullOrWhiteSpace(StripVtml(table.CaptionVtml))) {
                // The caption text is measured at the inner width less cell padding, and padding
                // is added above and below.
                double captionHeight = EstimateTextHeight(table.CaptionVtml, WikiTextStyle.InfoboxTitle, Math.Max(20, innerWidth - TableCellPadding * 2)) + TableCellPadding * 2;
                localElements.Add(new WikiBoxElement {
                    X = boxX + BoxPadding,
                    Y = cursorY,
                    Width = innerWidth,
                    Height = captionHeight,
                    FillColor = new[] { 0.2, 0.2, 0.2, 0.96 },
                    BorderColor = new[] { 0.52, 0.52, 0.52, 1.0 }
                });

                localElements.Add(new WikiTextElement {
                    X = boxX + BoxPadding + TableCellPadding,
                    Y = cursorY + TableCellPadding,
                    Width = Math.Max(20, innerWidth - TableCellPadding * 2),
                    Height = Math.Max(20, captionHeight - TableCellPadding * 2),
                    Vtml = table.CaptionVtml,
                    Style = WikiTextStyle.InfoboxTitle
                });

                cursorY += captionHeight;
            }

            // Every cell in a row gets the height of the row's tallest cell. Widths are shared in
            // proportion to colspan.
            foreach (TableRowSpec row in table.Rows) {
                double rowHeight = MeasureRowHeight(row, innerWidth, true);
                double rowY = cursorY;
                // Example: a header with colspan 2 beside one td gives a weight of 3. With an
                // inner width of 280 the unit is 93.3, so the cells are 186.7 and 93.3 wide.
                int totalWeight = Math.Max(1, row.Cells.Sum(cell => Math.Max(1, cell.ColSpan)));
                double cellX = boxX + BoxPadding;
                double unitWidth = innerWidth / totalWeight;

                foreach (TableCellSpec cell in row.Cells) {
                    int span = Math.Max(1, cell.ColSpan);
                    // The cap keeps a single cell from exceeding the inner width.
                    double cellWidth = Math.Min(innerWidth, unitWidth * span);
                    localElements.Add(new WikiBoxElement {
                        X = cellX,
                        Y = rowY,
                        Width = cellWidth,
                        Height = rowHeight,
                        FillColor = cell.IsHeader
                            ? new[] { 0.16, 0.16, 0.16, 0.96 }
                            : new[] { 0.1, 0.1, 0.1, 0.92 },
                        BorderColor = new[] { 0.42, 0.42, 0.42, 1.0 }
                    });

                    AddCellContent(localElements, cell, cellX, rowY, cellWidth, rowHeight, true);
                    cellX += cellWidth;
                }

                RegisterAnchor(row.AnchorId, rowY);
                cursorY += rowHeight;
            }

            // Covers the caption and rows, from the top padding to the bottom padding.
            double totalHeight = (cursorY - boxY) + BoxPadding;
            document.Elements.Add(new WikiBoxElement {
                X = boxX,
                Y = boxY,
                Width = width,
                Height = totalHeight,
                FillColor = new[] { 0.08, 0.08, 0.08, 0.96 },
                BorderColor = new[] { 0.55, 0.55, 0.55, 1.0 },
                BorderWidth = 1.2
            });

            document.Elements.AddRange(localElements);
            RegisterAnchor(table.AnchorId, boxY);

            // Both float fields only grow, so earlier floats keep their reach.
            activeFloatBottom = Math.Max(activeFloatBottom, boxY + totalHeight + BoxPadding);
            activeFloatWidth = Math.Max(activeFloatWidth, width + FloatGap);
        }

        /// <summary>
        /// Always clears floats first, then fills the whole content width. The outer box is added
        /// before its contents, as in AddInfobox, and the cursor moves past the table and BlockGap.
        /// </summary>
        public void AddTable(TableSpec table) {
            MoveBelowFloat();

            double tableX = 0;
            double tableWidth = contentWidth;
            double innerX = tableX + BoxPadding;
            double innerWidth = tableWidth - BoxPadding * 2;
            double cursorY = currentY + BoxPadding;
            List<WikiRenderElement> localElements = new();

            if (!string.IsNullOrWhiteSpace(StripVtml(table.CaptionVtml))) {
                double captionHeight = EstimateTextHeight(table.CaptionVtml, WikiTextStyle.TableHeader, Math.Max(20, innerWidth - TableCellPadding * 2)) + TableCellPadding * 2;
                localElements.Add(new WikiBoxElement {
                    X = innerX,
                    Y = cursorY,
                    Width = innerWidth,
                    Height = captionHeight,
                    FillColor = new[] { 0.18, 0.18, 0.18, 0.96 },
                    BorderColor = new[] { 0.5, 0.5, 0.5, 1.0 }
                });

                localElements.Add(new WikiTextElement {
                    X = innerX + TableCellPadding,
                    Y = cursorY + TableCellPadding,
                    Width = Math.Max(20, innerWidth - TableCellPadding * 2),
                    Height = Math.Max(20, captionHeight - TableCellPadding * 2),
                    Vtml = table.CaptionVtml,
                    Style = WikiTextStyle.TableHeader
                });

                cursorY += captionHeight;
            }

            foreach (TableRowSpec row in table.Rows) {
                double rowHeight = MeasureRowHeight(row, innerWidth, false);
                double rowY = cursorY;
                int totalWeight = Math.Max(1, row.Cells.Sum(cell => Math.Max(1, cell.ColSpan)));
                double cellX = innerX;
                double unitWidth = innerWidth / totalWeight;

                foreach (TableCellSpec cell in row.Cells) {
                    int span = Math.Max(1, cell.ColSpan);
                    double cellWidth = Math.Min(innerWidth, unitWidth * span);
                    localElements.Add(new WikiBoxElement {
                        X = cellX,
                        Y = rowY,
                        Width = cellWidth,
                        Height = rowHeight,
                        FillColor = cell.IsHeader
                            ? new[] { 0.18, 0.18, 0.18, 0.96 }
                            : new[] { 0.12, 0.12, 0.12, 0.92 },
                        BorderColor = new[] { 0.45, 0.45, 0.45, 1.0 }
                    });

                    AddCellContent(localElements, cell, cellX, rowY, cellWidth, rowHeight, false);
                    cellX += cellWidth;
                }

                RegisterAnchor(row.AnchorId, rowY);
                cursorY += rowHeight;
            }

            // Spans from the table's top to the last row, plus the bottom padding.
            double totalHeight = cursorY - currentY + BoxPadding;
            document.Elements.Add(new WikiBoxElement {
                X = tableX,
                Y = currentY,
                Width = tableWidth,
                Height = totalHeight,
                FillColor = new[] { 0.07, 0.07, 0.07, 0.95 },
                BorderColor = new[] { 0.58, 0.58, 0.58, 1.0 },
                BorderWidth = 1.2
            });

            document.Elements.AddRange(localElements);
            RegisterAnchor(table.AnchorId, currentY);
            currentY += totalHeight + BlockGap;
        }

        /// <summary>
        /// Uses the same unit-width split as the layout loops, so measured and drawn cell widths
        /// agree, apart from the innerWidth cap applied when drawing. No row is shorter than 28.
        /// </summary>
        private double MeasureRowHeight(TableRowSpec row, double innerWidth, bool infobox) {
            int totalWeight = Math.Max(1, row.Cells.Sum(cell => Math.Max(1, cell.ColSpan)));
            double unitWidth = innerWidth / totalWeight;
            double rowHeight = 0;
            foreach (TableCellSpec cell in row.Cells) {
                double cellWidth = unitWidth * Math.Max(1, cell.ColSpan);
                double contentHeight = MeasureCellHeight(cell, cellWidth, infobox);
                rowHeight = Math.Max(rowHeight, contentHeight);
            }

            return Math.Max(rowHeight, 28);
        }

        /// <summary>
        /// Text is measured at the cell width less padding, with a minimum of 20. The image is
        /// scaled to fit that width, never up, with its aspect kept. SmallGap is added only when
        /// both are present, and then padding. Example: a 140-wide TableCell holding a 64x64 image
        /// and "Iron" gives 64 + 26 + 6 + 16 = 112. This geometry must stay in step with
        /// AddCellContent.
        /// </summary>
        private static double MeasureCellHeight(TableCellSpec cell, double width, bool infobox) {
            double padding = TableCellPadding * 2;
            WikiTextStyle style = infobox
                ? (cell.IsHeader ? WikiTextStyle.InfoboxTitle : WikiTextStyle.InfoboxCell)
                : (cell.IsHeader ? WikiTextStyle.TableHeader : WikiTextStyle.TableCell);

            double textHeight = string.IsNullOrWhiteSpace(StripVtml(cell.Vtml))
                ? 0
                : EstimateTextHeight(cell.Vtml, style, Math.Max(20, width - padding));

            double imageHeight = 0;
            if (cell.Image != null) {
                double imageWidth = Math.Min(width - padding, cell.Image.PixelWidth);
                imageHeight = imageWidth * cell.Image.PixelHeight / Math.Max(1, cell.Image.PixelWidth);
            }

            double content = textHeight + imageHeight;
            if (textHeight > 0 && imageHeight > 0) {
                content += SmallGap;
            }

            return content + padding;
        }

        /// <summary>
        /// The image is centered at the top of the cell, and the text starts below it and stretches
        /// to fill the rest of the row. The cell's anchor replaces the image's own anchor when both
        /// exist.
        /// </summary>
        private static void AddCellContent(List<WikiRenderElement> target, TableCellSpec cell, double x, double y, double width, double height, bool infobox) {
            WikiTextStyle style = infobox
                ? (cell.IsHeader ? WikiTextStyle.InfoboxTitle : WikiTextStyle.InfoboxCell)
                : (cell.IsHeader ? WikiTextStyle.TableHeader : WikiTextStyle.TableCell);

            double cursorY = y + TableCellPadding;

            if (cell.Image != null) {
                double imageWidth = Math.Min(width - TableCellPadding * 2, cell.Image.PixelWidth);
                double imageHeight = imageWidth * cell.Image.PixelHeight / Math.Max(1, cell.Image.PixelWidth);
                target.Add(new WikiImageElement {
                    X = x + (width - imageWidth) / 2,
                    Y = cursorY,
                    Width = imageWidth,
                    Height = imageHeight,
                    Url = cell.Image.Url,
                    AltText = cell.Image.AltText,
                    LinkHref = cell.Image.LinkHref,
                    AnchorId = cell.AnchorId.Length > 0 ? cell.AnchorId : cell.Image.AnchorId
                });

                cursorY += imageHeight + SmallGap;
            }

            if (!string.IsNullOrWhiteSpace(StripVtml(cell.Vtml))) {
                target.Add(new WikiTextElement {
                    X = x + TableCellPadding,
                    Y = cursorY,
                    Width = Math.Max(20, width - TableCellPadding * 2),
                    Height = Math.Max(20, height - (cursorY - y) - TableCellPadding),
                    Vtml = cell.Vtml,
                    Style = style,
                    AnchorId = cell.AnchorId
                });
            }
        }

        /// <summary>
        /// Narrowing applies only while the cursor is above a float's bottom. After that, text gets
        /// the full width again.
        /// </summary>
        private double GetUsableWidth(double indent) {
            if (currentY < activeFloatBottom && activeFloatWidth > 0) {
                return contentWidth - activeFloatWidth - indent;
            }

            return contentWidth - indent;
        }

        /// <summary>
        /// Only ever moves the cursor down.
        /// </summary>
        private void MoveBelowFloat() {
            if (currentY < activeFloatBottom) {
                currentY = activeFloatBottom;
            }
        }

        /// <summary>
        /// Empty ids are ignored. A later registration of the same id overwrites the earlier y.
        /// </summary>
        private void RegisterAnchor(string anchorId, double y) {
            if (anchorId.Length == 0) {
                return;
            }

            document.Anchors[anchorId] = y;
        }
    }

    /// <summary>
    /// A parsed table ready for layout. Rows is never empty when ParseTable returns one.
    /// </summary>
    private sealed class TableSpec {
        public bool IsInfobox { get; init; }
        /// <summary>
        /// Always positive when built by ParseTable.
        /// </summary>
        public double PreferredWidth { get; init; }
        public string CaptionVtml { get; init; } = string.Empty;
        public List<TableRowSpec> Rows { get; init; } = new();
        public string AnchorId { get; init; } = string.Empty;
    }

    /// <summary>
    /// One table row, holding at least one cell.
    /// </summary>
    private sealed class TableRowSpec {
        public List<TableCellSpec> Cells { get; init; } = new();
        public string AnchorId { get; init; } = string.Empty;
    }

    /// <summary>
    /// Vtml holds the cell text without image-bearing paragraphs, and Image holds the first image
    /// found in the cell.
    /// </summary>
    private sealed class TableCellSpec {
        public bool IsHeader { get; init; }
        /// <summary>
        /// Can be zero or negative from the source. Layout treats any value below 1 as 1.
        /// </summary>
        public int ColSpan { get; init; } = 1;
        public string Vtml { get; init; } = string.Empty;
        public ImageSpec? Image { get; init; }
        public string AnchorId { get; init; } = string.Empty;
    }

    /// <summary>
    /// Built only by ParseImageSpec, so both pixel sizes are positive and AltText is never empty.
    /// Url is absolutised when the source was root- or protocol-relative.
    /// </summary>
    private sealed class ImageSpec {
        public string Url { get; init; } = string.Empty;
        public string AltText { get; init; } = string.Empty;
        public string LinkHref { get; init; } = string.Empty;
        public int PixelWidth { get; init; }
        public int PixelHeight { get; init; }
        public string AnchorId { get; init; } = string.Empty;
    }
}
