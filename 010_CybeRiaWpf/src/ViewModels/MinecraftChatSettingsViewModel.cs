/*
 * Edits a working copy of the Minecraft chat settings in a dialog and writes it back to runtime
 * state only on save. The constructor clones and normalizes the stored settings, builds localized
 * colour options, and wraps each event in a row view model that edits the clone directly.
 * SaveAsync normalizes again, stores a second clone, persists through the runtime and closes; on
 * failure it shows the error message and stays open.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using CybeRia.Core;
using CybeRia.Wpf.Services;

namespace CybeRia.Wpf.ViewModels;

public sealed class MinecraftChatSettingsViewModel : DialogViewModel
{
    private readonly AppRuntime _runtime;
    public MinecraftChatSettings Settings { get; }
    public IReadOnlyList<LocalizedOption> Colors { get; }
    public ICommand SaveCommand { get; }
    private string _status = "";
    public string Status { get => _status; private set => Set(ref _status, value); }
    public ObservableCollection<MinecraftChatRowViewModel> Rows { get; } = [];
    public MinecraftChatSettingsViewModel(AppRuntime runtime) : base(runtime.Localization)
    {
        _runtime = runtime; Settings = runtime.State.Settings.MinecraftChat.Clone(); Settings.Normalize();
        // Each colour value becomes a label key by splitting on underscores and upper-casing each
        // part's first letter, so a value such as "dark_red" maps to "MinecraftColorDarkRed".
        Colors = MinecraftChatColors.All.Select(c => new LocalizedOption(c, "MinecraftColor" + string.Concat(c.Split('_').Select(x => char.ToUpperInvariant(x[0]) + x[1..])), Localization)).ToArray();
        foreach (var item in Settings.Events) Rows.Add(new MinecraftChatRowViewModel(item, Localization));
        SaveCommand = new AsyncRelayCommand(_ => SaveAsync());
    }
    private async Task SaveAsync()
    {
        Settings.Normalize();
        // A fresh clone is stored so further edits in this dialog, which stays open if saving
        // fails, do not reach runtime state.
        _runtime.State.Settings.MinecraftChat = Settings.Clone();
        try
        {
            await _runtime.SaveAsync();
            Close();
        }
        catch (Exception exception)
        {
            Status = exception.Message;
        }
    }
}
public sealed class MinecraftChatRowViewModel(MinecraftChatEvent model, LocalizationManager localization) : LocalizedViewModel(localization)
{
    /// <summary>
    /// The label key is "MinecraftChatEvent" followed by the event's Type.
    /// </summary>
    private readonly MinecraftChatEvent _model = model; public string Label => Localization["MinecraftChatEvent" + _model.Type];
    public bool Enabled { get => _model.Enabled; set { _model.Enabled = value; Raise(); } }
    public string Template { get => _model.Template; set { _model.Template = value; Raise(); } }
}
