using System.Text.Json;
using CybeRia.Core;

namespace CybeRia.Infrastructure;

/// <summary>
/// Keeps the whole AppState in state.json under the per-user state folder
/// (%LOCALAPPDATA%\CybeRia\WPF, or the directory given, as tests do). A missing file gives the
/// defaults; a file that cannot be read is kept beside it as state.json.corrupt and the defaults
/// are used, so the program still starts.
/// </summary>
public sealed class JsonStateStore : IStateStore
{
    private const int GachaSoundDefaults = 1;
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };
    private readonly string _path;

    public JsonStateStore(string? stateDirectory = null)
    {
        StateDirectory = stateDirectory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CybeRia", "WPF");
        _path = Path.Combine(StateDirectory, "state.json");
    }

    public string StateDirectory { get; }

    public async Task<AppState> LoadAsync(CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(StateDirectory);
        AppState? state = null;
        if (File.Exists(_path))
        {
            try
            {
                await using var input = File.OpenRead(_path);
                state = await JsonSerializer.DeserializeAsync<AppState>(input, Options, cancellationToken);
            }
            catch (Exception exception) when (exception is JsonException or NotSupportedException or IOException or UnauthorizedAccessException)
            {
                try { File.Copy(_path, _path + ".corrupt", true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }
        return Migrate(state ?? new AppState());
    }

    public async Task SaveAsync(AppState state, CancellationToken cancellationToken = default)
    {
        var snapshot = state.CopyForPersistence();
        Directory.CreateDirectory(StateDirectory);
        // Written to a temporary file first and moved over the old one, so a crash mid-write never
        // leaves a half-written state.json.
        var temp = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await using (var output = File.Create(temp))
                await JsonSerializer.SerializeAsync(output, snapshot, Options, cancellationToken);
            File.Move(temp, _path, true);
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    /// <summary>
    /// Brings a state of any earlier schema to the current one: parts missing from an old file get
    /// their defaults, the one-time legacy step fills the overlay widget list, the gacha widget
    /// gets the built-in sound it gained later, and the chat announcement settings are normalised.
    /// </summary>
    private static AppState Migrate(AppState state)
    {
        state.Settings ??= new ApplicationSettings();
        state.Settings.MinecraftChat ??= new MinecraftChatSettings();
        state.Settings.ChatSpeech ??= new ChatSpeechSettings();
        state.Settings.DismissedNewsIds ??= [];
        state.Settings.CloudOverlayIdentities ??= new();
        state.Presets ??= [];
        state.Presets.RemoveAll(preset => preset is null);
        state.AudioLibrary ??= [];
        state.OverlayWidgets ??= [];
        state.OverlayWidgets.RemoveAll(widget => widget is null);
        if (!state.LegacyMigrationCompleted)
        {
            foreach (var key in OverlayWidgetSettings.Keys) state.EnsureOverlayWidget(key);
            state.LegacyMigrationCompleted = true;
        }
        if (state.GachaSoundDefaultsVersion < GachaSoundDefaults)
        {
            var gacha = state.EnsureOverlayWidget("gacha");
            if (string.IsNullOrWhiteSpace(gacha.SoundAssetId))
            {
                var defaults = OverlayWidgetSettings.CreateDefault("gacha");
                gacha.SoundEnabled = defaults.SoundEnabled;
                gacha.SoundAssetId = defaults.SoundAssetId;
                gacha.SoundFileName = defaults.SoundFileName;
                gacha.SoundVolume = defaults.SoundVolume;
            }
            state.GachaSoundDefaultsVersion = GachaSoundDefaults;
        }
        state.Settings.MinecraftChat.Normalize();
        state.EnsureActivePreset();
        state.Version = Math.Max(state.Version, new AppState().Version);
        return state;
    }
}
