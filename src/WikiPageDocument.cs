namespace WikiSearch
{
    /// <summary>
    /// A page as loaded from the wiki: its title, URL, the content HTML and the same content as
    /// readable text.
    /// </summary>
    internal sealed class WikiPageDocument
    {
        public string Title { get; init; } = string.Empty;
        public string Url { get; init; } = string.Empty;
        public string ContentHtml { get; init; } = string.Empty;
        public string ContentText { get; init; } = string.Empty;
    }
}
