/*
 * Reads and writes the game's video and option files through a settings dialog, records operation
 * errors, replaces the launcher executable with a signed newer build, and queues
 * install-completion reports for upload. GameSettings.Read captures both settings files as text,
 * GameSettingsDialog edits that snapshot, and GameSettings.Save writes changes only if neither
 * file has changed since it was read. Self-update is split across two processes: the running
 * launcher downloads the update and starts it with a helper flag, and that helper waits for the
 * old process to exit before swapping files. Install statistics move through three stages: a
 * pending marker per game folder, then a JSON report, then an HTTPS upload.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using CalteLor;

static class LauncherErrorReport {
    /// <summary>
    /// Builds the report text first, so the caller gets it back even when saving fails. The out
    /// parameter stays null unless the whole write succeeds.
    /// </summary>
    internal static string Save(string directory, string version, string phase, string root, Exception error, out string file) {
        string text = "Co-Op DE " + version + Environment.NewLine +
            DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + Environment.NewLine +
            "Этап: " + phase + Environment.NewLine +
            "Папка: " + root + Environment.NewLine + Environment.NewLine + error;
        // Set before the try block so that a caught IO or access error leaves it null, which tells
        // the caller no log file exists.
        file = null;
        try {
            string logs = Files.Under(directory, "logs");
            Files.NoLinks(logs, null);
            Directory.CreateDirectory(logs);
            string path = Files.Under(logs, "operation-error-" +
                Guid.NewGuid().ToString("N") + ".txt");
            Files.NoLinks(path, null);
            // A random GUID name plus CreateNew means the report never overwrites an earlier log.
            // CreateNew throws an IOException if the name is somehow taken, and the catch below
            // handles that.
            using (FileStream stream = new FileStream(path, FileMode.CreateNew,
                FileAccess.Write, FileShare.Read)) {
                byte[] bytes = Files.Utf8.GetBytes(text);
                stream.Write(bytes, 0, bytes.Length);
                // Flush(true) asks the OS to push the bytes to disk, so the log survives an
                // immediate crash or exit after this call.
                stream.Flush(true);
            }
            file = path;
        } catch (IOException) {
        } catch (UnauthorizedAccessException) {
        }
        // Only IO and access errors are swallowed here; any other exception propagates without
        // returning the text.
        return text;
    }
}

/// <summary>
/// Holds one snapshot of the video and option files plus the parsed values, so Save can detect
/// outside edits and write back only what changed.
/// </summary>
sealed class GameSettings {
    /// <summary>
    /// This single-byte encoding maps each byte to exactly one char and back, so unknown bytes and
    /// non-ASCII comments survive a read-edit-write round trip unchanged.
    /// </summary>
    static readonly Encoding Bytes = Encoding.GetEncoding(28591);
    static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
    /// <summary>
    /// Captures the body of the [mcm] section, case-insensitively, up to the next line starting
    /// with '[' or the end of text. The optional three-char prefix is a UTF-8 byte order mark as it
    /// appears when the file is read byte by byte.
    /// </summary>
    static readonly Regex McmSection = new Regex(
        @"(?im)^(?:\u00ef\u00bb\u00bf)?[ \t]*\[mcm\][ \t]*\r?\n(?<body>[\s\S]*?)(?=^[ \t]*\[|\z)");
    internal const string OptionPath = "GAMMA/mods/Complete - Community Expansion Compatibility/gamedata/configs/axr_options.ltx";
    internal const string VramKey = "complete_vram4/general/enabled";
    const string VideoPath = "Anomaly/appdata/user.ltx";
    static readonly string[] Keys = { "r__detail_density", "r__detail_radius", "r__geometry_lod",
        "r__tf_aniso", "r2_water_reflections", "r3_dynamic_wet_surfaces" };
    /// <summary>
    /// Each row lines up with Keys by index. Dialog preset indices 1 to 4 select rows 0 to 3, and
    /// index 0 means no preset keys are written.
    /// </summary>
    static readonly string[][] Presets = {
        new[] { "0.25", "65", "0.75", "4", "off", "off" },
        new[] { "0.35", "90", "1.0", "8", "off", "on" },
        new[] { "0.5", "120", "1.5", "16", "on", "on" },
        new[] { "0.7", "150", "2.0", "16", "on", "on" }
    };
    internal string ScreenMode, Resolution, VSync, FrameLimit, Effects, Music;
    internal bool Vram;
    string root;
    string video;
    string options;

    /// <summary>
    /// Fails with an IOException if either file is missing or too large. Missing keys fall back to
    /// the defaults given here rather than failing.
    /// </summary>
    internal static GameSettings Read(string root) {
        string userPath = Files.Under(root, VideoPath);
        string optionsPath = Files.Under(root, OptionPath);
        string user = ReadText(userPath);
        string options = ReadText(optionsPath);
        // If no [mcm] section exists, the body is empty, so Vram reads as false.
        string section = McmSection.Match(options).Groups["body"].Value;
        return new GameSettings {
            root = root,
            video = user,
            options = options,
            ScreenMode = Value(user, "rs_screenmode", "fullscreen"),
            Resolution = Value(user, "vid_mode", "1920x1080"),
            VSync = Value(user, "rs_v_sync", "off"),
            FrameLimit = Value(user, "r__framelimit", "0"),
            Effects = Value(user, "snd_volume_eff", "1"),
            Music = Value(user, "snd_volume_music", "1"),
            Vram = Regex.IsMatch(section, @"(?im)^[ \t]*" + VramKey + @"[ \t]*=[ \t]*(?:true|on|1)[ \t]*(?:;[^\r\n]*)?\r?$")
        };
    }

    static string ReadText(string path) {
        Files.NoLinks(path, null);
        FileInfo info = new FileInfo(path);
        // 8388608 bytes is an 8 MiB cap. Both a missing file and a larger one produce the same
        // error.
        if (!info.Exists || info.Length > 8388608) throw new IOException("Не удалось прочитать настройки игры: " + info.Name);
        return Bytes.GetString(File.ReadAllBytes(path));
    }

    /// <summary>
    /// If the key appears on several lines, the last match wins, because each match overwrites
    /// value. Text after ';' is treated as a comment and dropped.
    /// </summary>
    static string Value(string text, string key, string fallback) {
        string value = fallback;
        foreach (Match match in Regex.Matches(text, @"(?m)^[ \t]*" + key + @"[ \t]+([^\r\n;]+)"))
            value = match.Groups[1].Value.Trim();
        return value;
    }

    /// <summary>
    /// Each argument is compared with the value read earlier, and only differing ones are validated
    /// and written. This keeps untouched lines byte-identical even if their stored form is unusual.
    /// </summary>
    internal void Save(int preset, string mode, string resolution, string vsync,
        string fps, string effects, string music, bool vram) {
        // Presets.Length is 4, so valid presets are 0 to 4. The VRAM profile may only be combined
        // with preset 0, which the dialog enforces by disabling the preset box.
        if (preset < 0 || preset > Presets.Length || (vram && preset != 0))
            throw new ArgumentException("Недоступный пресет графики.");
        Dictionary<string, string> changes = new Dictionary<string, string>();
        if (mode != ScreenMode) {
            if (mode != "fullscreen" && mode != "borderless" && mode != "windowed")
                throw new ArgumentException("Неверный режим экрана.");
            changes["rs_screenmode"] = mode;
        }
        if (resolution != Resolution) {
            if (!Regex.IsMatch(resolution, @"\A[1-9]\d{2,3}x[1-9]\d{2,3}\z"))
                throw new ArgumentException("Неверное разрешение.");
            changes["vid_mode"] = resolution;
        }
        if (vsync != VSync) {
            if (vsync != "on" && vsync != "off") throw new ArgumentException("Неверное значение VSync.");
            changes["rs_v_sync"] = vsync;
        }
        int limit;
        if (fps != FrameLimit) {
            // NumberStyles.None rejects signs, spaces and decimal points. For example, "0" passes
            // as unlimited, "144" passes, "20" and "-60" fail.
            if (!int.TryParse(fps, NumberStyles.None, Invariant, out limit) ||
                (limit != 0 && (limit < 30 || limit > 500)))
                throw new ArgumentException("Лимит кадров должен быть от 30 до 500 или 0.");
            changes["r__framelimit"] = fps;
        }
        AddVolume(changes, "snd_volume_eff", Effects, effects);
        AddVolume(changes, "snd_volume_music", Music, music);
        // Preset keys are added after the individual fields and overwrite any earlier entry that
        // shares a key. In practice the two sets of keys are disjoint.
        if (preset != 0) for (int i = 0; i < Keys.Length; i++) changes[Keys[i]] = Presets[preset - 1][i];
        string updatedVideo = video;
        foreach (KeyValuePair<string, string> change in changes)
            updatedVideo = WriteCommand(updatedVideo, change.Key, change.Value);
        // The option file is rewritten only when the VRAM choice actually changed. Otherwise its
        // text stays identical and no write happens below.
        string updatedOptions = vram == Vram ? options : WriteVram(options, vram);
        string videoPath = Files.Under(root, VideoPath);
        string optionsPath = Files.Under(root, OptionPath);
        // This is an optimistic concurrency check. Both files are read again and compared with the
        // snapshot, so edits made by the game or by hand since Read are never overwritten.
        if (ReadText(videoPath) != video || ReadText(optionsPath) != options)
            throw new IOException("Настройки изменились. Открой окно заново.");
        // Video is written first. If the options write then fails, the catch block below undoes
        // the video write so the two files stay consistent.
        if (updatedVideo != video) Files.AtomicWrite(videoPath, Bytes.GetBytes(updatedVideo));
        try {
            if (updatedOptions != options) Files.AtomicWrite(optionsPath, Bytes.GetBytes(updatedOptions));
        } catch {
            // The video file is restored only if it still holds exactly what was just written, so
            // a change made by someone else in between is left alone. The original exception is
            // rethrown either way.
            if (updatedVideo != video && ReadText(videoPath) == updatedVideo)
                Files.AtomicWrite(videoPath, Bytes.GetBytes(video));
            throw;
        }
    }

    static void AddVolume(Dictionary<string, string> changes, string key, string old, string value) {
        if (old == value) return;
        decimal volume;
        // AllowDecimalPoint rejects signs, exponents and whitespace. For example, "0.75" is
        // accepted and "1.5" fails the range check.
        if (!decimal.TryParse(value, NumberStyles.AllowDecimalPoint, Invariant, out volume) ||
            volume < 0m || volume > 1.0m)
            throw new ArgumentException("Неверная громкость.");
        changes[key] = value;
    }

    /// <summary>
    /// Appended lines follow the file's own newline style. A file with any CRLF is treated as CRLF
    /// throughout.
    /// </summary>
    static string Newline(string text) {
        return text.Contains("\r\n") ? "\r\n" : "\n";
    }

    /// <summary>
    /// Replaces every line that sets the key, not just the first, so later duplicates cannot
    /// override the new value. If no line matches, the key is appended at the end.
    /// </summary>
    static string WriteCommand(string text, string key, string value) {
        Regex exact = new Regex(@"(?m)^([ \t]*" + key + @"[ \t]+)[^\r\n;]*(;[^\r\n]*)?");
        if (exact.IsMatch(text))
            return exact.Replace(text, delegate(Match match) {
                // The value part also consumed any spaces before ';', so a single space is put
                // back. For example, "rs_v_sync off ; note" becomes "rs_v_sync on ; note".
                return match.Groups[1].Value + value + (match.Groups[2].Success ? " " + match.Groups[2].Value : "");
            });
        string newline = Newline(text);
        // Trailing newlines are trimmed first, so repeated appends never leave blank lines behind.
        return text.TrimEnd('\r', '\n') + newline + key + " " + value + newline;
    }

    /// <summary>
    /// Three cases: with no [mcm] section, one is appended; with a section, existing VRAM lines are
    /// replaced; otherwise the flag is inserted as the first line of the section body.
    /// </summary>
    static string WriteVram(string text, bool enabled) {
        Match section = McmSection.Match(text);
        string flag = VramKey + " = " + (enabled ? "true" : "false");
        string newline = Newline(text);
        if (!section.Success)
            return text.TrimEnd('\r', '\n') + newline + "[mcm]" + newline + flag + newline;
        Group group = section.Groups["body"];
        Regex exact = new Regex(@"(?m)^[ \t]*" + VramKey + @"[ \t]*=[^\r\n]*");
        string body = exact.IsMatch(group.Value) ? exact.Replace(group.Value, flag) : flag + newline + group.Value;
        // The new body is spliced in by index, so text before and after the section is untouched.
        return text.Substring(0, group.Index) + body + text.Substring(group.Index + group.Length);
    }
}

/// <summary>
/// A modal editor over one GameSettings snapshot. On a successful Save it sets DialogResult to OK;
/// on failure it shows the exception message in the result label and stays open.
/// </summary>
sealed class GameSettingsDialog : Form {
    static readonly Color Surface = Launcher.Surface;
    static readonly Color PanelColor = Launcher.PanelColor;
    static readonly Color Ink = Launcher.Ink;
    static readonly Color Muted = Launcher.Muted;
    static readonly Color Amber = Launcher.Amber;
    static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    /// <summary>
    /// Pairs a visible label with the stored setting value. ToString returns the label so the combo
    /// boxes display it.
    /// </summary>
    sealed class Choice {
        internal string Label, Value;
        public override string ToString() { return Label; }
    }

    readonly ComboBox preset, mode, resolution, fps;
    readonly CheckBox vram, sync;
    readonly TrackBar effects, music;
    readonly Panel video = new Panel();
    readonly Panel audio = new Panel();
    readonly Label result;

    internal GameSettingsDialog(GameSettings current) {
        Text = "Настройки игры"; StartPosition = FormStartPosition.CenterParent;
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
        ClientSize = new Size(540, 389); AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 10);
        BackColor = Surface; ForeColor = Ink;
        Button videoTab = Button("Видео", 20, 17, 118), audioTab = Button("Звук", 145, 17, 118);
        Controls.AddRange(new Control[] { videoTab, audioTab, video, audio });
        video.SetBounds(20, 62, 500, 229); audio.Bounds = video.Bounds;
        video.BackColor = audio.BackColor = PanelColor;
        videoTab.Click += delegate { SelectTab(true, videoTab, audioTab); };
        audioTab.Click += delegate { SelectTab(false, videoTab, audioTab); };
        SelectTab(true, videoTab, audioTab);
        mode = Combo(video, "Режим экрана", 13);
        AddValue(mode, "Полноэкранный", "fullscreen"); AddValue(mode, "Оконный без рамки", "borderless");
        // Calling SelectValue right after filling the list means a stored value that isn't listed
        // still appears as its own extra item, rather than being replaced.
        AddValue(mode, "Оконный", "windowed"); SelectValue(mode, current.ScreenMode);
        resolution = Combo(video, "Разрешение", 47);
        foreach (string value in new[] { "1280x720", "1600x900", "1920x1080", "2560x1440", "3440x1440", "3840x2160" })
            AddValue(resolution, value, value);
        SelectValue(resolution, current.Resolution);
        preset = Combo(video, "Пресет графики", 81);
        // The item order must match GameSettings.Presets: index 0 is custom, and indices 1 to 4
        // map to preset rows 0 to 3.
        preset.Items.AddRange(new object[] { "Кастомные (из игры)", "Низкие", "Средние", "Высокие", "Ультра" });
        preset.SelectedIndex = 0;
        fps = Combo(video, "Лимит кадров", 115);
        AddValue(fps, "Без ограничения", "0");
        foreach (string value in new[] { "30", "40", "60", "90", "120", "144", "165", "240" })
            AddValue(fps, value, value);
        SelectValue(fps, current.FrameLimit);
        sync = Check(video, "Вертикальная синхронизация", 151, current.VSync == "on");
        vram = Check(video, "Профиль для 4 ГБ видеопамяти", 181, current.Vram);
        // Checking VRAM resets the preset to custom and locks the box, matching Save's rule that
        // rejects any other preset with VRAM.
        vram.CheckedChanged += delegate {
            if (vram.Checked) preset.SelectedIndex = 0;
            preset.Enabled = !vram.Checked;
            ShowPresetNote();
        };
        preset.Enabled = !vram.Checked;
        effects = Volume(audio, "Эффекты", 30, current.Effects);
        music = Volume(audio, "Музыка", 109, current.Music);
        // Starting positions are recorded so that an untouched slider passes the original text
        // back unchanged. Otherwise rounding, such as 0.755 shown as 76, would turn into a write.
        int initialEffects = effects.Value, initialMusic = music.Value;
        result = new Label { ForeColor = Muted, Bounds = new Rectangle(23, 302, 490, 33) };
        Controls.Add(result);
        ShowPresetNote();
        Button apply = Button("Применить", 392, 341, 128);
        apply.BackColor = Amber; apply.ForeColor = Surface;
        Button cancel = Button("Отмена", 268, 341, 115);
        cancel.DialogResult = DialogResult.Cancel;
        Controls.AddRange(new Control[] { apply, cancel });
        CancelButton = cancel;
        // Game.RequireClosed runs before any write. An exception from it or from Save lands in the
        // result label and leaves the dialog open.
        apply.Click += delegate {
            try {
                Game.RequireClosed();
                // An unchanged checkbox returns the stored text as-is, so an unusual stored value
                // does not count as a change.
                string nextSync = sync.Checked == (current.VSync == "on")
                    ? current.VSync : sync.Checked ? "on" : "off";
                string nextEffects = effects.Value == initialEffects
                    ? current.Effects : ((decimal)effects.Value / 100).ToString(Invariant);
                string nextMusic = music.Value == initialMusic
                    ? current.Music : ((decimal)music.Value / 100).ToString(Invariant);
                current.Save(preset.SelectedIndex, SelectedValue(mode), SelectedValue(resolution),
                    nextSync, SelectedValue(fps), nextEffects, nextMusic, vram.Checked);
                DialogResult = DialogResult.OK;
            } catch (Exception ex) { result.Text = ex.Message; }
        };
    }

    void ShowPresetNote() {
        result.Text = vram.Checked
            ? "Профиль текстур включится при запуске игры."
            : "После применения новые параметры станут кастомными.";
    }

    void SelectTab(bool showVideo, Button videoTab, Button audioTab) {
        video.Visible = showVideo; audio.Visible = !showVideo;
        videoTab.ForeColor = showVideo ? Amber : Ink;
        audioTab.ForeColor = showVideo ? Ink : Amber;
    }

    static Button Button(string text, int x, int y, int width) {
        Button button = new Button();
        button.Text = text; button.Bounds = new Rectangle(x, y, width, 34);
        button.BackColor = PanelColor; button.ForeColor = Ink; button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderColor = Launcher.Edge;
        button.FlatAppearance.MouseOverBackColor = Launcher.Hover;
        return button;
    }

    static ComboBox Combo(Panel panel, string label, int y) {
        panel.Controls.Add(new Label { Text = label, Bounds = new Rectangle(12, y + 4, 233, 24) });
        ComboBox combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat,
            DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = 20,
            BackColor = Surface, ForeColor = Ink, Bounds = new Rectangle(247, y, 237, 27) };
        // Owner drawing paints a selected row with the hover color and draws disabled boxes, such
        // as the locked preset box, in the muted color.
        combo.DrawItem += delegate(object sender, DrawItemEventArgs args) {
            bool selected = (args.State & DrawItemState.Selected) != 0;
            using (SolidBrush brush = new SolidBrush(selected ? Launcher.Hover : Surface))
                args.Graphics.FillRectangle(brush, args.Bounds);
            if (args.Index >= 0) TextRenderer.DrawText(args.Graphics,
                combo.Items[args.Index].ToString(), combo.Font, args.Bounds,
                combo.Enabled ? Ink : Muted,
                TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
        };
        panel.Controls.Add(combo);
        return combo;
    }

    static void AddValue(ComboBox combo, string label, string value) {
        combo.Items.Add(new Choice { Label = label, Value = value });
    }

    static string SelectedValue(ComboBox combo) { return ((Choice)combo.SelectedItem).Value; }

    /// <summary>
    /// If the value is missing from the list, it is appended with itself as the label and selected,
    /// so SelectedValue later returns it unchanged.
    /// </summary>
    static void SelectValue(ComboBox combo, string value) {
        foreach (Choice item in combo.Items)
            if (item.Value == value) { combo.SelectedItem = item; return; }
        AddValue(combo, value, value); combo.SelectedIndex = combo.Items.Count - 1;
    }

    static CheckBox Check(Panel panel, string text, int y, bool state) {
        CheckBox box = new CheckBox { Text = text, Checked = state, ForeColor = Ink,
            Bounds = new Rectangle(12, y, 468, 24) };
        panel.Controls.Add(box);
        return box;
    }

    /// <summary>
    /// The slider works in whole percent from 0 to 100, and the label next to it tracks the slider
    /// value.
    /// </summary>
    static TrackBar Volume(Panel panel, string name, int y, string setting) {
        Label label = new Label { Bounds = new Rectangle(13, y, 465, 26) };
        // Unparseable text falls back to full volume. For example, "abc" gives 1, shown as 100%.
        decimal parsed; if (!decimal.TryParse(setting, NumberStyles.Float, Invariant, out parsed)) parsed = 1;
        // Values are clamped to 0 to 1 before rounding. For example, "0.755" gives 76, and "1.5"
        // gives 100.
        int percent = (int)Math.Round(100 * Math.Max(0m, Math.Min(1m, parsed)));
        TrackBar slider = new TrackBar { Minimum = 0, Maximum = 100, TickStyle = TickStyle.None,
            Value = percent, Bounds = new Rectangle(8, y + 29, 481, 36) };
        label.Text = name + "  " + percent + "%";
        slider.ValueChanged += delegate { label.Text = name + "  " + slider.Value + "%"; };
        panel.Controls.AddRange(new Control[] { label, slider });
        return slider;
    }
}

/// <summary>
/// The running launcher calls Start. The downloaded copy, started with ApplyFlag, runs RunHelper
/// and swaps itself into place. On failure, the old launcher is restarted with SkipFlag.
/// </summary>
static class LauncherSelfUpdate {
    internal const string ApplyFlag = "--apply-launcher-update";
    internal const string SkipFlag = "--skip-launcher-update";
    const string Product = "S.T.A.L.K.E.R. GAMMA COOP DE";

    internal static bool Available(LauncherRelease release, Version current) {
        // new Version throws on a malformed version string, so a bad release entry surfaces as an
        // exception rather than a false result.
        return release != null && new Version(release.version) > current;
    }

    /// <summary>
    /// Caching by the package's sha256 value keeps different builds in separate folders, so a stale
    /// download is never reused for a new release.
    /// </summary>
    static string CachedPath(string data, Package package) {
        return Files.Under(data, "self-update/" + package.sha256 + "/CalteLor.exe");
    }

    /// <summary>
    /// Download, then verify, then a cancellation check, and only then launch the helper.
    /// Cancelling after the download but before the launch leaves the running launcher untouched.
    /// </summary>
    internal static void Start(string data, string target, LauncherRelease release,
        CancellationToken token, DownloadSpeedLimit speedLimit = null) {
        string path = CachedPath(data, release.package);
        Files.NoLinks(path, null);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        DownloadSource.Fetch(release.package, path, delegate(long progress) { }, token, null, speedLimit, null, null);
        Verify(path, release);
        token.ThrowIfCancellationRequested();
        // The helper receives this process id and the quoted target path. RunHelper expects
        // exactly three arguments, with the id second and the path third.
        using (Process current = Process.GetCurrentProcess())
            Launch(path, ApplyFlag + " " + current.Id + " \"" + target + "\"");
    }

    /// <summary>
    /// Removes the cached download only once the running version equals the release version, which
    /// means the update has already been applied.
    /// </summary>
    internal static void CleanInstalled(string data, LauncherRelease release, Version current) {
        if (release == null || release.version != current.ToString()) return;
        string path = CachedPath(data, release.package);
        try { Files.NoLinks(path, null); File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    internal static void RunHelper(string[] args, string self, string data, string publicKey) {
        int parentId;
        // args[0] is the apply flag itself, args[1] is the parent process id, and args[2] is the
        // launcher path to replace.
        if (args.Length != 3 || !int.TryParse(args[1], out parentId) || parentId <= 0)
            throw new ArgumentException("Неверный запуск обновления лаунчера.");
        string channelPath = Files.Under(data, "last-channel.json");
        Files.NoLinks(channelPath, null);
        // The signed channel file is limited to Feed.MaxBytes (256 KiB).
        if (!File.Exists(channelPath) || new FileInfo(channelPath).Length > Feed.MaxBytes)
            throw new IOException("Не найден подписанный канал обновления лаунчера.");
        LauncherRelease release = Feed.Read(File.ReadAllBytes(channelPath), publicKey).launcher;
        // The helper first checks that its own file matches the signed release, so it will only
        // install a build that matches the channel.
        Verify(self, release);
        string target = Path.GetFullPath(args[2]);
        // Refusing target equal to self stops the helper from replacing the very file it is
        // running from.
        if (String.Equals(target, self, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Неверный файл обновления.");
        // Waiting must finish before Replace, because the target executable cannot be swapped
        // while the old launcher still has it open.
        WaitForParent(parentId, target);
        try {
            Replace(target, self, release, delegate(string path) {
                Launch(path, "");
            });
        } catch (Exception error) {
            RecordFailure(data, error);
            LauncherVersion(target);
            Launch(target, SkipFlag);
        }
    }

    /// <summary>
    /// If the process id no longer exists or has exited, this returns at once. It throws if the id
    /// now belongs to a different executable, or if the process is still running after 30 seconds.
    /// </summary>
    static void WaitForParent(int pid, string target) {
        Process current;
        try {
            current = Process.GetProcessById(pid);
        } catch (ArgumentException) {
            return;
        }
        using (current) {
            if (current.HasExited) return;
            try {
                if (!String.Equals(current.MainModule.FileName, target, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("Процесс обновления не соответствует файлу лаунчера.");
            } catch (InvalidOperationException) {
                if (current.HasExited) return;
                throw;
            }
            if (!current.WaitForExit(30000)) throw new IOException("Лаунчер не закрылся для обновления.");
        }
    }

    /// <summary>
    /// Before touching the target, this verifies the candidate and confirms that the target is an
    /// older launcher version. The launch callback runs after the swap.
    /// </summary>
    internal static void Replace(string target, string candidate,
        LauncherRelease release, Action<string> launch) {
        Verify(candidate, release);
        if (!Available(release, LauncherVersion(target)))
            throw new IOException("Лаунчер уже обновлён.");
        // A fresh GUID suffix keeps the .new and .bak names unique, so an interrupted earlier
        // attempt cannot collide with this one.
        string suffix = "." + Guid.NewGuid().ToString("N");
        string replacement = target + suffix + ".new";
        string backup = target + suffix + ".bak";
        try {
            File.Copy(candidate, replacement);
            Verify(replacement, release);
            // The copy is verified again after copying, so File.Replace only installs bytes that
            // match the signed size, hash and version.
            File.Replace(replacement, target, backup);
            try {
                launch(target);
            } catch {
                // If the new launcher fails to start, the backup is swapped back in and the
                // exception is rethrown. The finally block still removes the leftover .new copy.
                File.Replace(backup, target, null);
                throw;
            }
            TryDelete(backup);
        } finally { TryDelete(replacement); }
    }

    /// <summary>
    /// A file passes only if its size, hash and assembly version all equal the signed release
    /// entry. A null release always fails.
    /// </summary>
    static void Verify(string path, LauncherRelease release) {
        Files.NoLinks(path, null);
        if (release == null || new FileInfo(path).Length != release.package.size ||
            Files.Hash(path) != release.package.sha256 || LauncherVersion(path).ToString() != release.version)
            throw new InvalidDataException("Файл лаунчера отличается от подписанного выпуска.");
    }

    /// <summary>
    /// Both the assembly name and the file's product name must match before the version is trusted.
    /// Otherwise an arbitrary executable could pass as a launcher.
    /// </summary>
    static Version LauncherVersion(string path) {
        Files.NoLinks(path, null);
        AssemblyName assembly = AssemblyName.GetAssemblyName(path);
        if (assembly.Name != "CalteLor" || FileVersionInfo.GetVersionInfo(path).ProductName != Product)
            throw new InvalidDataException("Выбранный файл не является лаунчером Domino.");
        return assembly.Version;
    }

    /// <summary>
    /// UseShellExecute is false and the working directory is the executable's folder, so relative
    /// paths in the launched launcher resolve next to it.
    /// </summary>
    static void Launch(string path, string arguments) {
        using (Process process = Process.Start(new ProcessStartInfo(path, arguments) {
            UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(path) }))
            if (process == null) throw new IOException("Не удалось открыть лаунчер.");
    }

    static void TryDelete(string path) {
        try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    static void RecordFailure(string data, Exception error) {
        try {
            File.AppendAllText(Files.Under(data, "launcher-update.log"),
                DateTime.Now + " " + error.Message + Environment.NewLine);
        } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}

/// <summary>
/// Reports reach the server only once per install. Begin leaves a pending marker, Complete turns it
/// into a JSON report, and Flush uploads reports and deletes each one that was accepted.
/// </summary>
sealed class InstallStatistics {
    readonly string folder;
    readonly Uri endpoint;
    readonly Func<Uri, byte[], bool> send;
    /// <summary>
    /// Used as a 0/1 lock through Interlocked, so overlapping Flush calls return at once instead of
    /// sending the same report twice.
    /// </summary>
    int flushing;

    /// <summary>
    /// Only an HTTPS address on the default port with exactly the /install-completed path, and no
    /// user info, query or fragment, is accepted. Anything else throws.
    /// </summary>
    internal InstallStatistics(string data, string address,
        Func<Uri, byte[], bool> transport = null) {
        if (!Uri.TryCreate(address, UriKind.Absolute, out endpoint) ||
            endpoint.Scheme != Uri.UriSchemeHttps || !endpoint.IsDefaultPort ||
            endpoint.UserInfo.Length != 0 || endpoint.Query.Length != 0 ||
            endpoint.Fragment.Length != 0 || endpoint.AbsolutePath != "/install-completed")
            throw new ArgumentException("Invalid installation statistics endpoint", "address");
        folder = Files.Under(data, "install-statistics");
        send = transport ?? Send;
    }

    string Pending(string root) {
        // The full path is trimmed of a trailing separator and upper-cased, so "C:\Game\" and
        // "c:\game" map to the same pending file.
        string key = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar).ToUpperInvariant();
        return Files.Under(folder, "pending-" + Files.Hash(Files.Utf8.GetBytes(key)) + ".txt");
    }

    internal void Begin(string root) {
        try {
            string pending = Pending(root);
            Files.NoLinks(pending, null);
            // An existing marker is kept, so calling Begin again for the same folder keeps its
            // original install id.
            if (!File.Exists(pending)) Files.AtomicWrite(pending, Files.Utf8.GetBytes(Guid.NewGuid().ToString("D")));
        } catch (IOException) { } catch (InvalidDataException) { } catch (UnauthorizedAccessException) { }
    }

    internal void Complete(string root, string version) {
        try {
            string pending = Pending(root);
            Files.NoLinks(pending, null);
            // 36 is the exact length of a "D"-format GUID: 32 hex digits plus 4 hyphens. Any other
            // length is ignored.
            if (!File.Exists(pending) || new FileInfo(pending).Length != 36) return;
            Guid installId;
            if (!Guid.TryParseExact(Encoding.ASCII.GetString(File.ReadAllBytes(pending)), "D", out installId)) return;
            string report = Files.Under(folder, installId.ToString("D") + ".json");
            // The report is written before the marker is deleted, so a crash in between leaves the
            // marker in place and never loses the report.
            Files.AtomicWrite(report, Files.Utf8.GetBytes(Feed.Json.Serialize(
                new { installId = installId.ToString("D"), version = version })));
            File.Delete(pending);
        } catch (IOException) { } catch (InvalidDataException) { } catch (UnauthorizedAccessException) { }
    }

    internal void Flush() {
        // Exchange returns the previous value. A nonzero result means another Flush is already
        // running.
        if (Interlocked.Exchange(ref flushing, 1) != 0) return;
        try {
            Files.NoLinks(folder, null);
            if (!Directory.Exists(folder)) return;
            Guid id;
            foreach (string file in Directory.EnumerateFiles(folder, "*.json")) {
                Files.NoLinks(file, null);
                // Only files named as a GUID and at most 256 bytes are sent. Other files are
                // skipped and left in place.
                if (!Guid.TryParseExact(Path.GetFileNameWithoutExtension(file), "D", out id)
                    || new FileInfo(file).Length > 256) continue;
                // A rejected send stops the loop and keeps the file for the next Flush. A network
                // exception ends the loop the same way, through the WebException catch.
                if (!send(endpoint, File.ReadAllBytes(file))) break;
                File.Delete(file);
            }
        } catch (IOException) { } catch (InvalidDataException) { } catch (UnauthorizedAccessException) {
        } catch (WebException error) { if (error.Response != null) error.Response.Dispose(); }
        finally { Interlocked.Exchange(ref flushing, 0); }
    }

    /// <summary>
    /// Sends a POST with 5-second timeouts and no redirects. Only a 204 No Content response counts
    /// as success.
    /// </summary>
    static bool Send(Uri endpoint, byte[] body) {
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(endpoint);
        request.Method = "POST"; request.ContentType = "application/json";
        request.ContentLength = body.Length; request.Timeout = 5000;
        request.ReadWriteTimeout = 5000; request.AllowAutoRedirect = false;
        using (Stream stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
        using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            return response.StatusCode == HttpStatusCode.NoContent;
    }
}

/// <summary>
/// Public read/write properties let a serializer fill this class. The lowercase names are the exact
/// keys it reads and writes.
/// </summary>
sealed class LauncherSettings { public string root { get; set; } public string source { get; set; } public string incompleteRoot { get; set; } public decimal downloadLimitMb { get; set; } }
