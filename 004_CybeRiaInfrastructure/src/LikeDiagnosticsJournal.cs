/*
 * Keeps a bounded in-memory history of like-accounting samples and writes it as JSON to a Logs
 * file under the state directory every 30 seconds and once more on disposal. Record can be called
 * from any thread; the timer callback copies the queue under the same lock and does the file work
 * outside it.
 */
using System.Text.Json;
using CybeRia.Core;

namespace CybeRia.Infrastructure;

public sealed class LikeDiagnosticsJournal : IDisposable
{
    private readonly object _gate = new();
    private readonly Queue<LikeAccountingSample> _samples = new();
    private readonly string _path;
    private readonly Timer _timer;
    private bool _dirty;
    private int _writing;

    public LikeDiagnosticsJournal(string stateDirectory)
    {
        _path = Path.Combine(stateDirectory, "Logs", "likes-accounting-v132.json");
        _timer = new Timer(_ => Flush(), null, 30_000, 30_000);
    }

    public void Record(LikeAccountingSample sample)
    {
        lock (_gate)
        {
            // The queue holds at most 4096 samples, so the 4097th evicts the oldest and memory use
            // stays fixed.
            if (_samples.Count == 4096) _samples.Dequeue();
            _samples.Enqueue(sample);
            _dirty = true;
        }
    }

    private void Flush()
    {
        // Timer callbacks can overlap, so a tick that finds a write still in progress returns
        // without doing anything.
        if (Interlocked.Exchange(ref _writing, 1) != 0) return;
        try
        {
            LikeAccountingSample[] snapshot;
            lock (_gate)
            {
                // Nothing new since the last successful snapshot means the file is left untouched.
                if (!_dirty) return;
                snapshot = _samples.ToArray();
                _dirty = false;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Writing to a .tmp file and then moving it over the target leaves the previous
            // journal intact if serialization or the write throws.
            File.WriteAllText(_path + ".tmp", JsonSerializer.Serialize(new { schema = 1, samples = snapshot }));
            File.Move(_path + ".tmp", _path, true);
        }
        catch
        {
            // A diagnostics journal must never affect capture or delivery.
        }
        finally
        {
            Volatile.Write(ref _writing, 0);
        }
    }

    public void Dispose()
    {
        _timer.Dispose();
        // The timer is disposed first so this final flush captures samples recorded after the last
        // tick.
        Flush();
    }
}
