/*
 * One static pass edits a preset's gift triggers in place and returns the changes for reporting.
 * Exact matches run first and reserve their gifts before any conversion chooses from what remains.
 * Conversions then run one source group at a time, highest source coins first. NameKey, GiftKey
 * and SourceKey decide matching, reservation and grouping.
 */
namespace CybeRia.Core;

/// <summary>
/// Maps imported gift triggers onto the available gift catalogue.
/// A trigger is matched by gift id first, then by normalised name.
/// Unmatched triggers that share a source are converted together to the
/// cheapest unreserved gift worth at least their source coins; triggers
/// that cannot be converted are disabled.
/// </summary>
public static class PresetGiftRegionNormalizer
{
    public static IReadOnlyList<ImportedGiftChange> Apply(
        PresetState preset,
        IReadOnlyList<GiftCatalogItem> catalog)
    {
        // Only gifts with a name, non-negative coins and a status other than inactive or disabled
        // (ignoring case) can be matched or chosen.
        var gifts = catalog
            .Where(gift =>
                !string.IsNullOrWhiteSpace(gift.Name) &&
                gift.Coins >= 0 &&
                !gift.Status.Equals("inactive", StringComparison.OrdinalIgnoreCase) &&
                !gift.Status.Equals("disabled", StringComparison.OrdinalIgnoreCase))
            .ToArray();
        var giftEvents = preset.Events
            .Where(item => item.Trigger.Type.Equals("Gift", StringComparison.OrdinalIgnoreCase))
            .ToArray();
        // A preset with no gift triggers returns no changes even when the catalogue is empty.
        // Otherwise an empty usable catalogue throws before any trigger is touched.
        if (giftEvents.Length == 0) return Array.Empty<ImportedGiftChange>();
        if (gifts.Length == 0)
            throw new InvalidOperationException(
                "Gift catalog unavailable; import was not applied.");

        // When ids repeat, the first catalogue entry is kept. Gifts with a missing or non-positive
        // id are left out of this map.
        var giftsById = gifts
            .Where(gift => gift.Id is > 0)
            .GroupBy(gift => gift.Id!.Value)
            .ToDictionary(group => group.Key, group => group.First());
        // When several names share a key, the cheapest gift is kept. OrderBy is stable, so on
        // equal coins the earlier catalogue entry wins.
        var giftsByName = gifts
            .GroupBy(gift => NameKey(gift.Name))
            .ToDictionary(
                group => group.Key,
                group => group.OrderBy(gift => gift.Coins).First());

        var reserved = new HashSet<string>(StringComparer.Ordinal);
        var unmatched = new List<PresetEventState>();
        var changes = new List<ImportedGiftChange>();

        foreach (var presetEvent in giftEvents)
        {
            var trigger = presetEvent.Trigger;
            GiftCatalogItem? giftMatch = null;
            // The name lookup is tried only when the id is missing, non-positive or not found.
            if (trigger.GiftId is > 0)
                giftsById.TryGetValue(trigger.GiftId.Value, out giftMatch);
            if (giftMatch is null && !string.IsNullOrWhiteSpace(trigger.GiftName))
                giftsByName.TryGetValue(NameKey(trigger.GiftName), out giftMatch);
            if (giftMatch is null)
            {
                unmatched.Add(presetEvent);
                continue;
            }

            // Reserving the matched gift stops any later conversion from choosing it.
            reserved.Add(GiftKey(giftMatch));
            // A change is recorded only when the name or coins differ, but Update always runs, so
            // the id and image URL are refreshed too.
            if (trigger.GiftName != giftMatch.Name ||
                trigger.GiftCoins != giftMatch.Coins)
            {
                changes.Add(new ImportedGiftChange(
                    presetEvent.Id,
                    trigger.GiftName,
                    trigger.GiftCoins,
                    giftMatch.Name,
                    giftMatch.Coins));
            }
            Update(trigger, giftMatch);
        }

        // Groups with higher source coins get first choice. Example: if the only eligible gift
        // costs 150, a 100-coin source takes it and a 5-coin source is disabled. Ties are ordered
        // by key.
        var sourceGroups = unmatched
            .GroupBy(item => SourceKey(item.Trigger))
            .OrderByDescending(group => group.First().Trigger.GiftCoins)
            .ThenBy(
                group => group.Key,
                StringComparer.Ordinal);
        foreach (var sourceGroup in sourceGroups)
        {
            // The group's first trigger stands for every member, so its coins set the minimum for
            // the whole group.
            var source = sourceGroup.First().Trigger;
            GiftCatalogItem? convertedGift = null;
            // A source with neither a name nor a positive id is never converted, and its triggers
            // are disabled.
            if (!string.IsNullOrWhiteSpace(source.GiftName) || source.GiftId is > 0)
            {
                // Chooses the cheapest unreserved gift whose coins are at least the source's (a
                // negative value counts as 0). Ties go by normalised name, then id, with id-less
                // gifts last. Example: a 100-coin source with gifts at 50, 150 and 300 gets the
                // 150 gift.
                convertedGift = gifts
                    .Where(gift =>
                        gift.Coins >= Math.Max(0, source.GiftCoins) &&
                        !reserved.Contains(GiftKey(gift)))
                    .OrderBy(gift => gift.Coins)
                    .ThenBy(
                        gift => NameKey(gift.Name),
                        StringComparer.Ordinal)
                    .ThenBy(gift => gift.Id ?? int.MaxValue)
                    .FirstOrDefault();
            }
            // Reserving once per group means two sources never convert to the same gift.
            if (convertedGift is not null)
                reserved.Add(GiftKey(convertedGift));

            foreach (var presetEvent in sourceGroup)
            {
                changes.Add(new ImportedGiftChange(
                    presetEvent.Id,
                    presetEvent.Trigger.GiftName,
                    presetEvent.Trigger.GiftCoins,
                    convertedGift?.Name,
                    convertedGift?.Coins));
                // Without a conversion the event is disabled and its trigger is left as it was.
                if (convertedGift is null)
                    presetEvent.Enabled = false;
                else
                    Update(presetEvent.Trigger, convertedGift);
            }
        }
        return changes;
    }

    private static void Update(TriggerConfiguration trigger, GiftCatalogItem gift)
    {
        trigger.GiftName = gift.Name;
        // Non-positive catalogue ids are stored as null.
        trigger.GiftId = gift.Id is > 0 ? gift.Id : null;
        trigger.GiftCoins = gift.Coins;
        trigger.GiftImageUrl = gift.ImageUrl;
    }

    private static string SourceKey(TriggerConfiguration trigger) =>
        trigger.GiftId is > 0 ? "id:" + trigger.GiftId : "name:" + NameKey(trigger.GiftName ?? string.Empty) + ":" + trigger.GiftCoins;

    private static string GiftKey(GiftCatalogItem gift) =>
        gift.Id is > 0 ? "id:" + gift.Id : "name:" + NameKey(gift.Name);

    private static string NameKey(string name) =>
        name.Trim().Normalize(System.Text.NormalizationForm.FormKC).ToUpperInvariant();
}
