using AlneVan.Audio;
using AlneVan.Core;
using AlneVan.Recording;

namespace AlneVan.UI;

public sealed partial class VoiceChangerViewModel
{
    /// <summary>
    /// The form a session opens the studio with. The engine factory also serves as the
    /// preparation service, and the settings are read through the state, so preparation and
    /// configuration need no field of their own.
    /// </summary>
    public VoiceChangerViewModel(SettingsState state, IAudioCaptureService capture, IAudioOutputService output,
        IVoiceEngineFactory engines, IVoicePreparation preparation, IVoiceModelService models, Func<AppSettings> configuration,
        Func<IProgress<string>, CancellationToken, Task> prepareBundledPayload, VoiceModuleOptions host, IAppLog log)
        : this(state, capture, output, new PreviewRecordingService(), engines, models, host with { PrepareBundledPayload = prepareBundledPayload }, log)
    {
    }

    /// <summary>
    /// One recorder serves both: the session writes the captured sample into it, and the view
    /// model stops, reads and clears that same instance.
    /// </summary>
    private VoiceChangerViewModel(SettingsState state, IAudioCaptureService capture, IAudioOutputService output,
        PreviewRecordingService recording, IVoiceEngineFactory engines, IVoiceModelService models, VoiceModuleOptions host, IAppLog log)
        : this(new AudioSession(capture, output, recording, log), recording, new PlaybackService(), state.Store, state,
            models, engines, new DialogService(), log, host)
    {
    }

    public bool HasStreamingMic => _streamingCable is not null;
}
