/*
 * Checks the avatar library on disk. One test saves a model twice next to a corrupt model.json,
 * then expects the list to skip the broken entry with one warning and a restore to bring back the
 * earlier save. Another adds a valid PNG asset, refuses a text file named .png, and round-trips
 * the model through an exported .hyvtube package and a duplicate; both copies get their own id and
 * their own asset files. The last builds packages by hand that contain a forbidden entry and
 * expects the import to be refused, with the Models and Cache folders left empty.
 */
using System.IO.Compression;
using HybridVTube.Core;
using HybridVTube.Models;

namespace HybridVTube.Tests;

/// <summary>The avatar library on disk: save, list, backups, packages and copies.</summary>
public class ModelRepositoryTests
{
    /// <summary>
    /// The sequences come from SpriteCatalog, which gives a SimplePng model its Idle, TalkSoft and
    /// TalkLoud slots in that order.
    /// </summary>
    private static AvatarModel NewPng(string name) => new() { Name = name, Type = ModelType.SimplePng, Sequences = SpriteCatalog.Create(ModelType.SimplePng) };

    [Fact]
    public async Task Saved_model_is_listed_and_restore_brings_back_the_previous_save()
    {
        using var temp = new TempFolder();
        var repository = new ModelRepository(temp.Path);
        var model = NewPng("First");
        await repository.SaveAsync(model);
        model.Name = "Second";
        await repository.SaveAsync(model);
        // The folder gets a fresh random name so the broken model.json cannot clash with the saved
        // model; listing must skip it and record exactly one warning.
        temp.File("Models/" + Guid.NewGuid().ToString("N") + "/model.json", "{ broken");

        var listed = Assert.Single(await repository.ListAsync());
        Assert.Equal("Second", listed.Name);
        Assert.Equal(new SpriteSlot?[] { SpriteSlot.Idle, SpriteSlot.TalkSoft, SpriteSlot.TalkLoud }, listed.Sequences.Select(s => s.Slot));
        Assert.Single(repository.Warnings);

        // After two saves, restoring is expected to return the first one, "First", and the listing
        // then shows that version.
        Assert.Equal("First", (await repository.RestoreAsync(model.Id)).Name);
        Assert.Equal("First", Assert.Single(await repository.ListAsync()).Name);
    }

    [Fact]
    public async Task Exported_package_imports_as_a_new_model_and_duplicate_copies_pictures()
    {
        using var temp = new TempFolder();
        var repository = new ModelRepository(temp.Path);
        var model = NewPng("Picture");
        var png = temp.File("in/face.png", TempFolder.Png());
        // The same PNG is added once per sequence, so each of the three slots has one frame
        // pointing at a stored asset path.
        foreach (var sequence in model.Sequences) sequence.Frames = [new SpriteFrame { AssetPath = await repository.AddAssetAsync(model.Id, png) }];
        // The content starts with "GIF89a", not the PNG signature, so adding it is refused even
        // though the file name ends in .png.
        await Assert.ThrowsAsync<InvalidDataException>(() => repository.AddAssetAsync(model.Id, temp.File("in/fake.png", "GIF89a not a png at all, just text")));

        var package = Path.Combine(temp.Path, "picture.hyvtube");
        await repository.ExportAsync(model, package);
        var imported = await repository.ImportAsync(package);
        var copy = await repository.DuplicateAsync(model);

        Assert.NotEqual(model.Id, imported.Id);
        Assert.Equal("Picture", imported.Name);
        Assert.Equal("Picture copy", copy.Name);
        foreach (var other in new[] { imported, copy })
            Assert.All(other.Sequences, s => Assert.True(File.Exists(Path.Combine(repository.DirectoryFor(other.Id), s.Frames.Single().AssetPath))));
        Assert.Equal(3, (await repository.ListAsync()).Count);
        // Export, import and duplicate must each clean up their working files in Cache after use.
        Assert.Empty(Directory.EnumerateFileSystemEntries(Path.Combine(temp.Path, "Cache")));
    }

    [Theory]
    [InlineData("assets/run.exe")]
    [InlineData("../outside.png")]
    public async Task Package_with_a_forbidden_entry_is_refused_and_leaves_nothing(string entry)
    {
        using var temp = new TempFolder();
        var repository = new ModelRepository(temp.Path);
        var package = Path.Combine(temp.Path, "bad.hyvtube");
        // The archive must be disposed before the import so its central directory is written and
        // the file can be read back as a zip.
        using (var zip = ZipFile.Open(package, ZipArchiveMode.Create))
        {
            // Manifest and model.json are valid, so only the added entry, an executable extension
            // or a path leaving the archive through "..", can cause the refusal.
            foreach (var (name, text) in new[] { ("manifest.json", "{\"schemaVersion\":1,\"format\":\"HYBIRD VTUBE\",\"modelId\":\"x\"}"), ("model.json", System.Text.Json.JsonSerializer.Serialize(NewPng("Bad"), Json.Options)), (entry, "x") })
            {
                // Each writer is disposed before the next CreateEntry, since a zip in Create mode
                // allows only one open entry at a time.
                using var writer = new StreamWriter(zip.CreateEntry(name).Open());
                writer.Write(text);
            }
        }

        await Assert.ThrowsAsync<InvalidDataException>(() => repository.ImportAsync(package));
        Assert.Empty(Directory.EnumerateFileSystemEntries(repository.ModelsPath));
        Assert.Empty(Directory.EnumerateFileSystemEntries(Path.Combine(temp.Path, "Cache")));
    }
}
