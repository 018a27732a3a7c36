/*
 * Keeps avatar models on disk: each model is a model.json plus its image assets in Models/<id>,
 * and the root also holds Settings, Cache, Backups and Logs folders. Loading validates the JSON
 * and migrates older fields. Saving copies the previous file into Backups and then writes the new
 * one through AtomicJson. Export writes the model and its assets to a zip file. Import checks the
 * zip entry by entry, extracts it into a staging folder under Cache, verifies it and then moves
 * that folder into Models under a fresh id. ListAsync fills the shared Warnings list with the
 * models it skipped.
 */
using System.Buffers.Binary;
using System.Collections.Frozen;
using System.IO.Compression;
using System.Text.Json;
using HybridVTube.Core;
namespace HybridVTube.Models;
/// <summary>
/// Every model id passes through DirectoryFor before it becomes a path, so paths only resolve
/// inside ModelsPath.
/// </summary>
public sealed class ModelRepository
{
    /// <summary>
    /// MaxPackageBytes caps a whole package (256 MiB) and MaxAssetBytes caps each image (32 MiB).
    /// </summary>
    public const long MaxPackageBytes=256L*1024*1024,MaxAssetBytes=32L*1024*1024;
    /// <summary>
    /// Warnings is cleared and rebuilt by every ListAsync call, so it only describes the most
    /// recent listing.
    /// </summary>
    public string Root{get;}public string ModelsPath=>Path.Combine(Root,"Models");public List<string>Warnings{get;}=[];
    /// <summary>
    /// With no root given, data goes under LocalApplicationData/HybridVTube; CreateDirectory does
    /// nothing for folders that already exist.
    /// </summary>
    public ModelRepository(string?root=null){Root=root??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"HybridVTube");foreach(var d in new[]{"Models","Settings","Cache","Backups","Logs"})Directory.CreateDirectory(Path.Combine(Root,d));}
    /// <summary>
    /// The "N" format accepts only 32 hex digits with no hyphens, so an id can never add separators
    /// or ".." to the combined path.
    /// </summary>
    public string DirectoryFor(string id){if(!Guid.TryParseExact(id,"N",out _))throw new InvalidDataException("Invalid model ID.");return Path.Combine(ModelsPath,id);}
    /// <summary>
    /// Only IO, JSON, validation and access errors turn into warnings; any other exception still
    /// aborts the listing. The warning names the model's folder. Results are sorted newest Modified
    /// first.
    /// </summary>
    public async Task<List<AvatarModel>>ListAsync(CancellationToken ct=default){Warnings.Clear();var result=new List<AvatarModel>();foreach(var file in Directory.EnumerateFiles(ModelsPath,"model.json",SearchOption.AllDirectories))try{result.Add(await LoadFileAsync(file,ct));}catch(Exception ex)when(ex is IOException or JsonException or InvalidDataException or UnauthorizedAccessException){Warnings.Add("Skipped "+Path.GetFileName(Path.GetDirectoryName(file))+": "+ex.Message);}return result.OrderByDescending(m=>m.Modified).ToList();}
    /// <summary>
    /// The size check runs before the file is opened. A Live2D model still at
    /// MouthSensitivityVersion 0 whose sensitivity is exactly 1 is changed to 0.4, and any other
    /// value is kept. In both cases the version is set to 1, so this migration runs at most once
    /// per model.
    /// </summary>
    public async Task<AvatarModel>LoadFileAsync(string file,CancellationToken ct=default){if(new FileInfo(file).Length>4L*1024*1024)throw new InvalidDataException("Model JSON exceeds 4 MB.");await using var s=File.OpenRead(file);var m=await JsonSerializer.DeserializeAsync<AvatarModel>(s,Json.Options,ct)??throw new InvalidDataException("Model JSON is empty.");if(m.SchemaVersion==0)m.SchemaVersion=1;ThrowIfInvalid(m);if(m.Type==ModelType.Live2D&&m.Live2D is{MouthSensitivityVersion:0}l){if(m.Mapping.MouthSensitivity==1)m.Mapping.MouthSensitivity=.4;l.MouthSensitivityVersion=1;}SpriteCatalog.Migrate(m);return m;}
    /// <summary>
    /// Saving marks the version as 1 without touching sensitivity, so values set under the new
    /// scale are never migrated again. Only one backup exists per model, and each save overwrites
    /// it with the file being replaced.
    /// </summary>
    public async Task SaveAsync(AvatarModel model,CancellationToken ct=default){ThrowIfInvalid(model);SpriteCatalog.Migrate(model);model.Modified=DateTimeOffset.UtcNow;if(model.Type==ModelType.Live2D&&model.Live2D is{MouthSensitivityVersion:0}l)l.MouthSensitivityVersion=1;var dir=DirectoryFor(model.Id);Directory.CreateDirectory(dir);string destination=Path.Combine(dir,"model.json"),backup=Path.Combine(Root,"Backups",model.Id+".json");if(File.Exists(destination))File.Copy(destination,backup,true);await AtomicJson.WriteAsync(destination,model,ct);}
    /// <summary>
    /// DirectoryFor is called only to reject a bad id. SaveAsync first copies the current
    /// model.json over the backup, so after a restore the backup holds the state the restore
    /// replaced.
    /// </summary>
    public async Task<AvatarModel>RestoreAsync(string id,CancellationToken ct=default){var backup=Path.Combine(Root,"Backups",id+".json");DirectoryFor(id);if(!File.Exists(backup))throw new FileNotFoundException("No saved backup is available for this model.");var model=await LoadFileAsync(backup,ct);await SaveAsync(model,ct);return model;}
    /// <summary>
    /// The file must hold 1 byte to 32 MiB of data and pass the signature check. It is stored under
    /// a random name with its extension lowercased, and the path that comes back looks like
    /// "assets/&lt;32 hex&gt;.png".
    /// </summary>
    public async Task<string>AddAssetAsync(string id,string source,CancellationToken ct=default){var info=new FileInfo(source);if(info.Length>MaxAssetBytes||info.Length==0)throw new InvalidDataException("Each image must contain data and be under 32 MB.");await ValidateImageAsync(source,ct);var relative="assets/"+Guid.NewGuid().ToString("N")+Path.GetExtension(source).ToLowerInvariant();var destination=Path.Combine(DirectoryFor(id),relative);Directory.CreateDirectory(Path.GetDirectoryName(destination)!);await using var input=File.OpenRead(source);await using var output=File.Create(destination);await input.CopyToAsync(output,ct);return relative;}
    /// <summary>
    /// The clone gets a new id and " copy" is added to its name, and its assets keep the same
    /// relative paths. Source assets that are missing are skipped without an error. An unsafe path
    /// aborts after earlier files were already copied. The clone is saved last.
    /// </summary>
    public async Task<AvatarModel>DuplicateAsync(AvatarModel source,CancellationToken ct=default){var clone=Json.Clone(source);clone.Id=Guid.NewGuid().ToString("N");clone.Name+=" copy";foreach(var asset in SpriteCatalog.Assets(source)){if(!ModelValidator.SafeAssetPath(asset))throw new InvalidDataException("Unsafe asset path.");var from=Path.Combine(DirectoryFor(source.Id),asset);if(File.Exists(from)){var to=Path.Combine(DirectoryFor(clone.Id),asset);Directory.CreateDirectory(Path.GetDirectoryName(to)!);await using var input=File.OpenRead(from);await using var output=File.Create(to);await input.CopyToAsync(output,ct);}}await SaveAsync(clone,ct);return clone;}
    /// <summary>
    /// Deleting moves the folder to Backups/&lt;id&gt;-&lt;ticks&gt; instead of removing it; the
    /// tick count gives each deletion its own folder name.
    /// </summary>
    public void Delete(string id){var dir=DirectoryFor(id);if(Directory.Exists(dir))Directory.Move(dir,Path.Combine(Root,"Backups",id+"-"+DateTime.UtcNow.Ticks));}
    /// <summary>
    /// The model is saved first, so the package carries the fresh Modified time. The zip goes to a
    /// temp file that the inner using block closes before the move. The running total counts raw
    /// asset sizes, and a missing asset fails the export. The finally block removes the temp file
    /// if the export fails.
    /// </summary>
    public async Task ExportAsync(AvatarModel model,string target,CancellationToken ct=default){await SaveAsync(model,ct);var temp=target+"."+Guid.NewGuid().ToString("N")+".tmp";try{await using(var file=File.Create(temp)){using var zip=new ZipArchive(file,ZipArchiveMode.Create);await WriteEntry(zip,"manifest.json",JsonSerializer.SerializeToUtf8Bytes(new PackageManifest(1,"HYBIRD VTUBE",model.Id),Json.Options),ct);await WriteEntry(zip,"model.json",JsonSerializer.SerializeToUtf8Bytes(model,Json.Options),ct);long total=0;foreach(var asset in SpriteCatalog.Assets(model)){if(!ModelValidator.SafeAssetPath(asset))throw new InvalidDataException("Unsafe asset path.");var from=Path.Combine(DirectoryFor(model.Id),asset);if(!File.Exists(from))throw new FileNotFoundException("Cannot export: image "+asset+" is missing.");total+=new FileInfo(from).Length;if(total>MaxPackageBytes)throw new InvalidDataException("Package exceeds 256 MB.");await using var input=File.OpenRead(from);await using var output=zip.CreateEntry(asset).Open();await input.CopyToAsync(output,ct);}}File.Move(temp,target,true);}finally{if(File.Exists(temp))File.Delete(temp);}}
    /// <summary>
    /// Writes one complete in-memory buffer as a new zip entry.
    /// </summary>
    static async Task WriteEntry(ZipArchive zip,string name,byte[]data,CancellationToken ct){await using var stream=zip.CreateEntry(name).Open();await stream.WriteAsync(data,ct);}
    /// <summary>
    /// Entries are checked before extraction: at most 1300, only known names, no duplicates
    /// ignoring case, and at most 4 MiB for JSON or 32 MiB for other files. An entry over 1 MiB
    /// also fails above a 250:1 ratio; for example, 2 MiB packed into 4 KiB gives 512. The copy
    /// loop checks the real bytes against the declared length. After the manifest and every
    /// referenced asset are checked, the model gets a new id and model.json is rewritten. The stage
    /// is deleted in finally unless the move succeeded.
    /// </summary>
    public async Task<AvatarModel>ImportAsync(string package,CancellationToken ct=default){if(new FileInfo(package).Length>MaxPackageBytes)throw new InvalidDataException("Package exceeds 256 MB.");var stage=Path.Combine(Root,"Cache","import-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(stage);try{using var zip=ZipFile.OpenRead(package);if(zip.Entries.Count>1300)throw new InvalidDataException("Package contains too many entries.");long total=0;var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase);foreach(var entry in zip.Entries){ct.ThrowIfCancellationRequested();if(entry.FullName.EndsWith('/'))continue;if(entry.FullName is not"manifest.json"and not"model.json"&&(!ModelValidator.SafeAssetPath(entry.FullName)||!IsImage(entry.FullName)&&!Live2DCatalog.SafeFile(entry.FullName)))throw new InvalidDataException("Package contains a forbidden entry: "+entry.FullName);if(!names.Add(entry.FullName))throw new InvalidDataException("Package contains duplicate entries.");total+=entry.Length;var limit=entry.FullName.EndsWith(".json",StringComparison.OrdinalIgnoreCase)?4L*1024*1024:MaxAssetBytes;if(total>MaxPackageBytes||entry.Length>limit||entry.Length>1024*1024&&(double)entry.Length/Math.Max(1,entry.CompressedLength)>250)throw new InvalidDataException("Package exceeds size or compression ratio limits.");var target=Path.GetFullPath(Path.Combine(stage,entry.FullName));if(!target.StartsWith(stage+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Package path escapes its directory.");Directory.CreateDirectory(Path.GetDirectoryName(target)!);await using var input=entry.Open();await using var output=File.Create(target);var buffer=new byte[64*1024];long copied=0;int read;while((read=await input.ReadAsync(buffer,ct))>0){copied+=read;if(copied>limit||copied>entry.Length)throw new InvalidDataException("Expanded entry exceeds its declared size.");await output.WriteAsync(buffer.AsMemory(0,read),ct);}}if(!names.Contains("manifest.json")||!names.Contains("model.json"))throw new InvalidDataException("Package needs manifest.json and model.json.");var manifest=JsonSerializer.Deserialize<PackageManifest>(await File.ReadAllTextAsync(Path.Combine(stage,"manifest.json"),ct),Json.Options);if(manifest?.SchemaVersion!=1||manifest.Format!="HYBIRD VTUBE")throw new InvalidDataException("Unsupported package manifest.");var model=await LoadFileAsync(Path.Combine(stage,"model.json"),ct);foreach(var asset in SpriteCatalog.Assets(model)){if(!ModelValidator.SafeAssetPath(asset)||!File.Exists(Path.Combine(stage,asset)))throw new InvalidDataException("Package is missing image "+asset);if(model.Type==ModelType.Live2D&&Live2DCatalog.SafeFile(asset)){var live2DData=await File.ReadAllBytesAsync(Path.Combine(stage,asset),ct);Live2DImporter.ValidateData(asset,live2DData);}else await ValidateImageAsync(Path.Combine(stage,asset),ct);}model.Id=Guid.NewGuid().ToString("N");await AtomicJson.WriteAsync(Path.Combine(stage,"model.json"),model,ct);await CommitImportAsync(stage,DirectoryFor(model.Id),ct);return model;}finally{if(Directory.Exists(stage))Directory.Delete(stage,true);}}
    /// <summary>
    /// Moves the verified staging folder into its final place, retrying short-lived failures.
    /// </summary>
    internal static async Task CommitImportAsync(string stage,string destination,CancellationToken ct)
    {
        // Attempts 0 to 6 can retry, waiting 100, 200 and up to 700 ms (2.8 s in all); a failure
        // on attempt 7 is thrown.
        for(var attempt=0;;attempt++)
        {
            ct.ThrowIfCancellationRequested();
            // A retry only happens while the stage still exists and the destination does not, so a
            // partial or conflicting move is never retried.
            try{Directory.Move(stage,destination);return;}
            catch(Exception ex)when((ex is IOException or UnauthorizedAccessException)&&attempt<7&&Directory.Exists(stage)&&!Directory.Exists(destination))
            {await Task.Delay(100*(attempt+1),ct);}
        }
    }
    /// <summary>
    /// The extension is lowercased before matching, so ".PNG" is accepted.
    /// </summary>
    public static bool IsImage(string path){ReadOnlySpan<string>allowed=[".png",".gif",".webp"];return allowed.Contains(Path.GetExtension(path).ToLowerInvariant());}
    /// <summary>
    /// Reads up to 32 header bytes and requires the signature to match the extension. PNG width and
    /// height are read big-endian at offsets 16 and 20, and GIF values little-endian at 6 and 8.
    /// WebP size is checked only for a VP8X header, as 1 plus a 24-bit little-endian value; bytes
    /// FF 1F 00 give 8192 and pass. Other WebP headers skip the size check.
    /// </summary>
    static async Task ValidateImageAsync(string file,CancellationToken ct){if(!IsImage(file))throw new InvalidDataException("Supported images: PNG, GIF and WebP.");var header=new byte[32];await using var stream=File.OpenRead(file);int read=await stream.ReadAsync(header,ct);bool png=read>=24&&header.AsSpan(0,8).SequenceEqual(new byte[]{137,80,78,71,13,10,26,10});bool gif=read>=10&&System.Text.Encoding.ASCII.GetString(header,0,6) is "GIF87a" or "GIF89a";bool webp=read>=12&&System.Text.Encoding.ASCII.GetString(header,0,4)=="RIFF"&&System.Text.Encoding.ASCII.GetString(header,8,4)=="WEBP";var ext=Path.GetExtension(file).ToLowerInvariant();if(!(ext is ".png"&&png||ext is ".gif"&&gif||ext is ".webp"&&webp))throw new InvalidDataException("Image signature does not match its extension.");if(png){var width=BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(16,4));var height=BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(20,4));if(width==0||height==0||width>8192||height>8192||(long)width*height>32_000_000)throw new InvalidDataException("Image dimensions exceed 8192 px or 32 megapixels.");}if(gif){var width=BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(6,2));var height=BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(8,2));if(width==0||height==0||width>8192||height>8192||width*height>32_000_000)throw new InvalidDataException("GIF dimensions exceed safe limits.");}if(webp&&read>=30&&System.Text.Encoding.ASCII.GetString(header,12,4)=="VP8X"){int width=1+header[24]+(header[25]<<8)+(header[26]<<16),height=1+header[27]+(header[28]<<8)+(header[29]<<16);if(width>8192||height>8192||width*height>32_000_000)throw new InvalidDataException("WebP dimensions exceed safe limits.");}}
    /// <summary>
    /// Every validation message is joined with newlines into a single exception.
    /// </summary>
    static void ThrowIfInvalid(AvatarModel model){var errors=ModelValidator.Validate(model);if(errors.Count>0)throw new InvalidDataException(string.Join("\n",errors));}
}
/// <summary>
/// Import accepts only SchemaVersion 1 with exactly the Format string that ExportAsync writes.
/// </summary>
public record PackageManifest(int SchemaVersion,string Format,string ModelId);
public static class AtomicJson
{
    /// <summary>
    /// The data is serialized to target.tmp and the stream is closed first. The temp file then
    /// replaces an existing target, or is moved into place when there is none, so readers never see
    /// a half-written target. The finally block deletes any temp file that is left over.
    /// </summary>
    public static async Task WriteAsync<T>(string target,T value,CancellationToken ct=default)
    {var temp=target+".tmp";try{await using(var file=File.Create(temp))
    await JsonSerializer.SerializeAsync(file,value,Json.Options,ct);if(File.Exists(target))File.Replace(temp,target,null,true);else File.Move(temp,target);}finally{if(File.Exists(temp))File.Delete(temp);}}
    /// <summary>
    /// A missing, unreadable or invalid file yields default, so callers fall back to their own
    /// defaults.
    /// </summary>
    public static async Task<T?> ReadAsync<T>(string path,CancellationToken ct=default)
    {try{await using var file=File.OpenRead(path);return await JsonSerializer.DeserializeAsync<T>(file,Json.Options,ct);}catch(Exception ex)when(ex is IOException or JsonException or UnauthorizedAccessException or NotSupportedException){return default;}}
}
