namespace CybeRia.Wpf.ViewModels;

/// <summary>
/// One entry of the alert duration picker; Value 0 stands for "use the media's own length".
/// </summary>
public sealed record AlertDurationOption(int Value, string Label)
{
    public override string ToString() => Label;
}
