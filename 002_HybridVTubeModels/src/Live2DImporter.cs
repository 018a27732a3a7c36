/*
 * Imports a Live2D Cubism model into a new model folder, taking either a ZIP that holds exactly
 * one .model3.json or the folder around a chosen .model3.json. Files on the allow-list are first
 * buffered into a case-insensitive dictionary keyed by relative path, under per-file, total-size
 * and file-count limits. RepairReferences then rewrites the model3 FileReferences to the stored
 * keys and drops optional references that don't resolve. Each buffered file is validated, written
 * under assets/live2d/ in a staging folder, and catalogued as a motion or expression where it
 * applies; an optional .vtube.json then overrides mappings, idle motion, physics and hotkeys. The
 * model is validated, written as model.json and committed, and the finally block deletes the
 * staging folder whether the import succeeds or throws.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using HybridVTube.Core;

namespace HybridVTube.Models;

/// <summary>Safe Live2D Cubism 3/4/5 loader. It never executes Cubism code and copies only supported, size-bounded assets.</summary>
public static class Live2DImporter
{
  /// <summary>
  /// Accepts only non-empty forward-slash paths with no root, colon, backslash, or empty, "." or
  /// ".." segment; "tex/a.png" passes, while "a//b.png" and "../x.moc3" fail.
  /// </summary>
  private static bool Relative(string p) => p.Length>0 && !Path.IsPathRooted(p) && !p.Contains(':') && !p.Contains('\\') && p.Split('/').All(s=>s.Length>0 && s is not "." and not "..");
  /// <summary>
  /// The allow-list is checked on the path as it will sit under assets/live2d/, the same prefix
  /// used when writing.
  /// </summary>
  private static bool Supported(string p) => Live2DCatalog.SafeFile("assets/live2d/"+p);
  public static async Task<AvatarModel> ImportAsync(ModelRepository repository,string source,CancellationToken ct=default)
  {
    // A GUID-named folder under Cache keeps concurrent imports from sharing a staging area.
    var stage=Path.Combine(repository.Root,"Cache","live2d-"+Guid.NewGuid().ToString("N")); Directory.CreateDirectory(stage);
    var model=new AvatarModel{Type=ModelType.Live2D,Live2D=new(),Mapping=new(){MouthSensitivity=.4,SmoothingMs=35,MaxYaw=60,MaxPitch=60,MaxRoll=60}};
    try
    {
      // Keys ignore case, so two paths differing only in case count as duplicates; total sums the
      // declared lengths of accepted files.
      var files=new Dictionary<string,byte[]>(StringComparer.OrdinalIgnoreCase); long total=0;
      async Task ReadEntryAsync(string name,Stream input,long length)
      {
        // An unsafe name aborts the whole import, while a safe name that is not on the allow-list
        // is skipped before it counts toward any limit.
        if(!Relative(name)) throw new InvalidDataException("Live2D path escapes the model directory: "+name); if(!Supported(name)) return;
        // JSON files are capped at 4 MB and other supported files at 32 MB.
        var limit=name.EndsWith(".json",StringComparison.OrdinalIgnoreCase)?4L*1024*1024:32L*1024*1024;
        total+=length;
        // Zero-length files are rejected, the running total may not pass 256 MB, and at most 1024
        // files are stored.
        if(length<=0 || length>limit || total>256L*1024*1024 || files.Count>=1024) throw new InvalidDataException("Live2D model exceeds supported file/size limits.");
        using var mem=new MemoryStream(); var buffer=new byte[64*1024]; int read;
        // Reading in 64 KB chunks stops as soon as the stream yields more than the declared
        // length, so an entry that expands beyond its header is never fully buffered.
        while((read=await input.ReadAsync(buffer,ct))>0){ if(mem.Length+read>length || mem.Length+read>limit) throw new InvalidDataException("Expanded file exceeds declared size."); await mem.WriteAsync(buffer.AsMemory(0,read),ct); }
        // Fewer bytes than declared, or a name already stored, both reject the import.
        if(mem.Length!=length || !files.TryAdd(name,mem.ToArray())) throw new InvalidDataException("Duplicate/truncated Live2D file.");
      }
      string modelFile;
      if(Path.GetExtension(source).Equals(".zip",StringComparison.OrdinalIgnoreCase))
      {
        var info=new FileInfo(source); if(info.Length>256L*1024*1024) throw new InvalidDataException("Live2D ZIP exceeds 256 MB.");
        using var zip=ZipFile.OpenRead(source); if(zip.Entries.Count>2048) throw new InvalidDataException("Too many ZIP entries.");
        var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Every entry, supported or not, must pass the path rule and be unique ignoring case.
        // Entries over 1 MB also face a ratio cap: 200 MB expanded from 500 KB gives 400, above
        // 250, so it is rejected. Math.Max avoids division by zero.
        foreach(var e in zip.Entries){var fn=e.FullName.TrimEnd('/'); if(!Relative(fn) || !names.Add(fn)) throw new InvalidDataException("Unsafe or duplicate ZIP path."); if(e.Length>1024*1024 && (double)e.Length/Math.Max(1L,e.CompressedLength)>250) throw new InvalidDataException("Excessive ZIP compression ratio.");}
        var roots=zip.Entries.Where(e=>e.FullName.EndsWith(".model3.json",StringComparison.OrdinalIgnoreCase)).ToArray();
        if(roots.Length!=1) throw new InvalidDataException("ZIP must contain one .model3.json. For multiple models, extract it and select the desired .model3.json.");
        // The prefix is the model3 folder with its trailing slash: "m/x.model3.json" gives prefix
        // "m/" and modelFile "x.model3.json". A file at the archive root gives an empty prefix.
        var prefix=roots[0].FullName[..(roots[0].FullName.LastIndexOf('/')+1)]; modelFile=roots[0].FullName[prefix.Length..];
        // Only entries under that folder are read, keyed relative to it. The prefix match is
        // ordinal, so its case must match exactly, and directory entries are skipped.
        foreach(var e in zip.Entries.Where(e=>e.FullName.StartsWith(prefix,StringComparison.Ordinal) && !e.FullName.EndsWith('/'))) await using(var s=e.Open()) await ReadEntryAsync(e.FullName[prefix.Length..],s,e.Length);
      }
      else
      {
        if(!source.EndsWith(".model3.json",StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Choose a Live2D ZIP or .model3.json.");
        var dir=Path.GetFullPath(Path.GetDirectoryName(source)!);
        modelFile=Path.GetFileName(source);
        // Recursion skips reparse points. Separators are normalized to "/" so stored keys match
        // the form used by ZIP imports and by Relative.
        foreach(var p in Directory.EnumerateFiles(dir,"*",new EnumerationOptions{RecurseSubdirectories=true,AttributesToSkip=FileAttributes.ReparsePoint})){var rel=Path.GetRelativePath(dir,p).Replace('\\','/'); if(Supported(rel)) await using(var s=File.OpenRead(p)) await ReadEntryAsync(rel,s,s.Length);}
      }
      // The first read only checks that Version is exactly 3.
      var root=Read(files,modelFile); if(!root.TryGetProperty("Version",out var v) || v.GetInt32()!=3) throw new InvalidDataException("Only Cubism 3/4/5 .model3.json models are supported.");
      // This replaces the model3 bytes in the dictionary, so it must come before the re-read below
      // and before the write loop.
      RepairReferences(files,modelFile,model.Live2D);
      root=Read(files,modelFile); var refs=root.GetProperty("FileReferences");
      var live=model.Live2D;
      // Both extensions are stripped: "x.model3.json" becomes "x".
      live.ModelFile="assets/live2d/"+modelFile; model.Name=Path.GetFileNameWithoutExtension(Path.GetFileNameWithoutExtension(modelFile));
      foreach(var (path,data) in files)
      {
        // Every file is validated by content and checked for cancellation before it is written.
        ct.ThrowIfCancellationRequested(); ValidateData(path,data);
        var relative="assets/live2d/"+path; var target=Path.Combine(stage,relative); Directory.CreateDirectory(Path.GetDirectoryName(target)!); await File.WriteAllBytesAsync(target,data,ct); live.Assets.Add(relative);
        // Duration comes from Meta.Duration, clamped to 0–3600 seconds; it is 0 when Meta is
        // missing, and the fallback is 0 when the value is missing or not finite.
        if(path.EndsWith(".motion3.json",StringComparison.OrdinalIgnoreCase)) {var m=Read(files,path); double d=m.TryGetProperty("Meta",out var meta)?Math.Clamp(Number(meta,"Duration",0),0,3600):0; live.Motions.Add(new(){Name=ShortName(path,".motion3.json"),File=relative,Duration=d});}
        if(path.EndsWith(".exp3.json",StringComparison.OrdinalIgnoreCase)) live.Expressions.Add(new(){Name=ShortName(path,".exp3.json"),File=relative});
      }
      // Defaults are set first so that ReadVts can replace them.
      live.Mappings=Live2DCatalog.Defaults();
      // Only the first .vtube.json found in the dictionary is used.
      var vtsFile=files.Keys.FirstOrDefault(p=>p.EndsWith(".vtube.json",StringComparison.OrdinalIgnoreCase));
      if(vtsFile!=null) ReadVts(Read(files,vtsFile),live);
      // The model3 Idle group supplies the idle motion only when the VTS file left it unset. Plain
      // equality works because relinked references already carry the stored key's casing.
      if(refs.TryGetProperty("Motions",out var motions) && motions.TryGetProperty("Idle",out var idle) && idle.GetArrayLength()>0 && live.IdleMotion==null) { live.IdleMotion=live.Motions.FirstOrDefault(m=>m.File=="assets/live2d/"+Text(idle[0],"File"))?.File; }
      live.ImportNotes.Add($"{live.Motions.Count} motion3 · {live.Expressions.Count} exp3 · {live.Mappings.Count} mappings");
      live.ImportNotes.Add("Original texture files retained. Runtime uses the selected texture resolution (default 2048). VTS items, global hotkeys and hand tracking are not imported.");
      var errors=ModelValidator.Validate(model); if(errors.Count>0) throw new InvalidDataException(string.Join("\n",errors));
      // model.json is written only after every asset is staged, and then the whole staged folder
      // is committed to the model's directory.
      await AtomicJson.WriteAsync(Path.Combine(stage,"model.json"),model,ct); await ModelRepository.CommitImportAsync(stage,repository.DirectoryFor(model.Id),ct); return model;
    }
    finally { if(Directory.Exists(stage)) Directory.Delete(stage,true); }
  }
  /// <summary>
  /// Moc and every Texture entry must resolve or the import fails. The optional keys are dropped
  /// when empty or unresolved, and motions and expressions are pruned one by one. The edited tree
  /// is serialized back into the dictionary.
  /// </summary>
  private static void RepairReferences(Dictionary<string,byte[]> files,string modelFile,Live2DSettings config)
  {
    var root=JsonNode.Parse(files[modelFile],default,new(){MaxDepth=48})!.AsObject();
    var refs=root["FileReferences"]?.AsObject()??throw new InvalidDataException("Missing Live2D FileReferences.");
    // A missing Moc becomes "", which fails Relative and throws.
    refs["Moc"]=Relink(files,config,"Moc",refs["Moc"]?.GetValue<string>()??"",true);
    var textures=refs["Textures"]?.AsArray(); if(textures is null || textures.Count==0) throw new InvalidDataException("Live2D model requires at least one texture.");
    for(int i=0;i<textures.Count;i++) textures[i]=Relink(files,config,"Texture",textures[i]?.GetValue<string>()??"",true);
    foreach(var key in new[]{"Physics","Pose","DisplayInfo","UserData"})
      if(refs[key] is not null)
      {
        string value=refs[key]!.GetValue<string>();
        // An empty value is removed silently, while an unresolved one is also recorded as a
        // warning by Relink.
        if(value.Length==0) refs.Remove(key); else {var repaired=Relink(files,config,key,value,false); if(repaired is null) refs.Remove(key); else refs[key]=repaired;}
      }
    if(refs["Expressions"] is JsonArray expressions) RepairActions(files,config,expressions,"Expression");
    // Every motion group's array is repaired, whatever the group is called.
    if(refs["Motions"] is JsonObject groups) foreach(var (_,value) in groups) if(value is JsonArray actions) RepairActions(files,config,actions,"Motion");
    files[modelFile]=JsonSerializer.SerializeToUtf8Bytes(root,new JsonSerializerOptions{WriteIndented=true,MaxDepth=48});
  }
  /// <summary>
  /// "motions/Tap.motion3.json" with ".motion3.json" gives "Tap"; callers check the suffix with
  /// EndsWith first.
  /// </summary>
  private static string ShortName(string file,string suffix)=>Path.GetFileName(file)[..^suffix.Length];
  /// <summary>
  /// Clone lets the element outlive the disposed document.
  /// </summary>
  private static JsonElement Read(Dictionary<string,byte[]> files,string name){using var doc=JsonDocument.Parse(files[name],new JsonDocumentOptions{MaxDepth=48}); return doc.RootElement.Clone();}
  private static string Text(JsonElement e,string key)=>e.TryGetProperty(key,out var v) && v.ValueKind==JsonValueKind.String ? v.GetString()??"" : "";
  /// <summary>
  /// Missing, non-numeric, NaN and infinite values all yield the fallback.
  /// </summary>
  private static double Number(JsonElement e,string key,double fallback)=>e.TryGetProperty(key,out var v) && v.TryGetDouble(out var n) && double.IsFinite(n)?n:fallback;
  private static bool Flag(JsonElement e,string key,bool fallback)=>e.TryGetProperty(key,out var v) && v.ValueKind is JsonValueKind.True or JsonValueKind.False ? v.GetBoolean() : fallback;
  private static void ReadVts(JsonElement v,Live2DSettings config)
  {
    if(v.TryGetProperty("ParameterSettings",out var ps) && ps.ValueKind==JsonValueKind.Array)
    {
      var mappings=new List<Live2DMapping>();
      foreach(var p in ps.EnumerateArray())
      {
        // UseBreathing overrides Input with "Breath".
        string input=Flag(p,"UseBreathing",false)?"Breath":Text(p,"Input");
        if(!Live2DCatalog.Inputs.Contains(input)) {config.ImportNotes.Add("Unsupported VTS input: "+input); continue;}
        // Smoothing is scaled by 10 and clamped to 0–2000 ms, so 35 becomes 350 ms.
        mappings.Add(new(){Name=Text(p,"Name"),Input=input,Parameter=Text(p,"OutputLive2D"),InputMin=Number(p,"InputRangeLower",0),InputMax=Number(p,"InputRangeUpper",1),OutputMin=Number(p,"OutputRangeLower",0),OutputMax=Number(p,"OutputRangeUpper",1),SmoothingMs=Math.Clamp(Number(p,"Smoothing",0)*10,0,2000)});
      }
      // If no entry was accepted, the catalog defaults stay in place.
      if(mappings.Count>0) config.Mappings=mappings;
    }
    if(v.TryGetProperty("FileReferences",out var refs))
    {
      string idle=Text(refs,"IdleAnimation");
      // Whenever FileReferences is present, a name that matches no motion leaves the idle motion
      // null, and ImportAsync's model3 fallback then applies.
      config.IdleMotion=config.Motions.FirstOrDefault(m=>m.File=="assets/live2d/"+idle)?.File;
    }
    // A strength of 50 maps to 1.0 and 100 to 2.0, clamped to 0–2; Use defaults to true.
    if(v.TryGetProperty("PhysicsSettings",out var physics)) {config.Physics=Flag(physics,"Use",true); config.PhysicsStrength=Math.Clamp(Number(physics,"PhysicsStrength",50)/50.0,0,2);}
    if(v.TryGetProperty("Hotkeys",out var hotkeys))
      foreach(var h in hotkeys.EnumerateArray())
      {
        string action=Text(h,"Action"); string file="assets/live2d/"+Text(h,"File");
        // ToggleExpression searches expressions and any other action searches motions; a hotkey
        // without a matching file is skipped.
        var a=(action=="ToggleExpression"?config.Expressions:config.Motions).FirstOrDefault(a=>a.File==file); if(a is null) continue;
        string name=Text(h,"Name"); if(name.Length>0) a.Name=name;
        if(h.TryGetProperty("Triggers",out var triggers) && Text(triggers,"Trigger2").Length==0)
        {
          string trigger=Text(triggers,"Trigger1");
          // Only single-key F1–F4 or Numpad triggers are kept, and "Numpad1" becomes "NumPad1".
          if(new[]{"F1","F2","F3","F4"}.Contains(trigger) || trigger.StartsWith("Numpad",StringComparison.Ordinal)) a.Hotkey=trigger.Replace("Numpad","NumPad",StringComparison.Ordinal);
        }
      }
  }
  public static void ValidateData(string name,byte[] data)
  {
    if(data.Length==0 || data.Length>32*1024*1024) throw new InvalidDataException("Live2D file exceeds size limit.");
    // A .moc3 must be at least 64 bytes and begin with the ASCII bytes "MOC3".
    if(name.EndsWith(".moc3",StringComparison.OrdinalIgnoreCase)) {if(data.Length<64 || !data.AsSpan(0,4).SequenceEqual("MOC3"u8)) throw new InvalidDataException("Invalid MOC3 signature.");}
    else if(name.EndsWith(".png",StringComparison.OrdinalIgnoreCase))
    {
      if(data.Length<24 || !data.AsSpan(0,8).SequenceEqual(new byte[]{137,80,78,71,13,10,26,10})) throw new InvalidDataException("Invalid Live2D texture.");
      // Width and height are read as big-endian uint32 at offsets 16 and 20, and each must be
      // 1–8192.
      uint w=BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(16,4)),h=BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(20,4)); if(w>8192||h>8192||w==0||h==0) throw new InvalidDataException("Live2D textures must be at most 8192×8192.");
    }
    else {if(data.Length>4*1024*1024) throw new InvalidDataException("Live2D JSON exceeds 4 MB."); using var doc=JsonDocument.Parse(data,new JsonDocumentOptions{MaxDepth=48}); if(doc.RootElement.ValueKind!=JsonValueKind.Object) throw new InvalidDataException("Invalid Live2D JSON.");}
  }
  private static string? Relink(Dictionary<string,byte[]> files,Live2DSettings config,string kind,string file,bool required)
  {
    // Unsafe or unsupported references throw even when they are optional.
    if(!Relative(file) || !Supported(file)) throw new InvalidDataException("Unsafe Live2D reference: "+file);
    // The stored key's casing is returned: "Tex/A.PNG" resolves to a stored "tex/a.png".
    var match=files.Keys.FirstOrDefault(p=>p.Equals(file,StringComparison.OrdinalIgnoreCase));
    if(match!=null) return match;
    if(required) throw new InvalidDataException("Missing required Live2D file: "+file);
    config.ImportWarnings.Add(new(){Kind=kind,File=file}); return null;
  }
  private static void RepairActions(Dictionary<string,byte[]> files,Live2DSettings config,JsonArray actions,string kind)
  {
    // Going backwards lets RemoveAt delete an entry without shifting the ones not yet visited.
    for(int i=actions.Count-1;i>=0;i--)
    {
      // A null entry aborts the import instead of being skipped.
      var action=actions[i]?.AsObject()??throw new InvalidDataException("Invalid Live2D action reference.");
      var repaired=Relink(files,config,kind,action["File"]?.GetValue<string>()??"",false);
      if(repaired is null) actions.RemoveAt(i); else action["File"]=repaired;
    }
  }
}
