/*
 * Runs an in-game wiki browser: a query box with delayed suggestion lookups, a language picker,
 * back/forward history, and a clipped, scrollable viewport that shows a page laid out as
 * positioned elements. Page loads and suggestion lookups run as async tasks. Each kind owns a
 * cancellation source that the next request of that kind cancels, and results are queued back onto
 * the main thread before they touch dialog state. ComposeDialog rebuilds the whole GUI from the
 * current document and fields, while scrolling only moves the stored element bounds. Suppression
 * flags keep values set by code from being treated as user input or as new history entries.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Cairo;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace WikiSearch
{
    /// <summary>
    /// A modal dialog that owns the page client, the page renderer and the image cache, and keeps
    /// the query, status, scroll and history state in fields so each full recompose can restore it.
    /// </summary>
    internal sealed class WikiSearchDialog : GuiDialog
    {
        /// <summary>
        /// Returned by ToggleKeyCombinationCode, so the hotkey registered under this code opens and
        /// closes the dialog.
        /// </summary>
        public const string HotKeyCode = "wikisearch-toggle";

        /// <summary>
        /// Element keys; each must match between the Add call in ComposeDialog and the later Get
        /// lookup, or the lookup returns null and the update is skipped.
        /// </summary>
        private const string QueryInputKey = "queryInput";
        private const string SuggestionDropDownKey = "suggestionDropDown";
        private const string StatusTextKey = "statusText";
        private const string UrlTextKey = "urlText";
        private const string SuggestionHintTextKey = "suggestionHint";
        private const string ContentInfoTextKey = "contentInfo";
        private const string LanguageDropDownKey = "languageDropDown";
        private const string ScrollbarKey = "contentScrollbar";
        /// <summary>
        /// Value of the header row in the suggestion dropdown; OnSuggestionSelected ignores it, so
        /// picking the header loads nothing.
        /// </summary>
        private const string SuggestionNoneValue = "__none__";

        private const int DialogWidth = 1100;
        private const int DialogHeight = 860;
        private const int BackgroundWidth = 1040;
        private const int BackgroundHeight = 780;
        /// <summary>
        /// Page layout is built 8 px narrower than this (932 px), and ClampScroll measures scroll
        /// range against the height.
        /// </summary>
        private const double ContentViewportWidth = 940;
        private const double ContentViewportHeight = 560;
        private const double ScrollbarWidth = 20;
        /// <summary>
        /// Pixels moved per wheel notch; ScrollTo clamps the result to the document's range.
        /// </summary>
        private const double ScrollWheelStep = 72;
        private static readonly string WikiBaseUrl = MediaWikiClient.WikiBaseUrl;

        private readonly ICoreClientAPI clientApi;
        private readonly MediaWikiClient mediaWikiClient;
        private readonly WikiPageRenderer pageRenderer;
        private readonly WikiImageCache imageCache;
        /// <summary>
        /// Latest suggestion results; entry i is shown as dropdown row i + 1 because row 0 is the
        /// header.
        /// </summary>
        private readonly List<WikiSuggestion> suggestionItems = new();
        /// <summary>
        /// Visited page URLs; historyIndex points at the entry being shown and is -1 while the list
        /// is empty.
        /// </summary>
        private readonly List<string> history = new();
        /// <summary>
        /// Kept parallel to currentDocument.Elements so ApplyScrollLayout can move each element's
        /// bounds by index without recomposing.
        /// </summary>
        private readonly List<ElementBounds> contentElementBounds = new();

        /// <summary>
        /// Source for the single page load in flight; replaced by BeginRequest and cancelled by the
        /// next one.
        /// </summary>
        private CancellationTokenSource? currentRequestCts;
        private CancellationTokenSource? suggestionRequestCts;
        /// <summary>
        /// Set while code writes the query box, so OnQueryInputChanged stores the text but starts
        /// no suggestion lookup.
        /// </summary>
        private bool suppressQueryChanged;
        /// <summary>
        /// Set by back/forward so the next RecordHistory call skips one push; cleared again by
        /// RecordHistory, failures and BeginRequest.
        /// </summary>
        private bool suppressHistoryPush;
        /// <summary>
        /// Set around SetHeights so the scrollbar's callback during that call is ignored.
        /// </summary>
        private bool suppressScrollbarChanged;
        private int selectedLanguageIndex;
        /// <summary>
        /// Vertical scroll offset in pixels, kept between 0 and TotalHeight - 560 by ClampScroll.
        /// </summary>
        private double contentScrollY;
        private ElementBounds? contentBounds;
        private ElementBounds? contentScrollbarBounds;
        /// <summary>
        /// Holds the engine setting from before the dialog opened so OnGuiClosed can put it back.
        /// </summary>
        private bool previousMouseWorldInteractAnyway;
        private static readonly Regex MultiWhitespaceRegex = new(@"\s+", RegexOptions.Compiled);
        private static readonly Vec4f WhiteColor = new(1f, 1f, 1f, 1f);
        /// <summary>
        /// Parallel to LanguageNames; selectedLanguageIndex indexes both and also selects the
        /// dropdown's starting row on each recompose.
        /// </summary>
        private static readonly string[] LanguageCodes = new[] { "en", "zh-hans", "ru", "de", "fr", "es" };
        private static readonly string[] LanguageNames = new[] { "English", "Chinese", "Russian", "German", "French", "Spanish" };

        private WikiRenderDocument currentDocument;
        private string currentUrl = string.Empty;
        private string queryText = string.Empty;
        private string statusText = string.Empty;
        private string suggestionHintText = string.Empty;
        private string urlText = string.Empty;
        private int historyIndex = -1;

        /// <summary>
        /// The language code is set before the preload starts, and the intro document is built
        /// before ComposeDialog because AddVisibleContent lays out whatever currentDocument holds.
        /// The intro stays visible until the Main_Page preload finishes and replaces it.
        /// </summary>
        public WikiSearchDialog(ICoreClientAPI capi) : base(capi)
        {
            clientApi = capi;
            mediaWikiClient = new MediaWikiClient();
            pageRenderer = new WikiPageRenderer();
            imageCache = new WikiImageCache(capi);
            mediaWikiClient.LanguageCode = CurrentLanguageCode;
            statusText = "Ready. Wiki renderer initialized.";
            suggestionHintText = "Suggestions: type at least 1 character.";
            currentDocument = BuildIntroDocument();
            currentUrl = currentDocument.Url;
            urlText = "Page: " + currentUrl;
            ComposeDialog();
            BeginRequest("Preloading main page...", token => LoadPageAsync("Main_Page", token));
        }

        public override string ToggleKeyCombinationCode => HotKeyCode;

        public override EnumDialogType DialogType => EnumDialogType.Dialog;

        public override bool Focusable => true;

        public override double InputOrder => 0.15;

        public override bool DisableMouseGrab => true;

        public override bool PrefersUngrabbedMouse => true;

        public override bool CaptureRawMouse()
        {
            return false;
        }

        public override bool CaptureAllInputs()
        {
            return true;
        }

        public override bool ShouldReceiveMouseEvents()
        {
            return IsOpened();
        }

        public override bool ShouldReceiveKeyboardEvents()
        {
            return IsOpened();
        }

        /// <summary>
        /// Saves the world-interaction setting and turns it off while the dialog is open, then asks
        /// for input focus; OnGuiClosed restores the saved value.
        /// </summary>
        public override void OnGuiOpened()
        {
            base.OnGuiOpened();
            previousMouseWorldInteractAnyway = clientApi.Input.MouseWorldInteractAnyway;
            clientApi.Input.MouseWorldInteractAnyway = false;
            clientApi.Gui.RequestFocus(this);
        }

        public override void OnGuiClosed()
        {
            clientApi.Input.MouseWorldInteractAnyway = previousMouseWorldInteractAnyway;
            base.OnGuiClosed();
        }

        /// <summary>
        /// The composer gets the wheel event first, so open dropdowns and other elements can
        /// consume it. Only an unhandled event with the pointer over the viewport or scrollbar
        /// scrolls the page. For example, with scroll at 100 a positive delta gives 100 - 72 = 28,
        /// and a negative delta gives 172.
        /// </summary>
        public override void OnMouseWheel(MouseWheelEventArgs args)
        {
            if (!IsOpened())
            {
                return;
            }

            SingleComposer?.OnMouseWheel(args);
            if (args.IsHandled)
            {
                return;
            }

            int mouseX = clientApi.Input.MouseX;
            int mouseY = clientApi.Input.MouseY;
            bool overContent = MouseInsideBounds(contentBounds, mouseX, mouseY)
                || MouseInsideBounds(contentScrollbarBounds, mouseX, mouseY);
            if (!overContent)
            {
                return;
            }

            double direction = args.delta > 0 ? -ScrollWheelStep : (args.delta < 0 ? ScrollWheelStep : 0);
            // The event is marked handled even for a zero delta, so a wheel event over the content
            // is not passed on.
            args.SetHandled(true);
            if (direction == 0)
            {
                return;
            }

            ScrollTo(contentScrollY + direction);
        }

        /// <summary>
        /// Both request sources are cancelled before the image cache and composer are released.
        /// </summary>
        public override void Dispose()
        {
            CancelInFlightRequest();
            CancelSuggestionRequest();
            imageCache.Dispose();
            SingleComposer?.Dispose();
            base.Dispose();
        }

        /// <summary>
        /// Rebuilds every element from the fields, so it must run after currentDocument or
        /// contentScrollY changes in ways that add or remove elements. If the dialog is open it is
        /// closed first and reopened at the end, so the new composer replaces the old one while
        /// shown.
        /// </summary>
        private void ComposeDialog()
        {
            bool reopen = IsOpened();
            if (reopen)
            {
                TryClose();
            }

            SingleComposer?.Dispose();

            ElementBounds dialogBounds = ElementBounds
                .FixedSize(DialogWidth, DialogHeight)
                .WithAlignment(EnumDialogArea.CenterMiddle);

            // Coordinates are relative to the background bounds: the navigation row sits at y 38,
            // the suggestion and language row at y 74, three text lines at y 112, 136 and 160, and
            // the viewport inset at y 186.
            ElementBounds navBackBounds = ElementBounds.Fixed(0, 38, 42, 30);
            ElementBounds navForwardBounds = ElementBounds.Fixed(48, 38, 42, 30);
            ElementBounds queryBounds = ElementBounds.Fixed(98, 38, 560, 30);
            ElementBounds openButtonBounds = ElementBounds.Fixed(668, 38, 96, 30);
            ElementBounds reloadButtonBounds = ElementBounds.Fixed(772, 38, 96, 30);
            ElementBounds suggestionBounds = ElementBounds.Fixed(98, 74, 560, 34);
            ElementBounds languageBounds = ElementBounds.Fixed(670, 74, 150, 34);
            ElementBounds suggestionHintBounds = ElementBounds.Fixed(830, 78, 138, 22);
            ElementBounds statusBounds = ElementBounds.Fixed(0, 112, 980, 22);
            ElementBounds urlBounds = ElementBounds.Fixed(0, 136, 980, 22);
            ElementBounds contentInfoBounds = ElementBounds.Fixed(0, 160, 980, 22);
            ElementBounds viewportInsetBackgroundBounds = ElementBounds.Fixed(0, 186, 980, 584);
            // The viewport sits 8 px inside the inset, from y 194 to 754, and the scrollbar starts
            // at x 956, which is 8 + 940 + 8.
            ElementBounds viewportBounds = ElementBounds.Fixed(8, 194, ContentViewportWidth, ContentViewportHeight);
            ElementBounds scrollbarBounds = ElementBounds.Fixed(956, 194, ScrollbarWidth, ContentViewportHeight);
            // These bounds objects are the ones the composer lays out, and OnMouseWheel uses them
            // for hit testing.
            contentBounds = viewportBounds;
            contentScrollbarBounds = scrollbarBounds;

            ElementBounds backgroundBounds = ElementBounds
                .Fixed(0, 0, BackgroundWidth, BackgroundHeight)
                .WithChildren(
                    navBackBounds, navForwardBounds, queryBounds, openButtonBounds, reloadButtonBounds,
                    suggestionBounds, languageBounds, suggestionHintBounds, statusBounds, urlBounds, contentInfoBounds,
                    viewportInsetBackgroundBounds, viewportBounds, scrollbarBounds);

            // Build order matters: the inset, the clipped content and the scrollbar are added
            // between BeginChildElements and EndChildElements, and the content must sit inside
            // BeginClip/EndClip so rows scrolled past the viewport are cut off.
            GuiComposer composer = clientApi.Gui.CreateCompo("wikisearch-dialog", dialogBounds)
                .AddShadedDialogBG(backgroundBounds, true, 5f, 0.75f)
                .AddDialogTitleBar("Wiki Browser", OnTitleBarCloseClicked)
                .AddSmallButton("<", OnBackClicked, navBackBounds, EnumButtonStyle.Normal)
                .AddSmallButton(">", OnForwardClicked, navForwardBounds, EnumButtonStyle.Normal)
                .AddTextInput(queryBounds, OnQueryInputChanged, CairoFont.WhiteSmallText(), QueryInputKey)
                .AddSmallButton("Open", OnOpenClicked, openButtonBounds, EnumButtonStyle.Normal)
                .AddSmallButton("Reload", OnReloadClicked, reloadButtonBounds, EnumButtonStyle.Normal)
                .AddDropDown(
                    new[] { SuggestionNoneValue },
                    new[] { "Suggestions" },
                    0,
                    OnSuggestionSelected,
                    suggestionBounds,
                    CairoFont.WhiteSmallText(),
                    SuggestionDropDownKey)
                .AddDropDown(
                    LanguageCodes,
                    LanguageNames,
                    selectedLanguageIndex,
                    OnLanguageSelected,
                    languageBounds,
                    CairoFont.WhiteSmallText(),
                    LanguageDropDownKey)
                .AddDynamicText(suggestionHintText, CairoFont.WhiteSmallText(), suggestionHintBounds, SuggestionHintTextKey)
                .AddDynamicText(statusText, CairoFont.WhiteSmallText(), statusBounds, StatusTextKey)
                .AddDynamicText(urlText, CairoFont.WhiteSmallText(), urlBounds, UrlTextKey)
                .AddDynamicText(BuildContentInfoText(), CairoFont.WhiteSmallText(), contentInfoBounds, ContentInfoTextKey)
                .BeginChildElements()
                .AddInset(viewportInsetBackgroundBounds, 3, 0.85f)
                .BeginClip(viewportBounds);

            composer = AddVisibleContent(composer);
            composer = composer.EndClip();
            composer = composer.AddVerticalScrollbar(OnScrollbarChanged, scrollbarBounds, ScrollbarKey)
                .EndChildElements();

            // Absolute positions are computed right away so wheel hit testing works before the
            // first frame lays the bounds out.
            SingleComposer = composer.Compose(true);
            contentBounds?.CalcWorldBounds();
            contentScrollbarBounds?.CalcWorldBounds();

            // Re-applies the stored query under the suppression flag, so rebuilding the box does
            // not start a suggestion lookup.
            GuiElementTextInput? input = SingleComposer.GetTextInput(QueryInputKey);
            if (input != null)
            {
                input.SetPlaceHolderText("Type a page title, search term, or wiki URL");
                suppressQueryChanged = true;
                try
                {
                    input.SetValue(queryText, false);
                }
                finally
                {
                    suppressQueryChanged = false;
                }
            }

            // Restores the suggestion list, scrollbar heights and position, element offsets and
            // info line from fields, since a fresh composer knows none of them.
            UpdateSuggestionDropDown();
            SyncScrollbar();
            ApplyScrollLayout();
            SetContentInfo();

            if (reopen)
            {
                TryOpen();
            }
        }

        /// <summary>
        /// Creates one bounds object per element, shifted up by contentScrollY, and records it in
        /// contentElementBounds in element order. For example, an element at Y 1200 with scroll
        /// 1000 starts at viewport y 200. Boxes become custom draws, text becomes rich text with
        /// link clicks routed to OnContentLinkClicked, and images get two layers on the same
        /// bounds.
        /// </summary>
        private GuiComposer AddVisibleContent(GuiComposer composer)
        {
            contentElementBounds.Clear();
            if (currentDocument == null)
            {
                return composer;
            }

            for (int i = 0; i < currentDocument.Elements.Count; i++)
            {
                WikiRenderElement element = currentDocument.Elements[i];
                ElementBounds bounds = ElementBounds.Fixed(element.X, element.Y - contentScrollY, element.Width, element.Height);
                contentElementBounds.Add(bounds);

                switch (element)
                {
                    case WikiBoxElement box:
                        // Each draw callback captures its own element; the key carries the element
                        // index so it stays unique.
                        composer = composer.AddDynamicCustomDraw(bounds, (ctx, surface, currentBounds) => DrawBox(ctx, currentBounds, box), $"content-box-{i}");
                        break;

                    case WikiTextElement text:
                        composer = composer.AddRichtext(
                            text.Vtml,
                            WikiPageRenderer.CreateFont(text.Style),
                            bounds,
                            OnContentLinkClicked,
                            $"content-text-{i}");
                        break;

                    // The placeholder draw and the per-frame texture render share bounds;
                    // OnImageCacheChanged finds the placeholder by its "content-imagebg-" key.
                    case WikiImageElement image:
                        composer = composer.AddDynamicCustomDraw(bounds, (ctx, surface, currentBounds) => DrawImagePlaceholder(ctx, currentBounds, image), $"content-imagebg-{i}");
                        composer = composer.AddCustomRender(bounds, (dt, currentBounds) => RenderImage(image, currentBounds));
                        break;
                }
            }

            return composer;
        }

        /// <summary>
        /// An index of 0 or -1 means there is no earlier entry. With history [A, B, C] at index 2,
        /// the index becomes 1 and B is loaded.
        /// </summary>
        private bool OnBackClicked()
        {
            if (historyIndex <= 0)
            {
                SetStatus("No earlier history.", false);
                return true;
            }

            historyIndex--;
            // Back and forward reuse existing entries, so this stops RecordHistory from treating
            // the load as a new page and dropping forward entries. It is set after BeginRequest,
            // which clears it for every other request.
            BeginRequest("Loading previous page...", token => LoadPageAsync(history[historyIndex], token));
            suppressHistoryPush = true;
            return true;
        }

        /// <summary>
        /// Moves only while an entry exists past the current index; with three entries at index 1,
        /// the index becomes 2 and the third URL is loaded.
        /// </summary>
        private bool OnForwardClicked()
        {
            if (historyIndex < 0 || historyIndex >= history.Count - 1)
            {
                SetStatus("No forward history.", false);
                return true;
            }

            historyIndex++;
            BeginRequest("Loading next page...", token => LoadPageAsync(history[historyIndex], token));
            suppressHistoryPush = true;
            return true;
        }

        /// <summary>
        /// Uses the stored query text and stops any pending suggestion lookup before starting the
        /// page load.
        /// </summary>
        private bool OnOpenClicked()
        {
            string query = GetInputText(QueryInputKey);
            if (query.Length == 0)
            {
                SetStatus("Type a page title, search term, or wiki URL first.", false);
                return true;
            }

            CancelSuggestionRequest();
            BeginRequest("Opening: " + query, token => LoadPageAsync(query, token));
            return true;
        }

        /// <summary>
        /// currentUrl can carry an anchor, and LoadPageAsync scrolls to an anchor taken from its
        /// argument, so a reload returns to the same section when that anchor still exists.
        /// </summary>
        private bool OnReloadClicked()
        {
            string target = currentUrl.Length > 0 ? currentUrl : GetInputText(QueryInputKey);
            if (target.Length == 0)
            {
                SetStatus("Nothing to reload yet.", false);
                return true;
            }

            BeginRequest("Reloading current page...", token => LoadPageAsync(target, token));
            return true;
        }

        /// <summary>
        /// The trimmed text is stored even while suppressed, so queryText always mirrors the box.
        /// Empty text clears the list and cancels the lookup; anything else starts a new delayed
        /// lookup.
        /// </summary>
        private void OnQueryInputChanged(string text)
        {
            queryText = (text ?? string.Empty).Trim();
            if (suppressQueryChanged)
            {
                return;
            }

            if (queryText.Length == 0)
            {
                suggestionItems.Clear();
                UpdateSuggestionDropDown();
                SetSuggestionHint("Suggestions: type at least 1 character.", false);
                CancelSuggestionRequest();
                return;
            }

            BeginSuggestionRequest(queryText);
        }

        /// <summary>
        /// Clamping keeps the index inside both language arrays.
        /// </summary>
        private string CurrentLanguageCode => LanguageCodes[Math.Clamp(selectedLanguageIndex, 0, LanguageCodes.Length - 1)];

        /// <summary>
        /// Ignores deselection, unknown codes and the language already active. The reload target
        /// prefers the typed query, then currentUrl, then Main_Page.
        /// </summary>
        private void OnLanguageSelected(string value, bool selected)
        {
            if (!selected)
            {
                return;
            }

            int newIndex = Array.FindIndex(LanguageCodes, code => code.Equals(value, StringComparison.OrdinalIgnoreCase));
            if (newIndex < 0 || newIndex == selectedLanguageIndex)
            {
                return;
            }

            selectedLanguageIndex = newIndex;
            mediaWikiClient.LanguageCode = CurrentLanguageCode;
            suggestionItems.Clear();
            UpdateSuggestionDropDown();
            SetSuggestionHint("Suggestions: language switched to " + LanguageNames[selectedLanguageIndex] + ".", false);

            // Reload the current page in the new language
            string target = GetInputText(QueryInputKey);
            if (target.Length == 0)
            {
                target = currentUrl.Length > 0 ? currentUrl : "Main_Page";
            }

            BeginRequest("Switching language: " + LanguageNames[selectedLanguageIndex], token => LoadPageAsync(target, token));
        }

        /// <summary>
        /// value is the raw title from the values array, not the numbered display text, so it can
        /// be loaded directly.
        /// </summary>
        private void OnSuggestionSelected(string value, bool selected)
        {
            if (!selected || string.IsNullOrWhiteSpace(value) || value == SuggestionNoneValue)
            {
                return;
            }

            suppressQueryChanged = true;
            try
            {
                SetInputText(QueryInputKey, value);
            }
            finally
            {
                suppressQueryChanged = false;
            }

            BeginRequest("Opening: " + value, token => LoadPageAsync(value, token));
        }

        /// <summary>
        /// The fetch continues off the main thread, and every change to dialog state happens in the
        /// queued main-thread task. A null page clears the history suppression flag so it cannot
        /// apply to a later load.
        /// </summary>
        private async Task LoadPageAsync(string queryOrUrl, CancellationToken token)
        {
            WikiPageDocument? page = await mediaWikiClient.LoadPageAsync(queryOrUrl, token).ConfigureAwait(false);
            clientApi.Event.EnqueueMainThreadTask(() =>
            {
                if (page == null)
                {
                    suppressHistoryPush = false;
                    SetStatus("Page load failed: no content returned.", false);
                    return;
                }

                currentDocument = pageRenderer.Build(page, ContentViewportWidth - 8);
                contentScrollY = 0;
                // The anchor comes from the original query, so "Iron#Smelting" yields "Smelting".
                // If the new layout has that anchor, the view scrolls there and the URL keeps
                // "#Smelting"; otherwise the fragment is dropped.
                string anchorId = ExtractAnchorId(queryOrUrl);
                if (TryGetAnchorScroll(anchorId, out double anchorScrollY))
                {
                    contentScrollY = ClampScroll(anchorScrollY);
                    currentUrl = BuildUrlWithAnchor(page.Url, anchorId);
                }
                else
                {
                    currentUrl = StripFragment(page.Url);
                }
                SetUrlText("Page: " + currentUrl, false);
                // When the user typed a full http or https URL, the box keeps that URL; otherwise
                // it shows the resolved page title.
                if (!LooksLikeAbsoluteUrl(queryOrUrl))
                {
                    suppressQueryChanged = true;
                    try
                    {
                        SetInputText(QueryInputKey, page.Title);
                    }
                    finally
                    {
                        suppressQueryChanged = false;
                    }
                }

                // History is recorded before ComposeDialog, which then rebuilds the view from the
                // new document and the scroll offset.
                RecordHistory(currentUrl);
                SetStatus("Loaded: " + page.Title, false);
                ComposeDialog();
            }, "wikisearch-update-page");
        }

        /// <summary>
        /// Empty URLs are not stored, and a URL equal to the current entry is not pushed twice. A
        /// push after going back drops the forward entries: history [A, B, C] at index 0, recording
        /// D, becomes [A, D] at index 1.
        /// </summary>
        private void RecordHistory(string url)
        {
            if (url.Length == 0)
            {
                return;
            }

            if (suppressHistoryPush)
            {
                suppressHistoryPush = false;
                return;
            }

            if (historyIndex >= 0 && historyIndex < history.Count && history[historyIndex] == url)
            {
                return;
            }

            if (historyIndex < history.Count - 1)
            {
                history.RemoveRange(historyIndex + 1, history.Count - historyIndex - 1);
            }

            history.Add(url);
            historyIndex = history.Count - 1;
        }

        /// <summary>
        /// Each keystroke cancels the previous lookup, so only the newest query can finish.
        /// </summary>
        private void BeginSuggestionRequest(string query)
        {
            CancelSuggestionRequest();
            suggestionRequestCts = new CancellationTokenSource();
            CancellationToken token = suggestionRequestCts.Token;
            _ = ExecuteSuggestionRequestAsync(query, token);
        }

        /// <summary>
        /// The 180 ms delay is cancelled by the next keystroke, so fast typing sends only the last
        /// query; cancellation is swallowed silently and at most 10 suggestions are requested.
        /// </summary>
        private async Task ExecuteSuggestionRequestAsync(string query, CancellationToken token)
        {
            try
            {
                await Task.Delay(180, token).ConfigureAwait(false);
                List<WikiSuggestion> suggestions = await mediaWikiClient.GetSuggestionsAsync(query, 10, token).ConfigureAwait(false);
                clientApi.Event.EnqueueMainThreadTask(() =>
                {
                    suggestionItems.Clear();
                    suggestionItems.AddRange(suggestions);
                    UpdateSuggestionDropDown();
                    SetSuggestionHint(
                        suggestions.Count == 0
                            ? "Suggestions: no direct match, fuzzy search is still available."
                            : $"Suggestions: {suggestions.Count} matches.",
                        false);
                }, "wikisearch-update-suggestions");
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                clientApi.Event.EnqueueMainThreadTask(() =>
                {
                    SetSuggestionHint("Suggestions: failed to load, direct search still works.", false);
                    clientApi.Logger.Warning("[WikiSearch] Suggestion load failed: {0}", ex);
                }, "wikisearch-suggestion-error");
            }
        }

        /// <summary>
        /// Row 0 is always the header. With three suggestions the rows are "Suggestions (3)", "1.
        /// …", "2. …" and "3. …", with the header selected. With none, the list holds one "No
        /// suggestions" row.
        /// </summary>
        private void UpdateSuggestionDropDown()
        {
            GuiElementDropDown? dropDown = SingleComposer?.GetDropDown(SuggestionDropDownKey);
            if (dropDown == null)
            {
                return;
            }

            if (suggestionItems.Count == 0)
            {
                dropDown.SetList(new[] { SuggestionNoneValue }, new[] { "No suggestions" });
                dropDown.SetSelectedIndex(0);
                return;
            }

            // Values keep the raw titles for loading, while names show the cleaned titles.
            string[] values = new string[suggestionItems.Count + 1];
            string[] names = new string[suggestionItems.Count + 1];
            values[0] = SuggestionNoneValue;
            names[0] = $"Suggestions ({suggestionItems.Count})";
            for (int i = 0; i < suggestionItems.Count; i++)
            {
                values[i + 1] = suggestionItems[i].Title;
                names[i + 1] = $"{i + 1}. {NormalizeSuggestionTitle(suggestionItems[i].Title)}";
            }

            dropDown.SetList(values, names);
            dropDown.SetSelectedIndex(0);
        }

        /// <summary>
        /// Only one page request runs at a time: the previous one is cancelled and the history
        /// suppression flag is cleared. Back and forward set that flag again after this returns.
        /// The task is not awaited; ExecuteRequestAsync reports its errors.
        /// </summary>
        private void BeginRequest(string busyStatus, Func<CancellationToken, Task> request)
        {
            CancelInFlightRequest();
            suppressHistoryPush = false;
            SetStatus(busyStatus, false);

            currentRequestCts = new CancellationTokenSource();
            CancellationToken token = currentRequestCts.Token;
            _ = ExecuteRequestAsync(request, token);
        }

        /// <summary>
        /// Cancellation ends quietly; any other failure is reported on the main thread as a status
        /// line and an error log entry.
        /// </summary>
        private async Task ExecuteRequestAsync(Func<CancellationToken, Task> request, CancellationToken token)
        {
            try
            {
                await request(token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                clientApi.Event.EnqueueMainThreadTask(() =>
                {
                    suppressHistoryPush = false;
                    SetStatus("Request failed: " + ex.Message, false);
                    clientApi.Logger.Error("[WikiSearch] Request failed: {0}", ex);
                }, "wikisearch-request-error");
            }
        }

        /// <summary>
        /// Cancels, disposes and drops the source; with no source in flight it does nothing.
        /// </summary>
        private void CancelInFlightRequest()
        {
            currentRequestCts?.Cancel();
            currentRequestCts?.Dispose();
            currentRequestCts = null;
        }

        private void CancelSuggestionRequest()
        {
            suggestionRequestCts?.Cancel();
            suggestionRequestCts?.Dispose();
            suggestionRequestCts = null;
        }

        private void OnScrollbarChanged(float value)
        {
            // SetHeights in SyncScrollbar reports the scrollbar's old position; that echo is not a
            // scroll, or it would undo the new one.
            if (suppressScrollbarChanged)
            {
                return;
            }

            // The raw scrollbar value is clamped to the document's scroll range.
            double newScroll = ClampScroll(value);
            // Changes under half a pixel skip the relayout.
            if (Math.Abs(newScroll - contentScrollY) < 0.5)
            {
                return;
            }

            contentScrollY = newScroll;
            ApplyScrollLayout();
        }

        /// <summary>
        /// Used by the wheel and anchor jumps; ApplyScrollLayout then moves the scrollbar to match.
        /// </summary>
        private void ScrollTo(double value)
        {
            double newScroll = ClampScroll(value);
            if (Math.Abs(newScroll - contentScrollY) < 0.5)
            {
                return;
            }

            contentScrollY = newScroll;
            ApplyScrollLayout();
        }

        /// <summary>
        /// With TotalHeight 2000 the range is 0 to 1440; a document shorter than 560 px gives 0 to
        /// 0, so it cannot scroll.
        /// </summary>
        private double ClampScroll(double value)
        {
            double maxScroll = Math.Max(0, (currentDocument?.TotalHeight ?? 0) - ContentViewportHeight);
            return Math.Clamp(value, 0, maxScroll);
        }

        /// <summary>
        /// The total height is at least the viewport height; a 300 px page gives heights 560 and
        /// 560. The position is set after SetHeights so the stored scroll wins over the position
        /// the scrollbar reports during that call.
        /// </summary>
        private void SyncScrollbar()
        {
            GuiElementScrollbar? scrollbar = SingleComposer?.GetScrollbar(ScrollbarKey);
            if (scrollbar == null)
            {
                return;
            }

            float maxScroll = (float)Math.Max(ContentViewportHeight, currentDocument?.TotalHeight ?? ContentViewportHeight);
            suppressScrollbarChanged = true;
            try
            {
                scrollbar.SetHeights((float)ContentViewportHeight, maxScroll);
            }
            finally
            {
                suppressScrollbarChanged = false;
            }

            scrollbar.CurrentYPosition = (float)contentScrollY;
        }

        /// <summary>
        /// Moves the bounds already in the composer instead of recomposing. When the element count
        /// differs from the recorded bounds, nothing is moved until the next recompose.
        /// </summary>
        private void ApplyScrollLayout()
        {
            if (currentDocument == null || contentElementBounds.Count != currentDocument.Elements.Count)
            {
                return;
            }

            for (int i = 0; i < currentDocument.Elements.Count; i++)
            {
                WikiRenderElement element = currentDocument.Elements[i];
                ElementBounds bounds = contentElementBounds[i];
                bounds.fixedX = element.X;
                bounds.fixedY = element.Y - contentScrollY;
                bounds.CalcWorldBounds();
            }

            SyncScrollbar();
            SetContentInfo();
        }

        /// <summary>
        /// Runs every frame; the cache is asked for the texture, and nothing is drawn until it is
        /// loaded with a valid id, so the placeholder layer stays visible. Errors are logged and
        /// the frame goes on.
        /// </summary>
        private void RenderImage(WikiImageElement image, ElementBounds bounds)
        {
            try
            {
                WikiImageEntry entry = imageCache.GetOrRequest(image.Url, OnImageCacheChanged);
                if (!entry.IsLoaded || entry.Texture == null || entry.Texture.TextureId <= 0)
                {
                    return;
                }

                clientApi.Render.Render2DTexture(entry.Texture.TextureId, bounds, 50f, WhiteColor);
            }
            catch (Exception ex)
            {
                clientApi.Logger.Warning("[WikiSearch] Image render failed for {0}: {1}", image.Url, ex.Message);
            }
        }

        /// <summary>
        /// Fill and border colours are RGBA arrays read at indexes 0 to 3. FillPreserve keeps the
        /// rectangle path so the border stroke follows the same edge.
        /// </summary>
        private void DrawBox(Context ctx, ElementBounds bounds, WikiBoxElement box)
        {
            ctx.Save();
            try
            {
                // Custom draws get a surface of their own, so (0, 0) is the element's top-left.
                ctx.Rectangle(0, 0, bounds.OuterWidth, bounds.OuterHeight);
                ctx.SetSourceRGBA(box.FillColor[0], box.FillColor[1], box.FillColor[2], box.FillColor[3]);
                ctx.FillPreserve();
                ctx.LineWidth = box.BorderWidth;
                ctx.SetSourceRGBA(box.BorderColor[0], box.BorderColor[1], box.BorderColor[2], box.BorderColor[3]);
                ctx.Stroke();
            }
            finally
            {
                ctx.Restore();
            }
        }

        /// <summary>
        /// Once the image is loaded this draws nothing, leaving the rendered texture alone. Until
        /// then it draws a dark frame crossed by two diagonals. OnImageCacheChanged triggers the
        /// redraw that clears it.
        /// </summary>
        private void DrawImagePlaceholder(Context ctx, ElementBounds bounds, WikiImageElement image)
        {
            WikiImageEntry entry = imageCache.GetOrRequest(image.Url, OnImageCacheChanged);
            if (entry.IsLoaded)
            {
                return;
            }

            ctx.Save();
            try
            {
                ctx.Rectangle(0, 0, bounds.OuterWidth, bounds.OuterHeight);
                ctx.SetSourceRGBA(0.1, 0.1, 0.1, 0.92);
                ctx.FillPreserve();
                ctx.LineWidth = 1;
                ctx.SetSourceRGBA(0.4, 0.4, 0.4, 1);
                ctx.Stroke();

                ctx.MoveTo(0, 0);
                ctx.LineTo(bounds.OuterWidth, bounds.OuterHeight);
                ctx.MoveTo(bounds.OuterWidth, 0);
                ctx.LineTo(0, bounds.OuterHeight);
                ctx.SetSourceRGBA(0.28, 0.28, 0.28, 0.95);
                ctx.Stroke();
            }
            finally
            {
                ctx.Restore();
            }
        }

        /// <summary>
        /// Same-page anchors scroll in place and push a history entry without a request. Absolute
        /// links to other hosts open through the client's link opener. Everything else loads as a
        /// wiki page. For example, "#Crafting" on ".../wiki/Iron" normalizes to
        /// ".../wiki/Iron#Crafting", matches the current page and scrolls.
        /// </summary>
        private void OnContentLinkClicked(LinkTextComponent component)
        {
            string href = ExtractLinkHref(component);
            if (href.Length == 0)
            {
                return;
            }

            // Hrefs from rich text can hold HTML entities such as &amp; and are decoded before
            // parsing.
            href = WebUtility.HtmlDecode(href.Trim());
            string normalizedHref = NormalizeLinkTarget(href);
            string anchorId = ExtractAnchorId(normalizedHref.Length > 0 ? normalizedHref : href);

            if (anchorId.Length > 0 && IsSameWikiDocument(normalizedHref, CurrentBaseUrl()))
            {
                if (TryGetAnchorScroll(anchorId, out double anchorScroll))
                {
                    currentUrl = BuildUrlWithAnchor(CurrentBaseUrl(), anchorId);
                    SetUrlText("Page: " + currentUrl, false);
                    RecordHistory(currentUrl);
                    ScrollTo(anchorScroll);
                }
                else
                {
                    SetStatus("Anchor not found: #" + anchorId, false);
                }
                return;
            }

            // A link that normalizes to nothing and is not a same-page anchor is ignored.
            if (normalizedHref.Length == 0)
            {
                return;
            }

            if (LooksLikeAbsoluteUrl(normalizedHref) && !LooksLikeWikiUrl(normalizedHref))
            {
                clientApi.Gui.OpenLink(normalizedHref);
                SetStatus("External link: " + normalizedHref, false);
                return;
            }

            BeginRequest("Opening: " + normalizedHref, token => LoadPageAsync(normalizedHref, token));
        }

        /// <summary>
        /// The link target is read by reflection: public or non-public instance properties named in
        /// the list come first, then fields with the same names. The first non-blank string value
        /// wins, trimmed; otherwise the result is empty.
        /// </summary>
        private static string ExtractLinkHref(LinkTextComponent component)
        {
            if (component == null)
            {
                return string.Empty;
            }

            Type type = component.GetType();
            string[] propertyNames = new[] { "Href", "href", "Url", "url", "Link", "link" };
            foreach (string propertyName in propertyNames)
            {
                PropertyInfo? property = type.GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (property?.PropertyType == typeof(string))
                {
                    if (property.GetValue(component) is string value && !string.IsNullOrWhiteSpace(value))
                    {
                        return value.Trim();
                    }
                }
            }

            string[] fieldNames = new[] { "Href", "href", "Url", "url", "Link", "link" };
            foreach (string fieldName in fieldNames)
            {
                FieldInfo? field = type.GetField(fieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field?.FieldType == typeof(string))
                {
                    if (field.GetValue(component) is string value && !string.IsNullOrWhiteSpace(value))
                    {
                        return value.Trim();
                    }
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// The intro uses the same layout width as real pages. Its URL points at the main page, so
        /// Reload and relative links have a base before the preload finishes.
        /// </summary>
        private WikiRenderDocument BuildIntroDocument()
        {
            const string fallbackHtml = "<div class='mw-parser-output'>\r\n"
                + "                    <h1>Wiki Browser</h1>\r\n"
                + "                    <p>This dialog loads full wiki article HTML from the Vintage Story wiki and renders it in a fixed in-game viewport.</p>\r\n"
                + "                    <ul>\r\n"
                + "                        <li>Top search box with suggestions and fuzzy matching</li>\r\n"
                + "                        <li>Independent scrolling content region</li>\r\n"
                + "                        <li>Rendered headings, paragraphs, lists, tables, images, and infoboxes</li>\r\n"
                + "                        <li>In-page anchor jumps and back/forward page history</li>\r\n"
                + "                        <li>Image download cache and fixed viewport layout</li>\r\n"
                + "                    </ul>\r\n"
                + "                    <p>Type a page title above or wait for the main page preload to finish.</p>\r\n"
                + "                </div>";
            return pageRenderer.Build(
                new WikiPageDocument
                {
                    Title = "Wiki Browser",
                    Url = WikiBaseUrl + "/wiki/Main_Page",
                    ContentHtml = fallbackHtml,
                    ContentText = "Wiki browser ready.",
                },
                ContentViewportWidth - 8);
        }

        /// <summary>
        /// Produces a line such as "Lang: en | Layout: 42 | Anchors: 5 | Scroll: 0/1440" for a 2000
        /// px page at the top.
        /// </summary>
        private string BuildContentInfoText()
        {
            int count = currentDocument?.Elements.Count ?? 0;
            int anchors = currentDocument?.Anchors.Count ?? 0;
            double total = currentDocument?.TotalHeight ?? 0;
            double maxScroll = Math.Max(0, total - ContentViewportHeight);
            return $"Lang: {CurrentLanguageCode} | Layout: {count} | Anchors: {anchors} | Scroll: {contentScrollY:0}/{maxScroll:0}";
        }

        /// <summary>
        /// The text is kept in a field so a recompose shows it again; every call in this file
        /// passes recompose as false and only updates the live element.
        /// </summary>
        private void SetStatus(string text, bool recompose)
        {
            statusText = text ?? string.Empty;
            SingleComposer?
                .GetDynamicText(StatusTextKey)?
                .SetNewText(statusText, false, true, false);
            if (recompose)
            {
                ComposeDialog();
            }
        }

        private void SetSuggestionHint(string text, bool recompose)
        {
            suggestionHintText = text ?? string.Empty;
            SingleComposer?
                .GetDynamicText(SuggestionHintTextKey)?
                .SetNewText(suggestionHintText, false, true, false);
            if (recompose)
            {
                ComposeDialog();
            }
        }

        private void SetUrlText(string text, bool recompose)
        {
            urlText = text ?? string.Empty;
            SingleComposer?
                .GetDynamicText(UrlTextKey)?
                .SetNewText(urlText, false, true, false);
            if (recompose)
            {
                ComposeDialog();
            }
        }

        private void SetContentInfo()
        {
            SingleComposer?
                .GetDynamicText(ContentInfoTextKey)?
                .SetNewText(BuildContentInfoText(), false, true, false);
        }

        /// <summary>
        /// Returns the stored query field, which OnQueryInputChanged and SetInputText keep in step
        /// with the box, rather than reading the element named by key.
        /// </summary>
        private string GetInputText(string key)
        {
            return queryText.Trim();
        }

        /// <summary>
        /// Callers still wrap this in suppressQueryChanged so writing the box starts no suggestion
        /// lookup.
        /// </summary>
        private void SetInputText(string key, string value)
        {
            queryText = (value ?? string.Empty).Trim();
            SingleComposer?.GetTextInput(key)?.SetValue(queryText, false);
        }

        /// <summary>
        /// Decodes entities, turns non-breaking spaces into spaces and collapses whitespace:
        /// "Iron&amp;nbsp;&amp;nbsp;Ore" becomes "Iron Ore".
        /// </summary>
        private static string NormalizeSuggestionTitle(string title)
        {
            string text = WebUtility.HtmlDecode(title ?? string.Empty).Replace('\u00A0', ' ');
            return MultiWhitespaceRegex.Replace(text, " ").Trim();
        }

        /// <summary>
        /// Uses the absolute position from CalcWorldBounds, with edges inclusive; bounds with no
        /// area never match.
        /// </summary>
        private static bool MouseInsideBounds(ElementBounds? bounds, int mouseX, int mouseY)
        {
            if (bounds == null)
            {
                return false;
            }

            double width = bounds.OuterWidth;
            double height = bounds.OuterHeight;
            if (width <= 0 || height <= 0)
            {
                return false;
            }

            double left = bounds.absX;
            double top = bounds.absY;
            return mouseX >= left && mouseX <= left + width && mouseY >= top && mouseY <= top + height;
        }

        /// <summary>
        /// True only for absolute http or https URIs; a bare title such as "Main_Page" and other
        /// schemes such as mailto are rejected.
        /// </summary>
        private static bool LooksLikeAbsoluteUrl(string value)
        {
            return Uri.TryCreate(value, UriKind.Absolute, out Uri? uri)
                && (uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
                    || uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase));
        }

        private static bool LooksLikeWikiUrl(string value)
        {
            return Uri.TryCreate(value, UriKind.Absolute, out Uri? uri)
                && uri.Host.Equals(MediaWikiClient.WikiHost, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The checks run in order. A protocol-relative "//host/x" gets "https:" before the
        /// rooted-path check, which would otherwise glue it onto the wiki base. "/wiki/Iron"
        /// becomes WikiBaseUrl + "/wiki/Iron", "#Sec" becomes the current page plus "#Sec", and
        /// "Copper" resolved against ".../wiki/Iron" becomes ".../wiki/Copper".
        /// </summary>
        private string NormalizeLinkTarget(string href)
        {
            string trimmed = WebUtility.HtmlDecode((href ?? string.Empty).Trim());
            if (trimmed.Length == 0)
            {
                return string.Empty;
            }

            if (trimmed.StartsWith("//", StringComparison.Ordinal))
            {
                return "https:" + trimmed;
            }

            if (LooksLikeAbsoluteUrl(trimmed))
            {
                return trimmed;
            }

            string baseUrl = CurrentBaseUrl();
            if (trimmed.StartsWith("/", StringComparison.Ordinal))
            {
                return WikiBaseUrl + trimmed;
            }

            if (trimmed.StartsWith("#", StringComparison.Ordinal))
            {
                return BuildUrlWithAnchor(baseUrl, trimmed.TrimStart('#'));
            }

            if (Uri.TryCreate(baseUrl, UriKind.Absolute, out Uri? baseUri)
                && Uri.TryCreate(baseUri, trimmed, out Uri? resolved))
            {
                return resolved.ToString();
            }

            return trimmed;
        }

        /// <summary>
        /// Falls back from the shown URL to the document URL to the main page, always without a
        /// fragment.
        /// </summary>
        private string CurrentBaseUrl()
        {
            if (!string.IsNullOrWhiteSpace(currentUrl))
            {
                return StripFragment(currentUrl);
            }

            if (!string.IsNullOrWhiteSpace(currentDocument?.Url))
            {
                return StripFragment(currentDocument.Url);
            }

            return WikiBaseUrl + "/wiki/Main_Page";
        }

        /// <summary>
        /// "…/wiki/Iron#Smelting" becomes "…/wiki/Iron"; blank input gives an empty string.
        /// </summary>
        private static string StripFragment(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            int fragmentIndex = value.IndexOf('#');
            return fragmentIndex >= 0 ? value[..fragmentIndex] : value;
        }

        /// <summary>
        /// Leading '#' characters are removed from the anchor, and an empty anchor returns the bare
        /// base URL.
        /// </summary>
        private static string BuildUrlWithAnchor(string baseUrl, string anchorId)
        {
            string stripped = StripFragment(baseUrl);
            string normalizedAnchor = (anchorId ?? string.Empty).Trim().TrimStart('#');
            return normalizedAnchor.Length == 0 ? stripped : stripped + "#" + normalizedAnchor;
        }

        /// <summary>
        /// Tries each spelling from BuildAnchorCandidates against the document's anchor map and
        /// returns the first scroll offset found.
        /// </summary>
        private bool TryGetAnchorScroll(string anchorId, out double scrollY)
        {
            scrollY = 0;
            if (currentDocument == null || string.IsNullOrWhiteSpace(anchorId))
            {
                return false;
            }

            foreach (string candidate in BuildAnchorCandidates(anchorId))
            {
                if (currentDocument.Anchors.TryGetValue(candidate, out double value))
                {
                    scrollY = value;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Produces spellings with underscores and spaces swapped, both raw and percent-decoded,
        /// skipping case-insensitive repeats. "Iron_Ore%28raw%29" yields the raw form, "Iron
        /// Ore%28raw%29", "Iron_Ore(raw)" and "Iron Ore(raw)".
        /// </summary>
        private static IEnumerable<string> BuildAnchorCandidates(string anchorId)
        {
            string raw = (anchorId ?? string.Empty).Trim().TrimStart('#');
            if (raw.Length == 0)
            {
                yield break;
            }

            string decoded = Uri.UnescapeDataString(raw);
            HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
            foreach (string candidate in new[]
            {
                raw,
                raw.Replace('_', ' '),
                raw.Replace(' ', '_'),
                decoded,
                decoded.Replace('_', ' '),
                decoded.Replace(' ', '_'),
            })
            {
                if (candidate.Length > 0 && seen.Add(candidate))
                {
                    yield return candidate;
                }
            }
        }

        /// <summary>
        /// "#Sec" gives "Sec", an absolute URL gives its fragment, "Page#Sec" gives "Sec", and text
        /// without '#' gives an empty string.
        /// </summary>
        private static string ExtractAnchorId(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            string text = value.Trim();
            if (text.StartsWith("#", StringComparison.Ordinal))
            {
                return text[1..].Trim();
            }

            if (Uri.TryCreate(text, UriKind.Absolute, out Uri? uri))
            {
                return uri.Fragment.TrimStart('#').Trim();
            }

            int fragmentIndex = text.IndexOf('#');
            return fragmentIndex >= 0 ? text[(fragmentIndex + 1)..].Trim() : string.Empty;
        }

        /// <summary>
        /// Both sides must be absolute http or https URLs; they match when equal without fragment
        /// and trailing slash, ignoring case.
        /// </summary>
        private static bool IsSameWikiDocument(string left, string right)
        {
            if (!LooksLikeAbsoluteUrl(left) || !LooksLikeAbsoluteUrl(right))
            {
                return false;
            }

            return string.Equals(StripFragment(left).TrimEnd('/'), StripFragment(right).TrimEnd('/'), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Redraws only the image placeholder layers, found by the same "content-imagebg-" keys
        /// AddVisibleContent used, so finished images lose their placeholder.
        /// </summary>
        private void OnImageCacheChanged()
        {
            if (!IsOpened() || currentDocument == null || SingleComposer == null)
            {
                return;
            }

            for (int i = 0; i < currentDocument.Elements.Count; i++)
            {
                if (currentDocument.Elements[i] is WikiImageElement)
                {
                    SingleComposer.GetCustomDraw($"content-imagebg-{i}")?.Redraw();
                }
            }
        }

        private void OnTitleBarCloseClicked()
        {
            TryClose();
        }
    }
}
