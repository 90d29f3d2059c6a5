/*
 * Downloads a release manifest, fetches the package it lists in parts, checks and unpacks it into
 * a new folder, and otherwise runs either the setup window or a command-line self-test.
 * FetchLatest reads and validates the manifest and stores it in Release, and Install reads
 * Release, so a successful fetch must come first. Install caches each part under a folder named by
 * the package hash and joins the parts into one zip while hashing it. It then extracts each entry
 * through SafeEntry into a hidden staging folder beside the target and renames that folder into
 * place. Progress goes through a callback as a 0–100 value plus a message, and the
 * CancellationToken is checked between every blocking step.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Cache;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.CSharp.RuntimeBinder;
using System.Web.Script.Serialization;
using System.Collections.Generic;

/// <summary>
/// Shapes for the manifest JSON; JavaScriptSerializer fills these public fields by matching their
/// names to the JSON keys.
/// </summary>
public class Part { public string url; public long size; }
public class Game { public string version; public long size; public string sha256; public Part[] parts; }
public class Catalog { public int schema; public Game game; }

public static class Installer
{
    // 只信任并读取仓库主分支上的原始小文件清单；大型程序包直接来自 Gitee Release。
    public const string CatalogUrl = "https://gitee.com/nortenix/rv-traveling/raw/master/catalog.json";
    /// <summary>
    /// Set only by FetchLatest after a complete, validated parse; Install reads it, so it stays
    /// null until a fetch succeeds.
    /// </summary>
    public static Game Release { get; private set; }

    public static Game ParseRelease(string json)
    {
        // The 1 MB limit matches the download cap in FetchLatest, so a body that passes the read
        // loop can also be deserialized.
        var serializer = new JavaScriptSerializer { MaxJsonLength = 1048576 };
        var catalog = serializer.Deserialize<Catalog>(json);
        // Only schema 1 is understood; any other value or an empty document is rejected, not
        // guessed at.
        if (catalog == null || catalog.schema != 1) throw new Exception("安装清单格式不受支持，请下载新版安装器。");
        ValidateRelease(catalog.game);
        return catalog.game;
    }
    public static Game FetchLatest(CancellationToken cancel)
    {
        // Cleared first so that a failed or cancelled fetch never leaves an earlier manifest for
        // Install to use.
        Release = null;
        cancel.ThrowIfCancellationRequested();
        // This setting is process-wide and also applies to the part downloads in Install.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        // The tick count makes every URL unique, which together with the no-cache policy keeps
        // proxies and the local cache from serving an older manifest.
        var request = (HttpWebRequest)WebRequest.Create(
            CatalogUrl + "?installer=" + DateTime.UtcNow.Ticks);
        request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
        request.Timeout = 20000; request.ReadWriteTimeout = 20000;
        request.UserAgent = "RV-Traveling-Setup/1.1";
        try
        {
            // Cancelling aborts the request, which unblocks GetResponse or Read with an exception
            // that the catch below turns into a cancellation.
            using (cancel.Register(request.Abort))
            using (var response = (HttpWebResponse)request.GetResponse())
            {
                // Checks where the response ended up after any redirects: it must still be HTTPS,
                // on one of the two allowed hosts, and at the exact manifest path.
                if (response.ResponseUri.Scheme != "https" ||
                    (response.ResponseUri.Host != "gitee.com" && response.ResponseUri.Host != "raw.giteeusercontent.com") ||
                    response.ResponseUri.AbsolutePath !=
                        "/nortenix/rv-traveling/raw/master/catalog.json")
                    throw new Exception("更新清单跳转地址无效。");
                using (var source = response.GetResponseStream())
                using (var memory = new MemoryStream())
                {
                    var buffer = new byte[8192]; int count;
                    while ((count = source.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        cancel.ThrowIfCancellationRequested();
                        // Stops reading once the body would pass 1 MB, for example 1,040,000 bytes
                        // already held plus an 8,192-byte chunk.
                        if (memory.Length + count > 1048576) throw new Exception("安装清单过大。");
                        memory.Write(buffer, 0, count);
                    }
                    // Strips a UTF-8 byte order mark, which the serializer would otherwise meet
                    // before the opening brace.
                    var json = Encoding.UTF8.GetString(memory.ToArray()).TrimStart('\uFEFF');
                    var parsed = ParseRelease(json);
                    // Checked again so that a fetch cancelled during parsing does not publish its
                    // result.
                    cancel.ThrowIfCancellationRequested();
                    Release = parsed;
                    return parsed;
                }
            }
        }
        catch
        {
            // If cancellation caused the failure, an OperationCanceledException is thrown in place
            // of the WebException from the aborted request.
            cancel.ThrowIfCancellationRequested();
            throw;
        }
    }
    /// <summary>
    /// Throws on anything Install cannot rely on. The version must be three numeric fields, the
    /// hash 64 lowercase hex digits, the size between 1 byte and 2 GiB, and the part count from 1
    /// to 64.
    /// </summary>
    public static void ValidateRelease(Game release)
    {
        if (release == null || release.version == null || release.sha256 == null ||
            !Regex.IsMatch(release.version, @"^\d+\.\d+\.\d+$") ||
            !Regex.IsMatch(release.sha256, "^[a-f0-9]{64}$") || release.size <= 0 ||
            release.size > 2147483648L || release.parts == null ||
            release.parts.Length == 0 || release.parts.Length > 64)
            throw new Exception("安装清单无效。");
        long sum = 0; Uri url;
        foreach (var part in release.parts)
        {
            // Each part must be an HTTPS URL on the fixed host, with no user info and under one of
            // the two allowed repository paths.
            if (part == null || part.size <= 0 || !Uri.TryCreate(part.url, UriKind.Absolute, out url) ||
                url.Scheme != "https" || url.Host != "gitee.com" || !string.IsNullOrEmpty(url.UserInfo) ||
                (!url.AbsolutePath.StartsWith("/nortenix/rv-traveling/releases/download/", StringComparison.Ordinal) &&
                 !url.AbsolutePath.StartsWith("/nortenix/rv-traveling/attach_files/", StringComparison.Ordinal)))
                throw new Exception("安装清单下载地址无效。");
            // checked makes an overflowing total throw instead of wrapping. The parts must add up
            // exactly to the package size, for example 3 parts of 100, 100 and 50 MB for a 250 MB
            // package.
            sum = checked(sum + part.size);
        }
        if (sum != release.size) throw new Exception("安装清单大小不符。");
    }
    /// <summary>
    /// Home and Cache are both under the user's local application data folder.
    /// </summary>
    public static readonly string Home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RV-Traveling");
    public static readonly string Cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RV-Traveling-Setup");

    /// <summary>
    /// Deletes a folder recursively, but only after confirming that its full path lies under the
    /// given parent. The separator appended to the parent keeps a sibling such as "cache2" from
    /// matching "cache".
    /// </summary>
    static void RemoveWork(string path, string parent)
    {
        string full = Path.GetFullPath(path);
        string root = Path.GetFullPath(parent).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new Exception("临时目录路径无效。");
        if (Directory.Exists(full)) Directory.Delete(full, true);
    }

    // 压缩包内部路径必须仍位于游戏目录内，防止覆盖压缩包外的任意文件。
    public static string SafeEntry(string root, string entry)
    {
        // Backslashes are normalized first so both separator styles are checked the same way.
        // Every entry must begin with the fixed top folder name and contain no colon, which rules
        // out drive letters and alternate data streams.
        string slashed = entry.Replace('\\', '/'), prefix, full;
        if (!slashed.StartsWith("RV-Traveling/", StringComparison.Ordinal) || slashed.Contains(":")) throw new Exception("压缩包包含非法路径。");
        slashed = slashed.Substring("RV-Traveling/".Length);
        // Rejects "." and ".." segments, and segments ending in a dot or space, which Windows
        // trims and could make two names point to one file. For example,
        // "RV-Traveling/sub/../../../bad.exe" fails here.
        foreach (string part in slashed.Split('/')) if (part == "." || part == ".." || part.EndsWith(".") || part.EndsWith(" ")) throw new Exception("压缩包路径不安全。");
        prefix = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        full = Path.GetFullPath(Path.Combine(prefix, slashed.Replace('/', Path.DirectorySeparatorChar)));
        // A bare directory entry such as "RV-Traveling/" maps to the staging root itself, so a
        // result equal to the prefix is allowed. Anything else must resolve inside it.
        if (full != prefix && !full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) throw new Exception("压缩包路径越界。");
        return full;
    }

    public static string Install(string target, string cache, Action<int, string> report, CancellationToken cancel)
    {
        Game release = Release;
        ValidateRelease(release);
        target = NormalizeTarget(target);
        // Only a missing or empty folder is accepted. The self-test relies on a second install
        // into the same folder throwing here.
        if (File.Exists(target) || (Directory.Exists(target) && Directory.GetFileSystemEntries(target).Length > 0)) throw new Exception("请选择空文件夹。已有组件请使用组件内的更新功能：\n" + target);
        Directory.CreateDirectory(cache);
        // The work folder is named by the package hash, so parts from an interrupted run of the
        // same release are reused and another release never mixes in.
        string work = Path.Combine(cache, release.sha256);
        Directory.CreateDirectory(work);
        string parent = Path.GetDirectoryName(Path.GetFullPath(target)); Directory.CreateDirectory(parent);
        string targetRoot = Path.GetPathRoot(parent), cacheRoot = Path.GetPathRoot(Path.GetFullPath(cache));
        // 同盘需要包、临时文件和最终目录同时存在；异盘系统盘缓存同样会短暂保存完整包。
        long needed = release.size * (string.Equals(targetRoot, cacheRoot, StringComparison.OrdinalIgnoreCase) ? 6 : 4);
        var targetDrive = new DriveInfo(targetRoot); var cacheDrive = new DriveInfo(cacheRoot);
        if (targetDrive.AvailableFreeSpace < needed || cacheDrive.AvailableFreeSpace < release.size * 2) throw new Exception("磁盘可用空间不足。安装盘建议保留 1.5 GB，系统盘保留 600 MB。");
        // An empty probe file in the parent folder turns a permission failure into a clear message
        // before any download starts. It is removed whether or not it was created.
        string writeTest = Path.Combine(parent, ".rv-write-test-" + Guid.NewGuid().ToString("N"));
        try
        {
            try { using (File.Create(writeTest)) {} }
            catch (UnauthorizedAccessException) { throw new Exception("没有权限写入此位置，请选择个人文件夹或其他磁盘目录。"); }
        }
        finally { if (File.Exists(writeTest)) File.Delete(writeTest); }
        // 使用 TLS 1.2 下载。
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        long done = 0;
        for (int index = 0; index < release.parts.Length; index++)
        {
            cancel.ThrowIfCancellationRequested();
            var item = release.parts[index];
            var partPath = Path.Combine(work, index + ".part");
            // A part is downloaded only if no file is there or its length differs from the
            // manifest. Content is checked later by the hash of the whole package.
            if (!File.Exists(partPath) || new FileInfo(partPath).Length != item.size)
            {
            // Up to three attempts per part. Failures wait 1 s and then 2 s, and the third failure
            // is rethrown.
            for (int attempt = 1; ; attempt++)
            {
                cancel.ThrowIfCancellationRequested();
                try
                {
                    var request = (HttpWebRequest)WebRequest.Create(item.url);
                    request.Timeout = 30000; request.ReadWriteTimeout = 30000;
                    request.UserAgent = "RV-Traveling-Setup/1.1";
                    using (cancel.Register(request.Abort))
                    using (var response = (HttpWebResponse)request.GetResponse())
                    {
                        // After a redirect the part may be served from another host, but only over
                        // HTTPS.
                        if (response.ResponseUri.Scheme != "https") throw new Exception("下载跳转到了不安全的地址。");
                    using (var source = response.GetResponseStream())
                    using (var output = File.Create(partPath + ".download"))
                    {
                        var buffer = new byte[128 * 1024]; long partDone = 0; int count;
                        var timer = Stopwatch.StartNew();
                        while ((count = source.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            cancel.ThrowIfCancellationRequested();
                            // Stops as soon as more bytes arrive than the manifest lists, without
                            // waiting for the stream to end.
                            partDone += count; if (partDone > item.size) throw new Exception("下载文件大小不符。");
                            output.Write(buffer, 0, count);
                            if (timer.ElapsedMilliseconds > 150)
                            {
                                // Downloading maps onto 0–80%. For example, 100 MB done of 400 MB
                                // reports 20. Reports are spaced at least 150 ms apart.
                                report(Convert.ToInt32((done + partDone) * 80 / release.size),
                                    string.Format("正在下载 {0:F1} / {1:F1} MB（第 {2}/{3} 部分）",
                                        (done + partDone) / 1048576.0, release.size / 1048576.0, index + 1, release.parts.Length));
                                timer.Restart();
                            }
                        }
                        if (partDone != item.size) throw new Exception("下载不完整，请检查网络后重试。");
                    }
                    }
                    // Data is written to a ".download" file and renamed only once complete, so a
                    // ".part" file on disk always had the full expected length.
                    if (File.Exists(partPath)) File.Delete(partPath);
                    File.Move(partPath + ".download", partPath);
                }
                catch
                {
                    cancel.ThrowIfCancellationRequested();
                    if (attempt >= 3) throw;
                    report((int)(done * 80 / release.size), "网络暂时不可用，正在重试（" + attempt + "/3）…");
                    // WaitOne returns true when cancellation is signalled during the back-off,
                    // which ends the wait at once.
                    if (cancel.WaitHandle.WaitOne(attempt * 1000)) cancel.ThrowIfCancellationRequested();
                    continue;
                }
                break;
            }
            }
            done += item.size; report((int)(done * 80 / release.size), "已下载 " + (index + 1) + "/" + release.parts.Length + " 部分");
        }
        var package = Path.Combine(work, "package.zip");
        report(82, "正在合并并校验文件…");
        // Parts are joined in index order, and the SHA-256 is computed over the same bytes in the
        // same pass.
        using (var combined = File.Create(package))
        using (var hash = SHA256.Create())
        {
            var buffer = new byte[128 * 1024];
            for (int index = 0; index < release.parts.Length; index++)
                using (var part = File.OpenRead(Path.Combine(work, index + ".part")))
                {
                    int count;
                    while ((count = part.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        cancel.ThrowIfCancellationRequested();
                        combined.Write(buffer, 0, count);
                        hash.TransformBlock(buffer, 0, count, buffer, 0);
                    }
                }
            // An empty final block finishes the hash without adding data.
            hash.TransformFinalBlock(new byte[0], 0, 0);
            // Lowercase hex without dashes, to match the lowercase format ValidateRelease
            // enforces.
            string actual = BitConverter.ToString(hash.Hash).Replace("-", "").ToLowerInvariant();
            if (actual != release.sha256)
            {
                // On a mismatch every cached part is deleted, because the bad one cannot be
                // identified, so a retry downloads them all again.
                for (int index = 0; index < release.parts.Length; index++) File.Delete(Path.Combine(work, index + ".part"));
                throw new Exception("文件完整性校验失败。请点击重试，重新下载。");
            }
        }
        // Staging sits in the target's parent folder, so the final Directory.Move is a rename on
        // the same volume.
        string staging = Path.Combine(parent, ".rv-setup-" + Guid.NewGuid().ToString("N"));
        try
        {
        Directory.CreateDirectory(staging);
        using (var archive = ZipFile.OpenRead(package))
        {
            long expanded = 0; int count = 0;
            var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in archive.Entries)
            {
                cancel.ThrowIfCancellationRequested();
                var destination = SafeEntry(staging, entry.FullName);
                // Compared without case, so two entries differing only in case cannot write the
                // same file.
                if (!paths.Add(destination)) throw new Exception("压缩包包含重复路径。");
                // The upper 16 bits of the external attributes hold the Unix file mode, and type
                // 0xA000 marks a symbolic link.
                int mode = (entry.ExternalAttributes >> 16) & 0xF000;
                if (mode == 0xA000) throw new Exception("压缩包包含符号链接。");
                // Caps the total declared uncompressed size at four times the package size, for
                // example 1.2 GB for a 300 MB download.
                expanded = checked(expanded + entry.Length); if (expanded > release.size * 4) throw new Exception("解压大小超出限制。");
                if (entry.FullName.EndsWith("/")) Directory.CreateDirectory(destination);
                else
                {
                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                using (var source = entry.Open()) using (var output = File.Create(destination))
                {
                    var buffer = new byte[128 * 1024]; int read;
                    while ((read = source.Read(buffer, 0, buffer.Length)) > 0) { cancel.ThrowIfCancellationRequested(); output.Write(buffer, 0, read); }
                }
                }
                // Extraction maps onto 85–99%, and the last entry reports exactly 99.
                report(85 + (++count) * 14 / archive.Entries.Count, "正在安装组件…");
            }
        }
        // Both program files must be at the top of the extracted tree before anything is moved
        // into place.
        if (!File.Exists(Path.Combine(staging, "rv-world.exe")) || !File.Exists(Path.Combine(staging, "rv-world.pck")))
            throw new Exception("安装包缺少程序文件。");
        cancel.ThrowIfCancellationRequested();
        // The target was confirmed empty earlier, so a non-recursive delete is enough and clears
        // the way for the move.
        if (Directory.Exists(target)) Directory.Delete(target, false);
        for (int attempt = 0; ; attempt++) {
            cancel.ThrowIfCancellationRequested();
            // The rename is tried up to 20 times, 500 ms apart, in case the folder is briefly
            // locked. If the target has reappeared, the error is rethrown at once.
            try { Directory.Move(staging, target); break; }
            catch (IOException) {
                if (attempt >= 19 || Directory.Exists(target)) throw;
                report(99, "正在完成安装，请稍候…");
                if (cancel.WaitHandle.WaitOne(500)) cancel.ThrowIfCancellationRequested();
            }
        }
        }
        finally { RemoveWork(staging, parent); }
        // The staging folder is always removed. A failure to delete the cache is ignored because
        // the install has already succeeded.
        try { RemoveWork(work, cache); } catch {}
        report(100, "安装完成");
        return Path.Combine(target, "rv-world.exe");
    }

    public static string NormalizeTarget(string target)
    {
        // Only drive-letter paths are accepted, which excludes relative and network paths.
        if (string.IsNullOrWhiteSpace(target) || !Regex.IsMatch(target.Trim(), @"^[a-zA-Z]:[\\/]")) throw new Exception("请选择本机磁盘上的完整安装路径，例如 D:\\应用\\房车看世界。");
        // Trailing separators are trimmed, so "D:\Games\" becomes "D:\Games" and a drive root
        // becomes two characters, which the next check rejects.
        string path = Path.GetFullPath(target.Trim()).TrimEnd('\\', '/');
        if (path.Length <= 3) throw new Exception("请在磁盘下选择一个文件夹，不要直接安装到磁盘根目录。");
        return path;
    }

    public static void Shortcut(string exe, string folder)
    {
        Directory.CreateDirectory(folder);
        // The shortcut is made through the WScript.Shell COM object with late binding. Both COM
        // objects are released explicitly afterwards.
        var shellType = Type.GetTypeFromProgID("WScript.Shell");
        dynamic shell = Activator.CreateInstance(shellType);
        dynamic shortcut = shell.CreateShortcut(Path.Combine(folder, "房车看世界.lnk"));
        shortcut.TargetPath = exe; shortcut.WorkingDirectory = Path.GetDirectoryName(exe); shortcut.IconLocation = exe + ",0";
        shortcut.Save();
        System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shortcut);
        System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
    }

    [STAThread]
    public static int Main(string[] args)
    {
        // Self-test mode: fetches, installs and creates a shortcut under the given folder, logging
        // progress in steps of 5. It then checks that unsafe zip paths are refused and that a
        // second install into the same folder fails, and returns 0 or 1.
        if (args.Length == 2 && args[0] == "--verify-install")
        {
            string test = Path.GetFullPath(args[1]); Directory.CreateDirectory(test);
            using (var log = new StreamWriter(Path.Combine(test, "test.log"))) {
                log.AutoFlush = true;
                try {
                FetchLatest(CancellationToken.None);
                log.WriteLine("LATEST VERSION " + Release.version);
                string app = Path.Combine(test, "app"), cache = Path.Combine(test, "cache");
                string exe = Install(app, cache, (p, s) => { if (p % 5 == 0) log.WriteLine(p + " " + s); }, CancellationToken.None);
                Shortcut(exe, Path.Combine(test, "shortcuts"));
                // 路径穿越压缩包不得被写出游戏目录。
                string[] bad = { "../bad.exe", "RV-Traveling/../bad.exe", "RV-Traveling/C:/bad.exe", "RV-Traveling/../../bad.exe", "RV-Traveling/sub/../../../bad.exe" };
                foreach (string entry in bad) { bool rejected = false; try { SafeEntry(test, entry); } catch { rejected = true; } if (!rejected) throw new Exception("Unsafe ZIP accepted: " + entry); }
                bool protectedUse = false;
                try { Install(app, cache, (p, s) => {}, CancellationToken.None); }
                catch { protectedUse = true; }
                if (!protectedUse) throw new Exception("Existing install overwritten");
                log.WriteLine("PASS: public download, SHA256, extraction, shortcut, traversal rejection, existing installation protection");
                return 0;
            } catch (Exception ex) { log.WriteLine(ex); return 1; } }
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // The "Local\" prefix scopes the mutex to the current session. An abandoned mutex still
        // gives ownership to the caller, so it counts as the first instance.
        using (var single = new Mutex(false, @"Local\RVTravelingSetup"))
        {
            bool first;
            try { first = single.WaitOne(0); }
            catch (AbandonedMutexException) { first = true; }
            if (!first)
            {
                // 本机单个用户实例锁：防止两个窗口同时写同一个游戏目录。
                MessageBox.Show("安装器已经打开，请查看现有安装窗口。");
                return 0;
            }
            try { Application.Run(new SetupForm()); }
            finally { single.ReleaseMutex(); }
        }
        return 0;
    }
}
