/*
 * Exercises WorldLibraryService and PluginLibraryService against files laid out in a temporary
 * folder, with FakeMinecraft as the server. Worlds are imported from a folder or created new, then
 * activated: the server is stopped, the world is copied into the server directory, and
 * server.properties is rewritten to select it. A plugin jar is imported into the library, then
 * copied into the server's plugins folder and removed from it.
 */
using System.IO.Compression;
using CybeRia.Core;

namespace CybeRia.Infrastructure.Tests;

/// <summary>The Minecraft world library and the user's plugin library.</summary>
public class LibraryTests
{
    [Fact]
    public async Task World_is_imported_created_and_activated_into_the_server_folder()
    {
        using var folder = new TempFolder();
        // CreateDirectory makes both my-world and its region subfolder, and Parent leads back to
        // my-world, the folder that is imported.
        var source = Directory.CreateDirectory(folder.Combine("my-world", "region")).Parent!.FullName;
        File.WriteAllText(Path.Combine(source, "level.dat"), "level");
        var server = Directory.CreateDirectory(folder.Combine("server")).FullName;
        File.WriteAllLines(Path.Combine(server, "server.properties"), ["motd=hi", "level-name=world"]);
        var worlds = new WorldLibraryService(folder.Combine("state"));
        // ServerWorldName matches the level-name line written to server.properties above.
        var settings = new ApplicationSettings { ServerDirectory = server, ServerWorldName = "world" };
        var minecraft = new FakeMinecraft();

        var imported = await worlds.ImportAsync("My World", source, null);
        var created = await worlds.CreateAsync("Fresh start", null);
        Assert.Equal(2, (await worlds.LoadAsync()).Count);

        await worlds.ActivateAsync(imported, settings, minecraft);
        // The running server is stopped first, then the snapshot is copied in and selected.
        Assert.Equal(1, minecraft.Stops);
        // The world is copied into a subfolder named by the item's ServerFolderName, and
        // level-name is pointed at that folder.
        Assert.True(File.Exists(Path.Combine(server, imported.ServerFolderName, "level.dat")));
        Assert.Equal(imported.Id, settings.SelectedWorldId);
        Assert.Contains($"level-name={imported.ServerFolderName}", File.ReadAllLines(Path.Combine(server, "server.properties")));

        await worlds.ActivateAsync(created, settings, minecraft);
        // A created world's folder name comes from its title: here "Fresh start" becomes
        // world-fresh-start-1, and the world's seed is written as level-seed.
        Assert.Equal("world-fresh-start-1", settings.ServerWorldName);
        Assert.Contains($"level-seed={created.Seed}", File.ReadAllLines(Path.Combine(server, "server.properties")));
    }

    [Fact]
    public async Task Plugin_is_imported_installed_and_removed_from_the_server()
    {
        using var folder = new TempFolder();
        var jar = folder.Combine("CoolPlugin.jar");
        // The jar is a zip holding a plugin.yml. The nested usings close the writer and the
        // archive before the import reads the file.
        using (var archive = ZipFile.Open(jar, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(archive.CreateEntry("plugin.yml").Open()))
                writer.Write("name: Cool\nmain: cool.Main\nversion: 1\n");
        var server = Directory.CreateDirectory(folder.Combine("server")).FullName;
        var plugins = new PluginLibraryService(folder.Combine("state"));

        var item = await plugins.ImportAsync("Cool", "Adds cool things", jar, null);
        var loaded = Assert.Single(await plugins.LoadAsync());
        // The loaded entry keeps the display name, and the jar's own file name as ServerFileName.
        Assert.Equal(("Cool", "CoolPlugin.jar"), (loaded.Name, loaded.ServerFileName));
        Assert.False(plugins.IsInstalled(loaded, server));

        await plugins.InstallAsync(loaded, server);
        Assert.True(plugins.IsInstalled(loaded, server));
        // Install puts a byte-for-byte copy under that file name in the server's plugins folder.
        Assert.Equal(File.ReadAllBytes(jar), File.ReadAllBytes(Path.Combine(server, "plugins", "CoolPlugin.jar")));

        await plugins.RemoveFromServerAsync(loaded, server);
        // Checked with the item returned by import, which has to refer to the same jar as the
        // loaded one.
        Assert.False(plugins.IsInstalled(item, server));
    }
}
