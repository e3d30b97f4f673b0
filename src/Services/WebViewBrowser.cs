using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace Corkboard.Services;

/// <summary>
/// Per-job tally of what a browser job's session did, with its browser process id, whether that
/// process exited, whether its profile was deleted, and a text outcome.
/// </summary>
internal sealed record BrowserJobAudit(string Profile, int BrowserPid, bool ProcessExited, bool ProfileDeleted, string Outcome,
    int BlockedPopups, int CancelledDownloads, int DeniedPermissions, int SuppressedDialogs,
    int CancelledAuthentication, int BlockedExternalSchemes);

internal static class WebViewBrowser
{
    /// <summary>
    /// Thread-safe queue of finished-job audits that any thread can read or add to without locking.
    /// </summary>
    internal static readonly ConcurrentQueue<BrowserJobAudit> CompletedJobs = new();

    /// <summary>
    /// One static queue, so every caller of RunAsync in the process shares the same one-at-a-time
    /// gate and the same shutdown.
    /// </summary>
    private static readonly BrowserJobQueue Jobs = new();

    /// <summary>
    /// Runs one browser job on its own STA thread with its own browser session, which is closed
    /// before control returns.
    /// </summary>
    internal static Task<T> RunAsync<T>(Func<BrowserSession, CancellationToken, Task<T>> operation, CancellationToken token = default, TimeSpan? timeout = null)
        => Jobs.RunAsync(operation, token, timeout);

    /// <summary>
    /// Resolves to false when pending jobs are still running after the limit; it does not abort
    /// them.
    /// </summary>
    internal static Task<bool> ShutdownAsync(TimeSpan limit) => Jobs.ShutdownAsync(limit);
}

/// <summary>
/// Serialises WebView2 work and lets shutdown wait on the pending jobs. STA is a
/// per-thread apartment, so every job still gets its own thread inside the one-at-a-time gate.
/// </summary>
internal sealed class BrowserJobQueue
{
    /// <summary>
    /// Count of one with a maximum of one, so at most one job holds the gate at any time.
    /// </summary>
    private readonly SemaphoreSlim Queue = new(1, 1);
    /// <summary>
    /// Cancelled once by ShutdownAsync and linked into every job's token, so shutdown cancels both
    /// queued and running jobs.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Guards _pending and the shutdown check together, so a job cannot be added after
    /// ShutdownAsync has taken its snapshot.
    /// </summary>
    private readonly object _gate = new();
    private readonly HashSet<Task> _pending = [];

    internal Task<T> RunAsync<T>(Func<BrowserSession, CancellationToken, Task<T>> operation, CancellationToken token = default, TimeSpan? timeout = null)
    {
        Task<T> work;
        lock (_gate)
        {
            if (_lifetime.IsCancellationRequested) return Task.FromCanceled<T>(_lifetime.Token);
            work = RunCoreAsync(operation, token, timeout);
            _pending.Add(work);
            // The continuation is attached after Add, so even a task that has already finished is
            // removed after it was added, never before. It runs on a pool thread and takes the
            // same lock.
            _ = work.ContinueWith(_ => { lock (_gate) _pending.Remove(work); }, TaskScheduler.Default);
            return work;
        }
    }

    internal async Task<bool> ShutdownAsync(TimeSpan limit)
    {
        Task[] work;
        lock (_gate)
        {
            // Cancelling and snapshotting under one lock means every job started before this point
            // is in the snapshot, and RunAsync refuses any later job.
            _lifetime.Cancel();
            work = [.. _pending];
        }
        // Each task is wrapped so its fault or cancellation is swallowed, and WhenAll only reports
        // whether all tasks have finished.
        var all = Task.WhenAll(work.Select(async task =>
        {
            try
            {
                await task.ConfigureAwait(false);
            }
            catch
            {
                // Shutdown needs completion status; cancellation is reported to the original caller.
            }
        }));
        try
        {
            // WaitAsync throws TimeoutException when the limit passes first, and that becomes the
            // false result.
            await all.WaitAsync(limit).ConfigureAwait(false);
            return true;
        }
        catch (TimeoutException)
        {
            return false;
        }
    }

