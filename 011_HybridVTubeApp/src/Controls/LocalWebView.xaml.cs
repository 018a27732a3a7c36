/*
 * Hosts a WebView2 page that either renders the avatar or, in "camera" mode, runs camera tracking,
 * and links it to the app runtime through {type, payload} JSON messages. Initialize builds the
 * browser lazily. It maps the bundled renderer folder and the models folder to virtual hosts,
 * cancels navigation and answers requests outside them with 403, subscribes to runtime events, and
 * then navigates. Post calls are dropped until the page answers "ready". OnMessage then resends
 * the model, config, language or camera start the page missed. Dispose and a failed initialization
 * both go through ReleaseWebView, which unsubscribes from events and disposes the browser.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using HybridVTube.App.Services;
using HybridVTube.Core;
using HybridVTube.Models;
using Microsoft.Web.WebView2.Core;

namespace HybridVTube.App.Controls;

public sealed partial class LocalWebView : ContentControl, System.IDisposable
{
    private Microsoft.Web.WebView2.Wpf.WebView2? _web;
    /// <summary>
    /// _ready is set only by the page's "ready" message and cleared in ReleaseWebView.
    /// _initializing stops Loaded and IsVisibleChanged from starting overlapping async Initialize
    /// calls.
    /// </summary>
    private AppRuntime? _runtime; private bool _ready, _active = true, _initializing, _disposed;
    /// <summary>
    /// Window start and counter for the 240-messages-per-second limit in OnMessage.
    /// </summary>
    private DateTime _lastMessage; private int _messageCount;
    public static readonly DependencyProperty ModeProperty = DependencyProperty.Register(nameof(Mode), typeof(string), typeof(LocalWebView), new PropertyMetadata("preview"));
    public string Mode { get => (string)GetValue(ModeProperty); set => SetValue(ModeProperty, value); }
    public AppRuntime? Runtime { get; set; }
    /// <summary>
    /// Camera mode is never sent "active". Other modes are told they are active only when the flag
    /// is set and the control is visible, so SetActive(true) on a hidden view posts false.
    /// </summary>
    public void SetActive(bool active) { _active = active; if (Mode != "camera") Post("active", active && IsVisible); }
    /// <summary>
    /// Last camera start payload, kept so the "ready" handler can resend a start that was posted
    /// before the page could receive it.
    /// </summary>
    private object? _pendingStart;
    public bool IsReady => _ready;
    public int LoadedLayerCount { get; private set; }
    public JsonElement? AnimationAudit { get; private set; }
    public void AuditAnimation() => Post("animationAudit");
    public JsonElement? Diagnostics { get; private set; }
    public bool TrackerSelfTestPassed { get; private set; }
    public JsonElement? BodySelfTest { get; private set; }
    public event System.Action<JsonElement>? Devices;

    /// <summary>
    /// Becoming visible retries Initialize, which returns at once if the browser already exists.
    /// For non-camera modes, a visible Live2D model is sent again because SendModel releases Live2D
    /// models while hidden, and "active" is posted again to match visibility.
    /// </summary>
    public LocalWebView() { Loaded += (_, _) => Initialize(); IsVisibleChanged += (_, _) => { if (IsVisible && !_disposed) Initialize(); if (Mode == "camera") return; if (IsVisible && _runtime?.Model?.Type == ModelType.Live2D) SendModel(); Post("active", _active && IsVisible); }; }
    async void Initialize()
    {
        // Non-camera views wait until they are visible, while camera views build even when hidden.
        if (_web is not null || _initializing || _disposed || (!IsVisible && Mode != "camera")) return;
        // Runtime is read once here. A null Runtime leaves the control empty, and a later Loaded
        // or visibility change tries again.
        _initializing = true; _runtime = Runtime; if (_runtime is null) { _initializing = false; return; }
        try
        {
        try
        {
            // Probing the installed browser version lets a missing WebView2 runtime surface as
            // WebView2RuntimeNotFoundException, which the first catch handles.
            _ = CoreWebView2Environment.GetAvailableBrowserVersionString();
            string webRoot = Path.Combine(AppContext.BaseDirectory, "VtubeWeb");
            if (!File.Exists(Path.Combine(webRoot, "renderer.js"))) throw new FileNotFoundException("Local renderer files are missing. Run npm run build in HybridVTube.Renderer, then rebuild the app.");
            // The background flags keep the page's timers and rendering running while the window
            // is hidden or covered. The GPU is disabled only when hardware acceleration is off in
            // settings.
            var options = new CoreWebView2EnvironmentOptions("--disable-background-timer-throttling --disable-renderer-backgrounding --disable-backgrounding-occluded-windows" + (_runtime.Settings.HardwareAcceleration ? "" : " --disable-gpu"));
            // Browser user data is stored under the repository root's Cache folder.
            var env = await CoreWebView2Environment.CreateAsync(null, System.IO.Path.Combine(_runtime.Repository.Root, "Cache", "WebView2"), options);
            // Dispose can run during any await, so each resume checks _disposed before touching
            // the control.
            if (_disposed) return; _web = new Microsoft.Web.WebView2.Wpf.WebView2 { DefaultBackgroundColor = System.Drawing.Color.FromArgb(255, 21, 25, 29) }; Content = _web;
            await _web.EnsureCoreWebView2Async(env); if (_disposed) return;
            var core = _web.CoreWebView2; core.SetVirtualHostNameToFolderMapping("app.hyvtube.local", webRoot, CoreWebView2HostResourceAccessKind.Allow);
            core.SetVirtualHostNameToFolderMapping("models.hyvtube.local", _runtime.Repository.ModelsPath, CoreWebView2HostResourceAccessKind.Allow);
            core.Settings.AreDefaultContextMenusEnabled = false; core.Settings.AreDevToolsEnabled = false; core.Settings.IsStatusBarEnabled = false; core.Settings.IsZoomControlEnabled = false; core.Settings.AreBrowserAcceleratorKeysEnabled = false;
            // Navigation is allowed only within the app virtual host, compared ordinally.
            core.NavigationStarting += (_, e) => { if (!e.Uri.StartsWith("https://app.hyvtube.local/", System.StringComparison.Ordinal)) e.Cancel = true; };
            core.NewWindowRequested += (_, e) => e.Handled = true; core.DownloadStarting += (_, e) => e.Cancel = true;
            // Camera access is granted only to the camera-mode view, while the runtime is running
            // with the camera enabled, for a request from the app host. Every other permission
            // request is denied.
            core.PermissionRequested += (_, e) => e.State = Mode == "camera" && _runtime.Running && _runtime.UseCamera && e.PermissionKind == CoreWebView2PermissionKind.Camera && e.Uri.StartsWith("https://app.hyvtube.local/", System.StringComparison.Ordinal) ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
            core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
            // Every request passes through this filter. Blob and data URIs and the app host pass.
            // On the models host, a path passes if ModelRepository.IsImage accepts it, or if
            // Live2DCatalog.SafeFile accepts it with its first segment removed ("/a/b/c.png" is
            // checked as "b/c.png"). Anything else gets a plain-text 403 response.
            core.WebResourceRequested += (_, e) => { var uri = new Uri(e.Request.Uri); bool approvedImage = uri.Host == "models.hyvtube.local" && (ModelRepository.IsImage(uri.AbsolutePath) || Live2DCatalog.SafeFile(string.Join('/', uri.AbsolutePath.TrimStart('/').Split('/').Skip(1)))); if (!(uri.Scheme is "blob" or "data" || uri.Host == "app.hyvtube.local" || approvedImage)) e.Response = core.Environment.CreateWebResourceResponse(null, 403, "External requests are blocked", "Content-Type: text/plain"); };
            core.WebMessageReceived += OnMessage; core.ProcessFailed += (_, e) => _runtime.Report("WebView2 process stopped: " + e.ProcessFailedKind + ". Close and reopen the preview, or restart the app.");
            // ReleaseWebView removes these handlers again. Only camera mode listens for face
            // tracker requests.
            _runtime.ModelChanged += SendModel; _runtime.FrameChanged += SendFrame; _runtime.ConfigChanged += SendConfig; _runtime.RendererCommand += SendCommand; if (Mode == "camera") _runtime.Face.Requested += CameraRequest;
            Localization.LanguageChanged += SendLanguage; core.Navigate("https://app.hyvtube.local/" + (Mode == "camera" ? "camera.html" : "index.html"));
        }
        catch (Microsoft.Web.WebView2.Core.WebView2RuntimeNotFoundException)
        {
            // Shows install guidance in place of the browser and reports the missing runtime.
            Content = new TextBlock { Text = "Microsoft Edge WebView2 Runtime is missing. Install the Evergreen x64 Runtime from developer.microsoft.com/microsoft-edge/webview2, then restart.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(24) }; _runtime.Report("WebView2 Runtime missing. See README prerequisites.");
        }
        catch (System.Exception ex)
        {
            // After disposal the error is ignored, since ReleaseWebView has already run.
            if (_disposed) return;
            // Tears down any partly built browser and its event handlers, then shows the error
            // text. Because _web returns to null, a later visibility change can try again.
            ReleaseWebView(); Content = new TextBlock { Text = ex.Message, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(24) }; _runtime.Report("Preview initialization failed: " + ex.Message);
        }
        }
        finally { _initializing = false; }
    }
    /// <summary>
    /// Messages sent before "ready" or after disposal are dropped, not queued.
    /// </summary>
    private void Post(string type, object? payload = null) { if (_ready && !_disposed) _web?.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(new { type, payload }, HybridVTube.Core.Json.Options)); }
    /// <summary>
    /// Resetting LoadedLayerCount and Diagnostics clears values left from the previous model until
    /// the page reports again. A hidden view releases a Live2D model instead of loading it. The
    /// studio view sends a clone with a Live2D texture size of 2048, which leaves the runtime's
    /// model unchanged.
    /// </summary>
    private void SendModel() { if (Mode == "camera" || _runtime?.Model is null) return; LoadedLayerCount = 0; Diagnostics = null; if (_runtime.Model.Type == ModelType.Live2D && !IsVisible) { Post("releaseModel"); return; } var m = _runtime.Model; if (Mode == "studio") { m = HybridVTube.Core.Json.Clone(m); if (m.Live2D is not null) m.Live2D.TextureSize = 2048; } Post("model", m); }
    /// <summary>
    /// Frames go out only while the view is visible and active.
    /// </summary>
    private void SendFrame(AvatarFrame f) { if (Mode != "camera" && IsVisible && _active) Post("frame", f); }
    /// <summary>
    /// Output mode takes background, flip, avatar visibility, scale and fps from output settings.
    /// Other modes get a transparent background, scale 1, branding as the runtime sets it, and 60
    /// fps under "Quality" performance, otherwise 30.
    /// </summary>
    private void SendConfig() { if (Mode == "camera" || _runtime is null) return; var output = _runtime.Settings.Output; Post("config", new { isOutput = Mode == "output", showBranding = Mode != "output" && _runtime.PreviewBranding, lockPosition = output.LockPosition, background = Mode == "output" ? output.Background : "transparent", flip = Mode == "output" && output.Flip, showAvatar = Mode != "output" || output.ShowAvatar, scale = Mode == "output" ? output.Scale : 1, presentation = _runtime.Model?.Presentation ?? new ModelPresentation(), fps = Mode == "output" ? output.Fps : (_runtime.Settings.Performance == "Quality" ? 60 : 30) }); }
    private void SendCommand(string type, object? data) { if (Mode != "camera") Post(type, data); }
    /// <summary>
    /// For "start", the capture size follows the performance setting. Custom clamps the configured
    /// size to 160–1920 by 120–1080, Quality uses 1280×720, Eco uses 640×360, and anything else
    /// uses 640×480. Body tracking runs at 8, 15 or 12 fps for Eco, Quality or anything else. All
    /// other request types pass through unchanged.
    /// </summary>
    private void CameraRequest(string type, object? data) { if (_runtime is null) return; if (type == "start") { _pendingStart = data; bool eco = _runtime.Settings.Performance == "Eco", quality = _runtime.Settings.Performance == "Quality", custom = _runtime.Settings.Performance == "Custom"; Post("start", new { data, faceMode = _runtime.Settings.FaceSelection, width = custom ? Math.Clamp(_runtime.Settings.CameraWidth, 160, 1920) : quality ? 1280 : 640, height = custom ? Math.Clamp(_runtime.Settings.CameraHeight, 120, 1080) : quality ? 720 : eco ? 360 : 480, requestedFps = _runtime.DesiredCameraFps, mirror = _runtime.Mirror, upperBody = _runtime.Settings.Tracking.UpperBodyEnabled, bodyFps = eco ? 8 : quality ? 15 : 12 }); } else Post(type, data); }
    /// <summary>
    /// Messages from the page are {type, payload} JSON. The view keeps its own ("ready", "layers"
    /// {count}, "devices" {cameras: [{id, name}]}, "animationAudit", "diagnostics", "selftest"
    /// {passed}, "selftestBody") and hands the rest to
    /// the runtime (face, body, bodyState, preview, live2dStatus, live2dParameters, placement,
    /// outputMove, fps, error). More than 240 messages in one second are dropped. On "ready" the
    /// page gets what it missed: model, config and language, or the device list and the camera start
    /// while the camera is wanted (a start asked before the page was ready or before this view
    /// existed, as on switching to a Live2D model while running, uses the chosen camera).
    /// </summary>
    private void OnMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        if (_disposed || _runtime is null) return;
        var now = DateTime.UtcNow;
        // Fixed one-second windows: a window opens with the first message after the previous one
        // has run out.
        if (now - _lastMessage > TimeSpan.FromSeconds(1)) { _lastMessage = now; _messageCount = 0; }
        // Messages are counted before parsing, so unparseable ones also use up the budget. The
        // 241st message in a window and any after it are ignored.
        if (++_messageCount > 240) return;
        JsonElement message;
        try { message = JsonSerializer.Deserialize<JsonElement>(e.WebMessageAsJson); } catch (JsonException) { return; }
        if (message.ValueKind != JsonValueKind.Object || !message.TryGetProperty("type", out var typeElement) || typeElement.GetString() is not { } type) return;
        // A missing payload becomes a default JsonElement of kind Undefined.
        var payload = message.TryGetProperty("payload", out var p) ? p : default;
        switch (type)
        {
            case "ready":
                _ready = true;
                // The camera start uses the pending payload, or falls back to the camera id in
                // settings.
                if (Mode == "camera") { RefreshDevices(); if (_runtime.Running && _runtime.UseCamera) CameraRequest("start", _pendingStart ?? _runtime.Settings.CameraId); }
                else { SendConfig(); SendModel(); SetActive(_active); }
                SendLanguage();
                break;
            case "layers": LoadedLayerCount = payload.GetProperty("count").GetInt32(); break;
            case "devices": Devices?.Invoke(payload); break;
            case "animationAudit": AnimationAudit = payload; break;
            case "diagnostics": Diagnostics = payload; break;
            case "selftest": TrackerSelfTestPassed = payload.GetProperty("passed").GetBoolean(); break;
            case "selftestBody": BodySelfTest = payload; break;
            // Any other type is passed to the runtime unchanged.
            default: _runtime.Receive(type, payload); break;
        }
    }
    public void RefreshDevices() => Post("devices");
    private void SendLanguage() => Post("language", new { lang = Localization.Language, text = Localization.Strings });
    public void QueryDiagnostics() => Post("diagnostics");
    public void TestTracker() => Post("selftest");
    /// <summary>
    /// Clearing BodySelfTest lets callers wait for the page's "selftestBody" reply to fill it. An
    /// image file is sent as base64, otherwise the payload is null.
    /// </summary>
    public void TestBodyTracker(string? imageFile = null) { BodySelfTest = null; Post("selftestBody", imageFile is null ? null : System.Convert.ToBase64String(System.IO.File.ReadAllBytes(imageFile))); }
    internal async Task DragCanvasForTestAsync(double x1, double y1, double x2, double y2)
    {
        var core = _web?.CoreWebView2 ?? throw new System.InvalidOperationException("Renderer is not initialized.");
        // Invariant culture keeps a decimal point whatever the locale, so 1.5 is written as "1.5",
        // never "1,5".
        static string v(double value) => value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Simulates a drag on the window: press at the first point, move to the second, and
        // release there.
        string script = "window.dispatchEvent(new PointerEvent('pointerdown'," + "{clientX:" + v(x1) + ",clientY:" + v(y1) + ",button:0,buttons:1}));" +
            "window.dispatchEvent(new PointerEvent('pointermove'," + "{clientX:" + v(x2) + ",clientY:" + v(y2) + ",button:0,buttons:1}));" +
            "window.dispatchEvent(new PointerEvent('pointerup'," + "{clientX:" + v(x2) + ",clientY:" + v(y2) + ",button:0,buttons:0}));";
        await core.ExecuteScriptAsync(script);
    }
    /// <summary>
    /// Writes a PNG snapshot of the current view to path, replacing any existing file.
    /// </summary>
    public async Task CaptureAsync(string path) { if (_web?.CoreWebView2 is null) throw new InvalidOperationException("Preview is not initialized."); await using var file = File.Create(path); await _web.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, file); }
    public async Task<string?> CapturePortraitAsync()
    {
        // Returns null until the page has reported loaded layers.
        if (_disposed || _web?.CoreWebView2 is null || LoadedLayerCount == 0) return null;
        // The script samples every second pixel of a copy of the first canvas to find the bounding
        // box of pixels with alpha above 64. It takes a square whose side is the box width capped
        // at 0.38 of its height (at least 32), centered horizontally and starting 3 pixels above
        // the top. That square is drawn onto a 192-pixel canvas over a solid fill and returned as
        // a PNG data URL. For example, a 400×1000 box gives a side of min(400, 380) = 380.
        return JsonSerializer.Deserialize<string>(await _web.CoreWebView2.ExecuteScriptAsync("(()=>{const c=document.querySelector('canvas');if(!c||!c.width||!c.height)return null;\nconst s=document.createElement('canvas');s.width=c.width;s.height=c.height;const x=s.getContext('2d');x.drawImage(c,0,0);\nconst p=x.getImageData(0,0,s.width,s.height).data;let l=s.width,r=0,t=s.height,b=0;\nfor(let y=0;y<s.height;y+=2)for(let i=0;i<s.width;i+=2)if(p[(y*s.width+i)*4+3]>64){l=Math.min(l,i);r=Math.max(r,i);t=Math.min(t,y);b=Math.max(b,y);}\nif(r<=l||b<=t)return null;const side=Math.max(32,Math.min(r-l,(b-t)*.38)),left=(l+r-side)/2;\nconst o=document.createElement('canvas');o.width=o.height=192;const q=o.getContext('2d');q.fillStyle='#173442';q.fillRect(0,0,192,192);q.drawImage(c,left,Math.max(0,t-3),side,side,0,0,192,192);return o.toDataURL('image/png');})()"));
    }
    public void Dispose()
    {
        // Repeated calls do nothing.
        if (_disposed) return; _disposed = true;
        ReleaseWebView();
    }
    private void ReleaseWebView()
    {
        // Removing a handler that was never added has no effect, so this also serves after an
        // initialization that failed partway.
        Localization.LanguageChanged -= SendLanguage;
        if (_runtime is not null) { _runtime.ModelChanged -= SendModel; _runtime.FrameChanged -= SendFrame; _runtime.ConfigChanged -= SendConfig; _runtime.RendererCommand -= SendCommand; _runtime.Face.Requested -= CameraRequest; }
        // Clearing _ready turns later Post calls into no-ops until a new page reports ready.
        _ready = false; _web?.Dispose(); _web = null;
    }
}
