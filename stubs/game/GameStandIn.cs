// Stand-in for the game's three launch programs, a host this machine lacks. The release tool
// places the same build as GAMMA-COOP-QuickStart.exe, GAMMA/ModOrganizer.exe and
// Anomaly/bin/AnomalyDX11AVX.exe; each acts by its own name. The start program starts Mod
// Organizer, which starts the game program; the game program stays running a while. Each step
// appends a line to Anomaly/appdata/quickstart-log.txt.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

static class GameStandIn {
    static int Main(string[] args) {
        string self = typeof(GameStandIn).Assembly.Location;
        string name = Path.GetFileNameWithoutExtension(self), folder = Path.GetDirectoryName(self);
        string root = name == "GAMMA-COOP-QuickStart" ? folder : name == "ModOrganizer"
            ? Path.GetDirectoryName(folder) : Path.GetDirectoryName(Path.GetDirectoryName(folder));
        string log = Path.Combine(root, "Anomaly", "appdata", "quickstart-log.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(log));
        File.AppendAllText(log, DateTime.Now.ToString("s") + " " + name + " " + string.Join(" ", args) + Environment.NewLine);
        string next = name == "GAMMA-COOP-QuickStart" ? Path.Combine(root, "GAMMA", "ModOrganizer.exe")
            : name == "ModOrganizer" ? Path.Combine(root, "Anomaly", "bin", "AnomalyDX11AVX.exe") : null;
        if (next == null) { Thread.Sleep(TimeSpan.FromSeconds(20)); return 0; }
        using (Process child = Process.Start(new ProcessStartInfo(next) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(next) }))
            if (name == "ModOrganizer") child.WaitForExit();
        return 0;
    }
}
