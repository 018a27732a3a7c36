/*
 * Declares how live events get acted on. Callers pass a whole preset or a single preset event
 * together with the settings, and can listen for activity text and triggered-event notifications.
 * Implementations are disposed asynchronously.
 */
namespace CybeRia.Core;

public interface IEventExecutionService : IAsyncDisposable
{
    event EventHandler<string>? Activity;
    event EventHandler<EventTriggeredEventArgs>? EventTriggered;
    void ResetSession();
    void QueueChatSpeech(
        TikTokEvent liveEvent,
        ApplicationSettings settings,
        CancellationToken cancellationToken = default);
    Task HandleAsync(PresetState preset, TikTokEvent liveEvent, ApplicationSettings settings, CancellationToken cancellationToken = default);
    Task TestAsync(PresetEventState presetEvent, ApplicationSettings settings, CancellationToken cancellationToken = default);
    Task ExecuteSelectedAsync(PresetEventState presetEvent, TikTokEvent liveEvent, ApplicationSettings settings, CancellationToken cancellationToken = default);
}
