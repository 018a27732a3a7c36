/*
 * Keeps the popup sized to its host window. On load it finds the window, subscribes to its resizes
 * and sizes once. On unload it unsubscribes, so the window no longer holds this handler.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace CybeRia.Wpf.Views;

public partial class NewsPopupView : UserControl
{
    private Window? _owner;

    public NewsPopupView()
    {
        InitializeComponent();
        Loaded += (_, _) =>
        {
            _owner = Window.GetWindow(this);
            if (_owner is not null) _owner.SizeChanged += OwnerSizeChanged;
            ResizeToOwner();
        };
        Unloaded += (_, _) =>
        {
            if (_owner is not null) _owner.SizeChanged -= OwnerSizeChanged;
            _owner = null;
        };
    }

    private void OwnerSizeChanged(object sender, SizeChangedEventArgs e) => ResizeToOwner();

    private void ResizeToOwner()
    {
        if (_owner is null) return;
        // Width is clamped to 320–900: a 1000-wide window gives 900, and a 300-wide one gives 320.
        Width = Math.Min(900, Math.Max(320, _owner.ActualWidth - 64));
        MaxHeight = Math.Min(760, Math.Max(240, _owner.ActualHeight - 80));
    }
}
