/*
 * Defines record types for overlay gifts, leaderboard rows and gacha choices, plus placeholder
 * leaderboard rows for previews.
 */
using System.Collections.Generic;
using System.Linq;

namespace CybeRia.Wpf.Services;

public sealed record OverlayGiftSnapshot(string UserId, string Username, string GiftName, int Coins, int Count, string ImagePath, string AvatarPath = "");

public sealed record OverlayLeaderboardEntry(string Username, int Value, string AvatarPath = "");

public sealed record OverlayGachaChoice(string Id,string Function,string ImagePath,string Rarity);
public static class OverlayPreviewData
{
    public static IReadOnlyList<OverlayLeaderboardEntry> SampleLeaders(string key,bool web=false)
    {
        // With web set, the avatar is a site-relative path; otherwise it is a WPF pack URI to an
        // embedded resource.
        string avatar = web ? "/assets/system/default-user-avatar.png" : "pack://application:,,,/WELVINEX;component/Assets/SystemIcons/default-user-avatar.png";
        // Returns twelve identical rows, each named "user" with value 0 and the same avatar.
        return Enumerable.Range(0, 12).Select(_ => new OverlayLeaderboardEntry("user", 0, avatar)).ToArray();
    }
}
