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
    /// <summary>
    /// The toolkit's source generator turns each field into a PascalCase property that raises
    /// PropertyChanged. Bindings and code must go through that property, because assigning the
    /// field directly skips change notification.
    /// </summary>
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
    [ObservableProperty] private double voice = 0.3;
    [ObservableProperty] private double mouth;
    [ObservableProperty] private double tilt;
    [ObservableProperty] private double smile;
    [ObservableProperty] private bool blink;
    [ObservableProperty] private double voiceMeter;
    /// <summary>
    /// The starting value comes from Phase3Constants, so changing that constant also changes this
    /// startup value.
    /// </summary>
    [ObservableProperty] private double loudThreshold = Phase3Constants.DefaultLoudThreshold;
    /// <summary>
    /// This starts at 100 while voice starts at 0.3, so the two values do not share one scale.
    /// </summary>
    [ObservableProperty] private double effectIntensity = 100;
    [ObservableProperty] private double placementScale = 1.4;
    [ObservableProperty] private string message = "點『啟動小螢幕』開始。";
    [ObservableProperty] private string stateLabel = "大螢幕在 · 大聲對出字畫面";
    [ObservableProperty] private string inputStatus = "輸入：鍵盤/GamePad 就緒";
    [ObservableProperty] private string playbackStatus = "等大螢幕或測試動作。";
    [ObservableProperty] private string telemetry = "M 0.0 T 0.0 S 0.0";
    [ObservableProperty] private string gestureKind = "mouth";
    [ObservableProperty] private Live2DAction gestureTarget = Live2DAction.Catchphrase;
    /// <summary>
    /// Null means no learned gesture is selected, so readers must check it before use.
    /// </summary>
    [ObservableProperty] private LearnedGesture? selectedGesture;
    [ObservableProperty] private double recordSeconds = 2;
    [ObservableProperty] private bool gestureOpen;
    [ObservableProperty] private bool trackingOpen;
    [ObservableProperty] private string calibrationStatus = "曲面：角落對準家附帶的 QR 圖。";
    [ObservableProperty] private string gestureStatus = "動作學習：預設偵測口型開合。";
    [ObservableProperty] private double recordingProgress;
    [ObservableProperty] private double matchScore;
    [ObservableProperty] private bool canSaveGesture;
    [ObservableProperty] private bool canRecordGesture;
}
