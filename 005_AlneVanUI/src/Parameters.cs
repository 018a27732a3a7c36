namespace AlneVan.UI;

/// <summary>
/// A slider over one voice setting. Value reads and writes through the view model's delegates, so
/// the setting itself stays the only copy; Label and Description are translated when read.
/// </summary>
public sealed class SliderParameter(string name, double min, double max, string unit, string hint,
    Func<double> get, Action<double> set, Func<string, string> translate) : Observable
{
    private bool _enabled = true;
    public string Name { get; } = name;
    public double Min { get; } = min;
    public double Max { get; } = max;
    public string Unit { get; } = unit;
    public string Label => translate(Name);
    public string Description => translate(hint);
    public bool Enabled { get => _enabled; set => Set(ref _enabled, value); }
    public double Value { get => get(); set => set(value); }
}

/// <summary>An effect switch; Enabled is the switch itself, read and written through the delegates.</summary>
public sealed class ToggleParameter(string name, Func<bool> get, Action<bool> set, Func<string, string> translate) : Observable
{
    public string Name { get; } = name;
    public string Label => translate(Name);
    public bool Enabled { get => get(); set => set(value); }
}

/// <summary>A picker entry whose Label is the key translated in the current language.</summary>
public sealed class ChoiceItem(string key, object value, UiText text) : Observable
{
    public object Value { get; } = value;
    public string Label => text[key];
}

/// <summary>What the voice editor returns: a null Gender keeps the category, a null ImagePath means the default picture.</summary>
public sealed record VoiceEdits(string Name, string? Gender, string? ImagePath);
