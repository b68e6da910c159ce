/*
 * Shows a window with a drawn header, a remote picture, a machine picture, a mode checkbox and a
 * status line. Clicks inside a fixed region of the remote picture play embedded WAV sounds on a
 * background task. Normal mode plays one sound per click and steps through them; checked mode
 * repeats one sound until clicked again. The shared playbackVersion counter is incremented before
 * each start and each stop, and a worker whose captured version no longer matches treats itself as
 * cancelled. Status changes from workers are posted to the UI thread through SafeUi.
 */
using System.Drawing.Drawing2D;
using System.Reflection;
using System.Media;

namespace RemoteControlledFartMachine;

internal sealed class MainWindow : Form {
    private readonly PictureBox remoteView;
    private readonly PictureBox machineView;
    private readonly Panel headerPanel;
    private readonly Label status;
    private readonly CheckBox quateraToggle;
    private readonly Panel modePanel;
    private readonly Image remoteImage = LoadImage("remote.png");
    private readonly Image machineImage = LoadImage("machine.png");
    /// <summary>
    /// Holds five sound clips: element i-1 holds the resource whose name ends in "fart" plus i plus
    /// ".wav". Lookup failures throw while the window is being constructed.
    /// </summary>
    private readonly byte[][] sounds = Enumerable.Range(1, 5).Select(i =>
        LoadBytes($"fart{i}.wav")).ToArray();
    /// <summary>
    /// Guards activePlayer, which the worker sets in PlayOne and StopAudio on the UI thread reads.
    /// </summary>
    private readonly object audioLock = new();
    private SoundPlayer? activePlayer;
    /// <summary>
    /// Advances only after a single play finishes unstopped.
    /// </summary>
    private int nextSound;
    private int playbackVersion;
    /// <summary>
    /// busy blocks new single plays while one runs, looping decides whether a checked-mode click
    /// stops or starts, and shuttingDown silences status writes during close.
    /// </summary>
    private bool busy, looping, shuttingDown;

    public MainWindow() {
        Text = "Remote Controlled Fart Machine";
        BackColor = Color.White;
        ClientSize = new(1180, 800);
        AutoScaleMode = AutoScaleMode.None;
        MinimumSize = new(920, 690);
        StartPosition = FormStartPosition.CenterScreen;
        Font = new("Segoe UI", 11);
        DoubleBuffered = true;
        Icon = new Icon(Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("RemoteControlledFartMachine.Assets.fartcloud.ico")!);

        headerPanel = new() { BackColor = Color.White };
        headerPanel.Paint += PaintHeader;
        remoteView = new() {
            Image = remoteImage, SizeMode = PictureBoxSizeMode.Zoom,
            Cursor = Cursors.Default
        };
        remoteView.MouseClick += RemoteClicked;
        remoteView.MouseMove += (_, e) => remoteView.Cursor =
            IsOrangeButton(e.Location) ? Cursors.Hand : Cursors.Default;
        machineView = new() { Image = machineImage,
            SizeMode = PictureBoxSizeMode.Zoom };
        quateraToggle = new() {
            Text = "Robin's Mode", Appearance = Appearance.Normal,
            AutoSize = true, Font = new("Segoe UI Semibold", 13, FontStyle.Bold),
            ForeColor = Color.FromArgb(26, 33, 45), Cursor = Cursors.Hand,
            Padding = new(4)
        };
        quateraToggle.CheckedChanged += (_, _) => {
            StopAudio();
            status.Text = quateraToggle.Checked
                ? "Robin's Mode ON — press orange button to start looping"
                : "Normal mode — press orange button to play";
        };
        modePanel = new() { BackColor = Color.FromArgb(247, 249, 252) };
        modePanel.Controls.Add(quateraToggle);
        status = new() {
            Text = "Ready — press the orange button", TextAlign = ContentAlignment.MiddleCenter,
            Font = new("Segoe UI", 10), ForeColor = Color.FromArgb(82, 92, 108)
        };
        // The header is added last and then brought to the front so the pictures and the panel
        // never draw over it.
        Controls.AddRange([remoteView, machineView, modePanel, status, headerPanel]);
        headerPanel.BringToFront();
        Resize += (_, _) => Arrange();
        Arrange();
    }

