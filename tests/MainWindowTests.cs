namespace RemoteControlledFartMachine.Tests;

public class MainWindowTests {
    const string Ready = "Ready — press the orange button";

    [Fact]
    public void StartShowsPicturesToggleAndReadyStatus() {
        using var window = Open();
        Assert.Equal(2, window.Controls.OfType<PictureBox>().Count(view => view.Image != null));
        Assert.Equal("Robin's Mode", Toggle(window).Text);
        Assert.Equal(Ready, Status(window).Text);
    }

    static MainWindow Open() {
        var window = new MainWindow();
        window.Show();
        Application.DoEvents();
        return window;
    }

    static Label Status(MainWindow window) => window.Controls.OfType<Label>().Single();

    static CheckBox Toggle(MainWindow window) =>
        window.Controls.OfType<Panel>().SelectMany(p => p.Controls.OfType<CheckBox>()).Single();
}
