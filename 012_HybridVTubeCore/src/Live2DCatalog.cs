/*
 * Defines the Live2D action, mapping, gesture-rule and import-warning records, together with a
 * catalog of allowed tracking inputs and gesture names, default parameter mappings, an asset path
 * check and a settings validator. Validate takes a Live2DSettings object and returns readable
 * error messages, one per failed category. It depends on SafeFile, which delegates part of its
 * check to ModelValidator.SafeAssetPath, and on GestureFeatures.Valid for learned gestures.
 * References form a chain: rules, learned gestures and the idle motion must name files found among
 * Motions or Expressions, and those must name files listed in Assets.
 */
namespace HybridVTube.Core;
public sealed class Live2DImportWarning{public string Kind{get;set;}="";public string File{get;set;}="";}
public sealed class Live2DAction{public string Name{get;set;}="";public string File{get;set;}="";public double Duration{get;set;}public string Hotkey{get;set;}="None";public override string ToString()=>Name;}
/// <summary>
/// Maps an input range to an output range; Validate requires InputMax greater than InputMin, but
/// OutputMin may exceed OutputMax, as the Gaze X default does.
/// </summary>
public sealed class Live2DMapping{public bool Enabled{get;set;}=true;public string Name{get;set;}="";public string Input{get;set;}="FaceAngleX";public string Parameter{get;set;}="ParamAngleX";public double InputMin{get;set;}=-30;public double InputMax{get;set;}=30;public double OutputMin{get;set;}=-30;public double OutputMax{get;set;}=30;public double SmoothingMs{get;set;}=80;public bool Invert{get;set;}}
/// <summary>
/// Expression decides whether Validate looks up File among the expressions or among the motions.
/// </summary>
public sealed class Live2DRule{public bool Enabled{get;set;}public string Gesture{get;set;}="Smile";public double Threshold{get;set;}=.65;public double HoldMs{get;set;}=250;public bool Expression{get;set;}public double Duration{get;set;}=2;public string File{get;set;}="";public double CooldownMs{get;set;}=1500;}
public static class Live2DCatalog
{
 /// <summary>
 /// Validate rejects a mapping whose Input is not in this array, using a case-sensitive comparison.
 /// </summary>
 public static readonly string[] Inputs={"None","FaceAngleX","FaceAngleY","FaceAngleZ","FacePositionX","FacePositionY","EyeOpenLeft","EyeOpenRight","EyeLeftX","EyeLeftY","EyeRightX","EyeRightY","MouthOpen","MouthSmile","Brows","VoiceVolume","VoiceVolumePlusMouthOpen","Breath"};
 public static readonly string[] Gestures={"Smile","Blink","Wink","MouthOpen","BrowDown","TiltLeft","TiltRight","Speaking","Loud"};
 /// <summary>
 /// Builds a new list on each call. Head X gets its input, parameter and ±30 ranges from the
 /// property defaults. Gaze X swaps its output bounds, so input -1 yields 1.
 /// </summary>
 public static List<Live2DMapping> Defaults()=>[new(){Name="Head X",Parameter="ParamAngleX"},new(){Name="Head Y",Input="FaceAngleY",Parameter="ParamAngleY",InputMin=-20,InputMax=20},new(){Name="Head Z",Input="FaceAngleZ",Parameter="ParamAngleZ"},new(){Name="Left eye",Input="EyeOpenLeft",Parameter="ParamEyeLOpen",InputMin=0,InputMax=1,OutputMin=0,OutputMax=1,SmoothingMs=20},new(){Name="Right eye",Input="EyeOpenRight",Parameter="ParamEyeROpen",InputMin=0,InputMax=1,OutputMin=0,OutputMax=1,SmoothingMs=20},new(){Name="Gaze X",Input="EyeRightX",Parameter="ParamEyeBallX",InputMin=-1,InputMax=1,OutputMin=1,OutputMax=-1},new(){Name="Gaze Y",Input="EyeRightY",Parameter="ParamEyeBallY",InputMin=-1,InputMax=1,OutputMin=-1,OutputMax=1},new(){Name="Mouth",Input="MouthOpen",Parameter="ParamMouthOpenY",InputMin=0,InputMax=1,OutputMin=0,OutputMax=1,SmoothingMs=20},new(){Name="Smile",Input="MouthSmile",Parameter="ParamMouthForm",InputMin=0,InputMax=1,OutputMin=-1,OutputMax=1},new(){Name="Breath",Input="Breath",Parameter="ParamBreath",InputMin=0,InputMax=1,OutputMin=0,OutputMax=1}];
 /// <summary>
 /// The prefix test is case-sensitive and the extension test is not. For example,
 /// "assets/live2d/a.MOC3" passes the extension test, while "Assets/live2d/a.png" fails the prefix
 /// test.
 /// </summary>
 public static bool SafeFile(string path)=>!string.IsNullOrWhiteSpace(path)&&ModelValidator.SafeAssetPath(path)&&path.StartsWith("assets/live2d/",StringComparison.Ordinal)&&(path.EndsWith(".moc3",StringComparison.OrdinalIgnoreCase)||path.EndsWith(".png",StringComparison.OrdinalIgnoreCase)||new[]{".model3.json",".physics3.json",".pose3.json",".cdi3.json",".motion3.json",".exp3.json",".userdata3.json",".vtube.json"}.Any(s=>path.EndsWith(s,StringComparison.OrdinalIgnoreCase)));
 public static IEnumerable<string> Validate(Live2DSettings s)
 {
  // Returns early because every later check dereferences these lists; a null ModelFile or
  // MouthSource is instead caught by the checks below.
  if(s is null||s.Assets is null||s.Mappings is null||s.Motions is null||s.Expressions is null||s.Rules is null||s.ImportNotes is null||s.ImportWarnings is null)return["Missing Live2D settings."];
  var e=new List<string>();
  if(s.MouthSource is not ("Auto" or "Camera" or "Microphone"))e.Add("Invalid mouth input source.");
  // Allows at most 24 learned gestures. Each must pass GestureFeatures.Valid, point to an existing
  // expression or motion file as its Expression flag selects, and have an Id no other gesture
  // uses.
  if(s.LearnedGestures is null||s.LearnedGestures.Count>24||s.LearnedGestures.Any(g=>!GestureFeatures.Valid(g)||(g.Expression?s.Expressions:s.Motions).All(a=>a.File!=g.File))||s.LearnedGestures.Select(g=>g.Id).Distinct().Count()!=s.LearnedGestures.Count)e.Add("Invalid learned gestures (limit 24, 1–5 seconds each).");
  if(s.ImportWarnings.Count>1024||s.ImportWarnings.Any(w=>w is null||w.File is null||w.Kind is null||w.File.Length>1024||w.Kind.Length>100))e.Add("Invalid Live2D import warnings.");
  // The model file must be a safe .model3.json that is itself listed in Assets. Assets are capped
  // at 1024, and names that differ only by case count as duplicates.
  if(!SafeFile(s.ModelFile)||!s.ModelFile.EndsWith(".model3.json",StringComparison.OrdinalIgnoreCase)||!s.Assets.Contains(s.ModelFile)||s.Assets.Any(p=>!SafeFile(p))||s.Assets.Count>1024||s.Assets.Distinct(StringComparer.OrdinalIgnoreCase).Count()!=s.Assets.Count)e.Add("Invalid Live2D asset references.");
  // The bounds are summed so that a NaN or infinity in any one of them makes the sum non-finite
  // and fails a single test.
  if(s.Mappings.Count>512||s.Mappings.Any(m=>m is null||!Inputs.Contains(m.Input)||string.IsNullOrWhiteSpace(m.Parameter)||m.Parameter.Length>200||!(double.IsFinite(m.InputMin+m.InputMax+m.OutputMin+m.OutputMax+m.SmoothingMs))||m.InputMax<=m.InputMin||Math.Abs(m.OutputMin)>100000||Math.Abs(m.OutputMax)>100000||m.SmoothingMs is<0 or>2000))e.Add("Invalid Live2D mapping.");
  // TextureSize must be exactly 2048, 4096 or 8192. Scale must lie in 0.1–5, X and Y within ±2,
  // and PhysicsStrength in 0–2.
  if(s.TextureSize is not(2048 or 4096 or 8192)||!double.IsFinite(s.Scale+s.X+s.Y+s.PhysicsStrength)||s.Scale is<.1 or>5||Math.Abs(s.X)>2||Math.Abs(s.Y)>2||s.PhysicsStrength is<0 or>2)e.Add("Invalid Live2D display/physics settings.");
  // Motions and expressions share one cap of 512. Each file must appear in Assets and pass
  // SafeFile, and each duration must lie in 0–3600.
  if(s.Motions.Count+s.Expressions.Count>512||s.Motions.Concat(s.Expressions).Any(a=>a is null||!s.Assets.Contains(a.File)||!SafeFile(a.File)||string.IsNullOrWhiteSpace(a.Name)||!double.IsFinite(a.Duration)||a.Duration is<0 or>3600))e.Add("Invalid Live2D action.");
  // A null IdleMotion means there is none; otherwise it must equal some motion's File exactly.
  if(s.IdleMotion is not null&&!s.Motions.Any(a=>a.File==s.IdleMotion))e.Add("Missing Live2D idle motion.");
  // Allows at most 64 rules. Threshold must lie in 0–1, HoldMs in 0–5000, Duration in 0.1–60 and
  // CooldownMs in 0–60000.
  if(s.Rules.Count>64||s.Rules.Any(r=>r is null||!Gestures.Contains(r.Gesture)||!(r.Expression?s.Expressions:s.Motions).Any(a=>a.File==r.File)||!double.IsFinite(r.Threshold+r.HoldMs+r.Duration+r.CooldownMs)||r.Threshold is<0 or>1||r.HoldMs is<0 or>5000||r.Duration is<.1 or>60||r.CooldownMs is<0 or>60000))e.Add("Invalid Live2D gesture rule.");
  // An empty list means the settings passed every check.
  return e;
 }
}
