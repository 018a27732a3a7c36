using CybeRia.Core;

namespace CybeRia.Wpf.ViewModels;

/// <summary>レイアウトプリセット 1 件。<c>RequiredPlan</c> は未解放時のプランバッジの文言元。</summary>
public sealed record OverlayLayoutOption(int Id, string DisplayName, bool IsAvailable, string RequiredPlan)
{
    /// <summary>未解放時バッジの Foreground。<see cref="PlanPolicy"/> から必要プランのアクセント色を引く。</summary>
    public string RequiredPlanAccent => PlanPolicy.ForCode(RequiredPlan).Accent;
}
