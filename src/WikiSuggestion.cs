namespace WikiSearch
{
    /// <summary>
    /// One search suggestion. Score ranks it against the query; a higher score is a better match.
    /// </summary>
    internal sealed class WikiSuggestion
    {
        public string Title { get; init; } = string.Empty;
        public string Url { get; init; } = string.Empty;
        public string Snippet { get; init; } = string.Empty;
        public int Score { get; init; }
    }
}
