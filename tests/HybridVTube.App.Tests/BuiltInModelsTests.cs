using HybridVTube.Core;
using HybridVTube.Models;

namespace HybridVTube.App.Tests;

public sealed class BuiltInModelsTests : IDisposable
{
    readonly string _root = Path.Combine(Path.GetTempPath(), "hyvtube-defaults-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// The avatars shipped beside the program (Assets/VtubeDefaults, where the studio's opening
    /// looks) install into an empty library as valid picture avatars that can start; opening again
    /// keeps the installed copies.
    /// </summary>
    [Fact]
    public async Task Shipped_avatars_install_on_first_open_with_their_three_pictures()
    {
        var repository = new ModelRepository(_root);
        var source = Path.Combine(AppContext.BaseDirectory, "Assets", "VtubeDefaults");

        await repository.InstallDefaultsAsync(source);

        var models = await repository.ListAsync();
        Assert.Empty(repository.Warnings);
        Assert.Equal(BuiltInModels.Ids.Order(), models.Select(m => m.Id).Order());
        foreach (var model in models)
        {
            Assert.Equal(ModelType.SimplePng, model.Type);
            foreach (var slot in new[] { SpriteSlot.Idle, SpriteSlot.TalkSoft, SpriteSlot.TalkLoud })
                Assert.True(File.Exists(Path.Combine(repository.DirectoryFor(model.Id), Assert.Single(model.Sequences.Single(s => s.Slot == slot).Frames).AssetPath)));
        }

        models[0].Name = "Mine";
        await repository.SaveAsync(models[0]);
        await repository.InstallDefaultsAsync(source);
        Assert.Contains(await repository.ListAsync(), m => m.Name == "Mine");
    }

    public void Dispose() => Directory.Delete(_root, true);
}
