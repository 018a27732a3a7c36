/*
 * Tests the loopback overlay HTTP server, the local alert WebSocket and the overlay publish queue.
 * A module initializer points CYBERIA_OVERLAY_ORIGIN at StandInOrigin before any test runs, so
 * LocalAlertSocket builds its browser URL on that origin. The server test reuses the query of the
 * start URI as a capability and checks the state document, media with and without that capability,
 * and the CORS answer for the alert origin. The alert test routes AlertPublished through
 * EventAlertPolicy to the socket, connects as the overlay page with values read from the URL
 * fragment, and expects a ready message, a JSON alert header and then the media bytes.
 */
using System.Net;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using CybeRia.Core;

namespace CybeRia.Infrastructure.Tests;

/// <summary>The local overlay web server, the local alert socket and the cloud publish queue.</summary>
public class OverlayTests
{
    // The tests run with the overlay origin setting pointed at the stand-in page, as a user sets it.
    private const string StandInOrigin = "http://127.0.0.1:18700";
    /// <summary>
    /// Runs once when the test module loads, before any test. The environment variable is
    /// process-wide, so every test here sees the same origin.
    /// </summary>
    [ModuleInitializer]
    internal static void UseStandInOrigin() => Environment.SetEnvironmentVariable("CYBERIA_OVERLAY_ORIGIN", StandInOrigin);

