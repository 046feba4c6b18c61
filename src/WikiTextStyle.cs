/*
 * Names the text styles: body, headings, lists, quotes, tables, infobox parts, captions and code.
 */
namespace WikiSearch;

internal enum WikiTextStyle
{
    Body,
    Detail,
    Heading1,
    Heading2,
    Heading3,
    ListItem,
    Quote,
    TableCell,
    TableHeader,
    InfoboxTitle,
    InfoboxCell,
    Caption,
    Code
}
