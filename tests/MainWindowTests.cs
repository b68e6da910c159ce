/*
 * Drives a shown MainWindow from outside by calling the protected OnMouseClick, OnMouseMove and
 * OnClick handlers through reflection, then checks the single status label's text. Controls are
 * found by type and order: the first PictureBox is the remote, the last is the machine, and the
 * check box sits inside a Panel. Clicks are aimed at the orange button by redoing the Zoom scaling
 * of the remote picture. Timed playback only moves forward while Pump or WaitFor runs
 * Application.DoEvents.
 */
namespace RemoteControlledFartMachine.Tests;

public class MainWindowTests {
    /// <summary>
    /// Exact status texts the window is expected to show.
    /// </summary>
    const string Ready = "Ready — press the orange button";
    const string RobinOn = "Robin's Mode ON — press orange button to start looping";
    const string RobinRunning = "Robin's Mode running — press orange button to stop";
    const string NormalMode = "Normal mode — press orange button to play";

    [Fact]
    public void StartShowsPicturesToggleAndReadyStatus() {
        using var window = Open();
        Assert.Equal(2, window.Controls.OfType<PictureBox>().Count(view => view.Image != null));
        Assert.Equal("Robin's Mode", Toggle(window).Text);
        Assert.Equal(Ready, Status(window).Text);
    }

    [Fact]
    public void PressPlaysTheFiveSoundsInTurnAndIgnoresOtherClicks() {
        using var window = Open();
        for (int press = 0; press < 6; press++) {
            // Six presses cycle through the sounds as 1..5 and then wrap, so press 5 plays fart 1
            // again.
            int fart = press % 5 + 1;
            Click(window, MouseButtons.Left, OrangeButton(window));
            Assert.Equal($"Playing fart {fart} of 5", Status(window).Text);
            // Each press waits for its own finish text before the next press.
            WaitFor(window, $"Fart {fart} finished — ready");
        }
        // A click off the button and a right-click on it must both leave the status alone, and the
        // next left press goes on with fart 2.
        Click(window, MouseButtons.Left, new Point(1, 1));
        Click(window, MouseButtons.Right, OrangeButton(window));
        Assert.Equal("Fart 1 finished — ready", Status(window).Text);
        Click(window, MouseButtons.Left, OrangeButton(window));
        Assert.Equal("Playing fart 2 of 5", Status(window).Text);
    }

    [Fact]
    public void HoverOverTheOrangeButtonShowsTheHand() {
        using var window = Open();
        Raise(Remote(window), "OnMouseMove", Mouse(MouseButtons.None, OrangeButton(window)));
        Assert.Equal(Cursors.Hand, Remote(window).Cursor);
        Raise(Remote(window), "OnMouseMove", Mouse(MouseButtons.None, new Point(1, 1)));
        Assert.Equal(Cursors.Default, Remote(window).Cursor);
    }

    [Fact]
    public void RobinsModeStartsAndStopsTheLoop() {
        using var window = Open();
        Raise(Toggle(window), "OnClick", EventArgs.Empty);
        Assert.Equal(RobinOn, Status(window).Text);
        Click(window, MouseButtons.Left, OrangeButton(window));
        Assert.Equal(RobinRunning, Status(window).Text);
        // A 300 ms fixed wait, because the done check never succeeds, shows the loop keeps
        // running.
        Pump(() => false, 300);
        Assert.Equal(RobinRunning, Status(window).Text);
        Click(window, MouseButtons.Left, OrangeButton(window));
        Assert.Equal("Robin's Mode stopped", Status(window).Text);
        Raise(Toggle(window), "OnClick", EventArgs.Empty);
        Assert.Equal(NormalMode, Status(window).Text);

        // Switching the mode off while the loop runs must stop it and restart the sequence at fart
        // 1.
        Raise(Toggle(window), "OnClick", EventArgs.Empty);
        Click(window, MouseButtons.Left, OrangeButton(window));
        Raise(Toggle(window), "OnClick", EventArgs.Empty);
        Pump(() => false, 300);
        Assert.Equal(NormalMode, Status(window).Text);
        Click(window, MouseButtons.Left, OrangeButton(window));
        Assert.Equal("Playing fart 1 of 5", Status(window).Text);
    }

