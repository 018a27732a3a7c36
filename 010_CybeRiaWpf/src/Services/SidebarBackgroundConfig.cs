namespace CybeRia.Wpf.Services;

/// <summary>Sidebar background settings.</summary>
public sealed record SidebarBackgroundConfig(
    bool Enabled = false,
    double DimOpacity = 0.6,
    string MediaUrl = "",
    string MediaType = "",
    string Sha256 = "",
    long SizeBytes = 0,
    double DurationSeconds = 0);
