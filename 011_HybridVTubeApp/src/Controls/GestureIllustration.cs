using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace HybridVTube.App.Controls;

/// <summary>Renders camera features as one head-relative illustration.</summary>
public sealed class GestureIllustration:FrameworkElement{
public static readonly DependencyProperty FeaturesProperty=DependencyProperty.Register(nameof(Features),typeof(double[]),typeof(GestureIllustration), new FrameworkPropertyMetadata(null,FrameworkPropertyMetadataOptions.AffectsRender));
public double[]? Features{get=>(double[]?)GetValue(FeaturesProperty);set=>SetValue(FeaturesProperty,value);} 
protected override void OnRender(DrawingContext dc){base.OnRender(dc);Draw(dc,new(0,0,ActualWidth,ActualHeight),Features);}
/// <summary>
/// Each feature is clamped to ±3, and a null array or one with fewer than 12 values draws a neutral
/// face. The offsets from features 10 and 11 move the head by 8% of the shorter side per unit.
/// </summary>
internal static void Draw(DrawingContext dc,Rect bounds,double[]? f){double V(int i)=>f is null||f.Length<12?0:Math.Clamp(f[i],-3,3);var r=Math.Min(bounds.Width,bounds.Height);var cx=bounds.X+bounds.Width/2d+V(10)*r*.08;var cy=bounds.Y+bounds.Height/2d-V(11)*r*.08;var radius=r*.29;var ink=new SolidColorBrush(Color.FromRgb(53,194,200));var pen=new Pen(ink,Math.Max(1,r*.012));
// The head roll rotates everything drawn up to the matching Pop, at 30 degrees per unit.
dc.PushTransform(new RotateTransform(V(2)*30,cx,cy));
dc.DrawEllipse(new SolidColorBrush(Color.FromRgb(32,51,61)),pen,new Point(cx,cy),radius,radius*1.12);
// The blink is clamped to 0–1 and shrinks the eye height. At 0.85 or more the eye falls below 3% of
// the radius and is drawn as a line.
var yawShift=V(0)*radius*.26;var pitchShift=-V(1)*radius*.2;var blink=Math.Clamp((V(4)+V(5))/2,0,1);var eyeR=radius*.19*(1-blink);
foreach(int side in new[]{-1,1}){var ex=cx+side*radius*.43+yawShift;var ey=cy-radius*.19+pitchShift;if(eyeR<radius*.03){dc.DrawLine(pen,new Point(ex-radius*.18,ey),new Point(ex+radius*.18,ey));}else{dc.DrawEllipse(Brushes.White,null,new Point(ex,ey),radius*.2,eyeR);dc.DrawEllipse(ink,null,new Point(ex-V(8)*radius*.09,ey-V(9)*radius*.07),radius*.075,Math.Min(radius*.09,eyeR));}}
dc.DrawLine(pen,new(cx+yawShift,cy+pitchShift),new(cx+yawShift+radius*.07,cy+pitchShift+radius*.13));
var mouthOpen=Math.Clamp(V(3),0,1);var smile=Math.Clamp(V(6),0,1);
// When the mouth opening is above 0.1 the mouth becomes an open ellipse. Otherwise a curve is drawn that
// sags lower as the smile grows.
if(mouthOpen>.1)dc.DrawEllipse(new SolidColorBrush(Color.FromRgb(17,24,32)),pen,new Point(cx+yawShift,cy+radius*.5+pitchShift),radius*.22,radius*(.04+mouthOpen*.2));else{var geometry=new StreamGeometry();using(var g=geometry.Open()){g.BeginFigure(new Point(cx+yawShift-radius*.25,cy+radius*.46+pitchShift),false,false);g.QuadraticBezierTo(new Point(cx+yawShift,cy+radius*(.5+smile*.3)+pitchShift),new Point(cx+yawShift+radius*.25,cy+radius*.46+pitchShift),true,false);}dc.DrawGeometry(null,pen,geometry);}
dc.Pop();}
/// <summary>
/// The frame with the largest absolute feature sum is drawn. An empty list yields a neutral face.
/// </summary>
public static BitmapSource Thumbnail(IReadOnlyList<double[]> frames){var strongest=frames.OrderByDescending(s=>s.Sum(Math.Abs)).FirstOrDefault();var visual=new DrawingVisual();
using(var dc=visual.RenderOpen())Draw(dc,new(0,0,64,64),strongest);
var target=new RenderTargetBitmap(64,64,96,96,PixelFormats.Pbgra32);target.Render(visual);target.Freeze();return target;}
}
