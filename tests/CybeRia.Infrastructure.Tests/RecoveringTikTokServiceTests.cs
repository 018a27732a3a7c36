/*
 * Tests RecoveringTikTokService around FakeTikTok with a 10 ms retry delay and a delegate that
 * always returns true. An abrupt drop gives a Disconnected status with reason KeepaliveFailure,
 * followed by a reconnect marked IsReconnect. A DisconnectAsync before the drop means no reconnect
 * is tried.
 */
using CybeRia.Core;

namespace CybeRia.Infrastructure.Tests;

/// <summary>The TikTok auto-reconnect wrapper AppRuntime puts around the LIVE client.</summary>
public class RecoveringTikTokServiceTests
{
    [Fact]
    public async Task Abrupt_drop_is_recovered_with_a_reconnect()
    {
        var live = new FakeTikTok();
        await using var tikTok = new RecoveringTikTokService(live, () => true, retryDelay: TimeSpan.FromMilliseconds(10));
        var statuses = new List<ServiceStatus>();
        // The list is locked here and at every read, because statuses from the recovery path can
        // arrive while the test is checking.
        tikTok.StatusChanged += (_, status) => { lock (statuses) statuses.Add(status); };
        await tikTok.ConnectAsync("room");

        live.Drop();

        // Waits for a Connected status flagged as a reconnect, the one that follows the drop.
        Assert.True(await Until.TrueAsync(() => { lock (statuses) return statuses.Any(status => status.State == "Connected" && status.IsReconnect); }));
        Assert.Equal(1, live.Reconnects);
        Assert.True(tikTok.IsConnected);
        lock (statuses) Assert.Contains(statuses, status => status.State == "Disconnected" && status.DisconnectReason == TikTokDisconnectReason.KeepaliveFailure);
    }

    [Fact]
    public async Task Manual_disconnect_is_not_reconnected()
    {
        var live = new FakeTikTok();
        await using var tikTok = new RecoveringTikTokService(live, () => true, retryDelay: TimeSpan.FromMilliseconds(10));
        await tikTok.ConnectAsync("room");

        await tikTok.DisconnectAsync();
        live.Drop();
        // 200 ms is twenty retry delays, enough for a reconnect to have started had one been
        // scheduled.
        await Task.Delay(200);

        Assert.Equal(0, live.Reconnects);
        Assert.False(tikTok.IsConnected);
    }
}
