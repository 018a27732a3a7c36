using System.IO;
using System.Text.Json;
using AlneVan.Audio;
using AlneVan.Core;
using AlneVan.Infrastructure;
using AlneVan.RVC;

namespace AlneVan.UI;

public sealed class VoiceStudioSession : IAsyncDisposable
{
    private readonly VoiceChangerViewModel _model;
    private bool _disposed;

    private VoiceStudioSession(VoiceChangerViewModel model)
    {
        _model = model;
        View = new AlneVanView { DataContext = model };
    }

    public AlneVanView View { get; }
    public bool HasBackgroundWork => _model.HasBackgroundWork;
    public void ApplyLanguage(string language) => _model.ApplyLanguage(language);
    public void RefreshPlan() => _model.RefreshPlan();

    /// <summary>
    /// This opens the voice module's session and takes over the voices and runtime of a standalone
    /// install in the standalone folder. The application argument is not used here.
    /// </summary>
    public static async Task<VoiceStudioSession> OpenAsync(
        string data, string standalone, string application, VoiceModuleOptions host)
    {
        Directory.CreateDirectory(data);
        // The voice library, the default model folder for imports and the managed artwork all
        // live in the session's data folder, beside the bundled voices.
        AppPaths.Data = data;
        var settings = new SettingsState(new JsonSettingsStore(Path.Combine(data, "settings.json")));
        await settings.InitializeAsync();
        var library = new VoiceModelService(() => settings.Current);
        var payload = new VoiceStudioPayload(
            Path.Combine(AppContext.BaseDirectory, "VoicePayload.json"), data);
        // One factory serves both as the engine factory and as the preparation service, so both
        // share one worker pool.
        var factory = new VoiceEngineFactory();
        var model = new VoiceChangerViewModel(
            settings,
            new WasapiCaptureService(),
            new WasapiOutputService(),
            factory,
            factory,
            library,
            () => settings.Current,
            async (progress, token) =>
            {
                await payload.InstallAsync(progress, token);
                // Bundled voices are installed only after the payload completes without
                // cancellation, since they come from its defaults folder.
                token.ThrowIfCancellationRequested();
                await BundledVoiceDefaults.InstallAsync(library, payload.DefaultsPath, data);
            },
            // Runtime discovery tries the runtime the payload installs, then the host's existing one,
            // else the standalone install's.
            host with
            {
                RuntimeInstallDirectory = payload.RuntimePath,
                ExistingRuntimeDirectory = host.ExistingRuntimeDirectory
                    ?? FindStandaloneRuntime(standalone, ReadStandaloneSettings(standalone)?.RvcRoot)
            },
            new FileAppLog(Path.Combine(data, "Logs")));
        await StandaloneVoiceMigration.RestoreAsync(library, standalone, data);
        await model.InitializeAsync();
        return new VoiceStudioSession(model);
    }

    /// <summary>
    /// Only an absolute path that contains a prepared Python runtime qualifies. The configured path
    /// is tried before the data folder's Runtime.
    /// </summary>
    private static string? FindStandaloneRuntime(string data, string? configured)
        => new[] { configured, Path.Combine(data, "Runtime") }
            .FirstOrDefault(path => !string.IsNullOrWhiteSpace(path)
                && Path.IsPathFullyQualified(path!)
                && RvcRuntimeInstaller.FindPreparedPython(path!) is not null);

    private static AppSettings? ReadStandaloneSettings(string data)
    {
        try
        {
            var file = new FileInfo(Path.Combine(data, "settings.json"));
            // A settings file larger than 64 KiB, or one that cannot be read or parsed, yields
            // null instead of an exception.
            return file.Exists && file.Length <= 64 * 1024
                ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(file.FullName),
                    JsonSettingsStore.Options)
                : null;
        }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException or JsonException)
            { return null; }
    }

    public async ValueTask DisposeAsync()
    {
        // Repeated disposal is ignored, so the model is disposed at most once per session.
        if (_disposed) return;
        _disposed = true;
        await _model.DisposeAsync();
    }
}
