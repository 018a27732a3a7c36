/*
 * Commands and helpers for the main window's view model. They cover creating and filling PNG
 * models, importing Live2D files and packages, exporting, renaming and deleting models, and
 * applying output settings. They also open the output window and browser overlay, adjust
 * face-tracking offsets, and record, save and remove learned gestures. Most commands go through
 * Run, which drops a call while another is busy and turns exceptions into messages through
 * Runtime.Report. Edits mark the runtime with Changed or Touch before SaveAsync. Gesture recording
 * spans several members: BeginGestureRecording starts the recorder and sets _replacingGesture and
 * _replacementGestureId, UpdateTrackingStatus polls the recorder, and SaveGesture consumes its
 * Pending result and clears that state.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using HybridVTube.App.Services;
using HybridVTube.App.Views;
using HybridVTube.Core;
using HybridVTube.Models;
using Microsoft.Win32;

namespace HybridVTube.App.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Saves the new model to the repository before adding it to the list and selecting it.
    /// DeleteModel also calls this without awaiting it when the last model is removed.
    /// </summary>
    public async Task<AvatarModel> CreatePngAsync(string name)
    {
        // All five procedural effects start off. The sprite sequences come from SpriteCatalog for
        // the SimplePng type.
        var model = new AvatarModel { Name = name, Type = ModelType.SimplePng, Sequences = SpriteCatalog.Create(ModelType.SimplePng), Procedural = new ProceduralSettings { Breathing=false, AutoBlink=false, Floating=false, Sway=false, HairSway=false } };
        await Runtime.Repository.SaveAsync(model);
        Models.Add(model);
        SelectedModel = model;
        Message = Localization.Get("compact.uploadThree");
        return model;
    }
    /// <summary>
    /// A cancelled dialog does nothing. Errors thrown by UploadPngAsync, such as a wrong extension,
    /// reach the user through Run.
    /// </summary>
    [RelayCommand] private async Task UploadImage(PngSlotItem slot) => await Run(async () =>
    {
        var dialog = new OpenFileDialog { Filter = "PNG (*.png)|*.png" };
        if (dialog.ShowDialog() == true)
        {
            await UploadPngAsync(slot.Slot, dialog.FileName);
        }
    });
    public async Task UploadPngAsync(SpriteSlot slot, string file)
    {
        // Only the extension is checked, and case is ignored, so "face.PNG" passes. The check also
        // throws when the current model is not a PNG model.
        if (!IsPng || Path.GetExtension(file).ToLowerInvariant() != ".png") throw new InvalidDataException(Localization.Get("compact.pngOnly"));
        // Single throws if the model has no sequence for this slot, or more than one.
        var sequence = Model.Sequences.Single(s=>s.Slot==slot);
        var asset = await Runtime.Repository.AddAssetAsync(Model.Id,file);
        // Replaces every existing frame, so the slot always ends with exactly one frame, which is
        // what CopyPngUrl checks for.
        sequence.Frames = [new SpriteFrame { AssetPath = asset }];
        // The TalkLoud slot image also serves as the model thumbnail.
        if(slot==SpriteSlot.TalkLoud) Model.Thumbnail=asset;
        Runtime.Changed(); await Runtime.SaveAsync();
    }
    /// <summary>
    /// Closes the add menu before the file dialog opens.
    /// </summary>
    [RelayCommand] private async Task ImportLive2D() => await Run(async()=>{AddOpen=false;var dialog=new OpenFileDialog{Filter=Localization.Get("l2d.filter")}; if(dialog.ShowDialog()==true) await ImportLiveAsync(dialog.FileName);});
    public async Task<AvatarModel> ImportLiveAsync(string path)
    {
        // The importer runs on a thread-pool thread. The awaits then return here, so the list and
        // selection updates that follow happen on the caller's context.
        var model = await Task.Run(async()=>await Live2DImporter.ImportAsync(Runtime.Repository,path));
        Models.Add(model); SelectedModel=model; Message=HasWarnings?WarningText:Localization.Get("l2d.imported"); return model;
    }
    [RelayCommand] private async Task ImportPackage() => await Run(async () =>
    {
        LibraryOpen=false;
        var dialog = new OpenFileDialog { Filter = Localization.Get("text.hybird.vtube.package.hyvtube.656ca9") };
        if (dialog.ShowDialog() != true) return;
        // Checks the package before importing it. The archive must contain model.json, which must
        // deserialize to a model that Supported accepts. The zip is disposed before the repository
        // opens the file again.
        using (var zip = System.IO.Compression.ZipFile.OpenRead(dialog.FileName))
        {
            var entry = zip.GetEntry("model.json") ?? throw new InvalidDataException("Missing model.json");
            // The limit is 4,194,304 bytes, checked against the entry's uncompressed length before
            // any of it is read.
            if (entry.Length > 4 * 1024 * 1024) throw new InvalidDataException("Model JSON exceeds 4 MB");
            await using var stream = entry.Open();
            var peek = await System.Text.Json.JsonSerializer.DeserializeAsync<AvatarModel>(stream, Json.Options);
            if (peek is null || !Supported(peek)) throw new InvalidDataException(Localization.Get("compact.twoOnly"));
        }
        var imported = await Runtime.Repository.ImportAsync(dialog.FileName);
        Models.Add(imported); SelectedModel = imported;
        Message = HasWarnings ? WarningText : Localization.Get("l2d.imported");
    });
    [RelayCommand] private async Task ExportModel() => await Run(async () =>
    {
        LibraryOpen=false;
        if (Model is null) return;
        // Characters that are invalid in file names are removed from the suggested name, so "a:b"
        // becomes "ab".
        var dialog = new SaveFileDialog { Filter = Localization.Get("text.hybird.vtube.package.hyvtube.656ca9"), FileName = string.Concat(Model.Name.Split(Path.GetInvalidFileNameChars())) };
        // The repository receives Json.Clone(Model) rather than the live Model instance.
        if (dialog.ShowDialog() == true) await Runtime.Repository.ExportAsync(Json.Clone(Model), dialog.FileName);
    });
    /// <summary>
    /// A cancelled or blank prompt leaves the name unchanged. Otherwise the trimmed text is stored
    /// and saved.
    /// </summary>
    [RelayCommand] private async Task RenameModel() => await Run(async () => { LibraryOpen=false; if (Model is null) return; var value=Views.TextPrompt.Show(Localization.Get("rename"), Model.Name); if(string.IsNullOrWhiteSpace(value)) return; Model.Name=value.Trim(); Runtime.Changed(); await Runtime.SaveAsync(); });
    /// <summary>
    /// Built-in model ids are refused before the confirmation box appears. After removal, the first
    /// remaining model is selected. If none remain, a default PNG model is created without awaiting
    /// it, so its errors do not pass through Run.
    /// </summary>
    [RelayCommand] private void DeleteModel() { LibraryOpen=false; if (Model is null) return; if (BuiltInModels.Contains(Model.Id)) { Message=Localization.Get("compact.builtInModel"); return; } if(MessageBox.Show(Localization.Format("deletePrompt",Model.Name),Localization.Get("delete"),MessageBoxButton.YesNo)!=MessageBoxResult.Yes)return; Runtime.Repository.Delete(Model.Id); Models.Remove(Model); SelectedModel = Models.FirstOrDefault(); if (SelectedModel is null) _=CreatePngAsync(Localization.Get("compact.defaultPng")); }
    [RelayCommand] private async Task Save() => await Run(async () => { await Runtime.SaveAsync(); Message = Localization.Get("compact.saved"); });
    [RelayCommand] private async Task ApplySettings() => await Run(async () =>
    {
        // An invalid model stops the whole apply. All validator errors are joined one per line
        // into a single message.
        if(Model is not null){var errors=ModelValidator.Validate(Model);if(errors.Count>0)throw new InvalidDataException(string.Join("\n",errors));Runtime.Changed();}
        var output=Runtime.Settings.Output;
        // Values outside the ranges are pulled to the nearest limit: a width of 4000 becomes 3840
        // and a height of 100 becomes 160. Any frame rate other than 60 becomes 30, so 45 becomes
        // 30.
        output.Width=Math.Clamp(output.Width,160,3840); output.Height=Math.Clamp(output.Height,160,2160);
        output.Fps=output.Fps==60?60:30;
        // The background must be "#" followed by exactly six hex digits. "#00ff00" passes, while
        // "#0f0" and null fail. The clamped size and frame rate above have already been written to
        // the settings when this throws.
        if(!System.Text.RegularExpressions.Regex.IsMatch(output.Background??"","^#[0-9a-fA-F]{6}$"))throw new InvalidDataException(Localization.Get("text.use.a.background.hex.color.such.as.00ff00.9602d7"));
        // Order: the open output window applies the settings, the runtime is reconfigured, the
        // settings are saved, and the panels close. Devices restart only when they are already
        // running.
        _output?.Apply();
        Runtime.Configure();
        await Runtime.SaveAsync();
        OptionsOpen=false;ActionsOpen=false;TrackingOpen=false;
        Message=Localization.Get("compact.saved");
        if(Running)await RestartDevices();
    });
    [RelayCommand] private void ToggleOutput()
    {
        // A second toggle closes the window. The Closed handler below then clears _output and
        // OutputOpen, and it does the same when the user closes the window directly.
        if (_output is not null) { _output.Close(); return; }
        if (!CanOutput(Model)) { Message = _outputPlanMessage(); return; }
        // The Closed handler is attached before Show, so every close resets the field.
        _output = new OutputWindow(Runtime); _output.Closed += (_, _) => { _output = null; OutputOpen = false; }; _output.Show(); OutputOpen = true;
    }
    public bool BrowserOutputOpen=>_pngBrowser is not null;
    [RelayCommand] private async Task CopyPngUrl() => await Run(async () =>
    {
        // Each of the Idle, TalkSoft and TalkLoud slots must hold exactly one frame. An empty slot
        // fails this check, and so does a slot with several frames.
        if (!IsPng || (new[]{SpriteSlot.Idle,SpriteSlot.TalkSoft,SpriteSlot.TalkLoud}).Any(slot=>!Model.Sequences.Any(sequence=>sequence.Slot==slot&&sequence.Frames.Count==1))) { Message = Localization.Get("compact.needThree"); return; }
        // The browser output is created once and reused. Later calls only prepare it again and
        // copy the same URL.
        _pngBrowser??=new PngBrowserOutput(Runtime, PngOverlayServer.DefaultPort);
        await _pngBrowser.PrepareAsync();Clipboard.SetText(_pngBrowser.BrowserUrl);
        // BrowserOutputOpen is computed from _pngBrowser, so its change has to be raised by hand.
        OnPropertyChanged(nameof(BrowserOutputOpen));Message=Localization.Get("compact.urlCopied");
    });
    public OutputWindow? Output => _output;
    /// <summary>
    /// These send named commands to the runtime: the selected motion or expression file as the only
    /// argument, and null for the reset.
    /// </summary>
    [RelayCommand] private void PlayMotion(){if(SelectedMotion is not null)Runtime.Command("live2dMotion",[SelectedMotion.File]);}    [RelayCommand] private void ToggleExpression(){if(SelectedExpression is not null)Runtime.Command("live2dExpression",[SelectedExpression.File]);}    [RelayCommand] private void ResetLive(){Runtime.Command("live2dReset",null);}
    /// <summary>
    /// Ignored for non-Live2D models. Every motion and every expression bound to the key fires, so
    /// one key can trigger several actions.
    /// </summary>
    public void Hotkey(string key){if(!IsLive2DModel)return;foreach(var m in Motions.Where(m=>m.Hotkey==key))Runtime.Command("live2dMotion",[m.File]);foreach(var m in Expressions.Where(m=>m.Hotkey==key))Runtime.Command("live2dExpression",[m.File]);}
    /// <summary>
    /// While IsBusy is set, a new action is dropped, not queued. Exceptions are reduced to their
    /// message and reported, and IsBusy is cleared in finally whether the action succeeds or fails.
    /// </summary>
    private async Task Run(Func<Task> action) { if (IsBusy) return; IsBusy = true; try { await action(); } catch (Exception ex) { Runtime.Report(ex.Message); } finally { IsBusy = false; } }
    /// <summary>
    /// Shutdown order: dispose the browser output, close the output window, stop the devices, save
    /// the current model if there is one, save settings to the repository root, then detach the
    /// language handler.
    /// </summary>
    public async Task ShutdownAsync()
    {
        if(_pngBrowser is not null){await _pngBrowser.DisposeAsync();_pngBrowser=null;}
        _output?.Close();
        await StopCore();
        if (Model is not null) await Runtime.SaveAsync();
        await Runtime.Settings.SaveAsync(Runtime.Repository.Root);
        Localization.LanguageChanged -= RefreshLanguage;
    }
    private FaceTrackingSettings Tracking => Runtime.Settings.Tracking;
    /// <summary>
    /// Pitch and yaw offsets are limited to ±35, so 50 is stored as 35.
    /// </summary>
    public double PitchOffset { get => Tracking.PitchOffset; set { Tracking.PitchOffset=Math.Clamp(value,-35,35);OnPropertyChanged(nameof(PitchOffset)); } }
    public double YawOffset { get => Tracking.YawOffset; set { Tracking.YawOffset=Math.Clamp(value,-35,35);OnPropertyChanged(nameof(YawOffset)); } }
    /// <summary>
    /// The horizontal gaze offset is stored negated and the getter flips it back. Setting 0.4
    /// stores -0.4, and setting 1.5 clamps to 1 and stores -1.
    /// </summary>
    public double GazeXOffset { get => -Tracking.GazeXOffset; set { Tracking.GazeXOffset=-Math.Clamp(value,-1,1);OnPropertyChanged(nameof(GazeXOffset)); } }
    public double GazeYOffset { get => Tracking.GazeYOffset; set { Tracking.GazeYOffset=Math.Clamp(value,-1,1);OnPropertyChanged(nameof(GazeYOffset)); } }
    /// <summary>
    /// Without a Live2D model this returns a new empty list each time, so anything added to it is
    /// lost.
    /// </summary>
    public List<LearnedGesture> LearnedGestures => Model?.Live2D?.LearnedGestures ?? [];
    public string[] GestureKinds => ["Motion", "Expression"];
    public List<Live2DAction> GestureTargets => GestureKind == "Expression" ? Expressions : Motions;
    private void RefreshLearnedGestures()
    {
        RebuildGestureCards();
        OnPropertyChanged(nameof(GestureActionChoices)); OnPropertyChanged(nameof(LearnedGestures));OnPropertyChanged(nameof(GestureTargets));
        // When the current kind has no targets but the model has actions, the kind switches
        // between Motion and Expression.
        if(GestureTargets.Count==0 && Actions.Any()) GestureKind=GestureKind=="Motion"?"Expression":"Motion";
        // Keeps the current target and gesture if they still exist, matched by File and by Id.
        // Otherwise it falls back to the first entry, or null when the list is empty.
        GestureTarget=GestureTargets.FirstOrDefault(g=>g.File==GestureTarget?.File)??GestureTargets.FirstOrDefault();
        SelectedGesture=LearnedGestures.FirstOrDefault(g=>g.Id==SelectedGesture?.Id)??LearnedGestures.FirstOrDefault();
    }
    private void UpdateTrackingStatus()
    {
        var processor = Runtime.Face.Processor; var recorder = Runtime.GestureRecorder;
        // The localization key is built from the processor's calibration state name.
        CalibrationStatus = Localization.Get("track.calibration." + processor.CalibrationState);
        // While collecting, progress is added as a whole percent, so 0.42 shows as 42 percent.
        if (processor.CalibrationState == "Collecting") CalibrationStatus += $" {processor.CalibrationProgress:P0}";
        // Acting only when the state changes means that entering Complete refreshes the four
        // offset bindings and saves the settings once, not on every poll.
        if (_lastCalibration != processor.CalibrationState)
        {
            _lastCalibration = processor.CalibrationState;
            if (_lastCalibration == "Complete")
            {
                foreach (var name in new[] { nameof(PitchOffset), nameof(YawOffset), nameof(GazeXOffset), nameof(GazeYOffset) }) OnPropertyChanged(name);
                _ = PersistTrackingAsync();
            }
        }
        CanSaveGesture = recorder.Pending is not null;
        IsRecordingGesture = recorder.Busy;
        // A pose counts only if it is younger than 350 ms.
        var visible=GestureTarget is not null && IsLive2DModel && Running && UseCamera && Runtime.GestureInput is {} pose && (DateTimeOffset.UtcNow-pose.Timestamp).TotalMilliseconds<350;
        // Recording also needs the recorder to be free and not holding a finished take,
        // calibration to be neither preparing nor collecting, and fewer than 24 learned gestures.
        CanRecordGesture = visible && !recorder.Busy && recorder.State != "Ready" && RecordPartsReady && processor.CalibrationState is not ("Preparing"or"Collecting") && LearnedGestures.Count<24;
        RecordingProgress = recorder.Progress * 100;
        MatchScore = Runtime.GestureRecognizer.Score;
        GestureStatus = Localization.Get("gesture.state." + recorder.State);
        if (recorder.Busy || recorder.State == "Ready") GestureStatus = recorder.TargetName + " · " + GestureStatus;
        if (recorder.Busy) GestureStatus += $" {recorder.SecondsRemaining:0.0}s";
        if (recorder.State == "Idle")
        {
            // While idle, the camera hint wins whenever the face is missing, below 0.5 confidence,
            // or older than 350 ms. After that comes the ambiguity note, then the closest match
            // with its score.
            if (!Running || !UseCamera || Runtime.Face.Latest is null || Runtime.Face.Latest.Confidence < .5 || (DateTimeOffset.UtcNow-Runtime.Face.Latest.Timestamp).TotalMilliseconds>350) GestureStatus = Localization.Get("track.needCamera");
            else if (Runtime.GestureRecognizer.Ambiguous) GestureStatus = Localization.Get("gesture.ambiguous");
            else if (Runtime.GestureRecognizer.ClosestId is {} closestId && LearnedGestures.Find(g=>g.Id==closestId) is {} closest) GestureStatus = Localization.Format("gesture.match",closest.Name,MatchScore.ToString("0"));
        }
        UpdateGestureWorkspace();
    }
    /// <summary>
    /// Callers start this without awaiting it, so failures are reported here rather than left
    /// unobserved.
    /// </summary>
    private async Task PersistTrackingAsync()
    {
        try { await Runtime.Settings.SaveAsync(Runtime.Repository.Root); }
        catch (Exception ex) { Runtime.Report(ex.Message); }
    }
    /// <summary>
    /// The offsets are reset through their property setters so the bindings update. The recorder
    /// and recognizer are reset too before the settings are saved.
    /// </summary>
    [RelayCommand] private void ResetTrackingCenter(){Tracking.CenterPitch=Tracking.CenterYaw=Tracking.CenterRoll=Tracking.CenterX=Tracking.CenterY=Tracking.CenterMouth=Tracking.CenterVisualMouth=Tracking.CenterGazeX=Tracking.CenterGazeY=0;PitchOffset=YawOffset=GazeXOffset=GazeYOffset=0;Runtime.Face.Processor.Reset();Runtime.GestureRecorder.Cancel();Runtime.GestureRecognizer.Reset();_=PersistTrackingAsync();}
    [RelayCommand] private void RecordGesture() => BeginGestureRecording(false);
    private void BeginGestureRecording(bool replace)
    {
        var pose=Runtime.GestureInput;var calibration=Runtime.Face.Processor.CalibrationState;
        // Refuses to start without a fresh pose, a target, an idle recorder and finished
        // calibration, the same conditions that CanRecordGesture shows.
        if(!Running||!UseCamera||GestureTarget is null||pose is null||(DateTimeOffset.UtcNow-pose.Timestamp).TotalMilliseconds>350||Runtime.GestureRecorder.Busy||calibration is"Preparing"or"Collecting"){Message=Localization.Get("track.needCamera");return;}
        // The 24-gesture cap does not apply when an existing gesture is being replaced.
        if(LearnedGestures.Count>=24&&!replace){Message=Localization.Get("gesture.limit");return;}
        if(!RecordPartsReady || Runtime.GestureRecorder.State == "Ready"){Message=MissingPartsHint;return;}
        // The edited name is used only when no gesture is selected and the text is not blank.
        // Otherwise the target's name is used.
        var name=SelectedGesture is null&&!string.IsNullOrWhiteSpace(GestureEditName)?GestureEditName.Trim():GestureTarget.Name;
        // Duplicate names get a suffix based on the target name. If "Wave" exists, the loop tries
        // "Wave · 2", then "Wave · 3", and so on.
        for(var number=1;LearnedGestures.Any(g=>g.Name==name);)name=$"{GestureTarget.Name} · {++number}";
        Runtime.EndGesturePractice();
        _replacingGesture=replace;_replacementGestureId=replace?SelectedGesture?.Id:null;
        ShowLiveBodyPreview=true;
        Runtime.GestureRecognizer.Reset();
        // The duration is rounded and then clamped to 1 through 5 seconds. 0.4 becomes 1 and 7.6
        // becomes 5. Rounding goes to the nearest even number, so 2.5 becomes 2.
        Runtime.GestureRecorder.Start(name,GestureTarget.File,GestureKind=="Expression",Math.Clamp(Math.Round(RecordSeconds),1,5),DateTimeOffset.UtcNow,RecordParts);
        Message=Localization.Get("body.recordHint");
    }
    [RelayCommand] private async Task SaveGesture() => await Run(async () =>
    {
        // Quietly does nothing without a Live2D model or a finished recording.
        if(Model?.Live2D is not { } model||Runtime.GestureRecorder.Pending is not { } gesture)return;
        if(model.LearnedGestures.Count>=24&&!_replacingGesture)throw new InvalidDataException(Localization.Get("gesture.limit"));
        // If the recorded target file no longer exists among the model's expressions or motions,
        // the take is left pending and nothing is saved.
        if(!(gesture.Expression?model.Expressions:model.Motions).Any(a=>a.File==gesture.File))return;
        if(_replacingGesture&&!model.LearnedGestures.Any(g=>g.Id==_replacementGestureId))throw new InvalidDataException(Localization.Get("body.originalMissing"));
        // A replacement keeps the old gesture's id, name and tuned settings, and takes only the
        // newly recorded data.
        if(_replacingGesture&&model.LearnedGestures.FirstOrDefault(g=>g.Id==_replacementGestureId) is {} previous){gesture.Id=previous.Id;gesture.Name=previous.Name;gesture.MinimumScore=previous.MinimumScore;gesture.CooldownSeconds=previous.CooldownSeconds;gesture.Enabled=previous.Enabled;gesture.ExpressionSeconds=previous.ExpressionSeconds;model.LearnedGestures.Remove(previous);}
        _replacingGesture=false;_replacementGestureId=null;
        Runtime.EndGesturePractice();
        // Cancelling the recorder after the add clears Pending, so the same take cannot be saved
        // twice.
        model.LearnedGestures.Add(gesture);Runtime.GestureRecorder.Cancel();Runtime.GestureRecognizer.Reset();Runtime.Touch();RefreshLearnedGestures();SelectedGesture=gesture;await Runtime.SaveAsync();Message=Localization.Get("gesture.saved");
    });
    [RelayCommand] private void CancelGesture(){Runtime.GestureRecorder.Cancel();Runtime.EndGesturePractice();_replacingGesture=false;_replacementGestureId=null;}
    /// <summary>
    /// The removed gesture is kept in _deletedGesture and the undo flag is raised before it is
    /// taken out of the list.
    /// </summary>
    [RelayCommand] private async Task RemoveGesture() => await Run(async () => {if(SelectedGesture is null||Model?.Live2D is null)return;_deletedGesture=SelectedGesture;CanUndoGestureDelete=true;Model.Live2D.LearnedGestures.Remove(SelectedGesture);Runtime.GestureRecognizer.Reset();Runtime.Touch();RefreshLearnedGestures();await Runtime.SaveAsync();});
    [RelayCommand] private async Task SaveGestureSettings() => await Run(async () =>
    {
        Runtime.GestureRecognizer.Reset();
        Runtime.Touch();
        await Runtime.SaveAsync();
        Message = Localization.Get("compact.saved");
    });
    [RelayCommand] private void LearnMotion(){GestureKind="Motion";GestureTarget=SelectedMotion;GestureOpen=true;}
    [RelayCommand] private void LearnExpression(){GestureKind="Expression";GestureTarget=SelectedExpression;GestureOpen=true;}
}
