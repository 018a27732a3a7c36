/*
 * Pairs a language code with a name, which ToString returns for display.
 */
namespace AlneVan.UI;

public sealed record LanguageChoice(string Code, string Name)
{
    public override string ToString() => Name;
}
