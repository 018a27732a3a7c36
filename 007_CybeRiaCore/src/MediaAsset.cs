namespace CybeRia.Core;

/// <summary>An entry of the audio library; built-in ids look like "built-in:gacha-default.mp3".</summary>
public sealed class MediaAsset
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string SourcePath { get; set; } = "";
    public bool BuiltIn { get; set; }

    public MediaAsset CopyForPersistence() => (MediaAsset)MemberwiseClone();
}
