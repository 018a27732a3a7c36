/*
 * Checks the PNG overlay from start to end: pictures written into a model's assets folder reach
 * the browser page over its WebSocket stream, along with the talking state from the audio. The
 * test prepares the output, reads the port and token back from the fragment of its browser
 * address, and loads that address over HTTP. It then connects to the stream with the token as a
 * subprotocol and a loopback Origin. It expects a hello message carrying the pictures first, then
 * state messages once the runtime is running and the fake audio reports speech.
 */
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using HybridVTube.App.Services;
using HybridVTube.Core;

namespace HybridVTube.App.Tests;

public sealed class PngBrowserOutputTests : IDisposable
{
    readonly AppRuntimeTests _studio = new();

    [Fact]
    public async Task The_overlay_page_gets_the_pictures_and_the_talking_state()
    {
        var runtime = _studio.Runtime;
        var model = AppRuntimeTests.PngModel();
        var folder = runtime.Repository.DirectoryFor(model.Id);
        Directory.CreateDirectory(Path.Combine(folder, "assets"));
        // The files hold plain ASCII text "picture <slot>" rather than real PNG data, so the
        // decoded hello payload can be matched back to the slot it came from.
        foreach (var slot in new[] { SpriteSlot.Idle, SpriteSlot.TalkSoft, SpriteSlot.TalkLoud })
            await File.WriteAllBytesAsync(Path.Combine(folder, "assets", $"{slot}.png"), Encoding.ASCII.GetBytes("picture " + slot));
        runtime.SetModel(model);
        await using var output = new PngBrowserOutput(runtime, 0);
        await output.PrepareAsync();
        // The fragment is split on '&' and then on '=', so "#port=5123&token=abc" yields port
        // "5123" and token "abc"; the port is read here because the output is created with 0 and
        // not with a fixed port.
        var hash = output.BrowserUrl.Split('#')[1].Split('&').Select(p => p.Split('=')).ToDictionary(p => p[0], p => p[1]);
        var (port, token) = (hash["port"], hash["token"]);

        // With CYBERIA_PNG_OVERLAY_PAGE on the page LocalUrl names, the copied address opens it
        // from the loopback origin the stream accepts.
        Environment.SetEnvironmentVariable("CYBERIA_PNG_OVERLAY_PAGE", $"http://127.0.0.1:{port}/pngtuber/");
        using var http = new HttpClient();
        var page = await http.GetAsync(output.BrowserUrl);
        Assert.Equal(200, (int)page.StatusCode);

        using var socket = new ClientWebSocket();
        socket.Options.AddSubProtocol(PngOverlayServer.Protocol);
        socket.Options.AddSubProtocol(token);
        socket.Options.SetRequestHeader("Origin", $"http://127.0.0.1:{port}");
        // One token bounds the connect and every receive, so a stream that never sends the
        // expected message fails after 30 seconds instead of hanging the test run.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        await socket.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/stream"), timeout.Token);
        async Task<JsonElement> Receive()
        {
            // Only one ReceiveAsync call is made per message, and only the first result.Count
            // bytes of the 64 KiB buffer are parsed as JSON.
            var buffer = new byte[64 * 1024];
            var result = await socket.ReceiveAsync(buffer, timeout.Token);
            return JsonSerializer.Deserialize<JsonElement>(buffer.AsSpan(0, result.Count));
        }
        var hello = await Receive();
        Assert.Equal("hello", hello.GetProperty("type").GetString());
        var talk = hello.GetProperty("images").GetProperty("talk").GetString()!;
        // The data URI prefix is cut off before base64 decoding, so the talk picture must turn out
        // to be exactly the TalkSoft file written above.
        Assert.Equal("picture TalkSoft", Encoding.ASCII.GetString(Convert.FromBase64String(talk["data:image/png;base64,".Length..])));

        runtime.Running = true;
        ((FakeAudio)runtime.Audio).Latest = new(300, true, true, DateTimeOffset.UtcNow);
        JsonElement state;
        // State messages may arrive before the fake audio level is picked up, so messages are read
        // until one reports talking.
        do state = await Receive(); while (!state.GetProperty("talking").GetBoolean());
        Assert.Equal(("TalkSoft", true, 300.0), (state.GetProperty("slot").GetString(), state.GetProperty("enabled").GetBoolean(), state.GetProperty("level").GetDouble()));
    }

    public void Dispose() => _studio.Dispose();
}
