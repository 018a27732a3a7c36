/*
 * Shows a PNG avatar as one image whose scale and offset follow the runtime's frames, and lets
 * wheel and drag change the model's placement. Loading decodes each distinct, path-checked asset
 * once into a dictionary keyed by asset path, and drawing only swaps the image source and sets
 * transform values. Placement changes go through the runtime's "placement" edit instead of being
 * applied here. Dispose unsubscribes from the runtime's events.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using HybridVTube.App.Services;
using HybridVTube.Core;

namespace HybridVTube.App.Controls;

/// <summary>
/// _signature holds the last loaded model id plus its frame asset paths. _drag, _startX and _startY
/// keep the pointer position and placement from when a drag began. _output turns on the
/// output-window behaviour: the settings background, output scale, flip and hiding.
/// </summary>
public sealed class PngAvatarView:Grid,IDisposable{readonly AppRuntime _runtime;readonly bool _output;readonly Image _image=new();readonly ScaleTransform _scale=new();readonly TranslateTransform _move=new();readonly Dictionary<string,BitmapSource> _images=new();string _signature="";AvatarModel? _model;bool _disposed;Point? _drag;double _startX,_startY;
/// <summary>
/// The picture scales and moves through its transforms; the view follows the runtime's model,
/// frames and settings, and wheel and drag edit the placement.
/// </summary>
public PngAvatarView(AppRuntime runtime,bool output){_runtime=runtime;_output=output;_image.RenderTransformOrigin=new Point(.5,.5);_image.RenderTransform=new TransformGroup{Children={_scale,_move}};Children.Add(_image);_runtime.ModelChanged+=LoadModel;_runtime.FrameChanged+=Draw;_runtime.ConfigChanged+=Configure;MouseWheel+=Zoom;MouseLeftButtonDown+=StartDrag;MouseMove+=ContinueDrag;MouseLeftButtonUp+=EndDrag;LoadModel();Configure();}
/// <summary>
/// Draw sets CurrentSlot and SourceAsset. A model reload resets SourceAsset, so the next Draw
/// assigns the image again.
/// </summary>
public bool Paused{get;set;}public string CurrentSlot{get; private set;}="";public string? SourceAsset{get; private set;}
/// <summary>
/// Each wheel step multiplies or divides the scale by 1.08, so 1.0 becomes 1.08 on an upward
/// scroll. The position is unchanged.
/// </summary>
void Zoom(object sender,MouseWheelEventArgs e){if(_model is null)return; Placement(_model.Presentation.Scale*(e.Delta>0?1.08:1/1.08),_model.Presentation.X,_model.Presentation.Y);e.Handled=true;}
/// <summary>
/// Scale is clamped to 0.1–4 and x and y to −2..2 before sending, so a requested scale of 4.2 is
/// sent as 4.
/// </summary>
void Placement(double scale,double x,double y)=>_runtime.Edit("placement",JsonSerializer.SerializeToElement(new{scale=Math.Clamp(scale,.1,4),x=Math.Clamp(x,-2,2),y=Math.Clamp(y,-2,2)},HybridVTube.Core.Json.Options));
/// <summary>
/// The signature check skips reloading when neither the id nor the frame asset list changed, so
/// edits such as placement don't decode the images again. Assets that fail SafeAssetPath are
/// skipped silently. Decode errors are reported, and the loop moves on to the next asset.
/// </summary>
void LoadModel(){_model=_runtime.Model;var signature=_model?.Id+'|'+string.Join("␞",_model?.Sequences.SelectMany(s=>s.Frames).Select(f=>f.AssetPath)??Array.Empty<string>());if(signature==_signature)return;_signature=signature;_images.Clear();_image.Source=null;SourceAsset=null;if(_model?.Type!=ModelType.SimplePng)return;foreach(var asset in _model.Sequences.SelectMany(s=>s.Frames).Select(f=>f.AssetPath).Distinct()){try{if(!ModelValidator.SafeAssetPath(asset))continue;var path=Path.Combine(_runtime.Repository.DirectoryFor(_model.Id),asset);var image=new BitmapImage();image.BeginInit();image.CacheOption=BitmapCacheOption.OnLoad;PngDecode.Limit(image, path, 1600);image.UriSource=new Uri(path);image.EndInit();image.Freeze();_images[asset]=image;}catch(Exception exception){_runtime.Report(exception.Message);}}Draw(_runtime.Frame??new AvatarFrame());}
/// <summary>
/// Only the output view uses the configured background, with a fixed dark colour when the string
/// can't be converted. The current frame is then redrawn so new settings apply at once.
/// </summary>
void Configure(){try{Background=_output?new SolidColorBrush((Color)ColorConverter.ConvertFromString(_runtime.Settings.Output.Background)):Brushes.Transparent;}catch{Background=new SolidColorBrush(Color.FromRgb(17,24,32));}if(_runtime.Frame is {} frame)Draw(frame);}
/// <summary>
/// A missing or unknown sequence falls back to the idle slot. Motion scales with voice level
/// divided by 1000 only while speaking, and reduced motion forces intensity to zero, which removes
/// squash, shake and bounce.
/// </summary>
void Draw(AvatarFrame f){if(_disposed||Paused||!IsVisible||_model?.Type!=ModelType.SimplePng)return; var output=_runtime.Settings.Output;var sequence=_model.Sequences.Find(q=>q.Id==f.Sprite?.SequenceId)??_model.Sequences.Find(q=>q.Slot==SpriteSlot.Idle);var asset=sequence?.Frames.FirstOrDefault()?.AssetPath;CurrentSlot=(sequence?.Slot??SpriteSlot.Idle).ToString();if(asset is not null&&asset!=SourceAsset&&_images.TryGetValue(asset,out var image)){_image.Source=image;SourceAsset=asset;}_image.Visibility=_output&&(!output.ShowAvatar||!_runtime.Running)?Visibility.Hidden:Visibility.Visible;var p=_model.Procedural;var intensity=_runtime.Settings.ReducedMotion?0:p.Intensity;var voice=f.State==BaseState.Speaking?f.VoiceLevel/1000.0:0;var time=f.Time*p.Speed;var squash=p.SquashStretch?Math.Sin(time*18)*.035*intensity*voice:0;var baseScale=_model.Presentation.Scale*(_output?output.Scale:1);_scale.ScaleX=baseScale*(1-squash*.5)*(_output&&output.Flip?-1:1);_scale.ScaleY=baseScale*(1+squash);_move.X=_model.Presentation.X*ActualWidth/2+(p.VoiceShake?Math.Sin(time*43)*4*intensity*voice:0);_move.Y=-_model.Presentation.Y*ActualHeight/2-(p.Bounce?Math.Abs(Math.Sin(time*15))*14*intensity*voice:0);}
/// <summary>
/// Only the first call does anything.
/// </summary>
public void Dispose(){if(_disposed)return;_disposed=true;_runtime.ModelChanged-=LoadModel;_runtime.FrameChanged-=Draw;_runtime.ConfigChanged-=Configure;_images.Clear();_image.Source=null;}
/// <summary>
/// Mouse capture keeps move events arriving after the pointer leaves the view.
/// </summary>
void StartDrag(object sender,MouseButtonEventArgs e){ if(_model is null)return; _drag=e.GetPosition(this);_startX=_model.Presentation.X;_startY=_model.Presentation.Y;CaptureMouse();}
/// <summary>
/// One full view width of pointer travel equals 2 placement units. In a 400-pixel-wide view,
/// dragging 100 px right adds 0.5 to X. Y is inverted, so dragging up raises Y.
/// </summary>
void ContinueDrag(object sender,MouseEventArgs e){if(_drag is not {} start || _model is null)return;var p=e.GetPosition(this);Placement(_model.Presentation.Scale,_startX+(p.X-start.X)*2/Math.Max(1,ActualWidth),_startY-(p.Y-start.Y)*2/Math.Max(1,ActualHeight));}
void EndDrag(object sender,MouseButtonEventArgs e){_drag=null;ReleaseMouseCapture();}
}
