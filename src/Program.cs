namespace VelteDor.Launcher;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();

        FirstRunInstall.CleanUpInstaller(args);
        FirstRunInstall.RemoveSupersededLauncher();
        if (FirstRunInstall.ShouldExitAfterInstall())
            return;

        LauncherLog.Start(new LauncherPaths());

        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) => Unhandled(e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Unhandled(e.ExceptionObject);

        Application.Run(new MainWindow());
    }

    private static void Unhandled(object error)
    {
        LauncherLog.Write("Unhandled error: " + error);
        CrashReporter.Report("ui", error.ToString() ?? string.Empty);
    }
}
