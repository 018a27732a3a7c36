/*
 * Provides text-to-speech through the Windows Speech API (SAPI) COM objects, all driven from one
 * dedicated STA background thread. Callers put requests into a bounded queue and get back a task
 * that completes, faults or is cancelled when the speech thread finishes with that request. The
 * speech thread creates the shared voice object, lists the installed voices, signals readiness and
 * then speaks requests one at a time. A request is either spoken straight to the device or, when a
 * playback service is supplied, rendered to a temporary WAV file, amplified and played through
 * that service. Volume is recomputed while speaking, so master-volume changes take effect
 * mid-utterance.
 */
using System.Globalization;
using System.Collections.Concurrent;
using System.Security;
using System.Runtime.InteropServices;
using CybeRia.Core;
using CybeRia.Infrastructure.Audio;

namespace CybeRia.Infrastructure;

public sealed class WindowsSpeechService : IWindowsSpeechService, IAsyncDisposable
{
    /// <summary>
    /// A request with no chat settings gets ExpiresAt of DateTime.MaxValue, so it never goes stale
    /// in the queue.
    /// </summary>
    private sealed record SpeechRequest(string Text, string Voice, int Rate, int Volume, TaskCompletionSource Completion,
        CancellationToken CancellationToken, int Pitch, DateTime ExpiresAt);

    /// <summary>
    /// The collection's hard capacity of 50 matches the upper clamp on QueueLength in Enqueue, so
    /// the per-call limit there is always the one that applies.
    /// </summary>
    private readonly BlockingCollection<SpeechRequest> _queue = new(new ConcurrentQueue<SpeechRequest>(), 50);
    /// <summary>
    /// Serializes producers so that counting, dropping and adding happen as one step per caller;
    /// the speech thread takes items without this lock.
    /// </summary>
    private readonly object _queueLock = new();
    private readonly CancellationTokenSource _shutdown = new();
    private readonly System.Threading.Thread _thread;
    /// <summary>
    /// Completed both on successful startup and on startup failure, so waiters are always released.
    /// </summary>
    private readonly TaskCompletionSource _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly Func<int> _masterVolume;
    private readonly Func<int>? _speechVolume;
    private readonly IAudioPlaybackService? _speechPlayback;
    /// <summary>
    /// Holds the linked token of the amplified request being spoken, so Cancel on another thread
    /// can stop it.
    /// </summary>
    private CancellationTokenSource? _activeSpeech;
    private object? _voice;
    private IReadOnlyList<SpeechVoiceInfo> _voices = [];
    private Exception? _initializationError;

    public IReadOnlyList<SpeechVoiceInfo> Voices => _voices;

    public WindowsSpeechService(Func<int>? masterVolume = null, bool waitForReady = true,
        Func<int>? speechVolume = null, IAudioPlaybackService? speechPlayback = null)
    {
        _masterVolume = masterVolume ?? (() => 100);
        _speechVolume = speechVolume;
        _speechPlayback = speechPlayback;
        // SAPI's COM objects are created and used on this thread, which is why it is set to STA
        // before it starts.
        _thread = new System.Threading.Thread(SpeechLoop) { IsBackground = true, Name = "CybeRia Windows TTS" };
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
        if (waitForReady)
            WaitForInitialization();
    }

    /// <summary>
    /// Waits at most 2000 ms and ignores whether startup finished, so the constructor cannot block
    /// indefinitely.
    /// </summary>
    public void WaitForInitialization() => _ready.Task.Wait(2000);
    public Task WaitForInitializationAsync() => _ready.Task;

    public Task SpeakAsync(string text, string voice, int rate, int volume, CancellationToken cancellationToken = default, int pitch = 0) =>
        Enqueue(text, voice, rate, volume, null, cancellationToken, pitch);

    public Task SpeakChatAsync(string text, string voice, int rate, int volume, ChatSpeechSettings settings,
        CancellationToken cancellationToken = default, int pitch = 0) =>
        Enqueue(text, voice, rate, volume, settings, cancellationToken, pitch);

