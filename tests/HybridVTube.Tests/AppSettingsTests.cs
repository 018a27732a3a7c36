/*
 * Checks that settings loading falls back to defaults when the file is missing or truncated, and
 * that a saved file loads back the same values.
 */
using HybridVTube.Models;

namespace HybridVTube.Tests;

/// <summary>Studio settings in Settings/settings.json.</summary>
public class AppSettingsTests
{
    [Fact]
    public async Task Missing_or_corrupt_file_loads_defaults_and_a_saved_file_loads_back()
    {
        using var temp = new TempFolder();
        // The repository is built only for what it does to the folder; the instance itself is
        // discarded.
        _ = new HybridVTube.Models.ModelRepository(temp.Path);

        Assert.Equal("vi", (await AppSettings.LoadAsync(temp.Path)).Language);
        // The JSON is cut off after "audio", so loading must fall back to the default language
        // "vi" instead of throwing.
        temp.File("Settings/settings.json", "{\"language\": \"en\", \"audio\": ");
        Assert.Equal("vi", (await AppSettings.LoadAsync(temp.Path)).Language);

        var settings = new AppSettings { Language = "en", LastModelId = "abc" };
        settings.Audio.SpeakThreshold = 150;
        await settings.SaveAsync(temp.Path);
        var loaded = await AppSettings.LoadAsync(temp.Path);
        Assert.Equal(("en", "abc", 150d), (loaded.Language, loaded.LastModelId, loaded.Audio.SpeakThreshold));
    }
}
