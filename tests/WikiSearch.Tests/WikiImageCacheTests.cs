/*
 * Runs the image cache against a small HTTP server on loopback: each URL is fetched once, a
 * success becomes a live texture with a single change callback, a failure is logged and stays
 * unloaded, and disposing the cache frees its textures and drops downloads still under way.
 */
using System.Net;
using System.Net.Sockets;
using Vintagestory.StandIn;
using WikiSearch;
using Xunit;

public class WikiImageCacheTests
{
    [Fact]
    public void DownloadsEachImageOnceIntoATextureAndLeavesAFailureUnloaded()
    {
        string png = Path.Combine(RepoRoot(), "stubs", "wiki", "pages", "Iron_ingot.png");
        Dictionary<string, int> requests = new();
        using HttpListener server = Serve(path =>
        {
            // The handler runs on the server's loop, so the count is locked here and when the test
            // reads it.
            lock (requests) requests[path] = requests.GetValueOrDefault(path) + 1;
            return path == "/missing.png" ? null : File.ReadAllBytes(png);
        }, out string baseUrl);

        ClientApi api = new();
        WikiImageCache cache = new(api);
        int changes = 0;
        WikiImageEntry entry = cache.GetOrRequest(baseUrl + "/ingot.png", () => changes++);
        // Asking for the same URL again returns the same entry and sends no second download.
        Assert.Same(entry, cache.GetOrRequest(baseUrl + "/ingot.png", () => changes++));
        WikiImageEntry missing = cache.GetOrRequest(baseUrl + "/missing.png", () => changes++);
        Assert.False(entry.IsLoaded);
        api.RunFramesUntilQuiet();
        // Asking again for the failed URL must not fetch it again, as the count of 1 below shows.
        cache.GetOrRequest(baseUrl + "/missing.png", () => changes++);
        api.RunFramesUntilQuiet();

        Assert.True(entry.IsLoaded);
        Assert.Equal(1, changes);
        Assert.Equal((64, 48), (entry.Texture!.Width, entry.Texture.Height));
        Assert.Contains(entry.Texture.TextureId, api.Render.LiveTextures);
        Assert.False(missing.IsLoaded);
        Assert.Equal(new Dictionary<string, int> { ["/ingot.png"] = 1, ["/missing.png"] = 1 }, requests);
        Assert.Contains(api.Logger.Lines, line => line.Contains("Image download failed for " + baseUrl + "/missing.png"));

        WikiImageEntry late = cache.GetOrRequest(baseUrl + "/late.png", () => changes++);
        // Waits until the server has seen the late request, and a little longer, so disposal lands
        // while that download is under way; later frames must load nothing and call nothing back.
        SpinWait.SpinUntil(() => { lock (requests) return requests.ContainsKey("/late.png"); }, 10000);
        Thread.Sleep(200);
        cache.Dispose();
        api.RunFramesUntilQuiet();
        Assert.Empty(api.Render.LiveTextures);
        Assert.False(late.IsLoaded);
        Assert.Equal(1, changes);
    }

    internal static string RepoRoot()
    {
        string dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "WikiSearch.slnx"))) dir = Path.GetDirectoryName(dir)!;
        return dir;
    }

    /// <summary>A small HTTP server on this machine: the bytes the handler gives, or 404 for null.</summary>
    private static HttpListener Serve(Func<string, byte[]?> handler, out string baseUrl)
    {
        // Port 0 lets the OS pick a free port, released at once so HttpListener can bind the same
        // number.
        TcpListener probe = new(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        baseUrl = "http://127.0.0.1:" + port;
        HttpListener listener = new();
        listener.Prefixes.Add(baseUrl + "/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                // One request at a time; once the listener is disposed, this await throws inside
                // the discarded task, which ends the loop.
                HttpListenerContext context = await listener.GetContextAsync();
                byte[]? body = handler(context.Request.Url!.AbsolutePath);
                context.Response.StatusCode = body == null ? 404 : 200;
                if (body != null) await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });
        return listener;
    }
}
