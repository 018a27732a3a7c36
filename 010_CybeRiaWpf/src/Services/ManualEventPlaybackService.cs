/*
 * Plays preset events on demand through the executor's TestAsync and tracks each run's
 * cancellation source. PlayAsync registers a run under the gate, loops quantity times, and in
 * finally unregisters it and raises Changed. Repeating runs can be stopped through
 * CancelRepeatingRuns, and Dispose cancels all runs.
 */
using CybeRia.Core;

namespace CybeRia.Wpf.Services;

/// <summary>Runs explicit preset-panel playback without entering or mutating the live trigger queue.</summary>
public sealed class ManualEventPlaybackService(IEventExecutionService executor, Func<ApplicationSettings> settings) : IDisposable
{
    private readonly IEventExecutionService _executor = executor;
    private readonly Func<ApplicationSettings> _settings = settings;
    private readonly object _gate = new();
    /// <summary>
    /// The value is the larger of quantity and the event's repetition, and any run above 1 counts
    /// as repeating; quantity 1 with repetition 3 stores 3, so CancelRepeatingRuns can stop it.
    /// </summary>
    private readonly Dictionary<CancellationTokenSource, int> _runs = [];
    private bool _disposed;
    public event EventHandler? Changed;
    public bool HasRepeatingRuns { get { lock (_gate) return _runs.Any(run => run.Value > 1 && !run.Key.IsCancellationRequested); } }
    public async Task PlayAsync(PresetEventState item, int quantity)
    { // Clamp and clone at the click boundary; live preset edits must not alter an in-flight manual loop.
      quantity = Math.Clamp(quantity, 1, 200);
      var snapshot = item.CopyForPersistence();
      var stop = new CancellationTokenSource();
      // After Dispose, new plays are dropped without running.
      lock (_gate) { if (_disposed) { stop.Dispose(); return; } _runs.Add(stop, Math.Max(quantity, snapshot.Function.Repetition)); }
      Changed?.Invoke(this, EventArgs.Empty);
      // Settings are read again on each iteration, so a change applies to the next repetition.
      try { for (int index = 0; index < quantity; index++) { stop.Token.ThrowIfCancellationRequested(); await _executor.TestAsync(snapshot, _settings(), stop.Token); } }
      catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
      finally { lock (_gate) _runs.Remove(stop); stop.Dispose(); Changed?.Invoke(this, EventArgs.Empty); }
    }
    public void CancelRepeatingRuns()
    { lock (_gate) foreach (var run in _runs.Where(run => run.Value > 1).ToArray()) run.Key.Cancel(); Changed?.Invoke(this, EventArgs.Empty); }
    /// <summary>
    /// Sources are only cancelled here; each PlayAsync finally removes and disposes its own.
    /// </summary>
    public void Dispose() { lock (_gate) { _disposed = true; foreach (var run in _runs.Keys.ToArray()) run.Cancel(); } }
}
