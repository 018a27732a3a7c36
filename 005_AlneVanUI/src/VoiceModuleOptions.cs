namespace AlneVan.UI;

/// <summary>
/// What a host hands the voice studio. Null members leave the studio's own behaviour: its own
/// language list, no plan limit, and runtime discovery beside the application.
/// </summary>
public sealed record VoiceModuleOptions
{
    public IReadOnlyList<LanguageChoice>? HostLanguages { get; init; }
    public string? ExistingRuntimeDirectory { get; init; }
    public Func<string>? CurrentHostLanguage { get; init; }
    public Func<bool>? CanImportModels { get; init; }
    public Func<string>? ImportPlanMessage { get; init; }
    public Action<string>? SetHostLanguage { get; init; }
    public bool AllowRuntimeSetup { get; init; }
    public Func<IProgress<string>, CancellationToken, Task>? PrepareBundledPayload { get; init; }
    public string? ModelDirectory { get; init; }
    public string? AiRuntimeDirectory { get; init; }
    public string? PythonExecutable { get; init; }
    public string? BundledRuntimeDirectory { get; init; }
    public string? RuntimeInstallDirectory { get; init; }
    public string? Language { get; init; }
}
