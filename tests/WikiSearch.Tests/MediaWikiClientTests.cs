/*
 * Checks the wiki client's suggestion and page lookups against the wiki at its base URL: merging,
 * ranking and limits, language URLs, and how blank, unknown and missing titles come back.
 */
using WikiSearch;
using Xunit;

/// <summary>The lookup rules under the window's jobs, against the local wiki.</summary>
public class MediaWikiClientTests
{
    private static readonly string Wiki = MediaWikiClient.WikiBaseUrl;

    [Fact]
    public async Task SuggestionsMergeByTitleRankByScoreThenTitleAndKeepTheLimit()
    {
        MediaWikiClient client = new();
        List<WikiSuggestion> iron = await client.GetSuggestionsAsync("iron", 10, default);

        // Prefix search (120) and text search (70) both find Iron: one entry, with the higher score.
        Assert.Single(iron, s => s.Title == "Iron");
        // Iron's merged score is 120 plus the three further terms, 1990 in all, and it ranks
        // first.
        Assert.Equal(("Iron", 120 + 1000 + 650 + 220), (iron[0].Title, iron[0].Score));
        Assert.Equal(iron.OrderByDescending(s => s.Score).ThenBy(s => s.Title, StringComparer.OrdinalIgnoreCase), iron);
        Assert.True(iron.Count > 2);

        // A limit of 0 still returns the top match, while a blank query returns nothing.
        Assert.Equal(new[] { "Iron" }, (await client.GetSuggestionsAsync("iron", 0, default)).Select(s => s.Title));
        Assert.Empty(await client.GetSuggestionsAsync(" ", 10, default));

        client.LanguageCode = "de";
        // With another language set, every suggestion URL still sits under the wiki base.
        Assert.All(await client.GetSuggestionsAsync("bloomery", 10, default), s => Assert.StartsWith(Wiki + "/", s.Url));
    }

    [Fact]
    public async Task AMissingPageIsNotTakenForAPage()
    {
        MediaWikiClient client = new();
        Assert.Null(await client.LoadPageAsync(" ", default));
        Assert.Null(await client.LoadPageAsync(Wiki + "/Special:Nothing", default));

        // An unknown title gives a search results page rather than null, and never the no-article
        // text.
        WikiPageDocument? missing = await client.LoadPageAsync(Wiki + "/Zzqqxx", default);
        Assert.StartsWith("Search results for", missing!.Title);
        Assert.DoesNotContain("noarticletext", missing.ContentHtml);
    }
}
