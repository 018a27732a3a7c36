/*
 * Draws an upper-body stick figure from a flat feature array: joint points for the arms and torso,
 * simple hands whose finger length shows how open each finger is, and the face drawn by
 * GestureIllustration at the head point. Draw is shared by OnRender and Thumbnail, and Parts
 * chooses which body groups appear.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using HybridVTube.Core;

namespace HybridVTube.App.Controls;

public sealed class UpperBodyIllustration : FrameworkElement
{
    public static readonly DependencyProperty FeaturesProperty = DependencyProperty.Register(nameof(Features),typeof(double[]),typeof(UpperBodyIllustration),new FrameworkPropertyMetadata(null,FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty PartsProperty = DependencyProperty.Register(nameof(Parts),typeof(GestureParts),typeof(UpperBodyIllustration),new FrameworkPropertyMetadata(GestureParts.Face|GestureParts.Torso|GestureParts.LeftArm|GestureParts.RightArm|GestureParts.LeftHand|GestureParts.RightHand,FrameworkPropertyMetadataOptions.AffectsRender));
    public double[] Features {get=>(double[])GetValue(FeaturesProperty);set=>SetValue(FeaturesProperty,value);}
    public GestureParts Parts {get=>(GestureParts)GetValue(PartsProperty);set=>SetValue(PartsProperty,value);}

    protected override void OnRender(DrawingContext dc){base.OnRender(dc);Draw(dc,new Rect(RenderSize),Features,Parts);}
    private static void Draw(DrawingContext dc,Rect bounds,double[] f,GestureParts parts)
    {
        // A missing or wrong-length array, or a Parts value with no group except Face, hands the
        // whole bounds to GestureIllustration.Draw instead.
        if(f==null||f.Length!=UpperBodyFeatures.Count||(parts&~GestureParts.Face)==0){GestureIllustration.Draw(dc,bounds,f);return;}
        // Example: with 400×300 bounds, scale = min(88, 63) = 63, and the origin is (200, 114).
        dc.PushClip(new RectangleGeometry(bounds));double scale=Math.Min(bounds.Width*.22,bounds.Height*.21),cx=bounds.X+bounds.Width/2,cy=bounds.Y+bounds.Height*.38;
        // Point i reads features 12+3i and 13+3i, each clamped to ±4 and subtracted from the
        // origin, so positive values move the point left and up.
        double V(int i)=>Math.Clamp(f[i],-4,4);Point P(int i)=>new(cx-V(12+i*3)*scale,cy-V(13+i*3)*scale);
        // Draws the segment and a joint dot at its end point only.
        void Link(int a,int b,Pen p){dc.DrawLine(p,P(a),P(b));dc.DrawEllipse(p.Brush,null,P(b),Math.Max(2,scale*.04),Math.Max(2,scale*.04));}
        var bodyPen=new Pen(new SolidColorBrush(Color.FromRgb(191,155,255)),Math.Max(1.5,scale*.035)){StartLineCap=PenLineCap.Round,EndLineCap=PenLineCap.Round};
        Link(1,2,bodyPen);
        if((parts&GestureParts.Torso)!=0){Link(1,7,bodyPen);Link(2,8,bodyPen);Link(7,8,bodyPen);}
        foreach(bool mirror in new[]{true,false}){
            GestureParts arm=mirror?GestureParts.LeftArm:GestureParts.RightArm,hand=mirror?GestureParts.LeftHand:GestureParts.RightHand;var color=mirror?new SolidColorBrush(Color.FromRgb(255,202,108)):new SolidColorBrush(Color.FromRgb(88,232,168));
            var pen=new Pen(color,Math.Max(1.5,scale*.035)){StartLineCap=PenLineCap.Round,EndLineCap=PenLineCap.Round};
            if((parts&arm)!=default){Link(mirror?1:2,mirror?3:4,pen);Link(mirror?3:4,mirror?5:6,pen);}
            // The wrist is read from offsets 22 and 23 past the hand's base index, and the palm is
            // drawn just above it.
            if((parts&hand)!=default){int i=mirror?UpperBodyFeatures.LeftHand:UpperBodyFeatures.RightHand;Point w=new(cx-V(i+22)*scale,cy-V(i+23)*scale);double s=scale*.18;dc.DrawEllipse(new SolidColorBrush(Color.FromRgb(19,36,47)),pen,new Point(w.X,w.Y-s*.65),s*.65,s*.8);
            // Openness is the mean of the finger's three features, clamped to 0–1, so the finger's
            // length runs from 0.25s to 1.85s.
            for(int finger=0;finger<5;finger++){double open=(V(i+finger*3)+V(i+finger*3+1)+V(i+finger*3+2))/3,x=w.X+(finger-2)*s*.47,y=w.Y-s*.85;
            // The thumb (finger 0) is pushed 0.3s outward, in a direction that depends on the
            // side.
            if(finger==0)x+=mirror?s*.3:-s*.3;Point tip=new(x+(finger-2)*s*.22,y-s*(.25+Math.Clamp(open,0,1)*1.6));dc.DrawLine(pen,new(x,y),tip);dc.DrawEllipse(color,null,tip,Math.Max(1,s*.1),Math.Max(1,s*.1));}}
        }
        if((parts&GestureParts.Face)!=0){var head=P(0);double r=scale*1.35;GestureIllustration.Draw(dc,new Rect(head.X-r/2,head.Y-r*.55,r,r),f);}
        else dc.DrawEllipse(null,new Pen(Brushes.SlateGray,Math.Max(1.5,scale*.03)),P(0),scale*.3,scale*.36);
        // Matches the PushClip above; only the fallback early return skips both.
        dc.Pop();
    }
    /// <summary>
    /// Uses the sample with the largest sum of absolute values. An empty list gives null and the
    /// fallback drawing, and the frozen 96×96 bitmap can be shared across threads.
    /// </summary>
    public static BitmapSource Thumbnail(IReadOnlyList<double[]> samples,GestureParts parts){var s=samples.OrderByDescending(x=>x.Sum(Math.Abs)).FirstOrDefault();var visual=new DrawingVisual();using(var dc=visual.RenderOpen())Draw(dc,new Rect(0,0,96,96),s,parts);var bmp=new RenderTargetBitmap(96,96,96,96,PixelFormats.Pbgra32);bmp.Render(visual);bmp.Freeze();return bmp;}
}
