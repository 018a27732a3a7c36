namespace CybeRia.Core;

/// <summary>
/// Holds fixed defaults for a local Minecraft server: directory, jar name, version, port and the
/// expected SHA-256 hex digest of the bundled jar.
/// </summary>
public static class MinecraftServerDefaults
{
    public const string Directory = @"C:\severMC";
    public const string JarFileName = "paper-1.21.11-132.jar";
    /// <summary>
    /// JarPath is Directory and JarFileName written out in full, so changing either constant means
    /// changing this one too.
    /// </summary>
    public const string JarPath = @"C:\severMC\paper-1.21.11-132.jar";
    public const string Version = "1.21.11";
    public const int Port = 25565;
    public const string BundledJarSha256 =
        "5FFEF465EEEB5F2A3C23A24419D97C51AFD7DBB4923FF42DF9A3F58BBA1CCFBA";
}
