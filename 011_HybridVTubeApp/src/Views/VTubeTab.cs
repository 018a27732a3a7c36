/*
 * Shows the avatar in a borderless output window and in the main tab. OutputWindow takes its size,
 * topmost flag and lock from the runtime's output settings, and hooks native messages so the whole
 * surface can be dragged unless it is locked. TextPrompt is a modal dialog with one text field.
 * VTubeTab pauses the preview while the gesture workspace is open, keeps a hidden camera view for
 * Live2D models, captures missing expression-button portraits from renderer status, and maps
 * function and numpad keys to hotkeys.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Text.Json;
using Microsoft.Win32;
using HybridVTube.Core;
using HybridVTube.App.ViewModels;
using HybridVTube.Models;
using System.Windows.Controls;
using HybridVTube.App.Controls;
using HybridVTube.App.Services;

namespace HybridVTube.App.Views;

public sealed class OutputWindow : Window
{
    private readonly AppRuntime _runtime;
    public AvatarStage Stage { get; } = new() { Mode = "output" };
    public OutputWindow(AppRuntime runtime)
    {
        _runtime = runtime;
        Stage.Runtime = runtime;
        Title = "HYBIRD VTUBE - Output";
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.CanResizeWithGrip;
        MinWidth = 160;
        MinHeight = 160;
        Content = Stage;
        // The native window handle exists only once SourceInitialized fires, so the message hook
        // is attached there rather than in the constructor.
        SourceInitialized += (_, _) => HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)?.AddHook(Hook);
        _runtime.OutputMoveRequested += Move;
        _runtime.FrameChanged += UpdateVisibility;
        // Unsubscribing on close stops the runtime from calling into a closed window.
        Closed += (_, _) =>
        {
            _runtime.OutputMoveRequested -= Move;
            _runtime.FrameChanged -= UpdateVisibility;
            Stage.Dispose();
        };
        Stage.Visibility = _runtime.Running ? Visibility.Visible : Visibility.Hidden;
        Apply();
    }
    private void UpdateVisibility(AvatarFrame frame) =>
        Stage.Visibility = _runtime.Running ? Visibility.Visible : Visibility.Hidden;
    public void Apply()
    {
        var s = _runtime.Settings.Output;
        // Sizes are clamped to 160–3840 by 160–2160, so a stored width of 100 becomes 160 and one
        // of 5000 becomes 3840, which matches the minimum size set in the constructor.
        Width = Math.Clamp(s.Width, 160, 3840); Height = Math.Clamp(s.Height, 160, 2160);
        // Locking removes the resize grip, and Hook also blocks moves and resizes that come from
        // the system menu or keyboard.
        Topmost = s.AlwaysOnTop; ResizeMode = s.LockPosition ? ResizeMode.NoResize : ResizeMode.CanResizeWithGrip;
        _runtime.Configure();
    }
    private void Move(int hit)
    {
        // Unless locked, this releases mouse capture and sends WM_NCLBUTTONDOWN with the given
        // hit-test code, so Windows runs its own move or resize loop.
        if (_runtime.Settings.Output.LockPosition) return;
        ReleaseCapture(); GetCursorPos(out var p);
        // The cursor's screen position is packed with x in the low 16 bits and y in the high 16
        // bits, so x 300 and y 200 give 0x00C8012C.
        SendMessage(new WindowInteropHelper(this).Handle, 0xA1, new IntPtr(hit), new IntPtr((p.X & 0xFFFF) | ((p.Y & 0xFFFF) << 16)));
    }
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool ReleaseCapture();
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern nint SendMessage(nint hwnd, int msg, nint w, nint l);
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool GetCursorPos(out NativePoint point);
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)] private struct NativePoint { public int X, Y; }
    private nint Hook(nint hwnd, int message, nint wParam, nint lParam, ref bool handled)
    {
        // While locked, WM_SYSCOMMAND with SC_MOVE or SC_SIZE is swallowed; the low four bits of
        // wParam are masked off because Windows uses them internally.
        if (_runtime.Settings.Output.LockPosition && message == 0x0112 && (wParam.ToInt64() & 0xFFF0) is 0xF010 or 0xF000) { handled = true; return 0; }
        // Every hit test reports the caption area, so any point of the window can be dragged while
        // unlocked; only the 16 px resize grip in the bottom-right corner reports HTBOTTOMRIGHT.
        if (message == 0x0084 && !_runtime.Settings.Output.LockPosition)
        {
            handled = true;
            // lParam carries screen coordinates as signed 16-bit values, so the short casts keep
            // negative positions on monitors left of or above the primary one.
            var point = PointFromScreen(new Point((short)(lParam.ToInt64() & 0xFFFF), (short)((lParam.ToInt64() >> 16) & 0xFFFF)));
            return new IntPtr(point.X >= ActualWidth - 16 && point.Y >= ActualHeight - 16 ? 17 : 2);
        }
        return 0;
    }
}

public static class TextPrompt
{
    /// <summary>
    /// Returns the edited text when Save is pressed, or null if the dialog is closed any other way.
    /// </summary>
    public static string? Show(string title, string value)
    {
        var dialog = new Window
        {
            Title = title, Width = 440, MinHeight = 240, SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = Application.Current.MainWindow,
            ResizeMode = ResizeMode.NoResize
        };
        dialog.Resources.MergedDictionaries.Add(new() { Source = new("/HybridVTube;component/Themes/Studio.xaml", 
            UriKind.Relative) });
        var panel = new StackPanel { Margin = new(22) };
        panel.Children.Add(new TextBlock { Text = title, Margin = new(0, 0, 0, 12) });
        var input = new TextBox { Text = value, MaxLength = 120 };
        panel.Children.Add(input);
        var save = new Button { Content = Localization.Get("save"), Style = (Style)dialog.FindResource("PositiveAction"), 
            IsDefault = true, HorizontalAlignment = HorizontalAlignment.Center, Margin = new(0, 12, 0, 0) };
        // Setting DialogResult on a modal window closes it and makes ShowDialog return true, and
        // IsDefault lets Enter do the same.
        save.Click += (_, _) => dialog.DialogResult = true;
        panel.Children.Add(save); dialog.Content = panel;
        dialog.Loaded += (_, _) => { input.Focus(); input.SelectAll(); };
        return dialog.ShowDialog() == true ? input.Text : null;
    }
}

public partial class VTubeTab : UserControl, IDisposable
{
    public MainViewModel ViewModel { get; }
    public LocalWebView? CameraView { get; private set; }
    public GestureStudioWindow? GestureWorkspace { get; private set; }
    private bool _previousPreviewPause;
    /// <summary>
    /// A second open request only activates the existing window. The first open remembers the
    /// current pause state and pauses the preview; on close that state is restored and GestureOpen
    /// is cleared so the view model matches the closed window.
    /// </summary>
    private void SyncGestureWorkspace(bool open)
    {
        if (!open) { GestureWorkspace?.Close(); return; }
        if (GestureWorkspace is not null) { GestureWorkspace.Activate(); return; }
        _previousPreviewPause = ViewModel.PreviewPaused;
        ViewModel.PreviewPaused = true;
        GestureWorkspace = new(ViewModel) { Owner = Window.GetWindow(this) };
        GestureWorkspace.Closed += (_, _) =>
        {
            GestureWorkspace = null;
            ViewModel.PreviewPaused = _previousPreviewPause;
            ViewModel.GestureOpen = false;
        };
        GestureWorkspace.Show();
    }

    /// <summary>
    /// Incremented for every new expression status; a capture still waiting compares against it to
    /// see whether it was overtaken.
    /// </summary>
    private int _portraitRequest;
    private bool _portraitBusy;

    public VTubeTab(MainViewModel vm)
    {
        ViewModel = vm; DataContext = vm; InitializeComponent(); Stage.Runtime = vm.Runtime;
        vm.Runtime.Live2DMessage += CaptureActionPortrait;
        vm.GestureWorkspaceRequested += SyncGestureWorkspace;
        vm.CameraAvailabilityChanged += SyncCamera;
        vm.PreviewPauseChanged += OnPreviewPauseChanged;
        IsVisibleChanged += (_, _) => UpdatePause();
        PreviewKeyDown += HandleActionKey;
        SyncCamera();
    }

    private string _portraitState = "";

    /// <summary>
    /// When the renderer reports exactly one active expression whose quick button has no picture
    /// yet, the preview is captured as that button's portrait once the expression has settled.
    /// A newer status cancels a capture still waiting; one capture runs at a time.
    /// </summary>
    private async void CaptureActionPortrait(string type, JsonElement payload)
    {
        if (type != "live2dStatus" || !payload.TryGetProperty("expressions", out var expressions)) return;
        var active = expressions.EnumerateArray().Select(e => e.GetString()).ToArray();
        var state = string.Join('|', active);
        if (state == _portraitState) return;
        _portraitState = state;
        var request = ++_portraitRequest;
        // A status that arrives while busy is dropped rather than queued, so its expression is not
        // retried until the active expressions change and come back to it. The pattern also
        // requires a matching quick button whose Portrait is still null.
        if (_portraitBusy || active.Length != 1 || ViewModel.QuickExpressions.FirstOrDefault(q => q.Action.File == active[0]) is not { Portrait: null } item) return;
        _portraitBusy = true;
        try
        {
            await Task.Delay(600);
            // After the delay, the capture is abandoned if a newer status arrived, if the stage
            // has no web view, or if the capture returns no data URL.
            if (request != _portraitRequest || Stage.WebView is not { } web || await web.CapturePortraitAsync() is not { } url) return;
            item.Portrait = MainViewModel.DataUrlImage(url);
        }
        catch (Exception exception) { ViewModel.Runtime.Report(exception.Message); }
        finally { _portraitBusy = false; }
    }

    /// <summary>
    /// The hidden 1×1 camera view exists only while a Live2D model is loaded. It is created once,
    /// reports camera devices to the view model, and is disposed and removed otherwise.
    /// </summary>
    private void SyncCamera()
    {
        if (!ViewModel.IsLive2DModel)
        {
            if (CameraView is { } view) { view.Dispose(); CameraOverlay.Children.Remove(view); CameraView = null; }
            return;
        }
        if (CameraView is not null) return;
        CameraView = new() { Mode = "camera", Width = 1, Height = 1, Runtime = ViewModel.Runtime };
        CameraView.Devices += ViewModel.SetCameras;
        CameraOverlay.Children.Add(CameraView);
    }
    private void OnPreviewPauseChanged(bool paused) => UpdatePause();
    public void UpdatePause()
    {
        // The stage pauses when the tab is hidden, when the user has paused the preview, or when
        // the containing window is minimized.
        Stage.SetPaused(!IsVisible || ViewModel.PreviewPaused ||
            Window.GetWindow(this)?.WindowState == WindowState.Minimized);
    }
    public void Dispose()
    {
        // Detaches the four handlers the constructor added to the view model and runtime, then
        // closes the camera preview and workspace and disposes both web views.
        ViewModel.Runtime.Live2DMessage -= CaptureActionPortrait;
        ViewModel.GestureWorkspaceRequested -= SyncGestureWorkspace;
        ViewModel.CameraAvailabilityChanged -= SyncCamera;
        ViewModel.PreviewPauseChanged -= OnPreviewPauseChanged; ViewModel.CameraPreviewOpen = false;
        GestureWorkspace?.Close(); CameraView?.Dispose(); Stage.Dispose();
    }

    internal void HandleActionKey(object sender, KeyEventArgs e)
    {
        // Keys already handled, or typed into a text box or combo box, are left alone so hotkeys
        // do not take text input.
        if (e.Handled || Keyboard.FocusedElement is TextBox or ComboBox) return;
        // F1–F4 and NumPad0–NumPad9 are passed on by enum name, such as "F2" or "NumPad7", and
        // marked handled.
        if (e.Key is >= Key.F1 and <= Key.F4 or >= Key.NumPad0 and <= Key.NumPad9)
        {
            ViewModel.Hotkey(e.Key.ToString()); e.Handled = true;
        }
    }

    private void AddMenu(object sender, RoutedEventArgs e) => ViewModel.AddOpen = !ViewModel.AddOpen;
    private void OptionsMenu(object sender, RoutedEventArgs e) => ViewModel.OptionsOpen = !ViewModel.OptionsOpen;
    private void LibraryMenu(object sender, RoutedEventArgs e) => ViewModel.LibraryOpen = !ViewModel.LibraryOpen;
    private void TrackingMenu(object sender, RoutedEventArgs e) => ViewModel.TrackingOpen = !ViewModel.TrackingOpen;
    private void ActionsMenu(object sender, RoutedEventArgs e) => ViewModel.ActionsOpen = !ViewModel.ActionsOpen;
    private void EffectChanged(object sender, RoutedEventArgs e) => ViewModel.Runtime.Touch();
    private void GestureEnabledChanged(object sender, RoutedEventArgs e) => ViewModel.SaveGestureSettingsCommand.Execute(null);
    private void CameraPreviewMenu(object sender, RoutedEventArgs e) => ViewModel.CameraPreviewOpen = !ViewModel.CameraPreviewOpen;
    private void HelpMenu(object sender, RoutedEventArgs e) => ViewModel.HelpOpen = !ViewModel.HelpOpen;
    private void AutoTab(object sender, RoutedEventArgs e) => ViewModel.ManualActions = false;
    private void ManualTab(object sender, RoutedEventArgs e) => ViewModel.ManualActions = true;
}
