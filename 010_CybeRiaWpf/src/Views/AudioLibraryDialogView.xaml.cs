/*
 * Keeps the audio library dialog's height in step with its hosting window. It listens for window
 * resizes only between Loaded and Unloaded, so the handler is removed when the view leaves the
 * tree.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace CybeRia.Wpf.Views;

public partial class AudioLibraryDialogView
{
    private Window? _host;
    public AudioLibraryDialogView()
    {
        InitializeComponent();
        Loaded += (_, _) =>
        {
            _host = Window.GetWindow(this);
            if (_host is not null)
                _host.SizeChanged += OnHostSizeChanged;
            FitHeight();
        };
        Unloaded += (_, _) =>
        {
            if (_host is not null)
                _host.SizeChanged -= OnHostSizeChanged;
            _host = null;
        };
    }

    private void OnHostSizeChanged(object sender, SizeChangedEventArgs e) => FitHeight();

    private void FitHeight()
    {
        var host = Window.GetWindow(this);
        // The height is the window height minus 72, clamped to 400–900: a 1000 window gives 900,
        // 600 gives 528 and 300 gives 400. A window with no measured height yet is skipped.
        if (host is not null && host.ActualHeight > 0)
            Height = Math.Min(900, Math.Max(400, host.ActualHeight - 72));
    }

    /// <summary>
    /// When the box loses focus, this pulls the bound source value back into the box, so it shows
    /// whatever value the source kept.
    /// </summary>
    private void Priority_LostFocus(object sender, RoutedEventArgs e) =>
        ((TextBox)sender).GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
}
