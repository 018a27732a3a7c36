/*
 * Declares the contracts for a voice-changing audio program: microphone capture, playback output,
 * a recorder, real-time and offline voice engines, voice model storage, settings storage, AI
 * runtime installation, inference timing and error logging, plus enums for device roles, voice
 * modes, AI quality and recording source. Audio crosses every contract as 32-bit floats, either as
 * ReadOnlySpan<float> for synchronous hand-offs (capture events, recorder and output writes) or as
 * Memory<float> for the asynchronous engine calls. UiTextCatalog is the one concrete class: it
 * turns English UI keys into display text through a built-in Vietnamese table, a replaceable
 * global hook, a rule that translates " · "-joined keys piece by piece, and a last fallback to the
 * key itself.
 */
namespace AlneVan.Core;

/// <summary>
/// Recorder contract; it extends IAsyncDisposable, so whoever holds an instance has something to
/// release with DisposeAsync when done.
/// </summary>
public interface IRecordingService : IAsyncDisposable
{
    bool IsRecording { get; }
    bool HasPreview { get; }
    /// <summary>
    /// Duration is a TimeSpan, Rms a double and DroppedSamples a long counter; the interface fixes
    /// only these types, not how an implementation derives them.
    /// </summary>
    TimeSpan Duration { get; }
    double Rms { get; }
    long DroppedSamples { get; }
    /// <summary>
    /// Start takes only a sample rate, so the channel layout of later Write calls is not part of
    /// this contract.
    /// </summary>
    void Start(int sampleRate);
    /// <summary>
    /// ReadOnlySpan is a ref struct and cannot be stored on the heap, so an implementation has to
    /// consume or copy the samples before Write returns; the caller may reuse its buffer right
    /// after.
    /// </summary>
    void Write(ReadOnlySpan<float> samples);
    /// <summary>
    /// The caller owns the peaks span and chooses its length; the recorder writes into that span
    /// and returns nothing.
    /// </summary>
    void CopyWaveform(Span<float> peaks);
    Task StopAsync();
    /// <summary>
    /// OpenRead hands back a Stream; Stream is IDisposable, so the caller is left holding it and
    /// should dispose it.
    /// </summary>
    Stream OpenRead();
    Task ClearAsync();
}

/// <summary>
/// Settings persistence with one async load and one async save of the whole AppSettings object;
/// nothing here saves a single field on its own.
/// </summary>
public interface ISettingsStore
{
    Task<AppSettings> LoadAsync();
    Task SaveAsync(AppSettings settings);
}
/// <summary>
/// Capture contract; it is IDisposable, unlike the recorder and engines, which are
/// IAsyncDisposable.
/// </summary>
public interface IAudioCaptureService : IDisposable
{
    /// <summary>
    /// Handlers receive a span that lives only for the duration of the call (see
    /// AudioSamplesHandler), so any data a handler wants to keep must be copied inside it.
    /// </summary>
    event AudioSamplesHandler Samples;
    /// <summary>
    /// Stopped carries a nullable Exception, so a handler has to handle a null argument as well as
    /// a failure.
    /// </summary>
    event Action<Exception?> Stopped;

    /// <summary>
    /// SampleRate is exposed separately from the rate passed to Start, so the rate the device
    /// actually runs at can be read back after starting.
    /// </summary>
    int SampleRate { get; }
    double DeviceLatencyMs { get; }

    /// <summary>
    /// Devices are chosen by a string id together with a sample rate in hertz.
    /// </summary>
    void Start(string deviceId, int sampleRate);
    void Stop();
}

/// <summary>
/// Playback contract mirroring capture: Start, Write, Stop and a Stopped event with a nullable
/// exception.
/// </summary>
public interface IAudioOutputService : IDisposable
{
    event Action<Exception?> Stopped;

    /// <summary>
    /// QueuedSamples is a count of samples, while Start sizes the queue in milliseconds; relating
    /// them needs the sample rate, for example 4800 queued single-channel samples at 48000 Hz last
    /// 100 ms.
    /// </summary>
    int QueuedSamples { get; }
    /// <summary>
    /// Underruns and DroppedSamples are long counters, wide enough that they do not wrap in
    /// practice.
    /// </summary>
    long Underruns { get; }
    long DroppedSamples { get; }
    double DeviceLatencyMs { get; }
    /// <summary>
    /// IsVirtual lets callers tell a virtual output device apart from a physical one without
    /// parsing the device id.
    /// </summary>
    bool IsVirtual { get; }

    /// <summary>
    /// Unlike capture, output Start takes a capacityMs argument that sets the queue size in
    /// milliseconds.
    /// </summary>
    void Start(string deviceId, int sampleRate, int capacityMs);
    /// <summary>
    /// As with the recorder, the span cannot outlive the call, so samples are consumed or copied
    /// before Write returns.
    /// </summary>
    void Write(ReadOnlySpan<float> samples);
    void Stop();
}