    private async Task<T> RunCoreAsync<T>(Func<BrowserSession, CancellationToken, Task<T>> operation, CancellationToken token,
        TimeSpan? timeout)
    {
        // The deadline starts before the queue wait, so time spent queued counts against it. With
        // the default 90 seconds, a job that waits 60 seconds for the gate has 30 seconds left to
        // run.
        using var deadline = new CancellationTokenSource(timeout ?? TimeSpan.FromSeconds(90));
        CancellationToken[] linked = [token, deadline.Token, _lifetime.Token];
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(linked);
        try
        {
            await Queue.WaitAsync(cancellation.Token).ConfigureAwait(false);
            try
            {
                // Checked again after getting the gate, because a token may have fired while this
                // job was waiting.
                cancellation.Token.ThrowIfCancellationRequested();
                WebViewRuntime.Require(WebViewRuntime.IsInstalled);
                await Task.Run(BrowserJobProfile.RecoverOrphans).ConfigureAwait(false);
                // Asynchronous continuations keep the awaiting code below from running inline on
                // the STA thread when the result is set.
                TaskCompletionSource<T> result = new(TaskCreationOptions.RunContinuationsAsynchronously);
                Thread thread = new(() =>
                {
                    // Reading CurrentDispatcher on the new thread creates that thread's own
                    // dispatcher.
                    Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
                    // The lambda is only queued here; it starts once Dispatcher.Run begins
                    // pumping, and its awaits resume on this STA thread.
                    _ = dispatcher.InvokeAsync(async () =>
                    {
                        BrowserSession? session = null;
                        string outcome = "success";
                        try
                        {
                            session = new BrowserSession();
                            await session.InitializeAsync(cancellation.Token);
                            result.TrySetResult(await operation(session, cancellation.Token));
                        }
                        catch (OperationCanceledException ex)
                        {
                            outcome = "cancelled-or-timeout";
                            result.TrySetCanceled(ex.CancellationToken);
                        }
                        catch (Exception ex)
                        {
                            outcome = "error";
                            result.TrySetException(ex);
                        }
                        finally
                        {
                            try
                            {
                                if (session is not null) await session.CloseAsync(outcome);
                            }
                            catch (Exception ex)
                            {
                                AppLog.Failure("webview", "Browser cleanup failed", ex);
                            }
                            finally
                            {
                                // Shutting the dispatcher down makes Dispatcher.Run return, which
                                // ends the thread.
                                dispatcher.BeginInvokeShutdown(DispatcherPriority.Background);
                            }
                        }
                    });
                    Dispatcher.Run();
                })
                { IsBackground = true, Name = "Tabletop WebView2 job" };
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                T answer;
                try
                {
                    answer = await result.Task.ConfigureAwait(false);
                }
                finally
                {
                    // The thread is joined even when the job failed, so the gate is not released
                    // until the STA thread has exited. Task.Run keeps the blocking Join off the
                    // caller's thread.
                    await Task.Run(thread.Join).ConfigureAwait(false);
                }
                // When cancellation fires after the operation has returned, the caller gets
                // cancellation rather than the result.
                cancellation.Token.ThrowIfCancellationRequested();
                return answer;
            }
            finally
            {
                Queue.Release();
            }
        }
        catch (OperationCanceledException) when (deadline.IsCancellationRequested && !token.IsCancellationRequested && !_lifetime.IsCancellationRequested)
        {
            // Only a deadline that fired alone becomes a timeout. If the caller's token or
            // shutdown also fired, the OperationCanceledException passes through unchanged.
            throw new TimeoutException("The browser operation timed out. Try a smaller page or retry later.");
        }
    }
}
