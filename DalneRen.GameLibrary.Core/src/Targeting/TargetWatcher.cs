using System.Collections.Concurrent;
using DalneRen.GameLibrary.Core.Diagnostics;

namespace DalneRen.GameLibrary.Core.Targeting;

/// <summary>
/// Finds a playable window by polling a snapshot of the window list on a timer - never by
/// subscribing to a window-creation event, which was measured to miss or delay about 31 % of
/// launches. The watcher decides which window the platform
/// layer should open a session on, and then watches whether the hold breaks.
///
/// <para>Threading: one watcher polls on one thread with no overlapping sweep;
/// <see cref="CurrentTarget"/> and <see cref="Start"/> may be called from any thread. Events are
/// raised with no watcher lock held, and may arrive on the watcher's thread.</para>
///
/// <para>Error boundaries: a sweep that cannot be read (as a process lost elevation, for instance)
/// produces no verdict and changes nothing; a subscriber that throws is logged and the sweep
/// continues - this method is reachable from the timer callback, which must not leak an exception.</para>
///
/// <para>Cloaked ("another desktop") windows - apps stop rendering to a Virtual Desktop they are
/// merely outside of - are surfaced
/// by <see cref="WindowInfo.IsCloaked"/> rather than filtered out of the snapshot: the set is the same
/// one used for diagnostics, and <see cref="WindowSelector"/> is what excludes them from selection.</para>
/// </summary>
public sealed class TargetWatcher : IDisposable
{
    /// <summary>
    /// Measured from the end of one sweep to the start of the next: the timer is one-shot and
    /// re-armed after each sweep.
    /// </summary>
    public static readonly TimeSpan DefaultInterval = TimeSpan.FromMilliseconds(750);

    private const string LogCategory = "watcher";

    private readonly Func<IReadOnlyList<WindowInfo>> _snapshotSource;
    private readonly ILogger _logger;
    private readonly TimeSpan _interval;
    private readonly IReadOnlySet<uint> _excludedProcessIds;

    // `_gate` guards the fields below; it is never held across a snapshot or an event.
    private readonly Lock _gate = new();
    private System.Threading.Timer? _timer;
    private TargetCriteria? _criteria;
    private WindowInfo? _current;
    private bool _running;
    private bool _disposed;
    private bool _skipFirstAcquire;
    /// <summary>
    /// Changed with Interlocked rather than under _gate, so PollCount never takes a lock.
    /// </summary>
    private long _pollCount;
    /// <summary>
    /// Non-null exactly while the held target is dormant; it holds the reason.
    /// </summary>
    private string? _dormantReason;

    /// <summary>
    /// Generation stamp: advanced whenever a sweep must not publish what it computed, so a sweep that
    /// sampled the system <em>before</em> a stop or a re-configuration cannot write a stale
    /// acquire/lose decision back into the new state.
    /// </summary>
    private long _epoch;

    // `_sweepGate` keeps the timer and `PollOnce` from colliding (and lets `_gate` stay answerable
    // from any thread, while the enumeration - which is not cheap and carries no calling-thread
    // constraint - can take its time).
    private readonly Lock _sweepGate = new();

    public TargetWatcher(
        ILogger? logger = null,
        Func<IReadOnlyList<WindowInfo>>? snapshotSource = null,
        TimeSpan? interval = null,
        IReadOnlySet<uint>? excludedProcessIds = null)
    {
        _logger = logger ?? NullLogger.Instance;
        _snapshotSource = snapshotSource ?? WindowEnumerator.Snapshot;
        _interval = interval ?? DefaultInterval;
        // Copied, so later changes to the caller's set have no effect, and this process is always
        // excluded.
        _excludedProcessIds = new HashSet<uint>(excludedProcessIds ?? new HashSet<uint>()) { (uint)Environment.ProcessId };
    }

    /// <summary>The held target, or <see langword="null"/>; safe to read from any thread.</summary>
    public WindowInfo? CurrentTarget
    {
        get { using (_gate.EnterScope()) return _current; }
    }

    public bool IsRunning
    {
        get { using (_gate.EnterScope()) return _running; }
    }

