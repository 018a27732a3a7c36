namespace CybeRia.Core;

public static class GoalEventRouting
{
    /// <summary>Only the selected aggregate event may own the native Likes/Follow goal representation.</summary>
    public static bool OwnsSignal(AppState state, PlanLimits plan, string id, string type) =>
        (type == "like" && plan.CanUseLikesGoalOverlay && state.EnsureOverlayWidget("likes").SelectedEventId.Equals(id, StringComparison.OrdinalIgnoreCase)) ||
        (type == "follow" && plan.CanUseFollowGoalOverlay && state.EnsureOverlayWidget("follow").SelectedEventId.Equals(id, StringComparison.OrdinalIgnoreCase));
}
