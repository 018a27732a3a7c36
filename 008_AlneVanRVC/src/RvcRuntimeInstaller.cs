/*
 * Installs a self-contained voice conversion runtime under a destination folder, or returns an
 * existing one when FindPreparedPython accepts it. InstallAsync downloads pinned, SHA-256-checked
 * archives through GetAsync and copies the project source into the root. It then bootstraps Python
 * with uv and installs PyTorch wheels for a CPU or CUDA backend, followed by fairseq and two model
 * assets, and finally runs a check script. Every external command goes through RunAsync, which
 * enforces a deadline and turns a nonzero exit into an IOException. Downloads stay in the .install
 * cache folder, so a retry skips files whose hashes already match.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AlneVan.Core;

namespace AlneVan.RVC;

public sealed class RvcRuntimeInstaller : IAiRuntimeInstaller
{
    /// <summary>
    /// Pinned source commit. It is part of the source download URL and the extracted folder name,
    /// and it is written to .h2-revision, which must hold exactly this value for an install to be
    /// reused.
    /// </summary>
    private const string Revision = "7ef19867780cf703841ebafb565a4e47d1ea86ff";
    /// <summary>
    /// Returns the Python executable of a finished install in directory, or null. It requires the
    /// revision marker, the readiness report and both model files. The marker must equal Revision
    /// after trimming, and the report root must have importsVerified set to JSON true. The size
    /// limits of 120 bytes and 64 KiB are checked before either file is read. Read or parse
    /// failures also yield null, so a damaged install counts as absent instead of throwing.
    /// </summary>
    public static string? FindPreparedPython(string directory)
    {
        var revision = new FileInfo(Path.Combine(directory, ".h2-revision"));
        var report = new FileInfo(Path.Combine(directory, ".h2-ready.json"));
        if (!revision.Exists || revision.Length > 120 || !report.Exists || report.Length > 65536 ||
            !File.Exists(Path.Combine(directory, "assets", "hubert", "hubert_base.pt")) ||
            !File.Exists(Path.Combine(directory, "assets", "rmvpe", "rmvpe.pt")))
            return null;
        try
        {
            if (File.ReadAllText(revision.FullName).Trim() != Revision) return null;
            using var document = JsonDocument.Parse(File.ReadAllText(report.FullName));
            if (!document.RootElement.TryGetProperty("importsVerified", out var verified) ||
                verified.ValueKind != JsonValueKind.True) return null;
        }
        catch (Exception exception) when (exception is IOException or
            UnauthorizedAccessException or JsonException or InvalidOperationException) { return null; }
        // Candidates are tried in order and the first existing one wins, starting with the venv
        // interpreter that InstallAsync creates. If none exists, the result is null even though
        // the markers passed.
        return new[]
        {
            Path.Combine(directory, ".venv", "Scripts", "python.exe"),
            Path.Combine(directory, "runtime", "python.exe"),
            Path.Combine(directory, "python.exe"),
        }.FirstOrDefault(File.Exists);
    }
    /// <summary>
    /// One client is shared by all downloads. Its 30-minute timeout applies per request, on top of
    /// GetAsync's own linked deadline.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(30) };
    /// <summary>
    /// Each entry holds the expected byte size and lowercase hex SHA-256 for a wheel, which are
    /// passed to RvcWheelCache. File is the package name that InstallAsync expands into the full
    /// wheel file name.
    /// </summary>
    private static readonly (string File, long Size, string Sha256)[] CpuWheels =
    [
        ("torch", 216_028_417, "b4cc706973655151f198d027ed34c92ab31a3db55676b44251194e1280631426"),
        ("torchaudio", 2_479_177, "d7bd84b934f365e537e519838e9a5e7e6aef0d94e3d1419e8734f58b1142f326")
    ];
    /// <summary>
    /// Same layout as CpuWheels, used when the cu128 backend is chosen.
    /// </summary>
    private static readonly (string File, long Size, string Sha256)[] CudaWheels =
    [
        ("torch", 3_273_064_440, "5174f02de8ca14df87c8e333c4c39cf3ce93a323c9d470d690301d110a053b3c"),
        ("torchaudio", 4_653_964, "b1e56a999a06a5deaebfb991dc676aaa60d98139907d99badbc6dca6456637ee")
    ];

    /// <summary>
    /// The method is resumable: a prepared root returns at once, and each cached download is
    /// skipped when its hash matches. Steps run in a fixed order because each depends on the one
    /// before. uv creates the venv whose python.exe then installs pip, PyTorch, the requirements,
    /// and fairseq without dependencies. The check script runs last, after the marker files are
    /// written.
    /// </summary>
    public Task<AiRuntimeLocation> InstallAsync(string destination, IProgress<string>? progress, CancellationToken token) => Task.Run(async () =>
    {
        const string revision = Revision;
        var root = Path.GetFullPath(destination);
        var cache = Path.Combine(root, ".install");
        var existingPython = FindPreparedPython(root);
        if (existingPython is not null) return new AiRuntimeLocation(root, existingPython);
        Directory.CreateDirectory(cache);
        progress?.Report("Downloading AI components…");
        var source = Path.Combine(cache, "rvc-source.zip");
        await GetAsync($"https://codeload.github.com/RVC-Project/Retrieval-based-Voice-Conversion-WebUI/zip/{revision}", source, "8fefb27427512ea259a88fd094e75a6b3621a1a476f43e24102dffc94a8739ee", token);
        var srcDir = Path.Combine(cache, "rvc-source");
        // Overwriting lets an interrupted extraction from an earlier attempt be redone.
        System.IO.Compression.ZipFile.ExtractToDirectory(source, srcDir, true);
        // GitHub archives hold one top folder named after the repository and commit. Its contents
        // are copied into root with their relative paths kept, so srcRoot\assets\x becomes
        // root\assets\x.
        var srcRoot = Path.Combine(srcDir, $"Retrieval-based-Voice-Conversion-WebUI-{revision}");
        foreach (var file in Directory.EnumerateFiles(srcRoot, "*", SearchOption.AllDirectories))
        {
            token.ThrowIfCancellationRequested();
            var target = Path.Combine(root, Path.GetRelativePath(srcRoot, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!); File.Copy(file, target, true);
        }
        var uvZip = Path.Combine(cache, "uv.zip"); var uvRoot = Path.Combine(cache, "uv");
        await GetAsync("https://github.com/astral-sh/uv/releases/download/0.13.7/uv-x86_64-pc-windows-msvc.zip", uvZip, "0cdc5b38fe5a8168ed6a25814f5ba43c21d313dd3187314fccb37b7cec46e021", token);
        System.IO.Compression.ZipFile.ExtractToDirectory(uvZip, uvRoot, true);
        var uv = Path.Combine(uvRoot, "uv.exe");
        // Shared by the uv and pip children. The managed interpreter lives under root, while
        // download caches go in .install so retries reuse them.
        var environment = new Dictionary<string, string>
        {
            ["UV_PYTHON_INSTALL_DIR"] = Path.Combine(root, "python-managed"),
            ["UV_CACHE_DIR"] = Path.Combine(cache, "uv-cache"),
            ["PIP_CACHE_DIR"] = Path.Combine(cache, "pip-cache"),
            ["PIP_DISABLE_PIP_VERSION_CHECK"] = "1",
            ["NUMBA_CACHE_DIR"] = Path.Combine(root, ".cache", "numba"),
        };
        progress?.Report("Installing Python…");
        await RunAsync(uv, ["python", "install", "3.10.22", "--no-bin"], environment, token);
        // --allow-existing lets a rerun reuse a venv left by a failed attempt instead of failing
        // on the existing folder.
        await RunAsync(uv, ["venv", Path.Combine(root, ".venv"), "--python", "3.10.22", "--managed-python", "--seed", "--allow-existing"], environment, token);
        var python = Path.Combine(root, ".venv", "Scripts", "python.exe");
        await RunAsync(python, ["-m", "pip", "install", "pip==24.0", "setuptools==69.5.1", "wheel"], environment, token);
        string backend;
        try
        {
            // Only the major driver version decides the backend, with a 10-second limit. For
            // output "572.16", Split gives "572", which is at least 570, so cu128 is used. Output
            // such as "566.03", or unparsable text, falls back to cpu.
            var driver = await RunAsync("nvidia-smi.exe", ["--query-gpu=driver_version", "--format=csv,noheader"], null, token, TimeSpan.FromSeconds(10));
            backend = int.TryParse(driver.Trim().Split('.')[0], out var major) && major >= 570 ? "cu128" : "cpu";
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or IOException) { backend = "cpu"; }
        var wheelPaths = new List<string>(2);
        foreach (var wheel in backend == "cu128" ? CudaWheels : CpuWheels)
        {
            // For the CPU torch entry this gives torch-2.7.1+cpu-cp310-cp310-win_amd64.whl. The
            // plus sign is escaped when the URL is built.
            var file = wheel.File + "-2.7.1+" + backend + "-cp310-cp310-win_amd64.whl";
            var path = Path.Combine(cache, file);
            progress?.Report("Downloading PyTorch files…\n" + wheel.File);
            // Size and hash go to the cache helper so it can verify the file. Its percent callback
            // becomes a two-line progress message naming the wheel.
            await RvcWheelCache.DownloadAsync(
                Http,
                new Uri("https://download-r2.pytorch.org/whl/" + backend + "/" + Uri.EscapeDataString(file)),
                path,
                wheel.Size,
                wheel.Sha256,
                new Progress<int>(percent => progress?.Report(
                    "Downloading PyTorch files…\n" + wheel.File + " " + percent + "%")),
                token);
            wheelPaths.Add(path);
        }
        progress?.Report("Installing verified PyTorch files…");
        // The verified local wheels are installed directly, and the index URL for the same backend
        // serves their dependencies. This step gets a 30-minute limit instead of the default 15.
        await RunAsync(python, ["-m", "pip", "install", .. wheelPaths, "--index-url", "https://download.pytorch.org/whl/" + backend], environment, token, TimeSpan.FromMinutes(30));
        progress?.Report("Installing voice conversion libraries…");
        // requirements.txt is read from the application's own worker folder, not from the copied
        // source tree.
        await RunAsync(python, ["-m", "pip", "install", "-r", Path.Combine(AppContext.BaseDirectory, "worker", "requirements.txt")], environment, token);
        var fairseqTar = Path.Combine(cache, "fairseq-0.12.2.tar.gz");
        var fairseqRoot = Path.Combine(cache, "fairseq-source");
        await GetAsync("https://files.pythonhosted.org/packages/30/36/db42846570f479ac859be3b48d8b47f2ae9b0b9c77487a512f2f2ecbcb6b/fairseq-0.12.2.tar.gz", fairseqTar, "34f1b18426bf3844714534162f065ab733e049597476daa35fffb4d06a92b524", token);
        // fairseq arrives as a source tarball and is unpacked by the path-checking extractor
        // below.
        ExtractSourceTar(fairseqTar, fairseqRoot, token);
        Directory.CreateDirectory(Path.Combine(fairseqRoot, "fairseq-0.12.2", "fairseq", "examples"));
        // This is a copy, so READTHEDOCS=1 is set only for the fairseq install and not for the
        // later check script.
        var fairseqEnvironment = new Dictionary<string, string>(environment) { ["READTHEDOCS"] = "1" };
        // --no-deps and --no-build-isolation make pip build fairseq against packages already in
        // the venv and install nothing else.
        await RunAsync(python, ["-m", "pip", "install", "--no-deps", "--no-build-isolation", Path.Combine(fairseqRoot, "fairseq-0.12.2")], fairseqEnvironment, token);
        progress?.Report("Downloading voice analysis models…");
        var assets = new Dictionary<string, string>
        {
            ["hubert"] = "f54b40fd2802423a5643779c4861af1e9ee9c1564dc9d32f54f20b5ffba7db96",
            ["rmvpe"] = "6d62215f4306e3ca278246188607209f09af3dc77ed4232efdd069798c4ec193"
        };
        // Each key names the assets subfolder and, through fileName, the file. hubert maps to
        // assets\hubert\hubert_base.pt and any other key to rmvpe.pt; these are the two files
        // FindPreparedPython requires.
        foreach (var asset in assets)
        {
            var fileName = asset.Key == "hubert" ? "hubert_base.pt" : "rmvpe.pt";
            var directory = Path.Combine(root, "assets", asset.Key); Directory.CreateDirectory(directory);
            await GetAsync($"https://huggingface.co/lj1995/VoiceConversionWebUI/resolve/e6d0c1a17da07c33557852f9dfa2bd44cc75737d/{fileName}", Path.Combine(directory, fileName), asset.Value, token);
        }
        // Records the expected hashes as a JSON object mapping key to hash, without a byte order
        // mark.
        await File.WriteAllTextAsync(Path.Combine(root, ".h2-assets.json"), JsonSerializer.Serialize(assets), new System.Text.UTF8Encoding(false), token);
        // This is written only after every download and install step has succeeded, so an earlier
        // failure leaves no revision marker for FindPreparedPython to accept.
        await File.WriteAllTextAsync(Path.Combine(root, ".h2-revision"), Revision, new System.Text.UTF8Encoding(false), token);
        progress?.Report("Checking AI runtime…");
        // A nonzero exit from the check throws from RunAsync, so no location is returned for an
        // install that fails it.
        await RunAsync(python, [Path.Combine(AppContext.BaseDirectory, "worker", "h2_check_runtime.py"), "--root", root], environment, token);
        return new AiRuntimeLocation(root, python);
    }, token);
    /// <summary>
    /// Hashes the file as a stream and returns uppercase hex. Callers therefore compare with
    /// OrdinalIgnoreCase against lowercase expected values.
    /// </summary>
    internal static async Task<string> Sha256(string file, CancellationToken cancellation)
    {
        await using var stream = File.OpenRead(file);
        return Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(stream, cancellation));
    }

    /// <summary>
    /// Downloads only when path is missing or its hash differs from expected. Data goes to a
    /// .download file first and replaces path only after its hash matches, so path never holds a
    /// partial or wrong file.
    /// </summary>
    private static async Task GetAsync(string uri, string path, string expected, CancellationToken token)
    {
        if (File.Exists(path) && expected.Equals(await Sha256(path, token), StringComparison.OrdinalIgnoreCase)) return;
        var partial = path + ".download";
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The linked source adds a 30-minute limit while still honouring the caller's token.
        deadline.CancelAfter(TimeSpan.FromMinutes(30));
        try
        {
            using var response = await Http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
            response.EnsureSuccessStatusCode();
            await using (var input = await response.Content.ReadAsStreamAsync(deadline.Token))
            await using (var output = File.Create(partial)) await input.CopyToAsync(output, deadline.Token);
            if (!expected.Equals(await Sha256(partial, deadline.Token), StringComparison.OrdinalIgnoreCase)) throw new IOException("AI component checksum mismatch.");
            // After the move, the .download file no longer exists, so the finally block only
            // removes leftovers from failures.
            File.Move(partial, path, true);
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            // Timeouts from the linked deadline or the client land here. The filter lets the
            // caller's own cancellation propagate unchanged.
            throw new IOException("AI component download timed out. Retry setup to reuse completed downloads.");
        }
        finally { if (File.Exists(partial)) File.Delete(partial); }
    }

    /// <summary>Extracts a gzip tarball without trusting archive paths.</summary>
    private static void ExtractSourceTar(string archive, string directory, CancellationToken token)
    {
        // The trailing separator makes the prefix check exact: with root C:\c\fs\, a target in
        // C:\c\fs-other\ does not match.
        var rootTarget = Path.GetFullPath(directory) + Path.DirectorySeparatorChar;
        Directory.CreateDirectory(rootTarget);
        // The 512 MiB cap applies to the summed regular-file sizes, taken from entry headers
        // before any data is written.
        const long maximumBytes = 512L * 1024 * 1024;
        using var file = File.OpenRead(archive);
        using var gzip = new System.IO.Compression.GZipStream(file, System.IO.Compression.CompressionMode.Decompress);
        using var reader = new System.Formats.Tar.TarReader(gzip, false);
        long total = 0;
        while (reader.GetNextEntry(false) is { } entry)
        {
            token.ThrowIfCancellationRequested();
            // GetFullPath resolves ".." segments, so an entry named ../x lands outside rootTarget
            // and is rejected. Any name containing a colon is rejected too.
            var target = Path.GetFullPath(Path.Combine(rootTarget, entry.Name.Replace('/', Path.DirectorySeparatorChar)));
            if (!target.StartsWith(rootTarget, StringComparison.OrdinalIgnoreCase) || entry.Name.Contains(':')) throw new IOException("Invalid AI source archive path.");
            if (entry.EntryType == System.Formats.Tar.TarEntryType.Directory)
            {
                Directory.CreateDirectory(target);
                continue;
            }
            // Links and all other entry types are skipped, so only directories and regular files
            // are created.
            if (entry.EntryType is not (System.Formats.Tar.TarEntryType.RegularFile or System.Formats.Tar.TarEntryType.V7RegularFile)) continue;
            // checked makes an overflowing sum throw OverflowException instead of wrapping below
            // the limit.
            total = checked(total + entry.Length);
            if (total > maximumBytes) throw new IOException("AI source archive too large.");
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            using var output = File.Create(target);
            entry.DataStream?.CopyTo(output);
        }
    }


    /// <summary>Runs an installer child without pipe-read deadlocks or leaks.</summary>
    private static async Task<string> RunAsync(
        string executable,
        IEnumerable<string> arguments,
        IReadOnlyDictionary<string, string>? environment,
        CancellationToken token,
        TimeSpan? timeout = null)
    {
        // Both streams are redirected so output can be returned or quoted in errors. ArgumentList
        // passes each argument separately, so paths with spaces need no manual quoting.
        var startInfo = new System.Diagnostics.ProcessStartInfo(executable)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true
        };
        foreach (var argument in arguments) startInfo.ArgumentList.Add(argument);
        // Entries are added to the inherited environment and replace variables of the same name.
        if (environment is not null)
            foreach (var item in environment) startInfo.Environment[item.Key] = item.Value;
        // Start can return null, which is turned into an IOException like other failures.
        using var process = System.Diagnostics.Process.Start(startInfo)
            ?? throw new IOException("AI component installer could not start.");
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(timeout ?? TimeSpan.FromMinutes(15));
        // Kills the whole process tree when the caller cancels or the deadline passes (15 minutes
        // by default). The catch ignores a process that has already exited.
        using var registration = deadline.Token.Register(() =>
        {
            try { if (!process.HasExited) process.Kill(entireProcessTree: true); }
            catch (Exception exception) when (exception is InvalidOperationException
                or System.ComponentModel.Win32Exception) { }
        });
        // Both pipes are read concurrently before waiting, so a child that fills one pipe buffer
        // cannot stall while the parent waits for it to exit.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        try
        {
            await process.WaitForExitAsync(deadline.Token);
            // Catches a deadline that fires just as the process exits, so a killed child is
            // reported as a timeout rather than by its exit code.
            deadline.Token.ThrowIfCancellationRequested();
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            // Only the internal deadline reaches this line; the caller's cancellation rethrows as
            // OperationCanceledException.
            throw new IOException("AI component installation timed out. Retry setup to reuse completed downloads.");
        }
        var standardOutput = await output;
        var standardError = await error;
        if (process.ExitCode != 0)
        {
            var message = standardError + " " + standardOutput;
            // Only the last 6000 characters are kept, with stderr first. For a 10,000-character
            // message the slice starts at index 4000, while shorter messages are kept whole.
            throw new IOException("AI component installation failed: " + message[Math.Max(0, message.Length - 6000)..]);
        }
        return standardOutput;
    }
}
