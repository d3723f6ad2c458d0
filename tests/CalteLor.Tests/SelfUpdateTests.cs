/*
 * Tests that replace a copied launcher with the newer release from the served channel, check that
 * it is launched and that the download is cleared. They also check that a file not matching the
 * release, or a launcher already at the release version, is refused without launching anything.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using CalteLor;
using Xunit;

// ./run.sh test publishes a launcher built from this source as 0.1.1.0 in the stand-in channel.
public class SelfUpdateTests {
    static readonly string Repository = ReleaseToolTests.Repository();
    static readonly LauncherRelease Newer = StorageTests.Served().launcher;

    /// <summary>
    /// Copies build/&lt;build&gt;/CalteLor.exe into folder, overwriting any existing copy, and
    /// returns the copy's path.
    /// </summary>
    static string Installed(string folder, string build) {
        Directory.CreateDirectory(folder);
        string target = Path.Combine(folder, "CalteLor.exe");
        File.Copy(Path.Combine(Repository, "build", build, "CalteLor.exe"), target, true);
        return target;
    }

    static Version VersionOf(string path) { return AssemblyName.GetAssemblyName(path).Version; }

    [Fact]
    public void ReplacesTheLauncherWithTheSignedNewerBuildAndClearsTheDownload() {
        string data = ReleaseToolTests.TempFolder();
        string target = Installed(Path.Combine(data, "app"), "launcher");
        Assert.True(LauncherSelfUpdate.Available(Newer, VersionOf(target)));
        // The download is cached in a folder named by the package's SHA-256.
        string cached = Path.Combine(data, "self-update", Newer.package.sha256, "CalteLor.exe");
        DownloadSource.Fetch(Newer.package, cached, delegate { }, CancellationToken.None);
        string launched = null;
        LauncherSelfUpdate.Replace(target, cached, Newer, path => launched = path);
        Assert.Equal(target, launched);
        Assert.Equal(new Version(Newer.version), VersionOf(target));
        // Only the new launcher is left in the target folder after the swap.
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(target)));
        LauncherSelfUpdate.CleanInstalled(data, Newer, VersionOf(target));
        Assert.False(File.Exists(cached));
    }

    [Fact]
    public void RefusesAFileThatDiffersFromTheReleaseAndALauncherAlreadyAtItsVersion() {
        string folder = ReleaseToolTests.TempFolder();
        string target = Installed(Path.Combine(folder, "old"), "launcher"), newer = Installed(Path.Combine(folder, "new"), "launcher-next");
        Action<string> launch = path => throw new InvalidOperationException("no launch on a refusal");
        // The target used as its own source does not match the release hash, so it is refused and
        // stays at 0.1.0.0.
        Assert.Throws<InvalidDataException>(() => LauncherSelfUpdate.Replace(target, target, Newer, launch));
        Assert.Equal(new Version(0, 1, 0, 0), VersionOf(target));
        var refused = Assert.Throws<IOException>(() => LauncherSelfUpdate.Replace(newer, newer, Newer, launch));
        Assert.Equal("Лаунчер уже обновлён.", refused.Message);
    }
}
