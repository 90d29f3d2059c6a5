/*
 * Drives Installer end to end against a Python release host started by Serve for each test. Each
 * test also gets a fresh temporary folder as the current directory, so relative and "C:/" targets
 * and the cache stay inside it. Tests call FetchLatest before Install, which reads the release it
 * stored in Installer.Release. Dispose kills the host, restores the directory and deletes the
 * folder. The tests cover a full install, the self-check log, refusals before download, a corrupt
 * cached part, broken packages and cancellation.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

// One release host on one port, and a working folder per test: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Installs through stubs/release_host.py, each test serving its own release; "C:/..." targets land
// under the test's temporary working folder on Linux.
public class InstallTests : IDisposable
{
    /// <summary>
    /// The GUID in "N" format is 32 hex digits, so each instance gets its own folder. previous lets
    /// Dispose restore the process-wide current directory.
    /// </summary>
    readonly string work = Path.Combine(Path.GetTempPath(), "rv-test-" + Guid.NewGuid().ToString("N")), cache, previous = Environment.CurrentDirectory;
    readonly Random random = new Random();
    Process host;

    /// <summary>
    /// xUnit builds a new instance for each test, so this constructor and Dispose bracket every
    /// test.
    /// </summary>
    public InstallTests() { cache = Path.Combine(work, "cache"); Directory.CreateDirectory(work); Environment.CurrentDirectory = work; }

    public void Dispose()
    {
        Stop();
        Environment.CurrentDirectory = previous;
        Directory.Delete(work, true);
    }

    // Writes a game folder of the given files, with random bytes (Install refuses packages that expand
    // too far), and serves it in that many parts.
    string Serve(string version, int parts, params string[] files)
    {
        // Frees the single port before serving again; BadPackagesLeaveNeitherTargetNorStaging
        // serves twice.
        Stop();
        // One source folder per version, with an "RV-Traveling" top folder, the prefix SafeEntry
        // requires of archive entries.
        string game = Path.Combine(work, "source-" + version, "RV-Traveling");
        foreach (var file in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(game, file)));
            // 50000 random bytes per file barely compress, so the package never expands far beyond
            // its download size.
            var bytes = new byte[50000]; random.NextBytes(bytes);
            File.WriteAllBytes(Path.Combine(game, file), bytes);
        }
        // Four levels up from the test output directory to the repository's stubs folder.
        string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/release_host.py");
        host = Process.Start(new ProcessStartInfo("python3", string.Format("\"{0}\" \"{1}\" {2} {3}", script, game, version, parts))
            { UseShellExecute = false, RedirectStandardOutput = true });
        // Blocks until the host prints its first line; null means it exited without starting.
        if (host.StandardOutput.ReadLine() == null) throw new Exception("the release host did not start");
        return game;
    }

    void Stop()
    {
        if (host == null) return;
        // Sends the default kill signal, then waits on our own handle so the process is reaped.
        Process.Start("kill", host.Id.ToString()).WaitForExit();
        host.WaitForExit(); host = null;
    }

    void AssertNothingLeft(string target)
    {
        Assert.False(Directory.Exists(target));
        Assert.Empty(Directory.GetDirectories(Path.GetDirectoryName(target), ".rv-setup-*"));
    }

    [Fact]
    public void InstallsTheLatestRelease()
    {
        string game = Serve("2.0.1", 3, "rv-world.exe", "rv-world.pck", "data/level.txt");
        Assert.Equal("2.0.1", Installer.FetchLatest(CancellationToken.None).version);
        int last = 0;
        string exe = Installer.Install("C:/Games/RV", cache, (percent, text) => last = percent, CancellationToken.None);
        // On Linux, "C:/Games/RV" is a relative name, so it resolves under the working folder.
        string target = Path.GetFullPath("C:/Games/RV");
        Assert.Equal(Path.Combine(target, "rv-world.exe"), exe);
        foreach (var file in new[] { "rv-world.exe", "rv-world.pck", "data/level.txt" })
            Assert.Equal(File.ReadAllBytes(Path.Combine(game, file)), File.ReadAllBytes(Path.Combine(target, file)));
        // The cached parts, kept in a folder named by the hash, are gone after a successful
        // install.
        Assert.False(Directory.Exists(Path.Combine(cache, Installer.Release.sha256)));
        Assert.Equal(100, last);
    }

    [Fact]
    public void SelfCheckLogsTheLatestVersion()
    {
        Serve("2.0.2", 2, "rv-world.exe", "rv-world.pck");
        Installer.Main(new[] { "--verify-install", "check" });
        // With "check" as its folder argument, the self-check writes test.log there, starting with
        // the served version.
        Assert.Equal("LATEST VERSION 2.0.2", File.ReadLines(Path.Combine(work, "check", "test.log")).First());
    }

    [Fact]
    public void NonEmptyTargetIsRefusedBeforeAnyDownload()
    {
        Serve("2.0.3", 2, "rv-world.exe", "rv-world.pck");
        Installer.FetchLatest(CancellationToken.None);
        Directory.CreateDirectory("C:/Games/RV"); File.WriteAllText("C:/Games/RV/save.dat", "");
        var error = Assert.Throws<Exception>(() => Installer.Install("C:/Games/RV", cache, (p, s) => {}, CancellationToken.None));
        Assert.StartsWith("请选择空文件夹", error.Message);
        // The cache folder was never created, so the refusal came before any download.
        Assert.False(Directory.Exists(cache));
    }

    [Fact]
    public void CorruptCachedPartFailsTheHashAndTheRetryInstalls()
    {
        Serve("2.0.4", 2, "rv-world.exe", "rv-world.pck");
        var release = Installer.FetchLatest(CancellationToken.None);
        string parts = Path.Combine(cache, release.sha256);
        Directory.CreateDirectory(parts);
        // A zero-filled part of the right size passes the size check, so only the hash catches it.
        File.WriteAllBytes(Path.Combine(parts, "0.part"), new byte[release.parts[0].size]);
        var error = Assert.Throws<Exception>(() => Installer.Install("C:/Games/RV", cache, (p, s) => {}, CancellationToken.None));
        Assert.StartsWith("文件完整性校验失败", error.Message);
        // The failed check deletes the cached parts, so the second Install downloads them again.
        Assert.Empty(Directory.GetFiles(parts, "*.part"));
        Assert.True(File.Exists(Installer.Install("C:/Games/RV", cache, (p, s) => {}, CancellationToken.None)));
    }

    [Fact]
    public void BadPackagesLeaveNeitherTargetNorStaging()
    {
        var packages = new[] {
            new { files = new[] { "rv-world.exe", "data/level.txt" }, message = "安装包缺少程序文件。" },
            new { files = new[] { "rv-world.exe", "rv-world.pck", "data/a.txt", "data/A.txt" }, message = "压缩包包含重复路径。" } };
        foreach (var package in packages)
        {
            // Versions 2.1.2 and 2.1.4 come from the file counts, giving each package its own
            // source folder.
            Serve("2.1." + package.files.Length, 2, package.files);
            Installer.FetchLatest(CancellationToken.None);
            var error = Assert.Throws<Exception>(() => Installer.Install("C:/Games/RV", cache, (p, s) => {}, CancellationToken.None));
            Assert.Equal(package.message, error.Message);
            AssertNothingLeft(Path.GetFullPath("C:/Games/RV"));
        }
    }

    [Fact]
    public void CancellingEndsTheInstall()
    {
        Serve("2.0.5", 3, "rv-world.exe", "rv-world.pck");
        Installer.FetchLatest(CancellationToken.None);
        using (var cancel = new CancellationTokenSource())
            Assert.Throws<OperationCanceledException>(() => Installer.Install("C:/Games/RV", cache, (p, s) => cancel.Cancel(), cancel.Token));
        AssertNothingLeft(Path.GetFullPath("C:/Games/RV"));
    }
}
