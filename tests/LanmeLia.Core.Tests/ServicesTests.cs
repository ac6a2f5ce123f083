/*
 * These tests cover process-wide services: the L language switch, JSON files through JsonStore,
 * the bounded AppLog ring, and ParallelZip failing on an entry it cannot open. L, AppLog and the
 * current culture are shared by the whole process, so tests that change them restore them in
 * finally blocks. The "core" collection runs these classes one after another.
 */
using System.Globalization;
using LanmeLia.Core.Files;
using LanmeLia.Core.Services;

namespace LanmeLia.Core.Tests;

[Collection("core")]
public class LanguageTests
{
    [Theory]
    [InlineData("vi", "vi", "Xin chào")]
    [InlineData("fr", "en", "Hello")]
    public void SetPicksTheLanguageAndFallsBackToEnglish(string code, string lang, string text)
    {
        try
        {
            L.Set(code);
            Assert.Equal(lang, L.Lang);
            Assert.Equal(text, L.T("Hello", "Xin chào"));
        }
        finally { L.Set("en"); }
    }

    [Fact]
    public void AThrowingSubscriberDoesNotStopSetOrTheOthers()
    {
        int calls = 0;
        // The throwing handler is added first, so the count shows that the handler after it still
        // runs.
        Action bad = () => throw new InvalidOperationException("page gone");
        Action good = () => calls++;
        L.Changed += bad;
        L.Changed += good;
        var culture = CultureInfo.CurrentCulture;
        try
        {
            // A machine culture with a decimal comma must not leak into the texts.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            L.Set("vi");
            Assert.Equal(1, calls);
            // Formatting ignores the German culture, giving "1.5" rather than "1,5".
            Assert.Equal("1.5 tệp", L.F("{0} files", "{0} tệp", 1.5));
        }
        finally
        {
            L.Changed -= bad;
            L.Changed -= good;
            CultureInfo.CurrentCulture = culture;
            L.Set("en");
        }
    }
}

[Collection("core")]
public class JsonStoreTests(DataFixture fx)
{
    public class Cfg
    {
        /// <summary>
        /// The "default" value shows when Load fell back to a new instance.
        /// </summary>
        public string Name { get; set; } = "default";
        public List<int> Ports { get; set; } = new();
        public StoreKind Kind { get; set; }
    }

    [Fact]
    public void SaveThenLoadRoundTripsAndLeavesNoTempFile()
    {
        var path = Path.Combine(fx.NewDir("json"), "sub", "cfg.json");
        JsonStore.Save(path, new Cfg { Name = "first" });
        // Saved as object, the way the wire code passes it: the runtime type's fields stay.
        object again = new Cfg { Name = "second", Ports = { 8080 }, Kind = StoreKind.S3 };
        // The second Save overwrites the first.
        JsonStore.Save(path, again);

        var back = JsonStore.Load<Cfg>(path);
        Assert.Equal(("second", 8080, StoreKind.S3), (back.Name, back.Ports.Single(), back.Kind));
        // Save created the missing "sub" folder and left only cfg.json there, with no temporary
        // file.
        Assert.Equal(new[] { "cfg.json" }, Directory.GetFiles(Path.GetDirectoryName(path)!).Select(Path.GetFileName));
    }

    [Theory]
    [InlineData(null, false)]
    [InlineData("{ \"name\": ", true)]
    public void AMissingOrCorruptFileGivesDefaultsAndACorruptOneIsKept(string? content, bool bak)
    {
        var path = Path.Combine(fx.NewDir("json"), "cfg.json");
        if (content != null) File.WriteAllText(path, content);

        Assert.Equal("default", JsonStore.Load<Cfg>(path).Name);
        Assert.Equal(bak, File.Exists(path + ".bak"));
        if (bak) Assert.Equal(content, File.ReadAllText(path + ".bak"));
    }

    [Theory]
    [InlineData("")]
    [InlineData("<html>502 Bad Gateway</html>")]
    public void JunkDeserializesToNull(string junk) => Assert.Null(JsonStore.Deserialize<Cfg>(junk));
}

[Collection("core")]
public class AppLogTests
{
    [Fact]
    public void SnapshotIsNewestFirstAndTheRingIsBounded()
    {
        // 1100 entries fill the 1000-entry ring, so "ring 0" to "ring 99" are dropped and "ring
        // 100" is the oldest kept.
        for (int i = 0; i < 1100; i++) AppLog.Info("ring " + i, "test");

        var all = AppLog.Snapshot(5000);
        Assert.Equal(1000, all.Count);
        Assert.Equal(("ring 1099", "ring 100"), (all[0].Message, all[^1].Message));
        Assert.Equal(new[] { "ring 1099", "ring 1098" }, AppLog.Snapshot(2).Select(e => e.Message));
    }

    [Fact]
    public void WarnLimitedLetsNPerKeyThrough()
    {
        // A unique text keeps entries from other tests out of the count.
        var key = Guid.NewGuid().ToString("N");
        // Five calls on k1 with a limit of 2 let two through, and k2 keeps its own count and lets
        // one through, for a total of 3.
        for (int i = 0; i < 5; i++) AppLog.WarnLimited("k1" + key, "flood " + key, "test", 2);
        AppLog.WarnLimited("k2" + key, "flood " + key, "test", 2);

        var hits = AppLog.Snapshot(100).Where(e => e.Message == "flood " + key).ToList();
        Assert.Equal(3, hits.Count);
        Assert.All(hits, e => Assert.Equal(LogKind.Warn, e.Level));
    }

    [Theory]
    [InlineData(null, 200, "")]
    [InlineData(" evil\r\nFAKE OK\tline ", 200, "evil  FAKE OK line")]
    [InlineData("abcdefgh", 3, "abc")]
    public void CleanMakesOneShortLine(string? s, int max, string want) => Assert.Equal(want, AppLog.Clean(s, max));
}

public class ZipTests
{
    [Fact]
    public async Task AFileThatCannotBeOpenedFailsTheZipInsteadOfHangingIt()
    {
        var dir = Directory.CreateTempSubdirectory("lanmelia-zip-").FullName;
        File.WriteAllText(Path.Combine(dir, "a.txt"), "a");
        // Listed like a file, but opening it finds nothing.
        File.CreateSymbolicLink(Path.Combine(dir, "gone.txt"), Path.Combine(dir, "nowhere"));
        var run = ParallelZip.CreateAsync(dir, dir + ".zip", System.IO.Compression.CompressionLevel.Fastest, 2);
        // The 30-second delay must not win, so the zip ends instead of hanging.
        Assert.Same(run, await Task.WhenAny(run, Task.Delay(30_000)));
        await Assert.ThrowsAsync<FileNotFoundException>(() => run);
    }
}