    private Task Enqueue(string text, string voice, int rate, int volume, ChatSpeechSettings? settings,
        CancellationToken cancellationToken, int pitch)
    {
        // Blank text never reaches the queue and reports success at once.
        if (string.IsNullOrWhiteSpace(text))
            return Task.CompletedTask;
        // Once the speech thread has failed to start, every later request faults with that same
        // exception.
        if (_initializationError is not null)
            return Task.FromException(_initializationError);
        // RunContinuationsAsynchronously keeps callers' continuations from running on the STA
        // speech thread when it completes the task.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Rate and pitch are clamped to -10..10 and volume to 0..100. With settings, the expiry is
        // now plus QueueAgeSeconds clamped to 1..120, so 300 becomes 120 seconds.
        var request = new SpeechRequest(text, voice, Math.Clamp(rate, -10, 10), Math.Clamp(volume, 0, 100), completion,
            cancellationToken, Math.Clamp(pitch, -10, 10),
            settings is null ? DateTime.MaxValue : DateTime.UtcNow.AddSeconds(Math.Clamp(settings.QueueAgeSeconds, 1, 120)));
        lock (_queueLock)
        {
            // Without settings the limit is 12 waiting requests. With settings it is QueueLength
            // clamped to 1..50.
            var maximumLength = settings is null ? 12 : Math.Clamp(settings.QueueLength, 1, 50);
            // With DropOldest, the oldest waiting request is taken and cancelled until there is
            // room. For example, with QueueLength 3 and three requests waiting, the first is
            // cancelled and the new one becomes the third. Without DropOldest, a full queue throws
            // to the caller.
            while (_queue.Count >= maximumLength)
            {
                if (settings?.DropOldest != true)
                    throw new InvalidOperationException("The speech queue is full.");
                if (_queue.TryTake(out var dropped))
                    dropped.Completion.TrySetCanceled();
            }
            if (!_queue.TryAdd(request))
                throw new InvalidOperationException("The speech queue is full.");
        }
        // A caller's cancellation completes the task at once, even while the request is still
        // queued. The speech thread then skips it or stops it when it gets there.
        cancellationToken.Register(() => completion.TrySetCanceled(cancellationToken));
        return completion.Task;
    }

    public void RefreshVoices()
    {
        IReadOnlyList<SpeechVoiceInfo>? refreshed = null;
        // Enumeration runs on its own short-lived STA thread with its own voice object, leaving
        // the speech thread's voice untouched.
        var thread = new System.Threading.Thread(() =>
        {
            try
            {
                var type = Type.GetTypeFromProgID("SAPI.SpVoice");
                if (type is null)
                    return;
                var voice = Activator.CreateInstance(type)!;
                try
                {
                    refreshed = EnumerateVoices(voice);
                }
                finally
                {
                    Marshal.FinalReleaseComObject(voice);
                }
            }
            catch
            {
            }
        })
        {
            IsBackground = true,
            Name = "CybeRia TTS voice refresh"
        };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // Waits at most 2500 ms. If the thread has not finished or enumeration failed, refreshed
        // stays null and the previous list is kept.
        thread.Join(2500);
        if (refreshed is not null)
            _voices = refreshed;
    }

