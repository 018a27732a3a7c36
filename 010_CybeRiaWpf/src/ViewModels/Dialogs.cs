/*
 * Edits a copy of a preset's function in a dialog and hands the copy back through a callback only
 * when the user saves. The user builds a list of command rows capped by the current plan's
 * per-event limit, sets an image, inserts placeholder variables, fills rows from a library and
 * test-sends a single row to the game server. Each row calls back into the dialog to delete,
 * duplicate or test itself, and Reindex is what keeps numbering, plan locks and limit bindings in
 * step after every change to the list. A second dialog reads boolean game rules from the running
 * server into row view models, whose set buttons route back through the owner so one busy flag and
 * one cancellation token govern every server call.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Input;
using CybeRia.Core;
using CybeRia.Wpf.Services;

namespace CybeRia.Wpf.ViewModels;

public sealed class FunctionDialogViewModel : DialogViewModel
{
    private readonly AppRuntime _runtime;
    private readonly Action<PresetEventState> _saved;
    private readonly Action<DialogViewModel> _showDialog;
    /// <summary>
    /// Every edit goes to this clone, so the source preset stays unchanged unless SaveAsync passes
    /// the clone to _saved.
    /// </summary>
    private readonly PresetEventState _editing;
    private string _status = "";
    private bool _isVariablePickerOpen;
    /// <summary>
    /// The row that InsertVariable targets; SelectCommand keeps at most one row flagged IsSelected.
    /// </summary>
    private CommandLineViewModel? _selectedCommand;
    public FunctionConfiguration Function => _editing.Function;
    public string ViewerCommandAllowlistText
    {
        get => string.Join(", ", Function.ViewerCommandAllowlist);
        // Splits on commas, trims each name, and drops blanks, names over 64 characters and names
        // with characters other than ASCII letters, digits, '-', ':' or '_'. It removes
        // case-insensitive duplicates, keeping the first, and keeps at most 32 names. For example
        // " say, tp ,SAY,bad name" becomes ["say","tp"].
        set => Function.ViewerCommandAllowlist = value.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Where(name => name.Length <= 64 && name.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or ':' or '_'))
            .Distinct(StringComparer.OrdinalIgnoreCase).Take(32).ToList();
    }
    public string FunctionName { get => Function.Name; set => Function.Name = value; }
    /// <summary>
    /// Falls back to a packaged default icon when no image path is set.
    /// </summary>
    public string FunctionImageSource => string.IsNullOrWhiteSpace(Function.ImagePath)
        ? "pack://application:,,,/WELVINEX;component/Assets/SystemIcons/dirt-block.png"
        : Function.ImagePath;
    public ObservableCollection<CommandLineViewModel> CommandItems { get; } = [];
    public IReadOnlyList<string> Variables { get; } = ["{}", "{playername}", "{nickname}", "{username}", "{command}", "{giftName}", "{giftId}", "{giftCount}", "{coins}", "{likes}", "{comment}", "{team}", "{picture}"];
    public bool IsVariablePickerOpen { get => _isVariablePickerOpen; set => Set(ref _isVariablePickerOpen, value); }
    public string Status { get => Localization.TranslateText(_status); private set => SetLocalized(ref _status, value); }
    public string CommandUsageText => string.Format(Localization["UsageFormat"], CommandItems.Count, _runtime.CurrentPlan.MaxCommandsPerEvent);
    /// <summary>
    /// Uses &gt;= so that a preset loaded with more rows than the plan allows also counts as full;
    /// with a maximum of 5 and 5 rows, adding is disabled.
    /// </summary>
    public bool IsCommandLimitReached => CommandItems.Count >= _runtime.CurrentPlan.MaxCommandsPerEvent;
    public string CommandPlanAccent => _runtime.CurrentPlan.Accent;
    /// <summary>
    /// Looks one command ahead: with 5 rows this is the plan needed for 6 commands.
    /// </summary>
    public string CommandRequiredPlan => PlanPolicy.RequiredForCommandCount(CommandItems.Count + 1);
    public string CommandRequiredPlanAccent => PlanPolicy.ForCode(CommandRequiredPlan).Accent;
    public ICommand UploadFunctionImageCommand { get; }
    public ICommand SelectFunctionImageCommand { get; }
    public ICommand ClearFunctionImageCommand { get; }
    public ICommand AddCommandCommand { get; }
    public ICommand SelectInLibraryCommand { get; }
    public ICommand ToggleVariablePickerCommand { get; }
    public ICommand InsertVariableCommand { get; }
    public ICommand SaveCommand { get; }

    public FunctionDialogViewModel(AppRuntime runtime, PresetEventState source, Action<PresetEventState> saved, Action<DialogViewModel> showDialog) : base(runtime.Localization)
    {
        // Id is assigned from the source after cloning so the edited copy keeps the source's
        // identity whatever Clone does with it.
        _runtime = runtime; _saved = saved; _showDialog = showDialog; _editing = source.Clone(); _editing.Id = source.Id;
        // DefaultIfEmpty gives a function with no commands one blank row. bypassLimit loads stored
        // commands past the plan maximum instead of dropping them; Reindex then locks those rows.
        foreach (var command in _editing.Function.Commands.DefaultIfEmpty(string.Empty)) AddCommand(command, true);
        UploadFunctionImageCommand = new RelayCommand(_ => UploadFunctionImage());
        SelectFunctionImageCommand = new RelayCommand(_ => showDialog(new ImageLibraryDialogViewModel(_runtime, Function.ImagePath, path => { Function.ImagePath = path; Raise(nameof(FunctionImageSource)); })));
        ClearFunctionImageCommand = new RelayCommand(_ => { Function.ImagePath = string.Empty; Raise(nameof(FunctionImageSource)); });
        // The can-execute check is refreshed by Reindex whenever the row count changes.
        AddCommandCommand = new RelayCommand(_ => AddCommand(string.Empty), _ => !IsCommandLimitReached);
        SelectInLibraryCommand = new RelayCommand(_ => showDialog(new CommandLibraryDialogViewModel(_runtime, ApplyLibraryItemAsync)));
        ToggleVariablePickerCommand = new RelayCommand(_ => IsVariablePickerOpen = !IsVariablePickerOpen);
        InsertVariableCommand = new RelayCommand(value => InsertVariable(value?.ToString()));
        SaveCommand = new AsyncRelayCommand(_ => SaveAsync());
        // Reindex runs again here because the calls made while loading rows happened before the
        // commands existed, so their can-execute refresh was skipped.
        Reindex();
    }

    /// <summary>
    /// Free slots are blank unlocked rows plus remaining plan capacity. With a maximum of 5 and 3
    /// rows, one of them blank, that is 1 + 2 = 3, so an item with 4 non-blank commands is refused.
    /// Otherwise the name is overwritten, blank rows are filled first and any remaining commands
    /// are appended.
    /// </summary>
    private async Task ApplyLibraryItemAsync(CommandLibraryItem item)
    {
        try
        {
            var commands = item.Commands.Where(command => !string.IsNullOrWhiteSpace(command)).ToArray();
            var availableSlots = CommandItems.Count(command => !command.IsPlanLocked && string.IsNullOrWhiteSpace(command.Text))
                + Math.Max(0, _runtime.CurrentPlan.MaxCommandsPerEvent - CommandItems.Count);
            if (commands.Length > availableSlots)
            {
                Status = string.Format(Localization["LibraryCommandSlotsRequired"], commands.Length, availableSlots);
                var notice = new ConfirmationDialogViewModel(Localization, Localization["CommandLibrary"], Status, Localization["Close"], null);
                _showDialog(notice);
                // Waits for the notice to be dismissed before returning, so the library dialog's
                // callback finishes only after that.
                await notice.Result;
                return;
            }
            Function.Name = item.Name;
            Raise(nameof(FunctionName));
            foreach (var command in commands)
            {
                var empty = CommandItems.FirstOrDefault(row => !row.IsPlanLocked && string.IsNullOrWhiteSpace(row.Text));
                if (empty is null) AddCommand(command);
                else { empty.Text = command; SelectCommand(empty); }
            }
            if (!string.IsNullOrWhiteSpace(item.ImagePath))
            {
                // A local file is imported directly. An absolute http or https address is
                // downloaded. Any other path leaves ImagePath unchanged.
                if (File.Exists(item.ImagePath)) Function.ImagePath = _runtime.UserMedia.ImportImageDeduplicated(item.ImagePath);
                else if (Uri.TryCreate(item.ImagePath, UriKind.Absolute, out var remoteUri) && remoteUri.Scheme is "http" or "https")
                    Function.ImagePath = await _runtime.UserMedia.ImportRemoteImageAsync(item.ImagePath);
                Raise(nameof(FunctionImageSource));
            }
            Status = string.Format(Localization["CommandLibraryAdded"], item.Name);
        }
        catch (Exception ex) { Status = ex.Message; }
    }
    public void SelectCommand(CommandLineViewModel item) { if (_selectedCommand is not null) _selectedCommand.IsSelected = false; _selectedCommand = item; item.IsSelected = true; }
    private void AddCommand(string text, bool bypassLimit = false)
    {
        // Rows are numbered Count + 1, and Reindex then decides whether the new row is
        // plan-locked.
        if (!bypassLimit && IsCommandLimitReached) { Status = string.Format(Localization["PlanLimitReached"], _runtime.CurrentPlan.Code); return; }
        var row = new CommandLineViewModel(text, CommandItems.Count + 1, Localization, DeleteCommand, DuplicateCommand, TestCommandAsync);
        CommandItems.Add(row); Reindex(); SelectCommand(row);
    }
    private void DeleteCommand(CommandLineViewModel item)
    {
        var index = CommandItems.IndexOf(item); if (index < 0) return;
        CommandItems.RemoveAt(index);
        // The list is never left empty: removing the last row adds a blank one.
        if (CommandItems.Count == 0) AddCommand(string.Empty);
        // Selects the row that moved into the removed position, or the new last row. Deleting row
        // 3 of 3 clamps index 2 to 1 and selects row 2.
        Reindex(); SelectCommand(CommandItems[Math.Clamp(index, 0, CommandItems.Count - 1)]);
    }
    private void DuplicateCommand(CommandLineViewModel item)
    {
        // Duplicating a locked row or duplicating at the limit is refused with the plan message.
        if (item.IsPlanLocked || IsCommandLimitReached) { Status = string.Format(Localization["PlanLimitReached"], _runtime.CurrentPlan.Code); return; }
        var index = CommandItems.IndexOf(item); if (index < 0) return;
        // The copy is inserted directly after the original, and Reindex renumbers every row after
        // the insert.
        var copy = new CommandLineViewModel(item.Text, index + 2, Localization, DeleteCommand, DuplicateCommand, TestCommandAsync);
        CommandItems.Insert(index + 1, copy); Reindex(); SelectCommand(copy);
    }
    private void Reindex()
    {
        for (var index = 0; index < CommandItems.Count; index++)
        {
            CommandItems[index].Number = index + 1;
            // Rows at positions past the plan maximum are locked, and each row is labeled with the
            // plan needed for its position. With a maximum of 3, the row at index 3 (number 4) is
            // locked.
            CommandItems[index].SetPlanLock(index >= _runtime.CurrentPlan.MaxCommandsPerEvent, PlanPolicy.RequiredForCommandCount(index + 1));
        }
        Raise(nameof(CommandUsageText));
        Raise(nameof(IsCommandLimitReached));
        Raise(nameof(CommandPlanAccent));
        Raise(nameof(CommandRequiredPlan));
        Raise(nameof(CommandRequiredPlanAccent));
        (AddCommandCommand as RelayCommand)?.NotifyCanExecuteChanged();
        (SelectInLibraryCommand as RelayCommand)?.NotifyCanExecuteChanged();
    }
    private void InsertVariable(string? variable)
    {
        if (string.IsNullOrWhiteSpace(variable)) return;
        // Targets the selected row, else the last row, and creates a new row only when the list is
        // empty.
        var target = _selectedCommand ?? CommandItems.LastOrDefault();
        if (target is null) AddCommand(variable);
        else { target.Text = string.IsNullOrWhiteSpace(target.Text) ? variable : target.Text.TrimEnd() + " " + variable; IsVariablePickerOpen = false; }
    }
    private async Task TestCommandAsync(CommandLineViewModel item)
    {
        // Locked or blank rows are not sent.
        if (item.IsPlanLocked || string.IsNullOrWhiteSpace(item.Text)) return;
        try
        {
            // Builds a sample event with fixed user and comment values and the trigger's gift
            // data. A missing gift id becomes 0.
            var envelope = new TikTokEvent { Username = "WELVINEX", Nickname = "WELVINEX", Comment = "WELVINEX test", GiftName = _editing.Trigger.GiftName, GiftId = _editing.Trigger.GiftId ?? 0, GiftCount = 1, Diamonds = _editing.Trigger.GiftCoins, LikeCount = 1 };
            var variables = EventRules.BuildVariables(envelope, _runtime.State.Settings);
            // Expansion uses the function's current, possibly unsaved, viewer-command settings.
            var command = EventRules.ExpandMinecraftCommand(item.Text, variables, Function.AllowViewerCommands, Function.ViewerCommandAllowlist);
            await _runtime.Minecraft.SendCommandAsync(command);
        }
        catch (Exception ex) { Status = ex.Message; }
    }
    private void UploadFunctionImage()
    {
        // The filter uses the "label|patterns" form; PickFile returns null when the user cancels.
        var path = _runtime.FilePicker.PickFile(Localization["FileTypeImages"] + "|*.png;*.jpg;*.jpeg;*.webp;*.gif");
        if (path is null) return;
        try
        {
            Function.ImagePath = _runtime.UserMedia.ImportImage(path);
            Raise(nameof(FunctionImageSource));
        }
        catch (Exception ex) { Status = ex.Message; }
    }
    /// <summary>
    /// The checks run in order: name present, then newlines, then NUL characters, then the
    /// allowlist. Newlines are replaced before the NUL check, so confirmed rows are checked in
    /// their final form.
    /// </summary>
    private async Task SaveAsync()
    {
        if (string.IsNullOrWhiteSpace(Function.Name)) { Status = Localization["FunctionNameRequired"]; return; }
        if (CommandItems.Any(item => item.Text.IndexOfAny(['\r', '\n']) >= 0))
        {
            var confirm = new ConfirmationDialogViewModel(
                Localization,
                Localization["CommandNewlinesTitle"],
                Localization["CommandNewlinesMessage"],
                Localization["RemoveNewlinesAndSave"],
                Localization["EditFunction"],
                isDestructive: true);
            _showDialog(confirm);
            // Anything but an explicit true, including a dismissed dialog, returns the user to
            // editing without changes.
            if (await confirm.Result != true) return;
            // Each CRLF, lone CR or lone LF becomes one space: "say a\r\nsay b" becomes "say a say
            // b".
            foreach (var item in CommandItems) item.Text = System.Text.RegularExpressions.Regex.Replace(item.Text, @"\r\n|\r|\n", " ");
        }
        if (CommandItems.Any(item => item.Text.Contains('\0'))) { Status = Localization["CommandInvalidCharacter"]; return; }
        // Allowing viewer commands with no allowed names blocks saving.
        if (Function.AllowViewerCommands && Function.ViewerCommandAllowlist.Count == 0) { Status = "Choose at least one allowed viewer command name."; return; }
        // Trimmed, non-empty row texts are stored. Blank rows are dropped, and plan-locked rows
        // are still saved.
        Function.Commands = CommandItems.Select(item => item.Text.Trim()).Where(text => text.Length > 0).ToList();
        _saved(_editing);
        Close();
    }
}

public sealed class GameRulesDialogViewModel : DialogViewModel
{
    /// <summary>
    /// _lifetime is cancelled when the dialog closes, which stops in-flight reads and writes.
    /// </summary>
    private readonly AppRuntime _runtime; private readonly CancellationTokenSource _lifetime = new();
    private bool _busy; private string _status = "";
    public ObservableCollection<GameRuleRowViewModel> Rules { get; } = [];
    /// <summary>
    /// Every change refreshes each row's CanEdit, so all toggles are disabled while any server call
    /// runs.
    /// </summary>
    public bool IsBusy { get => _busy; private set { Set(ref _busy, value); RefreshRows(); } }
    public bool CanEdit => !IsBusy && _runtime.Minecraft.IsRunning;
    public string Status { get => _status; private set => Set(ref _status, value); }
    public ICommand RefreshCommand { get; }
    public GameRulesDialogViewModel(AppRuntime runtime) : base(runtime.Localization)
    {
        _runtime = runtime; foreach (var rule in MinecraftGameRules.All) Rules.Add(new(rule, this, runtime.Localization));
        RefreshCommand = new AsyncRelayCommand(_ => LoadAsync());
        Closed += (_, _) => _lifetime.Cancel();
        // Loading starts without being awaited; LoadAsync catches its own failures and reports
        // them in Status.
        _ = LoadAsync();
    }
    private void RefreshRows() { Raise(nameof(CanEdit)); foreach (var row in Rules) row.Refresh(); }
    /// <summary>
    /// Calls are ignored while busy. Rules are read one at a time, so a failure stops at that rule
    /// and later rows keep their previous value, null on first load, which leaves them read-only.
    /// </summary>
    private async Task LoadAsync()
    {
        if (IsBusy) return;
        if (!_runtime.Minecraft.IsRunning) { Status = Localization["GameRulesStartServer"]; return; }
        IsBusy = true; Status = "";
        try { foreach (var row in Rules) row.Value = await _runtime.Minecraft.ReadGameRuleAsync(row.Rule.Id, _lifetime.Token); }
        catch (OperationCanceledException) { }
        catch { Status = Localization["GameRulesUnavailable"]; }
        finally { IsBusy = false; }
    }
    /// <summary>
    /// Only rows whose value is known can be set. Value changes only after the server accepts the
    /// write, so a failed write keeps the old state.
    /// </summary>
    internal async Task ApplyAsync(GameRuleRowViewModel row, bool enabled)
    {
        if (!CanEdit || row.Value is null) return;
        IsBusy = true; Status = "";
        try { await _runtime.Minecraft.SetGameRuleAsync(row.Rule.Id, enabled, _lifetime.Token); row.Value = enabled; }
        catch (OperationCanceledException) { }
        catch { Status = Localization["GameRulesUnavailable"]; }
        finally { IsBusy = false; }
    }
}
public sealed class GameRuleRowViewModel : LocalizedViewModel
{
    private readonly GameRulesDialogViewModel _owner;
    private bool? _value; private bool _showHelp;
    public MinecraftGameRule Rule { get; } public string Label => Localization[Rule.LabelKey]; public string Help => Localization[Rule.HelpKey];
    /// <summary>
    /// Null means the value has not been read. Setting it refreshes the derived flags bound to the
    /// row.
    /// </summary>
    public bool? Value { get => _value; internal set { Set(ref _value, value); Refresh(); } }
    /// <summary>
    /// A row is editable only when the owner is idle with the server running and the row's value is
    /// known.
    /// </summary>
    public bool IsTrue => Value == true; public bool IsFalse => Value == false; public bool CanEdit => _owner.CanEdit && Value is not null;
    public bool ShowHelp { get => _showHelp; private set => Set(ref _showHelp, value); }
    public ICommand HelpCommand { get; } public ICommand SetTrueCommand { get; } public ICommand SetFalseCommand { get; }
    public GameRuleRowViewModel(MinecraftGameRule rule, GameRulesDialogViewModel owner, LocalizationManager localization) : base(localization)
    {
        Rule = rule; _owner = owner; HelpCommand = new RelayCommand(_ => ShowHelp = !ShowHelp);
        SetTrueCommand = new AsyncRelayCommand(_ => owner.ApplyAsync(this, true)); SetFalseCommand = new AsyncRelayCommand(_ => owner.ApplyAsync(this, false));
        // Label and Help are re-raised when the language changes so the row shows the new
        // translations.
        ObserveLocalization((_, _) => { Raise(nameof(Label)); Raise(nameof(Help)); });
    }
    /// <summary>
    /// Called by the owner whenever its busy state changes, as well as when Value changes.
    /// </summary>
    internal void Refresh() { Raise(nameof(IsTrue)); Raise(nameof(IsFalse)); Raise(nameof(CanEdit)); }
}
