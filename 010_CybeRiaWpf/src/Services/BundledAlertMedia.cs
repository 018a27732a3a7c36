namespace CybeRia.Wpf.Services;

/// <summary>
/// One bundled alert video that passed the catalog check: the video, its cover picture, the name
/// shown in the library, the extra search words and the length in seconds.
/// </summary>
public sealed record BundledAlertMedia(string Path, string Thumbnail, string Name, IReadOnlyList<string> Aliases, double Seconds);
