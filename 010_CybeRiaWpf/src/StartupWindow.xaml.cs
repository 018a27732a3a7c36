using System.Windows;
using System.Windows.Input;
using CybeRia.Wpf.Services;

namespace CybeRia.Wpf;

/// <summary>
/// The splash shown while the state loads, updates are checked and the runtime starts. Closing it
/// aborts the start (App checks IsVisible after the update check).
/// </summary>
public partial class StartupWindow : Window
{
    public LocalizationManager Localization { get; }

    public StartupWindow(LocalizationManager localization)
    {
        Localization = localization;
        InitializeComponent();
        DataContext = this;
    }

    /// <summary>Shows a progress text; callable from any thread.</summary>
    public void UpdateStatus(string text)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => UpdateStatus(text));
            return;
        }

        Status.Text = text;
    }

    private void Window_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    private void Close_OnClick(object sender, RoutedEventArgs e) => Close();
}
