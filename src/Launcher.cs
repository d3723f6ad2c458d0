/*
 * Runs a borderless WinForms launcher that installs, updates, verifies and starts a game build
 * described by a signed release feed. Main either hands off to the self-update helper or takes a
 * per-session mutex and shows the form. The form's constructor builds a layered scene on a Banner
 * panel: header tabs, a scrollable version list, a sliding patch-notes card and a launch dock.
 * Check, Install, CheckFiles and Play all run through Work, which allows one
 * CancellationTokenSource at a time, moves blocking Game and Feed calls onto Task.Run and marshals
 * progress back with Invoke or BeginInvoke. Fields such as installed, feed, online, applying,
 * blocked and downloading carry state between these operations and decide what UpdateButtons and
 * SetProgress show. On Shown, Check loads the cached or remote feed, may self-update the launcher,
 * identifies the installed build and can chain into CheckFiles and Install.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;
using CalteLor;
using CalteLor.Csharp;

/// <summary>
/// The form owns every control and all operation state. Main constructs it with preview set to
/// false; preview true replaces settings, statistics and the Shown checks with sample progress
/// values.
/// </summary>
internal sealed class Launcher : Form {
	private const string Product = "Co-Op DE";
	private const string SupportUrl = "https://support.example/coop-de";
	/// <summary>
	/// Fixed client size of the scene; the header and default control positions below are laid out
	/// for this width and height.
	/// </summary>
	private const int SceneWidth = 1040;
	private const int SceneHeight = 585;
	/// <summary>
	/// Gap that LayoutLaunchDock keeps between the launch dock and the banner's right and bottom
	/// edges.
	/// </summary>
	private const int DockMargin = 36;
	/// <summary>
	/// Resting X of the patch card; ShowPatch starts it 56 pixels further right and the patchSlide
	/// timer eases it back here.
	/// </summary>
	private const int PatchLeft = 166;

	/// <summary>
	/// ReleaseCapture and SendMessage are used only by Drag, which lets the borderless window be
	/// moved from the header.
	/// </summary>
	[DllImport("user32.dll")]
	private static extern bool ReleaseCapture();

	[DllImport("user32.dll")]
	private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);

	/// <summary>
	/// Called by CreateShortcut with the new link's path after the shortcut has been saved.
	/// </summary>
	[DllImport("shell32.dll", CharSet = CharSet.Unicode)]
	private static extern void SHChangeNotify(uint eventId, uint flags, string item, IntPtr second);

	[STAThread]
	static void Main(string[] args) {
		// Sets TLS 1.2 for ServicePointManager connections before anything in this process can
		// open one.
		System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
		Application.EnableVisualStyles();
		Application.SetCompatibleTextRenderingDefault(false);
		// Helper mode for the launcher self-update: when the first argument is ApplyFlag, no form
		// is shown and no mutex is taken. RunHelper gets the executable path, the data directory
		// and the embedded public key text, and any exception is shown in a message box before the
		// process exits.
		if (args.Length > 0 && args[0] == LauncherSelfUpdate.ApplyFlag) {
			try {
				LauncherSelfUpdate.RunHelper(args, Application.ExecutablePath, DataDirectory, Files.Utf8.GetString(Resource("channel-public.xml")));
			} catch (Exception exception) {
				MessageBox.Show(exception.Message, Product, MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			return;
		}
		// A named session-local mutex stops a second launcher from starting; WaitOne(0) tests
		// ownership without waiting. An AbandonedMutexException still grants ownership to this
		// thread, so it counts as owned.
		using (Mutex instance = new Mutex(false, "Local\\DominoEditionLauncher.v1")) {
			bool owns;
			try { owns = instance.WaitOne(0); }
			catch (AbandonedMutexException) { owns = true; }
			// This path returns without releasing the mutex, because this process never owned it.
			if (!owns) { MessageBox.Show("Лаунчер уже открыт.", Product); return; }
			// skipLauncherUpdate is set only when the single argument is SkipFlag, which makes
			// Check skip the self-update step. Exceptions thrown by the constructor, including
			// those LoadSettings rethrows, land in this catch. The ReleaseMutex in finally is
			// reached only after ownership was taken.
			try { Application.Run(new Launcher(false) { skipLauncherUpdate = args.Length == 1 && args[0] == LauncherSelfUpdate.SkipFlag }); }
			catch (Exception exception) { MessageBox.Show(exception.Message, Product, MessageBoxButtons.OK, MessageBoxIcon.Error); }
			finally { instance.ReleaseMutex(); }
		}
	}

	/// <summary>
	/// Returns an empty array instead of null when the manifest resource does not exist, so callers
	/// check Length or simply get empty text. Files.ReadBounded is given a 32 MiB (33,554,432 byte)
	/// bound.
	/// </summary>
	private static byte[] Resource(string name) {
		using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name)) {
			return stream == null ? new byte[0] : Files.ReadBounded(stream, 32 * 1024 * 1024);
		}
	}

	/// <summary>
	/// Returns null when the resource is missing or empty. GDI+ needs the source stream to stay
	/// open for an image loaded from it, so the image is copied into a new Bitmap before the
	/// MemoryStream and the source image are disposed.
	/// </summary>
	private static Image ReadArtwork(string name) {
		byte[] data = Resource(name);
		if (data.Length == 0) return null;
		using (MemoryStream stream = new MemoryStream(data))
		using (Image source = Image.FromStream(stream)) {
			return new Bitmap(source);
		}
	}

	/// <summary>
	/// Every control field is created first, because the helpers called later (CreateProjectTabs,
	/// CreatePatchCard, SetProgress) write into those fields. publicKey must be read before the
	/// embedded feed is parsed, since Feed.Read takes it.
	/// </summary>
	private Launcher(bool preview) {
		data = DataDirectory;
		speedLimit = new DownloadSpeedLimit();
		status = new Label();
		detail = new Label();
		version = new Label();
		progressText = new Label();
		result = new Label();
		track = new Track();
		action = new Button();
		pause = new Button();
		menu = new Button();
		support = new HeaderTextButton();
		downloadSpeed = new Button();
		launchDock = new ScenePanel(232);
		projectDock = new ScenePanel(228);
		projectTitle = new Label();
		projectTabs = new Button[ProjectIds.Length];
		projectArt = new Image[ProjectIds.Length];
		patchHistory = new FlowLayoutPanel();
		patchListScroll = new PatchScrollPanel();
		patchCard = new ScenePanel(245);
		patchTitle = new Label();
		patchScroll = new PatchScrollPanel();
		patchBody = new Label();
		patchBack = new Button();
		patchSlide = new Timer { Interval = 15 };
		patchSlideClock = new Stopwatch();
		tools = new ContextMenuStrip();
		progressClock = new Stopwatch();
		publicKey = Files.Utf8.GetString(Resource("channel-public.xml"));
		embedded = Feed.Read(Resource("domino-channel.json"), publicKey);
		// feed starts as the embedded feed; Check replaces it with the cached or downloaded one.
		feed = embedded;
		settings = preview ? new LauncherSettings() : LoadSettings();
		// Clamps a saved limit into 0..1000 MB/s. For example, a stored 1500 becomes 1000 and -3
		// becomes 0. This keeps NumericUpDown.Value and the byte conversion in UpdateDownloadSpeed
		// within range.
		settings.downloadLimitMb = Math.Max(0, Math.Min(MaxDownloadLimitMb, settings.downloadLimitMb));
		string statsEndpoint = Files.Utf8.GetString(Resource("stats-endpoint.txt")).Trim();
		// statistics stays null in preview mode and when the endpoint resource is empty or
		// missing; each use checks it for null.
		if (!preview && statsEndpoint.Length > 0) statistics = new InstallStatistics(data, statsEndpoint);
		// Only the first project's artwork is loaded here; SelectProject loads each of the others
		// the first time its tab is picked.
		projectArt[0] = ReadArtwork("launcher-hero.png");
		Text = Product;
		Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
		StartPosition = FormStartPosition.CenterScreen;
		FormBorderStyle = FormBorderStyle.None;
		MaximizeBox = false;
		AutoScaleMode = AutoScaleMode.Dpi;
		ClientSize = new Size(SceneWidth, SceneHeight);
		BackColor = Surface;
		ForeColor = Ink;
		Font = new Font("Segoe UI", 10);

		// The banner fills the client area and is an ancestor of every scene control.
		// HeaderTextButton relies on this when it walks up its parents to find a Banner to paint
		// its background from.
		banner = new Banner(projectArt[0]) { Name = "launcher-cover", Bounds = ClientRectangle, Dock = DockStyle.Fill };
		Panel header = new Panel { Bounds = new Rectangle(0, 0, SceneWidth, 65), BackColor = Color.Transparent };
		// The emblem bitmap is made from the form icon and is disposed in FormClosed.
		PictureBox emblem = new PictureBox { Bounds = new Rectangle(20, 24, 35, 35), SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Transparent, Image = Icon == null ? null : Icon.ToBitmap() };
		Label brandMark = new Label();
		LabelAt(brandMark, "GAMMA COOP DE", 64, 31, 251, 37, 18.5f, Ink);
		brandMark.Font = new Font("Segoe UI Semibold", 18.5f);
		brandMark.TextAlign = ContentAlignment.MiddleLeft;
		Label eyebrow = new Label();
		LabelAt(eyebrow, "S.T.A.L.K.E.R.  /  DOMINO EDITION", 66, 16, 238, 17, 8.0f, Muted);
		version.Name = "launcher-version";
		LabelAt(version, "Co-Op DE · " + typeof(Launcher).Assembly.GetName().Version, 881, 0, 123, 14, 7.5f, Muted);
		version.TextAlign = ContentAlignment.MiddleCenter;
		support.Name = "support-project";
		support.AccessibleName = "Поддержать проект";
		support.AccessibleDescription = "Открыть страницу поддержки проекта в браузере";
		// support is a HeaderTextButton, so its transparent look comes from repainting the banner
		// behind it, not from BackColor.
		SetButton(support, "Поддержать проект", 688, 14, 180, 34, Color.Transparent, Muted, 9.25f);
		support.FlatAppearance.MouseOverBackColor = Color.Transparent;
		support.FlatAppearance.MouseDownBackColor = Color.Transparent;
		support.Click += delegate { OpenSupport(); };
		SetButton(menu, "⋯", 881, 14, 38, 36, Color.Transparent, Muted, 11.0f);
		menu.FlatAppearance.MouseOverBackColor = Hover;
		menu.FlatAppearance.MouseDownBackColor = PanelColor;
		menu.AccessibleName = "Меню лаунчера";
		Button min = new Button { AccessibleName = "Свернуть" };
		Button close = new Button { AccessibleName = "Закрыть" };
		SetButton(min, "−", 924, 14, 36, 36, Color.Transparent, Muted, 11.0f);
		SetButton(close, "×", 968, 14, 36, 36, Color.Transparent, Muted, 11.0f);
		min.FlatAppearance.MouseOverBackColor = Hover;
		close.FlatAppearance.MouseOverBackColor = Color.FromArgb(91, 47, 40);
		min.Click += delegate { WindowState = FormWindowState.Minimized; };
		close.Click += delegate { Close(); };
		// A mouse-down on the bare header or on the version label starts a window drag. Buttons on
		// the header receive their own mouse events and do not start one.
		foreach (Control control in new Control[] { header, version }) control.MouseDown += Drag;
		// Tabs are added first, from x = 20 rightwards; the right-hand buttons are added after
		// them.
		CreateProjectTabs(header);
		header.Controls.AddRange(new Control[] { version, support, menu, min, close });

		// These three builders fill the history, patch card and project dock fields, which the
		// banner's AddRange below attaches.
		history = CreatePatchHistory();
		CreatePatchCard();
		CreateProjectDock();

		launchDock.Name = "launch-dock";
		launchDock.AccessibleName = "Запуск игры";
		launchDock.Width = 334;
		status.Name = "operation-status";
		// status and progressText share the row at y = 76; SetProgress narrows status when a
		// percentage is shown so the two do not overlap.
		LabelAt(status, "", 20, 76, 294, 23, 9.0f, Ink);
		status.TextAlign = ContentAlignment.MiddleCenter;
		status.Font = new Font("Segoe UI Semibold", 9.0f);
		status.AutoEllipsis = true;
		progressText.Name = "operation-percent";
		LabelAt(progressText, "", 259, 76, 55, 23, 9.0f, Amber);
		progressText.TextAlign = ContentAlignment.MiddleRight;
		track.Name = "operation-bar";
		// The progress bar stays hidden until SetProgress receives a value for a file operation.
		track.Bounds = new Rectangle(20, 102, 294, 11);
		track.AccessibleName = "Ход установки";
		track.Visible = false;
		detail.Name = "operation-detail";
		LabelAt(detail, "", 20, 200, 294, 51, 9.0f, Muted);
		detail.AutoEllipsis = true;
		// The Top values given here to result, action and detail are only starting points;
		// SetProgress recomputes them on every call.
		LabelAt(result, "", 20, 119, 294, 20, 9.0f, Amber);
		result.TextAlign = ContentAlignment.MiddleCenter;
		result.AutoEllipsis = true;
		SetButton(action, "УСТАНОВИТЬ", 20, 145, 294, 43, Amber, Color.FromArgb(30, 26, 21), 11.0f);
		SetButton(pause, "Пауза", 20, 199, 294, 27, PanelColor, Ink, 11.0f);
		downloadSpeed.Name = "download-speed";
		downloadSpeed.AccessibleName = "Ограничение скорости загрузки";
		// downloadSpeed shares the pause button's row at x = 144. LayoutLaunchDock shows it only
		// during a pausable download and then narrows pause to 116 pixels.
		SetButton(downloadSpeed, "", 144, 199, 170, 27, PanelColor, Ink, 11.0f);
		// Applies the clamped limit to speedLimit and sets the button text before any download can
		// start.
		UpdateDownloadSpeed();
		launchDock.Controls.AddRange(new Control[] { emblem, eyebrow, brandMark, status, progressText, track, detail, result, action, pause, downloadSpeed });
		banner.Controls.AddRange(new Control[] { header, history, launchDock, patchCard, projectDock });
		Controls.Add(banner);
		// Re-anchors the launch dock to the bottom-right corner whenever the banner is resized.
		banner.SizeChanged += delegate { LayoutLaunchDock(); };
		LayoutLaunchDock();

		tools.ShowImageMargin = false;
		tools.ShowCheckMargin = false;
		tools.Padding = new Padding(4, 5, 4, 5);
		tools.Font = new Font("Segoe UI", 10);
		tools.Renderer = new ToolStripProfessionalRenderer(new MenuColors());
		tools.BackColor = PanelColor;
		tools.ForeColor = Ink;
		// The returned items are kept in fields so UpdateButtons can disable them while work runs.
		choose = AddItem("Выбрать папку игры", async delegate { await ChooseRoot(); });
		AddItem("Установить из локальных файлов…", async delegate { await InstallFromFiles(); });
		gameSettings = AddItem("Настройки игры", OpenGameSettings);
		refresh = AddItem("Проверить обновления", async delegate { await Check(true); });
		AddItem("Скорость загрузки…", OpenDownloadSpeed);
		verify = AddItem("Проверить файлы", async delegate { await CheckFiles(); });
		source = AddItem("Источник обновлений", async delegate { await ChooseSource(); });
		AddItem("Создать ярлык на рабочем столе", CreateShortcut);
		// Opens the menu under the button, anchored at its bottom-right corner and extending to
		// the left.
		menu.Click += delegate { tools.Show(menu, new Point(menu.Width, menu.Height + 3), ToolStripDropDownDirection.BelowLeft); };
		action.Click += async delegate { await Primary(); };
		// The pause button has two roles. When idle with a saved error report, it opens the error
		// details. While work runs, it cancels the token, but it ignores clicks once applying is
		// set.
		pause.Click += delegate { if (work == null && lastErrorReport != null) ShowLastError(); else if (work != null && !applying) work.Cancel(); };
		downloadSpeed.Click += delegate { OpenDownloadSpeed(); };
		// While work runs, the window refuses to close. Outside the applying stage, it sets
		// shutting and cancels the token, and Work's finally calls Close again once the job has
		// unwound and work is null. During applying, the close request is simply refused.
		FormClosing += delegate (object sender, FormClosingEventArgs e) { if (work == null) return; e.Cancel = true; if (!applying) { shutting = true; work.Cancel(); } };
		FormClosed += delegate {
			if (emblem.Image != null) emblem.Image.Dispose();
		};
		// Frees the slide timer and every loaded artwork, including projectArt[0], which the
		// banner also draws.
		Disposed += delegate {
			patchSlide.Dispose();
			foreach (Image artwork in projectArt) if (artwork != null) artwork.Dispose();
		};
		// Preview mode fills the dock with fixed sample text and a 72 % bar instead of running
		// Check.
		if (preview) {
			online = true; UpdateButtons();
			SetProgress("ЗАГРУЗКА ИГРЫ", "31,9 из 44,2 ГБ  ·  34,8 МБ/с  ·  Осталось 5 мин 53 с", 0.72, true);
			result.Text = "Установка версии " + embedded.Latest.version; action.Text = "УСТАНОВКА"; action.Enabled = false;
			showPause = true; downloading = true; LayoutLaunchDock();
		} else {
			UpdateButtons();
			// Two Shown handlers run: pending statistics are flushed in the background, and an
			// automatic Check begins as soon as the window appears.
			Shown += delegate { FlushInstallStatistics(); };
			Shown += async delegate { await Check(true); };
		}
	}

	/// <summary>Never delay install, pause, cancel, or form shutdown for optional analytics.</summary>
	private void FlushInstallStatistics() {
		// The task from Task.Run is neither awaited nor stored, so callers continue at once;
		// nothing runs when statistics is null.
		if (statistics != null) Task.Run(statistics.Flush);
	}

	/// <summary>
	/// widths needs an entry for each of the ProjectIds.Length projects. Tabs are placed end to end
	/// starting at x = 20, so they land at 20, 160, 267, 377 and 524. Tab 0 starts in Ink because
	/// activeProject defaults to 0.
	/// </summary>
	private void CreateProjectTabs(Control header) {
		int[] widths = { 140, 107, 110, 147, 145 };
		int x = 20;
		for (int i = 0; i < ProjectIds.Length; i++) {
			// A for loop shares one i across all iterations, so each Click closure captures its
			// own copy. Capturing i directly would give every tab the value ProjectIds.Length,
			// which is out of range.
			int index = i;
			Button tab = new Button { Name = "project-tab-" + ProjectIds[i] };
			SetButton(tab, ProjectNames[i], x, 14, widths[i], 34, Color.Transparent, i == 0 ? Ink : Muted, 9.25f);
			tab.FlatAppearance.MouseOverBackColor = Color.Transparent;
			tab.FlatAppearance.MouseDownBackColor = Color.Transparent;
			tab.Click += delegate { SelectProject(index); };
			header.Controls.Add(tab);
			projectTabs[i] = tab;
			x += tab.Width;
		}
	}

	private void CreateProjectDock() {
		projectDock.Name = "project-dock";
		projectDock.AccessibleName = "Проект в разработке";
		// Anchored to the bottom-right and hidden until a project other than index 0 is chosen.
		projectDock.Bounds = new Rectangle(670, 435, 334, 114);
		projectDock.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
		projectDock.Visible = false;
		projectTitle.Name = "project-title";
		LabelAt(projectTitle, "", 20, 20, 294, 38, 19.0f, Ink);
		Label state = new Label { Name = "project-status" };
		LabelAt(state, "В разработке", 22, 65, 288, 23, 11.0f, Amber);
		projectDock.Controls.AddRange(new Control[] { projectTitle, state });
	}

	/// <summary>
	/// Returns early for the current tab. Artwork for other projects is read on first visit and
	/// then kept; a null result is accepted, and the banner then draws only the Surface fill.
	/// Layout is suspended so all visibility changes land in one pass. The patch slide is stopped
	/// and the card parked at PatchLeft so an unfinished slide does not resume later. The card
	/// reappears on the first tab only if a patch is still selected.
	/// </summary>
	private void SelectProject(int index) {
		if (index == activeProject) return;
		if (projectArt[index] == null)
			projectArt[index] = ReadArtwork("launcher-hero-" + ProjectIds[index] + ".jpg");
		banner.SuspendLayout();
		try {
			projectTabs[activeProject].ForeColor = Muted;
			activeProject = index;
			projectTabs[index].ForeColor = Ink;
			bool stalker = index == 0;
			patchSlide.Stop();
			patchCard.Left = PatchLeft;
			history.Visible = stalker;
			launchDock.Visible = stalker;
			patchCard.Visible = stalker && selectedPatch != null;
			menu.Visible = stalker;
			projectTitle.Text = ProjectNames[index];
			projectDock.Visible = !stalker;
			// SetArtwork crossfades from the current scene to the new project's artwork.
			banner.SetArtwork(projectArt[index]);
		} finally {
			banner.ResumeLayout();
		}
	}

	/// <summary>
	/// The local history panel is returned and stored in the history field by the constructor.
	/// patchHistory sizes itself to its rows and sits inside patchListScroll, which clips it to 350
	/// pixels and scrolls it by moving its Top.
	/// </summary>
	private Control CreatePatchHistory() {
		Panel history = new Panel {
			Bounds = new Rectangle(32, 103, 119, 384),
			BackColor = Color.Transparent
		};
		Label title = new Label();
		LabelAt(title, "ВЕРСИИ", 0, 0, 112, 23, 9.0f, Amber);
		patchHistory.Name = "patch-history";
		patchHistory.AccessibleName = "История обновлений";
		patchHistory.BackColor = Color.Transparent;
		patchHistory.AutoSize = true;
		patchHistory.AutoSizeMode = AutoSizeMode.GrowAndShrink;
		patchHistory.FlowDirection = FlowDirection.TopDown;
		patchHistory.WrapContents = false;
		patchListScroll.Bounds = new Rectangle(0, 34, 119, 350);
		patchListScroll.SetContent(patchHistory);
		history.Controls.AddRange(new Control[] { title, patchListScroll });
		return history;
	}

	/// <summary>
	/// Builds the initially hidden card that shows one build's notes; ShowPatch fills its contents.
	/// </summary>
	private void CreatePatchCard() {
		patchCard.Name = "patch-card";
		patchCard.AccessibleName = "Описание обновления";
		patchCard.Bounds = new Rectangle(PatchLeft, 102, 478, 400);
		patchCard.Visible = false;
		Label label = new Label();
		LabelAt(label, "ИСТОРИЯ ОБНОВЛЕНИЙ", 28, 26, 355, 22, 9.0f, Amber);
		patchTitle.Name = "patch-title";
		LabelAt(patchTitle, "", 26, 54, 425, 47, 24.0f, Ink);
		Panel line = new Panel { Bounds = new Rectangle(28, 110, 422, 1), BackColor = Edge };
		patchBody.Name = "patch-body";
		patchBody.AccessibleName = "Что изменилось";
		patchScroll.Bounds = new Rectangle(28, 126, 422, 246);
		patchScroll.BackColor = Color.Transparent;
		patchBody.AutoSize = true;
		patchBody.Margin = Padding.Empty;
		// A width of 400 forces the notes to wrap, and a height of 0 leaves vertical growth
		// unlimited. PatchScrollPanel re-clamps its offset when the label's size changes.
		patchBody.MaximumSize = new Size(400, 0);
		// With mnemonics off, an ampersand in release notes is shown as written.
		patchBody.UseMnemonic = false;
		patchBody.BackColor = Color.Transparent;
		patchBody.ForeColor = Ink;
		patchBody.Font = new Font("Segoe UI", 11.0f);
		patchScroll.SetContent(patchBody);
		patchBack.Name = "patch-back";
		patchBack.AccessibleName = "Закрыть описание обновления";
		SetButton(patchBack, "×", 414, 23, 36, 36, Color.Transparent, Ink, 11.0f);
		patchBack.FlatAppearance.MouseOverBackColor = Hover;
		// The matching history row is found by the name "patch-" + version, using the version
		// ShowPatch stored in patchTitle.Tag. The search runs before the selection is cleared, so
		// focus can return to that row after the card hides.
		patchBack.Click += delegate {
			Control[] rows = Controls.Find("patch-" + patchTitle.Tag, true);
			selectedPatch = null;
			patchSlide.Stop();
			patchCard.Hide();
			HighlightPatch();
			if (rows.Length > 0) rows[0].Focus();
		};
		patchSlide.Tick += delegate {
			// Ease-out cubic over 215 ms: offset = ceil(56·r³) with r = 1 − elapsed/215. At 107.5
			// ms, r = 0.5 and the card sits 7 pixels right of PatchLeft. Ceiling keeps the offset
			// at least 1 until r is clamped to 0, so the timer stops only after 215 ms.
			double remaining = Math.Max(0, 1 - patchSlideClock.Elapsed.TotalMilliseconds / 215);
			patchCard.Left = PatchLeft + (int)Math.Ceiling(
				56 * remaining * remaining * remaining);
			if (patchCard.Left == PatchLeft) patchSlide.Stop();
		};
		patchCard.Controls.AddRange(new Control[] { label, patchTitle, line, patchScroll, patchBack });
	}

	/// <summary>
	/// Rebuilds the version rows only when the feed object or the installed id has changed since
	/// the last build. The feed comparison is by reference, so a freshly read feed causes a rebuild
	/// even if its content is identical. Disposing a row removes it from Controls, which is what
	/// ends the clearing loop.
	/// </summary>
	private void UpdatePatchHistory() {
		string installedId = installed == null ? null : installed.id;
		if (ReferenceEquals(displayedFeed, feed) && displayedInstall == installedId) return;
		displayedFeed = feed; displayedInstall = installedId;
		patchHistory.SuspendLayout();
		while (patchHistory.Controls.Count > 0) patchHistory.Controls[0].Dispose();
		// Feed order is oldest-to-newest; display newest first.
		Build target = null;
		// Walks the builds from the last index down. The installed build gets the installed label,
		// index 0 (the oldest) the base-build label, and every other build the patch label. For
		// example, builds 0.6.0, 0.6.1 and 0.6.2 with 0.6.1 installed give rows 0.6.2 patch, 0.6.1
		// installed, 0.6.0 base.
		for (int i = feed.builds.Length - 1; i >= 0; i--) {
			Build build = feed.builds[i];
			string state = build.id == installedId ? "Установлена" :
				i == 0 ? "Основная" : "Патч";
			// The Name lets the patch card's close button find this row, and the Tag holds the
			// build id that HighlightPatch compares.
			Button row = new Button {
				Name = "patch-" + build.version,
				Tag = build.id, Margin = Padding.Empty
			};
			SetButton(row, build.version, 0, 0, 94, 33,
				Color.Transparent, build.id == installedId ? Ink : Muted, 11.0f);
			row.TextAlign = ContentAlignment.MiddleLeft;
			row.FlatAppearance.MouseOverBackColor = Color.Transparent;
			row.FlatAppearance.MouseDownBackColor = Color.Transparent;
			row.AccessibleName = "Версия " + build.version + ", " +
				state.ToLowerInvariant();
			// Hovering brightens any row except the selected one; leaving restores the colour rule
			// applied by HighlightPatch.
			row.MouseEnter += delegate { if (build.id != selectedPatch) row.ForeColor = Ink; };
			row.MouseLeave += delegate { HighlightPatch(); };
			// When a row gets keyboard focus, it is scrolled into view.
			row.Enter += delegate { patchListScroll.Reveal(row); };
			row.Click += delegate { ShowPatch(build); };
			patchHistory.Controls.Add(row);
			if (build.id == selectedPatch) target = build;
		}
		patchHistory.ResumeLayout();
		// After a rebuild, the open card is refreshed with the same build if that build is still
		// in the feed.
		if (target != null) ShowPatch(target);
	}

	/// <summary>
	/// patchTitle.Tag keeps the version for the close button's row lookup, and a build with no
	/// patch is titled as a full build. The slide-in runs only when the card is newly shown on the
	/// first project tab. If the card is already visible, only the text changes and the body
	/// scrolls back to the top.
	/// </summary>
	private void ShowPatch(Build build) {
		selectedPatch = build.id; patchTitle.Tag = build.version;
		patchTitle.Text = (build.patch == null ? "Сборка " : "Патч ") + build.version;
		patchBody.Text = PatchNotes(build); patchScroll.ScrollToTop();
		if (activeProject == 0 && !patchCard.Visible) {
			patchCard.Left = PatchLeft + 56;
			patchCard.Show(); patchCard.BringToFront();
			patchSlideClock.Restart(); patchSlide.Start();
		}
		HighlightPatch();
	}

	/// <summary>
	/// Colours each row: the selected build in Amber, the installed one (as of the last rebuild) in
	/// Ink, and the rest in Muted. Selection wins when the installed build is also selected.
	/// </summary>
	private void HighlightPatch() {
		foreach (Control control in patchHistory.Controls) {
			string id = (string)control.Tag;
			control.ForeColor = id == selectedPatch ? Amber
				: id == displayedInstall ? Ink : Muted;
		}
	}

	/// <summary>
	/// Trimmed feed notes are used when they contain any non-whitespace. Otherwise three versions
	/// have built-in notes, and every other version gets a not-yet-published message.
	/// </summary>
	private static string PatchNotes(Build build) {
		if (!String.IsNullOrWhiteSpace(build.notes)) return build.notes.Trim();
		switch (build.version) {
			case "0.6.0": return "Основная сборка Domino Edition для кооперативной игры.\n\n• Установщик разделён на части, которые можно докачивать отдельно.\n• Включены основной профиль и настройки сборки.\n• Для видеокарт с 4 ГБ видеопамяти доступен отдельный профиль.";
			case "0.6.1": return "Обновление экипировки и поведения напарников.\n\n• У напарников отдельные приоритеты основного и запасного оружия.\n• В инвентаре появились метки выбранного оружия, брони и шлема.\n• Напарники заново ищут доступный путь, если застряли.\n• Номер версии в меню приведён к 0.6.1.";
			case "0.6.2": return "Следование за игроком у воды и на сложных участках.\n\n• При затруднённом проходе напарник ищет доступные точки на маршруте игрока.\n• Если нужен обход, напарник ищет связанный путь вдоль препятствия.\n• Команды «Ждать» и «Идти сюда» сохраняют приоритет.";
			default: return "Описание этой версии пока не опубликовано.";
		}
	}

	/// <summary>
	/// Only the left button drags. ReleaseCapture runs before SendMessage because the control that
	/// received the MouseDown holds mouse capture at that point.
	/// </summary>
	private void Drag(object sender, MouseEventArgs args) {
		if (args.Button != MouseButtons.Left) return;
		ReleaseCapture(); SendMessage(Handle, 0xA1, (IntPtr)2, IntPtr.Zero);
	}

	/// <summary>
	/// Shared label setup; each call assigns a new Font object to the label.
	/// </summary>
	private static void LabelAt(Label label, string text, int x, int y, int w, int h, float size, Color color) {
		label.Text = text;
		label.Bounds = new Rectangle(x, y, w, h);
		label.BackColor = Color.Transparent;
		label.ForeColor = color;
		label.Font = new Font("Segoe UI", size);
	}

	/// <summary>
	/// The hover colour is the background lightened by 15 %; for transparent backgrounds, callers
	/// replace it afterwards with Hover or Transparent.
	/// </summary>
	private static void SetButton(Button button, string text, int x, int y, int w, int h, Color background, Color foreground, float fontSize = 11.0f) {
		button.Text = text;
		button.Bounds = new Rectangle(x, y, w, h);
		button.FlatStyle = FlatStyle.Flat;
		button.FlatAppearance.BorderSize = 0;
		button.FlatAppearance.MouseOverBackColor = ControlPaint.Light(background, .15f);
		button.BackColor = background;
		button.ForeColor = foreground;
		button.Font = new Font("Segoe UI Semibold", fontSize);
		button.Cursor = Cursors.Hand;
	}

	/// <summary>
	/// Wraps the action in a Click handler, appends the item to tools and returns it so the
	/// constructor can keep a reference.
	/// </summary>
	private ToolStripMenuItem AddItem(string name, Action click) {
		ToolStripMenuItem item = new ToolStripMenuItem(name) { ForeColor = Ink, Padding = new Padding(8, 3, 8, 3) };
		item.Click += delegate { click(); };
		tools.Items.Add(item);
		return item;
	}

	/// <summary>
	/// The address is opened through shell execution; a failure is reported in a message box
	/// instead of propagating.
	/// </summary>
	private void OpenSupport() {
		try {
			Process.Start(new ProcessStartInfo(SupportUrl) { UseShellExecute = true });
		} catch (Exception exception) {
			MessageBox.Show(this, "Не удалось открыть страницу поддержки.\n" + exception.Message, Product, MessageBoxButtons.OK, MessageBoxIcon.Error);
		}
	}

	/// <summary>
	/// Opaque plus AllPaintingInWmPaint means no separate background erase, so OnPaint must cover
	/// every pixel. It draws the banner scene behind the button, or clears to Surface when there is
	/// no Banner ancestor, then draws the text centred on one line with prefix characters shown
	/// literally. The Preserve flags keep the Graphics clip and translation in effect for the text.
	/// </summary>
	private sealed class HeaderTextButton : Button {
		internal HeaderTextButton() {
			SetStyle(ControlStyles.Opaque | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
		}
		protected override void OnPaint(PaintEventArgs e) {
			Control parent = Parent;
			while (parent != null && !(parent is Banner)) parent = parent.Parent;
			if (parent is Banner) ((Banner)parent).PaintBackgroundFor(this, e.Graphics);
			else e.Graphics.Clear(Surface);
			TextRenderer.DrawText(
				e.Graphics, Text, Font, ClientRectangle, ForeColor,
				TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix |
					TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter |
					TextFormatFlags.PreserveGraphicsClipping |
					TextFormatFlags.PreserveGraphicsTranslateTransform);
		}
	}

	/// <summary>
	/// Colours for the tools menu renderer; UseSystemColors is turned off so these overrides apply
	/// to the drop-down.
	/// </summary>
	private sealed class MenuColors : ProfessionalColorTable {
		internal MenuColors() { UseSystemColors = false; }
		public override Color ToolStripDropDownBackground { get { return PanelColor; } }
		public override Color MenuBorder { get { return Edge; } }
		public override Color MenuItemBorder { get { return Edge; } }
		public override Color MenuItemSelected { get { return Hover; } }
		public override Color MenuItemSelectedGradientBegin { get { return Hover; } }
		public override Color MenuItemSelectedGradientEnd { get { return Hover; } }
		public override Color ImageMarginGradientBegin { get { return PanelColor; } }
		public override Color ImageMarginGradientMiddle { get { return PanelColor; } }
		public override Color ImageMarginGradientEnd { get { return PanelColor; } }
	}

	/// <summary>
	/// Scrolls a single child without scrollbars by setting its Top to minus the offset. SetOffset
	/// clamps the offset to 0..(content height − viewport height), applying Max last so content
	/// shorter than the viewport stays at 0. For example, content 500 high in a 350 viewport gives
	/// a Top between -150 and 0.
	/// </summary>
	private sealed class PatchScrollPanel : Panel {
		private Control content;
		private int wheelRemainder;
		internal PatchScrollPanel() { BackColor = Color.Transparent; DoubleBuffered = true; }
		internal void SetContent(Control value) {
			content = value;
			Controls.Add(value);
			// Re-applies the current offset (−Top) whenever the content grows or shrinks, so
			// shorter notes cannot leave it scrolled past the end.
			value.SizeChanged += delegate { SetOffset(-value.Top); };
		}
		internal void ScrollToTop() {
			// Clearing wheelRemainder drops any partial wheel movement left over from the previous
			// content.
			wheelRemainder = 0;
			SetOffset(0);
		}
		/// <summary>
		/// Scrolls as little as needed: a row above the viewport moves to the top edge, a row below
		/// it to the bottom edge. With a 350 viewport at offset 0, a row whose Bottom is 396 moves
		/// the offset to 46.
		/// </summary>
		internal void Reveal(Control row) {
			int viewportTop = -content.Top;
			if (row.Top < viewportTop) SetOffset(row.Top);
			else if (row.Bottom > viewportTop + ClientSize.Height) SetOffset(row.Bottom - ClientSize.Height);
		}
		private void SetOffset(int offset) {
			if (content != null) content.Top = -Math.Max(0, Math.Min(offset, content.Height - ClientSize.Height));
		}
		protected override void OnSizeChanged(EventArgs e) {
			base.OnSizeChanged(e);
			if (content != null) SetOffset(-content.Top);
		}
		/// <summary>
		/// Delta arrives in 120-unit notches. Each notch scrolls 20 pixels per system scroll line,
		/// or a full viewport when the system reports a negative line count; nothing happens when
		/// the content fits or the line count is 0. The remainder carries partial deltas: with 3
		/// lines, a 40-unit delta gives 40·60/120 = 20 pixels. A positive delta lowers the offset
		/// and scrolls up, and the event is marked handled.
		/// </summary>
		protected override void OnMouseWheel(MouseEventArgs e) {
			base.OnMouseWheel(e);
			int linesPerNotch = SystemInformation.MouseWheelScrollLines;
			if (content == null || content.Height <= ClientSize.Height || linesPerNotch == 0) return;
			int unitsPerNotch = linesPerNotch < 0 ? ClientSize.Height : linesPerNotch * 20;
			int movement = wheelRemainder + e.Delta * unitsPerNotch;
			wheelRemainder = movement % 120;
			SetOffset(-content.Top - movement / 120);
			HandledMouseEventArgs handled = e as HandledMouseEventArgs;
			if (handled != null) handled.Handled = true;
		}
	}

	/// <summary>Translucent full-panel wash with its outline painted at the bounds.</summary>
	private sealed class ScenePanel : Panel {
		/// <summary>
		/// The wash is Surface with the given alpha: 232 for the launch dock, 228 for the project
		/// dock and 245 for the patch card. The outline is drawn at Width−1 and Height−1 so it
		/// stays inside the client area.
		/// </summary>
		private readonly Color wash;
		internal ScenePanel(int opacity) {
			wash = Color.FromArgb(opacity, Surface);
			BackColor = Color.Transparent;
			DoubleBuffered = true;
		}
		protected override void OnPaintBackground(PaintEventArgs e) {
			base.OnPaintBackground(e);
			using (SolidBrush brush = new SolidBrush(wash))
				e.Graphics.FillRectangle(brush, ClientRectangle);
			using (Pen pen = new Pen(Edge))
				e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
		}
	}

	/// <summary>
	/// Paints the artwork, scaled to cover the panel and darkened by three gradients, into a cached
	/// scene bitmap. SetArtwork crossfades between scenes over 400 ms, and PaintBackgroundFor lets
	/// child controls draw the part of the scene behind them.
	/// </summary>
	private sealed class Banner : Panel {
		private const double TransitionMilliseconds = 400.0;
		private Image image;
		private Bitmap scene, previousScene;
		private readonly Timer transition = new Timer { Interval = 16 };
		private readonly Stopwatch transitionClock = new Stopwatch();
		private float frameOpacity = 1;

		internal Banner(Image image) {
			this.image = image;
			DoubleBuffered = true;
			// Opacity follows smoothstep, 3p² − 2p³: at p = 0.25 it is 0.15625, and at 0.5 it is
			// 0.5. Once p reaches 1, StopTransition sets it to 1 and drops the old scene.
			// Invalidate(true) also repaints the children, which draw the banner behind them.
			transition.Tick += delegate {
				double progress = transitionClock.Elapsed.TotalMilliseconds /
					TransitionMilliseconds;
				if (progress >= 1) StopTransition();
				else frameOpacity = (float)(progress * progress *
					(3 - 2 * progress));
				Invalidate(true);
			};
		}

		protected override CreateParams CreateParams {
			get {
				CreateParams parameters = base.CreateParams;
				parameters.ExStyle |= 0x02000000;
				return parameters;
			}
		}

		/// <summary>
		/// Passing the same reference does nothing. The currently visible picture, including a
		/// half-finished fade, is drawn into oldScene before the transition is stopped, so a fade
		/// interrupted by another tab switch starts from what was on screen. A zero-sized banner
		/// gets no fade: the image is swapped and the scene is rebuilt lazily on the next paint.
		/// </summary>
		internal void SetArtwork(Image artwork) {
			if (ReferenceEquals(image, artwork)) return;
			Bitmap oldScene = null;
			if (Width > 0 && Height > 0) {
				oldScene = new Bitmap(Width, Height, PixelFormat.Format32bppPArgb);
				using (Graphics graphics = Graphics.FromImage(oldScene))
					DrawScene(graphics);
			}
			StopTransition(); image = artwork;
			if (scene != null) { scene.Dispose(); scene = null; }
			if (oldScene != null) {
				scene = PaintScene();
				previousScene = oldScene;
				frameOpacity = 0;
				transitionClock.Restart();
				transition.Start();
			}
			Invalidate(true);
		}

		/// <summary>
		/// A zero width or height is skipped because a Bitmap cannot be created at that size. base
		/// is not called, so no separate erase happens before the scene is drawn.
		/// </summary>
		protected override void OnPaintBackground(PaintEventArgs e) {
			if (Width < 1 || Height < 1) return;
			DrawScene(e.Graphics);
		}

		/// <summary>
		/// Adds up the Location of the child and of each parent below the banner, then shifts the
		/// drawing by minus that sum so the scene pixel under the child's corner lands at its
		/// (0,0). The support button at (688,14) inside the header at (0,0) gives an offset of
		/// (688,14). Throws when the control is not inside this banner.
		/// </summary>
		internal void PaintBackgroundFor(Control child, Graphics graphics) {
			Point offset = Point.Empty;
			for (Control parent = child; parent != this; parent = parent.Parent) {
				if (parent == null) throw new InvalidOperationException("Control is outside the launcher scene");
				offset.Offset(parent.Location);
			}
			GraphicsState state = graphics.Save();
			try {
				graphics.TranslateTransform(-offset.X, -offset.Y);
				DrawScene(graphics);
			} finally {
				graphics.Restore(state);
			}
		}

		/// <summary>
		/// Builds the scene lazily. During a fade, the old scene is drawn opaque and the new one is
		/// drawn over it with alpha frameOpacity through the colour matrix. Otherwise the scene is
		/// copied unscaled, which relies on it matching the panel size; OnSizeChanged discards it
		/// on resize.
		/// </summary>
		private void DrawScene(Graphics graphics) {
			if (scene == null) scene = PaintScene();
			if (previousScene == null) {
				graphics.DrawImageUnscaled(scene, Point.Empty); return;
			}
			graphics.DrawImageUnscaled(previousScene, Point.Empty);
			using (ImageAttributes attributes = new ImageAttributes()) {
				attributes.SetColorMatrix(new ColorMatrix { Matrix33 = frameOpacity });
				graphics.DrawImage(scene, ClientRectangle, 0, 0, scene.Width, scene.Height,
					GraphicsUnit.Pixel, attributes);
			}
		}

		/// <summary>
		/// Also ends a fade normally: it resets the clock, forces full opacity and disposes the old
		/// scene.
		/// </summary>
		private void StopTransition() {
			transition.Stop(); transitionClock.Reset();
			frameOpacity = 1;
			if (previousScene != null) {
				previousScene.Dispose();
				previousScene = null;
			}
		}

		/// <summary>
		/// The scale uses the larger of the two ratios, so the image covers both dimensions, is
		/// centred and has its overflow cropped. A 1000×1000 image in 1040×585 scales by 1.04 to
		/// 1040×1040 and is drawn at y = −227.5. Three washes then darken the top 145 pixels (alpha
		/// 186 fading downward) and the left 240 pixels (alpha 173 fading right). A third darkens
		/// the bottom from 54 % of the height, i.e. from y = 315 on a 585-high panel, growing to
		/// alpha 187.
		/// </summary>
		private Bitmap PaintScene() {
			Bitmap output = new Bitmap(Width, Height, PixelFormat.Format32bppPArgb);
			using (Graphics g = Graphics.FromImage(output)) {
				g.Clear(Surface);
				if (image == null) return output;
				g.InterpolationMode = InterpolationMode.HighQualityBicubic;
				float scale = Math.Max(Width / (float)image.Width, Height / (float)image.Height);
				float w = image.Width * scale, h = image.Height * scale;
				g.DrawImage(image, (Width - w) / 2, (Height - h) / 2, w, h);
				Color transparent = Color.FromArgb(0, Surface);
				Shade(g, new Rectangle(0, 0, Width, Math.Min(145, Height)), Color.FromArgb(186, Surface), transparent, 90);
				Shade(g, new Rectangle(0, 0, Math.Min(240, Width), Height), Color.FromArgb(173, Surface), transparent, 0);
				int cover = Height * 54 / 100;
				Shade(g, new Rectangle(0, cover, Width, Height - cover), transparent, Color.FromArgb(187, Surface), 90);
			}
			return output;
		}

		private static void Shade(Graphics graphics, Rectangle bounds, Color from, Color to, float angle) {
			using (LinearGradientBrush brush = new LinearGradientBrush(bounds, from, to, angle))
				graphics.FillRectangle(brush, bounds);
		}

		/// <summary>
		/// Both cached bitmaps match the old size, so the fade is dropped and the scene is rebuilt
		/// at the new size on the next paint.
		/// </summary>
		protected override void OnSizeChanged(EventArgs e) {
			StopTransition();
			if (scene != null) { scene.Dispose(); scene = null; }
			base.OnSizeChanged(e); Invalidate();
		}

		/// <summary>
		/// The timer is stopped before it is disposed, so no tick can touch a disposed bitmap.
		/// </summary>
		protected override void Dispose(bool disposing) {
			if (disposing) {
				StopTransition();
				transition.Dispose();
				if (scene != null) { scene.Dispose(); scene = null; }
			}
			base.Dispose(disposing);
		}
	}

	/// <summary>
	/// A capsule-shaped progress bar. Value is write-only, clamps to 0..1 and repaints. Two
	/// half-circle arcs of diameter Height−1 form the outline. The amber fill is the same path
	/// clipped to Width × value, e.g. 294 × 0.72 = 211.68 pixels, and the outline turns copper once
	/// there is any progress.
	/// </summary>
	private sealed class Track : Control {
		private double value;
		internal Track() {
			SetStyle(ControlStyles.SupportsTransparentBackColor, true);
			BackColor = Color.Transparent;
			DoubleBuffered = true;
		}
		internal double Value { set { this.value = Math.Max(0, Math.Min(1, value)); Invalidate(); } }
		protected override void OnPaint(PaintEventArgs e) {
			e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
			int d = Height - 1;
			using (GraphicsPath track = new GraphicsPath()) {
				track.AddArc(0, 0, d, d, 90, 180);
				track.AddArc(Width - d - 1, 0, d, d, 270, 180);
				track.CloseFigure();
				using (LinearGradientBrush background = new LinearGradientBrush(
					ClientRectangle, Color.FromArgb(12, 20, 20), Color.FromArgb(43, 60, 54), 90.0f))
					e.Graphics.FillPath(background, track);
				if (value > 0) {
					GraphicsState clip = e.Graphics.Save();
					e.Graphics.SetClip(new RectangleF(0, 0, (float)(Width * value), Height));
					using (LinearGradientBrush brush = new LinearGradientBrush(
						ClientRectangle, Color.FromArgb(255, 199, 110), Color.FromArgb(166, 89, 41), 90.0f))
						e.Graphics.FillPath(brush, track);
					e.Graphics.Restore(clip);
				}
				using (Pen pen = new Pen(value > 0 ? Color.FromArgb(148, 93, 51) : Edge))
					e.Graphics.DrawPath(pen, track);
			}
		}
	}
	/// <summary>
	/// Palette shared with the nested controls, which read these fields directly.
	/// </summary>
	internal static readonly Color Surface = Color.FromArgb(17, 25, 25), PanelColor = Color.FromArgb(27, 40, 38), Ink = Color.FromArgb(235, 243, 232), Muted = Color.FromArgb(153, 177, 164), Amber = Color.FromArgb(241, 174, 76), Edge = Color.FromArgb(55, 78, 72), Hover = Color.FromArgb(42, 60, 56);
	private static readonly Color Quiet = Color.FromArgb(123, 147, 137);
	/// <summary>
	/// Used for number formatting with a decimal comma, so 31.9 is shown as "31,9".
	/// </summary>
	private static readonly CultureInfo Russian = CultureInfo.GetCultureInfo("ru-RU");
	/// <summary>
	/// Holds settings.json, last-channel.json, the logs and the shortcut icon, and is passed to the
	/// self-update code and error reports.
	/// </summary>
	private static readonly string DataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalteLor");
	/// <summary>
	/// ProjectIds and ProjectNames are parallel arrays. Index 0 is the project the launcher
	/// installs and runs; the others only show artwork and a status card. The ids also form the tab
	/// names and artwork resource names.
	/// </summary>
	private static readonly string[] ProjectIds = { "stalker", "skyrim", "fallout", "witcher", "shelter" };
	private static readonly string[] ProjectNames = { "S.T.A.L.K.E.R. COOP", "SKYRIM COOP", "FALLOUT COOP", "ВЕДЬМАК 3 COOP", "SHELTER SKYBLOCK" };
	private readonly string data;
	private readonly InstallStatistics statistics;
	private readonly LauncherSettings settings;
	private readonly DownloadSpeedLimit speedLimit;
	private readonly string publicKey;
	/// <summary>
	/// embedded is the baseline: a cached feed must continue it, and a remote feed must continue
	/// whichever feed was current.
	/// </summary>
	private readonly Feed embedded; private Feed feed;
	private Build installed;
	/// <summary>
	/// online means the remote feed was read in the last Check, and applying means Install has
	/// reached a step callback. blocked marks the root recorded as incomplete, and shutting is a
	/// close request waiting for work to end. launching and downloading select labels, error text
	/// and which progress updates are accepted.
	/// </summary>
	private bool online, applying, blocked, shutting, launching, downloading;
	/// <summary>
	/// resumeDownload is set when a network install stopped before applying. recoverInstall comes
	/// from inspecting the install target and turns the action into a continue button.
	/// </summary>
	private bool resumeDownload, recoverInstall, skipLauncherUpdate;
	/// <summary>
	/// Non-null exactly while Work runs; this is the single-operation guard checked across the
	/// form.
	/// </summary>
	private CancellationTokenSource work;
	private readonly Label status, detail, version, progressText, result;
	private readonly Track track;
	private readonly Button action, pause, menu, support, downloadSpeed;
	private readonly ScenePanel launchDock, projectDock;
	private readonly Label projectTitle;
	private readonly Button[] projectTabs;
	private readonly Image[] projectArt;
	/// <summary>
	/// Index into ProjectIds of the tab currently shown.
	/// </summary>
	private int activeProject;
	/// <summary>
	/// Computed by UpdateButtons and read by LayoutLaunchDock.
	/// </summary>
	private bool showPause;
	/// <summary>
	/// Text of the last error report. While idle, it turns the pause button into an error-details
	/// button; Work clears it when a new operation starts.
	/// </summary>
	private string lastErrorReport;
	private readonly FlowLayoutPanel patchHistory;
	private readonly PatchScrollPanel patchListScroll, patchScroll;
	private readonly Control history;
	private readonly ScenePanel patchCard;
	private readonly Label patchTitle, patchBody;
	private readonly Button patchBack;
	private readonly Timer patchSlide;
	private readonly Stopwatch patchSlideClock;
	/// <summary>
	/// Cache keys that UpdatePatchHistory compares to skip rebuilding; displayedInstall also drives
	/// HighlightPatch.
	/// </summary>
	private Feed displayedFeed;
	private string displayedInstall;
	/// <summary>
	/// Id of the build whose notes the card shows, or null.
	/// </summary>
	private string selectedPatch;
	private readonly ContextMenuStrip tools;
	private readonly ToolStripMenuItem choose, verify, refresh, source, gameSettings;
	private readonly Banner banner;
	// ETA should follow the current transfer speed, not the average since launch.
	private readonly Stopwatch progressClock;
	/// <summary>
	/// Baselines for DownloadProgress: the part name and byte count at the last accepted sample,
	/// and the smoothed rate in bytes per second. progressStep is the highest file count ShowFiles
	/// has shown.
	/// </summary>
	private string lastPart;
	private long lastBytes;
	private double rate;
	private int progressStep;

	/// <summary>
	/// The folder dialog starts at the saved root when that folder exists. A failure from
	/// Files.LocalPath or SaveSettings is shown and no Check runs; otherwise the dialog is disposed
	/// before Check inspects the new folder.
	/// </summary>
	private async Task ChooseRoot() {
		using (FolderBrowserDialog dialog = new FolderBrowserDialog()) {
			dialog.Description = "Выбери папку существующей сборки или создай пустую папку для установки.";
			if (Directory.Exists(settings.root)) dialog.SelectedPath = settings.root;
			if (dialog.ShowDialog(this) != DialogResult.OK) return;
			try {
				settings.root = Files.LocalPath(dialog.SelectedPath);
				SaveSettings();
			} catch (Exception exception) {
				SetProgress("Папка не выбрана", exception.Message, null);
				return;
			}
		}
		await Check(true);
	}

	/// <summary>
	/// The source folder is chosen first, then the target through SelectInstallFolder with
	/// localFiles set, so its space text leaves out the download. Cancelling either dialog ends the
	/// action.
	/// </summary>
	private async Task InstallFromFiles() {
		using (FolderBrowserDialog dialog = new FolderBrowserDialog {
			Description = "Выбери папку с файлами установщика или накопительным патчем.",
			SelectedPath = Path.GetDirectoryName(Application.ExecutablePath),
			ShowNewFolderButton = false
		}) {
			if (dialog.ShowDialog(this) != DialogResult.OK) return;
			if (!SelectInstallFolder(localFiles: true)) return;
			await Install(dialog.SelectedPath);
		}
	}

	/// <summary>
	/// Runs off the UI thread. Game.WaitForSetup reports the blocking process through Invoke, so
	/// the dock shows what it is waiting for. The previous incomplete folder replaces root only
	/// when it is set, differs from root, root is empty and the registered game folder is that
	/// previous one. For example, an empty root "New" with incompleteRoot "Old" registered returns
	/// "Old" and saves it as the root.
	/// </summary>
	private async Task<string> WaitForPreviousSetup(string root, CancellationToken token) {
		string previous = settings.incompleteRoot;
		string target = await Task.Run(delegate {
			Game.WaitForSetup(process => Invoke((Action)(delegate {
				result.Text = "Предыдущая установка ещё идёт";
				SetProgress("ОЖИДАНИЕ УСТАНОВЩИКА", process, null);
			})), token);
			// An interrupted setup folder is never deleted automatically; it is
			// reused only while the chosen target is still empty.
			if (string.IsNullOrWhiteSpace(previous) || string.Equals(root, previous, StringComparison.OrdinalIgnoreCase) ||
				!Game.Empty(root) || !string.Equals(Game.RegisteredRoot(), previous, StringComparison.OrdinalIgnoreCase))
				return root;
			return previous;
		}, token);
		// Settings are written only when the previous folder was chosen; when root comes back
		// unchanged, nothing is saved.
		if (target != root) { settings.root = target; SaveSettings(); }
		return target;
	}

	/// <summary>
	/// resumeDownload goes straight to Install. With nothing installed, the folder dialog runs; if
	/// it found an existing build in the chosen folder, installed is set and Check inspects the
	/// folder instead of installing. With a build present, Install runs only when online and the
	/// latest id differs; offline or up to date, the button plays.
	/// </summary>
	private async Task Primary() {
		if (resumeDownload) { await Install(); return; }
		if (installed == null) {
			if (!SelectInstallFolder()) return;
			if (installed != null) await Check(true);
			else await Install();
			return;
		}
		if (online && installed.id != feed.Latest.id) await Install();
		else await Play();
	}

	/// <summary>
	/// Builds a fresh modal dialog on each call. The initial path is the registered game folder,
	/// else the saved root, else empty. Only the OK path through the continue button changes
	/// settings.root, installed and recoverInstall; Cancel leaves them unchanged.
	/// </summary>
	private bool SelectInstallFolder(string previewPath = null, bool localFiles = false) {
		using (Form dialog = new Form {
			Text = "Куда установить", StartPosition = FormStartPosition.CenterParent,
			ClientSize = new Size(618, 215), FormBorderStyle = FormBorderStyle.FixedDialog,
			MaximizeBox = false, MinimizeBox = false, BackColor = Surface,
			ForeColor = Ink, Font = Font
		}) {
			Label label = new Label(); LabelAt(label, "Куда установить игру", 17, 13, 580, 32, 15.0f, Ink);
			string registered = Game.RegisteredRoot();
			TextBox path = new TextBox { Left = 19, Top = 56, Width = 449, BackColor = PanelColor,
				ForeColor = Ink, Text = registered ?? settings.root ?? "" };
			Button browse = new Button(); SetButton(browse, "Обзор…", 480, 52, 119, 33, PanelColor, Ink, 11.0f);
			Label information = new Label(); LabelAt(information, "", 16, 95, 589, 65, 10.0f, Muted);
			Button cancel = new Button(); SetButton(cancel, "Отмена", 367, 165, 108, 34, PanelColor, Ink, 11.0f);
			cancel.DialogResult = DialogResult.Cancel;
			Button install = new Button(); SetButton(install, "Продолжить", 482, 165, 117, 34, Amber, Surface, 11.0f);
			dialog.AcceptButton = install; dialog.CancelButton = cancel;
			dialog.Controls.AddRange(new Control[] { label, path, browse, information, cancel, install });
			Build selected = null;
			bool recovery = false;
			// Inspect rather than validate so an existing build in the folder
			// appears as an installation in the dialog.
			Func<string> validate = delegate {
				// Inspection writes selected and recovery, which the continue handler copies into
				// fields. A folder holding a recognised build is accepted without space checks.
				// Otherwise ValidateFreshPath and the space check run, and an IOException is
				// thrown when free space is below the estimate including temporary files; its text
				// carries the figures already placed in information.
				string full = Files.LocalPath(path.Text.Trim());
				selected = Game.InspectInstallTarget(full, feed,
					Game.RegisteredRoot(), out recovery,
					settings.incompleteRoot);
				if (selected != null) {
					information.Text = "Найдена сборка " + selected.version +
						". Продолжить с этой папкой.";
					return full;
				}
				Game.ValidateFreshPath(full);
				long needed = Game.SpaceNeeded(full, feed, null, localFiles);
				long available = new DriveInfo(Path.GetPathRoot(full)).AvailableFreeSpace;
				information.Text = (localFiles ? "Локальные файлы" :
					"Осталось скачать: " +
					Bytes(Game.DownloadBytesRemaining(full, feed, null))) +
					"  ·  Свободно: " + Bytes(available) +
					"\nНужно с учётом временных файлов: " + Bytes(needed) +
					(recovery ? "\nПрежние файлы останутся в соседней папке Domino-Recovery." : "");
				if (available < needed)
					throw new IOException(information.Text + "\nНа этом диске не хватает места.");
				return full;
			};
			// Runs on every text change: a valid path enables the continue button, and any
			// exception disables it and shows its message.
			Action update = delegate {
				try { validate(); install.Enabled = true; }
				catch (Exception exception) { information.Text = exception.Message; install.Enabled = false; }
			};
			path.TextChanged += delegate { update(); };
			browse.Click += delegate {
				using (FolderBrowserDialog browser = new FolderBrowserDialog {
					Description = "Выбери папку сборки или пустую папку для установки."
				}) {
					if (Directory.Exists(path.Text)) browser.SelectedPath = path.Text;
					if (browser.ShowDialog(dialog) == DialogResult.OK) path.Text = browser.SelectedPath;
				}
			};
			// Validation runs again on click, so the values written come from this final check;
			// success saves the root before closing with OK.
			install.Click += delegate {
				try {
					string root = validate(); settings.root = root; SaveSettings();
					installed = selected; recoverInstall = recovery;
					dialog.DialogResult = DialogResult.OK;
				} catch (Exception exception) { information.Text = exception.Message; install.Enabled = false; }
			};
			// Fills the information text for the initial path before the dialog opens.
			update();
			return dialog.ShowDialog(this) == DialogResult.OK;
		}
	}

	/// <summary>
	/// Requires an identified install and no running work. Any exception from RequireClosed,
	/// reading the game settings or the dialog is shown in the dock instead of propagating.
	/// </summary>
	private void OpenGameSettings() {
		if (installed == null || work != null) return;
		try {
			Game.RequireClosed();
			using (GameSettingsDialog dialog = new GameSettingsDialog(
				GameSettings.Read(Files.LocalPath(settings.root)))) {
				if (dialog.ShowDialog(this) != DialogResult.OK) return;
				result.Text = "Настройки сохранены";
				SetProgress("ИГРА ГОТОВА", "Настройки вступят в силу при запуске.", 1);
			}
		} catch (Exception exception) { SetProgress("Настройки недоступны", exception.Message, null); }
	}

	/// <summary>
	/// Returns early for a blocked folder, no install or running work. launching is set before Work
	/// so the action shows the launch label, the pause button stays hidden and an error is reported
	/// as a launch failure. A null process throws, which Work turns into an error report. The
	/// launcher closes only after WaitForGame returns; otherwise the buttons are refreshed, and
	/// IsDisposed covers the form being gone by then.
	/// </summary>
	private async Task Play() {
		bool started = false;
		if (blocked || installed == null || work != null) return;
		string root = Files.LocalPath(settings.root);
		launching = true;
		await Work(async delegate (CancellationToken token) {
			result.Text = "Запуск игры…";
			using (Process process = await Task.Run(delegate { return Game.Play(root, installed); }, token)) {
				// Start can return before the Mod Organizer 2 chain reaches
				// Anomaly. Only a real admitted process proves the launch.
				if (process == null)
					throw new IOException("Не удалось открыть процесс запуска.");
				SetProgress("ЗАПУСК ИГРЫ", "Ожидание Anomaly через Mod Organizer 2…", null);
				await Task.Run(delegate { Game.WaitForGame(root, process, token); }, token);
				started = true;
			}
		}, "ЗАПУСК ИГРЫ");
		launching = false;
		if (IsDisposed) return;
		if (started) Close(); else UpdateButtons();
	}

	/// <summary>
	/// Install reuses the previous incomplete folder when WaitForPreviousSetup allows it, and reads
	/// interruptedRoot before any step can change it. downloading is set only for a network
	/// install, which is what lets DownloadProgress and ShowDownloadStage update the dock.
	/// </summary>
	private async Task Install(string localSource = null) {
		await Work(async delegate (CancellationToken token) {
			string root = await WaitForPreviousSetup(Files.LocalPath(settings.root), token);
			string interruptedRoot = settings.incompleteRoot;
			resumeDownload = false;
			downloading = localSource == null;
			UpdateButtons();
			result.Text = "Целевая версия " + feed.Latest.version;
			// Resets the rate tracking so the first sample of this install starts a fresh
			// baseline.
			progressClock.Restart(); lastPart = null; progressStep = 0; rate = 0;
			bool completed = false;
			string preserved = null;
			try {
				// Install progress reaches the UI through several callbacks. The step callback
				// uses Invoke, which waits for the UI thread, so on the first step the folder is
				// saved as incomplete and applying is set before the worker continues. applying
				// then hides pause and makes FormClosing refuse to close. File-check progress goes
				// through BeginInvoke and is filtered by ShowFiles, and the last callback records
				// any folder the install preserved aside.
				int remaining = await Task.Run(delegate {
					return Game.InstallOrUpdate(root, feed, Files.Under(data, "logs"),
						DownloadProgress, delegate (string step) {
							Invoke((Action)(delegate {
								if (!applying) {
									settings.incompleteRoot = root; SaveSettings();
								}
								applying = true; UpdateButtons();
								SetProgress(step.ToUpperInvariant(),
									"Дождись завершения. Журнал доступен в папке лаунчера.", null, true);
							}));
						}, delegate(int done, int total) {
						BeginInvoke((Action)(delegate {
							ShowFiles("ПРОВЕРКА УСТАНОВКИ", done, total);
						}));
					}, token,
					statistics == null ? null : new Action<string>(statistics.Begin),
					statistics == null ? null : new Action<string, string>(statistics.Complete),
					ShowUnpacking, speedLimit, ShowDownloadStage, delegate (string path) {
						preserved = path;
					}, interruptedRoot, localSource);
				}, token);
				// Success clears the incomplete mark for this root along with the blocked and
				// recovery flags; a non-zero return reports temporary packages still in use.
				ClearIncomplete(root); completed = true;
				blocked = false; recoverInstall = false;
				result.Text = "Версия " + feed.Latest.version + " установлена";
				SetProgress("ИГРА ГОТОВА", preserved == null ? (remaining == 0 ? "" :
					"Часть временных пакетов занята. Их можно очистить через проверку файлов.") :
					"Прежняя папка: " + preserved, 1);
				FlushInstallStatistics();
			} catch (Exception exception) {
				resumeDownload = localSource == null && !applying && (
					token.IsCancellationRequested ||
					exception is DownloadInterruptedException);
				if (preserved != null) throw new IOException(exception.Message +
					" Прежняя папка сохранена: " + preserved, exception);
				throw;
			} finally {
				// A failed first install can contain mods/settings but no game
				// executable. Keep that folder blocked for recovery.
				if (applying && !completed) blocked = true;
				// A failed install can replace or quarantine an existing game
				// directory. Re-identify it so Play never targets a stale path.
				if (localSource == null && !applying && !completed && !resumeDownload &&
					installed != null) online = false;
				// Identification failing with IOException or InvalidDataException leaves installed
				// null, so the action offers a fresh install. Clearing online just above means
				// UpdateButtons treats the re-identified build as playable rather than updatable
				// until the next Check.
				try { installed = Game.Identify(root, feed); }
				catch (IOException) { installed = null; } catch (InvalidDataException) { installed = null; }
			}
		}, "ПОДГОТОВКА УСТАНОВКИ", true);
	}
	/// <summary>
	/// Resets lastPart and rate so the next DownloadProgress sample starts a new baseline. The
	/// posted update is dropped once work has ended, downloading is off or applying has begun, so a
	/// late message cannot overwrite the final status. A total of 0 shows an empty bar.
	/// </summary>
	private void ShowDownloadStage(string label, string part, long done, long total) {
		lastPart = null; rate = 0;
		BeginInvoke((Action)(delegate {
			if (work == null || !downloading || applying) return;
			SetProgress(label, part + "\n" + Bytes(done) + " из " +
				Bytes(total), total == 0 ? 0 : done / (double)total, true);
		}));
	}

	/// <summary>
	/// Throttles updates to one per 0.28 s, except the final one where done equals total. A new
	/// part, or a byte count that went backwards, resets the baseline and gives no rate sample on
	/// that call. The rate is an exponential average, 70 % old and 30 % new: from 10 MB/s, 4.5 MB
	/// in 0.3 s (15 MB/s) gives 11.5 MB/s. The remaining time is the bytes left divided by that
	/// rate.
	/// </summary>
	private void DownloadProgress(string part, long done, long total) {
		double seconds = progressClock.Elapsed.TotalSeconds;
		if (part != lastPart || done < lastBytes) {
			lastPart = part; lastBytes = done; progressClock.Restart(); seconds = 0;
		} else if (seconds < .28 && done != total) return;
		// Smooth the rate so one slow interval does not make the ETA jump.
		if (seconds > .01 && done > lastBytes) {
			double instant = (done - lastBytes) / seconds;
			rate = rate == 0 ? instant : rate * .7 + instant * .3;
		}
		progressClock.Restart(); lastBytes = done;
		string line = Bytes(done) + " из " + Bytes(total);
		if (rate > 0 && done < total) line += "  ·  " + Bytes((long)rate) + "/с  ·  Осталось " + TimeLeft((total - done) / rate);
		else if (done < total) line += "  ·  Расчёт скорости…";
		BeginInvoke((Action)(delegate {
			if (work == null || !downloading || applying) return;
			SetProgress("ЗАГРУЗКА · " + part, line, total == 0 ? 0 : done / (double)total, true);
		}));
	}

	/// <summary>
	/// Uses decimal units with one decimal place and a comma: 950,000,000 bytes gives "950,0 МБ"
	/// and 31,900,000,000 gives "31,9 ГБ". Values from 1,000,000,000 upward use gigabytes.
	/// </summary>
	private static string Bytes(long size) {
		if (size < 1000000000L) return (size / 1000000.0).ToString("0.0", Russian) + " МБ";
		return (size / 1000000000.0).ToString("0.0", Russian) + " ГБ";
	}

	/// <summary>
	/// Shows hours and minutes from one hour, minutes and seconds from one minute, and otherwise
	/// seconds rounded up. So 353 s gives "5 мин 53 с", 3725 s gives "1 ч 2 мин" and 12.2 s gives
	/// "13 с".
	/// </summary>
	private static string TimeLeft(double seconds) {
		if (seconds >= 3600) return Math.Floor(seconds / 3600) + " ч " + (int)(seconds / 60 % 60) + " мин";
		if (seconds >= 60) return Math.Floor(seconds / 60) + " мин " + (int)(seconds % 60) + " с";
		return Math.Ceiling(seconds) + " с";
	}

	/// <summary>
	/// Files.NoLinks is applied to the shortcut path before the existence check, and the user is
	/// asked before an existing shortcut is replaced. The icon is written under the data folder
	/// with a name built from the first 12 characters of Files.Hash of the icon bytes, so a changed
	/// icon gets a new file. The shortcut is created through late-bound calls on the WScript.Shell
	/// COM object. Any exception is shown in the dock, and both COM objects are released in finally
	/// even on failure.
	/// </summary>
	private void CreateShortcut() {
		object shell = null, link = null;
		try {
			string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
			string path = Path.Combine(desktop, "Co-Op DE.lnk");
			Files.NoLinks(path);
			if (File.Exists(path) && MessageBox.Show(this, "Заменить существующий ярлык Co-Op DE?",
				Product, MessageBoxButtons.YesNo) != DialogResult.Yes) return;
			byte[] icon = Resource("launcher.ico");
			string iconPath = Files.Under(data, "Domino-Geiger-" +
				Files.Hash(icon).Substring(0, 12) + ".ico");
			Files.AtomicWrite(iconPath, icon);
			Type type = Type.GetTypeFromProgID("WScript.Shell");
			shell = Activator.CreateInstance(type);
			link = type.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod,
				null, shell, new object[] { path });
			Type shortcutType = link.GetType();
			shortcutType.InvokeMember("TargetPath", BindingFlags.SetProperty, null, link,
				new object[] { Application.ExecutablePath });
			shortcutType.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link,
				new object[] { Application.StartupPath });
			shortcutType.InvokeMember("IconLocation", BindingFlags.SetProperty, null, link,
				new object[] { iconPath + ",0" });
			shortcutType.InvokeMember("Description", BindingFlags.SetProperty, null, link,
				new object[] { Product });
			shortcutType.InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
			SHChangeNotify(0x2000, 0x1005, path, IntPtr.Zero);
			SetProgress("ЯРЛЫК СОЗДАН", path, null);
		} catch (Exception exception) {
			SetProgress("Ярлык не создан", exception.Message, null);
		} finally {
			if (link != null) Marshal.FinalReleaseComObject(link);
			if (shell != null) Marshal.FinalReleaseComObject(shell);
		}
	}
	/// <summary>
	/// settings.json is read only when it is at most 32 KB; a larger file, a missing file or a null
	/// result leaves the defaults. An empty root falls back to the registered game folder.
	/// IOException, ArgumentException and UnauthorizedAccessException are swallowed; any other
	/// exception escapes the constructor and is shown by Main.
	/// </summary>
	private LauncherSettings LoadSettings() {
		string path = Files.Under(data, "settings.json");
		LauncherSettings result = new LauncherSettings();
		try {
			Files.NoLinks(path);
			if (File.Exists(path) && new FileInfo(path).Length <= 32 * 1024)
				result = Feed.Json.Deserialize<LauncherSettings>(
					File.ReadAllText(path, Files.Utf8)) ?? result;
			if (String.IsNullOrWhiteSpace(result.root)) result.root = Game.RegisteredRoot();
		} catch (Exception exception) {
			// A corrupt preference must not prevent the launcher from opening.
			if (!(exception is IOException || exception is ArgumentException ||
				exception is UnauthorizedAccessException)) throw;
		}
		return result;
	}
	/// <summary>
	/// Writes the whole settings object through Files.AtomicWrite; failures propagate to the
	/// caller, which decides how to report them.
	/// </summary>
	private void SaveSettings() {
		Files.AtomicWrite(Files.Under(data, "settings.json"),
			Files.Utf8.GetBytes(Feed.Json.Serialize(settings)));
	}
	/// <summary>
	/// Converts megabytes per second to bytes using decimal units: 2.5 gives 2,500,000, and 0 gives
	/// 0, which is shown as off. The 1000 MB/s cap keeps the result at most 1,000,000,000, inside
	/// Int32, where decimal.ToInt32 would otherwise throw OverflowException.
	/// </summary>
	private void UpdateDownloadSpeed() {
		speedLimit.BytesPerSecond = decimal.ToInt32(settings.downloadLimitMb * 1000000m);
		downloadSpeed.Text = settings.downloadLimitMb == 0 ?
			"Лимит: выкл." : "Лимит: " +
			settings.downloadLimitMb.ToString("0.#", Russian) + " МБ/с";
	}
	private const decimal MaxDownloadLimitMb = 1000m;
	/// <summary>
	/// The spinner range matches the constructor's clamp, so assigning the saved value cannot fall
	/// outside Minimum and Maximum. The new value is saved first. If saving fails, the previous
	/// value is restored and speedLimit stays unchanged; otherwise UpdateDownloadSpeed applies it
	/// to the DownloadSpeedLimit instance that download calls receive.
	/// </summary>
	private void OpenDownloadSpeed() {
		using (Form dialog = new Form {
			Text = "Скорость загрузки", StartPosition = FormStartPosition.CenterParent,
			ClientSize = new Size(400, 155), FormBorderStyle = FormBorderStyle.FixedDialog,
			MaximizeBox = false, MinimizeBox = false,
			BackColor = Surface, ForeColor = Ink, Font = Font
		}) {
			Label label = new Label(); LabelAt(label, "Максимальная скорость, МБ/с", 18, 13, 360, 25, 11f, Ink);
			NumericUpDown limit = new NumericUpDown { Left = 20, Top = 43, Width = 135,
				DecimalPlaces = 1, Increment = .5m, Minimum = 0, Maximum = MaxDownloadLimitMb,
				Value = settings.downloadLimitMb, BackColor = PanelColor, ForeColor = Ink,
				AccessibleName = label.Text };
			Label help = new Label(); LabelAt(help, "0 — без ограничения", 18, 71, 360, 25, 9f, Muted);
			Button cancel = new Button(); SetButton(cancel, "Отмена", 154, 106, 102, 32, PanelColor, Ink, 11f);
			cancel.DialogResult = DialogResult.Cancel;
			Button apply = new Button(); SetButton(apply, "Применить", 266, 106, 114, 32, Amber, Surface, 11f);
			apply.DialogResult = DialogResult.OK;
			dialog.Controls.AddRange(new Control[] { label, limit, help, cancel, apply });
			dialog.AcceptButton = apply; dialog.CancelButton = cancel;
			dialog.ActiveControl = limit;
			if (dialog.ShowDialog(this) != DialogResult.OK) return;
			decimal previous = settings.downloadLimitMb;
			settings.downloadLimitMb = limit.Value;
			try { SaveSettings(); }
			catch (Exception exception) {
				settings.downloadLimitMb = previous;
				MessageBox.Show(this, exception.Message, "Не удалось сохранить лимит", MessageBoxButtons.OK, MessageBoxIcon.Error);
				return;
			}
			UpdateDownloadSpeed();
		}
	}

	/// <summary>
	/// The user's override wins; otherwise the address comes from an embedded resource. An empty
	/// result makes Check skip the remote feed and stay offline.
	/// </summary>
	private string FeedAddress {
		get {
			return string.IsNullOrWhiteSpace(settings.source)
				? Files.Utf8.GetString(Resource("channel-address.txt")).Trim()
				: settings.source;
		}
	}
	/// <summary>
	/// A blank entry is saved as an empty override, which FeedAddress treats as the default
	/// address. A non-blank one must pass DownloadSource.ValidateFeedAddress before it is saved.
	/// Any failure is shown in the dock and no Check runs.
	/// </summary>
	private async Task ChooseSource() {
		using (Form dialog = new Form {
			Text = "Источник обновлений", StartPosition = FormStartPosition.CenterParent,
			ClientSize = new Size(555, 117), FormBorderStyle = FormBorderStyle.FixedDialog,
			MaximizeBox = false, MinimizeBox = false
		}) {
			Label label = new Label { Text = "Ссылка на подписанный канал domino-channel.json", Left = 12, Top = 12, Width = 527, Height = 24 };
			TextBox url = new TextBox { Left = 12, Top = 40, Width = 527, Text = FeedAddress };
			Button save = new Button { Left = 432, Top = 77, Width = 107, Height = 28, Text = "Сохранить", DialogResult = DialogResult.OK };
			dialog.Controls.AddRange(new Control[] { label, url, save });
			dialog.AcceptButton = save;
			if (dialog.ShowDialog(this) != DialogResult.OK) return;
			try {
				if (!string.IsNullOrWhiteSpace(url.Text)) DownloadSource.ValidateFeedAddress(url.Text.Trim());
				settings.source = url.Text.Trim(); SaveSettings();
			} catch (Exception exception) { SetProgress("Источник не изменён", exception.Message, null); return; }
		}
		await Check(true);
	}


	/// <summary>
	/// A second call while work runs returns at once without running its job. A failure after
	/// cancellation was requested is reported as a pause, whatever the exception type. Other
	/// failures are saved as an error report with the log path appended, and the result line says
	/// whether an installed build is still usable offline. finally clears the state, and a pending
	/// close from FormClosing now goes through because work is null.
	/// </summary>
	private async Task Work(Func<CancellationToken, Task> job, string heading, bool fileOperation = false) {
		if (work != null) return; lastErrorReport = null; work = new CancellationTokenSource(); applying = false; progressStep = 0; UpdateButtons();
		SetProgress(heading, "", null, fileOperation);
		try { await job(work.Token); }
		catch (Exception exception) {
			if (work.IsCancellationRequested) { result.Text = "На паузе"; SetProgress("На паузе", "Скачанные части сохранены. Можно продолжить.", null); }
			else {
				string logPath;
				lastErrorReport = LauncherErrorReport.Save(data,
					typeof(Launcher).Assembly.GetName().Version.ToString(), heading,
					settings.root, exception, out logPath);
				if (logPath != null) lastErrorReport += "\r\n\r\nЖурнал: " + logPath;
				result.Text = launching ? "Ошибка запуска игры" :
					installed != null && !blocked && !online ? "Доступна установленная версия" :
					"Операция не завершена";
				SetProgress(launching ? "Не удалось запустить игру" : "Не удалось завершить", exception.Message, null);
			}
		}
		finally {
			work.Dispose(); work = null; applying = false; downloading = false; UpdateButtons();
			if (shutting) Close();
		}
	}
	/// <summary>
	/// Shows the saved report in a read-only box. Clipboard.SetText throws ExternalException when
	/// the clipboard cannot be opened, and the button text then asks the user to try again.
	/// </summary>
	private void ShowLastError() {
		using (Form dialog = new Form {
			Text = "Co-Op DE — подробности ошибки", ClientSize = new Size(700, 420),
			StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false
		}) {
			TextBox text = new TextBox {
				Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both,
				WordWrap = false, Text = lastErrorReport,
				Bounds = new Rectangle(12, 12, 676, 350),
				Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
			};
			Button copy = new Button {
				Text = "Скопировать", Bounds = new Rectangle(12, 374, 150, 32),
				Anchor = AnchorStyles.Bottom | AnchorStyles.Left
			};
			Button close = new Button {
				Text = "Закрыть", Bounds = new Rectangle(538, 374, 150, 32),
				DialogResult = DialogResult.Cancel,
				Anchor = AnchorStyles.Bottom | AnchorStyles.Right
			};
			copy.Click += delegate {
				try { Clipboard.SetText(lastErrorReport); copy.Text = "Скопировано"; }
				catch (ExternalException) { copy.Text = "Повтори копирование"; }
			};
			dialog.Controls.AddRange(new Control[] { text, copy, close });
			dialog.CancelButton = close;
			dialog.ShowDialog(this);
		}
	}

	/// <summary>
	/// Returns the saved feed only when it fits within Feed.MaxBytes, passes Feed.Read with the
	/// public key and continues the embedded feed. The listed exception types fall back to the
	/// embedded feed; any other type propagates.
	/// </summary>
	private Feed Cached() {
		try {
			string path = Files.Under(data, "last-channel.json"); Files.NoLinks(path);
			if (File.Exists(path) && new FileInfo(path).Length <= Feed.MaxBytes) {
				Feed cached = Feed.Read(File.ReadAllBytes(path), publicKey);
				cached.RequireContinuationOf(embedded);
				return cached;
			}
		} catch (Exception exception) { if (!(exception is IOException || exception is InvalidDataException ||
			exception is ArgumentException || exception is FormatException ||
			exception is CryptographicException ||
			exception is InvalidOperationException ||
			exception is UnauthorizedAccessException)) throw; }
		return embedded;
	}
	/// <summary>
	/// Awaits inside Check must resume on the UI thread because they touch controls, so a WinForms
	/// synchronization context is installed when the current one is different or missing.
	/// </summary>
	private async Task Check(bool automatic) {
		if (!(SynchronizationContext.Current is WindowsFormsSynchronizationContext))
			SynchronizationContext.SetSynchronizationContext(
				new WindowsFormsSynchronizationContext());
		bool update = false, launcherUpdate = false, verifyInterrupted = false;
		await Work(async delegate (CancellationToken token) {
			// Each check starts from a clean slate: installed, online and the resume, recovery and
			// blocked flags are recomputed below.
			result.Text = "Проверка версии…"; resumeDownload = false; recoverInstall = false; blocked = false; online = false; installed = null;
			string address = FeedAddress; string problem = null; bool stop = false, updateError = false;
			// The cached feed is loaded first. The remote one must continue it and is written to
			// last-channel.json only after it has been read and checked. A cancelled check
			// rethrows; any other failure keeps the cached feed, leaves online false and keeps the
			// message for the dock.
			feed = await Task.Run(Cached, token); if (!string.IsNullOrWhiteSpace(address)) { try {
				Feed current = feed;
				feed = await Task.Run(delegate {
					byte[] bytes = DownloadSource.ReadFeed(address, token, null);
					Feed remote = Feed.Read(bytes, publicKey);
					remote.RequireContinuationOf(current);
					Files.AtomicWrite(Files.Under(data, "last-channel.json"), bytes);
					return remote;
				}, token); online = true;
			} catch (Exception exception) { token.ThrowIfCancellationRequested(); problem = exception.Message; } }
			Version currentVersion = typeof(Launcher).Assembly.GetName().Version;
			// Self-update runs only when online, without the skip flag and when the feed offers a
			// newer launcher. Success stops the rest of the check and closes the launcher after
			// Work; failure is recorded and the check goes on. Otherwise CleanInstalled runs with
			// the feed's launcher entry and the current version.
			if (online && !skipLauncherUpdate && LauncherSelfUpdate.Available(feed.launcher, currentVersion)) {
				result.Text = "Лаунчер " + feed.launcher.version;
				SetProgress("ОБНОВЛЕНИЕ ЛАУНЧЕРА", "После загрузки он перезапустится.", null);
				downloading = true; UpdateButtons();
				try {
					await Task.Run(delegate {
						LauncherSelfUpdate.Start(data, Application.ExecutablePath,
							feed.launcher, token, speedLimit);
					}, token);
					launcherUpdate = true;
					stop = true;
				} catch (Exception exception) {
					token.ThrowIfCancellationRequested();
					updateError = true;
					problem = "Обновление лаунчера недоступно. " + exception.Message;
				} finally {
					downloading = false; UpdateButtons();
				}
			}
			else LauncherSelfUpdate.CleanInstalled(data, feed.launcher, currentVersion);
			if (!stop && !string.IsNullOrWhiteSpace(settings.root)) {
				string root = Files.LocalPath(settings.root);
				// The wait for an earlier setup runs only when a folder is marked incomplete;
				// blocked compares the chosen root to that mark, ignoring case.
				if (!string.IsNullOrWhiteSpace(settings.incompleteRoot))
					root = await WaitForPreviousSetup(root, token);
				blocked = string.Equals(settings.incompleteRoot, root, StringComparison.OrdinalIgnoreCase);
				bool recovery = false;
				// An InvalidDataException in a blocked folder asks for an empty folder next to the
				// old one and stops the check; in any other folder it reaches Work as an error.
				try { installed = await Task.Run(delegate { return Game.InspectInstallTarget(root, feed,
					Game.RegisteredRoot(), out recovery, settings.incompleteRoot); }, token); recoverInstall = recovery; }
				catch (InvalidDataException) when (blocked) {
					result.Text = "Первая установка прервалась"; SetProgress("ВЫБЕРИ ПУСТУЮ ПАПКУ", "Выбери папку рядом с прежней, чтобы использовать скачанные архивы.", null);
					stop = true;
				}
			}
			// Without an identified build, the dock offers install or continuation. With one,
			// update is true only when online and the latest id differs. The bar is set to full
			// only when the folder is not blocked and no update is pending, and a fetch problem
			// replaces the empty detail line.
			if (!stop && installed == null)
				{ result.Text = recoverInstall ? "Предыдущая установка прервалась" : updateError ? "Лаунчер не обновился" : "Доступна версия " + feed.Latest.version; SetProgress(recoverInstall ? "ПРОДОЛЖИТЬ УСТАНОВКУ" : "ГОТОВО К УСТАНОВКЕ", recoverInstall ? "Прежние файлы останутся в соседней папке Domino-Recovery." : (problem ?? "Выбери папку, чтобы скачать и установить сборку."), null); }
			else if (!stop) { update = online && installed.id != feed.Latest.id; verifyInterrupted = blocked; result.Text = blocked ? "Нужна проверка файлов" : updateError ? "Лаунчер не обновился" : update ? "Доступна версия " + feed.Latest.version : "Версия " + installed.version + (online ? " актуальна" : " · офлайн"); SetProgress(blocked ? "ТРЕБУЕТСЯ ПРОВЕРКА ФАЙЛОВ" : update ? "ДОСТУПНО ОБНОВЛЕНИЕ " + feed.Latest.version : (online ? "ИГРА ГОТОВА" : "АВТОНОМНЫЙ РЕЖИМ"), blocked ? "Предыдущая установка прервалась. Проверь файлы через меню." : (problem ?? ""), !blocked && !update ? 1 : null); }
		}, "ПРОВЕРКА ОБНОВЛЕНИЙ");
		// After Work, a started self-update closes the window. Only automatic checks chain on,
		// first into file verification for a blocked folder, then into an install when an update
		// was found and the folder is no longer blocked.
		if (launcherUpdate) { if (!IsDisposed) Close(); return; }
		if (!automatic || shutting) return;
		if (verifyInterrupted) await CheckFiles();
		if (update && !blocked && !shutting) await Install();
	}

	/// <summary>
	/// The build and root are captured before Work; verification and repair run against expected
	/// rather than re-reading the installed field.
	/// </summary>
	private async Task CheckFiles() {
		if (installed == null) return;
		Build expected = installed;
		string root = Files.LocalPath(settings.root);
		await Work(async delegate (CancellationToken token) {
			result.Text = "Проверка файлов…";
			List<GameFile> bad = await Task.Run(delegate { return Game.Verify(root, expected, delegate (int done, int total) { BeginInvoke((Action)(delegate { ShowFiles("ПРОВЕРКА ФАЙЛОВ", done, total); })); }, token); }, token);
			// A clean result clears verified temporary packages; a non-zero return means some are
			// held by another process. It also clears the incomplete mark, and counts the install
			// in statistics only when the verified build is the feed's latest.
			if (bad.Count == 0) {
				int stale = await Task.Run(delegate { return Game.ClearVerifiedCache(root, feed, expected); }, token);
				ClearIncomplete(root); blocked = false;
				result.Text = "Файлы в порядке";
				SetProgress("ФАЙЛЫ В ПОРЯДКЕ", stale == 0 ? "" :
					"Часть временных пакетов занята другим процессом.", 1);
				// Count only a fully verified, current build.
				if (statistics != null && expected.id == feed.Latest.id) {
					statistics.Complete(root, expected.version);
					FlushInstallStatistics();
				}
				return;
			}
			// Otherwise the folder is blocked, the dock shows the count and the first bad path,
			// and the repair download runs with downloading set so the pause and speed-limit
			// buttons appear.
			blocked = true; result.Text = "Нужно восстановить: " + bad.Count.ToString("N0", Russian); SetProgress("ПОВРЕЖДЁННЫЕ ИЛИ ПРОПАВШИЕ ФАЙЛЫ · " + bad.Count, bad[0].path, null);
			downloading = true; UpdateButtons();
			progressClock.Restart(); lastPart = null; rate = 0;
			try {
				progressStep = 0; result.Text = "Восстановление файлов…";
				await RepairKnownDamage(settings, root, SaveSettings,
					delegate { return Task.Run(delegate { return Game.RepairFromRelease(
						root, expected, bad, delegate(int done, int total) {
							BeginInvoke((Action)(delegate {
								ShowFiles("ВОССТАНОВЛЕНИЕ ФАЙЛОВ", done, total);
							}));
						}, token, null, speedLimit, ShowDownloadStage); }, token); });
			} finally {
				downloading = false; UpdateButtons();
			}
			// Checked after the repair returns: if cancellation was requested, the incomplete mark
			// is kept and Work reports a pause instead of success.
			token.ThrowIfCancellationRequested();
			ClearIncomplete(root); blocked = false;
			result.Text = "Восстановлено файлов: " + bad.Count.ToString("N0", Russian);
			SetProgress("ФАЙЛЫ ВОССТАНОВЛЕНЫ", "Восстановлено файлов: " + bad.Count, 1);
		}, "ПРОВЕРКА ФАЙЛОВ", true);
	}
	/// <summary>Marks the folder as incomplete and saves that before the repair runs.</summary>
	internal static async Task RepairKnownDamage(LauncherSettings state, string root,
		Action saveSettings, Func<Task> repair) {
		// The mark is saved before the repair starts; if saving throws, the repair never runs.
		state.incompleteRoot = root; saveSettings();
		await repair();
	}
	/// <summary>
	/// Clears the mark only when it names this root, ignoring case; a mark for another folder is
	/// left alone.
	/// </summary>
	private void ClearIncomplete(string root) {
		if (!string.Equals(settings.incompleteRoot, root, StringComparison.OrdinalIgnoreCase))
			return;
		settings.incompleteRoot = null; SaveSettings();
	}
	/// <summary>
	/// BeginInvoke posts can arrive after work ends or out of order. They are dropped when no work
	/// runs, or when lower than the highest count shown, except for the final done == total update.
	/// For example, after 40 of 100, a late 38 is ignored.
	/// </summary>
	private void ShowFiles(string label, int done, int total) {
		if (work == null || (done != total && done < progressStep)) return;
		progressStep = done;
		SetProgress(label, done.ToString("N0") + " из " + total.ToString("N0") + " файлов", (double)done / total, true);
	}
	/// <summary>
	/// Dropped unless work is in its applying stage. Once postInstall has a value, the line shows
	/// the stage clock, or read and written bytes plus either the idle time (after 30 s without
	/// disk activity) or the stage clock. Before that the file count is shown, capped at total,
	/// with the bar held at 99 % until done reaches total, so 999 of 1000 shows 99 % rather than a
	/// rounded 100 %. A total of 0 or less hides the bar.
	/// </summary>
	private void ShowUnpacking(string label, int done, int total,
		TimeSpan? postInstall, PatchIoSample? activity) {
		BeginInvoke((Action)(delegate {
			if (work == null || !applying) return;
			// After extraction, show the stage clock and disk activity instead
			// of a file count.
			if (postInstall != null) {
				string stageClock = StageTime(postInstall.Value);
				string line = "Распаковка 100% · Время этапа " + stageClock;
				if (activity != null) {
					PatchIoSample sample = activity.Value;
					line = "Чтение " + Bytes((long)sample.Read) + " · Запись " +
						Bytes((long)sample.Written) + "\n" +
						(sample.Idle.TotalSeconds >= 30
							? "Без чтения и записи " + StageTime(sample.Idle)
							: "Время этапа " + stageClock);
				}
				SetProgress(label.ToUpperInvariant(), line, null, true);
				return;
			}
			string shownDone = (total > 0 ? Math.Min(done, total) : done)
				.ToString("N0", Russian);
			string counted = total > 0 ? shownDone + " из " + total.ToString("N0", Russian) + " файлов" :
				"Распаковано файлов — " + shownDone;
			double? progress = total <= 0 ? null :
				(done >= total ? 1 : Math.Min(.99, done / (double)total));
			SetProgress(label.ToUpperInvariant(), counted, progress, true);
		}));
	}

	/// <summary>
	/// Under an hour the format is minutes:seconds, and from an hour it is hours:minutes:seconds:
	/// 75 s gives "01:15" and 3725 s gives "1:02:05".
	/// </summary>
	private static string StageTime(TimeSpan elapsed) {
		return elapsed.ToString(elapsed.TotalHours >= 1 ?
			"h\\:mm\\:ss" : "mm\\:ss", Russian);
	}
	/// <summary>
	/// File operations append the install root on its own line of the detail text. A percentage
	/// appears only for file operations with a value; status then shrinks to 259 − 20 − 8 = 231
	/// pixels and aligns left. The rows below are restacked: result at 119 with the bar or 104
	/// without, action 6 pixels under result, and detail 12 under action. A null value hides the
	/// bar and sets it to zero.
	/// </summary>
	private void SetProgress(string heading, string line, double? value, bool fileOperation = false) {
		status.Text = heading;
		detail.Text = fileOperation && !String.IsNullOrWhiteSpace(settings.root)
			? String.IsNullOrEmpty(line) ? settings.root : line + Environment.NewLine + settings.root
			: line;
		// File operations with a known value show an exact percentage beside the label.
		bool showPercent = fileOperation && value != null;
		status.Width = showPercent ? progressText.Left - status.Left - 8 : track.Width;
		status.TextAlign = showPercent ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleCenter;
		progressText.Visible = showPercent;
		progressText.Text = showPercent ? value.Value.ToString("P0") : "";
		track.Visible = showPercent; track.Value = value ?? 0;
		result.Top = showPercent ? 119 : 104;
		action.Top = result.Bottom + 6;
		detail.Top = action.Bottom + 12;
		LayoutLaunchDock();
	}
	/// <summary>
	/// The dock's height follows its lowest visible element plus 16 pixels, and the dock sits
	/// DockMargin from the banner's right and bottom edges. With no detail and no pause, action
	/// ends at 173, giving a height of 189 placed at (670, 360) on a 1040×585 banner. The speed
	/// button appears only during a pausable download, when pause narrows to 116 pixels.
	/// </summary>
	private void LayoutLaunchDock() {
		bool hasDetail = !string.IsNullOrEmpty(detail.Text);
		detail.Visible = hasDetail;
		pause.Visible = showPause;
		pause.Top = hasDetail ? detail.Bottom + 5 : action.Bottom + 11;
		bool hasSpeedLimit = showPause && downloading;
		downloadSpeed.Visible = hasSpeedLimit;
		pause.Width = hasSpeedLimit ? 116 : track.Width;
		downloadSpeed.Top = pause.Top;
		int contentBottom = showPause ? pause.Bottom : hasDetail ? detail.Bottom : action.Bottom;
		int height = contentBottom + 16;
		launchDock.SetBounds(banner.ClientSize.Width - launchDock.Width - DockMargin, banner.ClientSize.Height - height - DockMargin, launchDock.Width, height);
	}
	/// <summary>
	/// The patch list is refreshed first so row colours follow the current installed build. The
	/// action label follows a fixed priority, from the busy states down to play. The action stays
	/// enabled in a blocked folder when an update is available or nothing is installed. Pause shows
	/// for pausable work, or when idle with an error report, in which case it is labelled as error
	/// details.
	/// </summary>
	private void UpdateButtons() {
		UpdatePatchHistory();
		bool busy = work != null;
		// A newer feed blocks Play, but an interrupted repair must stay actionable.
		bool newer = installed != null && installed.id != feed.Latest.id && online;
		action.Text = launching ? "ЗАПУСК" : applying ? "УСТАНОВКА" : downloading ? "ЗАГРУЗКА" :
			busy ? "ОЖИДАНИЕ" : resumeDownload || recoverInstall ? "ПРОДОЛЖИТЬ" :
			installed == null ? "УСТАНОВИТЬ" :
			newer ? "ОБНОВИТЬ" : "ИГРАТЬ";
		action.Enabled = !busy && (!blocked || newer || installed == null);
		menu.Enabled = !busy;
		showPause = busy && !applying && !launching || !busy && lastErrorReport != null;
		pause.Text = !busy && lastErrorReport != null ? "Подробности ошибки" : "Пауза";
		LayoutLaunchDock();
		// Menu items are disabled during work; verify and game settings also need an installed
		// build.
		choose.Enabled = refresh.Enabled = source.Enabled = !busy;
		verify.Enabled = !busy && installed != null; gameSettings.Enabled = !busy && installed != null;
	}
}