/// <summary>
/// A custom delegate is needed here because Action&lt;ReadOnlySpan&lt;float&gt;&gt; is not allowed:
/// a ref struct such as ReadOnlySpan cannot be a generic type argument.
/// </summary>
public delegate void AudioSamplesHandler(ReadOnlySpan<float> samples);

/// <summary>
/// Real-time voice conversion contract; it is IAsyncDisposable, so engines are released with
/// DisposeAsync.
/// </summary>
public interface IVoiceEngine : IAsyncDisposable
{
    /// <summary>
    /// BlockSize and AlgorithmicLatencyMs describe the engine's framing and built-in delay; this
    /// interface does not define how callers use them.
    /// </summary>
    int BlockSize { get; }
    double AlgorithmicLatencyMs { get; }
    string Name { get; }
    /// <summary>
    /// InitializeAsync is the only member that receives the sample rate, so an engine learns the
    /// rate here rather than from ProcessAsync.
    /// </summary>
    ValueTask InitializeAsync(int sampleRate,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// Update is synchronous and takes VoiceSettings, so parameter changes do not go through the
    /// async processing path.
    /// </summary>
    void Update(VoiceSettings settings);
    /// <summary>
    /// ProcessAsync returns no data, so converted audio can only come back by writing into the same
    /// Memory&lt;float&gt; buffer the caller passed in; unlike a span, Memory can be held across
    /// awaits.
    /// </summary>
    ValueTask ProcessAsync(Memory<float> samples,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Creates an engine from the app settings and the chosen voice profile; the returned engine is
/// IAsyncDisposable, so the caller gets something it must dispose.
/// </summary>
public interface IVoiceEngineFactory
{
    IVoiceEngine Create(AppSettings settings, VoiceProfile profile);
}

/// <summary>
/// Voice profile library: bulk load and save, plus import, remove and index attachment.
/// </summary>
public interface IVoiceModelService
{
    Task<IReadOnlyList<VoiceProfile>> LoadAsync();
    Task SaveAsync(IEnumerable<VoiceProfile> profiles);
    /// <summary>
    /// cancellationToken comes before indexPath because C# requires optional parameters to follow
    /// required ones; a null indexPath means no index file is passed.
    /// </summary>
    Task<VoiceProfile> ImportAsync(string path, string name, string license,
        CancellationToken cancellationToken, string? indexPath = null);
    Task RemoveAsync(VoiceProfile profile);
    /// <summary>
    /// AttachIndexAsync returns a VoiceProfile instead of returning nothing, so callers receive a
    /// profile value after the index is attached.
    /// </summary>
    Task<VoiceProfile> AttachIndexAsync(VoiceProfile profile, string path,
        CancellationToken cancellationToken);
}

/// <summary>
/// One-step async preparation of a profile using the app settings; it returns no result, so success
/// shows only as the task completing without an exception.
/// </summary>
public interface IVoicePreparation
{
    Task PrepareAsync(AppSettings settings, VoiceProfile profile,
        CancellationToken token);
}

/// <summary>
/// Offline processing is a separate interface and does not extend IVoiceEngine, so an engine that
/// supports both has to implement both; like ProcessAsync, results can only come back in the passed
/// buffer.
/// </summary>
public interface IOfflineVoiceEngine
{
    ValueTask ProcessOfflineAsync(Memory<float> samples,
        CancellationToken cancellationToken);
}

/// <summary>
/// Installs into a destination path and reports progress as plain strings; the outcome is an
/// AiRuntimeLocation.
/// </summary>
public interface IAiRuntimeInstaller
{
    Task<AiRuntimeLocation> InstallAsync(string destination,
        IProgress<string> progress, CancellationToken token);
}

/// <summary>
/// LastInferenceMs exposes a single most-recent timing in milliseconds, not an average or history.
/// </summary>
public interface IInferenceMetrics
{
    double LastInferenceMs { get; }
}

/// <summary>
/// The logger takes a free-text context string plus the exception.
/// </summary>
public interface IAppLog
{
    void Error(string context, Exception exception);
}
/// <summary>
/// UI string lookup; Vietnamese comes from the built-in table and every other language depends on
/// the Translations hook.
/// </summary>
public static class UiTextCatalog
{
    /// <summary>
    /// Global, settable hook called as (language, key); a non-null result wins over the composite
    /// and fallback rules, but for "vi" only when the key is missing from the built-in table.
    /// Setting it changes lookups for every caller in the process.
    /// </summary>
    public static Func<string, string, string?>? Translations { get; set; }
    /// <summary>
    /// Keys use ordinal comparison, so a match must be exact in case, punctuation and ellipsis:
    /// "Search voices..." with three dots and "Search voices…" with the single ellipsis character
    /// are separate entries. Keys with placeholders such as "{0} voices" must be looked up before
    /// formatting; an already formatted "3 voices" finds nothing.
    /// </summary>
    static readonly Dictionary<string, string> Vietnamese = new(StringComparer.Ordinal)
    {
        ["Settings"] = "Cài đặt", ["Basic voices"] = "Giọng cơ bản", ["Recording"] = "Đang ghi",
        ["Add AI voice"] = "Thêm giọng AI", ["Add AI voices"] = "Thêm giọng AI", ["Upload voice"] = "Tải lên giọng",
        ["Add voice"] = "Thêm giọng", ["Download model"] = "Tải model", ["Upload model"] = "Nhập model đã tải",
        ["Save voice tuning"] = "Lưu thiết lập giọng", ["Voice tuning saved."] = "Đã lưu thiết lập cho giọng này.",
        ["Rendering AI sample…"] = "Đang xử lý bản nghe thử…", ["Downloading Voice AI…"] = "Đang tải Voice AI…",
        ["Installing Voice AI…"] = "Đang cài Voice AI…", ["Voice AI download failed. Retry to continue."] = "Tải Voice AI thất bại. Nhấn Thử lại để tiếp tục.",
        ["Retry"] = "Thử lại", ["Listen on"] = "Nghe lại bật", ["Listen off"] = "Nghe lại tắt",
        ["Hear the converted voice on your headphones or speakers."] = "Nghe giọng đã đổi qua tai nghe hoặc loa.",
        ["Choose your physical microphone as the voice source."] = "Chọn mic vật lý của bạn làm nguồn giọng.",
        ["Select physical headphones or speakers for Listen."] = "Chọn tai nghe hoặc loa vật lý để nghe lại.",
        ["Set headphones as your Windows default output to hear AI voices without speaker feedback."] = "Đặt tai nghe làm thiết bị phát mặc định của Windows để nghe giọng AI mà không bị vọng từ loa.",
        ["Listen uses the Windows default playback device."] = "Nghe lại dùng thiết bị phát mặc định của Windows.",
        ["Set a default playback device in Windows to use Listen."] = "Đặt thiết bị phát mặc định trong Windows để nghe lại.",
        ["Get VB-CABLE"] = "Tải VB-CABLE",
        ["Install VB-CABLE once to send your changed voice to other apps. Recording and sample playback are available here."] = "Cài VB-CABLE một lần để gửi giọng đã đổi sang ứng dụng khác. Bạn vẫn có thể ghi âm và nghe mẫu tại đây.",
        ["Physical microphone in H2STREAM"] = "Mic thật dùng trong H2STREAM",
        ["Virtual microphone for other apps"] = "Mic ảo dùng trong ứng dụng khác",
        ["Select this virtual mic in OBS, TikTok LIVE Studio or Discord. Mute any separate physical mic source."] = "Chọn mic ảo này trong OBS, TikTok LIVE Studio hoặc Discord. Tắt nguồn mic thật riêng nếu đang bật.",
        ["Press Start voice changer to send your voice."] = "Nhấn Bắt đầu đổi giọng để gửi âm thanh.",
        ["Voice changer is sending to the virtual mic."] = "H2STREAM đang gửi âm thanh đến mic ảo.",
        ["Test virtual mic"] = "Kiểm tra mic ảo",
        ["Speak now to test the virtual mic…"] = "Hãy nói vào mic để kiểm tra tín hiệu…",
        ["Signal detected at the virtual mic."] = "Đã nhận tín hiệu tại mic ảo.",
        ["No signal at the virtual mic. Speak into the selected mic and check that it is unmuted."] = "Mic ảo chưa có tín hiệu. Hãy nói vào mic đã chọn và kiểm tra mic có đang bị tắt tiếng không.",
        ["The virtual mic stopped during the test. Refresh devices and try again."] = "Mic ảo bị ngắt trong lúc thử. Làm mới thiết bị rồi thử lại.",
        ["Cannot test the virtual mic. Refresh devices and try again."] = "Không mở được mic ảo để kiểm tra. Làm mới thiết bị rồi thử lại.",
        ["Stop live voice change before recording or playing a sample."] = "Dừng đổi giọng trực tiếp trước khi ghi hoặc phát lại mẫu.",
        ["No matching voices."] = "Không tìm thấy giọng phù hợp.", ["Search voices..."] = "Tìm giọng nói…", ["YOUR VOICES"] = "THƯ VIỆN GIỌNG",
        ["{0} voices"] = "{0} giọng", ["Categories"] = "Nhóm giọng", ["Select multiple .pth or .zip files in one go."] = "Chọn cùng lúc nhiều tệp .pth hoặc .zip để thêm giọng.",
        ["Importing {0}/{1}: {2}"] = "Đang nhập {0}/{1}: {2}", ["Added {0} voices · {1} already in library · {2} failed."] = "Đã thêm {0} giọng · {1} đã có · {2} lỗi.",
        ["Import stopped. {0} voices added."] = "Đã dừng nhập. Đã thêm {0} giọng.", ["Edit voice"] = "Chỉnh sửa giọng", ["Group"] = "Nhóm", ["Description"] = "Mô tả",
        ["Choose image"] = "Chọn ảnh", ["Default image"] = "Ảnh mặc định", ["Voice gender"] = "Giọng nam / nữ",
        ["Choose male or female"] = "Chọn nam hoặc nữ", ["Loading voice"] = "Đang tải giọng", ["Remove image"] = "Bỏ ảnh",
        ["Save changes"] = "Lưu thay đổi", ["Enter a voice name."] = "Hãy nhập tên giọng.", ["Voice updated."] = "Đã cập nhật giọng.",
        ["Unable to prepare AI. Try starting again."] = "Chưa chuẩn bị được giọng AI. Hãy thử bắt đầu lại.", ["Audio devices"] = "Thiết bị âm thanh",
        ["Adjust voice"] = "Tùy chỉnh", ["AI noise cleanup"] = "Khử ồn AI", ["Cleanup strength"] = "Mức khử ồn", ["Standard"] = "Vừa", ["Strong"] = "Mạnh",
        ["No AI voices yet."] = "Chưa có giọng AI", ["Add an RVC .pth or .zip model to get started."] = "Thêm model RVC .pth hoặc .zip để bắt đầu.",
        ["Temporary sample. Up to 30 seconds."] = "Nghe thử tạm thời · tối đa 30 giây", ["Try the voice before using it."] = "Nghe thử giọng trước khi sử dụng.",
        ["Language"] = "Ngôn ngữ", ["Recording folder"] = "Thư mục bản ghi", ["Change folder"] = "Đổi thư mục", ["Close"] = "Đóng", ["Save"] = "Lưu", ["Cancel"] = "Hủy",
        ["Changes save automatically."] = "Thay đổi được lưu tự động.", ["Real-time voice processing"] = "Xử lý giọng nói thời gian thực", ["Basic DSP"] = "DSP cơ bản", ["AI Voice"] = "Giọng AI",
        ["Active"] = "Đang chạy", ["Inactive"] = "Chưa chạy", ["Voice library"] = "Thư viện giọng", ["Voice changer"] = "Đổi giọng", ["Choose a voice and start in real time"] = "Chọn giọng và bắt đầu sử dụng",
        ["Search voices…"] = "Tìm kiếm giọng…", ["All"] = "Tất cả", ["Male"] = "Nam", ["Female"] = "Nữ", ["Fantasy"] = "Kỳ ảo", ["Custom"] = "Của bạn", ["Cartoon"] = "Hoạt hình",
        ["Ready"] = "Sẵn sàng", ["Ready · DSP"] = "Sẵn sàng", ["Model Not Installed"] = "Chưa có model", ["Import RVC model"] = "Nhập model RVC", ["Import a trained model (.pth / .zip)."] = "Nhập model đã huấn luyện (.pth / .zip).",
        ["Natural"] = "Tự nhiên", ["Deep Voice"] = "Giọng trầm", ["High Pitch"] = "Giọng cao", ["Robot"] = "Robot", ["Radio"] = "Radio",
        ["Warm Voice"] = "Giọng ấm", ["Bright Voice"] = "Giọng sáng", ["Monster"] = "Quái vật", ["Alien"] = "Người ngoài hành tinh", ["Cartoon Voice"] = "Hoạt hình",
        ["Uncolored, clean microphone"] = "Giọng nguyên bản, rõ và tự nhiên", ["Lower register with warm resonance"] = "Âm vực trầm với sắc giọng ấm", ["A lighter, lifted voice"] = "Âm vực cao, nhẹ và thanh",
        ["Ring modulation and metallic edges"] = "Sắc giọng máy móc, mang âm kim loại", ["Narrow-band broadcast texture"] = "Âm thanh phát thanh cổ điển", ["Full body and a softer top end"] = "Giọng đầy đặn, mềm và ấm",
        ["Air and articulate presence"] = "Giọng sáng, rõ nét", ["Deep, saturated fantasy growl"] = "Giọng gầm trầm, đậm chất kỳ ảo", ["Shifted resonance with a moving double"] = "Cộng hưởng lạ với hiệu ứng nhân đôi",
        ["Playful high register"] = "Giọng cao, vui nhộn", ["Original style profile. Import your own compatible, licensed RVC v1/v2 checkpoint to use this voice."] = "Nhập model RVC của bạn để sử dụng giọng này.",
        ["Live signal"] = "Tín hiệu trực tiếp", ["Microphone (input)"] = "Micro (đầu vào)", ["Processed output"] = "Sau xử lý", ["Pitch"] = "Cao độ", ["Formant / timbre"] = "Âm sắc", ["Equalizer"] = "Cân bằng âm", ["3-band EQ"] = "EQ 3 dải",
        ["Bass"] = "Trầm", ["Mid"] = "Trung", ["Treble"] = "Cao", ["Noise gate"] = "Chặn ồn", ["Noise reduction"] = "Giảm nhiễu", ["Effects & cleanup"] = "Hiệu ứng", ["Reset"] = "Đặt lại",
        ["Start voice changer"] = "Bắt đầu đổi giọng", ["Stop voice changer"] = "Dừng đổi giọng", ["Please wait…"] = "Đang chuẩn bị…", ["Start / stop"] = "Bật / tắt",
        ["Save settings"] = "Lưu cài đặt", ["Audio & recording"] = "Âm thanh & ghi âm", ["Microphone input, output routing and recording"] = "Chọn micro, đầu ra và ghi âm", ["Microphone input"] = "Micro đầu vào",
        ["Voice output"] = "Đầu ra giọng", ["Monitoring / playback"] = "Thiết bị nghe", ["Hear myself"] = "Nghe giọng mình", ["Use headphones to avoid feedback."] = "Dùng tai nghe để tránh vọng âm.",
        ["Mute mic"] = "Tắt micro", ["Mute out"] = "Tắt đầu ra", ["Input gain"] = "Âm lượng vào", ["Output gain"] = "Âm lượng ra", ["Recorder"] = "Ghi âm", ["Processed"] = "Đã đổi giọng",
        ["Original"] = "Giọng gốc", ["Record"] = "Ghi âm", ["Stop"] = "Dừng", ["Preview"] = "Nghe thử", ["Pause"] = "Tạm dừng", ["Play"] = "Phát", ["Import audio & export WAV"] = "Nhập âm thanh & xuất WAV",
        ["Cancel conversion"] = "Hủy xử lý", ["Recordings"] = "Bản ghi", ["No recording yet"] = "Chưa có bản ghi", ["Open folder"] = "Mở thư mục", ["Save copy"] = "Lưu bản sao",
        ["Delete"] = "Xóa", ["Playback volume"] = "Âm lượng nghe", ["Pause playback"] = "Tạm dừng phát", ["Refresh devices"] = "Làm mới thiết bị", ["Stop before changing audio devices."] = "Dừng đổi giọng trước khi đổi thiết bị.",
        ["Estimated pipeline latency"] = "Độ trễ xử lý ước tính", ["Effects"] = "Hiệu ứng", ["Reverb"] = "Vang phòng", ["Echo"] = "Tiếng vọng", ["Chorus"] = "Nhân giọng", ["Distortion"] = "Méo tiếng",
        ["Radio / telephone"] = "Radio / điện thoại", ["Compressor"] = "Nén âm", ["Limiter"] = "Chống vỡ tiếng", ["Effect adjustments"] = "Điều chỉnh hiệu ứng", ["Noise adjustments"] = "Điều chỉnh lọc nhiễu", ["Echo mix"] = "Mức tiếng vọng", ["Reverb mix"] = "Mức vang phòng", ["Chorus mix"] = "Mức nhân giọng", ["Robot frequency"] = "Tần số robot", ["Distortion drive"] = "Độ méo", ["Gate threshold"] = "Ngưỡng chặn ồn", ["Gate attack"] = "Thời gian mở", ["Gate release"] = "Thời gian đóng", ["Gate hold"] = "Giữ tín hiệu", ["Suppression"] = "Mức giảm nhiễu", ["Warm"] = "Ấm", ["Bright"] = "Sáng", ["Clear Voice"] = "Rõ giọng", ["Deep"] = "Trầm", ["AI settings"] = "Tùy chỉnh giọng AI", ["Processing profile"] = "Chế độ xử lý", ["Fast"] = "Nhanh", ["Balanced"] = "Cân bằng", ["Quality"] = "Chất lượng", ["Advanced"] = "Nâng cao",
        ["Pitch / F0"] = "Cao độ", ["Index rate"] = "Mức truy xuất", ["Consonant protection"] = "Giữ phụ âm", ["RMS mix"] = "Giữ âm lượng gốc", ["Import a model to use AI voices."] = "Nhập model để sử dụng giọng AI.", ["Unavailable for this model."] = "Model này chưa hỗ trợ thông số này.", ["Voice models"] = "Model giọng nói", ["Choose model"] = "Chọn model",
        ["The AI runtime and companion index are detected automatically."] = "Bộ chạy AI và tệp index đi kèm được nhận tự động.", ["Preparing AI for first use. This may download several GB; keep the app open."] = "Đang chuẩn bị AI lần đầu. Có thể cần tải vài GB; vui lòng giữ ứng dụng mở.",
        ["Downloading AI components…"] = "Đang tải bộ chạy AI. Vui lòng giữ ứng dụng mở…", ["Prepare AI"] = "Chuẩn bị AI", ["Start & listen"] = "Bắt đầu và nghe", ["Starts live playback on the selected device. Use headphones to prevent feedback."] = "Phát giọng trực tiếp trên thiết bị đã chọn. Hãy dùng tai nghe để tránh hú.",
        ["Start & listen plays the changed voice on your selected output. Use headphones to prevent feedback."] = "Bắt đầu và nghe phát giọng đã đổi trên thiết bị bạn chọn. Hãy dùng tai nghe để tránh hú.",
        ["Unmute the microphone before recording a sample."] = "Hãy bật lại micrô trước khi ghi mẫu.",
        ["The voice filters made the sample too quiet. Playback uses the original recording."] = "Bộ lọc làm mẫu quá nhỏ. Ứng dụng sẽ phát bản ghi gốc.",
        ["Sample processing stopped. You can play the original recording."] = "Đã dừng xử lý mẫu. Bạn có thể nghe lại bản ghi gốc.",
        ["Sample processing failed. You can play the original recording."] = "Xử lý mẫu thất bại. Bạn có thể nghe lại bản ghi gốc.",
        ["Choose a verified AI runtime folder or use Prepare AI."] = "Hãy chọn thư mục bộ chạy AI đã xác minh hoặc bấm Chuẩn bị AI.",
        ["First-time setup may download several GB."] = "Lần thiết lập đầu có thể tải vài GB.",
        ["Checking model files…"] = "Đang kiểm tra tệp model…", ["No valid RVC models found in the selected files."] = "Các tệp đã chọn không chứa model RVC hợp lệ.", ["Installing Python…"] = "Đang cài Python…",
        ["Downloading and installing PyTorch…"] = "Đang tải và cài PyTorch…", ["Downloading PyTorch files…"] = "Đang tải tệp PyTorch…", ["Installing verified PyTorch files…"] = "Đang cài các tệp PyTorch đã xác minh…",
        ["Installing voice conversion libraries…"] = "Đang cài thư viện chuyển giọng…", ["Downloading voice analysis models…"] = "Đang tải model phân tích giọng…", ["Prepare AI before starting this voice."] = "Hãy chuẩn bị AI trước khi chạy giọng này.",
        ["AI setup cancelled. You can try again."] = "Đã hủy thiết lập AI. Bạn có thể thử lại.", ["AI setup failed. Check your connection or choose an existing AI runtime."] = "Thiết lập AI thất bại. Hãy kiểm tra mạng hoặc chọn bộ chạy AI đã có.",
        ["No audio was captured. Check the selected microphone and record again."] = "Chưa ghi được âm thanh. Hãy kiểm tra micrô đang chọn rồi ghi lại.",
        ["Original sample saved for playback. Prepare AI to hear the converted voice."] = "Bạn có thể nghe lại bản ghi gốc. Hãy chuẩn bị AI để nghe giọng đã chuyển.",
        ["AI conversion stopped. You can play the original sample."] = "Đã dừng chuyển giọng AI. Bạn có thể nghe lại bản ghi gốc.",
        ["AI conversion failed. You can play the original sample."] = "Chuyển giọng AI thất bại. Bạn có thể nghe lại bản ghi gốc.",
        ["Installing AI components…"] = "Đang cài bộ chạy AI…", ["Checking AI runtime…"] = "Đang kiểm tra bộ chạy AI…", ["Preparing AI voice…"] = "Đang chuẩn bị giọng AI…",
        ["Voice model file"] = "Tệp model giọng nói", ["Choose .pth or .zip"] = "Chọn .pth hoặc .zip", ["Choose .index"] = "Chọn .index", ["Choose .index (optional)"] = "Chọn .index (tùy chọn)", ["Retrieval index (optional)"] = "Tệp .index (tùy chọn)",
        ["No model file selected."] = "Chưa chọn tệp model.", ["Optional. The voice can work without an index."] = "Có thể bỏ qua nếu không có tệp .index.", ["Remove selected index"] = "Bỏ tệp .index đã chọn",
        ["RVC model files"] = "Model RVC", ["RVC index files"] = "Chỉ mục RVC", ["All files"] = "Tất cả tệp", ["Validate and add voice"] = "Kiểm tra và thêm giọng",
        ["Choose an existing .pth or .zip model file."] = "Hãy chọn tệp model .pth hoặc .zip đang tồn tại.", ["Choose an existing .index file."] = "Hãy chọn tệp .index đang tồn tại.",
        ["Files can be selected now. Install or select the AI runtime before adding the voice."] = "Bạn có thể chọn tệp ngay. Cần cài hoặc chọn bộ chạy AI trước khi thêm giọng.",
        ["Files selected. The AI runtime is missing; install or select it to validate and add this voice."] = "Đã chọn tệp. Còn thiếu bộ chạy AI; hãy cài hoặc chọn bộ chạy để kiểm tra và thêm giọng này.",
        ["Select model files above. Choose an installed RVC runtime folder below."] = "Chọn tệp giọng bằng các nút phía trên. Nút dưới dùng để chọn thư mục bộ chạy RVC đã cài đặt.",
        ["Choose an installed RVC runtime folder. Select .pth and .index with the file buttons above."] = "Cần chọn thư mục bộ chạy RVC đã cài đặt. Để chọn .pth và .index, dùng các nút chọn tệp phía trên.",
        ["Display name"] = "Tên hiển thị", ["Source / license (optional)"] = "Nguồn / giấy phép (tùy chọn)", ["I have permission to use this model."] = "Tôi có quyền sử dụng model này.", ["Only import models from sources you trust."] = "Chỉ nhập model từ nguồn bạn tin cậy.",
        ["Rename"] = "Đổi tên", ["Attach .index"] = "Thêm .index", ["Remove model"] = "Xóa model", ["AI is not set up yet."] = "AI chưa được thiết lập.", ["Choose AI runtime folder"] = "Chọn thư mục bộ chạy AI", ["Select the installed AI runtime folder."] = "Chọn thư mục bộ chạy AI đã cài đặt.", ["AI runtime selected."] = "Đã chọn bộ chạy AI.", ["This folder does not contain an AI runtime."] = "Thư mục này không có bộ chạy AI phù hợp.", ["Your host application manages AI setup."] = "Ứng dụng chủ quản lý thiết lập AI.",
        ["Confirm permission before importing."] = "Vui lòng xác nhận quyền sử dụng trước khi nhập.", ["Validating model…"] = "Đang kiểm tra model…", ["Model imported."] = "Đã nhập model.", ["Settings saved."] = "Đã lưu cài đặt.", ["Audio exported."] = "Đã xuất âm thanh.",
        ["Conversion cancelled."] = "Đã hủy xử lý âm thanh.", ["Recording saved."] = "Đã lưu bản ghi.", ["No audio device found. Connect a device, then refresh."] = "Không tìm thấy thiết bị âm thanh. Kết nối thiết bị rồi làm mới.",
        ["Selected device is unavailable. Choose another device."] = "Thiết bị đã chọn không khả dụng. Hãy chọn thiết bị khác.", ["Audio stopped. Check your devices and start again."] = "Âm thanh đã dừng. Kiểm tra thiết bị rồi bắt đầu lại.",
        ["Unable to complete this action. Check the file or device and try again."] = "Không thể thực hiện. Kiểm tra tệp hoặc thiết bị rồi thử lại.", ["Unable to start AI. Check the runtime and model."] = "Không thể chạy AI. Kiểm tra bộ chạy và model.",
        ["Recording stopped. Check free space and the recording folder."] = "Ghi âm đã dừng. Kiểm tra dung lượng và thư mục lưu.", ["Save WAV"] = "Lưu WAV", ["WAV audio"] = "Âm thanh WAV", ["Audio files"] = "Tệp âm thanh",
        ["Process audio file"] = "Xử lý tệp âm thanh", ["Export processed audio"] = "Xuất âm thanh đã xử lý", ["Select a voice"] = "Chọn một giọng", ["F0 requires a compatible model."] = "Cao độ cần model tương thích.",
        ["Pitch changes while speech duration stays constant."] = "Đổi cao độ và giữ nguyên tốc độ nói.", ["Moves the spectral envelope independently of pitch. Basic DSP only."] = "Đổi âm sắc độc lập với cao độ. Dành cho DSP cơ bản.",
        ["Requires a compatible .index. Disabled when not installed."] = "Cần tệp .index phù hợp. Không dùng khi chưa cài.", ["Requires an F0-enabled RVC model."] = "Cần model RVC có hỗ trợ cao độ.",
        ["0 follows input loudness; 1 keeps model loudness."] = "0 theo âm lượng đầu vào; 1 giữ âm lượng model.", ["Short attack preserves speech onsets."] = "Mở nhanh để giữ âm đầu của lời nói.", ["Smooths word endings."] = "Đóng chậm để không cắt mất cuối câu.", ["Keeps the gate open between syllables."] = "Giữ micro mở giữa các âm tiết.", ["Low body"] = "Âm trầm", ["Warmth"] = "Độ ấm", ["Presence"] = "Độ nổi", ["Definition"] = "Độ rõ", ["Air"] = "Độ thoáng",
        ["Input device"] = "Thiết bị đầu vào", ["Output device"] = "Thiết bị đầu ra", ["Monitoring device"] = "Thiết bị nghe", ["Voice category"] = "Danh mục giọng", ["Search voices"] = "Tìm giọng", ["Playback seek"] = "Vị trí phát", ["Dismiss"] = "Ẩn thông báo", ["Minimize"] = "Thu nhỏ", ["Maximize"] = "Phóng to / khôi phục",
        ["Hysteresis closes 4.4 dB below the opening threshold."] = "Ngưỡng đóng thấp hơn ngưỡng mở để giữ lời nói ổn định.", ["Adaptive spectral noise floor and 75 Hz high-pass. Low .25 / Medium .5 / High .85."] = "Giảm ồn nền. Mức nhẹ 0,25 / vừa 0,5 / mạnh 0,85.",
        ["230 ms delay with bounded feedback."] = "Điều chỉnh mức tiếng vọng.", ["Lightweight room network."] = "Điều chỉnh độ vang của giọng.", ["Modulated 12–20 ms doubling."] = "Điều chỉnh mức nhân đôi giọng.",
        ["Ring modulation carrier."] = "Điều chỉnh sắc giọng máy móc.", ["Soft saturation before the output limiter."] = "Tăng độ méo trước khi chống vỡ tiếng.", ["Unvoiced feature protection; requires F0. 0.5 disables protection."] = "Giữ rõ phụ âm. Mức 0,5 tắt bảo vệ phụ âm.",
        ["Voice audition"] = "Thử giọng", ["Record preview"] = "Thu thử", ["Up to 30 seconds. Nothing is saved."] = "Tối đa 30 giây. Không lưu tệp âm thanh.", ["Clear preview"] = "Xóa bản nghe thử",
        ["Cannot open the microphone. Select an available microphone and try again."] = "Không mở được micro. Chọn lại micro đang kết nối rồi thử lại.", ["Cannot open the monitoring device. Select another device or turn off monitoring."] = "Không mở được thiết bị nghe. Chọn thiết bị khác hoặc tắt nghe giọng mình.", ["Cannot open the voice output. Select an available output device and try again."] = "Không mở được đầu ra âm thanh. Chọn lại thiết bị đầu ra rồi thử lại.",
        ["Live listening (headphones)"] = "Nghe trực tiếp (tai nghe)", ["Record sample"] = "Ghi âm", ["Stop recording"] = "Dừng ghi", ["Record again"] = "Ghi âm mới", ["Play sample"] = "Phát lại", ["Sample waveform"] = "Dạng sóng bản nghe thử",
        ["Recording… speak into the microphone."] = "Đang ghi… hãy nói vào micro.", ["Playing your sample."] = "Đang phát bản nghe thử.", ["Recording or replaying a sample stops live voice change."] = "Ghi âm hoặc phát lại sẽ dừng đổi giọng trực tiếp.",
        ["Sample ready. Play it or record again."] = "Đã thu xong. Bạn có thể phát lại hoặc ghi âm mới.", ["Record a sample without starting live voice change."] = "Bấm Ghi âm để thử giọng, không cần bật đổi giọng trực tiếp.",
        ["Virtual output sends your voice to the receiving app."] = "Đầu ra ảo chuyển giọng đến ứng dụng nhận âm thanh.", ["Speaker playback stays off unless live listening is enabled."] = "Chỉ phát giọng ra tai nghe/loa khi bật Nghe trực tiếp.",
        ["Speech-focused noise reduction. Light 0.5 / Standard 0.85 / Strong 1.0."] = "Lọc tạp âm cho giọng nói. Nhẹ 0,5 / Vừa 0,85 / Mạnh 1,0."
    };

    /// <summary>
    /// Resolves text in a fixed order: Vietnamese table, then the hook, then a per-part retry for
    /// keys joined by " · ", then the key itself. Example: Get("Processed · Original", "vi") with
    /// no hook misses the table, splits into "Processed" and "Original", translates each and
    /// returns "Đã đổi giọng · Giọng gốc". A whole key that is in the table, such as "Ready · DSP",
    /// is returned as its own entry ("Sẵn sàng") before any split happens.
    /// </summary>
    public static string Get(string key, string language)
    {
        // The language check is an exact, case-sensitive comparison, so "VI" or "vi-VN" skips the
        // built-in table and relies on the hook. A null key would make TryGetValue throw here.
        if (language == "vi" && Vietnamese.TryGetValue(key, out var vietnamese))
            return vietnamese;
        // The property pattern { } matches only non-null, so a hook that returns null lets lookup
        // continue to the following rules.
        if (Translations?.Invoke(language, key) is { } translated)
            return translated;
        // Each part is sent back through Get, so it can hit the table, the hook or the final
        // fallback on its own; a part without the separator ends the recursion, and the joined
        // parts keep their original order.
        if (key.Contains(" · ", StringComparison.Ordinal))
            return string.Join(" · ", key.Split(" · ").Select(part => Get(part, language)));
        // English has one special case: "All" becomes "All categories". Any other unmatched key,
        // in any language, is returned unchanged, so a missing translation shows the English text
        // instead of failing.
        return language == "en" && key == "All" ? "All categories" : key;
    }
}

/// <summary>
/// Device roles are input, main output and monitoring; Input is value 0 and so the default.
/// </summary>
public enum AudioDeviceRole
{
    Input,
    Output,
    Monitoring
}

/// <summary>
/// default(VoiceMode) is Basic because it is the first member, with value 0.
/// </summary>
public enum VoiceMode
{
    Basic,
    AI
}
/// <summary>
/// Values are Fast = 0, Balanced = 1 and Quality = 2, so an uninitialized AiQuality reads as Fast.
/// </summary>
public enum AiQuality { Fast, Balanced, Quality }

/// <summary>
/// Processed is value 0, so a default RecordingSource is Processed rather than Original.
/// </summary>
public enum RecordingSource { Processed, Original }
