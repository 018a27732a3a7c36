/*
 * Holds registered server records and a registration list with a server limit and an active count,
 * from which the number of slots to free is derived.
 */
namespace CybeRia.Core;

public sealed class RegisteredMinecraftServer
{
    public string ServerId { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Status { get; set; } = "";
    public DateTime RegisteredAt { get; set; }
    public DateTime LastSeenAt { get; set; }
}

public sealed class ServerRegistrationList
{
    public int ServerLimit { get; set; }
    public int ActiveServerCount { get; set; }
    /// <summary>
    /// Example: with a limit of 3 and 5 active servers, 5 - 3 + 1 gives 3. At or below the limit
    /// the result is still 1.
    /// </summary>
    public int SlotsToRelease => Math.Max(1, ActiveServerCount - ServerLimit + 1);
    public List<RegisteredMinecraftServer> Servers { get; set; } = new();
}
