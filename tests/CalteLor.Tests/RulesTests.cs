/*
 * Rule tests for downloads, the signed channel, release and local paths, install targets, update
 * planning, the Mod Organizer ini edit, setup log progress and install statistics. Downloads run
 * through a supplied transfer function that serves slices of a fixed 1000-byte buffer, so resumes,
 * bad ranges and bad hashes can be made on demand. Channel tests re-sign edited payloads with the
 * repository key, so each channel rule is reached on its own instead of stopping at the signature
 * check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using CalteLor;
using Xunit;

public class DownloadRulesTests {
    /// <summary>
    /// Byte i is i × 7 cut to 8 bits. For example, i = 40 gives 280 − 256 = 24. The data is
    /// therefore not constant, and a zero-filled part has the wrong hash.
    /// </summary>
    static readonly byte[] Data = Enumerable.Range(0, 1000).Select(i => (byte)(i * 7)).ToArray();
    static readonly Package Package = new Package { name = "part.bin", size = Data.Length, sha256 = Files.Hash(Data),
        url = "https://storage.yandexcloud.net/quabeno/part.bin" };

    static string Destination() {
        return Path.Combine(ReleaseToolTests.TempFolder(), "part.bin");
    }

    /// <summary>
    /// Builds a reply from offset to the end of Data. When no range is given, the range reads bytes
    /// offset-999/1000. For example, offset 100 gives a 900-byte body and bytes 100-999/1000.
    /// </summary>
    static Transfer Answer(long offset, int status, string range = null, byte[] body = null) {
        body = body ?? Data.Skip((int)offset).ToArray();
        return new Transfer(status, range ?? "bytes " + offset + "-999/1000", body.Length, new MemoryStream(body));
    }

    [Fact]
    public void AResumeNeedsTheExactRangeAndAFullAnswerStartsOver() {
        string dest = Destination();
        Directory.CreateDirectory(Path.GetDirectoryName(dest));
        // A 100-byte kept part makes Fetch ask from offset 100. The 206 reply claims range 0-999,
        // which does not match, so Fetch throws and the part stays at 100 bytes.
        File.WriteAllBytes(dest + ".part", Data.Take(100).ToArray());
        Assert.Throws<InvalidDataException>(() => Downloads.Fetch(Package, dest, (offset, token) => Answer(offset, 206, "bytes 0-999/1000"), delegate { }, CancellationToken.None));
        Assert.Equal(100, new FileInfo(dest + ".part").Length);
        // A 200 reply carries the whole file, so the download starts over from byte 0 and the
        // finished file equals Data.
        Downloads.Fetch(Package, dest, (offset, token) => Answer(0, 200), delegate { }, CancellationToken.None);
        Assert.Equal(Data, File.ReadAllBytes(dest));
    }

    [Fact]
    public void ABadHashAfterAResumeRetriesOnceFromTheStartAndAFreshOneFails() {
        string dest = Destination();
        Directory.CreateDirectory(Path.GetDirectoryName(dest));
        // The 100 zero bytes differ from Data, so the resumed file fails its hash. Offsets 100
        // then 0 show exactly one retry from the start, and that retry succeeds.
        File.WriteAllBytes(dest + ".part", new byte[100]);
        var offsets = new List<long>();
        Downloads.Fetch(Package, dest, (offset, token) => { offsets.Add(offset); return Answer(offset, offset == 0 ? 200 : 206); }, delegate { }, CancellationToken.None);
        Assert.Equal(new long[] { 100, 0 }, offsets);
        Assert.Equal(Data, File.ReadAllBytes(dest));
        File.Delete(dest);
        // A fresh download of 1000 zero bytes fails with a message naming SHA-256 and leaves no
        // part file behind.
        var error = Assert.Throws<InvalidDataException>(() => Downloads.Fetch(Package, dest, (offset, token) => Answer(0, 200, null, new byte[1000]), delegate { }, CancellationToken.None));
        Assert.Contains("SHA-256", error.Message);
        Assert.False(File.Exists(dest + ".part"));
    }

    [Fact]
    public void AnInterruptedTransferIsRetriedFromTheKeptPart() {
        string dest = Destination();
        var offsets = new List<long>();
        Downloads.Fetch(Package, dest, (offset, token) => {
            offsets.Add(offset);
            // The first reply is a 200 with no range and unknown length (-1) that ends after 400
            // bytes. The retry asks from 400, and the 206 reply completes the file.
            return offset == 0 ? new Transfer(200, null, -1, new MemoryStream(Data.Take(400).ToArray())) : Answer(offset, 206);
        }, delegate { }, CancellationToken.None, true, null, true);
        Assert.Equal(new long[] { 0, 400 }, offsets);
        Assert.Equal(Data, File.ReadAllBytes(dest));
    }

    [Fact]
    public void YandexFallsBackFromTheCdnAndFirstVdsToItsBackupHost() {
        var hosts = new List<string>();
        // The transport throws for the CDN host, so the fetch moves on to the host in the package
        // URL, and the recorded hosts show that order.
        DownloadSource.Fetch(Package, Destination(), delegate { }, CancellationToken.None, (uri, offset, token) => {
            hosts.Add(uri.Host);
            if (uri.Host == "cdn.releases.example") throw new IOException("CDN is down");
            return Answer(offset, 200);
        });
        Assert.Equal(new[] { "cdn.releases.example", "storage.yandexcloud.net" }, hosts);

        var firstVds = new Package { name = Package.name, size = Package.size, sha256 = Package.sha256, url = "https://firsts3.ru/quabeno/part.bin" };
        hosts.Clear();
        DownloadSource.Fetch(firstVds, Destination(), delegate { }, CancellationToken.None, (uri, offset, token) => {
            hosts.Add(uri.Host);
            // For a package on the other storage host, an interruption there moves the fetch to
            // the backup host instead.
            if (uri.Host == "firsts3.ru") throw new DownloadInterruptedException("FirstVDS S3 is down");
            return Answer(offset, 200);
        });
        Assert.Equal(new[] { "firsts3.ru", "releases-backup.example" }, hosts);
        // A server that asks to retry later is waited for, not replaced by the backup.
        hosts.Clear();
        Assert.Throws<DownloadInterruptedException>(() => DownloadSource.Fetch(firstVds, Destination(), delegate { }, CancellationToken.None, (uri, offset, token) => {
            hosts.Add(uri.Host);
            // Only the first host is recorded, and the exception carrying the retry-later value
            // reaches the caller.
            throw new DownloadInterruptedException("busy", null, "60");
        }));
        Assert.Equal(new[] { "firsts3.ru" }, hosts);
    }
}

public class FeedRulesTests {
    static readonly string Key = StartTests.Resource("channel-public.xml");
    /// <summary>
    /// The channel built into the launcher, read through its private static Resource method.
    /// </summary>
    static readonly byte[] Embedded = StartTests.Call<byte[]>(typeof(Launcher), "Resource", "domino-channel.json");

    /// <summary>
    /// Decodes the envelope's base64 payload back to the channel JSON text, so tests can edit it as
    /// a string.
    /// </summary>
    static string Payload() {
        var envelope = Feed.Json.Deserialize<SignedFeed>(Files.Utf8.GetString(Embedded));
        return Files.Utf8.GetString(Convert.FromBase64String(envelope.payload));
    }

    /// <summary>
    /// Signs edited payload text with the private key in stubs/channel-key.xml and wraps it in the
    /// same payload/signature envelope, so edited channels pass the signature check and reach the
    /// later rules. The key text is cut from &lt;RSAKeyValue&gt; onward, and PersistKeyInCsp false
    /// keeps the key out of the machine's key store.
    /// </summary>
    static byte[] Sign(string payload) {
        byte[] bytes = Files.Utf8.GetBytes(payload);
        using (var rsa = new RSACryptoServiceProvider()) {
            rsa.PersistKeyInCsp = false;
            string key = File.ReadAllText(Path.Combine(ReleaseToolTests.Repository(), "stubs", "channel-key.xml"));
            rsa.FromXmlString(key.Substring(key.IndexOf("<RSAKeyValue>", StringComparison.Ordinal)));
            return Files.Utf8.GetBytes(Feed.Json.Serialize(new { payload = Convert.ToBase64String(bytes),
                signature = Convert.ToBase64String(rsa.SignData(bytes, CryptoConfig.MapNameToOID("SHA256"))) }));
        }
    }

    [Fact]
    public void ReadRefusesABrokenSignatureAndSignedChannelsThatBreakItsRules() {
        string payload = Payload();
        // The payload is edited but keeps its old signature, so the signature check fails first.
        byte[] tampered = Files.Utf8.GetBytes(Feed.Json.Serialize(new { payload = Convert.ToBase64String(Files.Utf8.GetBytes(payload.Replace("0.6.1", "0.6.9"))),
            signature = Feed.Json.Deserialize<SignedFeed>(Files.Utf8.GetString(Embedded)).signature }));
        Assert.Equal("Подпись канала недействительна.", Assert.Throws<InvalidDataException>(() => Feed.Read(tampered, Key)).Message);
        // Each re-signed edit breaks one rule. A version lowered to 0.5.9 breaks the order, a
        // changed volume name breaks a core part, and a patch URL on another host is refused with
        // ArgumentException.
        Assert.Equal("Неверная последовательность версий.",
            Assert.Throws<InvalidDataException>(() => Feed.Read(Sign(payload.Replace("\"version\":\"0.6.1\"", "\"version\":\"0.5.9\"")), Key)).Message);
        Assert.Equal("Неверная часть базы.",
            Assert.Throws<InvalidDataException>(() => Feed.Read(Sign(payload.Replace("GAMMA-COOP-Install-12.bin", "GAMMA-COOP-Install-1.bin")), Key)).Message);
        Assert.Throws<ArgumentException>(() => Feed.Read(Sign(payload.Replace("https://firsts3.ru/quabeno/GAMMA-COOP-Update-0.6.1.exe", "https://example.org/quabeno/x.exe")), Key));
    }

    [Fact]
    public void AChannelThatReplacesAKnownPatchIsNotAContinuation() {
        Feed known = Feed.Read(Embedded, Key);
        Package patch = known.builds[1].patch;
        // The patch hash is set to 64 zeros and the channel is re-signed. It reads as valid on its
        // own, but it changes a patch the known channel already lists, so it cannot continue that
        // channel. The unchanged channel does continue itself.
        Feed replaced = Feed.Read(Sign(Payload().Replace(patch.sha256, new string('0', 64))), Key);
        Assert.Throws<InvalidDataException>(() => replaced.RequireContinuationOf(known));
        Feed.Read(Embedded, Key).RequireContinuationOf(known);
    }
}

public class GameRulesTests {

    [Fact]
    public void ReleasePathsAndLocalFoldersRefuseUnsafeForms() {
        // Each form is refused: a parent step, an empty segment, a backslash, a device name, a
        // trailing dot and an absolute path.
        foreach (string path in new[] { "../x", "a//b", "a\\b", "GAMMA/nul.txt", "GAMMA/x.", "/abs" })
            Assert.Throws<InvalidDataException>(() => Files.Under("/tmp", path));
        // Local folders that are relative, a network share, a bare root or empty are refused.
        foreach (string path in new[] { "Games\\Coop", "\\\\server\\share", "/", "" })
            Assert.Throws<ArgumentException>(() => Files.LocalPath(path));
    }

    [Fact]
    public void AnInstallTargetMustBeEmptyKnownOrTheRegisteredFolder() {
        Feed feed = GameTests.Served;
        bool recover;
        string foreign = ReleaseToolTests.TempFolder();
        Directory.CreateDirectory(foreign);
        File.WriteAllText(Path.Combine(foreign, "notes.txt"), "mine");
        // A folder holding a file that belongs to no known build is refused.
        Assert.Throws<InvalidDataException>(() => Game.InspectInstallTarget(foreign, feed, null, out recover));
        string empty = ReleaseToolTests.TempFolder(), registered = ReleaseToolTests.TempFolder();
        // An empty folder is accepted as a fresh install and gives null. An empty folder while a
        // different folder is registered is refused with IOException.
        Assert.Null(Game.InspectInstallTarget(empty, feed, null, out recover));
        Assert.Throws<IOException>(() => Game.InspectInstallTarget(empty, feed, registered, out recover));
        string installed = StorageTests.Installed062();
        // An installed 0.6.2 is recognised even when the registered folder is elsewhere.
        Assert.Equal("0.6.2", Game.InspectInstallTarget(installed, feed, registered, out recover).version);
        // Appending to SHA256SUMS.txt breaks identification. When that folder is the registered
        // one, the result is null and recover is set to true.
        File.AppendAllText(Path.Combine(installed, "SHA256SUMS.txt"), "x");
        Assert.Throws<InvalidDataException>(() => Game.Identify(installed, feed));
        Assert.Null(Game.InspectInstallTarget(installed, feed, installed, out recover));
        Assert.True(recover);
    }

    [Fact]
    public void PendingSkipsToABuildThatUpgradesDirectlyFromTheCurrentOne() {
        // Builds a to e, where d lists b in upgrades_from. From b the plan is d, e: c is skipped
        // because d upgrades directly from b. With no current build the plan is b, d, e.
        Build[] builds = "abcde".Select(x => new Build { id = x.ToString(), version = x.ToString() }).ToArray();
        builds[3].upgrades_from = new[] { "b" };
        var feed = new Feed { builds = builds };
        Assert.Equal("de", string.Concat(Game.Pending(feed, builds[1]).Select(x => x.id)));
        Assert.Equal("bde", string.Concat(Game.Pending(feed, null).Select(x => x.id)));
    }

    [Fact]
    public void SteamLaunchConfigurationNeedsOneAppIdPerGameEntryAndKeepsTheRest() {
        // Entry 1 has an empty steamAppID. The output fills in 480 and keeps the BOM, the CRLF
        // line ends and the other section unchanged.
        byte[] ini = Files.Utf8.GetBytes("\uFEFF[customExecutables]\r\n1\\binary=C:/G/Anomaly/bin/AnomalyDX11.exe\r\n1\\steamAppID=\r\n[Settings]\r\nx=1\r\n");
        Assert.Equal("\uFEFF[customExecutables]\r\n1\\binary=C:/G/Anomaly/bin/AnomalyDX11.exe\r\n1\\steamAppID=480\r\n[Settings]\r\nx=1\r\n",
            Files.Utf8.GetString(Game.SteamLaunchConfiguration(ini)));
        byte[] none = Files.Utf8.GetBytes("[General]\nx=1\n");
        // With no customExecutables section, the very same array instance comes back.
        Assert.Same(none, Game.SteamLaunchConfiguration(none));
        // Two steamAppID lines for one entry are refused.
        Assert.Throws<InvalidDataException>(() => Game.SteamLaunchConfiguration(Files.Utf8.GetBytes(
            "[customExecutables]\n1\\binary=AnomalyDX11AVX.exe\n1\\steamAppID=1\n1\\steamAppID=2\n")));
    }

    [Fact]
    public void SetupProgressCountsOnlyExactMarkerLinesAppendedSinceTheLastPoll() {
        string log = ReleaseToolTests.TempFolder() + ".log";
        var progress = new InnoInstallProgress();
        // Only the first line is an exact marker: the second has trailing text, and the third has
        // no line end yet. The first poll therefore counts 1.
        File.WriteAllText(log, "2026-08-01 00:00:00.000   Successfully installed the file.\n" +
            "2026-08-01 00:00:00.000   Successfully installed the file. extra\n2026-08-01 00:00:00.000   Successfully installed");
        Assert.Equal(1, progress.Poll(log));
        // The append completes the third line, so the running count becomes 2, and the success
        // line sets Extracted.
        File.AppendAllText(log, " the file.\n2026-08-01 00:00:01.000   Installation process succeeded.\n");
        Assert.Equal(2, progress.Poll(log));
        Assert.True(progress.Extracted);
    }
}

public class StatisticsRulesTests {
    [Fact]
    public void ReportsGoOnlyToAPlainHttpsEndpointAndWaitAfterAFailedSend() {
        // Each address breaks one rule: plain http, another path, an explicit port and a query
        // string.
        foreach (string address in new[] { "http://stats.releases.example/install-completed", "https://stats.releases.example/other",
            "https://stats.releases.example:8443/install-completed", "https://stats.releases.example/install-completed?x=1" })
            Assert.Throws<ArgumentException>(() => new InstallStatistics(Path.GetTempPath(), address));
        string data = ReleaseToolTests.TempFolder();
        var sent = new List<string>();
        bool online = false;
        // The sender records each body and reports success only while online is true.
        var statistics = new InstallStatistics(data, "https://stats.releases.example/install-completed", (uri, body) => {
            sent.Add(Encoding.UTF8.GetString(body)); return online;
        });
        // Two installs are each begun and completed, which queues two reports on disk.
        foreach (string root in new[] { "/games/a", "/games/b" }) { statistics.Begin(root); statistics.Complete(root, "0.6.3"); }
        statistics.Flush();
        // While offline, the first send fails and Flush stops there, so one attempt is made and
        // both reports stay as files.
        Assert.Single(sent);
        Assert.Equal(2, Directory.GetFiles(Path.Combine(data, "install-statistics"), "*.json").Length);
        online = true;
        statistics.Flush();
        // Once online, both queued reports go out (3 attempts in all) and the folder ends up
        // empty.
        Assert.Equal(3, sent.Count);
        Assert.Empty(Directory.GetFiles(Path.Combine(data, "install-statistics")));
    }
}
