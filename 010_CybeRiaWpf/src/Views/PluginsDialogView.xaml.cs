/*
 * Sizes the dialog from its host window. It tracks the host's resizes between load and unload and
 * detaches on unload.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace CybeRia.Wpf.Views;

public partial class PluginsDialogView : System.Windows.Controls.UserControl
{
    private Window? _host;

    public PluginsDialogView()
    {
        InitializeComponent();
        Loaded += (_, _) =>
        {
            _host = Window.GetWindow(this);
            if (_host is not null) _host.SizeChanged += HostResized;
            Fit();
        };
        Unloaded += (_, _) =>
        {
            if (_host is not null) _host.SizeChanged -= HostResized;
            _host = null;
        };
    }

    private void HostResized(object sender, SizeChangedEventArgs args) => Fit();

    private void Fit()
    {
        if (_host is null) return;
        // The minimum is applied last, so it wins. A 700-wide host still yields 800, and a
        // 1600-wide host yields 1320.
        Width = Math.Max(800, Math.Min(1320, _host.ActualWidth - 80));
        Height = Math.Max(450, Math.Min(780, _host.ActualHeight - 80));
    }
}
