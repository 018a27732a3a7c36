/*
 * Fits the gift picker's width to its hosting window and passes its own width, less 52, to the
 * view model to set the gift columns.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using CybeRia.Wpf.ViewModels;

namespace CybeRia.Wpf.Views;

public partial class GiftPickerDialogView : UserControl
{
    private Window? _window;

    public GiftPickerDialogView()
    {
        InitializeComponent();
    }

    private void GiftPicker_Loaded(object sender, RoutedEventArgs e)
    {
        // Until this runs, _window is null and FitToWindow does nothing.
        _window = Window.GetWindow(this);
        if (_window is not null)
            _window.SizeChanged += Window_SizeChanged;
        FitToWindow();
    }

    private void GiftPicker_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // The view model gets the control's width minus 52, re-read after every size change,
        // including the one FitToWindow's new Width causes.
        if (DataContext is GiftPickerDialogViewModel viewModel)
            viewModel.ConfigureColumns(ActualWidth - 52);
    }

    private void Window_SizeChanged(object sender, SizeChangedEventArgs e) => FitToWindow();

    private void FitToWindow()
    {
        if (_window is null)
            return;

        // The window width minus 54 is clamped to 900–1240: 1100 gives 1046, 800 gives 900 and
        // 1400 gives 1240.
        Width = Math.Clamp(_window.ActualWidth - 54, 900, 1240);
    }
}