    [Fact]
    public void LayoutFollowsTheWindowSize() {
        using var window = Open();
        window.ClientSize = new Size(1000, 720);
        Application.DoEvents();
        Control modePanel = Toggle(window).Parent;
        // The mode panel sits 94 px and the status 42 px above the bottom of the client area.
        Assert.Equal(720 - 94, modePanel.Top);
        Assert.Equal(720 - 42, Status(window).Top);
        PictureBox machine = window.Controls.OfType<PictureBox>().Last();
        Assert.True(Remote(window).Right < machine.Left);
        Assert.True(machine.Right <= 1000 && machine.Bottom < modePanel.Top);
    }

    [Fact]
    public void ClosingWhileLoopingLeavesTheStatusAlone() {
        // No using here, since Close itself must dispose the window; the label is captured first
        // so it can be read afterwards.
        var window = Open();
        Raise(Toggle(window), "OnClick", EventArgs.Empty);
        Click(window, MouseButtons.Left, OrangeButton(window));
        Label status = Status(window);
        window.Close();
        Pump(() => false, 300);
        Assert.True(window.IsDisposed);
        Assert.Equal(RobinRunning, status.Text);
    }

    static MainWindow Open() {
        var window = new MainWindow();
        window.Show();
        Application.DoEvents();
        return window;
    }

    /// <summary>
    /// Single throws unless the window holds exactly one Label.
    /// </summary>
    static Label Status(MainWindow window) => window.Controls.OfType<Label>().Single();

    static PictureBox Remote(MainWindow window) => window.Controls.OfType<PictureBox>().First();

    /// <summary>
    /// The check box is not a direct child of the window, so each Panel is searched.
    /// </summary>
    static CheckBox Toggle(MainWindow window) =>
        window.Controls.OfType<Panel>().SelectMany(p => p.Controls.OfType<CheckBox>()).Single();

    // The middle of the orange button, found in the picture as Zoom letterboxes it.
    static Point OrangeButton(MainWindow window) {
        PictureBox remote = Remote(window);
        Size image = remote.Image.Size, view = remote.ClientSize;
        // For example, a 400x800 image in a 400x400 view gives scale 0.5, so the point is x = 100
        // + 64 = 164 and y = 0 + 128 = 128.
        float scale = Math.Min((float)view.Width / image.Width, (float)view.Height / image.Height);
        return new Point((int)((view.Width - image.Width * scale) / 2 + .32f * image.Width * scale),
            (int)((view.Height - image.Height * scale) / 2 + .32f * image.Height * scale));
    }

    static MouseEventArgs Mouse(MouseButtons button, Point point) =>
        new(button, 1, point.X, point.Y, 0);

    static void Click(MainWindow window, MouseButtons button, Point point) =>
        Raise(Remote(window), "OnMouseClick", Mouse(button, point));

    /// <summary>
    /// The On* methods are protected, so they are looked up as non-public instance members of
    /// Control and called directly, with no window message involved.
    /// </summary>
    static void Raise(Control control, string method, EventArgs args) =>
        typeof(Control).GetMethod(method, System.Reflection.BindingFlags.Instance |
            System.Reflection.BindingFlags.NonPublic)!.Invoke(control, [args]);

    // Pumps the window's messages until done says so or the time is up.
    static void Pump(Func<bool> done, int milliseconds) {
        var watch = System.Diagnostics.Stopwatch.StartNew();
        while (!done() && watch.ElapsedMilliseconds < milliseconds) {
            // The short sleep keeps the loop from spinning while timers come due.
            Application.DoEvents(); Thread.Sleep(5);
        }
    }

    static void WaitFor(MainWindow window, string text) {
        // The wait is capped at 5 s; the assertion then reports the actual text if it never
        // appeared.
        Pump(() => Status(window).Text == text, 5000);
        Assert.Equal(text, Status(window).Text);
    }
}
