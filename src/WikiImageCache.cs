using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace WikiSearch
{
    /// <summary>
    /// Downloads each image once and keeps it as a texture. Entries are made and read on the main
    /// thread; the download runs in the background and the texture is made back on the main thread.
    /// </summary>
    internal sealed class WikiImageCache : IDisposable
    {
        private readonly ICoreClientAPI clientApi;
        private readonly HttpClient httpClient = new();
        private readonly CancellationTokenSource disposeCts = new();
        private readonly Dictionary<string, WikiImageEntry> entries = new(StringComparer.Ordinal);
        private bool disposed;

        public WikiImageCache(ICoreClientAPI capi)
        {
            clientApi = capi;
            httpClient.Timeout = TimeSpan.FromSeconds(20);
            httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("WikiSearchMod/1.0");
        }

        /// <summary>
        /// The first call for a URL makes its entry and starts the one download; later calls get the
        /// same entry. A failed download leaves the entry unloaded and is not tried again.
        /// </summary>
        public WikiImageEntry GetOrRequest(string url, Action onChanged)
        {
            if (entries.TryGetValue(url, out WikiImageEntry? entry))
            {
                return entry;
            }

            entry = new WikiImageEntry();
            entries[url] = entry;
            if (!disposed)
            {
                _ = DownloadAsync(url, entry, onChanged, disposeCts.Token);
            }

            return entry;
        }

        private async Task DownloadAsync(string url, WikiImageEntry entry, Action onChanged, CancellationToken token)
        {
            try
            {
                byte[] data = await httpClient.GetByteArrayAsync(url, token).ConfigureAwait(false);
                clientApi.Event.EnqueueMainThreadTask(() =>
                {
                    if (disposed)
                    {
                        return;
                    }

                    using BitmapExternal bitmap = clientApi.Render.BitmapCreateFromPng(data);
                    LoadedTexture texture = new(clientApi);
                    clientApi.Render.LoadTexture(bitmap, ref texture);
                    entry.Texture = texture;
                    entry.IsLoaded = true;
                    onChanged();
                }, "wikisearch-image-loaded");
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                clientApi.Logger.Warning("[WikiSearch] Image download failed for {0}: {1}", url, ex.Message);
            }
        }

        public void Dispose()
        {
            if (disposed)
            {
                return;
            }

            disposed = true;
            disposeCts.Cancel();
            foreach (WikiImageEntry entry in entries.Values)
            {
                entry.Texture?.Dispose();
            }

            httpClient.Dispose();
        }
    }

    internal sealed class WikiImageEntry
    {
        public bool IsLoaded { get; set; }
        public LoadedTexture? Texture { get; set; }
    }
}
