/*
 * Resolves a free-text query or a wiki URL to one readable wiki page, and ranks title suggestions
 * for a query. LoadPageAsync tries ways to get a page in a fixed order: the URL as given, the
 * parse API by title, generated title variants, ranked suggestions, and finally the full-text
 * search page. GetSuggestionsAsync merges results from up to five search sources into one list
 * ranked by ScoreSuggestion. Every request goes through GetTextAsync, which keeps a per-instance,
 * time-limited text cache keyed by the exact URL. Language handling is driven by LanguageCode: for
 * any value other than "en", page URLs are routed through Special:MyLanguage, and a uselang
 * parameter is put on API, search and page URLs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace WikiSearch
{
    /// <summary>
    /// Instance state is the HTTP client, the cache and LanguageCode, and every fetch reads
    /// LanguageCode when it builds its URL. Set LanguageCode before a load rather than during one,
    /// or a single call can mix languages.
    /// </summary>
    internal sealed class MediaWikiClient
    {
        /// <summary>
        /// The base URL can be overridden by environment variable and is read once per process.
        /// Page, API and search URLs are all built by appending to it, so it should have no
        /// trailing slash.
        /// </summary>
        internal static readonly string WikiBaseUrl = Environment.GetEnvironmentVariable("WIKISEARCH_WIKI_URL") ?? "https://wiki.vintagestory.at";
        /// <summary>
        /// Derived once from WikiBaseUrl, so a value that isn't an absolute URI makes the type
        /// initializer throw. URL checks compare hosts against it case-insensitively.
        /// </summary>
        internal static readonly string WikiHost = new Uri(WikiBaseUrl).Host;

        private readonly HttpClient httpClient;
        /// <summary>
        /// Lifetime of each cache entry, measured from the moment it was stored.
        /// </summary>
        private readonly TimeSpan cacheTtl;
        private readonly object cacheLock = new object();
        /// <summary>
        /// Maps an exact URL string (ordinal comparison) to its response body. Every access goes
        /// through cacheLock. Expired entries are removed only when they are read again.
        /// </summary>
        private readonly Dictionary<string, CachedTextResponse> textCache = new Dictionary<string, CachedTextResponse>(StringComparer.Ordinal);

        public string LanguageCode { get; set; } = "en";

        /// <summary>
        /// A client passed in keeps its own timeout. The 20-second timeout is applied only to a
        /// client this constructor creates itself.
        /// </summary>
        public MediaWikiClient(HttpClient? httpClient = null, TimeSpan? cacheTtl = null)
        {
            this.httpClient = httpClient ?? new HttpClient();
            this.cacheTtl = cacheTtl ?? TimeSpan.FromMinutes(10);

            if (httpClient == null)
            {
                this.httpClient.Timeout = TimeSpan.FromSeconds(20);
            }

            // A default user agent is added only when the client has none, so a caller's user
            // agent is never replaced.
            if (this.httpClient.DefaultRequestHeaders.UserAgent.Count == 0)
            {
                this.httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("WikiSearchMod/1.0");
            }
        }

        /// <summary>
        /// Returns null for blank input, or when a wiki URL yields no usable title. Otherwise it
        /// falls back through several attempts and, failing all of them, returns the search results
        /// page itself as a document. The parse API and search-page fetches catch nothing here, so
        /// their HTTP or JSON errors reach the caller.
        /// </summary>
        public async Task<WikiPageDocument?> LoadPageAsync(string queryOrUrl, CancellationToken cancellationToken)
        {
            string input = (queryOrUrl ?? string.Empty).Trim();
            if (input.Length == 0)
            {
                return null;
            }

            string lookupInput = input;

            // Only http or https URLs on the wiki host take this branch. Any other input,
            // including URLs on other hosts, is treated as a title or query.
            if (TryNormalizeWikiUrl(input, out string absoluteUrl))
            {
                absoluteUrl = LocalizeWikiUrl(absoluteUrl);

                // A search URL is fetched and returned as a document as it stands, with no attempt
                // to follow its first result.
                if (LooksLikeSearchUrl(absoluteUrl))
                {
                    string directSearchHtml = await GetTextAsync(absoluteUrl, cancellationToken).ConfigureAwait(false);
                    return BuildDocument(absoluteUrl, directSearchHtml);
                }

                // TryLoadByUrlAsync rejects missing pages and content that is too thin. If the
                // page turns out to be search results, it follows the first hit.
                WikiPageDocument? fromUrl = await TryLoadByUrlAsync(absoluteUrl, cancellationToken).ConfigureAwait(false);
                if (fromUrl != null)
                {
                    return fromUrl;
                }

                // When the URL gives no title (for example a Special: page), the load ends with
                // null and no fallbacks are tried.
                if (!TryExtractTitleFromWikiUrl(absoluteUrl, out string titleFromUrl))
                {
                    return null;
                }

                // From here on the extracted title replaces the URL as the query, so the
                // candidate, suggestion and search steps below all use the title.
                lookupInput = titleFromUrl;
                WikiPageDocument? fromParse = await TryLoadByParseApiAsync(titleFromUrl, cancellationToken).ConfigureAwait(false);
                if (fromParse != null)
                {
                    // In a non-English language, the parse result is used only as confirmation
                    // that the title exists. The Special:MyLanguage version of the page is
                    // preferred when it loads.
                    if (UseLocalizedUrls)
                    {
                        WikiPageDocument? localizedFromParse = await TryLoadByUrlAsync(BuildPreferredPageUrl(titleFromUrl), cancellationToken).ConfigureAwait(false);
                        if (localizedFromParse != null)
                        {
                            return localizedFromParse;
                        }
                    }

                    return fromParse;
                }
            }

            // Each candidate is tried three ways in turn before the next candidate starts. The
            // first way that succeeds ends the whole load.
            foreach (string titleCandidate in BuildTitleCandidates(lookupInput))
            {
                if (UseLocalizedUrls)
                {
                    string localizedUrl = BuildPreferredPageUrl(titleCandidate);
                    WikiPageDocument? localizedPage = await TryLoadByUrlAsync(localizedUrl, cancellationToken).ConfigureAwait(false);
                    if (localizedPage != null)
                    {
                        return localizedPage;
                    }
                }

                // The parse API resolves redirects and normalizes the title. Its document URL is
                // built from the canonical title the API returns, and that URL is what the
                // localized retry below loads.
                WikiPageDocument? fromParse = await TryLoadByParseApiAsync(titleCandidate, cancellationToken).ConfigureAwait(false);
                if (fromParse != null)
                {
                    if (UseLocalizedUrls)
                    {
                        WikiPageDocument? localizedFromParse = await TryLoadByUrlAsync(fromParse.Url, cancellationToken).ConfigureAwait(false);
                        if (localizedFromParse != null)
                        {
                            return localizedFromParse;
                        }
                    }

                    return fromParse;
                }

                // In English this is the plain page URL. In another language it repeats the
                // localized URL already tried at the top of this loop, so that fetch comes from
                // the cache.
                string pageUrl = BuildPreferredPageUrl(titleCandidate);
                WikiPageDocument? fromUrl = await TryLoadByUrlAsync(pageUrl, cancellationToken).ConfigureAwait(false);
                if (fromUrl != null)
                {
                    return fromUrl;
                }
            }

            // Up to eight ranked suggestions for the query are tried, each by the parse API first
            // and then by its URL.
            List<WikiSuggestion> suggestions = await GetSuggestionsAsync(lookupInput, 8, cancellationToken).ConfigureAwait(false);
            foreach (WikiSuggestion suggestion in suggestions)
            {
                WikiPageDocument? fromParse = await TryLoadByParseApiAsync(suggestion.Title, cancellationToken).ConfigureAwait(false);
                if (fromParse != null)
                {
                    return fromParse;
                }

                WikiPageDocument? fromUrl = await TryLoadByUrlAsync(LocalizeWikiUrl(suggestion.Url), cancellationToken).ConfigureAwait(false);
                if (fromUrl != null)
                {
                    return fromUrl;
                }
            }

            // Last resort. The full-text search page is fetched, and its first hit is loaded when
            // one can be. Otherwise the search page itself is wrapped as the result.
            string searchUrl = BuildSearchUrl(lookupInput);
            string searchHtml = await GetTextAsync(searchUrl, cancellationToken).ConfigureAwait(false);
            WikiPageDocument? firstResult = await TryLoadFirstSearchResultDocumentAsync(searchUrl, searchHtml, cancellationToken).ConfigureAwait(false);
            if (firstResult != null)
            {
                return firstResult;
            }

            return BuildDocument(searchUrl, searchHtml);
        }

        /// <summary>
        /// Sources are queried in a fixed order: prefix search, then plain text search, fuzzy text
        /// search and OpenSearch, each only while fewer than the limit have been merged. The HTML
        /// search page comes last under its own condition. Any exception from a source,
        /// cancellation included, is swallowed so the next source still runs.
        /// </summary>
        public async Task<List<WikiSuggestion>> GetSuggestionsAsync(string query, int limit, CancellationToken cancellationToken)
        {
            string normalizedQuery = (query ?? string.Empty).Trim();
            if (normalizedQuery.Length == 0)
            {
                return new List<WikiSuggestion>();
            }

            // The limit is clamped to 1..15. A request for 0 returns at most 1 item, and a request
            // for 50 returns at most 15.
            int normalizedLimit = Math.Clamp(limit, 1, 15);
            // Titles that differ only in case count as one suggestion. MergeSuggestions keeps the
            // copy with the higher score.
            var merged = new Dictionary<string, WikiSuggestion>(StringComparer.OrdinalIgnoreCase);

            try
            {
                List<WikiSuggestion> prefixItems = await FetchPrefixSuggestionsAsync(normalizedQuery, normalizedLimit, cancellationToken).ConfigureAwait(false);
                MergeSuggestions(prefixItems, merged);
            }
            catch
            {
            }

            if (merged.Count < normalizedLimit)
            {
                try
                {
                    List<WikiSuggestion> searchItems = await FetchSearchSuggestionsAsync(normalizedQuery, normalizedLimit, false, cancellationToken).ConfigureAwait(false);
                    MergeSuggestions(searchItems, merged);
                }
                catch
                {
                }
            }

            if (merged.Count < normalizedLimit)
            {
                try
                {
                    List<WikiSuggestion> fuzzyItems = await FetchSearchSuggestionsAsync(normalizedQuery, normalizedLimit, true, cancellationToken).ConfigureAwait(false);
                    MergeSuggestions(fuzzyItems, merged);
                }
                catch
                {
                }
            }

            if (merged.Count < normalizedLimit)
            {
                try
                {
                    List<WikiSuggestion> openSearchItems = await FetchOpenSearchSuggestionsAsync(normalizedQuery, normalizedLimit, cancellationToken).ConfigureAwait(false);
                    MergeSuggestions(openSearchItems, merged);
                }
                catch
                {
                }
            }

            // The HTML search page is also scraped for any non-English language, for queries with
            // any non-ASCII character, or when every API source came back empty. This step ignores
            // how many suggestions are already merged.
            if (UseLocalizedUrls || normalizedQuery.Any(ch => ch > 127) || merged.Count == 0)
            {
                try
                {
                    List<WikiSuggestion> htmlItems = await FetchHtmlSearchSuggestionsAsync(normalizedQuery, normalizedLimit, cancellationToken).ConfigureAwait(false);
                    MergeSuggestions(htmlItems, merged);
                }
                catch
                {
                }
            }

            // Sorted by score with the highest first, and ties are broken by title ignoring case.
            // The source boosts set the base scores: prefix 120, HTML 95, OpenSearch 85, text
            // search 70 and fuzzy 30.
            return merged.Values
                .OrderByDescending(s => s.Score)
                .ThenBy(s => s.Title, StringComparer.OrdinalIgnoreCase)
                .Take(normalizedLimit)
                .ToList();
        }

        /// <summary>
        /// An OpenSearch response is a JSON array whose element 1 is the list of titles. Any other
        /// shape gives an empty list. Invalid JSON throws, and GetSuggestionsAsync swallows it.
        /// </summary>
        private async Task<List<WikiSuggestion>> FetchOpenSearchSuggestionsAsync(string query, int limit, CancellationToken cancellationToken)
        {
            string encoded = Uri.EscapeDataString(query);
            string url = BuildApiUrl($"action=opensearch&search={encoded}&limit={limit}&namespace=0&format=json");
            string payload = await GetTextAsync(url, cancellationToken).ConfigureAwait(false);

            JArray? root = JToken.Parse(payload) as JArray;
            JArray? titles = root != null && root.Count > 1 ? root[1] as JArray : null;

            if (titles == null)
            {
                return new List<WikiSuggestion>();
            }

            var results = new List<WikiSuggestion>(titles.Count);
            foreach (string? token in titles.Values<string>())
            {
                string title = token?.Trim() ?? string.Empty;
                if (title.Length == 0)
                {
                    continue;
                }

                results.Add(new WikiSuggestion
                {
                    Title = title,
                    Url = BuildPreferredPageUrl(title),
                    Snippet = string.Empty,
                    Score = ScoreSuggestion(query, title, 85)
                });
            }

            return results;
        }

        /// <summary>
        /// Runs a prefixsearch list query. It carries the highest source boost, 120, because its
        /// titles begin with the query text.
        /// </summary>
        private async Task<List<WikiSuggestion>> FetchPrefixSuggestionsAsync(string query, int limit, CancellationToken cancellationToken)
        {
            string encoded = Uri.EscapeDataString(query);
            string url = BuildApiUrl($"action=query&list=prefixsearch&pssearch={encoded}&pslimit={limit}&format=json");
            string payload = await GetTextAsync(url, cancellationToken).ConfigureAwait(false);

            JObject root = JObject.Parse(payload);
            JArray? nodes = root["query"]?["prefixsearch"] as JArray;
            if (nodes == null)
            {
                return new List<WikiSuggestion>();
            }

            var results = new List<WikiSuggestion>(nodes.Count);
            foreach (JObject node in nodes.OfType<JObject>())
            {
                string title = node["title"]?.Value<string>()?.Trim() ?? string.Empty;
                if (title.Length == 0)
                {
                    continue;
                }

                results.Add(new WikiSuggestion
                {
                    Title = title,
                    Url = BuildPreferredPageUrl(title),
                    Snippet = string.Empty,
                    Score = ScoreSuggestion(query, title, 120)
                });
            }

            return results;
        }

        /// <summary>
        /// When fuzzy is true, "~" is appended to the search text and the boost drops from 70 to
        /// 30. Scoring still uses the query without "~", so it matches the same way either way.
        /// </summary>
        private async Task<List<WikiSuggestion>> FetchSearchSuggestionsAsync(string query, int limit, bool fuzzy, CancellationToken cancellationToken)
        {
            string queryText = fuzzy ? query + "~" : query;
            string encoded = Uri.EscapeDataString(queryText);
            string url = BuildApiUrl($"action=query&list=search&srsearch={encoded}&srlimit={limit}&srwhat=text&format=json");
            string payload = await GetTextAsync(url, cancellationToken).ConfigureAwait(false);

            JObject root = JObject.Parse(payload);
            JArray? nodes = root["query"]?["search"] as JArray;
            if (nodes == null)
            {
                return new List<WikiSuggestion>();
            }

            var results = new List<WikiSuggestion>(nodes.Count);
            foreach (JObject node in nodes.OfType<JObject>())
            {
                string title = node["title"]?.Value<string>()?.Trim() ?? string.Empty;
                if (title.Length == 0)
                {
                    continue;
                }

                // Search snippets arrive as HTML markup, so tags and entities are removed before
                // the snippet is stored.
                string snippet = CleanSnippet(node["snippet"]?.Value<string>() ?? string.Empty);

                results.Add(new WikiSuggestion
                {
                    Title = title,
                    Url = BuildPreferredPageUrl(title),
                    Snippet = snippet,
                    Score = ScoreSuggestion(query, title, fuzzy ? 30 : 70)
                });
            }

            return results;
        }

        /// <summary>
        /// Scrapes result headings from the wiki's own search page. The regex needs a double-quoted
        /// href followed by a double-quoted title attribute inside the first anchor after each
        /// heading div.
        /// </summary>
        private async Task<List<WikiSuggestion>> FetchHtmlSearchSuggestionsAsync(string query, int limit, CancellationToken cancellationToken)
        {
            string url = BuildSearchUrl(query);
            string html = await GetTextAsync(url, cancellationToken).ConfigureAwait(false);

            MatchCollection matches = SearchResultHeadingRegex.Matches(html);
            if (matches.Count == 0)
            {
                return new List<WikiSuggestion>();
            }

            // Capacity is sized for the smaller of limit and the match count, because the loop
            // stops once limit items are collected.
            var results = new List<WikiSuggestion>(Math.Min(limit, matches.Count));
            foreach (Match match in matches)
            {
                string href = WebUtility.HtmlDecode(match.Groups["href"].Value).Trim();
                string title = NormalizeWikiTitle(WebUtility.HtmlDecode(match.Groups["title"].Value));
                if (href.Length == 0 || title.Length == 0)
                {
                    continue;
                }

                // Relative links are made absolute on the wiki base before they are localized. A
                // path such as "/Iron" is relative here, though on Unix it parses as a file URI.
                if (href.StartsWith("/", StringComparison.Ordinal) || !Uri.TryCreate(href, UriKind.Absolute, out Uri? absoluteUri))
                {
                    if (!href.StartsWith("/", StringComparison.Ordinal))
                    {
                        href = "/" + href;
                    }

                    absoluteUri = new Uri(WikiBaseUrl + href);
                }

                results.Add(new WikiSuggestion
                {
                    Title = title,
                    Url = LocalizeWikiUrl(absoluteUri.ToString()),
                    Snippet = string.Empty,
                    Score = ScoreSuggestion(query, title, 95)
                });

                if (results.Count >= limit)
                {
                    break;
                }
            }

            return results;
        }

        /// <summary>
        /// Only successful responses are cached. EnsureSuccessStatusCode throws
        /// HttpRequestException for any other status before SetCache runs, so failures are retried
        /// on the next call.
        /// </summary>
        private async Task<string> GetTextAsync(string absoluteUrl, CancellationToken cancellationToken)
        {
            // A cache hit returns without any network call. The URL must match byte for byte, so
            // the same address with a different uselang value is a separate entry.
            if (TryGetCache(absoluteUrl, out string cachedText))
            {
                return cachedText;
            }

            using HttpResponseMessage response = await httpClient
                .GetAsync(absoluteUrl, HttpCompletionOption.ResponseContentRead, cancellationToken)
                .ConfigureAwait(false);

            response.EnsureSuccessStatusCode();
            string payload = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            SetCache(absoluteUrl, payload);
            return payload;
        }

        /// <summary>
        /// An entry counts as expired at exactly its expiry instant (&lt;=). Expired entries are
        /// removed on this read, which keeps the dictionary from holding stale text for keys that
        /// are still used.
        /// </summary>
        private bool TryGetCache(string key, out string text)
        {
            lock (cacheLock)
            {
                if (!textCache.TryGetValue(key, out CachedTextResponse? cached))
                {
                    text = string.Empty;
                    return false;
                }

                if (cached.ExpiresAtUtc <= DateTimeOffset.UtcNow)
                {
                    textCache.Remove(key);
                    text = string.Empty;
                    return false;
                }

                text = cached.Text;
                return true;
            }
        }

        /// <summary>
        /// Overwrites any existing entry for the key and restarts its lifetime from now.
        /// </summary>
        private void SetCache(string key, string text)
        {
            lock (cacheLock)
            {
                textCache[key] = new CachedTextResponse
                {
                    Text = text,
                    ExpiresAtUtc = DateTimeOffset.UtcNow.Add(cacheTtl)
                };
            }
        }

        /// <summary>
        /// Returns null for missing pages, for thin content and for HTTP errors. Timeouts and
        /// cancellation are not HttpRequestException, so they still propagate.
        /// </summary>
        private async Task<WikiPageDocument?> TryLoadByUrlAsync(string absoluteUrl, CancellationToken cancellationToken)
        {
            try
            {
                string html = await GetTextAsync(absoluteUrl, cancellationToken).ConfigureAwait(false);
                if (LooksLikeMissingPage(html))
                {
                    return null;
                }

                // A page detected as search results, by its URL or by markers in its HTML, is
                // replaced by its first hit, or by null when it has none.
                if (LooksLikeSearchResultsPage(absoluteUrl, html))
                {
                    return await TryLoadFirstSearchResultDocumentAsync(absoluteUrl, html, cancellationToken).ConfigureAwait(false);
                }

                WikiPageDocument document = BuildDocument(absoluteUrl, html);
                // BuildDocument fills empty content with placeholder text. LooksMeaningfulContent
                // rejects that placeholder, so an empty page becomes null here.
                return LooksMeaningfulContent(document.ContentText) ? document : null;
            }
            catch (HttpRequestException)
            {
                return null;
            }
        }

        /// <summary>
        /// Loads the first hit of a search results page: through the parse API by the hit's title,
        /// else by the hit's URL. Null when the page has no hit or the hit doesn't load.
        /// </summary>
        private async Task<WikiPageDocument?> TryLoadFirstSearchResultDocumentAsync(string searchUrl, string searchHtml, CancellationToken cancellationToken)
        {
            string firstResultUrl = ExtractFirstSearchResultUrl(searchHtml);
            if (firstResultUrl.Length == 0)
            {
                return null;
            }

            if (TryExtractTitleFromWikiUrl(firstResultUrl, out string firstTitle))
            {
                WikiPageDocument? fromParse = await TryLoadByParseApiAsync(firstTitle, cancellationToken).ConfigureAwait(false);
                if (fromParse != null)
                {
                    return fromParse;
                }
            }

            return await TryLoadByUrlAsync(firstResultUrl, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Fetches rendered page HTML through action=parse. It returns null when the API reports an
        /// error (such as a missing page), when there is no parse object or HTML, or when the text
        /// is too thin.
        /// </summary>
        private async Task<WikiPageDocument?> TryLoadByParseApiAsync(string pageTitle, CancellationToken cancellationToken)
        {
            string title = (pageTitle ?? string.Empty).Trim();
            if (title.Length == 0)
            {
                return null;
            }

            string encodedTitle = Uri.EscapeDataString(title);
            // formatversion=2 returns "text" and "displaytitle" as plain strings rather than
            // objects keyed by "*", and the Value<string>() reads below rely on that.
            string url = BuildApiUrl(
                "action=parse" +
                "&page=" + encodedTitle +
                "&prop=text|displaytitle" +
                "&formatversion=2" +
                "&format=json");

            string payload = await GetTextAsync(url, cancellationToken).ConfigureAwait(false);
            JObject root = JObject.Parse(payload);
            if (root["error"] != null)
            {
                return null;
            }

            JObject? parse = root["parse"] as JObject;
            if (parse == null)
            {
                return null;
            }

            string html = parse["text"]?.Value<string>() ?? string.Empty;
            if (html.Length == 0)
            {
                return null;
            }

            // The API's canonical title, after redirects and normalization, is used for the URL.
            // The trimmed requested title is kept only when the API omits it.
            string canonicalTitle = parse["title"]?.Value<string>()?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(canonicalTitle))
            {
                canonicalTitle = title;
            }

            // displaytitle can contain HTML markup, so CleanSnippet reduces it to plain text
            // before it becomes the document title.
            string displayTitle = CleanSnippet(parse["displaytitle"]?.Value<string>() ?? string.Empty);
            if (displayTitle.Length == 0)
            {
                displayTitle = canonicalTitle;
            }

            string contentText = HtmlToReadableText(html);
            if (!LooksMeaningfulContent(contentText))
            {
                return null;
            }

            return new WikiPageDocument
            {
                Title = displayTitle,
                Url = BuildPreferredPageUrl(canonicalTitle),
                ContentHtml = html,
                ContentText = contentText
            };
        }

        /// <summary>
        /// The minimum is 24 characters after trimming. A stub with a 20-character body fails, and
        /// so does the placeholder text BuildDocument writes for empty content.
        /// </summary>
        private static bool LooksMeaningfulContent(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            string normalized = text.Trim();
            if (normalized.Length < 24)
            {
                return false;
            }

            if (normalized.Contains("页面内容为空或解析失败", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Builds a document straight from a full page's HTML. It never returns null and never
        /// checks whether the content is meaningful, so callers that need that check must apply it
        /// themselves.
        /// </summary>
        private static WikiPageDocument BuildDocument(string url, string html)
        {
            string title = ExtractTitle(html, url);
            string mainContentHtml = ExtractMainContentHtml(html);
            // ExtractMainContentHtml falls back to the whole page, so mainContentHtml is empty
            // only when html itself is empty.
            string contentText = HtmlToReadableText(mainContentHtml.Length > 0 ? mainContentHtml : html);

            if (contentText.Length == 0)
            {
                contentText = "页面内容为空或解析失败。";
            }

            return new WikiPageDocument
            {
                Title = title,
                Url = url,
                ContentHtml = mainContentHtml.Length > 0 ? mainContentHtml : html,
                ContentText = contentText
            };
        }

        /// <summary>
        /// Uses the first &lt;title&gt; element, decoded and with non-breaking spaces turned into
        /// spaces. The page URL is returned when there is no title element or the title ends up
        /// empty.
        /// </summary>
        private static string ExtractTitle(string html, string fallbackUrl)
        {
            Match match = TitleRegex.Match(html);
            if (!match.Success)
            {
                return fallbackUrl;
            }

            string title = WebUtility.HtmlDecode(match.Groups["title"].Value).Trim();
            title = title.Replace('\u00A0', ' ');

            // The site-name suffix is removed so a title such as "Iron ore - <site suffix>"
            // becomes "Iron ore". The suffix match ignores case.
            if (title.EndsWith(" - Vintage Story Wiki", StringComparison.OrdinalIgnoreCase))
            {
                title = title[..^" - Vintage Story Wiki".Length].Trim();
            }

            return title.Length == 0 ? fallbackUrl : title;
        }

        /// <summary>
        /// The first div whose class attribute contains "mw-parser-output" is preferred, then the
        /// div with id "mw-content-text", then the whole page.
        /// </summary>
        private static string ExtractMainContentHtml(string html)
        {
            string directParserOutput = ExtractDivInnerHtmlByClassContains(html, "mw-parser-output");
            if (directParserOutput.Length > 0)
            {
                return directParserOutput;
            }

            string contentText = ExtractDivInnerHtmlById(html, "mw-content-text");
            if (contentText.Length > 0)
            {
                return contentText;
            }

            return html;
        }

        /// <summary>
        /// The id has to appear exactly as id="x" or id='x', with no spaces around "=". The
        /// double-quoted form is looked for first.
        /// </summary>
        private static string ExtractDivInnerHtmlById(string html, string id)
        {
            if (string.IsNullOrEmpty(html) || string.IsNullOrEmpty(id))
            {
                return string.Empty;
            }

            string quotedId = "id=\"" + id + "\"";
            string singleQuotedId = "id='" + id + "'";
            int attrIndex = html.IndexOf(quotedId, StringComparison.OrdinalIgnoreCase);
            if (attrIndex < 0)
            {
                attrIndex = html.IndexOf(singleQuotedId, StringComparison.OrdinalIgnoreCase);
            }

            if (attrIndex < 0)
            {
                return string.Empty;
            }

            return ExtractDivInnerHtmlByAttrIndex(html, attrIndex);
        }

        /// <summary>
        /// Walks the class attributes in document order, taking whichever quote style appears next.
        /// It matches by substring, so "mw-parser-output-x" would also match the token
        /// "mw-parser-output".
        /// </summary>
        private static string ExtractDivInnerHtmlByClassContains(string html, string classToken)
        {
            if (string.IsNullOrEmpty(html) || string.IsNullOrEmpty(classToken))
            {
                return string.Empty;
            }

            string classDouble = "class=\"";
            string classSingle = "class='";

            int search = 0;
            while (search < html.Length)
            {
                int attrStart = html.IndexOf(classDouble, search, StringComparison.OrdinalIgnoreCase);
                int attrStartSingle = html.IndexOf(classSingle, search, StringComparison.OrdinalIgnoreCase);
                // Takes the nearer of the two quote styles. -1 means none was found, and the
                // branch order keeps one missing form from winning through Math.Min.
                int chosenAttr = attrStart < 0 ? attrStartSingle : (attrStartSingle < 0 ? attrStart : Math.Min(attrStart, attrStartSingle));

                if (chosenAttr < 0)
                {
                    return string.Empty;
                }

                // The character right after "class=" is the quote that opened the value, and the
                // value runs to the next copy of that same character.
                char quote = html[chosenAttr + "class=".Length];
                int classValueStart = chosenAttr + "class=".Length + 1;
                int classValueEnd = html.IndexOf(quote, classValueStart);
                if (classValueEnd < 0)
                {
                    return string.Empty;
                }

                string classValue = html.Substring(classValueStart, classValueEnd - classValueStart);
                if (classValue.IndexOf(classToken, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return ExtractDivInnerHtmlByAttrIndex(html, chosenAttr);
                }

                // Searching resumes after this attribute's closing quote, so the loop always moves
                // forward.
                search = classValueEnd + 1;
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns the inner HTML of the div containing attrIndex by counting nested &lt;div and
        /// &lt;/div occurrences. An unbalanced page, where a closing tag runs out, gives an empty
        /// string rather than a partial result.
        /// </summary>
        private static string ExtractDivInnerHtmlByAttrIndex(string html, int attrIndex)
        {
            // The search runs backward from the attribute, so the nearest "<div" before it is
            // taken as the start of the element that carries the attribute.
            int divStart = html.LastIndexOf("<div", attrIndex, StringComparison.OrdinalIgnoreCase);
            if (divStart < 0)
            {
                return string.Empty;
            }

            int divTagEnd = html.IndexOf('>', divStart);
            if (divTagEnd < 0)
            {
                return string.Empty;
            }

            // depth 1 stands for the opening div itself. Each inner open adds one and each close
            // removes one, and the matching close is the one that brings depth to 0.
            int depth = 1;
            int cursor = divTagEnd + 1;

            while (cursor < html.Length)
            {
                int nextOpen = html.IndexOf("<div", cursor, StringComparison.OrdinalIgnoreCase);
                int nextClose = html.IndexOf("</div", cursor, StringComparison.OrdinalIgnoreCase);

                if (nextClose < 0)
                {
                    return string.Empty;
                }

                // Whichever tag comes first wins. For "<div><div></div></div>", depth goes 1→2→1→0
                // and the inner HTML is "<div></div>".
                if (nextOpen >= 0 && nextOpen < nextClose)
                {
                    depth++;
                    cursor = nextOpen + 4;
                    continue;
                }

                depth--;
                if (depth == 0)
                {
                    int innerStart = divTagEnd + 1;
                    int innerLength = nextClose - innerStart;
                    return innerLength > 0 ? html.Substring(innerStart, innerLength) : string.Empty;
                }

                // Moves past the six characters of "</div>". The open branch above skips four
                // characters, the length of "<div".
                cursor = nextClose + 6;
            }

            return string.Empty;
        }

        /// <summary>
        /// The result is always rebuilt on WikiBaseUrl, so an http link takes the base URL's
        /// scheme. A leading /wiki/ is dropped, so a path of "/wiki/Iron" with query "?a=1" becomes
        /// WikiBaseUrl + "/Iron?a=1".
        /// </summary>
        private static bool TryNormalizeWikiUrl(string input, out string normalizedUrl)
        {
            if (!Uri.TryCreate(input, UriKind.Absolute, out Uri? uri) ||
                (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp) ||
                !uri.Host.Equals(WikiHost, StringComparison.OrdinalIgnoreCase))
            {
                normalizedUrl = string.Empty;
                return false;
            }

            string path = uri.AbsolutePath;
            if (path.StartsWith("/wiki/", StringComparison.OrdinalIgnoreCase))
            {
                path = "/" + path[6..];
            }

            normalizedUrl = WikiBaseUrl + path + uri.Query + uri.Fragment;
            return true;
        }

        /// <summary>
        /// Accepts "/index.php?title=X", "/X", "/wiki/X" and "/Special:MyLanguage/X". Special:
        /// pages are rejected, and underscores become spaces, so "/wiki/Iron_ore" gives "Iron ore".
        /// </summary>
        private static bool TryExtractTitleFromWikiUrl(string url, out string title)
        {
            title = string.Empty;
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri))
            {
                return false;
            }

            if (!uri.Host.Equals(WikiHost, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // For /index.php, a non-blank title parameter decides the result directly. Without
            // one, the path itself ("index.php") is used as the title below.
            if (uri.AbsolutePath.Equals("/index.php", StringComparison.OrdinalIgnoreCase))
            {
                string queryTitle = GetQueryValue(uri.Query, "title");
                if (!string.IsNullOrWhiteSpace(queryTitle))
                {
                    title = NormalizeWikiTitle(queryTitle);
                    return title.Length > 0 && !title.StartsWith("Special:", StringComparison.OrdinalIgnoreCase);
                }
            }

            string candidatePath = Uri.UnescapeDataString(uri.AbsolutePath.Trim('/')).Replace('_', ' ').Trim();
            if (candidatePath.Length == 0)
            {
                return false;
            }

            if (candidatePath.StartsWith("wiki/", StringComparison.OrdinalIgnoreCase))
            {
                candidatePath = candidatePath[5..].Trim();
            }

            // The MyLanguage prefix is removed so a localized link resolves to its base title.
            // Without this, the Special: check below would reject it.
            if (candidatePath.StartsWith("Special:MyLanguage/", StringComparison.OrdinalIgnoreCase))
            {
                candidatePath = candidatePath[19..].Trim();
            }

            title = NormalizeWikiTitle(candidatePath);
            return title.Length > 0 && !title.StartsWith("Special:", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the first value whose key matches ignoring case, percent-decoded. "+" is not
        /// turned into a space. A key with no "=" gives an empty value.
        /// </summary>
        private static string GetQueryValue(string query, string key)
        {
            if (string.IsNullOrEmpty(query) || string.IsNullOrEmpty(key))
            {
                return string.Empty;
            }

            string queryWithoutPrefix = query[0] == '?' ? query[1..] : query;
            var parts = queryWithoutPrefix.Split('&', StringSplitOptions.RemoveEmptyEntries);

            foreach (string pair in parts)
            {
                var kv = pair.Split('=', 2, StringSplitOptions.None);
                string currentKey = Uri.UnescapeDataString(kv[0]);
                if (!currentKey.Equals(key, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                string rawValue = kv.Length > 1 ? kv[1] : string.Empty;
                // A matching key whose value is empty still returns here, so a later duplicate key
                // is never reached.
                return Uri.UnescapeDataString(rawValue);
            }

            return string.Empty;
        }

        /// <summary>
        /// Percent-decodes the value and turns underscores into spaces, so "Iron%20ore" and
        /// "Iron_ore" both become "Iron ore".
        /// </summary>
        private static string NormalizeWikiTitle(string value)
        {
            string titleCandidate = Uri.UnescapeDataString((value ?? string.Empty).Trim());
            return titleCandidate.Replace('_', ' ').Trim();
        }

        /// <summary>
        /// Produces titles to try, lazily and in order. For "iron" the order is "iron/zh",
        /// "iron/zh-cn", "iron/zh-hans", "iron", then "Iron". A title that already contains "/" is
        /// yielded alone.
        /// </summary>
        private static IEnumerable<string> BuildTitleCandidates(string input)
        {
            string title = input.Trim();
            if (title.Length == 0)
            {
                yield break;
            }

            if (title.Contains("/", StringComparison.Ordinal))
            {
                yield return title;
                yield break;
            }

            yield return title + "/zh";
            yield return title + "/zh-cn";
            yield return title + "/zh-hans";
            yield return title;

            // The upper-first variant is added only when it differs from the input. For "Iron" it
            // isn't, so four candidates come out.
            if (char.IsLetter(title[0]))
            {
                string upperFirst = char.ToUpperInvariant(title[0]) + title[1..];
                if (!upperFirst.Equals(title, StringComparison.Ordinal))
                {
                    yield return upperFirst;
                }
            }
        }

        /// <summary>
        /// Backslashes count as path separators, and empty segments are dropped. Each segment has
        /// its spaces turned into underscores and is then percent-escaped, so "Iron ore/zh" gives
        /// WikiBaseUrl + "/Iron_ore/zh".
        /// </summary>
        private static string BuildWikiPageUrl(string title)
        {
            string normalizedTitle = (title ?? string.Empty).Trim().Replace('\\', '/');
            if (normalizedTitle.Length == 0)
            {
                return WikiBaseUrl;
            }

            string[] segments = normalizedTitle.Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (segments.Length == 0)
            {
                return WikiBaseUrl;
            }

            for (int i = 0; i < segments.Length; i++)
            {
                string segment = segments[i].Trim().Replace(' ', '_');
                segments[i] = Uri.EscapeDataString(segment);
            }

            return WikiBaseUrl + "/" + string.Join("/", segments);
        }

        /// <summary>
        /// Any code other than "en", compared ignoring case, switches URL building to
        /// Special:MyLanguage paths.
        /// </summary>
        private bool UseLocalizedUrls => !LanguageCode.Equals("en", StringComparison.OrdinalIgnoreCase);

        private string BuildPreferredPageUrl(string title)
        {
            return UseLocalizedUrls ? BuildLocalizedPageUrl(title) : BuildWikiPageUrl(title);
        }

        /// <summary>
        /// An empty title maps to the localized main page. A title that already starts with
        /// Special:MyLanguage/ has that prefix removed so it isn't doubled.
        /// </summary>
        private string BuildLocalizedPageUrl(string title)
        {
            string normalizedTitle = NormalizeWikiTitle(title).Replace('\\', '/');
            if (normalizedTitle.Length == 0)
            {
                return WithLanguage(WikiBaseUrl + "/Special:MyLanguage/Main_Page");
            }

            if (normalizedTitle.StartsWith("Special:MyLanguage/", StringComparison.OrdinalIgnoreCase))
            {
                normalizedTitle = normalizedTitle[19..].Trim();
            }

            string[] segments = normalizedTitle.Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (segments.Length == 0)
            {
                return WithLanguage(WikiBaseUrl + "/Special:MyLanguage/Main_Page");
            }

            for (int i = 0; i < segments.Length; i++)
            {
                string segment = segments[i].Trim().Replace(' ', '_');
                segments[i] = Uri.EscapeDataString(segment);
            }

            return WithLanguage(WikiBaseUrl + "/Special:MyLanguage/" + string.Join("/", segments));
        }

        /// <summary>
        /// Every API URL gets origin=* and a uselang that matches LanguageCode. Because uselang is
        /// part of the URL, cached responses are kept apart by language.
        /// </summary>
        private string BuildApiUrl(string query)
        {
            return WithLanguage(WikiBaseUrl + "/api.php?" + query + "&origin=*");
        }

        /// <summary>
        /// A blank LanguageCode falls back to "en", and surrounding spaces are trimmed.
        /// </summary>
        private string WithLanguage(string url)
        {
            string language = string.IsNullOrWhiteSpace(LanguageCode) ? "en" : LanguageCode.Trim();
            return ReplaceQueryValue(url, "uselang", language);
        }

        /// <summary>
        /// In English URLs come back unchanged, and so do URLs on other hosts. API, search and
        /// MyLanguage URLs only get uselang. Other page URLs are rebuilt from their title, which
        /// drops any other query parameters.
        /// </summary>
        private string LocalizeWikiUrl(string absoluteUrl)
        {
            if (!UseLocalizedUrls)
            {
                return absoluteUrl;
            }

            if (!Uri.TryCreate(absoluteUrl, UriKind.Absolute, out Uri? uri) || !uri.Host.Equals(WikiHost, StringComparison.OrdinalIgnoreCase))
            {
                return absoluteUrl;
            }

            // These already carry their target in the path or query, so rewriting them as
            // MyLanguage page URLs would break them.
            if (uri.AbsolutePath.StartsWith("/api.php", StringComparison.OrdinalIgnoreCase) || LooksLikeSearchUrl(absoluteUrl))
            {
                return WithLanguage(absoluteUrl);
            }

            string path = Uri.UnescapeDataString(uri.AbsolutePath.Trim('/')).Replace('_', ' ').Trim();
            if (path.StartsWith("Special:MyLanguage/", StringComparison.OrdinalIgnoreCase))
            {
                return WithLanguage(absoluteUrl);
            }

            if (TryExtractTitleFromWikiUrl(absoluteUrl, out string extractedTitle))
            {
                return BuildLocalizedPageUrl(extractedTitle);
            }

            return WithLanguage(absoluteUrl);
        }

        /// <summary>
        /// Every occurrence of the key, matched ignoring case, is replaced with the new escaped
        /// value, and other pairs keep their raw text. The pair is appended when the key is absent.
        /// A URL that isn't absolute comes back unchanged.
        /// </summary>
        private static string ReplaceQueryValue(string url, string key, string value)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri))
            {
                return url;
            }

            var rebuiltParts = new List<string>();
            bool replaced = false;

            foreach (string pair in (uri.Query.Length > 0 ? uri.Query[1..] : string.Empty).Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                string[] kv = pair.Split('=', 2, StringSplitOptions.None);
                string currentKey = Uri.UnescapeDataString(kv[0]);
                if (currentKey.Equals(key, StringComparison.OrdinalIgnoreCase))
                {
                    rebuiltParts.Add(Uri.EscapeDataString(key) + "=" + Uri.EscapeDataString(value));
                    replaced = true;
                    continue;
                }

                rebuiltParts.Add(pair);
            }

            if (!replaced)
            {
                rebuiltParts.Add(Uri.EscapeDataString(key) + "=" + Uri.EscapeDataString(value));
            }

            var builder = new UriBuilder(uri)
            {
                Query = string.Join("&", rebuiltParts)
            };

            return builder.Uri.ToString();
        }

        /// <summary>
        /// Builds a full-text search through index.php, with the title parameter pre-escaped as
        /// "Special%3ASearch". LooksLikeSearchUrl recognizes this form after decoding.
        /// </summary>
        private string BuildSearchUrl(string query)
        {
            string escaped = Uri.EscapeDataString(query.Trim());
            return WithLanguage($"{WikiBaseUrl}/index.php?search={escaped}&title=Special%3ASearch&fulltext=1");
        }

        /// <summary>
        /// Takes the href of the first anchor after the first result-heading div. Returns an empty
        /// string when there is no match or the href is blank.
        /// </summary>
        private string ExtractFirstSearchResultUrl(string searchPageHtml)
        {
            if (string.IsNullOrEmpty(searchPageHtml))
            {
                return string.Empty;
            }

            Match match = FirstResultRegex.Match(searchPageHtml);
            if (!match.Success)
            {
                return string.Empty;
            }

            string href = WebUtility.HtmlDecode(match.Groups["href"].Value).Trim();
            if (href.Length == 0)
            {
                return string.Empty;
            }

            // An absolute href is returned without localization, while relative ones below go
            // through LocalizeWikiUrl. Hrefs from "/" are relative, though on Unix they parse as
            // file URIs.
            if (!href.StartsWith("/", StringComparison.Ordinal) && Uri.TryCreate(href, UriKind.Absolute, out Uri? absolute))
            {
                return absolute.ToString();
            }

            // A protocol-relative href such as "//host/Page" gets https and is returned without
            // localization.
            if (href.StartsWith("//", StringComparison.Ordinal))
            {
                return "https:" + href;
            }

            if (!href.StartsWith("/", StringComparison.Ordinal))
            {
                href = "/" + href;
            }

            return LocalizeWikiUrl(WikiBaseUrl + href);
        }

        /// <summary>
        /// An empty body counts as missing. Otherwise any of three markers counts, matched ignoring
        /// case: MediaWiki's noarticletext class, its English missing-page sentence, or a
        /// non-English equivalent.
        /// </summary>
        private static bool LooksLikeMissingPage(string html)
        {
            if (string.IsNullOrEmpty(html))
            {
                return true;
            }

            return html.IndexOf("noarticletext", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   html.IndexOf("There is currently no text in this page", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   html.IndexOf("此页面当前没有内容", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Recognizes both path-style and index.php-style Special:Search URLs on the wiki host.
        /// </summary>
        private static bool LooksLikeSearchUrl(string url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri))
            {
                return false;
            }

            if (!uri.Host.Equals(WikiHost, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // The path is decoded, so "/Special%3ASearch" matches the same way "/Special:Search"
            // does.
            string normalizedPath = Uri.UnescapeDataString(uri.AbsolutePath.Trim('/'));
            if (normalizedPath.Equals("Special:Search", StringComparison.OrdinalIgnoreCase) ||
                normalizedPath.Equals("wiki/Special:Search", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (uri.AbsolutePath.Equals("/index.php", StringComparison.OrdinalIgnoreCase))
            {
                string titleValue = GetQueryValue(uri.Query, "title");
                return titleValue.Equals("Special:Search", StringComparison.OrdinalIgnoreCase);
            }

            return false;
        }

        /// <summary>
        /// Beyond the URL check, HTML markers catch search pages that a redirect or an ordinary
        /// page URL produced. These are the special-page name in the page config and the result or
        /// no-results containers.
        /// </summary>
        private static bool LooksLikeSearchResultsPage(string url, string html)
        {
            if (LooksLikeSearchUrl(url))
            {
                return true;
            }

            if (string.IsNullOrWhiteSpace(html))
            {
                return false;
            }

            return html.IndexOf("wgCanonicalSpecialPageName\":\"Search\"", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   html.IndexOf("mw-search-results", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   html.IndexOf("mw-search-nonefound", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Turns HTML into plain text through a fixed series of regex passes. Structural tags
        /// become newlines, list items become "• " lines and table cells are separated by two
        /// spaces.
        /// </summary>
        private static string HtmlToReadableText(string html)
        {
            if (string.IsNullOrWhiteSpace(html))
            {
                return string.Empty;
            }

            // Comments, scripts and styles are removed first, with their contents, so none of that
            // text survives when the remaining tags are stripped later.
            string text = CommentRegex.Replace(html, string.Empty);
            text = ScriptRegex.Replace(text, string.Empty);
            text = StyleRegex.Replace(text, string.Empty);

            // Paragraph ends give a blank line, headings are set off by blank lines, and rows
            // start new lines. The generic tag strip further down removes whatever other tags are
            // left.
            text = Regex.Replace(text, @"(?i)<br\s*/?>", "\n");
            text = Regex.Replace(text, @"(?i)</p\s*>", "\n\n");
            text = Regex.Replace(text, @"(?i)<p[^>]*>", string.Empty);
            text = Regex.Replace(text, @"(?i)<li[^>]*>", "• ");
            text = Regex.Replace(text, @"(?i)</li\s*>", "\n");
            text = Regex.Replace(text, @"(?i)<h[1-6][^>]*>", "\n\n");
            text = Regex.Replace(text, @"(?i)</h[1-6]\s*>", "\n");
            text = Regex.Replace(text, @"(?i)<tr[^>]*>", "\n");
            text = Regex.Replace(text, @"(?i)</tr\s*>", string.Empty);
            text = Regex.Replace(text, @"(?i)</t[dh]\s*>", "  ");
            text = Regex.Replace(text, @"(?i)<(ul|ol|table|section|article|div)[^>]*>", "\n");
            text = Regex.Replace(text, @"(?i)</(ul|ol|table|section|article|div)\s*>", "\n");

            // Entities are decoded only after the tags are stripped, so an encoded "&lt;" in the
            // text becomes "<" and is not taken for a tag.
            text = TagRegex.Replace(text, string.Empty);
            text = WebUtility.HtmlDecode(text);
            text = text.Replace("\r\n", "\n").Replace('\r', '\n').Replace('\u00A0', ' ');
            text = TrailingSpacesRegex.Replace(text, "\n");
            // Spaces before each newline have already been trimmed, so runs of three or more
            // newlines now collapse to one blank line.
            text = MultiBlankRegex.Replace(text, "\n\n");

            return text.Trim();
        }

        /// <summary>
        /// Strips tags, decodes entities and collapses every run of whitespace into one space,
        /// which makes multi-line HTML a single line.
        /// </summary>
        private static string CleanSnippet(string htmlSnippet)
        {
            if (string.IsNullOrWhiteSpace(htmlSnippet))
            {
                return string.Empty;
            }

            string withoutTags = TagRegex.Replace(htmlSnippet, string.Empty);
            string decoded = WebUtility.HtmlDecode(withoutTags).Replace('\u00A0', ' ');
            decoded = MultiWhitespaceRegex.Replace(decoded, " ").Trim();
            return decoded;
        }

        /// <summary>
        /// The source boost is added to points for closeness of match. For query "iron", the title
        /// "Iron" scores 120+1000+650+220 = 1990 from prefix search. "Iron ore" scores
        /// 120+650+(220-3×22)-3×3 = 915.
        /// </summary>
        private static int ScoreSuggestion(string query, string title, int sourceBoost)
        {
            string normalizedQuery = NormalizeForMatch(query);
            string normalizedTitle = NormalizeForMatch(title);

            if (normalizedTitle.Length == 0)
            {
                return sourceBoost;
            }

            int score = sourceBoost;

            // A query that normalizes to empty (punctuation only, for example) scores only the
            // boost.
            if (normalizedQuery.Length > 0)
            {
                if (normalizedTitle.Equals(normalizedQuery, StringComparison.Ordinal))
                {
                    score += 1000;
                }

                if (normalizedTitle.StartsWith(normalizedQuery, StringComparison.Ordinal))
                {
                    score += 650;
                }
                else if (normalizedTitle.Contains(normalizedQuery, StringComparison.Ordinal))
                {
                    score += 320;
                }

                // Each edit costs 22 points, so distances of 10 or more add nothing. The
                // length-difference penalty is applied separately.
                int distance = LevenshteinDistance(normalizedQuery, normalizedTitle, 72);
                score += Math.Max(0, 220 - distance * 22);
                score -= Math.Abs(normalizedTitle.Length - normalizedQuery.Length) * 3;
            }

            return score;
        }

        /// <summary>
        /// Keeps only lowercase letters and digits, so "Iron-Ore " becomes "ironore". Matching
        /// ignores case, spaces and punctuation.
        /// </summary>
        private static string NormalizeForMatch(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            string lower = value.Trim().ToLowerInvariant();
            var sb = new StringBuilder(lower.Length);
            foreach (char ch in lower)
            {
                if (char.IsLetterOrDigit(ch))
                {
                    sb.Append(ch);
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Edit distance that keeps only two rows of the table. Inputs are cut to maxLen characters
        /// first, which bounds the cost at maxLen² steps. An empty input returns the other input's
        /// full, untruncated length.
        /// </summary>
        private static int LevenshteinDistance(string a, string b, int maxLen)
        {
            if (a.Length == 0)
            {
                return b.Length;
            }

            if (b.Length == 0)
            {
                return a.Length;
            }

            if (a.Length > maxLen)
            {
                a = a[..maxLen];
            }

            if (b.Length > maxLen)
            {
                b = b[..maxLen];
            }

            int n = a.Length;
            int m = b.Length;
            var previous = new int[m + 1];
            var current = new int[m + 1];

            // The first row is the cost of building each prefix of b from nothing. For "cat"
            // against "cut", the result is 1 substitution.
            for (int j = 0; j <= m; j++)
            {
                previous[j] = j;
            }

            for (int i = 1; i <= n; i++)
            {
                current[0] = i;
                char ca = a[i - 1];

                for (int j = 1; j <= m; j++)
                {
                    int cost = ca == b[j - 1] ? 0 : 1;
                    int deletion = previous[j] + 1;
                    int insertion = current[j - 1] + 1;
                    int substitution = previous[j - 1] + cost;
                    current[j] = Math.Min(Math.Min(deletion, insertion), substitution);
                }

                (previous, current) = (current, previous);
            }

            // The rows swap after every pass, so the last row computed ends up in previous.
            return previous[m];
        }

        /// <summary>
        /// Immutable cache entry holding a response body and the UTC instant it stops being valid.
        /// </summary>
        private sealed class CachedTextResponse
        {
            public DateTimeOffset ExpiresAtUtc { get; init; }
            public string Text { get; init; } = string.Empty;
        }

        private static readonly Regex ScriptRegex = new Regex(@"<script\b[^>]*>[\s\S]*?</script>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex StyleRegex = new Regex(@"<style\b[^>]*>[\s\S]*?</style>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex CommentRegex = new Regex(@"<!--[\s\S]*?-->", RegexOptions.Compiled);
        private static readonly Regex TitleRegex = new Regex(@"<title[^>]*>(?<title>[\s\S]*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Only double-quoted attributes are matched. The lazy [\s\S]*? takes the first anchor
        /// after the first heading div, even across line breaks.
        /// </summary>
        private static readonly Regex FirstResultRegex = new Regex(@"<div[^>]*class=""[^""]*mw-search-result-heading[^""]*""[^>]*>[\s\S]*?<a[^>]*href=""(?<href>[^""]+)""", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Same heading pattern as FirstResultRegex, except the anchor must also carry a title
        /// attribute after the href. It is used with Matches to collect every hit.
        /// </summary>
        private static readonly Regex SearchResultHeadingRegex = new Regex(@"<div[^>]*class=""[^""]*mw-search-result-heading[^""]*""[^>]*>[\s\S]*?<a[^>]*href=""(?<href>[^""]+)""[^>]*title=""(?<title>[^""]+)""[^>]*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex TagRegex = new Regex(@"<[^>]+>", RegexOptions.Compiled);
        private static readonly Regex MultiBlankRegex = new Regex(@"\n{3,}", RegexOptions.Compiled);
        private static readonly Regex TrailingSpacesRegex = new Regex(@"[ \t]+\n", RegexOptions.Compiled);
        private static readonly Regex MultiWhitespaceRegex = new Regex(@"\s+", RegexOptions.Compiled);

        /// <summary>
        /// Titles are keyed by the dictionary's case-insensitive comparer. A later item replaces an
        /// earlier one only with a strictly higher score, so on a tie the source queried first
        /// keeps its entry.
        /// </summary>
        private static void MergeSuggestions(IEnumerable<WikiSuggestion> items, Dictionary<string, WikiSuggestion> merged)
        {
            foreach (WikiSuggestion suggestion in items)
            {
                if (suggestion.Title.Length == 0)
                {
                    continue;
                }

                if (!merged.TryGetValue(suggestion.Title, out WikiSuggestion? existing) || suggestion.Score > existing.Score)
                {
                    merged[suggestion.Title] = suggestion;
                }
            }
        }
    }
}
