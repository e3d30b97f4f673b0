using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Corkboard.Services;

/// <summary>
/// One bar for everything that is still arriving. Each import opens a <see cref="Session"/>
/// with <see cref="Begin"/>, which counts its work into a shared total; the session pushes
/// progress up to that total and takes its share away when it is disposed. The bar is
/// therefore the sum over whatever is running, and it survives a session staying open while
/// the next one starts.
///
/// The bar only shows once work has gone on for a moment, stays up for a minimum time once
/// shown, and keeps a summary on screen for a while when some items could not be read.
/// </summary>
public sealed partial class ImportProgress : ObservableObject
{
    private static readonly TimeSpan ShowAfter = TimeSpan.FromMilliseconds(800);
    private static readonly TimeSpan MinimumOnScreen = TimeSpan.FromMilliseconds(500);
    private static readonly TimeSpan SummaryOnScreen = TimeSpan.FromSeconds(4);

    /// <summary>
    /// The application's dispatcher, so that progress reported from worker threads is applied
    /// on the UI thread.
    /// </summary>
    private readonly Dispatcher _dispatcher = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;

    private readonly List<Session> _sessions = new();
    private CancellationTokenSource? _cancellation;
    private DispatcherTimer? _showTimer;
    private DispatcherTimer? _hideTimer;
    private DateTime _shownAt;
    private bool _dismissed;

    // Expected grows as sessions start or learn how much they have to do; arrived and failed
    // grow as items come in or are missed.
    private int _expected;
    private int _arrived;
    private int _failed;

    [ObservableProperty] private bool isVisible;
    [ObservableProperty] private bool isIndeterminate;
    [ObservableProperty] private double fraction;
    [ObservableProperty] private string message = "";
    [ObservableProperty] private bool canCancel;

