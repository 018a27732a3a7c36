using System.Text.Json.Serialization;

namespace CybeRia.Core;

/// <summary>A replacement gift chosen by the user/importer.</summary>
public sealed record ImportedGiftChange(
    string EventId,
    string OriginalName,
    int OriginalCoins,
    string? ReplacementName,
    int? ReplacementCoins);
