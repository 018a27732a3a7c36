/*
 * Shows a still image, an animated GIF or a looping muted MP4 behind a sidebar, chosen by the
 * extension of the file at SourcePath. Property changes, loading, visibility changes and window
 * state changes all call Update, which tears down the media when the path differs from _loadedPath
 * and then either drives a MediaClock for MP4 or starts one background task. That task decodes a
 * still image or composes GIF frames and hands the pixels to the UI thread through the Dispatcher.
 * Playback pauses or stops while the control is unloaded, hidden, suppressed or in a minimized
 * window, and cancelling _animation ends the task.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace CybeRia.Wpf.Controls;
public sealed class SidebarBackground:Grid{public static readonly DependencyProperty SourcePathProperty=DependencyProperty.Register(nameof(SourcePath),typeof(string),typeof(SidebarBackground),new PropertyMetadata("",Changed));
 public static readonly DependencyProperty SuppressedProperty=DependencyProperty.Register(nameof(Suppressed),typeof(bool),typeof(SidebarBackground),new PropertyMetadata(false,Changed));
 public static readonly DependencyProperty DurationSecondsProperty=DependencyProperty.Register(nameof(DurationSeconds),typeof(double),typeof(SidebarBackground),new PropertyMetadata(0d,Changed));
 /// <summary>
 /// Non-null once a still-image or GIF task has been started and until Stop runs; Update checks it
 /// so that only one task runs at a time.
 /// </summary>
 CancellationTokenSource _animation;
 Window _window;
 public string SourcePath{get=>(string)GetValue(SourcePathProperty);set=>SetValue(SourcePathProperty,value);}
 public bool Suppressed{get=>(bool)GetValue(SuppressedProperty);set=>SetValue(SuppressedProperty,value);}
 public double DurationSeconds{get=>(double)GetValue(DurationSecondsProperty);set=>SetValue(DurationSecondsProperty,value);}
 readonly Image _image=new(){Stretch=Stretch.UniformToFill};
 readonly MediaElement _video=new(){LoadedBehavior=MediaState.Manual,UnloadedBehavior=MediaState.Manual,IsMuted=true,Volume=0d,Stretch=Stretch.UniformToFill,Visibility=Visibility.Collapsed};
 /// <summary>
 /// The path whose media is currently set up. Update compares it with SourcePath to decide when to
 /// release everything and begin again.
 /// </summary>
 string _loadedPath="";
 public SidebarBackground(){ClipToBounds=true;IsHitTestVisible=false;Children.Add(_image);Children.Add(_video);
  Loaded+=(_,_)=>{_window=Window.GetWindow(this);if(_window!=null)_window.StateChanged+=WindowChanged;Update();};
  // Clearing _loadedPath here makes the next Loaded rebuild the media from the start instead of
  // resuming stale state.
  Unloaded+=(_,_)=>{if(_window!=null)_window.StateChanged-=WindowChanged;_window=null;Stop();_loadedPath="";_image.Source=null;_video.Clock?.Controller?.Stop();_video.Clock=null;_video.Close();_video.Source=null;};
  IsVisibleChanged+=(_,_)=>Update();
  // After a failure the clock is dropped, so a later Update that can play builds a fresh clock and
  // tries again.
  _video.MediaFailed+=(_,_)=>{_video.Visibility=Visibility.Collapsed;_video.Clock?.Controller?.Stop();_video.Clock=null;_video.Close();};
 }
 /// <summary>
 /// A control that is not yet attached to a window counts as playable unless one of the other
 /// conditions fails.
 /// </summary>
 bool CanPlay=>IsLoaded&&IsVisible&&!Suppressed&&(_window==null||_window.WindowState!=WindowState.Minimized);
 static void Changed(DependencyObject target,DependencyPropertyChangedEventArgs e)=>((SidebarBackground)target).Update();
 void WindowChanged(object sender,EventArgs e)=>Update();
 void Stop(){_animation?.Cancel();_animation?.Dispose();_animation=null;
  // While a clock is attached, the video is paused through the clock's controller; the element's
  // own Pause is used only when there is no clock.
  MediaClock clock=_video.Clock;if(clock!=null){clock.Controller?.Pause();return;}
  _video.Pause();}
 void Update(){if(!IsLoaded)return;
  if(_loadedPath!=SourcePath){Stop();_loadedPath=SourcePath;_image.Source=null;_video.Clock?.Controller?.Stop();_video.Clock=null;_video.Close();_video.Source=null;_video.Visibility=Visibility.Collapsed;}
  if(string.IsNullOrWhiteSpace(SourcePath)||!File.Exists(SourcePath))return;
  if(Path.GetExtension(SourcePath).Equals(".mp4",StringComparison.OrdinalIgnoreCase)){
   // The clock is paused but kept, so resuming continues from the same position.
   if(!CanPlay){_video.Clock?.Controller?.Pause();return;}
   _video.Visibility=Visibility.Visible;
   if(_video.Clock==null){MediaTimeline timeline=new(new Uri(Path.GetFullPath(SourcePath))){BeginTime=TimeSpan.Zero,RepeatBehavior=RepeatBehavior.Forever};
    double seconds=DurationSeconds;
    // DurationSeconds between 0 and 30 sets the loop length, so 12 gives a 12-second loop. Zero, a
    // negative value or anything above 30 uses the media's own length.
    timeline.Duration=seconds>0d&&seconds<=30d?new Duration(TimeSpan.FromSeconds(DurationSeconds)):Duration.Automatic;
    _video.Clock=(MediaClock)timeline.CreateClock(true);_video.Clock.Controller?.Begin();return;}
   if(_video.Clock.IsPaused)_video.Clock.Controller?.Resume();
   return;}
  if(!CanPlay){Stop();return;}
  // A finished still-image task leaves _animation set, so later Updates do not decode the file
  // again until Stop clears it.
  if(_animation!=null)return;
  _animation=new CancellationTokenSource();
  // The path is captured here so the task keeps working on the file it started with even if
  // SourcePath changes.
  CancellationToken token=_animation.Token;string path=SourcePath;
  Task.Run(async()=>{
   try{
    if(Path.GetExtension(path).Equals(".gif",StringComparison.OrdinalIgnoreCase)){await AnimateGifAsync(path,token);return;}
    using FileStream stream=File.OpenRead(path);
    // The first frame is read only to check its size before the full decode.
    BitmapFrame first=BitmapDecoder.Create(stream,BitmapCreateOptions.IgnoreColorProfile,BitmapCacheOption.Default).Frames[0];
    if(first.PixelWidth<=0||first.PixelHeight<=0||first.PixelWidth>4096||first.PixelHeight>4096||(long)first.PixelWidth*first.PixelHeight>12000000L)return;
    // The longer side is capped at 1200 pixels. For a 3000x2000 image the scale is 0.4, giving a
    // DecodePixelWidth of 1200, and the height follows the aspect ratio.
    double scale=Math.Min(1d,1200d/Math.Max(first.PixelWidth,first.PixelHeight));
    // The stream is rewound because the probing decoder has already read from it.
    stream.Position=0L;
    BitmapImage bitmap=new();bitmap.BeginInit();bitmap.CacheOption=BitmapCacheOption.OnLoad;bitmap.CreateOptions=BitmapCreateOptions.IgnoreColorProfile;
    // OnLoad caching together with Freeze lets the bitmap cross to the UI thread and outlive the
    // disposed stream.
    bitmap.DecodePixelWidth=Math.Max(1,(int)(first.PixelWidth*scale));bitmap.StreamSource=stream;bitmap.EndInit();bitmap.Freeze();
    // The token is checked again because Stop may have run while the decode was in progress.
    await Dispatcher.InvokeAsync(()=>{if(!token.IsCancellationRequested)_image.Source=bitmap;},DispatcherPriority.Background,token);
   }
   catch(OperationCanceledException){}
   catch(Exception e)when(e is IOException or NotSupportedException or ArgumentException or FileFormatException or InvalidOperationException){Trace.TraceWarning("Sidebar background decode: "+e);}
  });
 }
 async Task AnimateGifAsync(string path,CancellationToken token){
  using FileStream stream=File.OpenRead(path);
  GifBitmapDecoder decoder=new(stream,BitmapCreateOptions.PreservePixelFormat|BitmapCreateOptions.IgnoreColorProfile,BitmapCacheOption.OnLoad);
  if(decoder.Frames.Count==0||decoder.Frames.Count>1000)return;
  BitmapMetadata metadata=decoder.Metadata;
  // The GIF's logical screen size sets the canvas; if it cannot be read, the first frame's size is
  // used instead.
  int fullWidth=Read(metadata,"/logscrdesc/Width",decoder.Frames[0].PixelWidth);
  int fullHeight=Read(metadata,"/logscrdesc/Height",decoder.Frames[0].PixelHeight);
  if(fullWidth<=0||fullHeight<=0||fullWidth>4096||fullHeight>4096||(long)fullWidth*fullHeight>12000000L)return;
  double scale=Math.Min(1d,1200d/Math.Max(fullWidth,fullHeight));
  int width=Math.Max(1,(int)Math.Round(fullWidth*scale));
  int height=Math.Max(1,(int)Math.Round(fullHeight*scale));
  long totalPixels=0L;
  // All frames are converted once up front. The running sum of unscaled pixels throws past 16
  // million, and the caller's catch logs that.
  GifFrameData[] frames=decoder.Frames.Select(frame=>{
   totalPixels+=(long)frame.PixelWidth*frame.PixelHeight;
   if(totalPixels>16000000L)throw new NotSupportedException("GIF frame memory limit exceeded.");
   BitmapMetadata frameMetadata=frame.Metadata as BitmapMetadata;
   int disposal=Read(frameMetadata,"/grctlext/Disposal",0);
   // GIF delays are in hundredths of a second. A delay of 2 becomes 20 ms and is clamped up to 50,
   // and a missing delay gives 100 ms.
   int delay=Math.Clamp(Read(frameMetadata,"/grctlext/Delay",10)*10,50,10000);
   int left=(int)Math.Round(Read(frameMetadata,"/imgdesc/Left",0)*scale);
   int top=(int)Math.Round(Read(frameMetadata,"/imgdesc/Top",0)*scale);
   BitmapSource source=new FormatConvertedBitmap(frame,PixelFormats.Pbgra32,null,0d);
   if(scale<1d)source=new TransformedBitmap(source,new ScaleTransform(scale,scale));
   // Pbgra32 uses 4 bytes per pixel, so the stride is the width times 4.
   byte[] pixels=new byte[source.PixelWidth*source.PixelHeight*4];
   source.CopyPixels(pixels,source.PixelWidth*4,0);
   return new GifFrameData(pixels,source.PixelWidth,source.PixelHeight,left,top,delay,disposal);
  }).ToArray();
  byte[] canvas=new byte[width*height*4];
  byte[] previous=new byte[canvas.Length];
  WriteableBitmap surface=null;
  await Dispatcher.InvokeAsync(()=>{surface=new WriteableBitmap(width,height,96d,96d,PixelFormats.Pbgra32,null);_image.Source=surface;},DispatcherPriority.Background,token);
  while(!token.IsCancellationRequested){
   Array.Clear(canvas);
   foreach(GifFrameData frame in frames){
    token.ThrowIfCancellationRequested();
    int disposal=frame.Disposal,delay=frame.Delay,left=frame.Left,top=frame.Top;
    // Disposal 3 saves the canvas before the frame is drawn so it can be restored after the
    // frame's delay.
    if(disposal==3)Array.Copy(canvas,previous,canvas.Length);
    int frameWidth=frame.Width,frameHeight=frame.Height;byte[] pixels=frame.Pixels;
    // The loop bounds clip the frame at the canvas's right and bottom edges; the check below skips
    // targets that fall outside the buffer.
    for(int row=0;row<frameHeight&&row+top<height;row++)
     for(int column=0;column<frameWidth&&column+left<width;column++){
      int source=(row*frameWidth+column)*4;
      int target=((row+top)*width+column+left)*4;
      if(target<0||target+3>=canvas.Length)continue;
      int inverseAlpha=255-pixels[source+3];
      // Premultiplied source-over blending: the result is the source plus the destination scaled
      // by 255 minus the source alpha, rounded with +127. With source 100, alpha 128 and
      // destination 200, the result is 100 + 25527/255 = 200.
      for(int channel=0;channel<4;channel++)canvas[target+channel]=(byte)Math.Min(255,pixels[source+channel]+(canvas[target+channel]*inverseAlpha+127)/255);
     }
    // WritePixels has to run on the UI thread, and it copies the canvas as it writes.
    await Dispatcher.InvokeAsync(()=>{if(!token.IsCancellationRequested)surface.WritePixels(new Int32Rect(0,0,width,height),canvas,width*4,0);},DispatcherPriority.Background,token);
    await Task.Delay(delay,token);
    // Disposal 2 clears the frame's rectangle, clipped to the canvas, back to transparent before
    // the next frame is drawn.
    if(disposal==2){
     for(int row=Math.Max(0,top);row<Math.Min(height,top+frameHeight);row++)
      Array.Clear(canvas,(row*width+Math.Max(0,left))*4,Math.Max(0,Math.Min(width,left+frameWidth)-Math.Max(0,left))*4);
    }
    else if(disposal==3)Array.Copy(previous,canvas,canvas.Length);
   }
  }
 }
 /// <summary>
 /// Returns the fallback when the metadata is null, the query is absent, or the conversion throws.
 /// </summary>
 static int Read(BitmapMetadata metadata,string key,int fallback){
  try{return metadata?.ContainsQuery(key)==true?Convert.ToInt32(metadata.GetQuery(key)):fallback;}
  catch{return fallback;}
 }
 /// <summary>
 /// Holds pixels that are already scaled and converted to Pbgra32, along with the offsets, delay
 /// and disposal needed for compositing.
 /// </summary>
 sealed record GifFrameData(byte[] Pixels,int Width,int Height,int Left,int Top,int Delay,int Disposal);
}
/// <summary>
/// A page that cannot take focus. ShowStatus replaces its content with white, wrapped text inside a
/// 24-unit margin.
/// </summary>
internal sealed class StudioPage:ContentControl{public StudioPage(){Focusable=false;}
 public void ShowStatus(string text){TextBlock t=new(){Text=text};t.Margin=new Thickness(24);t.Foreground=Brushes.White;t.TextWrapping=TextWrapping.Wrap;Content=t;}
}
