using CybeRia.Wpf.Controls;

namespace CybeRia.Wpf.Services;

/// <summary>
/// Stands in for EmbeddedStudios.cs while the voice studio (AlneVan.UI, 005) and the avatar studio
/// (HybridVTube.App, 011) do not build: the shell keeps the members it calls, and a studio page
/// says the studio is not in this build. It leaves the build when EmbeddedStudios.cs joins it.
/// </summary>
internal sealed class EmbeddedStudios : IAsyncDisposable
{
	private StudioPage? _voicePage;
	private StudioPage? _vtubePage;

	public EmbeddedStudios(AppRuntime host, string? standaloneVoiceData = null) { }

	public StudioPage Voice => _voicePage ??= Unavailable();
	public StudioPage Vtube => _vtubePage ??= Unavailable();

	private StudioPage Unavailable()
	{
		var page = new StudioPage();
		page.ShowStatus("This studio is not part of this build.");
		return page;
	}

	public void RefreshPlan() { }
	public void RefreshWindowState() { }
	public void SetActivePage(string page) { }
	public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
