/*
 * Checks JsonStateStore against a temporary folder. A save followed by a load through a new store
 * instance returns the same settings, presets, event ids and active preset. An unreadable
 * state.json gives default state and its text is kept in state.json.corrupt. A file with an older
 * schema version is upgraded on load. Each test uses its own TempFolder, so the only files present
 * are the ones the store wrote.
 */
using System.Text.Json;
using CybeRia.Core;

namespace CybeRia.Infrastructure.Tests;

/// <summary>The user state file loaded at start and saved after each change.</summary>
public class JsonStateStoreTests
{
    [Fact]
    public async Task Saved_state_loads_back()
    {
        using var folder = new TempFolder();
        var store = new JsonStateStore(folder.Path);
        // Loading from an empty folder gives default state with one preset named TNT WORLD.
        var state = await store.LoadAsync();
        Assert.Equal("TNT WORLD", Assert.Single(state.Presets).Name);
        state.Settings.TikTokId = "streamer";
        state.Presets.Add(new PresetState { Name = "Second" });
        state.ActivePresetId = state.Presets[1].Id;

        await store.SaveAsync(state);
        // A second store instance reads the file back, so nothing cached in the first one can
        // satisfy the asserts.
        var loaded = await new JsonStateStore(folder.Path).LoadAsync();

        Assert.Equal("streamer", loaded.Settings.TikTokId);
        Assert.Equal(["TNT WORLD", "Second"], loaded.Presets.Select(preset => preset.Name));
        Assert.Equal(state.Presets[1].Id, loaded.ActivePresetId);
        // The default preset's event ids are persisted, not regenerated on load.
        Assert.Equal(state.Presets[0].Events.Select(item => item.Id), loaded.Presets[0].Events.Select(item => item.Id));
        // Saving leaves only state.json in the folder, with no temporary or backup file beside it.
        Assert.Equal(["state.json"], Directory.GetFiles(folder.Path).Select(Path.GetFileName));
    }

    [Fact]
    public async Task Corrupt_file_gives_the_defaults_and_is_kept_aside()
    {
        using var folder = new TempFolder();
        // Truncated JSON that cannot be parsed.
        File.WriteAllText(folder.Combine("state.json"), "{\"Settings\": {\"TikTokId\": ");

        var state = await new JsonStateStore(folder.Path).LoadAsync();

        Assert.Equal(string.Empty, state.Settings.TikTokId);
        Assert.Single(state.Presets);
        // The broken text is copied unchanged to state.json.corrupt.
        Assert.Equal("{\"Settings\": {\"TikTokId\": ", File.ReadAllText(folder.Combine("state.json.corrupt")));
    }

    [Fact]
    public async Task Old_file_is_migrated_to_the_current_schema()
    {
        using var folder = new TempFolder();
        // A version 3 file with an old chat colour, a single chat event entry and one overlay
        // widget.
        File.WriteAllText(folder.Combine("state.json"), JsonSerializer.Serialize(new
        {
            Version = 3,
            Settings = new { MinecraftChat = new { AnyoneColor = "pink", Events = new[] { new { Type = "gift", Enabled = false, Template = "gift!" } } } },
            OverlayWidgets = new[] { new { Key = "gacha", Title = "Spin" } },
        }));

        var state = await new JsonStateStore(folder.Path).LoadAsync();

        // Version is raised to the current one, the pink colour becomes white, and the events list
        // is rebuilt to the default set with the saved gift template in its first entry. The gacha
        // widget keeps its title and gains the built-in sound, and the widget list is filled out
        // to every known key.
        Assert.Equal(new AppState().Version, state.Version);
        Assert.True(state.LegacyMigrationCompleted);
        Assert.Equal("white", state.Settings.MinecraftChat.AnyoneColor);
        Assert.Equal(MinecraftChatSettings.Defaults().Select(item => item.Type), state.Settings.MinecraftChat.Events.Select(item => item.Type));
        Assert.Equal("gift!", state.Settings.MinecraftChat.Events[0].Template);
        var gacha = state.OverlayWidgets.Single(widget => widget.Key == "gacha");
        Assert.Equal(("Spin", "built-in:gacha-default.mp3"), (gacha.Title, gacha.SoundAssetId));
        Assert.Equal(OverlayWidgetSettings.Keys.Order(), state.OverlayWidgets.Select(widget => widget.Key).Order());
    }
}
