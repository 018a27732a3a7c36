/*
 * Loads, once per process, the bundled alert videos listed in Assets/AlertMedia/catalog.json under
 * the application base directory. It keeps only entries whose video exists and matches the listed
 * byte size and SHA-256 hash. Items exposes the cached list, and Find looks an entry up by its
 * full media path.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace CybeRia.Wpf.Services;

public static class BundledAlertCatalog
{
    /// <summary>
    /// The catalog is read and hashed on first use of Items or Find, and that result is reused
    /// afterwards, even when it is empty.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<BundledAlertMedia>> Catalog = new(Load);
    public static IReadOnlyList<BundledAlertMedia> Items => Catalog.Value;

    /// <summary>
    /// Compares against the full combined path, ignoring case, and returns null when nothing
    /// matches.
    /// </summary>
    public static BundledAlertMedia? Find(string path) =>
        Items.FirstOrDefault(item => item.Path.Equals(path, StringComparison.OrdinalIgnoreCase));

    private static IReadOnlyList<BundledAlertMedia> Load()
    {
        var folder = Path.Combine(System.AppContext.BaseDirectory, "Assets", "AlertMedia");
        var catalogPath = Path.Combine(folder, "catalog.json");
        if (!File.Exists(catalogPath))
        {
            return [];
        }

        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(catalogPath));
            var items = new List<BundledAlertMedia>();
            foreach (var entry in document.RootElement.EnumerateArray())
            {
                var sha256 = entry.GetProperty("sha256").GetString() ?? "";
                // The hash must be 64 hex characters, and the file field must equal it plus .mp4
                // with the same casing, so the media path is built from the hash, not from the
                // file field.
                if (sha256.Length != 64 || !sha256.All(Uri.IsHexDigit) ||
                    entry.GetProperty("file").GetString() != $"{sha256}.mp4")
                {
                    continue;
                }

                var media = Path.Combine(folder, $"{sha256}.mp4");
                var seconds = entry.GetProperty("seconds").GetDouble();
                // The cheap existence and size checks run before hashing, and durations outside
                // the open range of 0 to 60 seconds drop the entry.
                if (!File.Exists(media) ||
                    new FileInfo(media).Length != entry.GetProperty("bytes").GetInt64() ||
                    seconds is <= 0 or >= 60)
                {
                    continue;
                }
                using var stream = File.OpenRead(media);
                if (!Convert.ToHexString(SHA256.HashData(stream)).Equals(sha256, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                items.Add(new BundledAlertMedia(
                    media,
                    Path.Combine(folder, $"{sha256}.jpg"),
                    entry.GetProperty("name").GetString() ?? "Video",
                    entry.GetProperty("aliases").EnumerateArray().Select(a => a.GetString() ?? "").ToArray(),
                    seconds));
            }

            return items;
        }
        catch (Exception exception) when (exception is IOException or JsonException or InvalidOperationException or KeyNotFoundException)
        {
            return [];
        }
    }
}