    public void Cancel()
    {
        try
        {
            // Stops an amplified request in progress through its linked token. The token may
            // already be disposed once that request has ended.
            _activeSpeech?.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
        // Cancels every request still waiting in the queue.
        while (_queue.TryTake(out var request))
            request.Completion.TrySetCanceled();
        try
        {
            if (_voice is not null)
                _voice.GetType().InvokeMember("Speak", System.Reflection.BindingFlags.InvokeMethod, null, _voice, ["", 3]);
        }
        catch
        {
        }
    }

    private void SpeechLoop()
    {
        try
        {
            var type = Type.GetTypeFromProgID("SAPI.SpVoice") ?? throw new InvalidOperationException("Windows Speech API is unavailable.");
            _voice = Activator.CreateInstance(type)!;
            // The cast gives direct vtable access to SetVolume, which the polling loop below uses
            // to change the volume while speech is playing.
            var volume = (ISpVoiceVolume)_voice;
            _voices = EnumerateVoices(_voice);
            _ready.TrySetResult();
            // Blocks until a request arrives. The enumeration ends by throwing
            // OperationCanceledException when the shutdown token is cancelled.
            foreach (var request in _queue.GetConsumingEnumerable(_shutdown.Token))
            {
                // Requests that waited past their queue age are cancelled without being spoken.
                if (DateTime.UtcNow > request.ExpiresAt)
                {
                    request.Completion.TrySetCanceled();
                    continue;
                }
                if (request.CancellationToken.IsCancellationRequested)
                {
                    request.Completion.TrySetCanceled(request.CancellationToken);
                    continue;
                }
                try
                {
                    if (!string.IsNullOrWhiteSpace(request.Voice))
                    {
                        // A voice matches by token Id, compared ordinally and ignoring case, or by
                        // display name, compared with the current culture and ignoring case. A
                        // name not in the last enumerated list faults only this request.
                        var selectedVoice = _voices.FirstOrDefault(item =>
                            item.Id.Equals(request.Voice, StringComparison.OrdinalIgnoreCase) ||
                            item.DisplayName.Equals(request.Voice, StringComparison.CurrentCultureIgnoreCase)) ??
                            throw new InvalidOperationException("The selected Windows voice is no longer installed. Refresh the voice list.");
                        // A fresh object token is pointed at the chosen Id and assigned as the
                        // voice, then released, since the voice no longer needs it after
                        // assignment.
                        var token = Activator.CreateInstance(Type.GetTypeFromProgID("SAPI.SpObjectToken")!)!;
                        try
                        {
                            token.GetType().InvokeMember("SetId", System.Reflection.BindingFlags.InvokeMethod, null, token, [selectedVoice.Id, string.Empty, false]);
                            _voice.GetType().InvokeMember("Voice", System.Reflection.BindingFlags.SetProperty, null, _voice, [token]);
                        }
                        finally
                        {
                            Marshal.FinalReleaseComObject(token);
                        }
                    }
                    else
                    {
                        // Also clear a token selected by an earlier request.
                        var defaultVoice = Activator.CreateInstance(Type.GetTypeFromProgID("SAPI.SpVoice")!)!;
                        try
                        {
                            // Copies the Voice token from a freshly created SpVoice, which carries
                            // the system default, onto the shared voice.
                            _voice.GetType().InvokeMember("Voice", System.Reflection.BindingFlags.SetProperty, null, _voice, [_voice.GetType().InvokeMember("Voice", System.Reflection.BindingFlags.GetProperty, null, defaultVoice, null)]);
                        }
                        finally
                        {
                            Marshal.FinalReleaseComObject(defaultVoice);
                        }
                    }
                    _voice.GetType().InvokeMember("Rate", System.Reflection.BindingFlags.SetProperty, null, _voice, [request.Rate]);
                    // When a playback service is present, the amplified path handles volume and
                    // playback itself, and the direct-output steps below are skipped.
                    if (_speechPlayback is not null)
                    {
                        SpeakAmplified(_voice, request);
                        request.Completion.TrySetResult();
                        continue;
                    }
                    // Direct output: the voice's own volume is set, and text is wrapped in a pitch
                    // element. Escape keeps characters such as < or & in the text from breaking
                    // the XML markup.
                    var effectiveVolume = EffectiveVolume(request.Volume);
                    _voice.GetType().InvokeMember("Volume", System.Reflection.BindingFlags.SetProperty, null, _voice, [effectiveVolume]);
                    const int speakAsync = 1;
                    const int isXml = 1 << 3;
                    _voice.GetType().InvokeMember("Speak", System.Reflection.BindingFlags.InvokeMethod, null, _voice,
                        [$"<pitch absmiddle=\"{request.Pitch.ToString(CultureInfo.InvariantCulture)}\">{SecurityElement.Escape(request.Text)}</pitch>", speakAsync | isXml]);
                    // WaitUntilDone(25) returns true when speech has finished, so the loop checks
                    // for cancellation and volume changes about every 25 ms.
                    while (!(bool)_voice.GetType().InvokeMember("WaitUntilDone", System.Reflection.BindingFlags.InvokeMethod, null, _voice, [25])!)
                    {
                        if (_shutdown.IsCancellationRequested || request.CancellationToken.IsCancellationRequested)
                        {
                            // Purges the current utterance (flags 1|2) before marking the request
                            // cancelled.
                            _voice.GetType().InvokeMember("Speak", System.Reflection.BindingFlags.InvokeMethod, null, _voice, ["", 1 | 2]);
                            request.Completion.TrySetCanceled();
                            break;
                        }
                        var currentVolume = EffectiveVolume(request.Volume);
                        if (currentVolume != effectiveVolume)
                        {
                            // Re-applies volume only when the computed value changed. A failing
                            // HRESULT is turned into an exception that faults this request.
                            Marshal.ThrowExceptionForHR(volume.SetVolume((ushort)currentVolume));
                            effectiveVolume = currentVolume;
                        }
                    }
                    // After a cancellation break, this does nothing because the task is already
                    // cancelled.
                    request.Completion.TrySetResult();
                }
                catch (OperationCanceledException)
                {
                    request.Completion.TrySetCanceled();
                }
                catch (Exception exception)
                {
                    request.Completion.TrySetException(exception);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            // Reached when setup fails before or outside a request's own try. The error is
            // recorded, waiters are released, and queued requests are faulted with it.
            _initializationError = exception;
            _ready.TrySetResult();
            while (_queue.TryTake(out var request))
                request.Completion.TrySetException(exception);
        }
    }

    /// <summary>
    /// Uses the live speech-volume provider when present, otherwise the request's volume, and
    /// scales it by master volume with integer division. For example, 80 and 50 give 80*50/100 =
    /// 40, and 33 and 33 give 1089/100 = 10.
    /// </summary>
    private int EffectiveVolume(int speechVolume) =>
        Math.Clamp(_speechVolume?.Invoke() ?? speechVolume, 0, 100) *
        Math.Clamp(_masterVolume(), 0, 100) / 100;

    private void SpeakAmplified(object voice, SpeechRequest request)
    {
        // A GUID in the name keeps concurrent or leftover temporary files from colliding.
        var output = Path.Combine(Path.GetTempPath(), "h2stream-speech-" + Guid.NewGuid().ToString("N") + ".wav");
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(_shutdown.Token, request.CancellationToken);
        // Published so that Cancel can cancel this linked source from another thread.
        _activeSpeech = linked;
        object? stream = null;
        try
        {
            linked.Token.ThrowIfCancellationRequested();
            stream = Activator.CreateInstance(Type.GetTypeFromProgID("SAPI.SpFileStream")!)!;
            const int createForWrite = 3;
            const int saft22kHz16BitMono = 22;
            const int speakAsyncXml = 1 | 8;
            // The stream format must be set before Open so the file is written in that format.
            var format = stream.GetType().InvokeMember("Format", System.Reflection.BindingFlags.GetProperty, null, stream, null)!;
            format.GetType().InvokeMember("Type", System.Reflection.BindingFlags.SetProperty, null, format, [saft22kHz16BitMono]);
            stream.GetType().InvokeMember("Open", System.Reflection.BindingFlags.InvokeMethod, null, stream, [output, createForWrite, false]);
            // Stops the voice from changing the stream's format when the stream is assigned.
            voice.GetType().InvokeMember("AllowAudioOutputFormatChangesOnNextSet", System.Reflection.BindingFlags.SetProperty, null, voice, [false]);
            voice.GetType().InvokeMember("AudioOutputStream", System.Reflection.BindingFlags.SetProperty, null, voice, [stream]);
            // Rendering happens at full volume, because loudness is applied later by the playback
            // service through the EffectiveVolume callback.
            voice.GetType().InvokeMember("Volume", System.Reflection.BindingFlags.SetProperty, null, voice, [100]);
            voice.GetType().InvokeMember("Speak", System.Reflection.BindingFlags.InvokeMethod, null, voice,
                [$"<pitch absmiddle=\"{request.Pitch.ToString(CultureInfo.InvariantCulture)}\">{SecurityElement.Escape(request.Text)}</pitch>",
                    speakAsyncXml]);
            while (!(bool)voice.GetType().InvokeMember("WaitUntilDone", System.Reflection.BindingFlags.InvokeMethod, null, voice, [25])!)
            {
                if (linked.IsCancellationRequested)
                {
                    const int purgeBeforeSpeak = 2;
                    const int speakAsync = 1;
                    voice.GetType().InvokeMember("Speak", System.Reflection.BindingFlags.InvokeMethod, null, voice, ["", purgeBeforeSpeak | speakAsync]);
                    linked.Token.ThrowIfCancellationRequested();
                }
            }
            // The stream is closed and detached before the file is read, so the WAV data is fully
            // written.
            stream.GetType().InvokeMember("Close", System.Reflection.BindingFlags.InvokeMethod, null, stream, null);
            voice.GetType().InvokeMember("AudioOutputStream", System.Reflection.BindingFlags.SetProperty, null, voice, [null]);
            linked.Token.ThrowIfCancellationRequested();
            var file = new FileInfo(output);
            // Files over 64 MiB are rejected before being loaded into memory.
            if (file.Length > 64 * 1024 * 1024)
                throw new InvalidDataException("Speech output is too large.");
            var wav = File.ReadAllBytes(output);
            // The samples are amplified in place by a gain of 2.0 and the file is overwritten
            // before playback.
            PcmWaveGain.Amplify(wav, 2.0);
            File.WriteAllBytes(output, wav);
            // Blocks the speech thread until playback ends, so requests stay strictly sequential.
            _speechPlayback!.PlayWithVolumeAsync(output, () => EffectiveVolume(request.Volume), linked.Token).GetAwaiter().GetResult();
        }
        finally
        {
            _activeSpeech = null;
            // Repeats the detach and close so a failure part-way through does not leave the voice
            // writing to the file.
            try
            {
                voice.GetType().InvokeMember("AudioOutputStream", System.Reflection.BindingFlags.SetProperty, null, voice, [null]);
                stream?.GetType().InvokeMember("Close", System.Reflection.BindingFlags.InvokeMethod, null, stream, null);
            }
            catch
            {
                // Cleanup must not hide the original playback failure.
            }
            if (stream is not null)
                Marshal.FinalReleaseComObject(stream);
            // A delete blocked by a still-open handle is ignored, leaving the temporary file
            // behind.
            try { File.Delete(output); } catch (IOException) { }
        }
    }

    public ValueTask DisposeAsync()
    {
        // Cancelling shutdown ends the consuming loop and any polling. CompleteAdding stops new
        // items, and Cancel clears waiting requests and stops current speech.
        _shutdown.Cancel();
        _queue.CompleteAdding();
        Cancel();
        // The token source and queue are disposed only if the speech thread has ended within 1000
        // ms, so a loop still running never touches disposed objects.
        if (!_thread.IsAlive || _thread.Join(1000))
        {
            _shutdown.Dispose();
            _queue.Dispose();
        }
        return ValueTask.CompletedTask;
    }

    private static IReadOnlyList<SpeechVoiceInfo> EnumerateVoices(object voice)
    {
        var result = new List<SpeechVoiceInfo>();
        // Starts with the voices SAPI reports by default, then adds tokens from the classic and
        // OneCore registry categories for both machine and user.
        AddTokens(voice.GetType().InvokeMember("GetVoices", System.Reflection.BindingFlags.InvokeMethod, null, voice, null)!, result);
        string[] categories =
        [
            @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Speech\Voices",
            @"HKEY_CURRENT_USER\SOFTWARE\Microsoft\Speech\Voices",
            @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Speech_OneCore\Voices",
            @"HKEY_CURRENT_USER\SOFTWARE\Microsoft\Speech_OneCore\Voices"
        ];
        foreach (var id in categories)
        {
            object? category = null;
            try
            {
                category = Activator.CreateInstance(Type.GetTypeFromProgID("SAPI.SpObjectTokenCategory")!)!;
                category.GetType().InvokeMember("SetId", System.Reflection.BindingFlags.InvokeMethod, null, category, [id, false]);
                // A category that is missing or cannot be read is skipped without affecting the
                // others.
                AddTokens(category.GetType().InvokeMember("EnumerateTokens", System.Reflection.BindingFlags.InvokeMethod, null, category, null)!, result);
            }
            catch
            {
            }
            finally
            {
                if (category is not null)
                    Marshal.FinalReleaseComObject(category);
            }
        }
        // Duplicate Ids are removed ignoring case, keeping the first occurrence. The rest are
        // sorted by language, then by display name.
        return result.DistinctBy(item => item.Id, StringComparer.OrdinalIgnoreCase)
            .OrderBy(item => item.Language, StringComparer.OrdinalIgnoreCase)
            .ThenBy(item => item.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
    }

    private static void AddTokens(object tokens, List<SpeechVoiceInfo> target)
    {
        // A token that cannot be described is skipped. A missing Language or Gender attribute
        // becomes an empty string.
        foreach (var token in (System.Collections.IEnumerable)tokens)
        {
            try
            {
                var description = (string)token.GetType().InvokeMember("GetDescription", System.Reflection.BindingFlags.InvokeMethod, null, token, null)!;
                string language;
                try { language = (string)token.GetType().InvokeMember("GetAttribute", System.Reflection.BindingFlags.InvokeMethod, null, token, ["Language"])!; }
                catch { language = string.Empty; }
                string gender;
                try { gender = (string)token.GetType().InvokeMember("GetAttribute", System.Reflection.BindingFlags.InvokeMethod, null, token, ["Gender"])!; }
                catch { gender = string.Empty; }
                target.Add(new SpeechVoiceInfo(TokenId(token), description, CultureName(language), gender));
            }
            catch
            {
            }
        }
    }

    private static string TokenId(object token)
    {
        // Falls back to the description when the token has no readable Id.
        try { return (string)token.GetType().InvokeMember("Id", System.Reflection.BindingFlags.GetProperty, null, token, null)!; }
        catch { return (string)token.GetType().InvokeMember("GetDescription", System.Reflection.BindingFlags.InvokeMethod, null, token, null)!; }
    }

    private static string CultureName(string languageAttribute)
    {
        // Only the first semicolon-separated entry is used, parsed as hexadecimal. For example,
        // "409;9" gives 0x409 = 1033, whose culture name is en-US. Unparsable or unknown values
        // yield an empty string.
        var hex = languageAttribute.Split(';', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        if (hex is null || !int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var lcid))
            return string.Empty;
        try
        {
            return CultureInfo.GetCultureInfo(lcid).Name;
        }
        catch (CultureNotFoundException)
        {
            return string.Empty;
        }
    }

    [ComImport]
    [Guid("6C44DF74-72B9-4992-A1EC-EF996E0422D4")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ISpVoiceVolume
    {
        /// <summary>
        /// The placeholder methods keep the interface's slot order so SetVolume lands at its vtable
        /// position. They are declared only for layout and never called.
        /// </summary>
        void SetNotifySink(); void SetNotifyWindowMessage(); void SetNotifyCallbackFunction();
        void SetNotifyCallbackInterface(); void SetNotifyWin32Event(); void WaitForNotifyEvent();
        void GetNotifyEventHandle(); void SetInterest(); void GetEvents(); void GetInfo();
        void SetOutput(); void GetOutputObjectToken(); void GetOutputStream(); void Pause(); void Resume();
        void SetVoice(); void GetVoice(); void Speak(); void SpeakStream(); void GetStatus(); void Skip();
        void SetPriority(); void GetPriority(); void SetAlertBoundary(); void GetAlertBoundary(); void SetRate();
        void GetRate();
        /// <summary>
        /// PreserveSig returns the HRESULT instead of throwing, and the caller checks it with
        /// Marshal.ThrowExceptionForHR.
        /// </summary>
        [PreserveSig] int SetVolume(ushort volume);
    }
}
