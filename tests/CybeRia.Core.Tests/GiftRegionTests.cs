/*
 * Tests gift-region choice and preset remapping. GiftRegionPolicy.Resolve picks a region from a
 * mode, a saved code, a network country and a Windows country, checked against the country list.
 * PresetGiftRegionNormalizer.Apply rewrites an imported preset's gift triggers onto the chosen
 * region's catalog and returns one change record per altered event.
 */
using CybeRia.Core;

namespace CybeRia.Core.Tests;

/// <summary>Gift-region choice at start-up and remapping of an imported preset's gifts onto that region.</summary>
public class GiftRegionTests
{
    /// <summary>
    /// The last value is taken as how many gifts the region lists. DE at 0 is treated as listed
    /// without gifts, yet GLOBAL at 0 still serves as the fallback.
    /// </summary>
    private static readonly GiftCountryInfo[] Countries =
    [
        new("GLOBAL", "Global", "", "global.json", 0),
        new("US", "United States", "", "us.json", 10),
        new("FR", "France", "", "fr.json", 5),
        new("DE", "Germany", "", "de.json", 0)
    ];

    [Theory]
    [InlineData("MANUAL", " fr ", "US", "DE", "FR")]
    [InlineData("manual", "DE", "US", "", "GLOBAL")]   // listed without gifts
    [InlineData("MANUAL", "XX", "US", "", "GLOBAL")]
    [InlineData("AUTO", "FR", "us", "FR", "US")]
    [InlineData("AUTO", "FR", "DE", "FR", "GLOBAL")]   // a network country decides alone
    [InlineData("AUTO", "", " ", "fr", "FR")]          // Windows country only when none from the network
    [InlineData("AUTO", "", null, "USA", "GLOBAL")]
    [InlineData("something", "FR", null, "", "GLOBAL")] // unknown mode is automatic
    public void Region_is_resolved(string mode, string? saved, string? cloudflare, string windows, string expected) =>
        Assert.Equal(expected, GiftRegionPolicy.Resolve(mode, saved, Countries, cloudflare, windows));

    [Fact]
    public void Fallback_prefers_global_then_us()
    {
        // Without GLOBAL in the list the fallback is US. Without GLOBAL and US, the result is
        // still "GLOBAL" even though it is not listed, rather than the remaining FR.
        Assert.Equal("US", GiftRegionPolicy.Resolve("AUTO", null, Countries[1..], "T1", ""));
        Assert.Equal("GLOBAL", GiftRegionPolicy.Resolve("AUTO", null, Countries[2..], "XX", ""));
    }

    private static PresetEventState Gift(string name, int coins, int? id = null) =>
        new() { Trigger = new TriggerConfiguration { Type = "Gift", GiftName = name, GiftCoins = coins, GiftId = id } };

    [Fact]
    public void Imported_gifts_are_matched_converted_or_disabled()
    {
        var byId = Gift("Rose", 1, 5655);
        // Full-width letters in the name match the catalog's "TikTok" only by name, since there is
        // no id, and the result keeps no id because that catalog entry has Id 0.
        var byName = Gift("ＴＩＫＴＯＫ", 1);
        var lionA = Gift("Lion", 29999, 999);
        var lionB = Gift("Lion", 29999, 999);
        var dearer = Gift("Phoenix", 30000);
        var tooDear = Gift("Dragon", 90000);
        // A package's "giftName": null with no id gives a trigger with nothing to convert.
        var nameless = Gift(null!, 5);
        var chat = new PresetEventState { Trigger = new TriggerConfiguration { Type = "Chat", GiftName = "Rose" } };
        var preset = new PresetState { Events = [byId, byName, lionA, lionB, dearer, tooDear, nameless, chat] };
        // Galaxy is INACTIVE, so its 30000 coins do not make it a candidate. Phoenix at 30000
        // takes Universe at 34999, both Lions at 29999 share Planet at 40000, and Dragon at 90000
        // has nothing at or above its price.
        GiftCatalogItem[] catalog =
        [
            new() { Id = 5655, Name = "Rosa", Coins = 1, ImageUrl = "https://img/rosa.png" },
            new() { Id = 0, Name = "TikTok", Coins = 1 },
            new() { Id = 7, Name = "Universe", Coins = 34999 },
            new() { Id = 8, Name = "Planet", Coins = 40000 },
            new() { Id = 9, Name = "Galaxy", Coins = 30000, Status = "INACTIVE" }
        ];

        var changes = PresetGiftRegionNormalizer.Apply(preset, catalog);

        Assert.Equal(("Rosa", 5655, "https://img/rosa.png"), (byId.Trigger.GiftName, byId.Trigger.GiftId, byId.Trigger.GiftImageUrl));
        Assert.Equal(("TikTok", (int?)null), (byName.Trigger.GiftName, byName.Trigger.GiftId));
        // The dearer source picks first; the same source converts together onto the next free gift.
        Assert.Equal("Universe", dearer.Trigger.GiftName);
        Assert.Equal(["Planet", "Planet"], new[] { lionA.Trigger.GiftName, lionB.Trigger.GiftName });
        Assert.Equal((40000, 8), (lionA.Trigger.GiftCoins, lionA.Trigger.GiftId));
        Assert.False(tooDear.Enabled);
        Assert.False(nameless.Enabled);
        Assert.True(chat.Enabled);
        Assert.Equal("Rose", chat.Trigger.GiftName);
        // Seven changes, one for every event except the chat one, which is left alone even though
        // it names a gift. A disabled event's record has no replacement name or coins.
        Assert.Equal(7, changes.Count);
        Assert.Contains(changes, change => change.EventId == tooDear.Id && change.ReplacementName is null && change.ReplacementCoins is null);
        Assert.Contains(changes, change => change.EventId == byId.Id && change is { OriginalName: "Rose", ReplacementName: "Rosa" });
    }

    [Fact]
    public void Import_without_usable_gifts_is_refused_unchanged()
    {
        var gift = Gift("Rose", 1);
        var preset = new PresetState { Events = [gift] };

        // The catalog holds only a disabled gift and one with a blank name, so nothing is usable
        // and Apply throws. The gift event must still be unchanged afterwards. An empty catalog is
        // accepted when no event is a gift trigger.
        Assert.Throws<InvalidOperationException>(() => PresetGiftRegionNormalizer.Apply(preset,
            [new GiftCatalogItem { Name = "Rose", Coins = 1, Status = "disabled" }, new GiftCatalogItem { Name = " ", Coins = 1 }]));
        Assert.Equal(("Rose", true), (gift.Trigger.GiftName, gift.Enabled));
        Assert.Empty(PresetGiftRegionNormalizer.Apply(new PresetState { Events = [new PresetEventState { Trigger = new() { Type = "Chat" } }] }, []));
    }
}
