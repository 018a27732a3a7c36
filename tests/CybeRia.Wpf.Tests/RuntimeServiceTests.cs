/*
 * Tests for the desktop runtime services, each run against a fresh temporary _root that Dispose
 * removes. Write places input files under _root/source, creating folders as needed. The tests
 * cover preset packages (export into one media store, import into another, and import rejecting
 * bad media references), analytics batching and country lookup, connection feedback sounds, the
 * sidebar background downloaded through a local HttpListener and cached, the audio-duration cache,
 * commands built from image file names, and inline news-text parsing.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CybeRia.Core;
using CybeRia.Infrastructure.Tests;
using CybeRia.Wpf.Services;

namespace CybeRia.Wpf.Tests;

public sealed class RuntimeServiceTests : IDisposable
{
    /// <summary>
    /// Small fixed media contents that the tests write as files and later compare byte for byte
    /// with what the services produce.
    /// </summary>
    private static readonly byte[] Png = [137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, 73, 72, 68, 82, 0, 0, 0, 1, 0, 0, 0, 1, 8, 6, 0, 0, 0, 31, 21, 196, 137];
    private static readonly byte[] Wav = [.. "RIFF"u8, 36, 0, 0, 0, .. "WAVEfmt "u8, 16, 0, 0, 0, 1, 0, 1, 0, 64, 31, 0, 0, 64, 31, 0, 0, 1, 0, 8, 0, .. "data"u8, 0, 0, 0, 0];
    private readonly string _root = Directory.CreateTempSubdirectory("cyberia-wpf-tests-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// The name may contain folders, as in the command-library test, so the parent directory is
    /// created first.
    /// </summary>
    private string Write(string name, byte[] bytes)
    {
        var path = Path.Combine(_root, "source", name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    [Fact]
    public async Task PresetPackage_ExportThenImport_CarriesTheMediaIntoTheOtherStore()
    {
        var preset = PresetState.CreateDefault();
        preset.Name = "Party";
        preset.Events[0].Function.ImagePath = Write("creeper.png", Png);
        // Two events share one image file, so the import must give both the same stored path.
        preset.Events[1].Function.ImagePath = preset.Events[0].Function.ImagePath;
        preset.Events[1].Audio.FileName = Write("boom.wav", Wav);
        // This file is never written, so it does not exist at export time and the import leaves
        // the path empty.
        preset.Events[2].Alert.MediaPath = Path.Combine(_root, "source", "gone.png");
        var package = Path.Combine(_root, "party.cyberia-preset");
        // The exporter uses its own store folder, so the import below cannot pick up files from
        // it.
        await new PresetPackageService(new UserMediaStore(Path.Combine(_root, "exporter"))).ExportAsync(preset, package);

        var store = new UserMediaStore(Path.Combine(_root, "importer"));
        var importer = new PresetPackageService(store);
        var imported = await importer.ImportAsync(package);

        // The imported preset gets a new Id but keeps every event Id.
        Assert.NotEqual(preset.Id, imported.Id);
        Assert.Equal("Party", imported.Name);
        Assert.Equal(preset.Events.Select(item => item.Id), imported.Events.Select(item => item.Id));
        var image = imported.Events[0].Function.ImagePath;
        Assert.StartsWith(store.ImageDirectory, image);
        Assert.Equal(Png, File.ReadAllBytes(image));
        // The display name is the original base name without its extension, even after the file
        // moved into the importer's store.
        Assert.Equal("creeper", store.DisplayName(image));
        Assert.Equal(image, imported.Events[1].Function.ImagePath);
        Assert.Equal(Path.Combine(store.AudioDirectory, "boom.wav"), imported.Events[1].Audio.FileName);
        // Built-in sound names travel as they are; media that was gone at export is left out.
        Assert.Equal("AAAAA Garw gura.mp3", imported.Events[2].Audio.FileName);
        Assert.Equal(string.Empty, imported.Events[2].Alert.MediaPath);
        Assert.Equal(0, importer.LastImportBlockedMediaCount);
    }

    [Fact]
    public async Task PresetPackage_Import_DropsReferencesThatAreMissingFakedOrOutsideThePackage()
    {
        // Four image references are each rejected: an entry the archive lacks, an entry that is
        // not a picture, an absolute path outside the package, and a relative path leading out of
        // it. That gives a blocked count of 4.
        var outside = Write("secret.png", Png);
        var preset = PresetState.CreateDefault();
        preset.Events[0].Function.ImagePath = "media/1/missing.png";
        preset.Events[1].Function.ImagePath = "media/2/fake.png";
        preset.Events[2].Function.ImagePath = outside;
        preset.Events[3].Function.ImagePath = "../secret.png";
        preset.Events[3].Trigger.GiftImageUrl = "https://cdn.example/rose.png";
        var package = Path.Combine(_root, "crafted.zip");
        // The package is built by hand so it can hold entries that ExportAsync would never write.
        using (var archive = ZipFile.Open(package, ZipArchiveMode.Create))
        {
            // Text stored under an image name, which the import must refuse.
            using (var writer = new StreamWriter(archive.CreateEntry("media/2/fake.png").Open())) writer.Write("not a picture");
            using var json = archive.CreateEntry("preset.json").Open();
            JsonSerializer.Serialize(json, preset);
        }

        var importer = new PresetPackageService(new UserMediaStore(Path.Combine(_root, "importer")));
        var imported = await importer.ImportAsync(package);

        Assert.All(imported.Events, item => Assert.Equal(string.Empty, item.Function.ImagePath));
        // The gift image web address is not package media, so it survives unchanged.
        Assert.Equal("https://cdn.example/rose.png", imported.Events[3].Trigger.GiftImageUrl);
        Assert.Equal(4, importer.LastImportBlockedMediaCount);
        // A file with no preset.json entry is refused with InvalidDataException.
        await Assert.ThrowsAsync<InvalidDataException>(() => importer.ImportAsync(Write("plain.zip", [.. "PK\u0005\u0006"u8, .. new byte[18]])));
    }

    [Fact]
    public async Task Analytics_SendsCountedFeaturesAndReadsTheCountryOnce()
    {
        // The fake returns a lowercase country, and the service is expected to report it in upper
        // case.
        var account = new FakeAccount { Answer = _ => new AnalyticsAck { Accepted = true, Country = "vn" } };
        await using var analytics = new AppAnalyticsService(_root, account, new LiveRoom(), () => "vi", "WEBSITE");
        analytics.Track("overlay:likes");
        analytics.Track("overlay:likes");

        // The country is asked for twice but only one batch is sent, so the first answer is kept
        // and reused.
        Assert.Equal("VN", await analytics.DetectCloudflareCountryAsync());
        Assert.Equal("VN", await analytics.DetectCloudflareCountryAsync());

        var batch = Assert.Single(account.Batches);
        Assert.Equal(("WEBSITE", "vi"), (batch.Source, batch.Language));
        // Two Track calls for the same key count as 2 in a single session.
        Assert.Equal(2, Assert.Single(batch.Sessions).Features["overlay:likes"]);
    }

    [Fact]
    public async Task Analytics_KeepsUnsentCountsForTheNextBatch_AndAnUnknownCountryIsNone()
    {
        // While sending fails, the country is null and the tracked count is kept, not lost.
        var account = new FakeAccount { Answer = _ => throw new HttpRequestException("offline") };
        var analytics = new AppAnalyticsService(_root, account, new LiveRoom(), () => "en", "DIRECT");
        analytics.Track("preset:custom");
        Assert.Null(await analytics.DetectCloudflareCountryAsync());

        account.Answer = _ => new AnalyticsAck { Accepted = true, Country = "ZZ" };
        // Disposing sends the pending counts: the second batch carries the count of 1 kept from
        // the failed send and the same InstallationId.
        await analytics.DisposeAsync();

        Assert.Equal(2, account.Batches.Count);
        Assert.Equal(1, account.Batches[1].Sessions.Single().Features["preset:custom"]);
        Assert.Equal(account.Batches[0].InstallationId, account.Batches[1].InstallationId);
    }

    [Theory]
    [InlineData("Connected", "tiktok-connected.wav")]
    [InlineData("Disconnected", "tiktok-connect-failed.wav")]
    public void ConnectFeedback_EndsTheAttemptOnTheFirstAnswerWithOneSound(string state, string sound)
    {
        var audio = new FakeAudio();
        // The volume delegate returns 70, and that value is checked against the sound that was
        // played.
        using var feedback = new TikTokConnectionFeedbackService(audio, () => 70);
        feedback.BeginConnect();
        Assert.True(feedback.IsConnecting);

        // The first status ends the connect attempt, so the FailConnect call after it must not
        // play a second sound.
        feedback.ObserveStatus(null, new ServiceStatus { State = state });
        feedback.FailConnect();

        Assert.False(feedback.IsConnecting);
        Assert.Equal([(sound, 70)], audio.Played.Select(item => (Path.GetFileName(item.Path), item.Volume)));
    }

    [Fact]
    public async Task SidebarBackground_DownloadsCheckedMediaOnceAndShowsItFromTheCacheNextTime()
    {
        var media = Png;
        // The config carries this uppercase hex SHA-256 of the media, which the service uses to
        // check the downloaded bytes.
        var hash = Convert.ToHexString(SHA256.HashData(media));
        var requests = 0;
        using var listener = new HttpListener();
        var port = FreePort();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // The media URL in the config is relative and is resolved against the listener's address.
        var config = new SidebarBackgroundConfig(true, 0.4, "media/bg.png", "image/png", hash, media.Length, 0);
        // Serves requests until the listener stops: a path ending in sidebar-background gets the
        // config as web-style JSON, and any other path gets the media bytes.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                Interlocked.Increment(ref requests);
                var body = context.Request.Url!.AbsolutePath.EndsWith("sidebar-background")
                    ? Encoding.UTF8.GetBytes(JsonSerializer.Serialize(config, new JsonSerializerOptions(JsonSerializerDefaults.Web)))
                    : media;
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });

        var shown = new List<SidebarBackgroundAsset>();
        using (var service = new SidebarBackgroundService(_root)) await service.LoadAsync($"http://127.0.0.1:{port}", shown.Add);
        var asset = Assert.Single(shown);
        Assert.Equal(0.4, asset.DimOpacity);
        Assert.Equal(media, File.ReadAllBytes(asset.Path));
        // Two requests means one for the config and one for the media.
        Assert.Equal(2, requests);

        var cached = new List<SidebarBackgroundAsset>();
        // This load is given no listener address, yet it shows the same asset, which it reads from
        // what the first load stored under _root.
        using (var service = new SidebarBackgroundService(_root)) await service.LoadAsync(string.Empty, cached.Add);
        Assert.Equal(shown, cached);

        config = config with { Sha256 = new string('0', 64), MediaUrl = "media/other.png" };
        var changed = new List<SidebarBackgroundAsset>();
        // With a new expected hash and an empty cache folder, the downloaded bytes fail the check
        // and nothing is shown.
        using (var service = new SidebarBackgroundService(Path.Combine(_root, "fresh"))) await service.LoadAsync($"http://127.0.0.1:{port}", changed.Add);
        Assert.Empty(changed);
        listener.Stop();
    }

    [Fact]
    public async Task AudioDurations_AreRememberedUntilTheFileChanges()
    {
        // A constant-bitrate MPEG-1 layer III stream at 128 kbit/s: 16,000 bytes last one second.
        static byte[] Mp3(int bytes) { var data = new byte[bytes]; data[0] = 0xFF; data[1] = 0xFB; data[2] = 0x90; data[3] = 0x64; return data; }
        var path = Write("tick.mp3", Mp3(16000));
        // The second path does not exist, and its duration comes back as null.
        var first = await new AudioDurationCatalog(_root).ReadAsync([path, Path.Combine(_root, "none.mp3")]);
        Assert.Equal([1.0, null], first.Select(value => value is { } seconds ? Math.Round(seconds, 2) : (double?)null));
        // Durations are saved to audio-durations.json under _root, keyed so the file name appears
        // in it.
        Assert.Contains("tick.mp3", File.ReadAllText(Path.Combine(_root, "audio-durations.json")));

        // Doubling the file to 32,000 bytes makes a new catalog read 2.0 seconds, so the saved 1.0
        // is not reused for a changed file.
        File.WriteAllBytes(path, Mp3(32000));
        var second = await new AudioDurationCatalog(_root).ReadAsync([path]);
        Assert.Equal(2.0, Math.Round(second[0]!.Value, 2));
    }

    [Fact]
    public void CommandLibrary_BuildsCommandsFromThePicturesOfEachCategory()
    {
        // The text file is not a picture and produces no command; the Title and Subtitle pictures
        // together make one item.
        foreach (var file in new[] { "mob/120px-Charged_Creeper_JE2.png", "armor&weapon/Iron_Armor.png", "items/Title.png", "items/Subtitle.png", "items/notes.txt" })
            Write(Path.Combine("CommandLibrary", "Images", file), Png);

        var items = new CommandLibraryService(Path.Combine(_root, "source")).Load();

        // The expected names show the mapping: the category folder picks the verb (mob gives
        // Spawn, armor&weapon gives Give), and the leading size prefix and trailing edition tag
        // are removed from the file name.
        Assert.Equal(new[]
        {
            ("Title + Subtitle", CommandLibraryService.TitleCommand),
            ("Spawn Charged Creeper", "/execute at {playername} run summon minecraft:creeper ~ ~ ~ {powered:1b}"),
            ("Give Iron Armor", "/execute as {playername} run give @s minecraft:iron_chestplate 1"),
        }, items.Select(item => (item.Name, item.Command)));
        // The merged item runs both commands, title first and subtitle second.
        Assert.Equal([CommandLibraryService.TitleCommand, CommandLibraryService.SubtitleCommand], items[0].Commands);
    }

    [Fact]
    public void NewsText_SplitsLinksAndBoldAndOpensOnlyWebAddresses()
    {
        // The link markup becomes its text plus a target, a bare www address gets an https link,
        // the bold text loses its asterisks, and the ftp address stays plain text.
        var parts = NewsTextParser.ParseInline("See [site](https://a.example/x) or www.b.example. **New** ftp://c").ToArray();

        Assert.Equal(new[] { "See ", "site", " or ", "www.b.example", ".", " ", "New", " ftp://c" }, parts.Select(part => part.Text));
        Assert.Equal(new[] { null, "https://a.example/x", null, "https://www.b.example/", null, null, null, null }, parts.Select(part => part.Link?.AbsoluteUri));
        Assert.True(parts[6].Bold);
        // A script scheme is refused as a link.
        Assert.False(NewsTextParser.TryCreateLink("javascript:alert(1)", out _));
    }

    /// <summary>
    /// Binds port 0 so the system picks a free port, reads that port back, then releases it for
    /// HttpListener.
    /// </summary>
    private static int FreePort()
    {
        var socket = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        socket.Start();
        var port = ((IPEndPoint)socket.LocalEndpoint).Port;
        socket.Stop();
        return port;
    }
}