    /// <summary>
    /// <see langword="true"/> while the held window is still present but cannot be captured -
    /// hidden, minimized or cloaked.
    /// </summary>
    public bool IsTargetDormant
    {
        get { using (_gate.EnterScope()) return _dormantReason is not null; }
    }

    /// <summary>
    /// A short statement of why the held target is dormant, or <see langword="null"/> when it is not
    /// (<see cref="IsTargetDormant"/>).
    /// </summary>
    public string? DormantReason
    {
        get { using (_gate.EnterScope()) return _dormantReason; }
    }

    /// <summary>How many sweeps have completed since the watcher was created; used by tests.</summary>
    public long PollCount => Interlocked.Read(ref _pollCount);

    /// <summary>The target was (re)acquired; delivered with no watcher lock held.</summary>
    public event Action<WindowInfo>? TargetAcquired;

    /// <summary>
    /// The held target disappeared, or the watcher was stopped or re-configured while holding it;
    /// delivered with no watcher lock held.
    /// </summary>
    public event Action<WindowInfo>? TargetLost;

    /// <summary>
    /// Begins watching, replacing any previous target and criteria. Schedules an immediate first
    /// sweep, so a target that is already there is found without waiting an interval; set
    /// <paramref name="adoptRunning"/> to <see langword="false"/> to ignore it and wait for a fresh launch.
    /// </summary>
    /// <returns>
    /// <see langword="false"/> (and nothing is watched) for <see cref="TargetCriteria.IsStrong">weak
    /// criteria</see> - a process name is required.
    /// </returns>
    public bool Start(TargetCriteria criteria, bool adoptRunning = true)
    {
        ArgumentNullException.ThrowIfNull(criteria);
        ObjectDisposedException.ThrowIf(_disposed, this);

        if (!criteria.IsStrong)
        {
            _logger.Error(LogCategory, $"refusing to watch on weak criteria ({criteria}); an executable name is required");
            // The epoch bump is needed because Stop returns early when not running; either way an
            // in-flight sweep discards its result.
            using (_gate.EnterScope()) _epoch++;
            // Releases a target held from an earlier Start with a TargetLost.
            Stop();
            return false;
        }

        bool replacedHeldTarget;
        using (_gate.EnterScope())
        {
            _criteria = criteria;
            var previous = _current;
            _current = null;
            _dormantReason = null;
            replacedHeldTarget = previous is not null;
            // Queued, not fired, while the gate is held: a synchronous `TargetLost` here would block
            // everything `CurrentTarget` needs on a subscriber's work.
            if (previous is not null)
            {
                _pending.Enqueue(new PendingEvent(PendingEventKind.Lost, previous, "the watcher was re-configured for a different target"));
            }

            _running = true;
            // Any sweep already reading the system under the old criteria publishes nothing.
            _epoch++;
            // Affects only the next sweep that publishes, whether or not it finds a window.
            _skipFirstAcquire = !adoptRunning;
            // Created once and reused across Start and Stop; it starts disarmed.
            _timer ??= new System.Threading.Timer(OnTimer, state: null, System.Threading.Timeout.InfiniteTimeSpan, System.Threading.Timeout.InfiniteTimeSpan);
            // One-shot, due now; OnTimer re-arms it after each sweep, so timer sweeps never
            // overlap.
            _timer.Change(dueTime: TimeSpan.Zero, period: System.Threading.Timeout.InfiniteTimeSpan);
        }

        _logger.Info(LogCategory, $"watching for {criteria} every {_interval.TotalMilliseconds:F0}ms" + (adoptRunning ? string.Empty : "; a target already running will not be adopted"));
        if (replacedHeldTarget)
        {
            _logger.Info(LogCategory, "re-configured while holding a target; releasing it first");
        }

        // The Lost for a replaced target was queued before any sweep under the new criteria could
        // publish, so it is raised ahead of that sweep's acquire.
        DrainPending();
        return true;
    }

