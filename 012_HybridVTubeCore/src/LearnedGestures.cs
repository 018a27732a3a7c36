/*
 * Learns short head and body movements from a live feature stream and recognizes them later.
 * GestureRecorder accepts snapshots after a one-second countdown and stores at most one every 75
 * ms. When the chosen duration is reached, it resamples them into a fixed-rate template, keeps the
 * channels that moved, and exposes the result as Pending. GestureRecognizer keeps a rolling
 * 7.6-second history of the same snapshots and matches the recent window, at three playback
 * speeds, against each valid stored gesture with a time-warped distance. It returns at most one
 * gesture per call, gated by thresholds, re-arming, cooldowns and ambiguity checks.
 */
namespace HybridVTube.Core;
using System.Text.Json.Serialization;
public sealed class LearnedGesture {
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string File { get; set; } = "";
    public bool Enabled { get; set; } = true;
    /// <summary>
    /// FeatureVersion 1 stores the 12 face features and 2 the UpperBodyFeatures layout.
    /// TrackingRevision below 2 keeps Compatible from accepting gaze channels.
    /// </summary>
    public int FeatureVersion { get; set; } = 1; public GestureParts RequiredParts { get; set; } = GestureParts.Face; public int TrackingRevision { get; set; } = 1;
    public bool Expression { get; set; }
    public double Duration { get; set; }
    /// <summary>
    /// Scale is 0 to 100, matching the recognizer's confidence; Valid accepts 60 to 98.
    /// </summary>
    public double MinimumScore { get; set; } = 85;
    public double CooldownSeconds { get; set; } = 3;
    public double ExpressionSeconds { get; set; } = 3;
    public List<int> Channels { get; set; } = [];
    public List<double[]> Samples { get; set; } = [];
    public override string ToString() => Name;
}
public static class GestureFeatures {
    public const int Count = 12;
    /// <summary>
    /// Rejects templates on revision 1 that use gaze channels 8 or 9. Also rejects any template
    /// that uses a blink channel while some sample has the two blinks more than 0.5 apart.
    /// </summary>
    public static bool Compatible(LearnedGesture g) => (g.TrackingRevision >= 2 || !g.Channels.Any(c => c is 8 or 9)) && (!g.Channels.Any(c => c is 4 or 5) || !g.Samples.Any(s => Math.Abs(s[4] - s[5]) > .5));
    /// <summary>
    /// Channel order matters because indices elsewhere refer to it: 3 is mouth, 4 and 5 are the
    /// blinks, 7 is brow and 8 and 9 are gaze. Angles are scaled (yaw and roll by 30, pitch by 25)
    /// and position is doubled.
    /// </summary>
    public static double[] From(FaceFrame f) => [f.Yaw/30, f.Pitch/25, f.Roll/30, f.Mouth, f.BlinkLeft, f.BlinkRight, f.Smile, f.Brow, f.GazeX, f.GazeY, f.X*2, f.Y*2];
    /// <summary>
    /// A channel is kept when its range reaches 0.35 for blinks, 0.3 for gaze or 0.2 otherwise.
    /// Channels 3 to 7 are also kept when held away from zero, e.g. a mouth steady at 0.7 has range
    /// 0 but mean 0.7 &gt; 0.6. Needs at least one sample.
    /// </summary>
    public static List<int> SelectChannels(IReadOnlyList<double[]> samples) { List<int> keep = []; for(int c=0;c<Count;c++){ double range=samples.Max(s=>s[c])-samples.Min(s=>s[c]), motion=samples.Average(s=>Math.Abs(s[c])), threshold=c is 4 or 5 ? .35 : c is 8 or 9 ? .3 : .2; if(range>=threshold||c is >=3 and <=7&&motion>(c==7?.55:.6))keep.Add(c); } return keep; }
    /// <summary>
    /// The four timing values are summed so that a single IsFinite check catches NaN or infinity in
    /// any of them before the range checks. A channel must fit the version's vector length and
    /// belong to a required part. Every sample must match that length, with finite values no larger
    /// than 4 in magnitude.
    /// </summary>
    public static bool Valid(LearnedGesture? g) => g is not null && Guid.TryParseExact(g.Id, "N", out _) && g.FeatureVersion is 1 or 2 && g.TrackingRevision is 1 or 2 && g.RequiredParts != GestureParts.None && (g.RequiredParts & ~GestureParts.All) == 0 && !(g.FeatureVersion==1&&g.RequiredParts!=GestureParts.Face) && !string.IsNullOrWhiteSpace(g.Name) && g.Name.Length <= 120 && double.IsFinite(g.Duration + g.MinimumScore + g.CooldownSeconds + g.ExpressionSeconds) && g.Duration is >= 1 and <= 5 && g.MinimumScore is >= 60 and <= 98 && g.CooldownSeconds is >= 1 and <= 30 && g.ExpressionSeconds is >= .3 and <= 30 && g.Channels is {Count:>0 and <=UpperBodyFeatures.Count} && g.Channels.Distinct().Count()==g.Channels.Count && g.Channels.All(c=>c>=0&&c<(g.FeatureVersion==1?Count:UpperBodyFeatures.Count)&&(g.RequiredParts&UpperBodyFeatures.Part(c))!=0) && g.Samples is {Count:>=8 and <=64} && g.Samples.All(s=>s?.Length==(g.FeatureVersion==1?Count:UpperBodyFeatures.Count)&&s.All(x=>double.IsFinite(x)&&Math.Abs(x)<=4));
}
/// <summary>
/// Time is in seconds: relative to the recording start in the recorder and Unix time in the
/// recognizer.
/// </summary>
internal sealed record GesturePoint(double Time, double[] Values, GestureParts Available = GestureParts.Face);
/// <summary>
/// Produces count evenly spaced vectors across the first-to-last time span by linear interpolation;
/// the cursor only moves forward, so points must be time-ordered. E.g. points at 0, 0.1 and 0.2
/// with count 5 give t = 0, 0.05, 0.1, 0.15, 0.2. Equal timestamps give progress 0.
/// </summary>
internal static class GestureSampling { public static List<double[]> Resample(IReadOnlyList<GesturePoint> points, int count) { List<double[]> output = new(count); int cursor=0; for(int i=0;i<count;i++){ double t=points[0].Time+(points[^1].Time-points[0].Time)*i/(count-1); while(cursor+1<points.Count-1&&points[cursor+1].Time<t)cursor++; var a=points[cursor];var b=points[Math.Min(cursor+1,points.Count-1)];double progress=b.Time>a.Time?Math.Clamp((t-a.Time)/(b.Time-a.Time),0,1):0; output.Add(a.Values.Select((v,j)=>v+(b.Values[j]-v)*progress).ToArray()); } return output; } }
public sealed class GestureRecorder {
    /// <summary>
    /// _lastFace is the time of the last frame that had all required parts. _missingSince marks
    /// when a required non-face part first went missing.
    /// </summary>
    private readonly List<GesturePoint> _points = []; private DateTimeOffset _start,_lastFace; private DateTimeOffset?_missingSince; private LearnedGesture? _target; public string State { get; private set; } = "Idle"; public double Progress { get; private set; } public double SecondsRemaining { get; private set; } public LearnedGesture? Pending { get; private set; } public string TargetName => _target?.Name ?? ""; public bool Busy => State is "Preparing" or "Recording";
    public void Cancel() { State="Idle"; Pending=null; _target=null; _points.Clear(); Progress=0; _missingSince=null; }
    /// <summary>
    /// Recording begins one second after now, and _lastFace starts there too, so frames must arrive
    /// within 0.4 s of that start.
    /// </summary>
    public void Start(string name,string file,bool expression,double duration,DateTimeOffset now,GestureParts parts=GestureParts.Face) { if(duration is < 1 or > 5||!double.IsFinite(duration))throw new ArgumentOutOfRangeException(nameof(duration)); if(parts==GestureParts.None||(parts&~GestureParts.All)!=0)throw new ArgumentOutOfRangeException(nameof(parts)); Cancel(); _target=new LearnedGesture{FeatureVersion=parts==GestureParts.Face?1:2,RequiredParts=parts,TrackingRevision=2,Name=name[..Math.Min(name.Length,120)],File=file,Expression=expression,Duration=duration}; _start=now.AddSeconds(1);_lastFace=_start;State="Preparing";SecondsRemaining=1; }
    public void Push(FaceFrame f,UpperBodyFrame? body=null)=>Push(GestureSnapshot.From(f,body));
    /// <summary>
    /// A missing face fails at once, while other missing parts are tolerated for 200 ms. Frames
    /// with missing parts are not recorded. Points closer than 75 ms to the previous point are
    /// dropped, and version 1 keeps only the first 12 features.
    /// </summary>
    public void Push(GestureSnapshot f) { if(!Busy||f.Timestamp<_start)return; if(_target!.RequiredParts.HasFlag(GestureParts.Face)&&!f.Available.HasFlag(GestureParts.Face)){Fail("LostFace");return;} if((f.Available&_target.RequiredParts)!=_target.RequiredParts){_missingSince??=f.Timestamp; if(f.Timestamp-_missingSince.Value >TimeSpan.FromMilliseconds(200))Fail("MissingParts"); return;}_missingSince=null;if(f.Timestamp-_lastFace>TimeSpan.FromSeconds(.4)){Fail("LostFace");return;}_lastFace=f.Timestamp; if(_points.Count==0||(f.Timestamp-_start).TotalSeconds-_points[^1].Time>=.075)_points.Add(new((f.Timestamp-_start).TotalSeconds,_target.FeatureVersion==1?f.Features[..GestureFeatures.Count]:f.Features,f.Available));Tick(f.Timestamp); }
    /// <summary>
    /// Resampling uses 10 per second for version 1 and 8 for version 2, plus one. A 5 s recording
    /// gives 51 or 41 samples and a 1 s recording 11 or 9, all inside Valid's 8 to 64. The span
    /// must be within 0.3 s of the duration.
    /// </summary>
    public void Tick(DateTimeOffset now) { if(!Busy||_target==null)return; if(now<_start){SecondsRemaining=(_start-now).TotalSeconds;return;} State="Recording"; double elapsed=(now-_start).TotalSeconds;Progress=Math.Clamp(elapsed/_target.Duration,0,1);SecondsRemaining=Math.Max(0,_target.Duration-elapsed); if(now-_lastFace>TimeSpan.FromSeconds(.4)){Fail("LostFace");return;} if(elapsed<_target.Duration)return; if(_points.Count<8||_points[^1].Time-_points[0].Time<_target.Duration-.3){Fail("TooShort");return;} _target.Samples=GestureSampling.Resample(_points,(int)Math.Round(_target.Duration*(_target.FeatureVersion==1?10:8))+1); if(_target.FeatureVersion==2)foreach(var s in _target.Samples)for(int i=0;i<s.Length;i++)s[i]=Math.Round(s[i],4); _target.Channels=_target.FeatureVersion==1?GestureFeatures.SelectChannels(_target.Samples):UpperBodyFeatures.SelectChannels(_target.Samples,_target.RequiredParts); if(_target.Channels.Count==0){Fail("TooStill");return;} Pending=_target;State="Ready";Progress=1; }
    /// <summary>
    /// _target stays set, but the new state is not Busy, so Push and Tick ignore input until Start
    /// or Cancel.
    /// </summary>
    private void Fail(string state){State=state;Pending=null;_points.Clear();}
}
public sealed class GestureRecognizer {
    /// <summary>
    /// Per gesture Id: Armed allows firing, Since is when confidence first fell 10 below the
    /// minimum, and Fired is the last firing time.
    /// </summary>
    private readonly List<GesturePoint> _history=[]; private readonly Dictionary<string,(bool Armed,double Since,double Fired)> _states=[]; private double _lastSample=double.NegativeInfinity,_lastAction=double.NegativeInfinity;
    public double Score { get; private set; } public string? ClosestId { get; private set; } public bool Ambiguous { get; private set; }
    /// <summary>
    /// LostFace drops only the history and the displayed score. Arming and cooldowns survive, so a
    /// brief tracking loss does not allow an immediate repeat.
    /// </summary>
    public void Reset(){_history.Clear();_states.Clear();_lastSample=_lastAction=double.NegativeInfinity;Score=0;ClosestId=null;Ambiguous=false;} public void LostFace(){_history.Clear();_lastSample=double.NegativeInfinity;Score=0;ClosestId=null;Ambiguous=false;}
    public LearnedGesture? Push(FaceFrame f,IReadOnlyList<LearnedGesture> gestures) => Push(GestureSnapshot.From(f,null),gestures);
    /// <summary>
    /// A gap over 0.4 s since the last sample discards the history. The 7.6 s window covers the
    /// longest span, 5 s × 1.3, plus margin.
    /// </summary>
    public LearnedGesture? Push(GestureSnapshot f,IReadOnlyList<LearnedGesture> gestures) { double now=f.Timestamp.ToUnixTimeMilliseconds()/1000.0; if(f.Available==GestureParts.None){LostFace();return null;} if(now-_lastSample>.4)LostFace(); if(now-_lastSample<.075)return null;_lastSample=now;_history.Add(new(now,f.Features,f.Available));_history.RemoveAll(p=>p.Time<now-7.6);List<(LearnedGesture,double)> scores=[];
        // Only the first 24 enabled gestures are scored. Each speed needs history reaching back
        // span − 0.15 s and at least 8 points that all have the required parts. E.g. 3 s at speed
        // 0.7 resamples 2.1 s into 22 samples.
        foreach(var g in gestures.Where(g=>g.Enabled).Take(24)){if(!GestureFeatures.Valid(g)||!GestureFeatures.Compatible(g))continue;double confidence=0;bool sufficient=false;foreach(double speed in new[]{.7,1,1.3}){double span=g.Duration*speed;if(_history.Count<8||now-_history[0].Time<span-.15)continue;var window=_history.Where(p=>p.Time>=now-span-.04).ToArray();if(window.Length<8||window.Any(p=>(p.Available&g.RequiredParts)!=g.RequiredParts))continue;sufficient=true;var sampled=GestureSampling.Resample(window,Math.Clamp((int)Math.Round(span*(g.FeatureVersion==1?10:8))+1,8,64));
                // A speed is skipped when a channel that moved over 0.2 in the template moves
                // under 55% of that range live. Confidence is 100 × (1 − distance), floored at 0,
                // so a distance of 0.1 scores 90.
                if(g.Channels.Any(c=>g.Samples.Max(s=>s[c])-g.Samples.Min(s=>s[c])>.2&&sampled.Max(s=>s[c])-sampled.Min(s=>s[c])<(g.Samples.Max(s=>s[c])-g.Samples.Min(s=>s[c]))*.55))continue;confidence=Math.Max(confidence,100*Math.Max(0,1-Distance(g.Samples,sampled,g.Channels,g.FeatureVersion==2)));}
            // Staying 10 below the minimum for 0.6 s re-arms the gesture; any other score resets
            // that timer. Insufficient history leaves Since unchanged.
            scores.Add((g,confidence));var state=_states.GetValueOrDefault(g.Id,(Armed:true,Since:double.NaN,Fired:double.NegativeInfinity));if(sufficient&&confidence<g.MinimumScore-10){if(double.IsNaN(state.Since))state.Since=now;if(now-state.Since>=.6)state.Armed=true;}else state.Since=double.NaN;_states[g.Id]=state;}
        // Above-threshold gestures come first, and among them higher Specificity wins before
        // score. Everything else is ordered by score.
        scores.Sort((a,b)=>(a.Item2>=a.Item1.MinimumScore)!=(b.Item2>=b.Item1.MinimumScore)?(a.Item2>=a.Item1.MinimumScore?-1:1):a.Item2>=a.Item1.MinimumScore&&UpperBodyFeatures.Specificity(b.Item1)!=UpperBodyFeatures.Specificity(a.Item1)?UpperBodyFeatures.Specificity(b.Item1).CompareTo(UpperBodyFeatures.Specificity(a.Item1)):b.Item2.CompareTo(a.Item2));Score=scores.FirstOrDefault().Item2;ClosestId=scores.Count>0?scores[0].Item1.Id:null;Ambiguous=false;
        // Two close matches within 4 points with equal specificity but a different file or
        // expression block firing. Firing disarms the gesture and starts its cooldown and the
        // global 1 s gap.
        if(scores.Count==0)return null;var winner=scores[0];if(winner.Item2<winner.Item1.MinimumScore)return null;Ambiguous=scores.Skip(1).Any(s=>s.Item2>=s.Item1.MinimumScore&&UpperBodyFeatures.Specificity(s.Item1)==UpperBodyFeatures.Specificity(winner.Item1)&&winner.Item2-s.Item2<4&&(s.Item1.File!=winner.Item1.File||s.Item1.Expression!=winner.Item1.Expression));var winnerState=_states[winner.Item1.Id];if(Ambiguous||!winnerState.Armed||now-winnerState.Fired<winner.Item1.CooldownSeconds||now-_lastAction<1)return null;_states[winner.Item1.Id]=(false,double.NaN,now);_lastAction=now;return winner.Item1; }
    /// <summary>
    /// Version 2 costs are grouped per body part, and the worst part's mean squared error
    /// dominates. Near-static templates, where every channel's range is under 0.12, use
    /// proportional alignment. Otherwise dynamic time warping within a ±0.3 band returns the RMS
    /// cost along the path; with no path the result is infinite and confidence is 0.
    /// </summary>
    private static double Distance(IReadOnlyList<double[]> a,IReadOnlyList<double[]> b,IReadOnlyList<int> channels,bool grouped) { int[][] groups=grouped?channels.GroupBy(UpperBodyFeatures.Part).Select(g=>g.ToArray()).ToArray():[channels.ToArray()]; double Cost(double[] x,double[] y)=>groups.Max(g=>g.Sum(c=>(x[c]-y[c])*(x[c]-y[c]))/g.Length); if(grouped&&channels.All(c=>a.Max(s=>s[c])-a.Min(s=>s[c])<.12))return Math.Sqrt(b.Select((s,i)=>Cost(a[(int)Math.Round(i*(a.Count-1.0)/Math.Max(1,b.Count-1))],s)).Average()); int n=a.Count,m=b.Count;var d=Enumerable.Repeat(double.PositiveInfinity,m+1).ToArray();var steps=new int[m+1];var next=new double[m+1];var nextSteps=new int[m+1];d[0]=0;for(int i=1;i<=n;i++){Array.Fill(next,double.PositiveInfinity);Array.Clear(nextSteps);for(int j=1;j<=m;j++){double cost=Cost(a[i-1],b[j-1]);if(Math.Abs(i/(double)n-j/(double)m)>.3)continue;var options=new[]{(m:d[j-1],s:steps[j-1]),(m:d[j],s:steps[j]),(m:next[j-1],s:nextSteps[j-1])};var best=options.Aggregate((m:double.PositiveInfinity,s:0),(acc,v)=>v.m<acc.m?v:acc);next[j]=best.m+cost;nextSteps[j]=best.s+1;}(d,next)=(next,d);(steps,nextSteps)=(nextSteps,steps);}return Math.Sqrt(d[m]/Math.Max(1,steps[m]));
    }
}
public sealed class Live2DSettings {
    public const double DefaultMouthSensitivity=.4; public int MouthSensitivityVersion { get; set; }
    public string ModelFile { get; set; } = "";
    public List<string> Assets { get; set; } = []; public List<Live2DAction> Motions { get; set; } = []; public List<Live2DAction> Expressions { get; set; } = []; public List<Live2DMapping> Mappings { get; set; } = []; public List<string> ImportNotes { get; set; } = []; public List<Live2DImportWarning> ImportWarnings { get; set; } = [];
    public bool Physics { get; set; } = true; public bool IdleEnabled { get; set; } = true; public bool AutoBlink { get; set; } = true; public bool AutoSmirk { get; set; } = true; public bool AutoSurprise { get; set; } = true; public bool MicrophoneLipSync { get; set; } = true; public string MouthSource { get; set; } = "Auto"; public double PhysicsStrength { get; set; } = 1.0; public int TextureSize { get; set; } = 2048; public double Scale { get; set; } = 1.0; public double X { get; set; } public double Y { get; set; } public List<Live2DRule> Rules { get; set; } = []; public bool GesturesEnabled { get; set; } = true;
    /// <summary>
    /// Gestures learned through GestureRecorder are stored here beside the model settings.
    /// </summary>
    public string? IdleMotion { get; set; } public List<LearnedGesture> LearnedGestures { get; set; } = [];
}
