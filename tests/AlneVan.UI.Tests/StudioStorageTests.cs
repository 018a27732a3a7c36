/*
 * Checks UI storage inside a temporary data folder that is created per test instance and deleted
 * in Dispose. VoiceArtwork must copy a picked picture into data/Artwork and delete only files
 * inside that folder. VoiceStudioPayload installs parts listed in a manifest that a local Python
 * script serves over HTTP, and must refuse the whole install when a part's hash does not match.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using AlneVan.Core;
using AlneVan.UI;

namespace AlneVan.UI.Tests;

public sealed class StudioStorageTests : IDisposable
{
    private readonly string _data = Directory.CreateTempSubdirectory("alnevan-ui-").FullName;

    public void Dispose() => Directory.Delete(_data, true);

    [Fact]
    public void Artwork_is_stored_in_the_data_folder_and_only_files_there_are_removed()
    {
        AppPaths.Data = _data;
        // The upper-case ".PNG" checks that the stored copy gets a lower-case extension.
        var picture = Path.Combine(_data, "picked.PNG");
        File.WriteAllBytes(picture, [1, 2, 3]);
        // "ArtworkX" begins with "Artwork", so RemoveManaged has to compare whole folders rather
        // than a text prefix for this sibling file to survive.
        var sibling = Path.Combine(_data, "ArtworkX", "other.png");
        Directory.CreateDirectory(Path.GetDirectoryName(sibling)!);
        File.WriteAllBytes(sibling, [4]);

        var stored = VoiceArtwork.Store(picture);
        Assert.Equal(Path.Combine(_data, "Artwork"), Path.GetDirectoryName(stored));
        Assert.Equal(".png", Path.GetExtension(stored));
        Assert.Equal([1, 2, 3], File.ReadAllBytes(stored));

        VoiceArtwork.RemoveManaged(picture);
        VoiceArtwork.RemoveManaged(sibling);
        // This path goes into Artwork and back up with "..", so it resolves to the original
        // picture and must not be deleted. A null path must simply be ignored.
        VoiceArtwork.RemoveManaged(Path.Combine(_data, "Artwork", "..", "picked.PNG"));
        VoiceArtwork.RemoveManaged(null);
        Assert.True(File.Exists(picture) && File.Exists(sibling));

        VoiceArtwork.RemoveManaged(stored);
        Assert.False(File.Exists(stored));
    }

    [Fact]
    public async Task Voice_payload_installs_from_the_stand_in_and_a_part_failing_its_hash_installs_nothing()
    {
        var program = Path.Combine(_data, "program");
        // Starts the script with the program folder and "0" as arguments. The URL is the last
        // space-separated word of the first line the script prints, and it is placed in
        // CYBERIA_VOICE_PAYLOAD_URL.
        using var server = Process.Start(new ProcessStartInfo(OperatingSystem.IsWindows() ? "python" : "python3",
            [Path.Combine(AppContext.BaseDirectory, "stubs", "VoicePayload", "voice_payload.py"), program, "0"]) { RedirectStandardOutput = true })!;
        try
        {
            Environment.SetEnvironmentVariable("CYBERIA_VOICE_PAYLOAD_URL", (await server.StandardOutput.ReadLineAsync())!.Split(' ')[^1]);
            var manifest = Path.Combine(program, "VoicePayload.json");
            var served = File.ReadAllText(manifest);
            var payload = new VoiceStudioPayload(manifest, Path.Combine(_data, "studio"));

            // Every 64-character hex digest in the manifest is overwritten with one not computed
            // from the parts, so verification fails. The install must throw InvalidDataException
            // and leave neither a ready state nor the target directory.
            File.WriteAllText(manifest, Regex.Replace(served, "\"[0-9a-f]{64}\"", $"\"{new string('0', 64)}\""));
            await Assert.ThrowsAsync<InvalidDataException>(() => payload.InstallAsync(new Progress<string>(), CancellationToken.None));
            Assert.False(payload.IsReady || Directory.Exists(payload.DirectoryPath));

            // Restoring the served manifest lets the same payload object install fully. The
            // finally block kills the script even when an assertion fails.
            File.WriteAllText(manifest, served);
            await payload.InstallAsync(new Progress<string>(), CancellationToken.None);
            Assert.True(payload.IsReady);
        }
        finally { server.Kill(); }
    }
}
