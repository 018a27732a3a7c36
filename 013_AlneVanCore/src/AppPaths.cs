namespace AlneVan.Core;

/// <summary>The studio's data folder (voice library, settings, models); a host may point it elsewhere.</summary>
public static class AppPaths
{
    public static string Data { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlneVan");
}