    /// <summary>Stops watching, releasing any held target with a <see cref="TargetLost"/>.</summary>
    public void Stop()
    {
        using (_gate.EnterScope())
        {
            // A second Stop is a no-op and raises nothing.
            if (!_running)
            {
                return;
            }

            _running = false;
            _epoch++;
            // A sweep already running finishes, but finds _running false and publishes nothing,
            // and OnTimer does not re-arm.
            _timer?.Change(System.Threading.Timeout.InfiniteTimeSpan, System.Threading.Timeout.InfiniteTimeSpan);
            var held = _current;
            _current = null;
            _criteria = null;
            _dormantReason = null;
            if (held is not null)
            {
                _pending.Enqueue(new PendingEvent(PendingEventKind.Lost, held, "the watcher was stopped"));
            }
        }

        _logger.Info(LogCategory, "stopped watching");
        DrainPending();
    }

    /// <summary>
    /// Runs one sweep on the caller's thread. For tests and for a host that schedules its own work;
    /// <see cref="Start"/>'s timer calls this path too.
    /// </summary>
    public void PollOnce() => Sweep();

    private void OnTimer(object? state)
    {
        // Runs guarded, so a sweep that throws still reaches the re-arm below.
        Guarded.Run(_logger, LogCategory, "watcher sweep", Sweep);

        using (_gate.EnterScope())
        {
            // A Stop or Dispose between the sweep and this check leaves the timer idle.
            if (_running && !_disposed)
            {
                _timer?.Change(_interval, System.Threading.Timeout.InfiniteTimeSpan);
            }
        }
    }

    private void Sweep()
    {
        string? goneDormant = null;
        string? noLongerDormant = null;

        // Serializes timer sweeps with PollOnce; _gate is taken only briefly inside, never around
        // the snapshot.
        using (_sweepGate.EnterScope())
        {
            TargetCriteria? criteria;
            long epoch;
            nint heldHandle;
            using (_gate.EnterScope())
            {
                criteria = _criteria;
                epoch = _epoch;
                heldHandle = _current?.Handle ?? 0;
            }

            // Not started or stopped: no snapshot is taken and PollCount does not advance.
            if (criteria is null)
            {
                return;
            }

            var snapshot = _snapshotSource();
            var selected = WindowSelector.Select(snapshot, criteria, _excludedProcessIds);
            // Only needed when nothing selectable was found but a target is held: it tells a
            // dormant window from a gone one.
            var heldByExecutable = selected is null && heldHandle != 0
                ? WindowSelector.FindHeldTarget(snapshot, heldHandle, criteria)
                : null;

            // Counts every sweep that read a snapshot, including those whose result is then
            // discarded.
            Interlocked.Increment(ref _pollCount);

            using (_gate.EnterScope())
            {
                if (!_running)
                {
                    return; // stopped while this sweep was reading the system
                }

                if (_epoch != epoch)
                {
                    // The configuration changed while this sweep was reading the system, so what it
                    // found is about criteria the watcher no longer has: publishing it would overwrite
                    // the new target with a stale snapshot and invite a spurious acquire or lose.
                    return;
                }

                var previous = _current;
                string? newlyDormantReason = null;
                WindowInfo? lost = null;
                WindowInfo? acquired = null;
                string? loseDetail = null;

                if (previous is null)
                {
                    if (selected is not null)
                    {
                        _current = selected;
                        acquired = selected;
                    }
                }
                else
                {
                    if (selected is not null && selected.Handle == previous.Handle)
                    {
                        // Same window: no event, and any dormancy ends below.
                        _current = selected; // refresh identity and geometry
                    }
                    else if (selected is not null)
                    {
                        // Another window won selection: the old one is lost and the new one
                        // acquired, in that order.
                        _current = selected;
                        lost = previous;
                        acquired = selected;
                    }
                    else if (heldByExecutable is not null && heldByExecutable.Handle == previous.Handle)
                    {
                        // Same window, still there, but no longer selectable (it is minimized,
                        // hidden or cloaked, for example). Hold it, dormant, rather than
                        // dropping a live target.
                        newlyDormantReason = heldByExecutable.UncapturableReason ?? "not capturable";
                    }
                    else
                    {
                        // The window handle was reused for another process, or the window is gone.
                        _current = null;
                        lost = previous;
                        loseDetail = heldHandle != 0 && SnapshotContains(snapshot, heldHandle)
                            ? "its window handle now belongs to a different executable"
                            : "its window is no longer present";
                    }
                }

                if (newlyDormantReason is not null)
                {
                    if (_dormantReason is null)
                    {
                        goneDormant = newlyDormantReason;
                    }

                    _dormantReason = newlyDormantReason;
                }
                else if (_dormantReason is not null)
                {
                    // Dormancy that ends because the target was lost is not reported as a
                    // recovery.
                    noLongerDormant = lost is null ? _dormantReason : null;
                    _dormantReason = null;
                }

                if (_skipFirstAcquire)
                {
                    // The skipped window stays in _current, so later sweeps see it as held and
                    // raise no acquire for it.
                    _skipFirstAcquire = false;
                    if (acquired is not null)
                    {
                        _logger.Info(LogCategory, $"{acquired.ExecutableName} was already running when the watch started; holding it without recording, because adoptRunningTarget is false");
                        acquired = null;
                    }
                }

                if (lost is not null)
                {
                    // Lost is queued before Acquired, and the queue drains in order.
                    _pending.Enqueue(new PendingEvent(PendingEventKind.Lost, lost, loseDetail));
                }

                if (acquired is not null)
                {
                    _pending.Enqueue(new PendingEvent(PendingEventKind.Acquired, acquired, null));
                }
            }
        }

        if (goneDormant is not null)
        {
            _logger.Info(LogCategory, $"target is {goneDormant} but still present; holding the session open and letting frames stop");
        }

        if (noLongerDormant is not null)
        {
            _logger.Info(LogCategory, $"target is no longer {noLongerDormant}; frames should resume");
        }

        // Raised outside both locks.
        DrainPending();
    }