    [RelayCommand]
    private void Cancel()
    {
        CanCancel = false;
        Message = "Cancelling…";
        try { _cancellation?.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    [RelayCommand]
    private void Dismiss()
    {
        _dismissed = true;
        _showTimer?.Stop();
        _hideTimer?.Stop();
        IsVisible = false;
    }

    /// <summary>
    /// Adds an import to the bar, which is guaranteed to have moved on by the time this returns.
    /// </summary>
    public Session Begin(int itemCount, string label)
    {
        var session = new Session(this, itemCount, label);
        // Run waits for the UI thread, so Token is set before the caller gets the session back and
        // can read it.
        Run(() =>
        {
            // The first session of a run starts everything afresh: a new token, zeroed counts, and
            // any pending hide or dismissal from the previous run dropped.
            if (_sessions.Count == 0)
            {
                _cancellation = new CancellationTokenSource();
                _hideTimer?.Stop();
                _shownAt = default;
                // Each import counts as at least one item, so a session that starts with zero
                // still holds up the total; Measure later swaps that one for the real count.
                _expected = _arrived = _failed = 0;
                _dismissed = false;
                StartShowTimer();
            }
            else if (_cancellation?.IsCancellationRequested != false)
            {
                // Sessions still open from a cancelled run keep their token; this one starts on a fresh one.
                _cancellation = new CancellationTokenSource();
            }
            _sessions.Add(session);
            _expected += Math.Max(itemCount, 1);
            // Every session open at the same time shares one token, so Cancel stops all of them
            // together.
            session.Token = _cancellation!.Token;
            CanCancel = true;
            Recompute();
        });
        return session;
    }

    private void StartShowTimer()
    {
        _showTimer ??= new DispatcherTimer(DispatcherPriority.Normal) { Interval = ShowAfter };
        _showTimer.Tick -= OnShowTick;
        _showTimer.Tick += OnShowTick;
        _showTimer.Start();
    }

    private void OnShowTick(object? sender, EventArgs e)
    {
        _showTimer?.Stop();
        // The timer can fire after the last session ended or after the user dismissed the bar;
        // then it stays hidden.
        if (_sessions.Count == 0 || _dismissed) return;
        _shownAt = DateTime.UtcNow;
        IsVisible = true;
    }

    private void Advance(Session session, int count, bool ok)
        => Post(() =>
        {
            session.Done += count;
            // A finished item replaces the partial progress reported for it, so the same work is
            // not counted twice.
            session.Fraction = 0;
            if (ok) _arrived += count;
            else _failed += count;
            Recompute();
        });

    private void Measure(Session session, int total)
        => Post(() =>
        {
            // Both sides use the same floor of one, so going from 0 to 5 adds 4 and keeps
            // _expected equal to the sum of the floored totals.
            _expected += Math.Max(total, 1) - Math.Max(session.Total, 1);
            session.Total = total;
            Recompute();
        });

    private void Relabel(Session session, string label)
        => Post(() => { session.Label = label; Recompute(); });

    private void Report(Session session, double value)
    {
        // Changes under one percent are not posted to the dispatcher; a value of 1 always goes
        // through so an item is seen to finish.
        if (Math.Abs(value - session.Fraction) < 0.01 && value < 1) return;
        Post(() =>
        {
            session.Fraction = Math.Clamp(value, 0, 1);
            Recompute();
        });
    }

    private void End(Session session)
        => Post(() =>
        {
            // Removing fails for a session that already ended, so a repeated End does nothing.
            if (!_sessions.Remove(session)) return;

            if (_sessions.Count > 0)
            {
                Recompute();
                return;
            }

            _showTimer?.Stop();
            // The token source is disposed here, which is why Cancel tolerates
            // ObjectDisposedException when it races this.
            _cancellation?.Dispose();
            _cancellation = null;
            CanCancel = false;

            // Never on screen with nothing missed, or dismissed, means there is nothing to say.
            if (!IsVisible && (_failed == 0 || _dismissed))
            {
                Reset();
                return;
            }

            // When some items could not be read, a summary stays on screen for a while, also when
            // the run ended before the bar appeared.
            if (_failed > 0)
            {
                IsVisible = true;
                Fraction = 1;
                IsIndeterminate = false;
                Message = $"{_arrived} of {_expected} imported — {_failed} couldn't be read";
                ScheduleHide(SummaryOnScreen);
                return;
            }

            // Despite its name this is how long the bar has been up; shown for 200 ms, it stays
            // for another 300 ms.
            var remaining = DateTime.UtcNow - _shownAt;
            ScheduleHide(remaining < MinimumOnScreen ? MinimumOnScreen - remaining : TimeSpan.Zero);
        });

    private void ScheduleHide(TimeSpan delay)
    {
        if (delay <= TimeSpan.Zero)
        {
            Reset();
            return;
        }
        _hideTimer ??= new DispatcherTimer(DispatcherPriority.Normal);
        _hideTimer.Stop();
        _hideTimer.Interval = delay;
        _hideTimer.Tick -= OnHideTick;
        _hideTimer.Tick += OnHideTick;
        _hideTimer.Start();
    }

    private void OnHideTick(object? sender, EventArgs e)
    {
        _hideTimer?.Stop();
        // A run that began while the hide was pending keeps the bar.
        if (_sessions.Count == 0) Reset();
    }

    private void Reset()
    {
        IsVisible = false;
        IsIndeterminate = false;
        Fraction = 0;
        Message = "";
        _shownAt = default;
    }

    private void Recompute()
    {
        if (_sessions.Count == 0) return;

        var measured = _sessions.Where(s => s.Total > 0).ToList();
        var total = measured.Sum(s => s.Total);

        // While any session is still counting, its work is not in the total yet, so the bar
        // sweeps rather than showing a fraction of a guess.
        IsIndeterminate = measured.Count != _sessions.Count || total == 0;

        // Partial progress counts toward the fraction: 3 done plus 0.5 of 10 gives 0.35.
        Fraction = total > 0
            ? Math.Clamp(measured.Sum(s => s.Done + s.Fraction) / total, 0, 1)
            : 0;

        Message = Compose();
    }

    private string Compose()
    {
        var total = _sessions.Sum(s => Math.Max(s.Total, 1));
        // A lone single-item import shows its own label instead of a count.
        if (total <= 1) return _sessions[0].Label;

        var done = _sessions.Sum(s => s.Done);
        // The item being worked on is counted, capped so the text never passes the total: 9 done
        // of 10 reads "10 of 10".
        return $"Importing {Math.Min(done + 1, total)} of {total}";
    }

    private void Post(Action action)
    {
        // Progress from worker threads is posted without waiting, so reporting never blocks the
        // import.
        if (_dispatcher.CheckAccess()) action();
        else _dispatcher.BeginInvoke(action);
    }

    private void Run(Action action)
    {
        if (_dispatcher.CheckAccess()) action();
        else _dispatcher.Invoke(action);
    }

    /// <summary>One import's share of <see cref="ImportProgress"/>. Dispose when it ends.</summary>
    public sealed class Session : IDisposable
    {
        private readonly ImportProgress _owner;
        private bool _ended;

        public CancellationToken Token { get; internal set; } = CancellationToken.None;

        internal Session(ImportProgress owner, int total, string label)
        {
            _owner = owner;
            Total = total;
            Label = label;
        }

        internal int Total { get; set; }
        internal int Done { get; set; }
        internal double Fraction { get; set; }
        internal string Label { get; set; }

        /// <summary>Whether the user has asked this work to stop.</summary>
        public bool IsCancelled => Token.IsCancellationRequested;

        public void Arrived(int count = 1) => _owner.Advance(this, count, true);
        public void Missed(int count = 1) => _owner.Advance(this, count, false);
        public void Report(double value) => _owner.Report(this, value);
        public void Relabel(string label) => _owner.Relabel(this, label);

        /// <summary>Spell out how much there is to do once it is known.</summary>
        public void Measure(int total) => _owner.Measure(this, total);

        public void Dispose()
        {
            // Disposing twice is ignored, so the share is taken away only once.
            if (_ended) return;
            _ended = true;
            _owner.End(this);
        }
    }
}
