/*
 * Error dialog that binds to its own properties to show a translated message; its title bar drags
 * the window and its close button closes it.
 */
using System.Windows;
using System.Windows.Input;
using CybeRia.Wpf.Services;

namespace CybeRia.Wpf;

public partial class GameErrorWindow : Window
{
    public string Message { get; }
    public LocalizationManager Localization { get; }

    public GameErrorWindow(string message, LocalizationManager? localization = null)
    {
        Localization = localization ?? new LocalizationManager("en");
        // Blank messages fall back to the localized generic error text; others pass through
        // TranslateText.
        Message = string.IsNullOrWhiteSpace(message) ? Localization["UnexpectedError"] : Localization.TranslateText(message);
        InitializeComponent();
        DataContext = this;
    }

    private void TitleBar_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    private void Close_OnClick(object sender, RoutedEventArgs e) => Close();
}