    private void RaiseAcquired(WindowInfo target)
    {
        _logger.Info(LogCategory, $"target acquired: {target.ExecutableName} pid={target.ProcessId} " +
            $"hwnd=0x{target.Handle:X} {target.ClientArea.Width}x{target.ClientArea.Height}");
        Guarded.Run(_logger, LogCategory, "TargetAcquired observer", () => TargetAcquired?.Invoke(target));
    }

    private readonly record struct PendingEvent(PendingEventKind Kind, WindowInfo Target, string? Detail);

    private enum PendingEventKind { Acquired, Lost }

    private readonly ConcurrentQueue<PendingEvent> _pending = new();
    private readonly Lock _drainGate = new();

    private static bool SnapshotContains(IReadOnlyList<WindowInfo> snapshot, nint handle)
    {
        for (var i = 0; i < snapshot.Count; i++)
        {
            if (snapshot[i].Handle == handle)
            {
                return true;
            }
        }

        return false;
    }

    private void RaiseLost(WindowInfo target, string? detail = null)
    {
        _logger.Info(LogCategory, $"target lost: {target.ExecutableName} pid={target.ProcessId}" + (detail is null ? string.Empty : $"; {detail}"));
        Guarded.Run(_logger, LogCategory, "TargetLost observer", () => TargetLost?.Invoke(target));
    }

    public void Dispose()
    {
        // Unlike Stop, Dispose neither clears the held target nor queues a TargetLost.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        using (_gate.EnterScope())
        {
            _running = false;
            _epoch++;
        }
        _timer?.Dispose();
        _timer = null;
    }

    /// <summary>
    /// Empties the queue - without holding <c>_gate</c>, so an observer reacting to one event may raise
    /// another - and raises what came off in order. Only one thread drains at a time.
    /// </summary>
    private void DrainPending()
    {
        // Checked again after releasing _drainGate: an event queued by a thread whose TryEnter
        // failed while this drain was finishing is still raised.
        while (!_pending.IsEmpty)
        {
            if (!_drainGate.TryEnter())
            {
                // Another drain is running on another thread and will see what we just enqueued.
                return;
            }

            try
            {
                while (_pending.TryDequeue(out var pending))
                {
                    if (pending.Kind == PendingEventKind.Lost)
                    {
                        RaiseLost(pending.Target, pending.Detail);
                    }
                    else
                    {
                        RaiseAcquired(pending.Target);
                    }
                }
            }
            finally
            {
                _drainGate.Exit();
            }
        }
    }
}
