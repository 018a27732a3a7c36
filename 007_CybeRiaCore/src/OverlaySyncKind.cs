/*
 * Names the three kinds of data an overlay synchronisation can carry.
 */
namespace CybeRia.Core;

public enum OverlaySyncKind
{
    Configuration,
    Statistics,
    Activity
}
