/*
 * Applies the app configuration, then runs the main window until closed.
 */
namespace RemoteControlledFartMachine;

internal static class Program {
    [STAThread]
    private static void Main() {
        ApplicationConfiguration.Initialize();
        Application.Run(new MainWindow());
    }
}
