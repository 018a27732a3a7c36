/*
 * Builds two embedded studio pages on first access and tears them down after they have sat hidden
 * for a while. Reading Voice or Vtube creates the page, shows a loading status and starts an async
 * initialization that replaces the status with the studio view or an error message. SetActivePage
 * records when each page stops being visible. A 30-second dispatcher timer calls EvictIdleStudios,
 * which detaches an idle page, clears the fields and stores a release task. A later read rebuilds
 * the page, and its initialization first awaits that release. Host language and plan changes are
 * forwarded to whichever sessions exist, and DisposeAsync waits for all pending initialization and
 * release tasks before disposing what remains.
 */
using System.ComponentModel;
using System.IO;
using System.Windows.Threading;
using AlneVan.Core;
using AlneVan.UI;
using CybeRia.Wpf.Controls;
using HybridVTube.App.Services;
using HybridVTube.App.ViewModels;
using HybridVTube.App.Views;
using HybridVTube.Models;
using HybridVTube.Tracking;
using Microsoft.Win32;
using System.Threading.Channels;

namespace CybeRia.Wpf.Services;

internal sealed class EmbeddedStudios : IAsyncDisposable
{
	/// <summary>
	/// A page must stay hidden this long before eviction; with the 30-second tick, teardown lands
	/// between two and about two and a half minutes after leaving it.
	/// </summary>
	private static readonly TimeSpan IdleRetention = TimeSpan.FromMinutes(2);

	private readonly AppRuntime _host;
	private readonly string _standaloneVoiceData;
	private readonly string? _portableVoiceRuntime;
	private StudioPage? _voicePage;
	private StudioPage? _vtubePage;
	private VoiceStudioSession? _voice;
	private HybridVTube.App.Services.AppRuntime? _vtubeRuntime;
	private MainViewModel? _vtube;
	private VTubeTab? _vtubeView;
	private DateTimeOffset _voiceHiddenAt;
	private DateTimeOffset _vtubeHiddenAt;
	private Task _voiceInitialization = Task.CompletedTask;
	private Task _vtubeInitialization = Task.CompletedTask;
	private Task _voiceRelease = Task.CompletedTask;
	private Task _vtubeRelease = Task.CompletedTask;
	/// <summary>
	/// ContextIdle priority lets eviction ticks run only after higher-priority dispatcher work has
	/// drained.
	/// </summary>
	private readonly DispatcherTimer _eviction = new(DispatcherPriority.ContextIdle) { Interval = TimeSpan.FromSeconds(30) };
	/// <summary>
	/// Starts on a non-studio name, so neither studio counts as visible until SetActivePage names
	/// it.
	/// </summary>
	private string _activePage = "Dashboard";

