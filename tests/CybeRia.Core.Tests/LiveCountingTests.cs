/*
 * Tests LiveLikeCounter, GoalCycleTracker and GoalEventRouting. LiveLikeCounter merges per-packet
 * like counts with the room's reported total and exposes which decision it took. GoalCycleTracker
 * counts how many goal boundaries a rising total crosses and cancels its token when the goal
 * changes. GoalEventRouting decides whether a goal widget owns an event's signal under a plan.
 */
using CybeRia.Core;

namespace CybeRia.Core.Tests;

/// <summary>Room like accounting, goal cycles fed by it, and which event owns a goal signal.</summary>
public class LiveCountingTests
{
    private static TikTokEvent Like(string id, int count, int total) => new() { EventId = id, Type = "like", LikeCount = count, LikeTotal = total };

    /// <summary>
    /// Returns the counter's state after one packet, so each assert checks total, action delta,
    /// decision and reconciled flag together.
    /// </summary>
    private static (int Total, int Delta, string Decision, bool Reconciled) Observe(LiveLikeCounter counter, TikTokEvent packet)
    {
        counter.Observe(packet);
        return (counter.Total, counter.ActionDelta, counter.Decision, counter.Reconciled);
    }

    [Fact]
    public void Like_packets_are_counted_once_and_reconciled_with_the_room_total()
    {
        var counter = new LiveLikeCounter();

        // Trace: the first packet only sets the baseline at 1000 and adds no action delta. 1000+5
        // matches the room's 1005. A repeated id "b" adds nothing. A packet with total 0 adds its
        // count (1008). A total of 1005, below the running 1008, falls back to the count (1010). A
        // higher total of 1100 is adopted while the delta stays 1.
        Assert.Equal((1000, 0, "initial-baseline", true), Observe(counter, Like("a", 5, 1000)));
        Assert.Equal((1005, 5, "room-reconcile", false), Observe(counter, Like("b", 5, 1005)));
        Assert.Equal((1005, 0, "duplicate", false), Observe(counter, Like("b", 5, 1005)));
        Assert.Equal((1008, 3, "count-only", false), Observe(counter, Like("c", 3, 0)));
        Assert.Equal((1010, 2, "stale-total-count", false), Observe(counter, Like("d", 2, 1005)));
        Assert.Equal((1100, 1, "room-reconcile", true), Observe(counter, Like("e", 1, 1100)));

        counter.Reset();
        // After Reset the seen id "b" counts again and there is no baseline, so the total starts
        // from the packet's count of 5.
        Assert.Equal((5, 5, "count-only", false), Observe(counter, Like("b", 5, 0)));
    }

    [Fact]
    public void Far_off_room_total_is_adopted_only_after_three_reports()
    {
        var counter = new LiveLikeCounter();
        counter.Observe(Like("a", 1, 100));

        // A total of 90000 is far from 101, so it is held back while the per-packet count is
        // applied. The third far-off report, 90020, is adopted and marked reconciled.
        Assert.Equal((101, 1, "quarantine-total-count", false), Observe(counter, Like("b", 1, 90000)));
        Assert.Equal((102, 1, "quarantine-total-count", false), Observe(counter, Like("c", 1, 90010)));
        Assert.Equal((90020, 1, "confirmed-rebase", true), Observe(counter, Like("d", 1, 90020)));
    }

    [Fact]
    public void Goal_cycles_count_crossings_without_replaying_the_baseline()
    {
        using var cycles = new GoalCycleTracker();
        // Boundaries are multiples of the goal. With the fill seeded at 1005, the rise to 1008
        // crosses nothing and the rise to 1033 crosses 1010, 1020 and 1030, giving 3.
        Assert.Equal(0, cycles.Advance(1005, 0, 10, "ev", reconciled: true)); // baseline seeds the fill
        Assert.Equal(0, cycles.Advance(1008, 3, 10, "ev", reconciled: false));
        Assert.Equal(3, cycles.Advance(1033, 25, 10, "ev", reconciled: false));

        var token = cycles.Token;
        // Configuring the same total, goal and event keeps the token. Only the goal change on the
        // next call cancels it.
        cycles.Configure(1033, 10, "ev");
        Assert.False(token.IsCancellationRequested);
        cycles.Configure(1033, 0, "ev"); // goal change (0 counts as 1)
        Assert.True(token.IsCancellationRequested);
        // With a goal of 1, going from 1033 to 1038 crosses five boundaries.
        Assert.Equal(5, cycles.Advance(1038, 5, 0, "ev", reconciled: false));

        cycles.Reset();
        // From the seeded 190 to 210 with a goal of 100, only 200 is crossed.
        Assert.Equal(1, cycles.Advance(210, 20, 100, "other", reconciled: false)); // reseeded at 190
    }

    [Theory]
    [InlineData("PRO", "ev1", "like", true)]
    [InlineData("FREE", "EV1", "like", false)] // plan without the goal overlay
    [InlineData("PRO", "EV2", "like", false)]
    [InlineData("PRO", "EV2", "follow", true)]
    [InlineData("PRO", "EV1", "gift", false)]
    public void Goal_widget_owns_only_its_selected_event(string plan, string id, string type, bool owns)
    {
        // The likes widget is bound to EV1 and the follow widget to EV2. Ids match
        // case-insensitively, the event type must fit the widget, and FREE owns nothing.
        var state = new AppState();
        state.EnsureOverlayWidget("likes").SelectedEventId = "EV1";
        state.EnsureOverlayWidget("follow").SelectedEventId = "EV2";
        Assert.Equal(owns, GoalEventRouting.OwnsSignal(state, PlanPolicy.ForCode(plan), id, type));
    }
}
