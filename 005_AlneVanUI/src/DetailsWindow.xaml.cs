/*
 * Sizes a modal details window to its selected section and saves settings before the window is
 * allowed to close.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
namespace AlneVan.UI;
public partial class DetailsWindow : Window
{
    public static readonly DependencyProperty SelectedSectionProperty = DependencyProperty.Register(
        nameof(SelectedSection), typeof(int), typeof(DetailsWindow), new PropertyMetadata(0, static (owner, _) => ((DetailsWindow)owner).ResizePanel()));
    public int SelectedSection { get => (int)GetValue(SelectedSectionProperty); set => SetValue(SelectedSectionProperty, value); }
    private bool _allowClose, _saving;
    public DetailsWindow()
    {
        InitializeComponent();
        ResizePanel();
        CommandBindings.Add(new CommandBinding(ApplicationCommands.Close, (_, _) => Close()));
        Closing += SaveOnClosing;
    }
    private void ResizePanel()
    {
        double available = SystemParameters.WorkArea.Height - 24;
        // Each section has its own preferred height, capped at the work area minus 24; unknown
        // sections use 430.
        int preferred = SelectedSection switch { 0 => 540, 1 => 480, 2 => 440, 3 => 560, 4 => 540, _ => 430 };
        Height = Math.Min(available, preferred);
    }
    private async void SaveOnClosing(object? sender, CancelEventArgs args)
    {
        if (_allowClose || DataContext is not VoiceChangerViewModel model) return;
        // The first close is cancelled while the save command runs, and _saving ignores further
        // close attempts in the meantime.
        args.Cancel = true;
        if (_saving) return;
        _saving = true;
        model.SaveSettingsCommand.Execute(null);
        await ((AsyncCommand)model.SaveSettingsCommand).Execution!;
        // A plain success message is dismissed; any other message stays visible.
        if (model.Message == model.Text["Settings saved."]) model.DismissMessageCommand.Execute(null);
        // The real close is queued on the dispatcher with _allowClose set, so this handler lets it
        // through.
        Dispatcher.BeginInvoke(() => { _allowClose = true; Close(); });
    }
    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
