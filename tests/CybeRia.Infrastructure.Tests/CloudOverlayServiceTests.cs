using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using CybeRia.Core;
using CybeRia.Infrastructure;

namespace CybeRia.Infrastructure.Tests;

public sealed class CloudOverlayServiceTests
{
    /// <summary>
    /// Plays the cloud overlay server's publisher endpoint on loopback: hello on connect, an ack for
    /// every state, and each published document handed to the test.
    /// </summary>
    private sealed class PublisherServer : IDisposable
    {
        private HttpListener _listener = new();
        public Uri BaseUri { get; }
        public Channel<JsonElement> States { get; } = Channel.CreateUnbounded<JsonElement>();
        public TaskCompletionSource Closed { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public string Query { get; private set; } = "";

        public PublisherServer()
        {
            // The probed port is free only until it is bound again: when another listener of the
            // tests run alongside takes it first, another port is probed.
            for (var attempt = 1; ; attempt++)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                var port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                BaseUri = new Uri($"http://127.0.0.1:{port}/");
                _listener.Prefixes.Add(BaseUri.ToString());
                try { _listener.Start(); break; }
                catch (HttpListenerException) when (attempt < 5) { _listener.Close(); _listener = new(); }
            }
            _ = Task.Run(ServeAsync);
        }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                // A request that fails (its client gone before the answer, or a stray client of
                // another test on this port) must not end the loop: every later request, the
                // media fetch included, would then wait for HttpClient's 100 s timeout.
                try
                {
                    var context = await _listener.GetContextAsync();
                    if (context.Request.IsWebSocketRequest)
                    {
                        _ = Task.Run(() => PublisherAsync(context));
                        continue;
                    }
                    // Other requests play the local overlay server's media, answered with a PNG.
                    context.Response.ContentType = "image/png";
                    context.Response.OutputStream.Write(Until.Png);
                    context.Response.Close();
                }
                catch (Exception exception) when (exception is HttpListenerException or ObjectDisposedException or IOException) { }
            }
        }

        private async Task PublisherAsync(HttpListenerContext context)
        {
            Query = context.Request.Url!.PathAndQuery;
            using var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
            await SendAsync(socket, new { type = "hello", viewers = 0 });
            var buffer = new byte[64 * 1024];
            using var message = new MemoryStream();
            try
            {
                while (true)
                {
                    var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close) break;
                    message.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage) continue;
                    var root = JsonDocument.Parse(message.ToArray()).RootElement;
                    message.SetLength(0);
                    await SendAsync(socket, new { type = "ack", sequence = root.GetProperty("sequence").GetInt64() });
                    States.Writer.TryWrite(root.GetProperty("document"));
                }
            }
            catch (WebSocketException) { }
            Closed.TrySetResult();
        }

        private static Task SendAsync(WebSocket socket, object message) =>
            socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text, true, CancellationToken.None);

        public void Dispose() => _listener.Close();
    }

    [Fact]
    public async Task PublishesStateThenQueuedActivityAndThrottledStatisticsAndClosesOnDispose()
    {
        using var server = new PublisherServer();
        var directory = Directory.CreateTempSubdirectory("cyberia-cloud-").FullName;
        var settings = new ApplicationSettings();
        var likes = 1;
        string State() => $$$"""{"widgets":{"likes":{"enabled":true,"icon":"/media/tok/icon.png"}},"live":{"isLive":true,"totalLikes":{{{likes}}},"revision":7}}""";
        (string Id, string Hash) grantRequest = default;
        var service = new CloudOverlayService(settings, Path.Combine(directory, "assets.json"),
            publicationGrantAsync: (id, hash, _) =>
            {
                grantRequest = (id, hash);
                return Task.FromResult<OverlayPublishGrant?>(new OverlayPublishGrant { Token = "grant-1" });
            },
            currentUserIdProvider: () => "user-1",
            publicBaseUri: server.BaseUri);
        JsonElement document = default;
        async Task<int> NextLikesAsync()
        {
            document = await server.States.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10));
            Assert.False(document.GetProperty("live").TryGetProperty("revision", out _));
            return document.GetProperty("live").GetProperty("totalLikes").GetInt32();
        }

        await service.StartAsync(State, new Uri("http://127.0.0.1:1/"));
        Assert.Equal(1, await NextLikesAsync());
        // The grant is asked for this account's overlay and the SHA-256 of the token it connects with.
        Assert.Equal(settings.CloudOverlayId, grantRequest.Id);
        Assert.Equal("user-1", settings.CloudOverlayOwnerId);
        var token = server.Query.Split("token=")[1].Split('&')[0];
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(token))), grantRequest.Hash);
        Assert.Contains("grant=grant-1", server.Query);

        likes = 2;
        service.RequestSync(OverlaySyncKind.Statistics);
        service.RequestSync(OverlaySyncKind.Activity);
        // The activity snapshot goes out at once with the statistics last published; the new
        // statistics follow when their period is up.
        Assert.Equal(1, await NextLikesAsync());
        Assert.Equal(2, await NextLikesAsync());
        Assert.Equal("/media/tok/icon.png", document.GetProperty("widgets").GetProperty("likes").GetProperty("icon").GetString());

        // A prepared icon is kept in the asset cache file and published inline in place of its path.
        using (var fetch = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
            await service.PrepareMediaAsync(new Uri(server.BaseUri, "media/tok/icon.png?cap=x").ToString(), cancellationToken: fetch.Token);
        Assert.Contains("/media/tok/icon.png", File.ReadAllText(Path.Combine(directory, "assets.json")));
        await NextLikesAsync();
        Assert.Equal("data:image/png;base64," + Convert.ToBase64String(Until.Png),
            document.GetProperty("widgets").GetProperty("likes").GetProperty("icon").GetString());

        await service.DisposeAsync();
        await server.Closed.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Directory.Delete(directory, true);
    }
}
