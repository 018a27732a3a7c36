using AlneVan.Core;
using AlneVan.RVC;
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
        var picture = Path.Combine(_data, "picked.PNG");
        File.WriteAllBytes(picture, [1, 2, 3]);
        var sibling = Path.Combine(_data, "ArtworkX", "other.png");
        Directory.CreateDirectory(Path.GetDirectoryName(sibling)!);
        File.WriteAllBytes(sibling, [4]);

        var stored = VoiceArtwork.Store(picture);
        Assert.Equal(Path.Combine(_data, "Artwork"), Path.GetDirectoryName(stored));
        Assert.Equal(".png", Path.GetExtension(stored));
        Assert.Equal([1, 2, 3], File.ReadAllBytes(stored));

        VoiceArtwork.RemoveManaged(picture);
        VoiceArtwork.RemoveManaged(sibling);
        VoiceArtwork.RemoveManaged(Path.Combine(_data, "Artwork", "..", "picked.PNG"));
        VoiceArtwork.RemoveManaged(null);
        Assert.True(File.Exists(picture) && File.Exists(sibling));

        VoiceArtwork.RemoveManaged(stored);
        Assert.False(File.Exists(stored));
    }

    [Fact]
    public void Runtime_installed_by_the_payload_is_found_by_runtime_discovery()
    {
        var payload = new VoiceStudioPayload(Path.Combine(_data, "VoicePayload.json"), _data);
        var runtime = Path.Combine(_data, "VoicePayload-v1", "VoiceRuntime");
        foreach (var file in new[] { "assets/hubert/hubert_base.pt", "assets/rmvpe/rmvpe.pt", ".venv/Scripts/python.exe" })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(runtime, file))!);
            File.WriteAllText(Path.Combine(runtime, file), "");
        }
        File.WriteAllText(Path.Combine(runtime, ".h2-revision"), "7ef19867780cf703841ebafb565a4e47d1ea86ff");
        File.WriteAllText(Path.Combine(runtime, ".h2-ready.json"), """{"importsVerified": true}""");

        var options = payload.WithRuntime(new VoiceModuleOptions());

        Assert.Equal(Path.Combine(runtime, ".venv", "Scripts", "python.exe"), RvcRuntimeInstaller.FindPreparedPython(options.RuntimeInstallDirectory!));
    }
}
