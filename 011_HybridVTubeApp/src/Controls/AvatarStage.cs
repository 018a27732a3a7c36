/*
 * Hosts one avatar view at a time: a PNG view when the runtime's model is a simple PNG, and a
 * local web view otherwise. It swaps the view whenever the runtime raises ModelChanged. The
 * runtime is bound once, on the first Loaded, and the pause flag carries over when the view is
 * swapped.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using HybridVTube.App.Services;

namespace HybridVTube.App.Controls;

/// <summary>Synchronous presenter for exactly one backend view.</summary>
public sealed class AvatarStage : ContentControl, IDisposable
{
    public static readonly DependencyProperty ModeProperty=DependencyProperty.Register(nameof(Mode),typeof(string),typeof(AvatarStage),new PropertyMetadata("workspace"));
    AppRuntime? _runtime;bool _disposed;bool _paused;
    public string Mode{get=>(string)GetValue(ModeProperty);set=>SetValue(ModeProperty,value);}
    public LocalWebView? WebView=>Content as LocalWebView;
    public PngAvatarView? PngView=>Content as PngAvatarView;
    public AppRuntime? Runtime{get;set;}
    /// <summary>
    /// Runtime must be set before Loaded. Later Loaded events, or one after Dispose, do nothing, so
    /// Refresh is subscribed only once.
    /// </summary>
    public AvatarStage(){Loaded+=(_,_)=>{if(_runtime!=null||_disposed||Runtime==null)return;_runtime=Runtime;_runtime.ModelChanged+=Refresh;Refresh();};}
    void Refresh()
    {
        if(_runtime==null)return;
        bool wantsPng=_runtime.Model?.Type==HybridVTube.Core.ModelType.SimplePng;
        // Keeps the current view when its kind already matches the model, so repeated model
        // changes don't rebuild it.
        if(wantsPng && Content is PngAvatarView || !wantsPng && Content is LocalWebView)return;
        (Content as IDisposable)?.Dispose();
        Content=wantsPng ? new PngAvatarView(_runtime,Mode=="output") : new LocalWebView{Mode=Mode,Runtime=_runtime};
        SetPaused(_paused);
    }
    public void SetPaused(bool paused)
    {_paused=paused;if(Content is LocalWebView web)web.SetActive(!paused);if(Content is PngAvatarView png)png.Paused=paused;}
    /// <summary>
    /// Web content captures itself. Otherwise the control is rendered at 96 DPI into a bitmap of at
    /// least 1×1 pixels and saved as PNG.
    /// </summary>
    public async Task CaptureAsync(string path)
    {if(WebView is{} webView)await webView.CaptureAsync(path);else{var bitmap=new RenderTargetBitmap(Math.Max(1,(int)ActualWidth),Math.Max(1,(int)ActualHeight),96,96,System.Windows.Media.PixelFormats.Pbgra32);bitmap.Render(this);var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(bitmap));await using var stream=File.Create(path);encoder.Save(stream);}}
    public void Dispose(){if(_disposed)return;_disposed=true;if(_runtime!=null)_runtime.ModelChanged-=Refresh;(Content as IDisposable)?.Dispose();Content=null;}
}
