/*
 * Holds the main view model's bindable state as private fields. For each [ObservableProperty]
 * field, the CommunityToolkit source generator emits a public property with the name capitalised
 * (running becomes Running) that raises PropertyChanged only when the value actually changes.
 * Views bound to these properties update through that notification.
 */
using System.Net.Http;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using HybridVTube.Core;
using HybridVTube.Models;
using HybridVTube.Tracking;
using Microsoft.Web.WebView2.Core;

namespace HybridVTube.App.ViewModels;

public partial class MainViewModel : ObservableObject
{
    [ObservableProperty] private bool running;
    [ObservableProperty] private bool muted;
    [ObservableProperty] private bool previewPaused;
    [ObservableProperty] private bool optionsOpen;
    [ObservableProperty] private bool addOpen;
    [ObservableProperty] private bool libraryOpen;
    [ObservableProperty] private bool actionsOpen;
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private bool outputOpen;
    [ObservableProperty] private bool expressionActive;
    [ObservableProperty] private bool simulation;
    /// <summary>
    /// Starts at 0.3. Every other field here takes its type's default: false, 0 or null.
    /// </summary>
    [ObservableProperty] private double voice = 0.3;
    [ObservableProperty] private double mouth;
    [ObservableProperty] private double tilt;
    [ObservableProperty] private double smile;
    [ObservableProperty] private bool blink;
    [ObservableProperty] private double voiceMeter;
    /// <summary>
    /// Nullable reference fields start as null and stay so until something assigns them.
    /// </summary>
    [ObservableProperty] private Live2DAction? gestureTarget;
    [ObservableProperty] private LearnedGesture? selectedGesture;
    [ObservableProperty] private bool gestureOpen;
    [ObservableProperty] private bool trackingOpen;
    [ObservableProperty] private double recordingProgress;
    [ObservableProperty] private double matchScore;
    [ObservableProperty] private bool canSaveGesture;
    [ObservableProperty] private bool canRecordGesture;
}
