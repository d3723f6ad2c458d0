/*
 * Tests that talk to the local storage server through the channel address. They read the channel
 * from each source with fallback, update an installed 0.6.2 to 0.6.3 with a pause, a resume and a
 * speed limit, install from local files with an install report, and repair damaged files. Served
 * and Installed062 are shared with the other test classes. Each install sits in its own temp
 * folder, so logs, downloads and data land beside it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using CalteLor;
using CalteLor.Csharp;
using Xunit;

// These run against the stand-in storage that ./run.sh test starts (stubs/storage.sh).
public class StorageTests {
    static readonly string Release = Path.Combine(ReleaseToolTests.Repository(), "build", "release");
    static readonly string Key = StartTests.Resource("channel-public.xml");
    static readonly Feed Embedded = Feed.Read(StartTests.Call<byte[]>(typeof(Launcher), "Resource", "domino-channel.json"), Key);

    internal static Feed Served() {
        // Reads the channel from the address resource, checks its signature and requires it to
        // continue the embedded channel. A served channel that drops or changes known builds
        // therefore makes every caller throw.
        Feed feed = Feed.Read(DownloadSource.ReadFeed(StartTests.Resource("channel-address.txt").Trim(), CancellationToken.None), Key);
        feed.RequireContinuationOf(Embedded);
        return feed;
    }

    // An installed 0.6.2, laid out by its own patch setup into an empty folder.
    internal static string Installed062() {
        // The game folder is Coop inside a fresh temp folder, which leaves its parent free for the
        // logs, downloads and data folders the tests use.
        string root = Path.Combine(ReleaseToolTests.TempFolder(), "Coop");
        // The patch setup lays out 0.6.2 into root, and the wait makes sure the files exist before
        // the caller uses them.
        using (Process setup = Process.Start(new ProcessStartInfo(Path.Combine(Release, "GAMMA-COOP-Update-0.6.2.exe"), "/DIR=\"" + root + "\"") { UseShellExecute = false }))
            setup.WaitForExit();
        return root;
    }

    static int Update(string root, Feed feed, CancellationToken token, DownloadSpeedLimit limit = null, Action<string, long, long> downloading = null,
        string localSource = null, Action<string, string> completed = null, Action<string, int, int, TimeSpan?, PatchIoSample?> unpacking = null) {
        // Runs InstallOrUpdate with logs in a sibling logs folder and empty delegates for
        // callbacks the tests ignore, and returns its result code.
        return Game.InstallOrUpdate(root, feed, Path.Combine(Path.GetDirectoryName(root), "logs"), downloading ?? delegate { }, delegate { }, delegate { },
            token, null, completed, unpacking, limit, null, null, null, localSource);
    }

    [Fact]
    public void ChecksForUpdatesOnEverySourceAndRefusesADowngrade() {
        Feed feed = Served();
        Assert.Equal("0.6.3", feed.Latest.version);
        byte[] primary = DownloadSource.ReadFeed("https://firsts3.ru/quabeno/domino-channel.json", CancellationToken.None);
        // The private direct reader is kept so the wrapper can fail one host and pass the others
        // through.
        var storage = (Func<Uri, CancellationToken, byte[]>)Delegate.CreateDelegate(typeof(Func<Uri, CancellationToken, byte[]>),
            typeof(DownloadSource).GetMethod("ReadStorageFeed", BindingFlags.NonPublic | BindingFlags.Static));
        var hosts = new List<string>();
        Assert.Equal(primary, DownloadSource.ReadFeed("https://firsts3.ru/quabeno/domino-channel.json", CancellationToken.None, (uri, token) => {
            hosts.Add(uri.Host);
            if (uri.Host == "firsts3.ru") throw new WebException("FirstVDS S3 is down");
            return storage(uri, token);
        }));
        // The failing first host gives way to the backup host, which returns the same bytes.
        Assert.Equal(new[] { "firsts3.ru", "releases-backup.example" }, hosts);
        Assert.Equal(primary, DownloadSource.ReadFeed("https://storage.yandexcloud.net/quabeno/domino-channel.json", CancellationToken.None));
        Assert.Equal(primary, DownloadSource.ReadFeed("https://drive.google.com/file/d/1DominoStandInChannel/view", CancellationToken.None));
        // The embedded channel is older than the served one, so it cannot continue it.
        Assert.Throws<InvalidDataException>(() => Embedded.RequireContinuationOf(feed));
    }

    [Fact]
    public void UpdatesAfterAPauseResumingTheKeptPartUnderTheSpeedLimit() {
        Feed feed = Served();
        string root = Installed062();
        var pause = new CancellationTokenSource();
        var limit = new DownloadSpeedLimit { BytesPerSecond = 2000000 };
        Assert.ThrowsAny<OperationCanceledException>(() => Update(root, feed, pause.Token, limit,
            (part, done, total) => { if (done > 1000000) pause.Cancel(); }));
        string cache = Path.Combine(Path.GetDirectoryName(root), ".DominoDownloads", feed.Latest.id);
        string part = Path.Combine(cache, "GAMMA-COOP-Update-0.6.3-1.bin.part");
        Assert.InRange(new FileInfo(part).Length, 1, 1334189);
        long first = -1;
        Stopwatch clock = Stopwatch.StartNew();
        var postInstall = new List<TimeSpan>();
        Assert.Equal(0, Update(root, feed, CancellationToken.None, limit, (name, done, total) => { if (first < 0 && name.EndsWith("-1.bin")) first = done; },
            unpacking: (step, done, total, elapsed, activity) => { if (elapsed != null) { postInstall.Add(elapsed.Value); Assert.Null(activity); } }));
        // The first progress report for volume 1 is already past 8192 bytes, so the download
        // resumed instead of restarting.
        Assert.True(first > 8192, "the resumed download starts at the kept part");
        Assert.NotEmpty(postInstall);
        // The run must take at least 70% of the remaining bytes divided by 2,000,000 B/s. For
        // example, 3,000,000 bytes left gives 1.5 s × 0.7 = 1.05 s.
        Assert.True(clock.Elapsed.TotalSeconds > (feed.Latest.PatchPackages.Sum(x => x.size) - first) / 2000000.0 * 0.7);
        Assert.Equal("0.6.3", Game.Identify(root, feed).version);
        // A finished update removes its download cache.
        Assert.False(Directory.Exists(cache));
    }

    [Fact]
    public void InstallsFromLocalFilesThenRepairsFromTheRepairIndexAndReportsTheInstall() {
        Feed feed = Served();
        string root = Installed062(), data = Path.Combine(Path.GetDirectoryName(root), "data");
        var statistics = new InstallStatistics(data, StartTests.Resource("stats-endpoint.txt").Trim());
        // A fresh install starts the record; here the disk is too small for one (123 GB), so the
        // test starts it and lets the update complete it.
        statistics.Begin(root);
        // With localSource set, packages come from the release folder. Complete is passed as the
        // completed callback, so the report records the new version.
        Update(root, feed, CancellationToken.None, localSource: Release, completed: statistics.Complete);
        Build latest = Game.Identify(root, feed);
        Assert.Equal("0.6.3", latest.version);

        string reports = Path.Combine(ReleaseToolTests.Repository(), "build", "storage", "reports");
        int before = Directory.GetFiles(reports).Length;
        statistics.Flush();
        // Flush sends the report, and the server stores it as exactly one new file that names
        // 0.6.3.
        Assert.Contains("\"version\":\"0.6.3\"", File.ReadAllText(Directory.GetFiles(reports).OrderBy(File.GetLastWriteTimeUtc).Last()));
        Assert.Equal(before + 1, Directory.GetFiles(reports).Length);

        // One file is damaged and one removed. Verify lists both by path, RepairFromRelease
        // reports 2 files restored, and a second Verify finds none.
        File.WriteAllText(Path.Combine(root, "Anomaly", "db", "content.db0"), "damaged");
        File.Delete(Path.Combine(root, "GAMMA", "readme.txt"));
        List<GameFile> failed = Game.Verify(root, latest, delegate { });
        Assert.Equal(new[] { "Anomaly/db/content.db0", "GAMMA/readme.txt" }, failed.Select(x => x.path).OrderBy(x => x, StringComparer.Ordinal));
        Assert.Equal(2, Game.RepairFromRelease(root, latest, failed, delegate { }, CancellationToken.None));
        Assert.Empty(Game.Verify(root, latest, delegate { }));
    }
}
