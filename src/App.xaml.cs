using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Corkboard.Services;

namespace Corkboard;

public partial class App : System.Windows.Application
{
    private static readonly string CrashLogPath = System.IO.Path.Combine(VerificationPaths.ApplicationData, "Tabletop", "crash.log");

    public static string? LaunchFilePath { get; private set; }

    public App()
    {
        DispatcherUnhandledException += (_, e) =>
        {
            LogCrash(e.Exception);
            // Leaving the exception unhandled lets WPF still end the process once the log is
            // written.
            e.Handled = false;
        };
        // This catches exceptions from non-UI threads, which the dispatcher handler never sees.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception ex) LogCrash(ex);
        };
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // If a .table file was passed on the command line, remember its path.
        string? arg = e.Args.FirstOrDefault(a =>
            a.EndsWith(".table", StringComparison.OrdinalIgnoreCase));
        // Only an existing file is kept. With no match or a missing file, LaunchFilePath stays
        // null.
        if (arg != null && File.Exists(arg))
            LaunchFilePath = arg;

        // Reap media extracted more than two hours ago, off the UI thread.
        Task.Run(() => MediaTempFiles.PruneOlderThan(TimeSpan.FromHours(2)));

        // Prune the poster and GIF caches to their byte budgets.
        Task.Run(VideoPosterService.PruneToBudget);
        Task.Run(GifComposer.PruneToBudget);

        Task.Run(BrowserJobProfile.RecoverOrphans);

        Task.Run(PackedMediaStore.Shared.PruneToBudget);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Exit blocks for up to twenty seconds here, so browser shutdown completes before the
        // caches and stores below are closed.
        WebViewBrowser.ShutdownAsync(TimeSpan.FromSeconds(20)).GetAwaiter().GetResult();
        ImageDiskCache.Shared.CloseAsync();
        GifComposer.Shutdown();
        PackedMediaStore.Shared.Close();
        // This runs after the services above are closed, so the session's temporary files are
        // removed last.
        MediaTempFiles.DeleteSessionFiles();
        base.OnExit(e);
    }

    /// <summary>
    /// Appends an unhandled exception to the crash log.
    /// </summary>
    private static void LogCrash(Exception ex)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(CrashLogPath)!);
            // Each entry gets a local round-trip timestamp and ends with a blank line.
            File.AppendAllText(CrashLogPath, $"[{DateTime.Now:O}]\n{ex}\n\n");
        }
        catch
        {
            // Logging must never become the reason the process dies.
        }
    }
}
