/*
 * An immutable record of init-only properties holding one snapshot of overlay state: live status,
 * totals, goal progress, revision counters, top gift and streak, leaderboards and gacha spin
 * details. Unset members fall back to non-null defaults, and `with` expressions produce changed
 * copies.
 */
namespace CybeRia.Wpf.Services;

public sealed record OverlayHubSnapshot
{
    public bool IsLive { get; init; }
    public DateTime? LiveStartedAtUtc { get; init; }
    public int TotalLikes { get; init; }
    public int TotalFollows { get; init; }
    public int ViewerCount { get; init; }
    public int TotalCoins { get; init; }
    public int LikeProgress { get; init; }
    public int FollowProgress { get; init; }
    public long LikeGoalHits { get; init; }
    public long FollowGoalHits { get; init; }
    public long GiftRevision { get; init; }
    public long TopGiftRevision { get; init; }
    public long TopStreakRevision { get; init; }
    public long GachaRevision { get; init; }
    /// <summary>
    /// Both gift defaults come from EmptyGift, so they match except in count: TopGift starts at 1
    /// and TopStreak at 0.
    /// </summary>
    public OverlayGiftSnapshot TopGift { get; init; } = EmptyGift(1);
    public OverlayGiftSnapshot TopStreak { get; init; } = EmptyGift(0);
    /// <summary>
    /// Lists default to empty arrays, so consumers see no null unless an initializer assigns one.
    /// </summary>
    public IReadOnlyList<OverlayLeaderboardEntry> TopDonators { get; init; } = Array.Empty<OverlayLeaderboardEntry>();
    public IReadOnlyList<OverlayLeaderboardEntry> TopLikes { get; init; } = Array.Empty<OverlayLeaderboardEntry>();
    public string GachaEventId { get; init; } = string.Empty;
    public string GachaSpinId { get; init; } = string.Empty;
    public DateTime? GachaStartedAtUtc { get; init; }
    public int GachaDurationMs { get; init; }
    public bool IsGachaRunning { get; init; }
    public bool IsGachaBusy { get; init; }
    public long GachaQueueLength { get; init; }
    public IReadOnlyList<OverlayGachaChoice> GachaChoices { get; init; } = Array.Empty<OverlayGachaChoice>();
    public long Revision { get; init; }

    /// <summary>
    /// Builds a new placeholder gift on each call, with empty ids and path, zero coins and the
    /// given count.
    /// </summary>
    private static OverlayGiftSnapshot EmptyGift(int count)
    {
        return new OverlayGiftSnapshot(
            UserId: string.Empty,
            Username: "USERNAME",
            GiftName: "Gift",
            Coins: 0,
            Count: count,
            ImagePath: string.Empty);
    }
}
