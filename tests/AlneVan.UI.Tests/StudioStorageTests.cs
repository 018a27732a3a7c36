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
}
