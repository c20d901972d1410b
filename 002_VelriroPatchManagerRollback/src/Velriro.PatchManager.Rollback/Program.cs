/*
 * Runs the Avalonia desktop app with a Serilog file logger and returns 1 if the app throws during
 * startup or while running. Main sets up a logger in a timestamped file before anything else and
 * flushes it on exit. ReconfigureLoggingForRollback later swaps in a logger named after the
 * backup. Both loggers go through CreateFileLogger, so they share the same folder.
 */
using Avalonia;
using Avalonia.ReactiveUI;
using Serilog;

namespace Velriro.PatchManager.Rollback;

public static class Program
{
    /// <summary>
    /// Log folder, the one that ResultsViewModel.LogPath shows.
    /// </summary>
    private static readonly string LogDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "VelriroPatchManager", "Logs");

    [STAThread]
    public static int Main(string[] args)
    {
        // The logger is set up before the try block, so the Fatal call in the catch block always
        // has a file to write to.
        Log.Logger = CreateFileLogger($"HotfixRollback_{DateTime.Now:yyyyMMdd_HHmmss}.log");
        try
        {
            Log.Information("Hotfix Rollback starting");
            return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "Hotfix Rollback terminated unexpectedly");
            return 1;
        }
        finally
        {
            // Flushing here makes sure buffered entries, including any fatal one, reach the file
            // before the process exits.
            Log.CloseAndFlush();
        }
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace()
            .UseReactiveUI();

    /// <summary>
    /// Moves the log to a file named for the backup being rolled back, in the same folder.
    /// </summary>
    public static void ReconfigureLoggingForRollback(string backupId, DateTime timestamp)
    {
        // Closing the old logger first writes out its pending entries before Log.Logger is
        // replaced.
        Log.CloseAndFlush();
        Log.Logger = CreateFileLogger($"Rollback_{backupId}_{timestamp:yyyyMMdd_HHmmss}.log");
        Log.Information("Logging rollback of backup {BackupId} created {Timestamp}", backupId, timestamp);
    }

    /// <summary>
    /// Debug is the lowest level kept, so Verbose entries are dropped.
    /// </summary>
    private static Serilog.Core.Logger CreateFileLogger(string fileName) =>
        new LoggerConfiguration()
            .MinimumLevel.Debug()
            .WriteTo.File(Path.Combine(LogDirectory, fileName))
            .CreateLogger();
}
