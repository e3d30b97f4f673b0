/*
 * Shows the address of a running local preview share and lets the user copy or open it. Stopping
 * the host belongs to this dialog. Closing through Close or Esc leaves sharing running.
 * StopSharing, called from the Stop button or by a caller, sets WasStopped so that OnClosed stops
 * and disposes the host.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using Corkboard.Services;

namespace Corkboard.Dialogs;

public partial class LocalShareDialog : Window
{
    readonly LocalSharePreviewHost _host;
    readonly string _url;

    public bool WasStopped { get; private set; }

    public LocalShareDialog(LocalSharePreviewHost host, LocalSharePreviewSession session)
    {
        InitializeComponent();
        _host = host;
        _url = session.Url;
        LinkBox.Text = _url;
    }

    void Copy_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Clipboard access can fail while another process holds it. The error is logged and
            // the user is asked to retry.
            Clipboard.SetText(_url);
            ActionFeedback.Text = "Link copied.";
        }
        catch (Exception error)
        {
            AppLog.Failure("share", "Copy link failed", error);
            ActionFeedback.Text = "Clipboard is busy. Try Copy link again.";
        }
    }

    void Open_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute hands the URL to the system's default handler for it, normally the
            // browser.
            Process.Start(new ProcessStartInfo(_url) { UseShellExecute = true });
            ActionFeedback.Text = "";
        }
        catch (Exception error)
        {
            AppLog.Failure("share", "Open preview failed", error);
            ActionFeedback.Text = "Could not open the browser. Copy the link and open it manually.";
        }
    }

    void Stop_Click(object sender, RoutedEventArgs e) => StopSharing();
    void Close_Click(object sender, RoutedEventArgs e) => Close();

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Escape) { Close(); e.Handled = true; return; }
        base.OnKeyDown(e);
    }

    public void StopSharing()
    {
        WasStopped = true;
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        // Only an explicit stop ends the share. A plain close keeps the host serving.
        if (WasStopped)
        {
            _host.Stop();
            _host.Dispose();
        }
        base.OnClosed(e);
    }
}
