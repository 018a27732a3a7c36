using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using CybeRia.Infrastructure;
using CybeRia.Wpf.Services;
using Microsoft.Web.WebView2.Core;

namespace CybeRia.Wpf.Controls;

/// <summary>
/// The overlay preview: a WebView2 that shows the hosted overlay page at Address (a widget address
/// with ?preview=1) and posts it {key, state, overrides}: the runtime's preview state, a dialog's
/// unsaved edits (OverridesJson) and the dialog's SnapshotKey; again on each OverlayPreviewChanged
/// and each change of the edits. Media the state names under /media/ resolve on the page's origin
/// through ResolvePreviewMedia, as the page cannot fetch them. The browser lives while the control
/// is loaded; the page's wheel turns scroll the view around it.
/// </summary>
public sealed class OverlayPreview : ContentControl
{
    public static readonly DependencyProperty AddressProperty =
        DependencyProperty.Register(nameof(Address), typeof(string), typeof(OverlayPreview),
            new PropertyMetadata("", (target, _) => ((OverlayPreview)target).Navigate()));

    public static readonly DependencyProperty RuntimeProperty =
        DependencyProperty.Register(nameof(Runtime), typeof(AppRuntime), typeof(OverlayPreview),
            new PropertyMetadata(null, (target, _) => ((OverlayPreview)target).Initialize()));

    public static readonly DependencyProperty SnapshotKeyProperty =
        DependencyProperty.Register(nameof(SnapshotKey), typeof(string), typeof(OverlayPreview),
            new PropertyMetadata("", (target, _) => ((OverlayPreview)target).Refresh()));

    public static readonly DependencyProperty OverridesJsonProperty =
        DependencyProperty.Register(nameof(OverridesJson), typeof(string), typeof(OverlayPreview),
            new PropertyMetadata("", (target, _) => ((OverlayPreview)target).Refresh()));

    private Microsoft.Web.WebView2.Wpf.WebView2? _web;
    private AppRuntime? _runtime;
    private bool _ready, _initializing;
    private int _pending;

    public string Address { get => (string)GetValue(AddressProperty); set => SetValue(AddressProperty, value); }
    public AppRuntime? Runtime { get => (AppRuntime?)GetValue(RuntimeProperty); set => SetValue(RuntimeProperty, value); }
    public string SnapshotKey { get => (string)GetValue(SnapshotKeyProperty); set => SetValue(SnapshotKeyProperty, value); }
    public string OverridesJson { get => (string)GetValue(OverridesJsonProperty); set => SetValue(OverridesJsonProperty, value); }

    public OverlayPreview()
    {
        Loaded += (_, _) => Initialize();
        Unloaded += (_, _) => Release();
    }

    private async void Initialize()
    {
        if (_web is not null || _initializing || !IsLoaded || Runtime is null) return;
        _initializing = true;
        _runtime = Runtime;
        try
        {
            var environment = await CoreWebView2Environment.CreateAsync(null,
                Path.Combine(_runtime.StateStore.StateDirectory, "WebView2"));
            // Unloaded while the environment was created: no browser is attached.
            if (!IsLoaded) return;
            _web = new Microsoft.Web.WebView2.Wpf.WebView2 { DefaultBackgroundColor = System.Drawing.Color.Transparent };
            Content = _web;
            await _web.EnsureCoreWebView2Async(environment);
            if (_web?.CoreWebView2 is not { } core) return;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsZoomControlEnabled = false;
            core.NewWindowRequested += (_, e) => e.Handled = true;
            core.AddWebResourceRequestedFilter(LocalAlertSocket.Origin + "/media/*", CoreWebView2WebResourceContext.All);
            core.WebResourceRequested += (_, e) => e.Response = Media(core.Environment, new Uri(e.Request.Uri).AbsolutePath);
            core.NavigationCompleted += (_, e) => { _ready = e.IsSuccess; Refresh(); };
            core.WebMessageReceived += (_, e) =>
            {
                using var message = JsonDocument.Parse(e.WebMessageAsJson);
                if (message.RootElement.TryGetProperty("wheel", out var delta))
                    ScrollWheelRouter.ScrollFromBrowser(this, delta.GetDouble(), message.RootElement.GetProperty("mode").GetInt32());
            };
            _runtime.OverlayPreviewChanged += OnPreviewChanged;
            Navigate();
        }
        catch (WebView2RuntimeNotFoundException)
        {
            Content = new TextBlock { Text = "Microsoft Edge WebView2 Runtime is missing.", TextWrapping = TextWrapping.Wrap };
        }
        catch (Exception exception)
        {
            Release();
            Content = new TextBlock { Text = exception.Message, TextWrapping = TextWrapping.Wrap };
        }
        finally { _initializing = false; }
    }

    private void Navigate()
    {
        _ready = false;
        if (_web?.CoreWebView2 is { } core && Uri.TryCreate(Address, UriKind.Absolute, out var address))
            core.Navigate(address.ToString());
    }

    private void OnPreviewChanged(object? sender, EventArgs e) => Refresh();

    /// <summary>
    /// Bursts of changes, raised on any thread, give one post per dispatcher pass, built on the UI
    /// thread as the overlay state is.
    /// </summary>
    private void Refresh()
    {
        if (Interlocked.Exchange(ref _pending, 1) != 0) return;
        Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            Interlocked.Exchange(ref _pending, 0);
            if (!_ready || _runtime is null || _web?.CoreWebView2 is not { } core) return;
            var overrides = string.IsNullOrWhiteSpace(OverridesJson) ? "null" : OverridesJson;
            core.PostWebMessageAsJson(
                $"{{\"key\":{JsonSerializer.Serialize(SnapshotKey)},\"state\":{_runtime.BuildPreviewState()},\"overrides\":{overrides}}}");
        });
    }

    /// <summary>A registered media file that still passes the media policy, else 404.</summary>
    private CoreWebView2WebResourceResponse Media(CoreWebView2Environment environment, string path)
    {
        try
        {
            if (_runtime?.ResolvePreviewMedia(path) is { } file)
            {
                var bytes = File.ReadAllBytes(file);
                if (MediaSecurityPolicy.TryContentType(file, bytes, out var type, out _))
                    return environment.CreateWebResourceResponse(new MemoryStream(bytes), 200, "OK", "Content-Type: " + type);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        return environment.CreateWebResourceResponse(null, 404, "Not Found", "");
    }

    private void Release()
    {
        if (_runtime is not null) _runtime.OverlayPreviewChanged -= OnPreviewChanged;
        _ready = false;
        _web?.Dispose();
        _web = null;
        Content = null;
    }
}
