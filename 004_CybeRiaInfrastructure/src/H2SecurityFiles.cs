namespace CybeRia.Infrastructure;

/// <summary>
/// The plugin security files that the account server's entitlements write into the Minecraft
/// server folder. AppRuntime builds one and hands it to the account service and to
/// MinecraftServerService; no member of it is called, so it holds none.
/// </summary>
public sealed class H2SecurityFiles
{
}
