/*
 * Holds one editable command line with its number, its selection and its plan-lock state, and
 * wires the delete, duplicate and test buttons to the editor's callbacks, each called with this
 * row. Duplicate and test are disabled while the row is locked, and test is also disabled while
 * the text is blank. The Text setter and SetPlanLock re-query those commands whenever their inputs
 * change.
 */
using System.Windows.Input;
using CybeRia.Core;
using CybeRia.Wpf.Services;

namespace CybeRia.Wpf.ViewModels;

/// <summary>
/// One numbered command row of the function editor. Delete, duplicate and test go back to the
/// editor through its callbacks; rows past the plan's command limit are shown locked with the plan
/// that would unlock them.
/// </summary>
public sealed class CommandLineViewModel : LocalizedViewModel
{
    private string _text;
    private int _number;
    private bool _isSelected;
    private bool _isPlanLocked;
    private string _requiredPlan = string.Empty;

    public CommandLineViewModel(string text, int number, LocalizationManager localization,
        Action<CommandLineViewModel> delete, Action<CommandLineViewModel> duplicate, Func<CommandLineViewModel, Task> test)
        : base(localization)
    {
        _text = text;
        _number = number;
        DeleteCommand = new RelayCommand(_ => delete(this));
        DuplicateCommand = new RelayCommand(_ => duplicate(this), _ => !IsPlanLocked);
        TestCommand = new AsyncRelayCommand(_ => test(this), _ => !IsPlanLocked && !string.IsNullOrWhiteSpace(Text));
    }

    public string Text
    {
        get => _text;
        // Null is stored as empty, and the test command is re-queried only when the text really
        // changes.
        set { if (Set(ref _text, value ?? string.Empty)) ((AsyncRelayCommand)TestCommand).NotifyCanExecuteChanged(); }
    }
    public int Number { get => _number; set => Set(ref _number, value); }
    public bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value); }
    public bool IsPlanLocked => _isPlanLocked;
    public string RequiredPlan => _requiredPlan;
    public string RequiredPlanAccent => PlanPolicy.ForCode(_requiredPlan).Accent;
    public string RequiredPlanLabel => string.Format(Localization["PlanRequiredBadge"], _requiredPlan);
    public ICommand DeleteCommand { get; }
    public ICommand DuplicateCommand { get; }
    public ICommand TestCommand { get; }

    /// <summary>
    /// Both fields are updated before the early return, so a call with unchanged values raises
    /// nothing. Any change refreshes the badge properties and re-queries the two commands that
    /// depend on the lock.
    /// </summary>
    public void SetPlanLock(bool locked, string requiredPlan)
    {
        var changed = Set(ref _isPlanLocked, locked, nameof(IsPlanLocked));
        changed |= Set(ref _requiredPlan, requiredPlan ?? string.Empty, nameof(RequiredPlan));
        if (!changed) return;
        Raise(nameof(RequiredPlanAccent));
        Raise(nameof(RequiredPlanLabel));
        ((RelayCommand)DuplicateCommand).NotifyCanExecuteChanged();
        ((AsyncRelayCommand)TestCommand).NotifyCanExecuteChanged();
    }
}
