using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Corkboard.Services;

/// <summary>
/// Saves a report folder, a zip of it and two mail shortcuts under one reports directory; every
/// step logs its own failure rather than throwing to the caller.
/// </summary>
internal static class BugReportService
{

    // Where a report is sent.
    internal const string Address = "reports@tabletop.example";

    // Reports are kept for as long as the person wants, in a folder ordinary file
    // management can reach. Storing them in %TEMP% would let the system delete them.
    internal static string Directory => Path.Combine(VerificationPaths.ApplicationData, "Tabletop", "Reports");

    // Three artifacts for one event: a description and a screen record for a person,
    // and the raw log for a maintainer. Returns where the report and its archive went.
    internal static SavedReport? Save(string description, Visual window, BugReportState state)
    {
        try
        {
            // The id has one-second resolution, so two reports in the same second share a folder
            // and the later files overwrite the earlier ones.
            var id = $"TT-{DateTime.Now:yyyyMMdd-HHmmss}";
            var folder = Path.Combine(Directory, id);
            System.IO.Directory.CreateDirectory(folder);

            File.WriteAllText(Path.Combine(folder, "report.txt"), Describe(id, description, state), Encoding.UTF8);
            File.WriteAllText(Path.Combine(folder, "log.txt"), AppLog.Dump(), Encoding.UTF8);

            // A null window still yields a report, only without screen.png.
            if (window is not null)
                TrySaveScreenshot(window, Path.Combine(folder, "screen.png"));

            // A single file is what the mail window can take as an attachment.
            var archive = TryArchive(folder, id);
            // Shortcuts are written even when archiving failed; they then carry no attachment
            // name.
            WriteSendShortcuts(id, description, archive);
            return new SavedReport(id, folder, archive);
        }
        catch (Exception ex)
        {
            AppLog.Failure("report", "Could not write the report", ex);
            // Null tells the caller that nothing usable was saved, although a partial folder may
            // remain on disk.
            return null;
        }
    }

    private static string? TryArchive(string folder, string id)
    {
        try
        {
            // The archive sits beside the report folder, not inside it, so zipping the folder does
            // not try to include the zip itself.
            var path = Path.Combine(Directory, "Tabletop report " + id + ".zip");
            // CreateFromDirectory throws if the target exists, so a leftover archive with the same
            // id is removed first.
            if (File.Exists(path))
                File.Delete(path);
            ZipFile.CreateFromDirectory(folder, path);
            return path;
        }
        catch (Exception ex)
        {
            AppLog.Failure("report", "Could not pack the report into an archive", ex);
            return null;
        }
    }

    // Two ways out, one destination: a shortcut to a Gmail compose page, and an
    // .eml message that the mail app opens.
    private static void WriteSendShortcuts(string id, string description, string? archive)
    {
        // The Gmail link only names the attachment, so the file name is enough there; the .eml
        // gets the full path.
        var name = archive is null ? null : Path.GetFileName(archive);
        var stem = Path.Combine(Directory, "Tabletop report " + id);

        // Each shortcut has its own try so one failing write does not stop the other.
        try
        {
            File.WriteAllText(stem + " (send with Gmail).url",
                ReportMail.UrlShortcut(ReportMail.GmailComposeLink(id, description, name)), Encoding.UTF8);
        }
        catch (Exception ex)
        {
            AppLog.Failure("report", "Could not write the Gmail shortcut", ex);
        }

        try
        {
            File.WriteAllText(stem + " (send from your mail app).eml", ReportMail.Eml(id, description, archive), Encoding.UTF8);
        }
        catch (Exception ex)
        {
            AppLog.Failure("report", "Could not write the mail message", ex);
        }
    }

    private static string Describe(string id, string description, BugReportState state)
    {
        var report = new StringBuilder();
        // The version here is a fixed string and is not read from the assembly.
        report.AppendLine("Tabletop 1.3.0");
        report.AppendLine($"Report {id}");
        report.AppendLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        report.AppendLine();
        report.AppendLine("DESCRIPTION");
        report.AppendLine(string.IsNullOrWhiteSpace(description) ? "None provided." : description.Trim());
        report.AppendLine();
        report.AppendLine("STATE");
        report.AppendLine($"  board            {state.BoardName}");
        report.AppendLine($"  items            {state.ItemCount} ({state.VisibleCount} on screen)");
        report.AppendLine($"  videos playing   {state.PlayingVideos}");
        report.AppendLine($"  zoom             {state.Zoom:P0}");
        report.AppendLine($"  video profile    {state.VideoProfile}");
        // WorkingSet is in bytes; two integer divisions give whole megabytes, rounded down.
        report.AppendLine($"  memory           {Environment.WorkingSet / 1024 / 1024} MB");
        report.AppendLine($"  windows          {Environment.OSVersion.VersionString}");
        report.AppendLine($"  processors       {Environment.ProcessorCount}");
        report.AppendLine();
        report.AppendLine("ATTACHMENTS");
        report.AppendLine($"  log.txt          application log, {AppLog.Count} entries");
        report.AppendLine("  screen.png       the window at the time of the report");
        return report.ToString();
    }

    // Renders the window as it is on screen.
    private static void TrySaveScreenshot(Visual window, string path)
    {
        try
        {
            // A collapsed or never-laid-out window has no size, and RenderTargetBitmap rejects a
            // zero width.
            if (window is not FrameworkElement element || element.ActualWidth <= 0)
                return;

            // Fixed 96 DPI with the DIP size gives one pixel per DIP, so on a scaled display the
            // image is smaller than the physical window.
            var bitmap = new RenderTargetBitmap((int)element.ActualWidth, (int)element.ActualHeight,
                96, 96, PixelFormats.Pbgra32);
            bitmap.Render(element);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using var file = File.Create(path);
            encoder.Save(file);
        }
        catch
        {
            // A report without a screenshot is still a report.
        }
    }

    // Reveals a file in Explorer, or opens the reports folder when there is none.
    internal static void OpenFolder(string? select = null)
    {
        try
        {
            // Created first so that opening the folder never fails on a fresh install.
            System.IO.Directory.CreateDirectory(Directory);
            if (select is not null && (File.Exists(select) || System.IO.Directory.Exists(select)))
            {
                // The /select switch opens the parent folder with the item highlighted; quotes
                // keep paths with spaces whole.
                Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{select}\""));
                return;
            }
            // Shell execute is needed to open a folder path in Explorer rather than run it.
            Process.Start(new ProcessStartInfo(Directory) { UseShellExecute = true });
        }
        catch
        {
        }
    }
}
