/*
 * Tests RemoteGiftCatalogService against an HttpListener that serves two JSON documents under
 * /catalog on a free loopback port. While the listener is up, the service reads the country list
 * and the US gifts. After the listener is disposed, a new service over the same folder answers
 * from what the first one cached. A country that was never fetched yields an empty list and no
 * cache entry.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace CybeRia.Infrastructure.Tests;

/// <summary>The gift catalogue read from its web API on loopback, and from the cache when offline.</summary>
public class RemoteGiftCatalogServiceTests
{
    /// <summary>
    /// Each country's fileName names its gifts document; US points to us-gifts.json, which is
    /// served at /catalog/gifts/us-gifts.json.
    /// </summary>
    private const string Countries = """[{"code":"GLOBAL","name":"Global","flag":"","fileName":"GLOBAL.json","giftCount":1},{"code":"US","name":"United States","flag":"","fileName":"us-gifts.json","giftCount":2}]""";
    /// <summary>
    /// Two gifts, the second inactive with an empty image URL; the status string is expected back
    /// unchanged.
    /// </summary>
    private const string UsGifts = """[{"id":5655,"name":"Rose","coins":1,"imageUrl":"https://cdn.example.com/rose.png","status":"active"},{"id":5827,"name":"Ice Cream Cone","coins":1,"imageUrl":"","status":"inactive"}]""";

    [Fact]
    public async Task Catalogue_comes_from_the_api_and_from_the_cache_when_offline()
    {
        using var folder = new TempFolder();
        var port = FreePort();
        var baseUrl = $"http://127.0.0.1:{port}/catalog";
        // Leaving this block disposes the listener, so every later request fails as if the API
        // were offline.
        using (var api = Serve(port, new() { ["/catalog/countries.json"] = Countries, ["/catalog/gifts/us-gifts.json"] = UsGifts }))
        {
            var online = new RemoteGiftCatalogService(baseUrl, folder.Path);
            var countries = await online.LoadCountriesAsync();
            Assert.Equal(["GLOBAL", "US"], countries.Select(country => country.Code));
            Assert.Equal(2, countries[1].GiftCount);
            // Loads with the lowercase code us, and later reads the cache with US, so the code is
            // matched regardless of case.
            var gifts = await online.LoadAsync("us");
            // Id is nullable, so ?? 0 makes the tuples comparable.
            Assert.Equal([(5655, "Rose", 1, "active"), (5827, "Ice Cream Cone", 1, "inactive")], gifts.Select(gift => (gift.Id ?? 0, gift.Name, gift.Coins, gift.Status)));
        }

        // The API is gone: a new service (the next start) falls back to what was cached.
        var offline = new RemoteGiftCatalogService(baseUrl, folder.Path);
        Assert.True(offline.TryGetCached("US", out var cached));
        Assert.Equal(2, cached.Count);
        // The country list also comes from the cache once the API is gone.
        Assert.Equal(["GLOBAL", "US"], (await offline.LoadCountriesAsync()).Select(country => country.Code));
        Assert.Equal("Rose", (await offline.LoadAsync("US"))[0].Name);
        // Nothing was ever cached for this country, so the list is empty instead of an error.
        Assert.Empty(await offline.LoadAsync("FR"));
        Assert.False(offline.TryGetCached("FR", out _));
    }

    /// <summary>
    /// Binding port 0 lets the operating system choose a free loopback port; the probe is stopped
    /// so that Serve can bind the same port.
    /// </summary>
    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>
    /// Serves the documents by exact request path, and any other path gets 404. HttpListener
    /// prefixes must end with a slash.
    /// </summary>
    private static HttpListener Serve(int port, Dictionary<string, string> documents)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // The serving loop runs in the background and is not awaited. It ends when GetContextAsync
        // throws after the listener is stopped or disposed.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception exception) when (exception is HttpListenerException or ObjectDisposedException) { return; }
                if (documents.TryGetValue(context.Request.Url!.AbsolutePath, out var body))
                {
                    var bytes = Encoding.UTF8.GetBytes(body);
                    context.Response.ContentType = "application/json";
                    await context.Response.OutputStream.WriteAsync(bytes);
                }
                else context.Response.StatusCode = 404;
                // Closing sends the response in both branches; without it the client would wait
                // for a reply.
                context.Response.Close();
            }
        });
        return listener;
    }
}
