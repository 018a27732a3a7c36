/*
 * Drives the main window. It builds a runtime over the settings, PNG store and Live2D service,
 * exposes device, model, slot, expression and gesture collections for binding, and turns UI
 * commands into calls on that runtime, the store, the Live2D service and the tracking service.
 * StartAsync must run first: it prepares slots, publishes the current tracking values, subscribes
 * to tracking updates, renders once, starts resources and only then starts the preview timer.
 * StopAsync stores the last face angle, unsubscribes and stops the timer before resources are
 * released. Most commands edit settings and then call RequestSave, and several also back up
 * changed store files. A shared _suppress flag marks bulk changes to gesture part selections.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using HybridVTube.App.Services;
using HybridVTube.Core;
using HybridVTube.Models;
using HybridVTube.Tracking;
using Microsoft.Win32;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Threading;

namespace HybridVTube.App.ViewModels;

public partial class MainViewModel(
	AppSettings _settings,
	PngStore _store,
	Live2DService _live2D,
	ITrackingService _tracking) : ObservableObject
{
	readonly Runtime _runtime = new(_settings, _store, _live2D);
	/// <summary>
	/// The tick interval is the frame time at the configured maximum render rate; for example, 60
	/// FPS gives 1000 / 60 ≈ 16.67 ms between preview renders.
	/// </summary>
	readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromMilliseconds(1000.0 / _settings.Tracking.RenderFpsMax) };
	LiveParams? _last;
	SpriteSlot _activeSlot = SpriteSlot.Neutral;
	/// <summary>
	/// Raised while part selections are changed in bulk, so SelectPart skips its own reselection
	/// pass during that window.
	/// </summary>
	bool _suppress;
	GestureCapture _gestureCapture;
	string _outputText = Localization.Get("out.ready");
	int _outputLines = 1;

	public AppSettings Settings => Runtime.Settings;
	public PngStore Store => Runtime.Store;
	/// <summary>
	/// ToArray takes a snapshot at construction, so devices added or removed later do not appear in
	/// this list.
	/// </summary>
	public IReadOnlyList<AudioDevice> Microphones { get; } = new DeviceEnumerator().Microphones().ToArray();
	public IReadOnlyList<AudioDevice> Cameras { get; } = new DeviceEnumerator().Cameras().ToArray();
	public ObservableCollection<AvatarModel> Models { get; } = [];
	public IReadOnlyList<LanguageOption> Languages { get; } = Localization.Options;
	public ObservableCollection<PngSlotItem> Slots { get; } = [];
	public ObservableCollection<QuickExpressionItem> QuickExpressions { get; } = [];
	public ObservableCollection<GesturePartChoice> GestureParts { get; } = [];
	public IReadOnlyList<GestureActionChoice> GestureActions { get; }
	public IReadOnlyList<OutputSize> OutputSizes { get; } =
	[
		new(640, 480), new(1280, 720), new(1920, 1080), new(2560, 1440), new(3840, 2160)
	];
	/// <summary>
	/// Returns the settings' own collection, so adding or removing gestures here changes the saved
	/// settings directly.
	/// </summary>
	public ObservableCollection<GestureCard> Gestures => Runtime.Settings.Gestures;
	public ObservableCollection<string> Live2DWarnings { get; } = [];

	/// <summary>
	/// Falls back to the first slot when none is marked active, and returns null only when Slots is
	/// empty.
	/// </summary>
	public PngSlotItem? ActiveSlotItem => Slots.FirstOrDefault(x => x.IsActive) ?? Slots.FirstOrDefault();

	public event EventHandler<string>? Notice;
	public event EventHandler? PreviewReady;

	public async Task StartAsync()
	{
		await Runtime.EnsureInitialSlotsAsync();
		Decompose(Runtime.FaceSprite);
		SyncExpressions();
		SettingsIo.Save(Settings);
		PublishTracking(_tracking.CurrentParams);
		// The handler is attached before resources start, so tracking updates raised while they
		// start are already received.
		_tracking.AllParamsUpdated += Tracking;
		RenderPreview();
		Output("out.ready");
		await Runtime.StartResourcesAsync(_tracking);

		// The render timer is hooked up only after resource startup has finished awaiting, so
		// periodic previews begin after that point.
		_clock.Tick += (_, _) => RenderPreview();
		_clock.Start();
	}

	public async Task StopAsync()
	{
		// The face angle is read before the handler is detached, so the saved look is the last
		// pose that tracking reported.
		Settings.Avatar.LastLook = (_tracking.CurrentParams.FaceAngle.X, _tracking.CurrentParams.FaceAngle.Y);
		_tracking.AllParamsUpdated -= Tracking;
		_clock.Stop();
		await Runtime.StopResourcesAsync();
	}

	public void RaisePreviewReady() => PreviewReady?.Invoke(this, EventArgs.Empty);

	[RelayCommand] async Task ToggleTracking()
	{
		Busy = true;
		// The state is read before toggling, because afterwards Enabled is flipped;
		// auto-calibration should follow only a switch from off to on.
		var enabling = !_tracking.Enabled;
		var message = await Runtime.ToggleTrackingAsync(_tracking);
		OnPropertyChanged(nameof(Running));
		Notify(message);
		Busy = false;
		if (enabling && Settings.Tracking.AutoCalibration) CalibrateFace();
		Settings.RequestSave();
	}

	[RelayCommand] void CalibrateFace()
	{
		// The calibration task is not awaited, so the pose label is read and pulsed straight away
		// rather than after calibration completes.
		_ = _tracking.Calibrate();
		Settings.Avatar.CalibrationPose = _runtime.CalibrationPoseLabel;
		_runtime.PulseCalibrationPose();
		Settings.RequestSave();
		Notify("notice.calibrating");
	}

	[RelayCommand] async Task NewPng()
	{
		// The default name carries the current time; a dialog opened at 14:05:09 suggests a name
		// ending in "_140509.png".
		var dialog = new SaveFileDialog { Filter = "PNG 이미지 (*.png)|*.png", DefaultExt = ".png", FileName = $"{Localization.Get("file.png")}_{DateTime.Now:HHmmss}.png" };
		if (dialog.ShowDialog() != true) return;
		// The file is imported into _activeSlot, which starts as Neutral, and the store's returned
		// path is what gets copied and decomposed.
		var path = await _store.ImportAsync(dialog.FileName, _activeSlot, Path.GetFileNameWithoutExtension(dialog.FileName));
		Settings.Url.CopyUrl(path);
		Settings.RequestSave();
		Decompose(path);
		Notify("notice.png_created");
		await _store.BackupChangedAsync();
	}

	[RelayCommand] async Task UploadImage(PngSlotItem? slot)
	{
		// A command sent without a parameter acts on the active slot, or on the first slot if none
		// is active.
		slot ??= ActiveSlotItem;
		if (slot is null) return;
		var dialog = new OpenFileDialog { Filter = "PNG 이미지 (*.png)|*.png", Title = $"{slot.Label} PNG 선택" };
		if (dialog.ShowDialog() != true) return;
		var path = await _store.ReplaceAsync(slot.AssetPath, dialog.FileName);
		// Replacing the face image clears the selected model id; other slots leave it alone.
		if (slot.Slot == SpriteSlot.Face) Settings.Avatar.SelectedModelId = null;
		Settings.RequestSave();
		// Only a face replacement decomposes the new file; any other slot re-decomposes the
		// current face sprite path.
		Decompose(slot.Slot == SpriteSlot.Face ? path : Settings.Avatar.FaceSpritePath);
		Notify("notice.image_replaced");
		await _store.BackupChangedAsync();
	}

	[RelayCommand] async Task ImportLive2D()
	{
		Busy = true;
		Notify("notice.importing_model");
		try
		{
			var result = await _live2D.ImportAsync(_store.Paths);
			Settings.Avatar.SelectedModelId = result.Model.Id;
			Settings.Avatar.FaceSpritePath = result.PreviewPath;
			Models.Add(result.Model);
			OnPropertyChanged(nameof(SelectedModel));
			SelectPart(null);
			await RefreshQuickExpressionsAsync();
			Live2DWarnings.Clear();
			foreach (var warning in result.Warnings) Live2DWarnings.Add(warning.LocalizedMessage());
			Decompose(result.PreviewPath);
			Notify(result.Warnings.Count == 0 ? "notice.model_imported" : "notice.model_imported_warn");
		}
		catch (Exception exception) { Notify($"{Localization.Get("warn.import_failed")} {exception.Message}"); }
		// These lines sit outside the try block, so Busy is cleared and a save is requested after
		// both a successful and a failed import.
		Busy = false;
		Settings.RequestSave();
	}

	[RelayCommand] async Task ImportPackage()
	{
		var dialog = new OpenFileDialog { Filter = "Hybrid Package (*.hybridpkg)|*.hybridpkg", Title = "Hybrid VTube 패키지 가져오기" };
		if (dialog.ShowDialog() != true) return;
		try
		{
			Busy = true;
			var settings = await SettingsPackage.ImportAsync(dialog.FileName, _store.Paths);
			// Cleanup runs after the package has been unpacked into the store paths and before the
			// loaded data replaces the current settings.
			await _live2D.CleanupAsync(_store.Paths);
			Settings.ApplyLoadedData(settings);
			_ = _tracking.Calibrate();
			Settings.Avatar.CalibrationPose = _runtime.CalibrationPoseLabel;
			_runtime.PulseCalibrationPose();
			// Rebinding and reload notices come after the settings are applied, and the model and
			// expression refresh after that, so each step sees the imported data.
			Bind();
			NotifyReloaded();
			await EnsureSelectedModelAsync();
			await RefreshQuickExpressionsAsync();
			SettingsIo.Save(Settings);
			Output("out.import_done");
			Notify("notice.import_done");
			await _store.BackupChangedAsync();
			Busy = false;
		}
		catch (Exception exception) { Busy = false; Notify($"{Localization.Get("warn.import_failed")} {exception.Message}"); }
	}

	[RelayCommand] async Task ExportModel()
	{
		if (!CanExportModel) return;
		// The suggested name joins the model name with today's date, for example
		// "Name_20240105.hybridpkg" for a date written as yyyyMMdd.
		var dialog = new SaveFileDialog { Filter = "Hybrid Package (*.hybridpkg)|*.hybridpkg", DefaultExt = ".hybridpkg", FileName = $"{Settings.Avatar.ModelName}_{DateTime.Now:yyyyMMdd}.hybridpkg" };
		if (dialog.ShowDialog() != true) return;
		try
		{
			Busy = true;
			await SettingsPackage.ExportAsync(dialog.FileName, SettingsIo.CurrentData(Settings), _store.Paths);
			Busy = false;
			Output("out.export_done");
			Notify("notice.export_done");
		}
		catch (Exception exception) { Busy = false; Notify($"{Localization.Get("warn.export_failed")} {exception.Message}"); }
	}

	[RelayCommand] async Task RenameModel()
	{
		if (!CanRenameModel || SelectedModel is null) return;
		var dialog = new RenameWindow(SelectedModel.Name) { Owner = Application.Current.MainWindow };
		if (dialog.ShowDialog() == true) await ApplyModelName(dialog.Value);
	}

	[RelayCommand] void DeleteModel()
	{
		if (!CanDeleteModel || SelectedModel is null) return;
		// Saving motions is started without waiting, while the model is still in the list; removal
		// and reselection follow at once.
		_ = Live2DService.SaveMotionsAsync(_store.Paths, SelectedModel);
		Settings.Live2DModels.Remove(SelectedModel);
		// ReplaceAvatar returns the model that becomes selected, which is assigned back to
		// SelectedModel.
		SelectedModel = Settings.ReplaceAvatar(Settings.Avatar.FaceSpritePath, null, true);
		SelectPart(null);
		Settings.RequestSave();
		NotifyChanged();
	}

	[RelayCommand] async Task Save() { SettingsIo.Save(Settings); Notify("notice.settings_saved"); await _store.BackupChangedAsync(); }

	[RelayCommand] async Task ApplySettings()
	{
		Output("out.applying");
		Busy = true;
		// The same message returned by the runtime is written to the output and also raised as a
		// notice.
		var message = await Runtime.ApplySettingsAsync(_tracking);
		Output(message);
		Notify(message);
		Busy = false;
		if (Settings.Tracking.AutoCalibration) CalibrateFace();
	}

	[RelayCommand] void ToggleOutput() { }

	[RelayCommand] async Task CopyPngUrl() => Notify(await Settings.Url.CopyAsync() ? "notice.copied" : "notice.no_image");

	[RelayCommand] void PlayMotion()
	{
		if (SelectedModel is null) return;
		// This toggles whether motions loop and does not start a motion itself; the notice reports
		// the new mode.
		Settings.Avatar.LoopMotion = !Settings.Avatar.LoopMotion;
		Settings.RequestSave();
		Notify(Settings.Avatar.LoopMotion ? "notice.motion_loop" : "notice.motion_once");
	}

	[RelayCommand] void ToggleExpression()
	{
		if (SelectedModel is null) return;
		Settings.Avatar.LoopExpression = !Settings.Avatar.LoopExpression;
		Settings.RequestSave();
		Notify(Settings.Avatar.LoopExpression ? "notice.expression_loop" : "notice.expression_once");
	}

	[RelayCommand] async void QuickExpression(QuickExpressionItem? item)
	{
		if (item is null) return;
		Settings.Avatar.LastExpressionId = item.Action.Id;
		// Pressing an already active item clears the flashed expression; otherwise the expression
		// is flashed for the configured duration.
		if (item.Active) Runtime.ClearFlashExpression();
		else await Runtime.FlashExpressionAsync(item.Action.ParamValues, Settings.Avatar.ExpressionDurationSeconds);
		SetQuickActive(item);
		Settings.RequestSave();
	}

	/// <summary>
	/// Only the vertical face offset is reset, to zero.
	/// </summary>
	[RelayCommand] void ResetLive() { Settings.Avatar.FaceYOffset = 0; Settings.RequestSave(); }
	[RelayCommand] void ResetTrackingCenter()
	{
		_ = _tracking.Calibrate();
		Settings.Avatar.CalibrationPose = _runtime.CalibrationPoseLabel;
		_runtime.PulseCalibrationPose();
		Settings.RequestSave();
	}

	/// <summary>
	/// Start is called only when no recording is under way, so repeated presses do not restart a
	/// capture.
	/// </summary>
	[RelayCommand] void RecordGesture() { if (!_gestureCapture.Recording) _gestureCapture.Start(); }
	[RelayCommand] async Task SaveGesture()
	{
		if (await _gestureCapture.SaveAsync()) Notify("notice.gesture_saved");
	}
	[RelayCommand] void CancelGesture() { _gestureCapture.Cancel(); Notify("notice.gesture_cancelled"); }

	/// <summary>
	/// The gesture is removed from settings before its library entry is deleted, and the save
	/// request comes only after the delete has finished.
	/// </summary>
	[RelayCommand] async Task RemoveGesture()
	{
		var gesture = SelectedGesture;
		if (gesture is null) return;
		Settings.Gestures.Remove(gesture);
		await GestureLibrary.DeleteAsync(gesture);
		Settings.RequestSave();
		Notify("notice.gesture_removed");
	}

	[RelayCommand]
	async Task SaveGestureSettings()
	{
		Output("out.gesture_saving");
		// A null result means the settings were valid; otherwise the returned text is shown as the
		// notice.
		var error = _gestureCapture.SaveSettings();
		if (error is null)
		{
			Output("out.gesture_saved");
			Notify("notice.gesture_settings_saved");
			await _store.BackupChangedAsync();
		}
		else
		{
			Output("out.gesture_invalid");
			Notify(error);
		}
	}

	/// <summary>
	/// The flag selects what is learned: true here for motion, false in LearnExpression below.
	/// </summary>
	[RelayCommand] void LearnMotion() => _ = Runtime.LearnAsync(_tracking, true);
	[RelayCommand] void LearnExpression() => _ = Runtime.LearnAsync(_tracking, false);
	[RelayCommand] void OpenGestureCard(GestureCard? gesture) { if (gesture is not null) { DataContext = new GestureCardViewModel(gesture); Notice?.Invoke(this, "empty"); } }
	[RelayCommand] void SelectVisibleParts() => SetAllParts(true);
	/// <summary>
	/// First throws if there is no Face entry. Face is set after SetAllParts has already saved and
	/// cleared _suppress, so its own change callback runs.
	/// </summary>
	[RelayCommand] void SelectFaceOnly() { SetAllParts(false); GestureParts.First(x => x.Part == HybridVTube.Core.GestureParts.Face).Selected = true; }
	[RelayCommand] void SelectAllParts() => SetAllParts(true);

	/// <summary>
	/// Suppression covers the whole loop, so the selection is saved once at the end rather than
	/// once for each part.
	/// </summary>
	void SetAllParts(bool value)
	{
		_suppress = true;
		foreach (var part in GestureParts) part.Selected = value;
		_suppress = false;
		SavePartSelection();
	}

	async Task ApplyModelName(string name)
	{
		var model = SelectedModel;
		if (model is null) return;
		model.Name = name;
		Settings.Avatar.ModelName = name;
		Settings.RequestSave();
		OnPropertyChanged(nameof(ModelNamesChanging));
		// Each item is swapped for a copy made with `with`, so the collection raises a replace for
		// every entry and bound views show the new name.
		foreach (var item in Models.ToArray()) { Models[Models.IndexOf(item)] = item with { }; }
		Notify("notice.rename_done");
		await _store.BackupChangedAsync();
	}

	void SelectPart(GestureParts? part)
	{
		// With null, every part is present; with Full, only Full is present; with any other part,
		// every part except Full is present.
		foreach (var item in GestureParts) item.Present = part is null || (item.Part == HybridVTube.Core.GestureParts.Full) == (part == HybridVTube.Core.GestureParts.Full) || item.Part == part;
		if (!_suppress)
		{
			_suppress = true;
			// With Full, every part except Face is selected, because Face is not present; with any
			// other value, only the matching part is selected, and null selects none.
			foreach (var item in GestureParts) item.Selected = part == HybridVTube.Core.GestureParts.Full ? item.Part != HybridVTube.Core.GestureParts.Face || item.Present : item.Part == part;
			_suppress = false;
		}
		// Saving runs even when selection was skipped, so the updated Present flags are saved too.
		SavePartSelection();
	}
}
