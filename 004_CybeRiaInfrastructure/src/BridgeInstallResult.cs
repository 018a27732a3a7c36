/*
 * Enumerates three outcome values for a bridge install, numbered zero to two.
 */
namespace CybeRia.Infrastructure;

public enum BridgeInstallResult
{
    SourceMissing = 0,
    Current = 1,
    Installed = 2,
}
