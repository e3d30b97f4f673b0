using System.IO;
using System.Text;

namespace Corkboard.Services;

/// <summary>
/// The two ways a saved report is sent to <see cref="BugReportService.Address"/>: a Gmail compose
/// page opened through an Internet shortcut, and an unsent .eml message with the archive attached.
/// </summary>
internal static class ReportMail
{
    internal static string Subject(string id) => "Tabletop report " + id;

    /// <summary>The text of a Windows .url file that opens <paramref name="url"/>.</summary>
    internal static string UrlShortcut(string url) => "[InternetShortcut]\r\nURL=" + url + "\r\n";

    /// <summary>
    /// A Gmail compose page addressed and filled in. A web page cannot attach a file, so the body
    /// names the archive for the sender to attach by hand.
    /// </summary>
    internal static string GmailComposeLink(string id, string description, string? attachmentName) =>
        "https://mail.google.com/mail/?view=cm&fs=1" +
        "&to=" + Uri.EscapeDataString(BugReportService.Address) +
        "&su=" + Uri.EscapeDataString(Subject(id)) +
        "&body=" + Uri.EscapeDataString(Body(description) + (attachmentName is null ? "" :
            $"\n\nPlease attach \"{attachmentName}\" from the Tabletop reports folder."));

    /// <summary>
    /// An unsent message (X-Unsent makes the mail app open it for sending) with the archive at
    /// <paramref name="archivePath"/> attached; without one, the description alone.
    /// </summary>
    internal static string Eml(string id, string description, string? archivePath)
    {
        var boundary = "tabletop-" + Guid.NewGuid().ToString("N");
        var mail = new StringBuilder()
            .Append("To: ").Append(BugReportService.Address).Append("\r\n")
            .Append("Subject: ").Append(Subject(id)).Append("\r\n")
            .Append("X-Unsent: 1\r\n")
            .Append("MIME-Version: 1.0\r\n")
            .Append("Content-Type: multipart/mixed; boundary=\"").Append(boundary).Append("\"\r\n\r\n")
            .Append("--").Append(boundary).Append("\r\n")
            .Append("Content-Type: text/plain; charset=utf-8\r\n")
            .Append("Content-Transfer-Encoding: base64\r\n\r\n")
            .Append(Base64(Encoding.UTF8.GetBytes(Body(description)))).Append("\r\n");
        if (archivePath is not null)
        {
            var name = Path.GetFileName(archivePath);
            mail.Append("--").Append(boundary).Append("\r\n")
                .Append("Content-Type: application/zip; name=\"").Append(name).Append("\"\r\n")
                .Append("Content-Disposition: attachment; filename=\"").Append(name).Append("\"\r\n")
                .Append("Content-Transfer-Encoding: base64\r\n\r\n")
                .Append(Base64(File.ReadAllBytes(archivePath))).Append("\r\n");
        }
        return mail.Append("--").Append(boundary).Append("--\r\n").ToString();
    }

    private static string Body(string description) =>
        string.IsNullOrWhiteSpace(description) ? "None provided." : description.Trim();

    private static string Base64(byte[] bytes) => Convert.ToBase64String(bytes, Base64FormattingOptions.InsertLineBreaks);
}
