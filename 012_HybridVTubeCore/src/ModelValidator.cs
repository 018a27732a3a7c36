/*
 * Checks an avatar model against fixed structural and numeric limits and returns readable error
 * messages, with an empty list meaning the model passed. Validate walks the presentation, sprite
 * sequences, tracking thresholds, layers, bones and keyframe animations in that order. For each
 * layer it calls ValidateMesh, and for layers and bones it calls ValidPhysics. SafeAssetPath is
 * shared by layer and frame paths and is public. Some null checks return a single-message list at
 * once instead of the errors gathered so far, so later checks can dereference those members
 * without guarding.
 */
namespace HybridVTube.Core;
public static class ModelValidator {
    /// <summary>
    /// A keyframe's Property must appear in this list exactly, compared case-sensitively, and
    /// ValidKeyValue gives some of these names narrower value ranges.
    /// </summary>
    public static readonly string[] AllowedProperties = ["x","y","rotation","scaleX","scaleY","opacity","pivotX","pivotY","spriteState","meshX","meshY","boneRotation"];
    public static IReadOnlyList<string> Validate(AvatarModel model){
        var errors = new List<string>();
        // Summing the three values first lets one IsFinite call catch a NaN or infinity in any of
        // them before the range checks run.
        if(model.Presentation is null || !double.IsFinite(model.Presentation.Scale+model.Presentation.X+model.Presentation.Y) || model.Presentation.Scale < .1 || model.Presentation.Scale > 4 || Math.Abs(model.Presentation.X)>2 || Math.Abs(model.Presentation.Y)>2) errors.Add("Invalid model presentation.");
        // When this returns, errors already added, such as the presentation message, are not
        // returned, and the sequence loop below relies on every sequence and frame being non-null.
        if(model.Sequences is null || model.SpriteTracking is null || model.Sequences.Any(s=>s is null || s.Frames is null || s.Frames.Any(f=>f is null))) return new[]{"Invalid sprite animation data."};
        if(!Enum.IsDefined(model.Type)) errors.Add("Unknown model type.");
        if(model.Type==ModelType.Live2D) errors.AddRange(Live2DCatalog.Validate(model.Live2D));
        // A SimplePng model may have at most one frame per sequence, so a sequence with two frames
        // is rejected.
        if(model.Type==ModelType.SimplePng){if(model.Sequences.Any(s=>s.Frames.Count>1)) errors.Add("Type 1 uses one image per state.");}
        if(model.Sequences.Count>128||model.Sequences.Sum(s=>s.Frames.Count)>1000) errors.Add("Limit: 128 animations / 1000 frames per model.");
        if(model.Sequences.Select(s=>s.Id).Distinct().Count()!=model.Sequences.Count) errors.Add("Duplicate sequence IDs.");
        // Sequences without a slot are ignored, so many unslotted sequences are allowed, but two
        // sequences sharing the same slot value are not.
        if(model.Sequences.Where(s=>s.Slot is not null).GroupBy(s=>s.Slot).Any(g=>g.Count()>1)) errors.Add("Duplicate built-in animation slot.");
        foreach(var s in model.Sequences)
        {
            if(string.IsNullOrWhiteSpace(s.Id)||string.IsNullOrWhiteSpace(s.Name)||s.Name.Length>120||s.Slot is{}sl&&!Enum.IsDefined(sl)) errors.Add("Invalid animation identity or slot.");
            if(!double.IsFinite(s.Duration+s.FrameIntervalMs+s.CooldownMs)||s.Duration<0||s.Duration>60||s.FrameIntervalMs<16||s.FrameIntervalMs>5000||s.CooldownMs<0||s.CooldownMs>60000||s.Frames.Count>240) errors.Add("Invalid animation timing (16–5000 ms/frame, max 240 frames/clip).");
            // A DelayMs of exactly 0 passes, while any other value must lie in 16–5000, so 10 is
            // rejected and 0 or 16 is accepted.
            foreach(var f in s.Frames)
                if(string.IsNullOrEmpty(f.AssetPath)||!SafeAssetPath(f.AssetPath)||!double.IsFinite(f.DelayMs)||(f.DelayMs!=0&&(f.DelayMs<16||f.DelayMs>5000))) errors.Add("Invalid animation frame path or delay.");
        }
        var t=model.SpriteTracking;if(!double.IsFinite(t.BlinkThreshold+t.SmileThreshold+t.TiltThreshold+t.LoudThreshold+t.ExpressionHoldMs)||t.BlinkThreshold<.1||t.BlinkThreshold>1||t.SmileThreshold<.1||t.SmileThreshold>1||t.TiltThreshold<2||t.TiltThreshold>40||t.LoudThreshold<100||t.LoudThreshold>1000||t.ExpressionHoldMs<0||t.ExpressionHoldMs>5000) errors.Add("Invalid sprite tracking thresholds.");
        // This guard comes after the sprite checks, so the sprite-related errors above are dropped
        // when any of these members is null.
        if(model.Layers is null || model.Animations is null || model.Bones is null || model.Mapping is null || model.Procedural is null) return new[]{"Model collections and settings cannot be null."};
        if(model.Layers.Any(l=>l is null||l.Physics is null||l.AssetPath is null||l.Id is null)||model.Bones.Any(b=>b is null||b.Id is null||b.Physics is null)||model.Animations.Any(a=>a is null||a.Keyframes is null||a.Keyframes.Any(k=>k is null))) return new[]{"Layers, bones and keyframes cannot contain null fields."};
        if(model.SchemaVersion!=1) errors.Add($"Schema {model.SchemaVersion} is unsupported. This build supports schema 1.");
        // The "N" format means 32 hex digits with no hyphens or braces.
        if(model.Id is null||model.Id.Length!=32||!Guid.TryParseExact(model.Id,"N",out _)) errors.Add("Model ID must be a GUID in N format.");
        if(string.IsNullOrWhiteSpace(model.Name)||model.Name.Length>120) errors.Add("Model name must contain 1–120 characters.");
        if(model.CanvasWidth<64||model.CanvasWidth>8192||model.CanvasHeight<64||model.CanvasHeight>8192) errors.Add("Canvas must be between 64 and 8192 pixels.");
        if(model.Layers.Count>128) errors.Add("A model can contain at most 128 layers.");
        var proc=model.Procedural; if(!double.IsFinite(proc.Intensity+proc.Speed)||proc.Intensity<0||proc.Intensity>1||proc.Speed<.1||proc.Speed>5) errors.Add("Invalid procedural intensity or speed.");
        var map=model.Mapping;if(!double.IsFinite(map.HeadSensitivity+map.EyeSensitivity+map.MouthSensitivity+map.SmoothingMs+map.MaxYaw+map.MaxPitch+map.MaxRoll)||map.SmoothingMs<1||map.SmoothingMs>2000||map.HeadSensitivity<0||map.HeadSensitivity>5||map.MouthSensitivity<0||map.MouthSensitivity>5||map.EyeSensitivity<0||map.EyeSensitivity>5||map.MaxYaw<0||map.MaxYaw>60||map.MaxPitch<0||map.MaxPitch>60||map.MaxRoll<0||map.MaxRoll>60) errors.Add("Invalid tracking sensitivity or smoothing.");
        // A pose ID that is set must match some layer's Id, and a null pose ID is not checked.
        if(map.LeftPose!=null&&!model.Layers.Any(l=>l.Id==map.LeftPose) || map.RightPose!=null&&!model.Layers.Any(l=>l.Id==map.RightPose)) errors.Add("A mapped head pose layer does not exist.");
        if(model.Layers.Select(l=>l.Id).Distinct().Count()!=model.Layers.Count) errors.Add("Duplicate layer IDs.");
        foreach(var l in model.Layers)
        {
            if(!double.IsFinite(l.X+l.Y+l.Rotation+l.ScaleX+l.ScaleY+l.PivotX+l.PivotY+l.Opacity)) errors.Add(l.Name+": transform is not finite.");
            if(Math.Abs(l.X)>32768||Math.Abs(l.Y)>32768||Math.Abs(l.ScaleX)>20||Math.Abs(l.ScaleY)>20||l.Opacity<0||l.Opacity>1||l.PivotX<0||l.PivotX>1||l.PivotY<0||l.PivotY>1) errors.Add(l.Name+": transform outside supported range.");
            if(!SafeAssetPath(l.AssetPath)) errors.Add(l.Name+": unsafe asset path.");
            // Follows ParentId links upward and records each ID visited. For A→B→A: seen starts as
            // {A}, B is added, B's parent A is already present, so a cycle is reported. The walk
            // stops at the first cycle or missing parent, which bounds it by the layer count.
            var seen=new HashSet<string>{l.Id};string? parent=l.ParentId; while(parent is not null){if(!seen.Add(parent)){errors.Add(l.Name+": layer parenting cycle.");break;} var up=model.Layers.Find(x=>x.Id==parent); if(up is null){errors.Add(l.Name+": parent does not exist.");break;} parent=up.ParentId;}
            if(l.Mesh is not null) errors.AddRange(ValidateMesh(l.Mesh).Select(e=>l.Name+": "+e));
            if(l.BoneId is not null&&!model.Bones.Any(b=>b.Id==l.BoneId)) errors.Add(l.Name+": bound bone is missing.");
            // Both sheet dimensions must be whole numbers from 1 to 64, so 0 columns or 65 rows
            // fails.
            if(l.SpriteColumns is<1 or>64||l.SpriteRows is<1 or>64) errors.Add(l.Name+": invalid sprite sheet dimensions.");
            if(!double.IsFinite(l.SpriteFps)||l.SpriteFps<.1||l.SpriteFps>120) errors.Add(l.Name+": sprite FPS must be 0.1–120.");
            if(!double.IsFinite(l.BoneWeight)||l.BoneWeight<0||l.BoneWeight>1) errors.Add(l.Name+": bone influence must be 0–1.");
            if(!ValidPhysics(l.Physics)) errors.Add(l.Name+": physics settings exceed supported ranges.");
        }
        if(model.Bones.Count>128 || model.Bones.Select(b=>b.Id).Distinct().Count()!=model.Bones.Count) errors.Add("Invalid or duplicate bone IDs.");
        foreach(var b in model.Bones)
        {
            // Bone checks stop at the first problem per bone only within the parent walk, and one
            // bone can add both a transform error and a parenting error.
            if(b.Length<10||b.Length>1000||!double.IsFinite(b.Length)||!double.IsFinite(b.X+b.Y+b.Rotation)||!ValidPhysics(b.Physics)) errors.Add("Invalid bone transform or physics.");
            var seen=new HashSet<string>{b.Id};
            string? p=b.ParentId;
            while(p!=null){
                if(!seen.Add(p)){errors.Add("Bone parenting cycle.");break;}
                var up=model.Bones.Find(x=>x.Id==p);
                if(up==null){errors.Add("Missing parent bone.");break;}
                p=up.ParentId;
            }
        }
        if(model.Animations.Count>256 || model.Animations.Sum(a=>a.Keyframes.Count)>20000) errors.Add("Too many animations or keyframes.");
        foreach(var a in model.Animations)
        {
            if(!double.IsFinite(a.Duration)||a.Duration<=0||a.Duration>3600||!double.IsFinite(a.Speed)||a.Speed<=0||a.Speed>8) errors.Add(a.Name+": invalid duration/speed.");
            // A keyframe targets a layer by ID, or a bone only when its Property is
            // "boneRotation". It must also satisfy the animation's time window (0 to Duration) and
            // ValidKeyValue.
            foreach(var k in a.Keyframes)
                if(!double.IsFinite(k.Time+k.Value)||k.Time<0||k.Time>a.Duration||(!model.Layers.Any(l=>l.Id==k.LayerId)&&!(k.Property=="boneRotation"&&model.Bones.Any(b=>b.Id==k.LayerId)))|| !AllowedProperties.Contains(k.Property)||!ValidKeyValue(k)) errors.Add(a.Name+": invalid keyframe.");
        }
        return errors;
    }
    /// <summary>
    /// Each physics field has its own inclusive range, and the leading finite-sum check makes any
    /// NaN or infinity fail before those comparisons.
    /// </summary>
    static bool ValidPhysics(PhysicsSettings p)=>double.IsFinite(p.Stiffness+p.Damping+p.Gravity+p.MaxAngle+p.ReturnSpeed+p.Strength)&&p.Stiffness is >=0 and<=200&&p.Damping is >=.1 and<=50&&p.Gravity is >=-50 and<=50&&p.MaxAngle is >=0 and<=90&&p.ReturnSpeed is>=.1 and<=10&&p.Strength is>=0 and<=10;
    /// <summary>
    /// Normalized properties are limited to 0–1, mesh offsets to ±0.1, and scales to ±10.
    /// spriteState runs from 0 to 4095, and anything else, including boneRotation, is limited to
    /// ±32768.
    /// </summary>
    static bool ValidKeyValue(Keyframe k)=>k.Property switch{"opacity"or"pivotX"or"pivotY"=>k.Value>=0&&k.Value<=1,"meshX"or"meshY"=>k.Value>=-.1&&k.Value<=.1,"scaleX"or"scaleY"=>Math.Abs(k.Value)<=10,"spriteState"=>k.Value>=0&&k.Value<=4095,_=>Math.Abs(k.Value)<=32768};
    /// <summary>
    /// A null or empty path counts as acceptable here, and callers such as the frame check reject
    /// empty paths themselves. Otherwise the path must be relative, use only '/' separators, have
    /// no empty, "." or ".." segments, and begin with "assets/". "assets/face.png" passes, while
    /// "assets//a.png" and "assets/../a.png" fail.
    /// </summary>
    public static bool SafeAssetPath(string? path)=>string.IsNullOrEmpty(path)||!Path.IsPathRooted(path)&&!path.Contains(':')&&!path.Contains('\\')&&path.Split('/').All(p=>p.Length>0&&p!="."&&p!="..")&&path.StartsWith("assets/",StringComparison.Ordinal);
    public static IReadOnlyList<string> ValidateMesh(MeshData mesh)
    {
        var e=new List<string>();
        if(mesh.Vertices is null || mesh.Indices is null || mesh.Vertices.Any(v=>v==null)) return new[]{"Mesh data cannot contain null fields."};
        int n=mesh.Vertices.Count;
        // The index count must be a multiple of three because indices are read as consecutive
        // triangles.
        if(n<3||n>1024||mesh.Indices.Count<3||mesh.Indices.Count>6144||mesh.Indices.Count%3!=0) return new[]{"Invalid mesh size."};
        if(mesh.Vertices.Any(v=>!double.IsFinite(v.X+v.Y+v.U+v.V+v.Weight)||v.Weight<0||v.Weight>1||v.U<0||v.U>1||v.V<0||v.V>1||v.X<-.5||v.X>1.5||v.Y<-.5||v.Y>1.5)) e.Add("Vertex or UV outside safe range.");
        for(int i=0;i<mesh.Indices.Count;i+=3)
        {
            // Only this triangle's three indices are checked, and the loop stops at the first bad
            // one so the element access below never goes out of range.
            if(mesh.Indices.Skip(i).Take(3).Any(x=>x<0||x>=mesh.Vertices.Count)){e.Add("Mesh index out of bounds.");break;}
            var a=mesh.Vertices[mesh.Indices[i]];var b=mesh.Vertices[mesh.Indices[i+1]];var c=mesh.Vertices[mesh.Indices[i+2]];
            // cp and uv are twice the signed area of the triangle in position space and in texture
            // space. For a=(0,0), b=(1,0), c=(0,1) with matching UVs, both are 1, so the product
            // is positive. Swapping b's and c's UVs makes uv −1, and the triangle is rejected as
            // inverted.
            double cp=(b.X-a.X)*(c.Y-a.Y)-(b.Y-a.Y)*(c.X-a.X), uv=(b.U-a.U)*(c.V-a.V)-(b.V-a.V)*(c.U-a.U);
            // A near-zero position area counts as collapsed, and a product at or below zero means
            // the winding differs between positions and UVs or the UV triangle is degenerate.
            if(Math.Abs(cp)<.0000001||cp*uv<=0){e.Add("Mesh has a collapsed or inverted triangle. Move the vertex back.");break;}
        }
        return e;
    }
}
public enum BaseState{Idle,Speaking,Muted,Deafened,NoCamera,TrackingLost}
