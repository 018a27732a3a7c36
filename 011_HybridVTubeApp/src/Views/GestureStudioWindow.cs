/*
 * Hosts a gesture-editing window bound to a shared MainViewModel and reacts to the view model's
 * property changes. An AvatarStage preview is created lazily when ShowGestureModel turns true, and
 * disposed when it turns false or the window closes. The Closed handler unsubscribes Changed, so
 * the view model no longer holds this window alive.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using HybridVTube.App.Controls;
using HybridVTube.App.ViewModels;
using HybridVTube.Core;

namespace HybridVTube.App.Views;

public partial class GestureStudioWindow : Window
{
    private readonly MainViewModel _vm;
    private AvatarStage? _stage;
    public AvatarStage? ModelStage => _stage;

    public GestureStudioWindow(MainViewModel vm)
    {
        _vm = vm;
        DataContext = vm;
        InitializeComponent();
        // Keeps a 24-pixel margin inside the work area; for example, a 900-high work area caps the
        // height at 876.
        Width = Math.Min(Width, SystemParameters.WorkArea.Width - 24);
        Height = Math.Min(Height, SystemParameters.WorkArea.Height - 24);
        vm.PropertyChanged += Changed;
        // The model preview follows ShowGestureModel from the start, not only after it changes.
        Changed(this, new PropertyChangedEventArgs(nameof(MainViewModel.ShowGestureModel)));
        Closed += (_, _) =>
        {
            vm.PropertyChanged -= Changed;
            _stage?.Dispose();
        };
    }

    private void DragHeader(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
            DragMove();
    }

    private void CloseWindow(object sender, RoutedEventArgs e) => Close();

    private void NewGesture(object sender, RoutedEventArgs e)
    {
        _vm.CancelGestureCommand.Execute(null);
        _vm.SelectedGesture = null;
        _vm.SetRecordParts(GestureParts.All);
        _vm.ShowLiveBodyPreview = true;
        WorkflowScroll.ScrollToTop();
    }

    private void GestureEnabledChanged(object sender, RoutedEventArgs e) => _vm.SaveGestureSettingsCommand.Execute(null);

    private void Changed(object? sender, PropertyChangedEventArgs e)
    {
        // BeginInvoke queues the scroll for a later dispatcher pass, after the current change has
        // been handled.
        if (e.PropertyName == nameof(MainViewModel.CanSaveGesture) && _vm.CanSaveGesture)
            Dispatcher.BeginInvoke(() => WorkflowScroll.ScrollToEnd());
        if (e.PropertyName != nameof(MainViewModel.ShowGestureModel))
            return;
        if (_vm.ShowGestureModel)
        {
            // An existing stage is reused and only unpaused.
            if (_stage == null)
            {
                _stage = new AvatarStage { Mode = "studio", Runtime = _vm.Runtime };
                ModelPreviewHost.Content = _stage;
            }
            _stage.SetPaused(false);
        }
        else
        {
            // Disposing and clearing the field means the next true value builds a fresh stage.
            _stage?.Dispose();
            _stage = null;
            ModelPreviewHost.Content = null;
        }
    }
}
