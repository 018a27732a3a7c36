/*
 * Keeps a library of Minecraft world copies under the state directory and moves them in and out of
 * a server folder. LoadAsync lists only subfolders that hold both world.json and a world folder.
 * Import copies an existing world that contains level.dat, while create stores a random seed,
 * metadata and an empty snapshot folder. Activation stops the running server, then saves or
 * discards the outgoing world's server copy. It copies the chosen snapshot into the server folder
 * through a staging folder and updates the settings object, the item's metadata and
 * server.properties. Deletions go through guards that confine them to the library root or to
 * single-name children of the server folder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using CybeRia.Core;

namespace CybeRia.Infrastructure;

public sealed class WorldLibraryService : IWorldLibraryService
{
    /// <summary>
    /// PropertyNameCaseInsensitive lets world.json property names differ in case from the model,
    /// and WriteIndented keeps saved metadata readable.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };
    /// <summary>
    /// Checked against a lower-cased extension, so .PNG is accepted as .png.
    /// </summary>
    private static readonly HashSet<string> ImageExtensions = [".png", ".jpg", ".jpeg", ".webp", ".gif"];

    public string RootDirectory { get; }
    /// <summary>
    /// Only the path is computed here; the folder itself appears on the first
    /// Directory.CreateDirectory call in load, import or create.
    /// </summary>
    public WorldLibraryService(string stateDirectory) => RootDirectory = Path.Combine(stateDirectory, "world-library");

    public async Task<IReadOnlyList<WorldLibraryItem>> LoadAsync(CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(RootDirectory);
        var items = new List<WorldLibraryItem>();
        // Each subfolder is a candidate item; one without world.json or a world folder, such as an
        // import that stopped before metadata was saved, is skipped silently.
        foreach (var directory in Directory.EnumerateDirectories(RootDirectory))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var metadataPath = Path.Combine(directory, "world.json");
            var worldDirectory = Path.Combine(directory, "world");
            if (!File.Exists(metadataPath) || !Directory.Exists(worldDirectory)) continue;
            // A malformed world.json drops only that entry, but I/O errors still reach the caller.
            try
            {
                await using var input = File.OpenRead(metadataPath);
                if (await JsonSerializer.DeserializeAsync<WorldLibraryItem>(input, Options, cancellationToken) is { } item)
                {
                    // LibraryDirectory comes from where the file was found, not from the JSON
                    // contents.
                    item.LibraryDirectory = directory;
                    items.Add(item);
                }
            }
            catch (JsonException) { }
        }
        // Newest first by CreatedAtUtc.
        return [.. items.OrderByDescending(item => item.CreatedAtUtc)];
    }

    public async Task<WorldLibraryItem> ImportAsync(string name, string sourceDirectory, string illustrationPath, CancellationToken cancellationToken = default)
    {
        // Validation runs before anything is created, so a bad name, a missing folder or a folder
        // without level.dat leaves nothing in the library.
        ValidateName(name);
        if (string.IsNullOrWhiteSpace(sourceDirectory) || !Directory.Exists(sourceDirectory))
            throw new DirectoryNotFoundException("Select a valid Minecraft world folder.");
        var source = Path.GetFullPath(sourceDirectory.Trim());
        if (!File.Exists(Path.Combine(source, "level.dat")))
            throw new InvalidDataException("The selected folder is not a Minecraft world because level.dat is missing.");

        var item = new WorldLibraryItem { Name = name.Trim(), IsGeneratedTemplate = false };
        item.LibraryDirectory = Path.Combine(RootDirectory, item.Id);
        // The item's folder is named by its Id. From here on, any failure, including cancellation,
        // deletes that folder so no half-built item remains.
        Directory.CreateDirectory(item.LibraryDirectory);
        try
        {
            await Task.Run(() => CopyDirectory(source, item.SnapshotDirectory, cancellationToken), cancellationToken);
            ImportIllustration(item, illustrationPath);
            item.SizeBytes = CalculateSize(item.SnapshotDirectory);
            await SaveMetadataAsync(item, cancellationToken);
            return item;
        }
        catch
        {
            SafeDeleteManagedDirectory(item.LibraryDirectory);
            throw;
        }
    }

    public async Task<WorldLibraryItem> CreateAsync(string name, string illustrationPath, CancellationToken cancellationToken = default)
    {
        ValidateName(name);
        // Eight random bytes form a signed 64-bit seed; zero is replaced by 1, so a generated
        // template never stores a zero seed.
        Span<byte> entropy = stackalloc byte[8];
        RandomNumberGenerator.Fill(entropy);
        var seed = BitConverter.ToInt64(entropy);
        if (seed == 0) seed = 1;
        var item = new WorldLibraryItem { Name = name.Trim(), Seed = seed, IsGeneratedTemplate = true };
        // Lower-cases the name and turns each run of characters other than letters, digits,
        // underscore and hyphen into one hyphen, trimming edge hyphens, so "My World!" becomes
        // "my-world"; a name of only symbols falls back to "h2", and the slug is cut to 32
        // characters.
        var slug = Regex.Replace(name.Trim().ToLowerInvariant(), @"[^\p{L}\p{N}_-]+", "-").Trim('-');
        if (string.IsNullOrEmpty(slug)) slug = "h2";
        slug = slug[..Math.Min(slug.Length, 32)];
        var existing = await LoadAsync(cancellationToken);
        // Picks the lowest free number among library items only: if world-my-world-1 is taken, the
        // folder becomes world-my-world-2. Existing server folders are checked later, in
        // ActivateAsync.
        int number = 1;
        while (existing.Any(world => world.ServerFolderName.Equals($"world-{slug}-{number}", StringComparison.OrdinalIgnoreCase))) number++;
        item.ManagedFolderName = $"world-{slug}-{number}";
        item.LibraryDirectory = Path.Combine(RootDirectory, item.Id);
        // Only an empty snapshot folder is created; no world data is written for a generated
        // template.
        Directory.CreateDirectory(item.SnapshotDirectory);
        try
        {
            ImportIllustration(item, illustrationPath);
            await SaveMetadataAsync(item, cancellationToken);
            return item;
        }
        catch
        {
            SafeDeleteManagedDirectory(item.LibraryDirectory);
            throw;
        }
    }

    /// <summary>
    /// Runs synchronously and returns an already completed task.
    /// </summary>
    public Task DeleteAsync(WorldLibraryItem item, string selectedWorldId, CancellationToken cancellationToken = default, string? serverDirectory = null)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The selected world cannot be deleted; the caller has to activate another world first.
        if (item.Id.Equals(selectedWorldId, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Select another world before deleting the active world.");
        EnsureManagedPath(item.LibraryDirectory);
        // The server folder recorded at activation takes precedence over the argument; with
        // neither, only the library copy is removed.
        var serverRoot = string.IsNullOrWhiteSpace(item.ManagedServerDirectory) ? serverDirectory : item.ManagedServerDirectory;
        if (!string.IsNullOrWhiteSpace(serverRoot))
        {
            // SafeServerChild throws here, before anything is deleted, if ServerFolderName is not
            // a single folder name.
            var serverDirectories = new[] { "", "_nether", "_the_end" }
                .Select(suffix => SafeServerChild(serverRoot, item.ServerFolderName + suffix))
                .ToArray();
            foreach (var directory in serverDirectories)
            {
                // A linked folder (reparse point) among the three aborts the whole delete.
                if (Directory.Exists(directory) && (File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidOperationException("Refusing to delete a linked world folder.");
            }
            // Remove the Overworld, Nether, and End directories only after
            // every one of them has been checked.
            foreach (var directory in serverDirectories)
                if (Directory.Exists(directory)) Directory.Delete(directory, true);
        }
        // The library copy is removed last, after the server copies.
        SafeDeleteManagedDirectory(item.LibraryDirectory);
        return Task.CompletedTask;
    }

    public async Task ActivateAsync(WorldLibraryItem item, ApplicationSettings settings, IMinecraftServerService minecraft, CancellationToken cancellationToken = default)
    {
        // Both the server folder and the snapshot must exist before the server is stopped or any
        // folder moves.
        if (string.IsNullOrWhiteSpace(settings.ServerDirectory) || !Directory.Exists(settings.ServerDirectory))
            throw new InvalidOperationException("Select a Minecraft server folder before choosing a world.");
        if (!Directory.Exists(item.SnapshotDirectory)) throw new DirectoryNotFoundException("The world library copy is missing.");

        var serverRoot = Path.GetFullPath(settings.ServerDirectory);
        // A created template's first activation re-checks its folder name against other library
        // items and against existing server folders carrying any of the three suffixes.
        if (!string.IsNullOrEmpty(item.ManagedFolderName) && string.IsNullOrEmpty(item.ManagedServerDirectory))
        {
            // Splits at the last hyphen: world-my-world-2 gives the prefix world-my-world- and the
            // number 2, which then rises until free. int.Parse throws if the text after the hyphen
            // is not a number.
            var prefix = item.ManagedFolderName[..(item.ManagedFolderName.LastIndexOf('-') + 1)];
            var number = int.Parse(item.ManagedFolderName[(item.ManagedFolderName.LastIndexOf('-') + 1)..]);
            var occupied = (await LoadAsync(cancellationToken)).Where(world => world.Id != item.Id).Select(world => world.ServerFolderName).ToHashSet(StringComparer.OrdinalIgnoreCase);
            while (occupied.Contains(prefix + number) || new[] { "", "_nether", "_the_end" }.Any(suffix => Directory.Exists(SafeServerChild(serverRoot, prefix + number + suffix)))) number++;
            item.ManagedFolderName = prefix + number;
        }
        var targetDirectory = SafeServerChild(serverRoot, item.ServerFolderName);
        // Re-activating the selected world while its folder exists does nothing: the server is not
        // stopped and nothing is saved.
        if (settings.SelectedWorldId.Equals(item.Id, StringComparison.OrdinalIgnoreCase) && Directory.Exists(targetDirectory)) return;

        // Status is read before and after the stop request, so a server that fails to stop makes
        // the switch fail before any world folder is touched.
        await minecraft.RefreshStatusAsync(cancellationToken);
        if (minecraft.IsRunning) await minecraft.StopAsync(cancellationToken);
        await minecraft.RefreshStatusAsync(cancellationToken);
        if (minecraft.IsRunning) throw new InvalidOperationException("The Minecraft server must be fully stopped before switching worlds.");

        // The outgoing world is found through the library; if the configured server world belongs
        // to no library item, its folder is left alone.
        var previous = (await LoadAsync(cancellationToken)).FirstOrDefault(world => world.Id.Equals(settings.SelectedWorldId, StringComparison.OrdinalIgnoreCase));
        if (previous is not null && !string.IsNullOrWhiteSpace(settings.ServerWorldName))
        {
            var activeServerWorld = SafeServerChild(serverRoot, settings.ServerWorldName);
            if (Directory.Exists(activeServerWorld))
            {
                // With progress saving on, the live folder replaces the previous item's snapshot;
                // otherwise it is deleted, subject to the checks in DeleteManagedServerWorld.
                if (settings.SaveWorldProgressOnSwitch) await ReplaceSnapshotAsync(previous, activeServerWorld, cancellationToken);
                else DeleteManagedServerWorld(previous, settings.ServerWorldName, activeServerWorld);
            }
        }

        // An existing target folder is reused as is, and the snapshot is not copied over it.
        if (!Directory.Exists(targetDirectory))
        {
            // The copy goes into a randomly named staging folder inside the server folder and is
            // then renamed, so the target name appears only once the copy is complete. A failed or
            // cancelled copy removes the staging folder.
            var staging = SafeServerChild(serverRoot, ".cyberia-world-import-" + Guid.NewGuid().ToString("N"));
            try
            {
                await Task.Run(() => CopyDirectory(item.SnapshotDirectory, staging, cancellationToken), cancellationToken);
                Directory.Move(staging, targetDirectory);
            }
            catch
            {
                if (Directory.Exists(staging)) Directory.Delete(staging, true);
                throw;
            }
        }

        // Only the passed settings object is changed; an item without a seed stores an empty seed
        // string.
        settings.SelectedWorldId = item.Id;
        settings.ServerWorldName = item.ServerFolderName;
        settings.ServerWorldSeed = item.Seed?.ToString() ?? string.Empty;
        // Recording the server folder stops later activations from renumbering this item and lets
        // DeleteAsync find its server copies.
        item.ManagedServerDirectory = serverRoot;
        await SaveMetadataAsync(item, cancellationToken);
        // server.properties is written last, so level-name and level-seed point at the new world.
        await UpdateServerPropertiesAsync(serverRoot, settings.ServerWorldName, settings.ServerWorldSeed, cancellationToken);
    }

    private async Task ReplaceSnapshotAsync(WorldLibraryItem item, string activeServerWorld, CancellationToken cancellationToken)
    {
        // Both temporary folders sit beside the snapshot in the item's folder, which
        // EnsureManagedPath confirms is under the library root.
        var next = Path.Combine(item.LibraryDirectory, "world.next-" + Guid.NewGuid().ToString("N"));
        var previous = Path.Combine(item.LibraryDirectory, "world.previous-" + Guid.NewGuid().ToString("N"));
        EnsureManagedPath(next);
        EnsureManagedPath(previous);
        // The copy finishes before the existing snapshot is touched.
        await Task.Run(() => CopyDirectory(activeServerWorld, next, cancellationToken), cancellationToken);
        try
        {
            // The swap uses two renames: the old snapshot moves aside and the new copy takes its
            // place. The old copy is deleted only after the metadata is saved.
            if (Directory.Exists(item.SnapshotDirectory)) Directory.Move(item.SnapshotDirectory, previous);
            Directory.Move(next, item.SnapshotDirectory);
            item.SizeBytes = CalculateSize(item.SnapshotDirectory);
            await SaveMetadataAsync(item, cancellationToken);
            if (Directory.Exists(previous)) Directory.Delete(previous, true);
        }
        catch
        {
            // On failure, the old snapshot is renamed back if the new copy never reached its
            // place, and the temporary copy is deleted.
            if (!Directory.Exists(item.SnapshotDirectory) && Directory.Exists(previous)) Directory.Move(previous, item.SnapshotDirectory);
            if (Directory.Exists(next)) Directory.Delete(next, true);
            throw;
        }
    }

    private async Task SaveMetadataAsync(WorldLibraryItem item, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(item.LibraryDirectory);
        // File.Create truncates any existing world.json before the item is serialized.
        await using var output = File.Create(Path.Combine(item.LibraryDirectory, "world.json"));
        await JsonSerializer.SerializeAsync(output, item, Options, cancellationToken);
    }

    private static async Task UpdateServerPropertiesAsync(string serverRoot, string worldName, string seed, CancellationToken cancellationToken)
    {
        var path = Path.Combine(serverRoot, "server.properties");
        // A missing server.properties starts from an empty list, so the file is created with just
        // the three keys.
        var lines = File.Exists(path) ? (await File.ReadAllLinesAsync(path, cancellationToken)).ToList() : [];
        SetProperty(lines, "level-name", worldName);
        SetProperty(lines, "level-seed", seed);
        // allow-flight is set to true on every activation, whatever the file held.
        SetProperty(lines, "allow-flight", "true");
        // Written as UTF-8 without a byte-order mark.
        await File.WriteAllLinesAsync(path, lines, new System.Text.UTF8Encoding(false), cancellationToken);
    }

    internal static void SetProperty(List<string> lines, string key, string value)
    {
        var prefix = key + "=";
        // Only the first line that starts with key= after leading spaces is replaced,
        // case-insensitively, and it loses its indentation; "level-name=world" becomes
        // "level-name=world-my-world-2". A commented "#level-name=" line or "level-name =" does
        // not match, so the key is appended.
        var index = lines.FindIndex(line => line.TrimStart().StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
        if (index >= 0) lines[index] = prefix + value;
        else lines.Add(prefix + value);
    }

    private void ImportIllustration(WorldLibraryItem item, string illustrationPath)
    {
        // No path means no illustration; a path that is missing, or one whose extension is outside
        // the image list, throws.
        if (string.IsNullOrWhiteSpace(illustrationPath)) return;
        if (!File.Exists(illustrationPath)) throw new FileNotFoundException("The world illustration was not found.", illustrationPath);
        var extension = Path.GetExtension(illustrationPath).ToLowerInvariant();
        if (!ImageExtensions.Contains(extension)) throw new InvalidDataException("Choose a PNG, JPG, WEBP, or GIF illustration.");
        item.IllustrationFileName = "illustration" + extension;
        // Stored as "illustration" plus the lower-cased extension, overwriting any earlier copy.
        File.Copy(illustrationPath, item.IllustrationPath, true);
    }

    private static void CopyDirectory(string sourceDirectory, string destinationDirectory, CancellationToken cancellationToken)
    {
        // Folders are created in a first pass so empty ones are kept. Entries marked as reparse
        // points are skipped in both passes, and existing destination files are overwritten.
        Directory.CreateDirectory(destinationDirectory);
        foreach (var directory in Directory.EnumerateDirectories(sourceDirectory, "*", SearchOption.AllDirectories))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) == 0)
                Directory.CreateDirectory(Path.Combine(destinationDirectory, Path.GetRelativePath(sourceDirectory, directory)));
        }
        foreach (var file in Directory.EnumerateFiles(sourceDirectory, "*", SearchOption.AllDirectories))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) == 0)
            {
                var target = Path.Combine(destinationDirectory, Path.GetRelativePath(sourceDirectory, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(file, target, true);
            }
        }
    }

    private static long CalculateSize(string directory)
    {
        // Any error while summing file lengths yields 0 instead of failing the caller.
        try { return Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories).Sum(file => new FileInfo(file).Length); }
        catch { return 0; }
    }

    private void SafeDeleteManagedDirectory(string directory)
    {
        EnsureManagedPath(directory);
        if (Directory.Exists(directory)) Directory.Delete(directory, true);
    }

    private void EnsureManagedPath(string directory)
    {
        // The root gets a trailing separator before the prefix test, so a sibling such as
        // world-library-old is rejected, and so is the root folder itself.
        var root = Path.GetFullPath(RootDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!Path.GetFullPath(directory).StartsWith(root, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The world-library path is outside H2STREAM's managed storage.");
    }

    private static string SafeServerChild(string serverRoot, string childName)
    {
        // childName must already be one folder name: "a/b" differs from its file name and throws,
        // as do "." and "..".
        var leaf = Path.GetFileName(childName);
        if (string.IsNullOrWhiteSpace(leaf) || leaf is "." or ".." || leaf != childName)
            throw new InvalidOperationException("The Minecraft world folder name is invalid.");
        var root = Path.GetFullPath(serverRoot).TrimEnd(Path.DirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        var path = Path.GetFullPath(Path.Combine(serverRoot, leaf));
        // The resolved path must start with the server root plus a separator, compared
        // case-insensitively.
        if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The Minecraft world path is outside the server folder.");
        return path;
    }

    /// <summary>
    /// Deletion needs the configured name, the folder's own name and the item's folder name to
    /// agree, and that name must start with cyberia-world- or world-, so a plain "world" folder is
    /// refused.
    /// </summary>
    private static void DeleteManagedServerWorld(WorldLibraryItem item, string configuredWorldName, string directory)
    {
        // Only delete a folder that is the managed server copy of the exact
        // configured library world.
        if (!configuredWorldName.Equals(item.ServerFolderName, StringComparison.OrdinalIgnoreCase) ||
            !Path.GetFileName(directory).Equals(item.ServerFolderName, StringComparison.OrdinalIgnoreCase) ||
            (!item.ServerFolderName.StartsWith("cyberia-world-", StringComparison.OrdinalIgnoreCase) &&
             !item.ServerFolderName.StartsWith("world-", StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException("H2STREAM refused to discard a world folder it does not manage.");
        Directory.Delete(directory, true);
    }

    private static void ValidateName(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Enter a world name.", nameof(name));
        // The limit applies to the trimmed name, so surrounding spaces do not count.
        if (name.Trim().Length > 80) throw new ArgumentException("The world name must be 80 characters or fewer.", nameof(name));
    }
}
