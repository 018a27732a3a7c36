using System.Windows.Input;
using CybeRia.Core;
using CybeRia.Wpf.Services;

namespace CybeRia.Wpf.ViewModels;

/// <summary>
/// Edits what an event does to the overlay widgets when it fires: change the win count, change the
/// countdown length, or start a gacha spin of a given length. Starting gacha from an event needs a
/// plan that allows it; on other plans that row is locked and saved switched off.
/// </summary>
public sealed class OverlayEventDialogViewModel : DialogViewModel
{
    private readonly Action<List<OverlayEventAction>> _saved;

    public OverlayEventDialogViewModel(LocalizationManager localization, IReadOnlyList<OverlayEventAction> current,
        Action<List<OverlayEventAction>> saved, PlanLimits plan) : base(localization)
    {
        _saved = saved;
        var gachaPlan = PlanPolicy.RequiredForCapability(limits => limits.CanStartGachaFromEvent);
        Rows =
        [
            new OverlayEventActionRowViewModel("win-count", "WinControlOverlay", "Value", true, Find(current, "win-count"), false, string.Empty, localization),
            new OverlayEventActionRowViewModel("countdown", "TimerControlOverlay", "Value", true, Find(current, "countdown"), false, string.Empty, localization),
            new OverlayEventActionRowViewModel("gacha", "GachaControlOverlay", "GachaAnimationDuration", false, Find(current, "gacha"), !plan.CanStartGachaFromEvent, gachaPlan, localization),
        ];
        SaveCommand = new RelayCommand(_ => Save());
    }

    public IReadOnlyList<OverlayEventActionRowViewModel> Rows { get; }
    public ICommand SaveCommand { get; }

    private static OverlayEventAction? Find(IReadOnlyList<OverlayEventAction> current, string key) =>
        current.FirstOrDefault(action => action.WidgetKey.Equals(key, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// One action per widget is written, switched off ones included, so their values are kept for
    /// next time; a locked row is always saved off.
    /// </summary>
    private void Save()
    {
        _saved(Rows.Select(row => new OverlayEventAction
        {
            WidgetKey = row.WidgetKey,
            Enabled = row.Enabled && !row.IsLocked,
            Operation = row.HasOperation ? row.Operation : "Add",
            Value = row.Value,
        }).ToList());
        Close();
    }
}

/// <summary>One widget row of the overlay event editor.</summary>
public sealed class OverlayEventActionRowViewModel : LocalizedViewModel
{
    private bool _enabled;
    private string _operation;
    private double _value;

    public OverlayEventActionRowViewModel(string widgetKey, string labelKey, string valueLabelKey, bool hasOperation,
        OverlayEventAction? current, bool isLocked, string requiredPlan, LocalizationManager localization) : base(localization)
    {
        WidgetKey = widgetKey;
        LabelKey = labelKey;
        ValueLabelKey = valueLabelKey;
        HasOperation = hasOperation;
        IsLocked = isLocked;
        RequiredPlan = requiredPlan;
        _enabled = current?.Enabled == true && !isLocked;
        _operation = Operations.Contains(current?.Operation ?? string.Empty) ? current!.Operation : "Add";
        // Gacha counts seconds, 1 to 60, as the hub clamps it; the default spin is five seconds.
        _value = current?.Value ?? (hasOperation ? 1 : 5);
        OperationOptions = Operations.Select(value => new LocalizedOption(value, "Operation" + value, localization)).ToArray();
    }

    public string WidgetKey { get; }
    public string LabelKey { get; }
    public string ValueLabelKey { get; }
    public string Label => Localization[LabelKey];
    public string ValueLabel => Localization[ValueLabelKey];
    public bool HasOperation { get; }
    public bool IsLocked { get; }
    public string RequiredPlan { get; }
    public string RequiredPlanLabel => string.Format(Localization["PlanRequiredBadge"], RequiredPlan);
    public IReadOnlyList<LocalizedOption> OperationOptions { get; }
    private static readonly string[] Operations = ["Add", "Subtract", "Multiply", "Divide"];

    public bool Enabled { get => _enabled; set => Set(ref _enabled, value && !IsLocked); }
    public string Operation { get => _operation; set => Set(ref _operation, Operations.Contains(value) ? value : "Add"); }
    public double Value
    {
        get => _value;
        set => Set(ref _value, double.IsFinite(value) ? (HasOperation ? value : Math.Clamp(value, 1, 60)) : _value);
    }
}
