// Stand-in for the plugin security files that the account server's entitlements write into the
// Minecraft server folder. AppRuntime builds one and hands it to AccountService and to the
// Minecraft service; no member of it is called, so it holds none.
namespace CybeRia.Infrastructure;

public sealed class H2SecurityFiles
{
}