    private void PaintHeader(object? sender, PaintEventArgs e) {
        Graphics graphics = e.Graphics;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        const string title = "Remote Controlled Fart Machine";
        Rectangle titleArea = new(20, 12, Math.Max(1, headerPanel.ClientSize.Width - 40), 65);
        Font? titleFont = null;
        // Tries pixel sizes from 36 down to 12 and keeps the first that fits on one line in
        // titleArea. Each rejected font is disposed.
        for (float size = 36; size >= 12; size--) {
            Font candidate = new("Bahnschrift", size, FontStyle.Bold, GraphicsUnit.Pixel);
            Size measured = TextRenderer.MeasureText(graphics, title, candidate,
                new(int.MaxValue, int.MaxValue),
                TextFormatFlags.NoPadding | TextFormatFlags.SingleLine);
            if (measured.Width <= titleArea.Width && measured.Height <= titleArea.Height) {
                titleFont = candidate;
                break;
            }
            candidate.Dispose();
        }
        using Font headerFont = titleFont ?? new("Bahnschrift", 12, FontStyle.Bold);
        TextRenderer.DrawText(graphics, title, headerFont, titleArea,
            Color.FromArgb(22, 27, 35),
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter |
            TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
        using Font subtitleFont = new("Segoe UI", 10, FontStyle.Italic);
        TextRenderer.DrawText(graphics, "Developed By Sam Carter", subtitleFont,
            new Rectangle(30, 91, Math.Max(1, headerPanel.Width - 60), 30),
            Color.FromArgb(80, 88, 100),
            TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
        using Pen divider = new(Color.FromArgb(35, 105, 230), 3);
        graphics.DrawLine(divider, 24, 137, Math.Max(24, headerPanel.Width - 24), 137);
    }

    private void Arrange() {
        int width = ClientSize.Width; int height = ClientSize.Height;
        headerPanel.SetBounds(0, 0, width, 151); headerPanel.Invalidate();
        // At the initial 1180x800 client size, controlsTop is 696 and the pictures get 533 pixels
        // of height. The minimum is 120.
        int top = 163; int controlsTop = height - 104; int pictureHeight = Math.Max(120, controlsTop - top);
        // At a width of 1180, the remote gets 507 pixels and the machine starts at 527 with a
        // width of 639.
        int remoteWidth = (int)(width * 0.43);
        remoteView.SetBounds(8, top, remoteWidth, pictureHeight);
        machineView.SetBounds(remoteWidth + 20, top, Math.Max(1, width - remoteWidth - 34), pictureHeight);
        int panelWidth = Math.Min(340, remoteWidth - 24);
        modePanel.SetBounds(22, height - 94, Math.Max(150, panelWidth), 46);
        quateraToggle.Location = new(12, (modePanel.Height - quateraToggle.Height) / 2);
        status.SetBounds(18, height - 42, Math.Max(1, width - 36), 28); Invalidate();
    }

    private bool IsOrangeButton(Point point) {
        // Reproduces the Zoom layout: the image is scaled by the smaller ratio and centred, so the
        // click is mapped back to 0..1 image coordinates.
        float scale = Math.Min((float)remoteView.ClientSize.Width / remoteImage.Width,
            (float)remoteView.ClientSize.Height / remoteImage.Height);
        // A view with zero size gives a zero scale, which counts as a miss.
        if (scale <= 0) return false;
        float x0 = (remoteView.ClientSize.Width - remoteImage.Width * scale) / 2f;
        float y0 = (remoteView.ClientSize.Height - remoteImage.Height * scale) / 2f;
        float imageX = (point.X - x0) / (remoteImage.Width * scale);
        float imageY = (point.Y - y0) / (remoteImage.Height * scale);
        // For example, with a 507x533 view and a 1000x1000 image, the scale is 0.507 and y0 is 13.
        // A click at (150, 200) maps to (0.296, 0.369), which is inside the region.
        return imageX >= .17f && imageX <= .47f && imageY >= .23f && imageY <= .41f;
    }

    private void RemoteClicked(object? sender, MouseEventArgs e) {
        if (e.Button != MouseButtons.Left || !IsOrangeButton(e.Location)) return;
        if (quateraToggle.Checked) { if (looping) StopAudio(); else StartLoop(); }
        else if (!busy) StartSingle();
    }

    private void StartSingle() {
        busy = true;
        // Captured on the UI thread so the worker uses the index and version as they were at the
        // click.
        int index = nextSound; int version = ++playbackVersion;
        status.Text = $"Playing fart {index + 1} of {sounds.Length}";
        Task.Run(() => {
            bool completed = false, failed = false;
            // completed stays false if a stop or a new start changed the version during playback,
            // so nextSound is not advanced.
            try { PlayOne(index, version); completed = version == Volatile.Read(ref playbackVersion); }
            catch (Exception error) { failed = true; if (version == Volatile.Read(ref playbackVersion)) ShowError(error.Message, version); }
            finally { SafeUi(() => {
                // A newer playback or a stop now owns busy and the status, so this stale worker
                // leaves them alone.
                if (version != playbackVersion) return;
                // For example, after index 4 finishes, (4 + 1) % 5 wraps to 0.
                if (completed) nextSound = (index + 1) % sounds.Length;
                busy = false;
                // After a failure the error that ShowError queued first stays on screen.
                if (!failed) status.Text = completed ? $"Fart {index + 1} finished — ready"
                    : "Ready — press the orange button";
            }); }
        });
    }

    private void StartLoop() {
        looping = true; busy = true; int version = ++playbackVersion;
        status.Text = "Robin's Mode running — press orange button to stop";
        Task.Run(() => {
            bool failed = false;
            // Always repeats sounds[2]. PlaySync blocks, so the version is rechecked only between
            // repeats, and StopAudio cuts the current repeat short through activePlayer.
            try { while (version == Volatile.Read(ref playbackVersion)) PlayOne(2, version); }
            catch (Exception error) { failed = true; if (version == Volatile.Read(ref playbackVersion)) ShowError(error.Message, version); }
            finally { SafeUi(() => {
                if (version != playbackVersion) return;
                busy = false; looping = false; if (!failed) status.Text = "Robin's Mode stopped"; }); }
        });
    }

    private void PlayOne(int index, int version) {
        using MemoryStream stream = new(sounds[index], writable: false);
        using SoundPlayer player = new(stream);
        lock (audioLock) {
            if (version != Volatile.Read(ref playbackVersion)) return;
            activePlayer = player;
        }
        try {
            player.Load();
            if (version == Volatile.Read(ref playbackVersion)) player.PlaySync();
        } finally {
            // Clears the field only if no other player replaced it.
            lock (audioLock) if (ReferenceEquals(activePlayer, player)) activePlayer = null;
        }
    }

    private void StopAudio() {
        // Incremented before stopping so every worker sees the cancellation even if no player is
        // registered yet.
        playbackVersion++;
        lock (audioLock) activePlayer?.Stop();
        busy = looping = false;
        if (!shuttingDown) status.Text = quateraToggle.Checked
            ? "Robin's Mode stopped" : "Ready — press the orange button";
    }

    /// <summary>
    /// Queued to the UI thread and dropped there if another start or stop happened first.
    /// </summary>
    private void ShowError(string message, int version) => SafeUi(() => {
        if (version == playbackVersion) status.Text = "Audio error: " + message;
    });

    private void SafeUi(Action action) {
        // Skipped once closing or before a handle exists. The catch covers the handle disappearing
        // between this check and BeginInvoke.
        if (shuttingDown || IsDisposed || !IsHandleCreated) return;
        try { BeginInvoke(action); } catch (InvalidOperationException) { }
    }

    protected override void OnFormClosing(FormClosingEventArgs e) {
        // shuttingDown is set first so StopAudio leaves the status untouched and later posts are
        // dropped.
        shuttingDown = true; StopAudio(); base.OnFormClosing(e);
    }

    private static byte[] LoadBytes(string file) {
        var assembly = Assembly.GetExecutingAssembly();
        // Matches on "." plus the name, ignoring case. The dot keeps "fart1.wav" from matching a
        // name ending "fart11.wav". Single throws on zero or several matches.
        string resource = assembly.GetManifestResourceNames()
            .Single(n => n.EndsWith("." + file, StringComparison.OrdinalIgnoreCase));
        using var stream = assembly.GetManifestResourceStream(resource)!;
        using var memory = new MemoryStream(); stream.CopyTo(memory); return memory.ToArray();
    }

    private static Image LoadImage(string file) {
        using var memoryStream = new MemoryStream(LoadBytes(file));
        using var image = Image.FromStream(memoryStream);
        // Copies into a new Bitmap because an image from Image.FromStream needs its stream, which
        // is disposed on return.
        return new Bitmap(image);
    }
}
