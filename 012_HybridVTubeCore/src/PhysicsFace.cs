/*
 * Turns raw face-tracking frames into smoothed, centred avatar pose values, and provides spring
 * physics and keyframe easing for animation. FaceTrackingProcessor.Process is the entry point: it
 * advances the calibration timeout, drops low-confidence frames, and collects calibration samples
 * once BeginCalibration has been called. It then subtracts the calibrated centres, smooths each
 * pose axis through its own AdaptiveFilter, merges both eyes through one BlinkEnvelope, and
 * applies inversion, offsets and sensitivity. A finished calibration writes into the
 * FaceTrackingSettings instance given to the constructor, so any other holder of that object sees
 * the new centres.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace HybridVTube.Core;

public sealed class Spring
{
    public double Position{get;private set;}public double Velocity{get;private set;}
    /// <summary>
    /// Integrates in at most 0.1 s per call, split into equal substeps no longer than about 1/120 s
    /// (0.02 s gives 3 substeps of about 0.00667 s). The new velocity is used for the position
    /// update in each substep. Hitting ±MaxAngle pins the position and zeroes the velocity. Zero
    /// seconds leaves the state unchanged.
    /// </summary>
    public double Step(double target,double seconds,PhysicsSettings settings){seconds=Math.Clamp(seconds,0,.1);int n=Math.Max(1,(int)Math.Ceiling(seconds/.0083333333333333339));double dt=seconds/n;for(int i=0;i<n;i++){double a=(target-Position)*Math.Clamp(settings.Stiffness*settings.ReturnSpeed,0,200)-Velocity*Math.Clamp(settings.Damping,.1,50)+Math.Clamp(settings.Gravity,-50,50);Velocity+=a*dt;Position+=Velocity*dt;double max=Math.Clamp(settings.MaxAngle,0,90);if(Math.Abs(Position)>max){Position=Math.Clamp(Position,-max,max);Velocity=0;}}return Position;}
    public void Reset()=>Position=Velocity=0;
}
public static class AnimationMath
{
    /// <summary>
    /// Spring is forced to exactly 1 at t=1 because its formula alone does not land there. Bounce
    /// reaches 1 as its (1-t)² factor vanishes. Unlisted easings fall back to linear.
    /// </summary>
    public static double Ease(double t,Easing easing){t=Math.Clamp(t,0,1);return easing switch{Easing.EaseIn=>t*t,Easing.EaseOut=>1-(1-t)*(1-t),Easing.EaseInOut=>t*t*(3-2*t),Easing.Spring=>t==1?1:1-Math.Exp(-7*t)*Math.Cos(10*t),Easing.Bounce=>1-Math.Abs(Math.Cos(t*Math.PI*2.5))*(1-t)*(1-t),_=>t};}
    /// <summary>
    /// Keys are re-sorted on every call. Times before the first key or after the last return that
    /// key's value, and an empty list returns fallback. Each segment is shaped by the later key's
    /// easing. For example, keys (0,0) and (2,10) with EaseIn at time 1 give 10·0.25 = 2.5. The
    /// 0.00001 floor keeps duplicate times from dividing by zero.
    /// </summary>
    public static double Sample(IEnumerable<Keyframe> keys,double time,double fallback){var ordered=keys.OrderBy(k=>k.Time).ToArray();if(ordered.Length==0)return fallback;if(time<=ordered[0].Time)return ordered[0].Value;for(int i=1;i<ordered.Length;i++)if(time<=ordered[i].Time){var a=ordered[i-1];var b=ordered[i];return a.Value+(b.Value-a.Value)*Ease((time-a.Time)/Math.Max(.00001,b.Time-a.Time),b.Easing);}return ordered[^1].Value;}
    /// <summary>
    /// Returns null for no clips. On equal priority the earlier clip wins because the ordering is
    /// stable.
    /// </summary>
    public static AnimationClip? HighestPriority(IEnumerable<AnimationClip> clips)=>clips.OrderByDescending(c=>c.Priority).FirstOrDefault();
}
public sealed class FaceTrackingSettings
{
    public double CenterPitch{get;set;}
    public double CenterYaw{get;set;}
    public double CenterRoll{get;set;}
    public double CenterX{get;set;}
    public double CenterY{get;set;}
    public double CenterMouth{get;set;}
    public double CenterVisualMouth{get;set;}
    public double CenterGazeX{get;set;}
    public double CenterGazeY{get;set;}
    public double PitchOffset{get;set;}
    public double YawOffset{get;set;}
    public double GazeXOffset{get;set;}
    public double GazeYOffset{get;set;}
    public bool InvertYaw{get;set;}
    public bool InvertPitch{get;set;}
    public bool InvertRoll{get;set;}
    public bool InvertGazeX{get;set;}
    public bool InvertGazeY{get;set;}
    public bool CameraEnabled{get;set;}=true;
    public bool UpperBodyEnabled{get;set;}=true;
    public int GazeConventionVersion{get;set;}=2;
    public double GazeSensitivity{get;set;}=1;
    public double BlinkSensitivity{get;set;}=1.3;
    public double ExpressionSensitivity{get;set;}=1.2;
    /// <summary>
    /// Non-finite values fall back to 0 or to their defaults. Angles are limited to ±90, head
    /// offsets to ±35, positions and gaze to ±1, and mouth centres to 0–0.5 and 0–0.3.
    /// </summary>
    public void Normalize(){double Limit(double x,double max)=>double.IsFinite(x)?Math.Clamp(x,-max,max):0;CenterMouth=double.IsFinite(CenterMouth)?Math.Clamp(CenterMouth,0,.5):0;CenterVisualMouth=double.IsFinite(CenterVisualMouth)?Math.Clamp(CenterVisualMouth,0,.3):0;CenterPitch=Limit(CenterPitch,90);CenterYaw=Limit(CenterYaw,90);CenterRoll=Limit(CenterRoll,90);CenterX=Limit(CenterX,1);CenterY=Limit(CenterY,1);CenterGazeX=Limit(CenterGazeX,1);CenterGazeY=Limit(CenterGazeY,1);PitchOffset=Limit(PitchOffset,35);YawOffset=Limit(YawOffset,35);GazeXOffset=Limit(GazeXOffset,1);GazeYOffset=Limit(GazeYOffset,1);GazeSensitivity=double.IsFinite(GazeSensitivity)?Math.Clamp(GazeSensitivity,.2,3):1;BlinkSensitivity=double.IsFinite(BlinkSensitivity)?Math.Clamp(BlinkSensitivity,.5,2.5):1.3;ExpressionSensitivity=double.IsFinite(ExpressionSensitivity)?Math.Clamp(ExpressionSensitivity,.5,2.5):1.2;}
}
public sealed class FaceTrackingProcessor
{
    FaceTrackingSettings _settings;
    readonly List<FaceFrame> _calibration=new();
    /// <summary>
    /// Indices 0–6 filter pitch, yaw, roll, X, Y, GazeX and GazeY, in that order.
    /// </summary>
    readonly AdaptiveFilter[] _filters=Enumerable.Range(0,7).Select(_=>new AdaptiveFilter()).ToArray();
    /// <summary>
    /// _started marks an active calibration, and _last is the previous accepted frame time used for
    /// dt.
    /// </summary>
    DateTimeOffset? _started,_last;
    private sealed class BlinkEnvelope
    {
        DateTimeOffset _until;
        public void Reset()=>_until=default;
        /// <summary>
        /// Maps raw 0.05–0.9 onto 0–1, scaled by sensitivity. Raw 0.6 at sensitivity 1.3 gives
        /// 0.84, which reaches 0.7 and latches the output to at least 0.9 for 70 ms. This holds a
        /// blink closed through brief dips.
        /// </summary>
        public double Step(double raw,double sensitivity,DateTimeOffset now)
        {
            double v=Math.Clamp((raw-.05)*sensitivity/.85,0,1);
            if(v>=.7)_until=now.AddMilliseconds(70);
            return now<_until?Math.Max(.9,v):v;
        }
    }
    readonly BlinkEnvelope _both=new();
    public string CalibrationState{get;private set;}="Idle";public double CalibrationProgress=>Math.Clamp(_calibration.Count/20.0,0,1);public FaceFrame? RecognitionFrame{get;private set;}
    public FaceTrackingProcessor(FaceTrackingSettings settings)=>_settings=settings;
    public void Reset(){foreach(var f in _filters)f.Reset();_both.Reset();_last=null;RecognitionFrame=null;CancelCalibration();}
    public void CancelCalibration(){_started=null;_calibration.Clear();CalibrationState="Idle";}
    public void BeginCalibration(DateTimeOffset now){_calibration.Clear();_started=now;CalibrationState="Preparing";}
    /// <summary>
    /// A calibration still running after 7 s is abandoned as Failed.
    /// </summary>
    public void Tick(DateTimeOffset now){if(_started is {} t&&(now-t).TotalSeconds>7){_started=null;_calibration.Clear();CalibrationState="Failed";}}
    public FaceFrame Process(FaceFrame raw)
    {
        Tick(raw.Timestamp);
        // Low-confidence frames pass through raw, without touching the filters or _last.
        if(raw.Confidence<.5){_both.Reset();RecognitionFrame=null;return raw;}
        // The first second after BeginCalibration is a preparation period. After that, only
        // open-eye frames join a rolling window of 20.
        if(_started is {} start && (raw.Timestamp-start).TotalSeconds>=1)
        {
            CalibrationState="Collecting";
            if(raw.BlinkLeft<.4&&raw.BlinkRight<.4)
            {
                _calibration.Add(raw);if(_calibration.Count>20)_calibration.RemoveAt(0);
                if(_calibration.Count==20&&Stable(_calibration))
                {
                    // Takes the 11th of the 20 sorted values, the upper median.
                    double Median(Func<FaceFrame,double> get)=>_calibration.Select(get).Order().ElementAt(10);
                    // Completion clears every manual offset and resets the filters so smoothing
                    // restarts from the new centre.
                    _settings.CenterMouth=Median(f=>f.Mouth);_settings.CenterPitch=Median(f=>f.Pitch);_settings.CenterYaw=Median(f=>f.Yaw);_settings.CenterRoll=Median(f=>f.Roll);_settings.CenterVisualMouth=Math.Clamp(Median(f=>f.VisualMouth??0),0,.3);_settings.CenterX=Median(f=>f.X);_settings.CenterY=Median(f=>f.Y);_settings.CenterGazeX=Median(f=>f.GazeX);_settings.CenterGazeY=Median(f=>f.GazeY);_settings.GazeXOffset=_settings.GazeYOffset=_settings.YawOffset=_settings.PitchOffset=0;_started=null;CalibrationState="Complete";foreach(var f in _filters)f.Reset();
                }
            }
        }
        // The first frame assumes 0.05 s. A gap over 0.35 s or a non-increasing timestamp resets
        // the filters rather than smoothing across it.
        double dt=_last is {} l?(raw.Timestamp-l).TotalSeconds:.05;if(dt>.35||dt<=0)foreach(var f in _filters)f.Reset();_last=raw.Timestamp;
        double F(int i,double n)=>_filters[i].Step(n,Math.Clamp(dt,.005,.2));
        // The mouth is rescaled above its neutral value. With a centre of 0.2, raw 0.6 gives
        // 0.4/0.8 = 0.5.
        var calibrated=raw with
        {
            Mouth=Math.Clamp((raw.Mouth-_settings.CenterMouth)/Math.Max(.1,1-_settings.CenterMouth),0,1),
            PoseFiltered=true,Pitch=F(0,raw.Pitch-_settings.CenterPitch),Yaw=F(1,raw.Yaw-_settings.CenterYaw),Roll=F(2,raw.Roll-_settings.CenterRoll),X=F(3,raw.X-_settings.CenterX),Y=F(4,raw.Y-_settings.CenterY),GazeX=F(5,raw.GazeX-_settings.CenterGazeX),GazeY=F(6,raw.GazeY-_settings.CenterGazeY)
        };
        // When the eyes differ by more than 0.55, the less-closed eye drives both. Otherwise the
        // two are averaged.
        double combinedBlink=Math.Abs(raw.BlinkLeft-raw.BlinkRight)>.55?Math.Min(raw.BlinkLeft,raw.BlinkRight):(raw.BlinkLeft+raw.BlinkRight)/2;
        double blink=_both.Step(combinedBlink,_settings.BlinkSensitivity,raw.Timestamp);
        calibrated=calibrated with{BlinkLeft=blink,BlinkRight=blink};
        // RecognitionFrame keeps values before inversion, offsets and sensitivity are applied.
        RecognitionFrame=calibrated;
        // Surprise is zeroed while blink exceeds 0.18. Smile ignores the first 0.02. Roll is
        // inverted but not clamped.
        return calibrated with
        {
            VisualMouth=raw.VisualMouth is {} v?ShapeMouth(v,_settings.CenterVisualMouth):null,
            Smirk=Math.Clamp(raw.Smirk*_settings.ExpressionSensitivity,-1,1),Surprise=blink>.18?0:Math.Clamp(raw.Surprise,0,1),Smile=Math.Clamp(Math.Max(0,raw.Smile-.02)*_settings.ExpressionSensitivity,0,1),Pitch=Math.Clamp((_settings.InvertPitch?-calibrated.Pitch:calibrated.Pitch)+_settings.PitchOffset,-90,90),Yaw=Math.Clamp((_settings.InvertYaw?-calibrated.Yaw:calibrated.Yaw)+_settings.YawOffset,-90,90),Roll=_settings.InvertRoll?-calibrated.Roll:calibrated.Roll,GazeX=Math.Clamp((_settings.InvertGazeX?-calibrated.GazeX:calibrated.GazeX)*_settings.GazeSensitivity+_settings.GazeXOffset,-1,1),GazeY=Math.Clamp((_settings.InvertGazeY?-calibrated.GazeY:calibrated.GazeY)*_settings.GazeSensitivity+_settings.GazeYOffset,-1,1)
        };
    }
    /// <summary>
    /// Ignores 0.012 above neutral, then lifts small openings: pos 0.5 becomes 0.5/0.73 ≈ 0.68,
    /// while 1 stays 1.
    /// </summary>
    static double ShapeMouth(double raw,double neutral){double pos=Math.Clamp((raw-neutral-.012)/Math.Max(.1,1-neutral-.012),0,1);return pos/(.46+.54*pos);}
    /// <summary>
    /// Only pose angles (under 5) and gaze (under 0.3) must hold still. Position and mouth are not
    /// checked.
    /// </summary>
    static bool Stable(List<FaceFrame> frames)=>frames.Max(f=>f.Pitch)-frames.Min(f=>f.Pitch)<5&&frames.Max(f=>f.Yaw)-frames.Min(f=>f.Yaw)<5&&frames.Max(f=>f.Roll)-frames.Min(f=>f.Roll)<5&&frames.Max(f=>f.GazeX)-frames.Min(f=>f.GazeX)<.3&&frames.Max(f=>f.GazeY)-frames.Min(f=>f.GazeY)<.3;
    private sealed class AdaptiveFilter
    {
        double? _value,_previous;double _velocity;
        public void Reset(){_value=null;_velocity=0;}
        public double Step(double next,double dt)
        {
            if(_value is null){_previous=next;return(_value=next).Value;}
            // Speed is estimated from the absolute change per second and smoothed with a 1 Hz
            // low-pass.
            _velocity+=(Math.Abs(next-_previous.Value)/dt-_velocity)*(1-Math.Exp(-2*Math.PI*dt));_previous=next;
            // The cutoff rises from 1.6 Hz by 0.08 Hz per unit of speed, so fast motion is
            // followed more closely. At rest with dt 0.05, beta ≈ 0.395.
            double beta=1-Math.Exp(-2*Math.PI*(1.6+.08*_velocity)*dt);return(_value+=beta*(next-_value.Value)).Value;
        }
    }
}
