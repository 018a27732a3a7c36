/*
 * Checks the Live2D folder import. A source folder is written with a .model3.json holding
 * deliberately imperfect references: a texture whose path case differs from the file on disk, a
 * physics file that is never written, and a second idle motion that does not exist. The import
 * must fix the texture path, drop the physics reference, record warnings for each missing file,
 * and store the model in the library. A second test adds one oversized file and expects the whole
 * import to be refused, with no model and nothing in the cache left behind.
 */
using System.Text.Json.Nodes;
using HybridVTube.Core;
using HybridVTube.Models;

namespace HybridVTube.Tests;

/// <summary>Importing a Live2D model folder through its .model3.json.</summary>
public class Live2DImporterTests
{
    /// <summary>
    /// "Tex/Texture_00.PNG" differs only in case from the file written as "tex/texture_00.png", and
    /// neither Hiyori.physics3.json nor motions/gone.motion3.json is ever written.
    /// </summary>
    private const string Model3 = """
        {"Version":3,"FileReferences":{"Moc":"Hiyori.moc3","Textures":["Tex/Texture_00.PNG"],"Physics":"Hiyori.physics3.json",
         "Motions":{"Idle":[{"File":"motions/idle.motion3.json"},{"File":"motions/gone.motion3.json"}]},
         "Expressions":[{"Name":"smile","File":"exp/smile.exp3.json"}]}}
        """;

    /// <summary>
    /// Writes a 64-byte moc starting with "MOC3", a 1024×1024 PNG header, one motion lasting 2.5
    /// seconds and one expression, and returns the path of the .model3.json.
    /// </summary>
    private static string WriteModel(TempFolder temp)
    {
        var moc = new byte[64];
        "MOC3"u8.CopyTo(moc);
        temp.File("src/Hiyori.moc3", moc);
        temp.File("src/tex/texture_00.png", TempFolder.Png(1024, 1024));
        temp.File("src/motions/idle.motion3.json", """{"Meta":{"Duration":2.5}}""");
        temp.File("src/exp/smile.exp3.json", """{"Type":"Live2D Expression"}""");
        return temp.File("src/Hiyori.model3.json", Model3);
    }

    [Fact]
    public async Task Folder_import_repairs_references_and_is_saved_in_the_library()
    {
        using var temp = new TempFolder();
        var repository = new ModelRepository(Path.Combine(temp.Path, "lib"));

        var model = await Live2DImporter.ImportAsync(repository, WriteModel(temp));

        var live = model.Live2D!;
        Assert.Equal("Hiyori", model.Name);
        Assert.Equal("assets/live2d/Hiyori.model3.json", live.ModelFile);
        Assert.Contains("assets/live2d/tex/texture_00.png", live.Assets);
        // Warnings come in order, physics first and then the missing motion, and each carries the
        // reference exactly as written in the source file.
        Assert.Equal(new[] { ("Physics", "Hiyori.physics3.json"), ("Motion", "motions/gone.motion3.json") }, live.ImportWarnings.Select(w => (w.Kind, w.File)));
        Assert.Equal(2.5, Assert.Single(live.Motions).Duration);
        Assert.Equal("assets/live2d/motions/idle.motion3.json", live.IdleMotion);
        Assert.Equal("smile", Assert.Single(live.Expressions).Name);
        // The copy of the .model3.json in the library is read back to check that the texture path
        // now uses the case found on disk and that the Physics key is removed.
        var refs = JsonNode.Parse(File.ReadAllText(Path.Combine(repository.DirectoryFor(model.Id), live.ModelFile)))!["FileReferences"]!;
        Assert.Equal("tex/texture_00.png", refs["Textures"]![0]!.GetValue<string>());
        Assert.Null(refs["Physics"]);
        Assert.Equal(model.Id, Assert.Single(await repository.ListAsync()).Id);
    }

    [Fact]
    public async Task Oversized_file_is_refused_and_nothing_is_kept()
    {
        using var temp = new TempFolder();
        var repository = new ModelRepository(Path.Combine(temp.Path, "lib"));
        var source = WriteModel(temp);
        // This file is one byte past 4 MiB and sits beside otherwise valid files, so the failure
        // can only come from its size.
        temp.File("src/exp/huge.exp3.json", new byte[4 * 1024 * 1024 + 1]);

        await Assert.ThrowsAsync<InvalidDataException>(() => Live2DImporter.ImportAsync(repository, source));
        Assert.Empty(Directory.EnumerateFileSystemEntries(repository.ModelsPath));
        Assert.Empty(Directory.EnumerateFileSystemEntries(Path.Combine(repository.Root, "Cache")));
    }
}
