/*
 * Manages the voice library persisted as voices.json in the app data folder, plus the model files
 * for each profile in the configured model folder. LoadAsync merges any shipped defaults missing
 * from the stored list and flags profiles whose checkpoint is gone. SaveAsync replaces the file
 * atomically. ImportAsync and AttachIndexAsync copy user files into the model folder, run the
 * Python worker to prepare indexes and inspect checkpoints, and return updated profiles without
 * saving them. Archive imports go through ValidateArchive, which checks every entry before
 * anything is extracted. RemoveAsync saves the list without the profile, then deletes only files
 * under the current model folder.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AlneVan.Core;

namespace AlneVan.RVC;

public sealed class VoiceModelService : IVoiceModelService
{
    /// <summary>
    /// 1536 MiB, which is 1.5 GiB or 1,610,612,736 bytes; used as the per-file cap for imports,
    /// archive entries and migration.
    /// </summary>
    public const long MaxFileBytes = 1536L * 1024 * 1024;
    private readonly Func<AppSettings> configuration;
    private readonly string _library;
    /// <summary>
    /// Serializes SaveAsync only; LoadAsync reads the file without taking it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1);
    public VoiceModelService(Func<AppSettings> configuration) { this.configuration = configuration; _library = Path.Combine(AppPaths.Data, "voices.json"); }

    public async Task<IReadOnlyList<VoiceProfile>> LoadAsync()
    {
        if (!File.Exists(_library)) return VoiceCatalog.AiDefaults;
        List<VoiceProfile> profiles;
        try
        {
            profiles = JsonSerializer.Deserialize<List<VoiceProfile>>(await File.ReadAllTextAsync(_library)) ?? [];
        }
        catch (JsonException)
        {
            // A corrupt library is copied aside to voices.json.invalid, overwriting any earlier
            // copy. The defaults are then used, and the next save replaces the corrupt file.
            File.Copy(_library, _library + ".invalid", true);
            return VoiceCatalog.AiDefaults;
        }
        // Preserve user/import changes while adding newly shipped showcase voices to existing libraries.
        var known = profiles.Select(x => x.Id).ToHashSet();
        profiles.AddRange(VoiceCatalog.AiDefaults.Where(p => !known.Contains(p.Id)));
        // Profiles with no ModelPath are left unchanged; the status is recomputed on each load,
        // but a saved copy keeps whatever status it was saved with.
        return profiles.Select(p => p.ModelPath is not null && !File.Exists(p.ModelPath) ? p with { AvailabilityStatus = "Model Not Installed" } : p).ToArray();
    }

    public async Task SaveAsync(IEnumerable<VoiceProfile> profiles)
    {
        await _gate.WaitAsync();
        try
        {
            Directory.CreateDirectory(AppPaths.Data);
            // Writing to a .tmp file and then moving it over the library means a failed write
            // leaves the previous voices.json intact.
            await File.WriteAllTextAsync(_library + ".tmp", JsonSerializer.Serialize(profiles, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(_library + ".tmp", _library, overwrite: true);
        }
        finally { _gate.Release(); }
    }

    public async Task<VoiceProfile> ImportAsync(string path, string name, string license, CancellationToken cancellationToken, string? indexPath = null)
    {
        if (string.IsNullOrWhiteSpace(license)) throw new ArgumentException("Enter the model's source/license or your ownership statement.");
        ValidateSize(path);
        if (indexPath is not null)
        {
            if (!Path.GetExtension(indexPath).Equals(".index", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Select a .index file for an imported model.");
            ValidateSize(indexPath);
        }
        // Each import gets a fresh folder named with a 32-hex-digit GUID, so separate imports
        // never collide; the catch block deletes it on any failure.
        var settings = configuration(); var directory = Path.Combine(Path.GetFullPath(settings.ModelFolder), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        try
        {
            var extension = Path.GetExtension(path).ToLowerInvariant();
            if (extension == ".zip") await Task.Run(() => ExtractValidated(path, directory, cancellationToken), cancellationToken);
            else if (extension == ".pth")
            {
                await CopyAsync(path, Path.Combine(directory, "voice.pth"), cancellationToken);
                // A companion index found beside the checkpoint is copied only when no explicit
                // index was given.
                var companion = ModelCompanionFiles.FindIndex(path);
                if (indexPath is null && companion is not null) { ValidateSize(companion); await CopyAsync(companion, Path.Combine(directory, "voice.index"), cancellationToken); }
            }
            else throw new InvalidDataException("Choose an RVC .pth or .zip. WAV/MP3 files are audio, not voice models.");
            cancellationToken.ThrowIfCancellationRequested();
            // Zero checkpoints hit the ?? throw; more than one makes SingleOrDefault throw
            // InvalidOperationException. Either way the import folder is removed.
            var model = Directory.GetFiles(directory, "*.pth", SearchOption.AllDirectories).SingleOrDefault() ?? throw new InvalidDataException("Archive must contain exactly one .pth checkpoint.");
            var index = Directory.GetFiles(directory, "*.index", SearchOption.AllDirectories).SingleOrDefault();
            // An explicit index overwrites an index that came from the archive, or becomes
            // voice.index when there is none.
            if (indexPath is not null) { index ??= Path.Combine(directory, "voice.index"); await CopyAsync(indexPath, index, cancellationToken); }
            if (index is not null) await PrepareIndexAsync(settings, index, cancellationToken);
            await using var worker = new WorkerClient();
            // The worker reply must contain version, sampleRate, hasF0 and sha256; a missing
            // property makes GetProperty throw, which also rolls back the folder.
            var inspection = await worker.StartAsync(settings.PythonPath, settings.RvcRoot, new { request = "inspect", model, index }, cancellationToken);
            return new VoiceProfile
            {
                DisplayName = string.IsNullOrWhiteSpace(name) ? Path.GetFileNameWithoutExtension(path) : name.Trim(),
                ModelPath = model, IndexPath = index, AvailabilityStatus = "Ready", Category = "Custom",
                LicenseMetadata = license.Trim(), ModelVersion = inspection.GetProperty("version").GetString(),
                ModelSampleRate = inspection.GetProperty("sampleRate").GetInt32(), HasF0 = inspection.GetProperty("hasF0").GetBoolean(), Sha256 = inspection.GetProperty("sha256").GetString(),
                RecommendedSettings = new VoiceSettings { IndexRate = index is null ? 0 : .5f },
                Description = "Imported and structurally validated RVC checkpoint. Live quality depends on the model and hardware."
            };
        }
        catch { if (Directory.Exists(directory)) Directory.Delete(directory, true); throw; }
    }
    /// <summary>
    /// Copies directly with no staging file; the destination is created or truncated.
    /// </summary>
    private static async Task CopyAsync(string source, string destination, CancellationToken token)
    { await using var from = File.OpenRead(source); await using var to = File.Create(destination); await from.CopyToAsync(to, token); }
    public static async Task PrepareIndexAsync(AppSettings settings, string index, CancellationToken token)
    {
        await using var worker = new WorkerClient(); await worker.StartAsync(settings.PythonPath, settings.RvcRoot, new { request = "prepare_index", path = index }, token);
    }
    /// <summary>
    /// The cache is current only when the .h2.npy file is no older than the index and the .h2.json
    /// file is no older than the .npy. For example, voice.index is checked against voice.h2.npy and
    /// voice.h2.json.
    /// </summary>
    internal static bool HasCurrentIndexCache(string index)
    {
        var source = new FileInfo(index); if (!source.Exists) return false;
        var cache = new FileInfo(Path.ChangeExtension(index, ".h2.npy")); var metadata = new FileInfo(Path.ChangeExtension(index, ".h2.json"));
        return cache.Exists && metadata.Exists && cache.LastWriteTimeUtc >= source.LastWriteTimeUtc && metadata.LastWriteTimeUtc >= cache.LastWriteTimeUtc;
    }

    public static void ValidateSize(string path)
    {
        var file = new FileInfo(path);
        // Accepts sizes from 4 bytes up to and including MaxFileBytes.
        if (!file.Exists || file.Length < 4 || file.Length > MaxFileBytes) throw new InvalidDataException("Model files must be smaller than 1.5 GiB and must exist.");
    }

    /// <summary>
    /// Every entry is validated before the first write. Only .pth and .index entries are extracted,
    /// and FileMode.CreateNew makes a pre-existing output file throw instead of being overwritten.
    /// </summary>
    public static void ExtractValidated(string archivePath, string destination, CancellationToken cancellationToken = default)
    {
        using var archive = ZipFile.OpenRead(archivePath);
        foreach (var (entry, output) in ValidateArchive(archive, destination))
        {
            cancellationToken.ThrowIfCancellationRequested(); Directory.CreateDirectory(Path.GetDirectoryName(output)!);
            using var input = entry.Open(); using var stream = new FileStream(output, FileMode.CreateNew);
            input.CopyToAsync(stream, cancellationToken).GetAwaiter().GetResult();
        }
    }

    public static void ValidateImportSource(string path)
    {
        ValidateSize(path); var extension = Path.GetExtension(path);
        if (extension.Equals(".pth", StringComparison.OrdinalIgnoreCase)) return;
        if (!extension.Equals(".zip", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Choose an RVC .pth or .zip. WAV/MP3 files are audio, not voice models.");
        // Runs the archive checks as a dry run; the temp folder is only used to resolve entry
        // paths, and nothing is written there.
        using var archive = ZipFile.OpenRead(path); ValidateArchive(archive, Path.Combine(Path.GetTempPath(), "h2-model-check"));
    }

    private static List<(ZipArchiveEntry Entry, string Output)> ValidateArchive(ZipArchive archive, string destination)
    {
        var root = Path.GetFullPath(destination) + Path.DirectorySeparatorChar; var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var valid = new List<(ZipArchiveEntry, string)>(); long total = 0; int pth = 0, index = 0;
        if (archive.Entries.Count > 100) throw new InvalidDataException("Archive contains too many files.");
        foreach (var item in archive.Entries)
        {
            // Backslashes and forward slashes are both mapped to the local separator, so
            // mixed-separator names resolve the same way as the root.
            var name = item.FullName.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);
            if (name.Contains(':') || Path.IsPathRooted(name)) throw new InvalidDataException("Unsafe ZIP path.");
            var output = Path.GetFullPath(Path.Combine(root, name));
            // The root ends with a separator, so a sibling folder that merely shares the prefix
            // fails the check. Duplicate outputs are matched without regard to case.
            if (!output.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !seen.Add(output)) throw new InvalidDataException("ZIP path traversal or duplicate path.");
            // The upper 16 bits of the external attributes hold a Unix file mode, and type 0xA000
            // in it marks a symbolic link.
            if (((item.ExternalAttributes >> 16) & 0xF000) == 0xA000) throw new InvalidDataException("ZIP symbolic links are not allowed.");
            // Uses each entry's declared uncompressed length. checked makes an overflowing sum
            // throw OverflowException; otherwise the total is capped at 3 GiB and each entry at
            // MaxFileBytes.
            total = checked(total + item.Length); if (item.Length > MaxFileBytes || total > 3L * 1024 * 1024 * 1024) throw new InvalidDataException("ZIP expanded size exceeds limit.");
            var ext = Path.GetExtension(output).ToLowerInvariant();
            if (ext == ".pth") pth++; if (ext == ".index") index++;
            if (pth > 1 || index > 1) throw new InvalidDataException("Include one .pth model and at most one .index.");
            // Other entries pass the path and size checks but are never extracted.
            if (ext is ".pth" or ".index") valid.Add((item, output));
        }
        if (pth != 1) throw new InvalidDataException("Archive must contain exactly one .pth model.");
        return valid;
    }

    public async Task RemoveAsync(VoiceProfile profile)
    {
        // The library is saved first, so a failed file deletion leaves no profile pointing at a
        // half-removed model.
        await SaveAsync((await LoadAsync()).Where(p => p.Id != profile.Id));
        if (profile.ModelPath is null) return; var root = Path.GetFullPath(configuration().ModelFolder) + Path.DirectorySeparatorChar; var path = Path.GetFullPath(profile.ModelPath);
        // A model outside the current model folder, such as a shipped default or one left in an
        // older folder, keeps its files; only the list entry is removed.
        if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return;
        if (File.Exists(path)) File.Delete(path);
        if (profile.IndexPath is not null && Path.GetFullPath(profile.IndexPath).StartsWith(root, StringComparison.OrdinalIgnoreCase) && File.Exists(profile.IndexPath)) File.Delete(profile.IndexPath);
        // Also removes the .h2.npy and .h2.json cache files created for the index; the model
        // folder itself is left behind.
        if (profile.IndexPath is not null && Path.GetFullPath(profile.IndexPath).StartsWith(root, StringComparison.OrdinalIgnoreCase))
            foreach (var suffix in new[] { ".h2.npy", ".h2.json" }) { var sidecar = Path.ChangeExtension(profile.IndexPath, suffix); if (File.Exists(sidecar)) File.Delete(sidecar); }
    }

    public async Task<VoiceProfile> AttachIndexAsync(VoiceProfile profile, string path, CancellationToken cancellationToken)
    {
        ValidateSize(path);
        if (profile.ModelPath is null || Path.GetExtension(path).ToLowerInvariant() != ".index") throw new InvalidDataException("Select a .index file for an imported model.");
        var settings = configuration();
        // A unique retrieval-GUID name keeps the profile's current index untouched until the
        // caller saves the returned profile.
        var index = Path.Combine(Path.GetDirectoryName(profile.ModelPath)!, "retrieval-" + Guid.NewGuid().ToString("N") + ".index");
        try
        {
            await CopyAsync(path, index, cancellationToken);
            await PrepareIndexAsync(settings, index, cancellationToken);
            await using var worker = new WorkerClient();
            await worker.StartAsync(settings.PythonPath, settings.RvcRoot, new { request = "inspect", model = profile.ModelPath, index }, cancellationToken);
            return profile with { IndexPath = index };
        }
        catch
        {
            // Deletes the copied index and any cache files made for it, so a failed attach leaves
            // the model folder as it was.
            foreach (var partial in new[] { index, Path.ChangeExtension(index, ".h2.npy"), Path.ChangeExtension(index, ".h2.json") }) { if (File.Exists(partial)) File.Delete(partial); }
            throw;
        }
    }
}
