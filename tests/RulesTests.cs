/*
 * Tests Installer's rules that need no network. ParseRelease is checked on a valid catalog and on
 * copies with one field broken each, plus ValidateRelease on an empty part list. SafeEntry is
 * checked mapping archive entry names under a root, and NormalizeTarget accepting only
 * drive-letter folders.
 */
using System;
using System.IO;
using Xunit;

// The checks that need no release host: the catalog, the archive's entries and the target folder.
public class RulesTests
{
    /// <summary>
    /// Part sizes 10 and 20 add up to the total of 30, and both URLs lie under the same repository
    /// path.
    /// </summary>
    const string Valid = "{\"schema\":1,\"game\":{\"version\":\"1.2.3\",\"size\":30,\"sha256\":\"" + Sha + "\",\"parts\":[" +
        "{\"url\":\"https://gitee.com/nortenix/rv-traveling/releases/download/1.2.3/a\",\"size\":10}," +
        "{\"url\":\"https://gitee.com/nortenix/rv-traveling/attach_files/b\",\"size\":20}]}}";
    /// <summary>
    /// 64 lowercase hex digits, the length of a SHA-256 digest in hex.
    /// </summary>
    const string Sha = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";

    [Fact]
    public void CatalogRulesRefuseEachBrokenField()
    {
        Assert.Equal("1.2.3", Installer.ParseRelease(Valid).version);
        // Each pair breaks one rule: schema, a two-part version, an upper-case hash, a total of
        // 31, a zero part size, plain http, a look-alike host, another repository and user info in
        // the URL.
        string[][] broken = {
            new[] { "\"schema\":1", "\"schema\":2" },
            new[] { "\"version\":\"1.2.3\"", "\"version\":\"1.2\"" },
            new[] { Sha, Sha.ToUpperInvariant() },
            new[] { "\"size\":30", "\"size\":31" },
            new[] { "\"size\":10", "\"size\":0" },
            new[] { "https://gitee.com/nortenix/rv-traveling/attach_files", "http://gitee.com/nortenix/rv-traveling/attach_files" },
            new[] { "https://gitee.com/nortenix/rv-traveling/attach_files", "https://gitee.com.example.net/nortenix/rv-traveling/attach_files" },
            new[] { "https://gitee.com/nortenix/rv-traveling/attach_files", "https://gitee.com/nortenix/other/attach_files" },
            new[] { "https://gitee.com/nortenix/rv-traveling/attach_files", "https://user@gitee.com/nortenix/rv-traveling/attach_files" },
        };
        foreach (var change in broken)
        {
            string json = Valid.Replace(change[0], change[1]);
            // Proves the substring was found, so each case really changes the catalog.
            Assert.NotEqual(Valid, json);
            Assert.Throws<Exception>(() => Installer.ParseRelease(json));
        }
        // Every other field here is valid, so only the empty part list can cause the refusal.
        Assert.Throws<Exception>(() => Installer.ValidateRelease(new Game { version = "1.2.3", size = 1, sha256 = Sha, parts = new Part[0] }));
    }

    [Fact]
    public void SafeEntryRefusesEscapesAndResolvesUnderTheRoot()
    {
        string root = Path.Combine(Path.GetTempPath(), "rv-root");
        // Each entry leaves the prefix, climbs with either separator, embeds a drive or ends a
        // segment in a dot or space.
        foreach (var entry in new[] { "other/a.txt", "RV-Traveling/../a.txt", "RV-Traveling\\..\\a.txt", "RV-Traveling/C:/a.txt",
                                      "RV-Traveling/data./a.txt", "RV-Traveling/data /a.txt", "RV-Traveling/sub/../../a.txt" })
            Assert.Throws<Exception>(() => Installer.SafeEntry(root, entry));
        // The "RV-Traveling/" prefix is removed and the rest is joined under the root.
        Assert.Equal(Path.Combine(root, "data", "a.txt"), Installer.SafeEntry(root, "RV-Traveling/data/a.txt"));
    }

    [Fact]
    public void NormalizeTargetRefusesAllButDriveLetterFolders()
    {
        foreach (var target in new[] { "", "  ", "games\\rv", "/games/rv", "\\\\server\\share\\rv" })
            Assert.Throws<Exception>(() => Installer.NormalizeTarget(target));
        // Surrounding spaces and the trailing slash are dropped before the full path is taken.
        Assert.Equal(Path.GetFullPath("C:/Games/RV"), Installer.NormalizeTarget(" C:/Games/RV/ "));
    }
}
