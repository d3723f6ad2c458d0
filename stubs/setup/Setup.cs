// Stand-in for the game's setup programs (the core setup GAMMA-COOP-Install.exe and the patch
// setups GAMMA-COOP-Update-<version>.exe), which are outside this program. One build serves every
// setup name. It takes the /DIR= and /LOG= arguments that Game.RunSetup passes, extracts its
// payload (a zip split over the volumes beside it, <setup name>-1.bin, -2.bin …) into /DIR, writes
// the log lines that InnoInstallProgress counts and exits 0. The core setup registers
// InstallLocation under the uninstall key that Game.RegisteredRoot reads. On a failure it writes a
// one-line report into <DIR>/.domino-update/errors/ and exits 1.
using System;
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Threading;

static class Setup {
    const string CoreUninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{7E56139B-926D-43E3-A9F0-729A6B019432}_is1";

    static int Main(string[] args) {
        string dir = null, log = null;
        foreach (string arg in args) {
            if (arg.StartsWith("/DIR=", StringComparison.OrdinalIgnoreCase)) dir = arg.Substring(5).Trim('"');
            else if (arg.StartsWith("/LOG=", StringComparison.OrdinalIgnoreCase)) log = arg.Substring(5).Trim('"');
        }
        if (dir == null) return 2;
        try {
            using (StreamWriter writer = log == null ? StreamWriter.Null : new StreamWriter(log, true)) {
                writer.AutoFlush = true;
                string self = typeof(Setup).Assembly.Location;
                string name = Path.GetFileNameWithoutExtension(self);
                MemoryStream payload = new MemoryStream();
                for (int volume = 1; File.Exists(Volume(self, name, volume)); volume++)
                    using (FileStream part = File.OpenRead(Volume(self, name, volume))) part.CopyTo(payload);
                if (payload.Length == 0) throw new IOException("Не найдены части установки " + name + "-1.bin.");
                Write(writer, "Setup stand-in " + name + ", destination: " + dir);
                payload.Position = 0;
                using (ZipArchive zip = new ZipArchive(payload, ZipArchiveMode.Read)) {
                    foreach (ZipArchiveEntry entry in zip.Entries) {
                        if (entry.FullName.EndsWith("/")) continue;
                        string path = Path.Combine(dir, entry.FullName);
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                        entry.ExtractToFile(path, true);
                        Write(writer, "Dest filename: " + path);
                        Write(writer, "   Successfully installed the file.");
                    }
                }
                Write(writer, "   Installation process succeeded.");
                // The post-install step: registration for the core setup, then a short wait in
                // which the launcher shows the stage time.
                if (name == "GAMMA-COOP-Install") {
                    Match drive = Regex.Match(dir, @"[A-Za-z]:\\.*\z");
                    using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(CoreUninstall))
                        key.SetValue("InstallLocation", drive.Success ? drive.Value : dir);
                }
                Thread.Sleep(1500);
                Write(writer, "Log closed.");
            }
            return 0;
        } catch (Exception exception) {
            try {
                string errors = Path.Combine(dir, ".domino-update", "errors");
                Directory.CreateDirectory(errors);
                File.WriteAllText(Path.Combine(errors, DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff") + ".txt"),
                    exception.Message.Replace('\n', ' ') + Environment.NewLine);
            } catch (Exception) { }
            return 1;
        }
    }

    static string Volume(string self, string name, int number) {
        return Path.Combine(Path.GetDirectoryName(self), name + "-" + number + ".bin");
    }

    static void Write(StreamWriter writer, string text) {
        writer.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture) + "   " + text.TrimStart());
    }
}
