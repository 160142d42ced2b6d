/*
 * Checks the core file work against small files built in fresh temporary folders. Iso hand-builds
 * an XDVDFS image that XboxIso.Extract unpacks, and the other tests cover InstallTree with
 * PrepareXex, Latest, ContentFolder and PreparePlay. Game folders and scratch paths come from the
 * LauncherTests helpers, except that the Latest probes sit in the launcher's own folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xunit;

public class CoreTests {
    /// <summary>An XDVDFS image: root table at sector 33 with a.bin and the folder sub, whose table at sector 34 holds b.bin.</summary>
    static byte[] Iso(string name = "a.bin") {
        // The image is 36 sectors of 2048 bytes. The volume header lies at byte 65536, partition 0
        // plus 64 KiB, so bytes 65556 and 65560 are header bytes 20 and 24: root table sector 33
        // and size 2048.
        var image = new byte[36 * 2048];
        Encoding.ASCII.GetBytes("MICROSOFT*XBOX*MEDIA").CopyTo(image, 65536); BitConverter.GetBytes(33u).CopyTo(image, 65556); BitConverter.GetBytes(2048u).CopyTo(image, 65560);
        Action<int, ushort, uint, uint, byte, string> entry = (at, right, sector, size, attr, file) => {
            BitConverter.GetBytes(right).CopyTo(image, at + 2); BitConverter.GetBytes(sector).CopyTo(image, at + 4); BitConverter.GetBytes(size).CopyTo(image, at + 8);
            image[at + 12] = attr; image[at + 13] = (byte)file.Length; Encoding.ASCII.GetBytes(file).CopyTo(image, at + 14);
        };
        // The root entry's right link 5 points at 5 * 4 = table byte 20, where the sub entry lies.
        // a.bin reads 3 bytes and b.bin 5 bytes from the same sector 35, so they hold "hel" and
        // "hello".
        entry(33 * 2048, 5, 35, 3, 0, name); entry(33 * 2048 + 20, 0, 34, 2048, 0x10, "sub"); entry(34 * 2048, 0, 35, 5, 0, "b.bin");
        Encoding.ASCII.GetBytes("hello").CopyTo(image, 35 * 2048);
        return image;
    }
    static Exception Extract(byte[] image) {
        string iso = Path.Combine(LauncherTests.Temp(), "game.iso"); File.WriteAllBytes(iso, image);
        return Record.Exception(() => XboxIso.Extract(iso, Path.Combine(LauncherTests.Temp(), "out"), iso + ".log", new Progress<string>()));
    }

    [Fact]
    public void IsoExtractionWritesEveryFileByteForByte() {
        string iso = Path.Combine(LauncherTests.Temp(), "game.iso"), output = Path.Combine(LauncherTests.Temp(), "out"); File.WriteAllBytes(iso, Iso());
        XboxIso.Extract(iso, output, iso + ".log", new Progress<string>());
        Assert.Equal("hel", File.ReadAllText(Path.Combine(output, "a.bin"))); Assert.Equal("hello", File.ReadAllText(Path.Combine(output, "sub", "b.bin")));
        Assert.IsType<IOException>(Record.Exception(() => XboxIso.Extract(iso, output, iso + ".log", new Progress<string>())));
    }

    [Fact]
    public void IsoExtractionRefusesTruncatedUnsafeAndForeignImages() {
        // Cutting the image 3 bytes into sector 35 keeps a.bin but leaves b.bin's 5 bytes past the
        // end, a truncated file. A name of ".." fails the path check. With 70000 zero bytes only
        // candidate 0 fits, and its header does not match.
        Assert.Contains("Truncated", Extract(Iso().Take(35 * 2048 + 3).ToArray()).Message);
        Assert.Contains("Unsafe", Extract(Iso("..")).Message);
        Assert.Contains("not recognized", Extract(new byte[70000]).Message);
    }

    [Fact]
    public async Task InstallTreeCopiesTheWholeTreeAndPrepareXexChecksTheCopy() {
        string game = LauncherTests.Game(1), dest = Path.Combine(LauncherTests.Temp(), "game"), cache = Path.Combine(dest, "cache"); var reports = new List<string>();
        Directory.CreateDirectory(Path.Combine(game, "media", "empty")); File.WriteAllText(Path.Combine(game, "media", "a.txt"), "a");
        Core.InstallTree(game, dest, new SyncProgress(reports));
        Assert.Equal("a", File.ReadAllText(Path.Combine(dest, "media", "a.txt"))); Assert.True(Directory.Exists(Path.Combine(dest, "media", "empty")));
        Assert.Equal("Instalação / Installation · 100%", reports.Last());
        await Core.PrepareXex(dest, cache);
        Assert.True(Directory.Exists(cache));
        // A default.xex with a magic other than XEX2 gives InvalidDataException, and a folder
        // without default.xex gives FileNotFoundException.
        await Assert.ThrowsAsync<InvalidDataException>(() => Core.PrepareXex(LauncherTests.Game(1, "MZ.."), cache));
        await Assert.ThrowsAsync<FileNotFoundException>(() => Core.PrepareXex(LauncherTests.Temp(), cache));
    }
    /// <summary>
    /// Records each report at once on the calling thread, unlike Progress&lt;string&gt;, which
    /// posts to a captured context. This lets the last report be checked right after InstallTree
    /// returns.
    /// </summary>
    sealed class SyncProgress : IProgress<string> { readonly List<string> reports; public SyncProgress(List<string> reports) { this.reports = reports; } public void Report(string value) { reports.Add(value); } }

    [Fact]
    public void LatestPicksTheNewestMatchingFile() {
        string old = Core.AppFile("LatestProbe_a.tmp"), fresh = Core.AppFile("LatestProbe_b.tmp");
        // The write times are set back explicitly, b one day and a two, so the order comes from
        // LastWriteTimeUtc rather than from creation order.
        File.WriteAllText(old, ""); File.WriteAllText(fresh, ""); File.SetLastWriteTimeUtc(fresh, DateTime.UtcNow.AddDays(-1)); File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(-2));
        Assert.Equal(fresh, Core.Latest("LatestProbe_*.tmp"));
        File.Delete(old); File.Delete(fresh);
        Assert.Null(Core.Latest("LatestProbe_*.tmp"));
    }

    [Fact]
    public void ContentFolderReadsTheTitleIdAndRefusesOtherFiles() {
        string game = LauncherTests.Game(0x4E4D07D2), data;
        Assert.Equal("4E4D07D2", Core.ContentFolder(Path.Combine(game, "default.xex"), out data));
        Assert.Equal(Path.Combine(game, "DLC"), data);
        Assert.Throws<InvalidDataException>(() => Core.ContentFolder(LauncherTests.Game(1, "MZ.."), out data));
    }

    [Fact]
    public async Task PreparePlayPointsTheEmulatorAtTheDataFolderAndGuardsAgainstABlackScreen() {
        string app = LauncherTests.Temp(), home = LauncherTests.Temp(), game = LauncherTests.Game(1), config = Path.Combine(app, "xenia-canary.config.toml"); var warnings = new List<string>();
        // 1600x900 with Bilinear at the default scale of 1 is the mix that the black-screen guard
        // raises.
        var settings = new Settings { Width = 1600, Height = 900, Effect = "bilinear" };
        await Assert.ThrowsAsync<FileNotFoundException>(() => LauncherPreparation.PreparePlay(game, settings, app, home, s => { }, "notice", warnings.Add));
        File.WriteAllText(Path.Combine(app, "xenia_canary.exe"), ""); File.WriteAllLines(config, new[] { "[GPU]", "vsync = true", "[Storage]", "content_root = 'old'" });
        await LauncherPreparation.PreparePlay(game, settings, app, home, s => { }, "notice", warnings.Add);
        // The stale content_root line is dropped and both roots are inserted right under the
        // existing [Storage] header, while the [GPU] lines keep their place.
        Assert.Equal(new[] { "[GPU]", "vsync = true", "[Storage]", "content_root = '" + Path.Combine(home, "Storage") + "'", "cache_root = '" + Path.Combine(home, "Cache") + "'" }, File.ReadAllLines(config));
        Assert.True(File.Exists(Path.Combine(app, "portable.txt")) && Directory.Exists(Path.Combine(home, "Storage")));
        // The guard raised the scale to 2 and warned exactly once with the notice passed in.
        Assert.Equal(2, settings.Scale); Assert.Equal(new[] { "notice" }, warnings);
    }
}
