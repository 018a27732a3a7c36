/*
 * Turns Like packets into a running total and reconciles it with room totals that can lag, repeat
 * or jump. Observe first drops repeated event ids. It then takes the first packet as the baseline,
 * adds the packet's count, adopts a nearby room total, or adopts a distant one only after three
 * consistent reports. Decision names the branch taken, and the return value is the change in
 * Total.
 */
using System.Collections.Generic;
namespace CybeRia.Core;

public sealed record LikeAccountingSample(DateTime AtUtc, string Source, int Count, int ReportedTotal,
    int Before, int After, int ActionDelta, string Decision);

/// <summary>Keeps a non-decreasing running Like total alongside the totals reported by the live room.</summary>
public sealed class LiveLikeCounter
{
    private int _reported, _candidate, _candidateHits;
    private readonly HashSet<string> _seen = new(StringComparer.Ordinal);
    private readonly Queue<string> _seenOrder = new();

    public int Total { get; private set; }
    public int ActionDelta { get; private set; }
    public bool IsInitialized { get; private set; }
    public bool Reconciled { get; private set; }
    public string Decision { get; private set; } = "reset";

    public int Observe(TikTokEvent packet)
    {
        var before = Total;
        ActionDelta = 0; Reconciled = false;
        if (!String.IsNullOrWhiteSpace(packet.EventId))
        {
            // A duplicate id returns 0 and leaves Total and the candidate state untouched.
            if (!_seen.Add(packet.EventId)) { Decision = "duplicate"; return 0; }
            _seenOrder.Enqueue(packet.EventId);
            // This is a replay window for a reconnect, not an unbounded ledger of TikTok Live history.
            while (_seenOrder.Count > 4096) _seen.Remove(_seenOrder.Dequeue());
        }

        var count = Math.Max(0, packet.LikeCount);
        var reported = Math.Max(0, packet.LikeTotal);
        // ActionDelta is zero only when the very first packet carries a room total, since that
        // total becomes the baseline rather than new likes.
        ActionDelta = IsInitialized || reported == 0 ? count : 0;
        // Clamped at int.MaxValue so a long stream cannot overflow.
        var normalTotal = (int)Math.Min(int.MaxValue, (long)Total + count);

        if (!IsInitialized)
        {
            IsInitialized = true;
            Total = reported > 0 ? reported : count;
            _reported = reported;
            Decision = reported > 0 ? "initial-baseline" : "count-only";
            // Reconciled flags that Total moved by something other than ActionDelta; for example,
            // a first report of 300 sets Total to 300 with ActionDelta 0.
            Reconciled = Total != (long)before + ActionDelta;
            return Total - before;
        }
        if (reported == 0 || reported == _reported)
        {
            Total = normalTotal;
            Decision = reported == 0 ? "count-only" : "stale-total-count";
            _candidateHits = 0;
            Reconciled = Total != (long)before + ActionDelta;
            return Total - before;
        }

        // The tolerance is 1000 or ten times this packet's count, whichever is larger. With Total
        // 5000, a last room total of 4800 and a count of 20, normalTotal is 5020; a report of 5100
        // is within 80 of it, so Total becomes 5100 and 100 is returned.
        var variance = Math.Max(1000L, (long)count * 10);
        if (reported > _reported && Math.Abs((long)reported - normalTotal) <= variance)
        {
            Total = _reported = reported;
            _candidateHits = 0;
            Decision = "room-reconcile";
            Reconciled = Total != (long)before + ActionDelta;
            return Total - before;
        }

        // A distant report, higher or lower, becomes a candidate. It is adopted once three reports
        // in a row stay on the same side of Total, never decrease, and each rise by no more than
        // the tolerance.
        var sameDirection = _candidateHits > 0 && (reported > Total) == (_candidate > Total);
        _candidateHits = sameDirection && reported >= _candidate && (long)reported - _candidate <= variance ? _candidateHits + 1 : 1;
        _candidate = reported;
        if (_candidateHits >= 3)
        {
            Total = _reported = reported;
            _candidateHits = 0;
            Decision = "confirmed-rebase";
            Reconciled = Total != (long)before + ActionDelta;
            return Total - before;
        }

        // The command quantity stays tied to this packet's Like Count, while the contradictory total is not promoted.
        Total = normalTotal;
        Decision = "quarantine-total-count";
        Reconciled = Total != (long)before + ActionDelta;
        return Total - before;
    }

    public void Reset()
    {
        Total = ActionDelta = _reported = _candidate = _candidateHits = 0;
        IsInitialized = Reconciled = false; Decision = "reset"; _seen.Clear();
        _seenOrder.Clear();
    }
}
