/*
 * Holds the mutable, serializable avatar data: the model with its layers, meshes, bones, physics,
 * procedural and tracking settings, keyframed clips and sprite sequences. Most classes only carry
 * defaults. Three pieces have behaviour. MeshData.Grid builds a triangulated unit grid,
 * ReactionQueue schedules animation clips by priority through repeated Step calls with elapsed
 * seconds, and SpriteSequence works out a play length from its frames when no duration is set.
 */
namespace HybridVTube.Core;

public sealed class AvatarModel
{
    public int SchemaVersion { get; set; } = 1;
    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, and every new instance gets a fresh one;
    /// deserialized data replaces it.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "Untitled model";
    public ModelType Type { get; set; } = ModelType.Advanced25D;
    public int CanvasWidth { get; set; } = 800;
    public int CanvasHeight { get; set; } = 800;
    public List<AvatarLayer> Layers { get; set; } = [];
    public List<AnimationClip> Animations { get; set; } = [];
    public List<Bone> Bones { get; set; } = [];
    public List<SpriteSequence> Sequences { get; set; } = [];
    public string? Thumbnail { get; set; }
    public DateTimeOffset Modified { get; set; } = DateTimeOffset.UtcNow;
    public SpriteTrackingSettings SpriteTracking { get; set; } = new();
    public ProceduralSettings Procedural { get; set; } = new();
    public TrackingMapping Mapping { get; set; } = new();
    public ModelPresentation Presentation { get; set; } = new();
    public string? DemoTag { get; set; }
    /// <summary>
    /// Null when the model has no Live2D settings; Live2DCatalog.Validate reports a null settings
    /// object as missing.
    /// </summary>
    public Live2DSettings? Live2D { get; set; }
    public override string ToString()=>Name;
}
public sealed class ModelPresentation{public double X{get;set;}public double Y{get;set;}public double Scale{get;set;}=1;}
public sealed class AvatarLayer
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "Layer";
    public LayerRole Role { get; set; }
    public string AssetPath { get; set; } = "";
    /// <summary>
    /// Refers to another layer by its Id string.
    /// </summary>
    public string? ParentId { get; set; }
    /// <summary>
    /// The default 400, 400 is the centre of the default 800×800 canvas.
    /// </summary>
    public double X { get; set; } = 400;
    public double Y { get; set; } = 400;
    public double ScaleX { get; set; } = 1;
    public double ScaleY { get; set; } = 1;
    public double Rotation { get; set; }
    public double PivotX { get; set; } = .5;
    public double PivotY { get; set; } = .5;
    public double Opacity { get; set; } = 1;
    public bool Visible { get; set; } = true;
    public bool Locked { get; set; }
    public int ZIndex { get; set; }
    public string BlendMode { get; set; } = "normal";
    public MeshData? Mesh { get; set; }
    public string? BoneId { get; set; }
    public double BoneWeight { get; set; } = 1;
    public PhysicsSettings Physics { get; set; } = new();
    public int SpriteColumns { get; set; } = 1;
    public int SpriteRows { get; set; } = 1;
    public double SpriteFps { get; set; } = 12;
    public override string ToString()=>Name;
}
public sealed class MeshData
{
    public List<Vertex> Vertices { get; set; } = [];
    public List<int> Indices { get; set; } = [];
    /// <summary>
    /// Clamping to 2–24 guarantees at least one cell and keeps the divisions by columns-1 and
    /// rows-1 from dividing by zero.
    /// </summary>
    public static MeshData Grid(int columns=4,int rows=4)
    {
        columns=Math.Clamp(columns,2,24);rows=Math.Clamp(rows,2,24);
        var m=new MeshData();
        for(int y=0;y<rows;y++)for(int x=0;x<columns;x++)
            m.Vertices.Add(new Vertex{X=(double)x/(columns-1),Y=(double)y/(rows-1),U=(double)x/(columns-1),V=(double)y/(rows-1)});
        // Each cell becomes two triangles from its top-left index a. For cell (0,0) with columns=4
        // this gives (0,1,4) and (1,5,4). A 4×4 grid yields 9 cells and 54 indices.
        for(int y=0;y<rows-1;y++)for(int x=0;x<columns-1;x++){int a=y*columns+x;m.Indices.AddRange([a,a+1,a+columns,a+1,a+columns+1,a+columns]);}
        return m;
    }
}
public sealed class Vertex{public double X{get;set;}public double Y{get;set;}public double U{get;set;}public double V{get;set;}public double Weight{get;set;}=1;public bool Locked{get;set;}}
public sealed class Bone
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "Head bone";
    public string? ParentId { get; set; }
    public double X { get; set; } = 400;
    public double Y { get; set; } = 350;
    public double Rotation { get; set; }
    public double Length { get; set; } = 100;
    public bool TrackHead { get; set; }
    public PhysicsSettings Physics { get; set; } = new();
    public override string ToString()=>Name;
}
public sealed class PhysicsSettings
{
    public bool Enabled { get; set; }
    public double Stiffness { get; set; } = 28;
    public double Damping { get; set; } = 9;
    public double Gravity { get; set; }
    public double Strength { get; set; } = 1;
    public double MaxAngle { get; set; } = 12;
    public double ReturnSpeed { get; set; } = 1;
}
public sealed class ProceduralSettings
{
    public bool Breathing { get; set; } = true;
    public bool AutoBlink { get; set; } = true;
    public bool Bounce { get; set; } = true;
    public bool Sway { get; set; } = true;
    public bool HairSway { get; set; } = true;
    public bool Floating { get; set; } = true;
    public bool SquashStretch { get; set; } = true;
    public bool VoiceShake { get; set; } = true;
    public double Intensity { get; set; } = .5;
    public double Speed { get; set; } = 1;
}
public sealed class TrackingMapping
{
    public double HeadSensitivity { get; set; } = 1;
    public double MouthSensitivity { get; set; } = 1;
    public double EyeSensitivity { get; set; } = 1;
    public double SmoothingMs { get; set; } = 100;
    public double MaxYaw { get; set; } = 25;
    public double MaxPitch { get; set; } = 20;
    public double MaxRoll { get; set; } = 25;
    public string? LeftPose { get; set; }
    public string? RightPose { get; set; }
}
public sealed class AnimationClip
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "New animation";
    public double Duration { get; set; } = 2;
    public bool Loop { get; set; } = true;
    public double Speed { get; set; } = 1;
    public int Priority { get; set; } = 10;
    public string Trigger { get; set; } = "Manual";
    public string Hotkey { get; set; } = "None";
    public List<Keyframe> Keyframes { get; set; } = [];
    public override string ToString()=>Name;
}
/// <summary>
/// Formats as, for example, "1.50s · rotation = 12.5".
/// </summary>
public sealed class Keyframe{public string LayerId{get;set;}="";public string Property{get;set;}="rotation";public double Time{get;set;}public double Value{get;set;}public Easing Easing{get;set;}=Easing.EaseInOut;public override string ToString()=>$"{Time:0.00}s · {Property} = {Value:0.##}";}
/// <summary>
/// Plays at most one clip at a time, with up to 32 clips waiting.
/// </summary>
public sealed class ReactionQueue
{
    /// <summary>
    /// Order records the enqueue sequence, so clips of equal priority start first-in, first-out.
    /// </summary>
    readonly List<(AnimationClip Clip,long Order)> _waiting=[];
    long _order;double _remaining;
    public AnimationClip? Current{get;private set;}
    /// <summary>
    /// Returns false and drops the clip when 32 clips are already waiting.
    /// </summary>
    public bool Enqueue(AnimationClip clip)
    {
        if(_waiting.Count>=32)return false;
        _waiting.Add((clip,_order++));
        return true;
    }
    /// <summary>
    /// Returns the clip that has just started, or null when nothing new starts.
    /// </summary>
    public AnimationClip? Step(double dt)
    {
        // Negative elapsed time is treated as zero.
        _remaining-=Math.Max(0,dt);
        // Picks the highest Priority first, then the earliest enqueued. On an empty list the
        // default tuple has a null Clip.
        var next=_waiting.OrderByDescending(x=>x.Clip.Priority).ThenBy(x=>x.Order).FirstOrDefault();
        // The current clip keeps running while time remains unless a strictly higher-priority clip
        // waits. With a current priority of 10 and 0.5 s left, a waiting 20 takes over now, but a
        // waiting 10 does not.
        if(Current is not null&&_remaining>0&&(next.Clip is null||next.Clip.Priority<=Current.Priority))return null;
        // Once the time has run out and nothing waits, Current is cleared.
        if(next.Clip is null){Current=null;return null;}
        // Speed is floored at 0.1. Duration 2 with Speed 0.5 gives 4 s, and Speed 0 gives 20 s.
        _waiting.Remove(next);Current=next.Clip;_remaining=Current.Duration/Math.Max(.1,Current.Speed);return Current;
    }
    /// <summary>
    /// Also zeroes the remaining time, so the next Step starts whatever is enqueued afterwards at
    /// once.
    /// </summary>
    public void Clear(){_waiting.Clear();Current=null;_remaining=0;}
}
/// <summary>
/// A DelayMs of zero or less falls back to the sequence's FrameIntervalMs in EffectiveDuration.
/// </summary>
public sealed class SpriteFrame{public string Id{get;set;}=Guid.NewGuid().ToString("N");public string AssetPath{get;set;}="";public double DelayMs{get;set;}}
public sealed class SpriteSequence
{
    public string Id{get;set;}=Guid.NewGuid().ToString("N");
    public string Name{get;set;}="Animation";
    public bool Enabled{get;set;}=true;
    public SpriteSlot? Slot{get;set;}
    public bool Loop{get;set;}=true;
    public double FrameIntervalMs{get;set;}=100;
    public double CooldownMs{get;set;}=700;
    public double Duration{get;set;}
    public string Hotkey{get;set;}="None";
    public List<SpriteFrame> Frames{get;set;}=[];
    /// <summary>
    /// Returns seconds. A positive Duration wins; otherwise frame delays in milliseconds are summed
    /// and divided by 1000, with a floor of 0.05. Delays of 0, 200 and 0 at a 100 ms interval give
    /// 0.4, and no frames at all gives 0.05.
    /// </summary>
    public double EffectiveDuration=>Duration>0?Duration:Math.Max(.05,Frames.Sum(f=>f.DelayMs>0?f.DelayMs:FrameIntervalMs)/1000);
    public override string ToString()=>Name;
}
public sealed class SpriteTrackingSettings
{
    public double BlinkThreshold{get;set;}=.65;
    public double SmileThreshold{get;set;}=.55;
    public double TiltThreshold{get;set;}=10;
    public double LoudThreshold{get;set;}=600;
    public double ExpressionHoldMs{get;set;}=180;
    public bool RotateWhenTiltMissing{get;set;}=true;
    public bool InvertTilt{get;set;}
    public bool InvertPitch{get;set;}
    public bool AutomaticExpressions{get;set;}=true;
}