	public EmbeddedStudios(AppRuntime host, string? standaloneVoiceData = null)
	{
		_host = host;
		_standaloneVoiceData = standaloneVoiceData
			?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlneVan");
		// The portable runtime is probed only when the caller gave no data folder; if the
		// executable is absent, the field stays null and the voice session gets no existing
		// runtime directory.
		if (standaloneVoiceData is null)
		{
			var voiceProject = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "ChatGPT", "AlneVan");
			if (File.Exists(Path.Combine(voiceProject, "artifacts", "win-x64-v0.5.6", "AlneVan.exe")))
				_portableVoiceRuntime = Path.Combine(voiceProject, ".tools", "rvc");
		}
		host.Localization.PropertyChanged += OnLanguageChanged;
		_eviction.Tick += (_, _) => EvictIdleStudios(DateTimeOffset.UtcNow);
		_eviction.Start();
	}

	public StudioPage Voice
	{
		// The page is created once, and its initialization task is stored so eviction and disposal
		// can tell whether it has finished; after an eviction nulls the page, the next read builds
		// a fresh one.
		get
		{
			if (_voicePage is not null) return _voicePage;
			_voicePage = new StudioPage();
			_voicePage.ShowStatus(_host.Localization["LoadingContent"]);
			_voiceInitialization = InitializeVoiceAsync(_voicePage);
			return _voicePage;
		}
	}
	public StudioPage Vtube
	{
		get
		{
			if (_vtubePage is not null) return _vtubePage;
			_vtubePage = new StudioPage();
			_vtubePage.ShowStatus(_host.Localization["LoadingContent"]);
			_vtubeInitialization = InitializeVtubeAsync(_vtubePage);
			return _vtubePage;
		}
	}
	private string StudioRoot(string name) => Path.Combine(_host.StateStore.StateDirectory, "Studios", name);
	private bool CanImportVoice() => _host.Account.Current.IsAuthenticated && _host.CurrentPlan.CanImportVoiceModel;
	private bool CanUseLive2DOutput() => _host.Account.Current.IsAuthenticated && _host.CurrentPlan.CanUseLive2DOutput;
	private string ImportPlanMessage() => string.Format(_host.Localization["PlanLimitReached"], "PRO");
	private bool ShowVtubeBranding => _host.CurrentPlan.IsFree;
	private LanguageOption[] Languages => _host.Localization.Languages.Where(option => option.Code != "auto").ToArray();
	private async Task InitializeVoiceAsync(StudioPage page)
	{
		try
		{
			// An evicted session's disposal must finish before a new one opens on the same studio
			// folder.
			await _voiceRelease.ConfigureAwait(true);
			UiTextCatalog.Translations = _host.Localization.FindStudioText;
			_voice = await VoiceStudioSession.OpenAsync(
				StudioRoot("Voice"),
				_standaloneVoiceData,
				AppContext.BaseDirectory,
				new VoiceModuleOptions
				{
					HostLanguages = Languages.Select(option => new LanguageChoice(option.Code, option.DisplayName)).ToArray(),
					ExistingRuntimeDirectory = _portableVoiceRuntime,
					CurrentHostLanguage = () => _host.Localization.Language,
					SetHostLanguage = code => _host.Localization.Language = code,
					CanImportModels = CanImportVoice,
					ImportPlanMessage = ImportPlanMessage
				}).ConfigureAwait(true);
			// Assigning the view replaces the loading status; any exception above, including from
			// the awaited release, leaves the page showing the error text instead.
			page.Content = _voice.View;
		}
		catch (Exception error) { page.ShowStatus(error.Message); }
	}
	private async Task InitializeVtubeAsync(StudioPage page)
	{
		try
		{
			await _vtubeRelease.ConfigureAwait(true);
			var vtubeRepository = new ModelRepository(StudioRoot("Vtube"));
			// Default models are installed on the thread pool, and ConfigureAwait(true) returns to
			// the UI thread before any WPF objects are created.
			await Task.Run(() => BuiltInModels.InstallDefaultsAsync(vtubeRepository, Path.Combine(AppContext.BaseDirectory, "Assets", "VtubeDefaults"))).ConfigureAwait(true);
			var vtubeSettings = await HybridVTube.Models.AppSettings.LoadAsync(vtubeRepository.Root).ConfigureAwait(true);
			// Localization is static and shared, so it is set here per build and cleared in
			// ReleaseVtubeAsync.
			Localization.Repository = vtubeRepository;
			Localization.Languages = Languages.Select(option => new HybridVTube.App.Services.LanguageOption(option.Code, option.DisplayName)).ToArray();
			Localization.Translations = language => _host.Localization.TranslateVtubeCatalog(language);
			Localization.SetLanguage(_host.Localization.Language);
			vtubeSettings.Language = Localization.Language;
			_vtubeRuntime = new HybridVTube.App.Services.AppRuntime(vtubeRepository, vtubeSettings, new AudioTrackingService(vtubeSettings.Audio)) { PreviewBranding = ShowVtubeBranding };
			_vtube = new MainViewModel(_vtubeRuntime, CanUseLive2DOutput, ImportPlanMessage) { SetHostLanguage = code => _host.Localization.Language = code };
			_vtubeView = new VTubeTab(_vtube);
			// The tab is shown before InitializeAsync so it is visible while the model loads; a
			// failure there is reported through ShowStatus.
			page.Content = _vtubeView;
			await _vtube.InitializeAsync().ConfigureAwait(true);
		}
		catch (Exception error) { page.ShowStatus(error.Message); }
	}
	private void OnLanguageChanged(object? sender, PropertyChangedEventArgs e)
	{
		if (e.PropertyName != nameof(LocalizationManager.Language)) return;
		var dispatcher = System.Windows.Application.Current.Dispatcher;
		void ApplyLanguage()
		{
			_voice?.ApplyLanguage(_host.Localization.Language);
			_vtube?.ApplyHostLanguage(_host.Localization.Language);
		}
		// PropertyChanged may arrive off the UI thread, so the update is marshalled through
		// BeginInvoke when needed.
		if (dispatcher.CheckAccess()) ApplyLanguage(); else dispatcher.BeginInvoke(ApplyLanguage);
	}
	public void RefreshPlan()
	{
		_voice?.RefreshPlan();
		_vtube?.RefreshOutputAccess();
		if (_vtubeRuntime is not null) _vtubeRuntime.PreviewBranding = ShowVtubeBranding;
	}
	public void RefreshWindowState() => _vtubeView?.UpdatePause();
	public void SetActivePage(string page)
	{
		if (_activePage == page) return;
		// Only the page being left gets a timestamp; switching from Voice to Vtube stamps
		// _voiceHiddenAt and nothing else.
		if (_activePage == "Voice") _voiceHiddenAt = DateTimeOffset.UtcNow;
		if (_activePage == "Vtube") _vtubeHiddenAt = DateTimeOffset.UtcNow;
		_activePage = page;
	}
	/// <summary>
	/// A page is evicted only when it exists, is not active, has been hidden at least
	/// IdleRetention, has finished initializing and reports no background work. Example: hidden at
	/// 10:00:00, the 10:01:30 tick skips it and the 10:02:00 tick evicts it.
	/// </summary>
	internal void EvictIdleStudios(DateTimeOffset now)
	{
		// Detach the WPF content first, then release native resources after
		// the UI thread has completed this tick. This keeps the dispatcher
		// responsive and avoids leaving a vanished page reachable by WPF.
		if (_voicePage is not null && _activePage != "Voice" &&
			now - _voiceHiddenAt >= IdleRetention && _voiceInitialization.IsCompleted &&
			_voice?.HasBackgroundWork != true)
		{
			_voicePage.Content = null;
			// The instance is copied to a local before the fields are cleared, so the release
			// closure disposes the old session while the getter is free to create a new one.
			var voice = _voice;
			_voice = null;
			_voicePage = null;
			_voiceRelease = ReleaseAsync(async () =>
			{
				if (voice is not null) await voice.DisposeAsync().ConfigureAwait(false);
			});
		}
		// The vtube studio is also kept while either output is open, the model is busy or a
		// gesture workspace is shown.
		if (_vtubePage is not null && _activePage != "Vtube" &&
			now - _vtubeHiddenAt >= IdleRetention && _vtubeInitialization.IsCompleted &&
			_vtube?.OutputOpen != true && _vtube?.BrowserOutputOpen != true &&
			_vtube?.IsBusy != true && _vtubeView?.GestureWorkspace is null)
		{
			_vtubePage.Content = null;
			var view = _vtubeView;
			var model = _vtube;
			var runtime = _vtubeRuntime;
			_vtubeView = null;
			_vtube = null;
			_vtubeRuntime = null;
			_vtubePage = null;
			_vtubeRelease = ReleaseAsync(() => ReleaseVtubeAsync(view, model, runtime));
		}
	}
	private static async Task ReleaseAsync(Func<Task> release)
	{
		// Release errors are swallowed, so the stored task always completes without fault and
		// awaiting it in initialization or DisposeAsync never throws.
		try { await release().ConfigureAwait(false); }
		catch (Exception) { }
	}
	private static async Task ReleaseVtubeAsync(VTubeTab? view, MainViewModel? model, HybridVTube.App.Services.AppRuntime? runtime)
	{
		// The view and its windows are disposed on the UI thread, so the shutdown resumes there.
		try { if (model is not null) await model.ShutdownAsync().ConfigureAwait(true); }
		finally
		{
			// These run in finally, so the view and runtime are disposed even when ShutdownAsync
			// throws.
			view?.Dispose();
			runtime?.Dispose();
			// The repository language hook captured this host-local repository.
			Localization.Repository = null;
		}
	}
	public async ValueTask DisposeAsync()
	{
		_eviction.Stop();
		_host.Localization.PropertyChanged -= OnLanguageChanged;
		// The initialization tasks catch their own exceptions and release tasks swallow theirs, so
		// this wait only delays until in-progress work ends.
		await Task.WhenAll(_voiceInitialization, _vtubeInitialization, _voiceRelease, _vtubeRelease).ConfigureAwait(true);
		try
		{
			if (_voice is not null) await _voice.DisposeAsync().ConfigureAwait(true);
		}
		finally
		{
			// Placed in finally so the vtube studio is released even if voice disposal throws;
			// null arguments are skipped inside.
			await ReleaseVtubeAsync(_vtubeView, _vtube, _vtubeRuntime).ConfigureAwait(true);
		}
	}
}
