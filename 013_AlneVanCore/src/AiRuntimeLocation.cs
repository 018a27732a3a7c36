/*
 * Immutable record carrying two path strings, Root and Python, compared by value.
 */
namespace AlneVan.Core;

public sealed record AiRuntimeLocation(string Root, string Python);