    [Fact]
    public async Task Overlay_server_answers_state_and_registered_media_on_loopback()
    {
        using var folder = new TempFolder();
        var image = folder.Combine("card.png");
        File.WriteAllBytes(image, Until.Png);
        // The image is written inside the single folder passed here.
        await using var server = new OverlayServerService([folder.Path]);
        // The state callback supplies the JSON served at /api/state. The query of the returned URI
        // is the capability that later requests must carry.
        var overlayUri = await server.StartAsync(() => """{"activePresetId":"p1"}""");
        var capability = overlayUri.Query;
        using var http = new HttpClient();

        // Combining with a rooted path keeps the scheme, host and port of overlayUri and replaces
        // its path; the capability is appended as the query.
        var state = await http.GetStringAsync(new Uri(overlayUri, "/api/state" + capability));
        Assert.Equal("p1", JsonDocument.Parse(state).RootElement.GetProperty("activePresetId").GetString());

        // GetMediaUrl gives a path on the same server, which is combined with the capability just
        // as the state path is.
        var media = server.GetMediaUrl(image);
        Assert.Equal(Until.Png, await http.GetByteArrayAsync(new Uri(overlayUri, media + capability)));
        // Without the capability the same URL is refused.
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.GetAsync(new Uri(overlayUri, media))).StatusCode);
        // The hosted overlay page, whose origin the local alert socket names, may load the media.
        using var hosted = new HttpRequestMessage(HttpMethod.Get, new Uri(overlayUri, media + capability)) { Headers = { { "Origin", LocalAlertSocket.Origin } } };
        // The answer must be 200 and must echo exactly LocalAlertSocket.Origin; Single throws if
        // the header is absent or repeated.
        var answer = await http.SendAsync(hosted);
        Assert.Equal((HttpStatusCode.OK, LocalAlertSocket.Origin), (answer.StatusCode, answer.Headers.GetValues("Access-Control-Allow-Origin").Single()));
    }

    [Fact]
    public async Task Local_alert_socket_sends_a_published_alert_to_the_overlay_page()
    {
        using var folder = new TempFolder();
        var image = folder.Combine("alert.png");
        File.WriteAllBytes(image, Until.Png);
        var settings = new ApplicationSettings();
        await using var overlay = new OverlayServerService([folder.Path]);
        // The test reads the listening port from the fragment of BrowserUrl, not from this
        // argument. ResolveLocalAlertMedia lets the socket fetch the bytes of an alert's media
        // path.
        await using var alerts = new LocalAlertSocket(settings, overlay.ResolveLocalAlertMedia, 0);
        // Applies the Free plan policy before publishing, and alerts the policy disables are
        // dropped.
        overlay.AlertPublished += item =>
        {
            var effective = EventAlertPolicy.Effective(item, PlanPolicy.Free);
            if (effective.AlertEnabled) alerts.Publish(effective);
        };
        Assert.True(alerts.TryStart());
        Assert.StartsWith(StandInOrigin + "/local-alerts#", alerts.BrowserUrl);
        // Strips the leading #, splits on & and then on =, and keys the pairs by name; port and
        // token are used below.
        var fragment = new Uri(alerts.BrowserUrl).Fragment.TrimStart('#').Split('&').Select(part => part.Split('=')).ToDictionary(part => part[0], part => part[1]);

        // The hosted overlay page connects as a browser would: its origin, the loopback host, and
        // the alert protocol followed by the pairing token.
        using var page = new ClientWebSocket();
        // The socket expects the origin named in BrowserUrl, then the alert protocol and then the
        // token, in that order.
        page.Options.SetRequestHeader("Origin", StandInOrigin);
        page.Options.AddSubProtocol(LocalAlertSocket.Protocol);
        page.Options.AddSubProtocol(fragment["token"]);
        // One ten-second budget covers the connect and every receive in this test.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        await page.ConnectAsync(new Uri($"ws://127.0.0.1:{fragment["port"]}/alerts"), timeout.Token);
        // The first message after connecting is a text frame whose type is ready.
        Assert.Equal("ready", JsonDocument.Parse(await ReceiveAsync(page, timeout.Token)).RootElement.GetProperty("type").GetString());

        // The function name given here, Fire, is expected later as item.functionName in the alert
        // header.
        var rule = PresetEventState.Create("Gift", "", "Fire", "");
        rule.Alert = new AlertConfiguration { Enabled = true, MediaPath = image };
        // Publishing raises AlertPublished, so the alert reaches the page through the handler
        // above.
        overlay.Publish(new TikTokEvent { Type = "gift", Username = "alice", GiftName = "Rose" }, rule);

        // Each alert arrives as two messages in order: a JSON text header (type, mime, item), then
        // the media as a binary message.
        var header = JsonDocument.Parse(await ReceiveAsync(page, timeout.Token)).RootElement;
        Assert.Equal("alert", header.GetProperty("type").GetString());
        Assert.Equal("image/png", header.GetProperty("mime").GetString());
        Assert.Equal("Fire", header.GetProperty("item").GetProperty("functionName").GetString());
        Assert.Equal(Until.Png, await ReceiveAsync(page, timeout.Token, text: false));
    }

    [Fact]
    public async Task Local_alert_socket_refuses_a_page_without_the_pairing_token()
    {
        // The media resolver answers null for every path; this test never publishes.
        await using var alerts = new LocalAlertSocket(new ApplicationSettings(), _ => null, 0);
        Assert.True(alerts.TryStart());
        // Reads the port by taking the text after port= up to the next &.
        var port = new Uri(alerts.BrowserUrl).Fragment.Split("port=")[1].Split('&')[0];
        using var page = new ClientWebSocket();
        page.Options.SetRequestHeader("Origin", LocalAlertSocket.Origin);
        page.Options.AddSubProtocol(LocalAlertSocket.Protocol);
        page.Options.AddSubProtocol(new string('0', 64));
        // A refused handshake surfaces as WebSocketException; ThrowsAnyAsync also accepts derived
        // exception types.
        await Assert.ThrowsAnyAsync<WebSocketException>(() => page.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/alerts"), CancellationToken.None));
    }

    [Fact]
    public void Activity_request_is_queued_as_an_event_snapshot()
    {
        var queue = new OverlayPublishQueue();
        var now = DateTimeOffset.UtcNow;
        // Records an Activity request whose snapshot factory reports 5 likes.
        queue.Request(OverlaySyncKind.Activity, () => """{"live":{"totalLikes":5}}""", now);

        // The take gets a different factory (9 likes) and the same time; only the Activity flag of
        // the taken item is asserted.
        Assert.True(queue.TryTakeItem(() => """{"live":{"totalLikes":9}}""", now, out var item, out _));
        Assert.True(item!.Activity);
    }

    /// <summary>
    /// Reads one whole WebSocket message, appending 16 KiB reads until EndOfMessage. It asserts the
    /// final frame's type (text by default) and returns the raw bytes for JSON parsing or a byte
    /// compare.
    /// </summary>
    private static async Task<byte[]> ReceiveAsync(ClientWebSocket socket, CancellationToken token, bool text = true)
    {
        using var message = new MemoryStream();
        var buffer = new byte[16 * 1024];
        WebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(buffer, token);
            message.Write(buffer, 0, result.Count);
        } while (!result.EndOfMessage);
        Assert.Equal(text ? WebSocketMessageType.Text : WebSocketMessageType.Binary, result.MessageType);
        return message.ToArray();
    }
}
