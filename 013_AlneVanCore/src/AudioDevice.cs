/*
 * Immutable audio endpoint description whose display text flags virtual cables after the name.
 */
namespace AlneVan.Core;

public sealed record AudioDevice(string Id, string Name, bool IsVirtual = false)
{
    public bool IsHeadphones { get; init; }

    public override string ToString() => Name + (IsVirtual ? " · Virtual cable" : "");
}
