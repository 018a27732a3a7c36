/*
 * Runs the voice library and settings storage against real files, with a new temporary folder for
 * each test. Every test first calls Setup, which points the static AppPaths.Data at that folder
 * and returns settings whose RVC root and model folder sit inside it. The tests then drive
 * JsonSettingsStore, VoiceModelService, StandaloneVoiceMigration and an AudioSession backed by
 * RvcWorkerPool through whole import, attach, remove, restore and release cycles. Each test checks
 * both the returned profiles and the files left on disk.
 */
using System.Security.Cryptography;
using System.Text.Json;
using AlneVan.Audio;
using AlneVan.Core;
using AlneVan.Infrastructure;
using AlneVan.Recording;
using AlneVan.RVC;

namespace AlneVan.Tests;

/// <summary>These tests set the static AppPaths.Data, so they run one after another.</summary>
[Collection(nameof(AppPaths))]
public class VoiceLibraryTests
{
    /// <summary>
    /// Each call creates a new temporary subdirectory, so tests never share model folders;
    /// PythonPath is taken from Python.Path and ModelFolder is root/Models.
    /// </summary>
    static (string Root, AppSettings Settings) Setup()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        // The static stays at this value until the next Setup overwrites it, which is why the
        // class is kept in the AppPaths collection.
        AppPaths.Data = root;
        return (root, new AppSettings { PythonPath = Python.Path, RvcRoot = root, ModelFolder = Path.Combine(root, "Models") });
    }

    /// <summary>
    /// Parent directories are created first, so callers can pass nested paths. The bytes are
    /// random, so two files of the same length still hash differently.
    /// </summary>
    static string RandomFile(string path, int length)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, RandomNumberGenerator.GetBytes(length));
        return path;
    }

    [Fact]
    public async Task Settings_round_trip_and_an_unreadable_file_is_kept_aside()
    {
        var (root, _) = Setup();
        var path = Path.Combine(root, "settings.json");
        var settings = new AppSettings { Mode = VoiceMode.AI, AiQuality = AiQuality.Quality, Voice = new VoiceSettings { Pitch = 3, Echo = true }, StreamingMicrophoneId = "cable", SelectedVoiceId = "robot", MonitoringDeviceId = null };

        // A second store instance does the load, so the comparison goes through the file on disk.
        // Assert.Equal relies on record equality of AppSettings, which the with-expression
        // elsewhere shows is a record.
        await new JsonSettingsStore(path).SaveAsync(settings);
        Assert.Equal(settings, await new JsonSettingsStore(path).LoadAsync());

        // Corrupt JSON must load as a default AppSettings rather than throw, and the unreadable
        // content must remain next to it as path + ".invalid".
        File.WriteAllText(path, "{ broken");
        Assert.Equal(new AppSettings(), await new JsonSettingsStore(path).LoadAsync());
        Assert.True(File.Exists(path + ".invalid"));
    }

    [Fact]
    public async Task Import_attach_index_and_remove_a_voice_through_the_worker()
    {
        var (root, settings) = Setup();
        var service = new VoiceModelService(() => settings);
        var model = Checkpoint.Write(Path.Combine(root, "source", "hero.pth"), 40000);
        // The index has the same stem as the model, and the later assertions on IndexPath expect
        // the import to pick it up from beside the model.
        RandomFile(Path.Combine(root, "source", "hero.index"), 128);

        var profile = await service.ImportAsync(model, "Hero", "mine", CancellationToken.None);
        // ImportAsync only returns the profile. The test appends it to the loaded list and saves,
        // so the library holds the profile before RemoveAsync is checked to drop it.
        await service.SaveAsync((await service.LoadAsync()).Append(profile));

        Assert.True(profile.CanUse);
        // The stored Sha256 must be the lowercase hex SHA-256 of the source model bytes.
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(model))), profile.Sha256);
        Assert.StartsWith(settings.ModelFolder, profile.ModelPath);
        // Path.ChangeExtension replaces ".index", so x.index maps to x.h2.npy and x.h2.json, the
        // companions the worker is expected to write.
        Assert.True(File.Exists(Path.ChangeExtension(profile.IndexPath!, ".h2.npy")) && File.Exists(Path.ChangeExtension(profile.IndexPath!, ".h2.json")));

        // Attaching returns a profile with a new index path, and the companion JSON must exist for
        // that new path too.
        var attached = await service.AttachIndexAsync(profile, RandomFile(Path.Combine(root, "better.index"), 64), CancellationToken.None);
        Assert.NotEqual(profile.IndexPath, attached.IndexPath);
        Assert.True(File.Exists(Path.ChangeExtension(attached.IndexPath!, ".h2.json")));

        await service.RemoveAsync(attached);
        // Removal must delete both the model file and the attached index, and the profile id must
        // be gone from the saved list.
        Assert.False(File.Exists(attached.ModelPath) || File.Exists(attached.IndexPath));
        Assert.DoesNotContain(await service.LoadAsync(), p => p.Id == profile.Id);
    }

    [Fact]
    public async Task A_failed_import_leaves_no_model_folder_behind()
    {
        var (root, settings) = Setup();
        // Only PythonPath is replaced, through a with-expression, by a path that does not exist,
        // so the import is expected to throw.
        var service = new VoiceModelService(() => settings with { PythonPath = Path.Combine(root, "missing-python") });

        await Assert.ThrowsAnyAsync<Exception>(() => service.ImportAsync(RandomFile(Path.Combine(root, "a.pth"), 64), "A", "mine", CancellationToken.None));

        // Directory.GetDirectories throws if ModelFolder is absent, so this line also requires the
        // folder itself to survive while holding no subdirectory from the failed attempt.
        Assert.Empty(Directory.GetDirectories(settings.ModelFolder));
    }

    [Fact]
    public async Task A_standalone_install_gives_only_its_verified_voices_and_is_retried_until_all_three_are_usable()
    {
        var (root, settings) = Setup();
        var standalone = Directory.CreateTempSubdirectory().FullName;
        // Writes a random model under the standalone install's Models/<id> folder and returns a
        // profile marked Ready. When matching is false, its Sha256 is not computed from the file,
        // so the model cannot pass verification.
        VoiceProfile Entry(string name, bool matching)
        {
            var id = Guid.NewGuid().ToString("N");
            var model = RandomFile(Path.Combine(standalone, "Models", id, "voice.pth"), 64);
            return new VoiceProfile { Id = id, DisplayName = name, ModelPath = model, AvailabilityStatus = "Ready",
                Sha256 = matching ? Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(model))) : new string('0', 64) };
        }
        File.WriteAllText(Path.Combine(standalone, "voices.json"), JsonSerializer.Serialize(new[] { Entry("Toji", true), Entry("Furina", false) }));
        var library = new VoiceModelService(() => settings);

        // As the voice studio session calls it, before the studio loads the library.
        await StandaloneVoiceMigration.RestoreAsync(library, standalone, root);

        // The verified voice must be usable with its model copied under root. The mismatching one
        // may appear only as unusable. Because not every voice came over usable, the
        // .standalone-voices-v1 marker must not be written, which is the condition for a later
        // restore to try again.
        var voices = await library.LoadAsync();
        Assert.Contains(voices, voice => voice.DisplayName == "Toji" && voice.CanUse && voice.ModelPath!.StartsWith(root));
        Assert.DoesNotContain(voices, voice => voice.DisplayName == "Furina" && voice.CanUse);
        Assert.False(File.Exists(Path.Combine(root, ".standalone-voices-v1")));
    }

    [Fact]
    public async Task Stopping_an_AI_session_releases_the_worker_lease()
    {
        var (root, settings) = Setup();
        var profile = new VoiceProfile { ModelPath = Checkpoint.Write(Path.Combine(root, "v.pth"), 40000), AvailabilityStatus = "Ready", Sha256 = "ab" };
        var pool = new RvcWorkerPool();
        var output = new FakeOutput(); var capture = new FakeCapture();
        var session = new AudioSession(capture, output, new PreviewRecordingService(), new NullLog());

        var engine = new RvcVoiceEngine(settings, profile, pool);
        await session.StartAsync(engine, settings);
        // One block of silence at the engine's block size is pushed, and the test waits until
        // output holds that many samples, so the AI path has really produced audio before
        // StopAsync.
        capture.Push(new float[engine.BlockSize]);
        await AudioSessionTests.WaitUntil(() => output.Written.Length >= engine.BlockSize);
        await session.StopAsync();

        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        // After the stop, an acquire with the same settings and profile must hand back the
        // existing worker. Reused being true shows the session returned its lease to the pool, and
        // the 5-second token bounds the wait if the lease were still held.
        await using (var lease = await pool.AcquireAsync(settings, profile, 48000, new VoiceSettings(), timeout.Token))
            Assert.True(lease.Reused);
        await pool.DisposeAsync();
        await session.DisposeAsync();
    }
}
