/*
 * Installs the bundled voice models from a source folder into the voice library, skipping any
 * whose installed checkpoint already hashes to the expected value. For each table entry it checks
 * the zip's SHA-256, extracts it into a new folder under destination/Models, takes its single .pth
 * and .index files, copies an optional portrait and replaces the matching profile. The library is
 * saved after each model, so earlier installs persist if a later one throws.
 */
using System.IO.Compression;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using AlneVan.Core;
namespace AlneVan.RVC;

public static class BundledVoiceDefaults
{
    /// <summary>
    /// Each entry holds a display name, profile id, hex SHA-256 of the zip, hex SHA-256 of the
    /// extracted .pth, and a category.
    /// </summary>
    private static readonly (string DisplayName, string Id, string ArchiveSha256, string ModelSha256, string Category)[] Models =
    [
        ("Toji", "0911497c05c34e8793c2941a94db3aa8", "38113a1be974a351d09592f507c9eb1d83ee91f9ef1abbf3964d01e5fbd6f9b9", "7f9da37feac47f5b6fd06962c01292253866528ecae5284a5693f1a07b887122", "Male"),
        ("Furina", "a606a979c38941a5b4081f7978152e7d", "38c1a377106736e0db31adb43aab34bddbb10b5d509968199db88533c5422311", "16c4fddbf64cd5d66f835727d086deaa7eea0701c66f850ae33fbd1fb4f0dd6b", "Female"),
        ("Michael", "5401534178f44c5abcbda022d2e178bc", "ded353a4cf5294b72c557e1ab177506f33f2ff8dc02a1b3166e86aa6fd18c366", "9ee45ceb7ef825ca01d19e8ce55841b106f637299abbb596d5a13b7dbbc48a4f", "Male")
    ];

    public static async Task InstallAsync(VoiceModelService library, string source, string destination)
    {
        string marker = Path.Combine(destination, ".bundled-voices-v1");
        // With no source folder it returns before loading the library or writing the marker.
        if (!Directory.Exists(source)) return;
        IReadOnlyList<VoiceProfile> profiles = await library.LoadAsync();
        List<VoiceProfile> updated = profiles.ToList();
        foreach ((string name, string id, string archiveHash, string modelHash, string category) in Models)
        {
            // Matching by model hash as well as id reuses a profile that holds the same checkpoint
            // under another id.
            VoiceProfile? existing = updated.FirstOrDefault(profile => profile.Id == id || string.Equals(profile.Sha256, modelHash, StringComparison.OrdinalIgnoreCase));
            // The model is skipped only if the profile is usable, its index file exists and the
            // .pth hash matches; otherwise it is reinstalled.
            if (existing is { CanUse: true, ModelPath: not null } && File.Exists(existing.IndexPath))
            {
                await using FileStream installedPth = File.OpenRead(existing.ModelPath);
                if (Convert.ToHexString(await SHA256.HashDataAsync(installedPth)).Equals(modelHash, StringComparison.OrdinalIgnoreCase)) continue;
            }
            string archive = Path.Combine(source, $"{name}.zip");
            await using (FileStream stream = File.OpenRead(archive))
            {
                string actualArchiveHash = Convert.ToHexString(await SHA256.HashDataAsync(stream));
                // A mismatch stops the whole install; models saved in earlier iterations remain.
                if (!actualArchiveHash.Equals(archiveHash, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException($"Bundled voice archive failed verification: {name}.");
            }
            string directory = Path.Combine(destination, "Models", Guid.NewGuid().ToString("N"));
            VoiceModelService.ExtractValidated(archive, directory);
            // Single throws if the archive holds no .pth or more than one.
            string model = Directory.GetFiles(directory, "*.pth", SearchOption.AllDirectories).Single();
            string index = Directory.GetFiles(directory, "*.index", SearchOption.AllDirectories).Single();
            string icon = Path.Combine(source, $"{name}.png");
            string? thumbnail = null;
            if (File.Exists(icon))
            {
                thumbnail = Path.Combine(directory, "portrait.png");
                File.Copy(icon, thumbnail);
            }
            // Removing both ids leaves one entry, under the existing profile's id when there was
            // one.
            updated.RemoveAll(profile => profile.Id == id || profile.Id == existing?.Id);
            // An existing profile keeps its name, category, settings and any thumbnail file that
            // still exists.
            updated.Add((existing ?? new VoiceProfile { DisplayName = name, Category = category }) with
            {
                Id = existing?.Id ?? id,
                Thumbnail = existing?.Thumbnail is { } existingThumbnail && File.Exists(existingThumbnail) ? existingThumbnail : thumbnail,
                ModelPath = model,
                IndexPath = index,
                AvailabilityStatus = "Ready",
                LicenseMetadata = "User-provided checkpoint for local evaluation.",
                ModelVersion = "v2",
                ModelSampleRate = 48_000,
                HasF0 = true,
                Sha256 = modelHash,
                RecommendedSettings = existing?.RecommendedSettings ?? new VoiceSettings { IndexRate = 0.50f }
            });
            await library.SaveAsync(updated);
        }
        // Creates the folder for the marker even when every model was skipped.
        Directory.CreateDirectory(destination);
        if (!File.Exists(marker)) await File.WriteAllTextAsync(marker, "1");
    }
}
