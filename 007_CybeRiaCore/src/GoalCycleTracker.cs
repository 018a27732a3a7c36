namespace CybeRia.Core;

/// <summary>Tracks the fill of one repeating goal cycle and counts completed cycles.</summary>
public sealed class GoalCycleTracker : IDisposable
{
    private int _goal, _progress;
    private string _eventId = "";
    private CancellationTokenSource _stop = new();

    public CancellationToken Token => _stop.Token;

    public void Configure(int total, int goal, string eventId)
    {
        goal = Math.Max(1, goal);
        // Reconfiguring with the same goal and event keeps progress and the token; any change
        // cancels waiters first.
        if (_goal == goal && _eventId == eventId) return;
        Cancel();
        _goal = goal;
        _eventId = eventId;
        // Capacity and version changes seed the displayed fill; the stored lifetime total is not replayed.
        _progress = Math.Max(0, total) % goal;
    }

    public int Advance(int total, int amount, int goal, string eventId, bool reconciled)
    {
        amount = Math.Max(0, amount);
        // Configure gets the total before this amount, so a new goal is seeded without counting
        // this amount twice.
        Configure(Math.Max(0, total - amount), goal, eventId);
        var progress = (long)_progress + amount;
        // A large amount can complete several cycles: progress 8 plus 25 against goal 10 gives 3
        // and leaves 3.
        var completed = (int)(progress / _goal);
        // After a reconciled total the fill is taken from the total itself instead of the running
        // sum.
        _progress = reconciled ? Math.Max(0, total) % _goal : (int)(progress % _goal);
        return completed;
    }

    public void Reset()
    {
        Cancel();
        _goal = _progress = 0;
        _eventId = "";
    }

    private void Cancel()
    {
        _stop.Cancel();
        _stop.Dispose();
        _stop = new();
    }

    public void Dispose()
    {
        _stop.Cancel();
        _stop.Dispose();
    }
}
