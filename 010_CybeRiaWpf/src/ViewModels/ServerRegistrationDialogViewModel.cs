/*
 * Presents registered servers so the user can choose which ones to release when over the server
 * limit. Every row starts selected and reports selection changes back to the dialog. The dialog
 * then re-evaluates whether Replace may run. The completion callback receives the selected server
 * IDs on Replace, or an empty list on Cancel or when Closed fires.
 */
using System.Collections.Generic;
using System.Linq;
using CybeRia.Core;
using CybeRia.Wpf.Services;

namespace CybeRia.Wpf.ViewModels;

public sealed class ServerRegistrationDialogViewModel : DialogViewModel
{
    private readonly Action<IReadOnlyList<string>> _complete;
    private bool _confirmed = true;

    public ServerRegistrationDialogViewModel(LocalizationManager localization, ServerRegistrationList list, Action<IReadOnlyList<string>> complete) : base(localization)
    {
        _complete = complete;
        Summary = string.Format(localization["ServerSlotsSummary"], list.ActiveServerCount, list.ServerLimit);
        RequiredSelection = string.Format(localization["ServerSlotsSelect"], list.SlotsToRelease);
        // Each row gets a callback that rechecks ReplaceCommand; it runs only on later selection
        // changes, after ReplaceCommand has been assigned.
        Servers = list.Servers.Select(row => new ServerRegistrationRow(row, () => ReplaceCommand.NotifyCanExecuteChanged(), localization)).ToArray();
        // Replace requires confirmation and a selection count from SlotsToRelease up to 32. For
        // example, with SlotsToRelease 2, selecting 3 servers is allowed, but selecting 1 is not.
        ReplaceCommand = new(_ =>
        {
            _complete(Servers.Where(row => row.Selected).Select(row => row.ServerId).ToArray());
            Close();
        }, _ => Confirmed && Servers.Count(row => row.Selected) >= list.SlotsToRelease && Servers.Count(row => row.Selected) <= 32);
        // Whenever Closed fires, the callback is invoked with an empty list.
        Closed += (_, _) => _complete(Array.Empty<string>());
    }

    public string Summary { get; }
    public string RequiredSelection { get; }
    public IReadOnlyList<ServerRegistrationRow> Servers { get; } = Array.Empty<ServerRegistrationRow>();
    public bool Confirmed { get => _confirmed; set { if (Set(ref _confirmed, value)) ReplaceCommand.NotifyCanExecuteChanged(); } }
    public RelayCommand ReplaceCommand { get; }
    public void Cancel() { _complete(Array.Empty<string>()); Close(); }
}

public sealed class ServerRegistrationRow : ObservableObject
{
    private readonly Action _changed;
    /// <summary>
    /// Rows start selected, so all servers are proposed for release by default.
    /// </summary>
    private bool _selected = true;

    public ServerRegistrationRow(RegisteredMinecraftServer row, Action changed, LocalizationManager localization)
    {
        ServerId = row.ServerId;
        _changed = changed;
        // Appends the last 8 characters of the ID, or the whole ID if it is shorter: "0123456789"
        // gives "23456789". "Minecraft" is used when the name is blank.
        Name = (string.IsNullOrWhiteSpace(row.DisplayName) ? "Minecraft" : row.DisplayName) + " · " + row.ServerId[^Math.Min(8, row.ServerId.Length)..];
        // The timestamp is shown in local time with the "g" short date-and-time format.
        LastSeen = string.Format(localization["ServerSlotsLastSeen"], row.LastSeenAt.ToLocalTime().ToString("g"));
    }

    public string ServerId { get; }
    public string Name { get; }
    public string LastSeen { get; }
    /// <summary>
    /// The dialog is notified only when the value actually changes.
    /// </summary>
    public bool Selected { get => _selected; set { if (Set(ref _selected, value)) _changed(); } }
}
