namespace CybeRia.Stubs.Tests;

// The stand-ins read their folders from environment variables, which are process-wide: every test
// shares these folders and keeps to its own file names.
static class StubFolders
{
    public static readonly string Root = Directory.CreateTempSubdirectory("cyberia-stubs-").FullName;
    public static readonly string Scripts = Create("scripts", CybeRia.Infrastructure.TikTokLiveService.ScriptFolderVariable);
    public static readonly string Profiles = WriteProfiles();

    static string Create(string name, string variable)
    {
        var path = Directory.CreateDirectory(Path.Combine(Root, name)).FullName;
        Environment.SetEnvironmentVariable(variable, path);
        return path;
    }

    static string WriteProfiles()
    {
        var path = Path.Combine(Scripts, "profiles.json");
        File.WriteAllText(path, """{"rules-room": {"Username": "Rules Room", "AvatarUrl": "https://example.invalid/a.png"}}""");
        return path;
    }

    // Set before any test builds a stand-in.
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Initialize() => _ = Root;

    public static string NewStateDirectory() => Directory.CreateDirectory(Path.Combine(Root, "state-" + Guid.NewGuid().ToString("N"))).FullName;
}
