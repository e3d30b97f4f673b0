/*
 * Runs a locked-down WebView2 browser in an off-screen window, tied to a fresh user-data folder
 * for each instance, and tears it down with an audit record. InitializeAsync must finish before
 * Core, SendAsync, NavigateAsync or EvaluateAsync are used, and it stops if the runtime would use
 * any other folder. Event handlers cancel popups, downloads, permissions, authentication,
 * certificate requests and disallowed navigations, and most of them increment the counter fields.
 * CloseAsync also handles a partial or cancelled start: it awaits pending creation, stops the
 * browser, kills it if needed, deletes the folder with retries and queues a BrowserJobAudit.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;

namespace Corkboard.Services;

internal sealed class BrowserSession
{
    private readonly Window _window;
    private readonly WebView2 _view = new();
    private CoreWebView2Environment? _environment;
    /// <summary>
    /// Kept so that CloseAsync can still await creation that was pending when InitializeAsync was
    /// cancelled.
    /// </summary>
    private Task<CoreWebView2Environment>? _creatingEnvironment;
    private Task? _creatingController;
    /// <summary>
    /// Completed by BrowserProcessExited; RunContinuationsAsynchronously keeps the awaiting cleanup
    /// from running inside the event handler.
    /// </summary>
    private readonly TaskCompletionSource _exited = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// A new GUID in N format (32 hex digits, no dashes) gives each session its own profile folder.
    /// </summary>
    private readonly string _profile = Path.Combine(VerificationPaths.Temp, "Tabletop", "WebViewJobs", Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Stays 0 until a browser process is identified; CloseAsync treats 0 as nothing to wait for or
    /// kill.
    /// </summary>
    private int _pid;
    private BrowserJobProfile? _ownedProfile;
    private bool _ownedEnvironment;
    internal int BlockedPopups, CancelledDownloads, DeniedPermissions, SuppressedDialogs, CancelledAuthentication, BlockedExternalSchemes;
    /// <summary>
    /// Paired with _pid so that a later kill only targets the same process, not one that has reused
    /// the id.
    /// </summary>
    private DateTime _processStarted;
    internal CoreWebView2 Core => _view.CoreWebView2;
    internal string RuntimeVersion => _environment!.BrowserVersionString;
    internal BrowserSession()
    {
        // Placed at -30000 with no border, taskbar entry or activation, so the hosting window
        // stays off screen.
        _window = new Window { Title = "Tabletop browser worker", Content = _view, Width = 1280, Height = 900, Left = -30000, Top = -30000, WindowStyle = WindowStyle.None, ShowInTaskbar = false, ShowActivated = false, ResizeMode = ResizeMode.NoResize };
    }
    internal async Task InitializeAsync(CancellationToken token)
    {
        // An environment override of the WebView2 data folder would redirect the profile, so any
        // value other than this session's folder stops initialization.
        string? requestedProfile = Environment.GetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER");
        if (!string.IsNullOrWhiteSpace(requestedProfile) && !BrowserJobProfile.SamePath(requestedProfile, _profile))
            throw new InvalidOperationException("A WebView2 user-data-folder override prevents the preview from creating its private import profile. Remove the override for this process and retry.");
        _ownedProfile = new BrowserJobProfile(_profile);
        // The switches turn off background networking, first-run screens, audio and scrollbars. OS
        // single sign-on is disabled so the profile carries no account sign-in.
        CoreWebView2EnvironmentOptions options = new("--disable-background-networking --no-first-run --mute-audio --hide-scrollbars")
        {
            ReleaseChannels = CoreWebView2ReleaseChannels.Stable,
            AllowSingleSignOnUsingOSPrimaryAccount = false
        };
        _creatingEnvironment = CoreWebView2Environment.CreateAsync(userDataFolder: _profile, options: options);
        _environment = await _creatingEnvironment.WaitAsync(token);
        // Checked again after creation because the environment reports the folder it actually
        // uses.
        _ownedEnvironment = BrowserJobProfile.SamePath(_environment.UserDataFolder, _profile);
        if (!_ownedEnvironment)
            throw new InvalidOperationException("WebView2 selected an unexpected profile; import stopped to protect other browser data.");
        _environment.BrowserProcessExited += (_, _) => _exited.TrySetResult();
        _window.Show();
        _creatingController = _view.EnsureCoreWebView2Async(_environment);
        await _creatingController.WaitAsync(token);
        // The checked cast throws OverflowException instead of wrapping if the id exceeds int
        // range.
        _pid = checked((int)Core.BrowserProcessId);
        using (Process process = Process.GetProcessById(_pid))
            _processStarted = process.StartTime.ToUniversalTime();
        _ownedProfile.RecordBrowser(_pid, _processStarted);
        Core.Settings.AreDevToolsEnabled = false;
        Core.Settings.AreDefaultContextMenusEnabled = false;
        // Page-to-host messaging and user-facing browser features such as dev tools, menus,
        // autofill and the status bar are switched off.
        Core.Settings.IsWebMessageEnabled = false;
        Core.Settings.IsPasswordAutosaveEnabled = false;
        Core.Settings.IsGeneralAutofillEnabled = false;
        Core.Settings.IsStatusBarEnabled = false;
        Core.Settings.AreDefaultScriptDialogsEnabled = false;
        // The download folder sits inside the profile, so deleting the profile also removes it;
        // DownloadStarting still cancels every download.
        string downloadFolder = Path.Combine(_profile, "Downloads");
        Directory.CreateDirectory(downloadFolder);
        Core.Profile.DefaultDownloadFolderPath = downloadFolder;
        // Marking the request handled without supplying a window suppresses the popup.
        Core.NewWindowRequested += (_, e) => { e.Handled = true; BlockedPopups++; };
        // The denial is not saved in the profile, so each request is denied anew.
        Core.PermissionRequested += (_, e) => { e.State = CoreWebView2PermissionState.Deny; e.SavesInProfile = false; DeniedPermissions++; };
        Core.DownloadStarting += (_, e) => { e.Cancel = true; CancelledDownloads++; };
        // Default dialogs are disabled, and this handler only counts the dialog without responding
        // to it.
        Core.ScriptDialogOpening += (_, _) => SuppressedDialogs++;
        Core.BasicAuthenticationRequested += (_, e) => { e.Cancel = true; CancelledAuthentication++; };
        Core.ClientCertificateRequested += (_, e) => e.Cancel = true;
        // Certificate errors cancel the request; neither certificate handler updates a counter.
        Core.ServerCertificateErrorDetected += (_, e) => e.Action = CoreWebView2ServerCertificateErrorAction.Cancel;
        Core.NavigationStarting += (_, e) => { if (!AllowedNavigation(e.Uri)) { e.Cancel = true; BlockedExternalSchemes++; } };
        // Frames may also load cid, data and blob URIs, which top-level navigation rejects.
        Core.FrameNavigationStarting += (_, e) => { if (!AllowedNavigation(e.Uri) && !EmbeddedFrame(e.Uri)) { e.Cancel = true; BlockedExternalSchemes++; } };
        Core.LaunchingExternalUriScheme += (_, e) => { e.Cancel = true; BlockedExternalSchemes++; };
    }
    /// <summary>
    /// Uri.Scheme is lowercase, so input of any casing matches; relative or unparsable strings
    /// return false.
    /// </summary>
    private static bool EmbeddedFrame(string value) => Uri.TryCreate(value, UriKind.Absolute, out Uri? uri) && uri.Scheme is "cid" or "data" or "blob";
    private static bool AllowedNavigation(string value) => Uri.TryCreate(value, UriKind.Absolute, out Uri? uri) && uri.Scheme is "http" or "https" or "file" or "about";
    internal async Task<JsonNode> SendAsync(string method, JsonObject? parameters, CancellationToken token)
    {
        // Checked first so that a call is not sent when already cancelled; WaitAsync afterwards
        // only abandons the wait.
        token.ThrowIfCancellationRequested();
        // A response that parses to JSON null becomes an empty object, and null parameters are
        // sent as "{}".
        return JsonNode.Parse(await Core.CallDevToolsProtocolMethodAsync(method, parameters?.ToJsonString() ?? "{}").WaitAsync(token))
               ?? new JsonObject();
    }
    internal async Task NavigateAsync(Uri uri, CancellationToken token)
    {
        // The handler is attached before Navigate so a fast completion is not missed, and it is
        // removed in finally so it does not outlive this call.
        TaskCompletionSource complete = new(TaskCreationOptions.RunContinuationsAsynchronously);
        void handler(object? sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            if (e.IsSuccess) complete.TrySetResult();
            else complete.TrySetException(new IOException("Page navigation failed: " + e.WebErrorStatus));
        }
        Core.NavigationCompleted += handler;
        // If no completion arrives within 30 seconds, WaitAsync throws TimeoutException.
        try { Core.Navigate(uri.AbsoluteUri); await complete.Task.WaitAsync(TimeSpan.FromSeconds(30), token); }
        finally { Core.NavigationCompleted -= handler; }
    }
    internal async Task<JsonNode> EvaluateAsync(string script, CancellationToken token)
    {
        // awaitPromise lets async scripts settle before the reply, and returnByValue returns the
        // result as JSON rather than as a remote reference.
        JsonNode response = await SendAsync("Runtime.evaluate", new JsonObject
        { ["expression"] = script, ["awaitPromise"] = true, ["returnByValue"] = true }, token);
        // Page exceptions are reported only with this generic message; their details are dropped.
        if (response["exceptionDetails"] is not null) throw new InvalidOperationException("The page script could not complete.");
        // DeepClone detaches the value from the response tree; a missing value becomes an empty
        // object.
        return response["result"]?["value"]?.DeepClone() ?? new JsonObject();
    }
    /// <summary>
    /// Each stage catches or logs its own errors so that cleanup reaches the audit even after a
    /// failed start.
    /// </summary>
    internal async Task CloseAsync(string outcome)
    {
        // After a cancelled start, this waits up to 5 seconds for the environment so that its
        // browser can still be found and shut down.
        if (_environment is null && _creatingEnvironment is not null)
            try { _environment = await _creatingEnvironment.WaitAsync(TimeSpan.FromSeconds(5)); } catch { }
        if (_creatingController is not null)
            try { await _creatingController.WaitAsync(TimeSpan.FromSeconds(5)); }
            catch (Exception ex) { AppLog.Note("webview", "Controller initialization cleanup: " + ex.Message); }
        if (_environment is not null)
            _ownedEnvironment = BrowserJobProfile.SamePath(_environment.UserDataFolder, _profile);
        // Without a pid from the controller, the environment's process list is searched for its
        // browser process.
        if (_pid == 0 && _environment is not null && _ownedEnvironment)
        {
            try
            {
                if (_environment.GetProcessInfos().FirstOrDefault(info => info.Kind == CoreWebView2ProcessKind.Browser) is { } info)
                {
                    _pid = info.ProcessId;
                    using Process process = Process.GetProcessById(_pid);
                    _processStarted = process.StartTime.ToUniversalTime();
                    _ownedProfile?.RecordBrowser(_pid, _processStarted);
                }
            }
            catch (Exception ex) { AppLog.Note("webview", "Initialization cleanup: " + ex.Message); }
        }
        try { _view.CoreWebView2?.Stop(); } catch { }
        // Close runs even if Dispose throws.
        try { _view.Dispose(); } finally { _window.Close(); }
        // Waits up to 5 seconds for the exit event; a pid of 0 counts as exited because no process
        // was identified.
        bool exited = _pid == 0 || (await Task.WhenAny(_exited.Task, Task.Delay(5_000)) == _exited.Task);
        if (!exited && _pid != 0)
        {
            // GetProcessById throws ArgumentException when no process has that id, and
            // InvalidOperationException covers a process that is already gone; both count as
            // exited.
            try
            {
                using Process process = Process.GetProcessById(_pid);
                // A changed start time means the id now belongs to another process, which is left
                // running.
                if (process.StartTime.ToUniversalTime() == _processStarted)
                {
                    process.Kill(entireProcessTree: true);
                    await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(3));
                }
                exited = process.HasExited;
            }
            catch (ArgumentException) { exited = true; }
            catch (InvalidOperationException) { exited = true; }
            catch (Exception ex) { AppLog.Note("webview", "Owned browser cleanup: " + ex.Message); }
        }
        // Disposed before any deletion is attempted.
        _ownedProfile?.Dispose();
        bool removed = !Directory.Exists(_profile);
        // Up to 15 attempts with a 200 ms pause after I/O or access errors, about 3 seconds in
        // all, to allow for files the exiting browser still holds; a false result retries with no
        // pause.
        for (int attempt = 0; attempt < 15; attempt++)
        {
            try
            {
                // Without an owned profile object, an existing folder is left in place and removed
                // stays false.
                if (!Directory.Exists(_profile) || (_ownedProfile is not null && BrowserJobProfile.DeleteOwned(_profile)))
                {
                    removed = true;
                    break;
                }
            }
            catch (IOException) { await Task.Delay(200); }
            catch (UnauthorizedAccessException) { await Task.Delay(200); }
        }
        WebViewBrowser.CompletedJobs.Enqueue(new BrowserJobAudit(_profile, _pid, exited, removed, outcome,
            BlockedPopups, CancelledDownloads, DeniedPermissions, SuppressedDialogs, CancelledAuthentication, BlockedExternalSchemes));
        // Drops entries from the front of the shared queue until at most 100 audits remain.
        while (WebViewBrowser.CompletedJobs.Count > 100)
            WebViewBrowser.CompletedJobs.TryDequeue(out _);
    }
}
