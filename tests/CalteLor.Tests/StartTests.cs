/*
 * Shared reflection helpers and tests of the launcher's embedded resources. The signed channel
 * must list 0.6.0 and 0.6.1, and the address and statistics endpoint must pass their checks. The
 * window must show the patch history newest first. The embedded channel must match the release
 * tool's output, part by part.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using CalteLor;
using Xunit;

// libgdiplus under Mono is not safe to use from two test threads at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class StartTests {
    /// <summary>
    /// Calls a non-public static method by name. Any exception it throws arrives wrapped in
    /// TargetInvocationException.
    /// </summary>
    internal static T Call<T>(Type type, string name, params object[] args) {
        return (T)type.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
    }

    /// <summary>
    /// The named embedded resource, decoded as UTF-8 text.
    /// </summary>
    internal static string Resource(string name) {
        return Files.Utf8.GetString(Call<byte[]>(typeof(Launcher), "Resource", name));
    }

    [Fact]
    public void StartReadsItsResourcesAndListsTheSignedChannel() {
        Feed feed = Feed.Read(Call<byte[]>(typeof(Launcher), "Resource", "domino-channel.json"), Resource("channel-public.xml"));
        Assert.Equal(new[] { "0.6.0", "0.6.1" }, feed.builds.Select(x => x.version));
        DownloadSource.ValidateFeedAddress(Resource("channel-address.txt").Trim());
        new InstallStatistics(Path.GetTempPath(), Resource("stats-endpoint.txt").Trim());
        using (Form window = (Form)Activator.CreateInstance(typeof(Launcher), BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { true }, null)) {
            Control history = window.Controls.Find("patch-history", true).Single();
            // The history lists the channel's builds in reverse order.
            Assert.Equal(new[] { "0.6.1", "0.6.0" }, history.Controls.Cast<Control>().Select(x => x.Text));
        }
    }
}

public class ReleaseToolTests {
    /// <summary>
    /// A unique path under the temp folder; it is not created here.
    /// </summary>
    internal static string TempFolder() { return Path.Combine(Path.GetTempPath(), "caltelor-" + Guid.NewGuid().ToString("N")); }

    internal static string Repository() {
        // Walks up from the test binaries to the first folder that holds stubs. If there is none,
        // the parent becomes null and Path.Combine throws.
        string folder = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(folder, "stubs"))) folder = Path.GetDirectoryName(folder);
        return folder;
    }

    [Fact]
    public void EmbeddedChannelHoldsWhatTheReleaseToolMakes() {
        string release = Path.Combine(Repository(), "build", "release");
        byte[] embedded = StartTests.Call<byte[]>(typeof(Launcher), "Resource", "domino-channel.json");
        Assert.Equal(File.ReadAllBytes(Path.Combine(release, "embedded-channel.json")), embedded);
        Feed feed = Feed.Read(embedded, StartTests.Resource("channel-public.xml"));
        // Each core part and each patch part of the second build must match its file in
        // build/release in both size and SHA-256.
        foreach (Package package in feed.core.Concat(feed.builds[1].PatchPackages)) {
            string path = Path.Combine(release, package.name);
            Assert.Equal(package.size, new FileInfo(path).Length);
            Assert.Equal(package.sha256, Files.Hash(path));
        }
    }
}
