using System.Net.Http.Headers;
using DalneRen.GameLibrary.Core.Backend;
using DalneRen.GameLibrary.Core.Diagnostics;

namespace DalneRen.GameLibrary.Core.Upload;

/// <summary>
/// Drains the <see cref="UploadQueue"/> in the documented sequence: create the
/// session → obtain the upload target → PUT the file → confirm. One item at a
/// time, in queue order, so progress is visible and the link rules are simple.
///
/// A failure is recorded on the item and the drain moves on; nothing is lost.
/// The file stays on disk until the backend confirms it received it, and only
/// then is it removed (and even then only if the user has not asked to keep
/// local copies).
/// </summary>
public sealed class UploadWorker : IDisposable
{
    /// <summary>
    /// Steps persist after each one, so a restart resumes where an item left off.
    /// </summary>
    private const string LogCategory = "upload";

    /// <summary>
    /// How close to expiry an issued link is treated as already spent.
    /// </summary>
    public static readonly TimeSpan DefaultExpiryMargin = TimeSpan.FromMinutes(5);

    /// <summary>
    /// How long the PUT may go without the transport taking a single byte.
    /// This, not a wall clock, is what detects a dead connection: a slow-but-
    /// alive upload trickles bytes every few seconds and may legitimately
    /// run for hours, while a connection that dies mid-send may return no error
    /// and keep the socket open, pinning the queue.
    /// </summary>
    public static readonly TimeSpan DefaultStallTimeout = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Hard cap on one upload attempt's wall time regardless of progress.
    /// The window is also clamped to what is left on the target.
    /// </summary>
    public static readonly TimeSpan DefaultMaxUploadDuration = TimeSpan.FromHours(6);

    /// <summary>
    /// Upper bound on a caller-supplied maximum upload duration.
    /// </summary>
    public static readonly TimeSpan MaxSupportedUploadDuration = TimeSpan.FromDays(7);

    private readonly UploadQueue _queue;
    private readonly GameLibraryApiClient _api;
    private readonly HttpClient _http;

    /// <summary>
    /// Whether <see cref="_http"/> belongs to this worker. A caller-supplied
    /// client stays the caller's to dispose.
    /// </summary>
    private readonly bool _ownsHttpClient;

    private readonly ILogger _logger;
    private readonly Func<DateTimeOffset> _clock;
    private readonly Func<DeviceInfo> _device;
    private readonly TimeSpan _expiryMargin;
    private readonly TimeSpan _stallTimeout;
    private readonly TimeSpan _maxUploadDuration;
    private readonly Func<bool> _keepLocalCopies;
    private readonly string? _keptRecordingsDirectory;
    private bool _disposed;

    /// <summary>
    /// <paramref name="device"/> is re-evaluated at each session creation; the
    /// host owns device discovery. <paramref name="keepLocalCopies"/> is
    /// re-evaluated after each successful upload so the setting takes effect
    /// without restarting. When it returns false the uploaded file is deleted
    /// on removal from the queue; <paramref name="keptRecordingsDirectory"/> is
    /// handed to the queue as the place for kept copies.
    /// </summary>
    public UploadWorker(UploadQueue queue, GameLibraryApiClient api, Func<DeviceInfo> device,
        HttpClient? httpClient = null, ILogger? logger = null, Func<DateTimeOffset>? clock = null,
        TimeSpan? expiryMargin = null, TimeSpan? stallTimeout = null,
        TimeSpan? maxUploadDuration = null,
        Func<bool>? keepLocalCopies = null, string? keptRecordingsDirectory = null)
    {
        _queue = queue;
        _api = api;
        _device = device ?? throw new ArgumentNullException(nameof(device));
        // Ownership is decided from the argument before the default client replaces it.
        _ownsHttpClient = httpClient is null;

        // Infinite HttpClient timeout by design: the PUT is torn down by the
        // stall guard (bytes stop moving) or the hard cap — a fixed wall clock
        // would abandon a large upload on a slow-but-alive connection.
        _http = httpClient ?? new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        _logger = logger ?? NullLogger.Instance;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);

        // A null or non-positive margin or stall timeout falls back to its default.
        _expiryMargin = expiryMargin is { } margin && margin > TimeSpan.Zero ? margin : DefaultExpiryMargin;
        _stallTimeout = stallTimeout is { } stall && stall > TimeSpan.Zero ? stall : DefaultStallTimeout;
        // For example, 10 days is clamped to 7 days, and zero or a negative value becomes 6 hours.
        _maxUploadDuration = maxUploadDuration is { } max && max > TimeSpan.Zero
            ? (max < MaxSupportedUploadDuration ? max : MaxSupportedUploadDuration)
            : DefaultMaxUploadDuration;
        // By default, uploaded files are deleted once the backend confirms them.
        _keepLocalCopies = keepLocalCopies ?? (() => false);
        _keptRecordingsDirectory = keptRecordingsDirectory;
    }

    /// <summary>
    /// Raised while a PUT is in flight, with the fraction of the file
    /// delivered. A UI typically marshals this to its UI thread.
    /// </summary>
    public event Action<QueuedRecording, double>? UploadProgress;

    /// <summary>
    /// Work through the queue. Called after a recording ends, after adding
    /// files manually, and on startup (which is also crash recovery — a clip
    /// finalized before a crash just uploads as normal).
    ///
    /// On an <paramref name="items"/> snapshot: items are removed from the
    /// queue as they confirm, so it is taken once up front and iterated.
    /// </summary>
    public async Task<DrainResult> DrainAsync(IReadOnlyList<QueuedRecording>? items = null,
        DrainTrigger trigger = DrainTrigger.Automatic,
        CancellationToken cancellationToken = default)
    {
        // The default snapshot is the queue's own order: RecordedAt, then id.
        items ??= _queue.List();

        if (items.Count == 0)
        {
            // No event: the automatic trigger fires after every save, and
            // logging an empty drain would drown out the ones that did work.
            return new DrainResult(0, 0, 0, 0);
        }

        // What triggered this drain, because that decides which items it is
        // allowed to touch (see IsEligibleForAutomaticUpload). Logging it means
        // a user can see *why* nothing — or everything — uploaded.
        _logger.Info(LogCategory,
            $"draining {items.Count} queued recording(s) ({trigger.ToString().ToLowerInvariant()})");

        int completed = 0, failed = 0, parked = 0, held = 0;

        foreach (var item in items)
        {
            // Items not reached after cancellation appear in none of the four counts.
            if (cancellationToken.IsCancellationRequested)
            {
                break;
            }

            // A manual drain skips this check, so held items upload only when explicitly asked.
            if (trigger == DrainTrigger.Automatic && !item.IsEligibleForAutomaticUpload)
            {
                held++;
                _logger.Debug(LogCategory, item.ProvisionalId
                    + ": holding — ended as " + (item.Reason ?? "unknown") + ", so it uploads only when asked");
                continue;
            }

            // An item cancelled partway through comes back as Failed and is counted in failed.
            switch (await ProcessAsync(item, cancellationToken).ConfigureAwait(false))
            {
                case ItemOutcome.Completed: completed++; break;
                case ItemOutcome.Parked: parked++; break;
                default: failed++; break;
            }
        }

        var result = new DrainResult(completed, failed, parked, held);
        _logger.Info(LogCategory, $"drain finished: {result}");
        return result;
    }

    /// <summary>
    /// The one action the item's state calls for, or <see cref="QueueAction.Park"/>
    /// when there is nothing the client can do (and retrying is worthless).
    ///
    /// A deterministic function of the item and the clock, so every state the
    /// queue can persist has a defined next action. The one case with no safe
    /// automatic step is an upload-blocked item without a usable link.
    /// </summary>
    public static QueueAction NextAction(QueuedRecording item, DateTimeOffset now, TimeSpan? expiryMargin = null)
    {
        ArgumentNullException.ThrowIfNull(item);

        // The checks run in order. A missing file parks an item even when it also has no appId,
        // and a session must exist before a target can be requested.
        if (!item.FileExists)
        {
            return QueueAction.Park;
        }

        if (!item.CanReportToBackend)
        {
            return QueueAction.Park;
        }

        if (!item.HasSessionId)
        {
            return QueueAction.CreateSession;
        }

        if (!item.HasUsableUploadTarget(now, expiryMargin ?? DefaultExpiryMargin))
        {
            // An upload-blocked item that still holds a usable link uploads normally. It parks
            // only once the link is gone.
            return item.IsUploadBlocked ? QueueAction.Park : QueueAction.ObtainUploadTarget;
        }

        return QueueAction.Upload;
    }

    /// <summary>
    /// Whether a drain would make progress on any of the items — as opposed to
    /// parking its way through a queue the client can do nothing about. This,
    /// not the number <i>queued</i>, is the right precondition for syncing and
    /// for the idle-trigger timer: a queue holding only un-uploadable items
    /// would otherwise keep the automatic trigger alive forever while
    /// producing nothing.
    /// </summary>
    public bool HasActionableWork(IReadOnlyList<QueuedRecording> items,
        DrainTrigger trigger = DrainTrigger.Automatic)
    {
        ArgumentNullException.ThrowIfNull(items);

        var now = _clock();
        // This uses the same eligibility rule and NextAction as DrainAsync, so the answer matches
        // what a drain would do.
        return items.Any(item => (trigger == DrainTrigger.Manual || item.IsEligibleForAutomaticUpload)
            && NextAction(item, now, _expiryMargin) != QueueAction.Park);
    }

    private async Task<ItemOutcome> ProcessAsync(QueuedRecording item, CancellationToken cancellationToken)
    {
        var current = item;

        // At most four steps, each driven by the item's own state: create a
        // session, obtain a target, upload and confirm.
        for (var step = 0; step < 4; step++)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                // Cancellation skips Fail, so Attempts is not incremented and this pass persists
                // nothing further.
                return ItemOutcome.Failed;
            }

            var action = NextAction(current, _clock(), _expiryMargin);

            if (action == QueueAction.Park)
            {
                string why;
                if (!current.FileExists)
                {
                    why = "its file is missing";
                }
                else if (!current.CanReportToBackend)
                {
                    why = "it has no appId";
                }
                else
                {
                    // Upload-blocked: the backend will not issue another link
                    // for this session, so stop and record why rather than guess.
                    why = current.UploadBlockedReason ?? "it cannot make progress";
                }

                _logger.Warning(LogCategory, "parking " + current.ProvisionalId + ": " + why);

                return ItemOutcome.Parked;
            }

            var (updated, outcome) = action switch
            {
                QueueAction.CreateSession => await CreateSessionAsync(current, cancellationToken).ConfigureAwait(false),
                QueueAction.ObtainUploadTarget => await ObtainTargetAsync(current, cancellationToken).ConfigureAwait(false),
                QueueAction.Upload => await UploadAsync(current, cancellationToken).ConfigureAwait(false),
                _ => (current, ItemOutcome.Failed),
            };

            current = updated;
            // State is persisted after every step. A crash after session creation then resumes at
            // the target step instead of creating a second session.
            _queue.Update(current);

            if (outcome is ItemOutcome.Failed or ItemOutcome.Parked)
            {
                return outcome;
            }

            if (outcome == ItemOutcome.Completed)
            {
                // The keep setting is read now, at confirmation. When keeping with no directory
                // configured, the file stays where the queue put it.
                _queue.Remove(current,
                    deleteRecording: !_keepLocalCopies(),
                    moveKeptRecordingTo: _keptRecordingsDirectory);
                return ItemOutcome.Completed;
            }

            // `Continue`: the step succeeded and the next one can run now.
        }

        return ItemOutcome.Failed;
    }

    /// <summary>
    /// Obtain a <c>sess_</c> id for an item that has none, and persist the
    /// result. After this succeeds the item still has no upload link; the next
    /// step requests one.
    /// </summary>
    private async Task<(QueuedRecording Item, ItemOutcome Outcome)> CreateSessionAsync(QueuedRecording item, CancellationToken cancellationToken)
    {
        _logger.Info(LogCategory, item.ProvisionalId + ": obtaining a session id (none was obtained when it was recorded)");

        var info = SessionStartInfoFactory.ForQueuedRecording(item, _device(),
            WindowsDeviceProbe.DescribeNetworkType(_logger));

        // A null here is the no-appId case, which is permanent.
        if (info is null)
        {
            return (Fail(item, "no appId to report the recording against", transient: false), ItemOutcome.Failed);
        }

        var created = await _api.CreateSessionAsync(info, cancellationToken).ConfigureAwait(false);

        if (!created.Success)
        {
            return (Fail(item, created.Error!, created.IsTransient), ItemOutcome.Failed);
        }

        // Success clears LastError but leaves Attempts as it was.
        return (item with { SessionId = created.Value!.SessionId, LastError = null }, ItemOutcome.Continue);
    }

    /// <summary>
    /// Register the session's end and take the upload link.
    ///
    /// A rejection with <c>INVALID_SESSION_STATE</c> means the backend already
    /// ended the session and will not issue another link through this route,
    /// so the item is parked with that recorded. The link, when one is issued,
    /// goes straight into persisted state, so it survives a restart; it is
    /// requested again only when it is missing or close to expiring.
    /// </summary>
    private async Task<(QueuedRecording Item, ItemOutcome Outcome)> ObtainTargetAsync(QueuedRecording item, CancellationToken cancellationToken)
    {
        _logger.Info(LogCategory, item.ProvisionalId + ": requesting an upload target");

        // Built from persisted fields, so a retry reports the same figures.
        var info = new SessionEndInfo(
            item.Duration,
            item.FramesWritten,
            item.FramesDropped,
            item.FramesFaulted,
            item.FileSizeBytes,
            item.Encoder,
            item.CaptureTier,
            item.Reason,
            item.CaptureResolution);

        var ended = await _api.EndSessionAsync(item.SessionId!, info, cancellationToken).ConfigureAwait(false);

        if (!ended.Success)
        {
            // The one rejection that is permanent for THIS session: the backend
            // already ended it, so there is no upload link to be had through
            // this route. Park rather than Fail so the item is surfaced and the
            // file is kept, without burning the retry cap on a dead end.
            if (ended.Code == "INVALID_SESSION_STATE")
            {
                const string error = "the backend already ended this session, so it will not "
                    + "issue another upload link (409 INVALID_SESSION_STATE). The file is "
                    + "kept on disk, but it cannot be uploaded without a backend change.";

                _logger.Error(LogCategory, $"{item.ProvisionalId}: {error} ({ended.Error})");

                // Not routed through Fail, so Attempts is unchanged. The recorded reason makes
                // NextAction park the item once its link is unusable.
                return (item with { UploadBlockedReason = error, LastError = ended.Error, LastAttemptAt = _clock() }, ItemOutcome.Parked);
            }

            return (Fail(item, ended.Error!, ended.IsTransient), ItemOutcome.Failed);
        }

        var link = ended.Value!.Video;

        if (link is null)
        {
            return (Fail(item, "backend issued no video upload target", transient: false), ItemOutcome.Failed);
        }

        _logger.Info(LogCategory, item.ProvisionalId + ": target " + (link.ObjectKey ?? "(no key)")
            + " expires " + (link.ExpiresAt?.ToString("u") ?? "never"));

        return (item with { UploadTarget = link, LastError = null }, ItemOutcome.Continue);
    }

    /// <summary>
    /// PUT the file to the pre-signed URL, then confirm.
    ///
    /// The file is streamed from an open handle, so no whole-file buffer
    /// exists. The PUT is bounded by what the link allows (capped at the
    /// configured maximum) and by the stall guard in
    /// <see cref="ProgressStreamContent"/>; opening the file, the PUT, its
    /// status and the confirmation all sit inside one set of handlers.
    /// </summary>
    private async Task<(QueuedRecording Item, ItemOutcome Outcome)> UploadAsync(
        QueuedRecording item,
        CancellationToken cancellationToken)
    {
        var target = item.UploadTarget!;

        // Bound the PUT by what the link actually allows, and never beyond
        // the configured maximum.
        var ceiling = target.ExpiresAt is { } expiry ? expiry - _clock() : _maxUploadDuration;
        var boundByLink = target.ExpiresAt is not null;

        if (ceiling > _maxUploadDuration)
        {
            ceiling = _maxUploadDuration;
            boundByLink = false;
        }

        if (ceiling <= TimeSpan.Zero)
        {
            // Dropping the expired link makes the next pass request a new one instead of reusing
            // it.
            return (Fail(item, "the pre-signed URL had already expired before the upload started", transient: true) with { UploadTarget = null }, ItemOutcome.Failed);
        }

        _logger.Info(LogCategory, $"{item.ProvisionalId}: PUT {item.DescribeSize()} "
            + $"(up to {ceiling.TotalMinutes:F0} min, abandoned after {_stallTimeout.TotalSeconds:F0}s of no progress)");

        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The linked source lets the catch filters below tell this ceiling apart from the caller's
        // cancellation.
        linked.CancelAfter(ceiling);

        // The catch filters run in order. Caller cancellation is tested first because cancelling
        // the caller's token also cancels the linked one.
        try
        {
            // The read handle stays open for the whole PUT. FileShare.Read still lets other
            // readers open the file.
            await using var source = new FileStream(item.FilePath, FileMode.Open, FileAccess.Read, FileShare.Read,
                bufferSize: 81920, useAsync: true);
            using var progress = new ProgressStreamContent(source, item.FileSizeBytes,
                fraction => UploadProgress?.Invoke(item, fraction), _stallTimeout);

            if (!string.IsNullOrWhiteSpace(target.ContentType))
            {
                progress.Headers.ContentType = new MediaTypeHeaderValue(target.ContentType);
            }

            using var response = await _http.PutAsync(new Uri(target.Url), progress, linked.Token).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                var status = (int)response.StatusCode;
                // The error body is read under the caller's token only, not the upload ceiling.
                var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                // A 403 is treated as an expired link: transient, with the target dropped. A 5xx
                // is transient and keeps the target. Any other status, such as 404, is permanent.
                // The body is cut to 200 characters.
                var expired = status == 403;
                var failed = Fail(item, $"PUT -> {status}: {(body.Length > 200 ? body[..200] : body)}",
                    transient: status >= 500 || expired);
                return (expired ? failed with { UploadTarget = null } : failed, ItemOutcome.Failed);
            }

            _logger.Info(LogCategory, item.ProvisionalId + ": uploaded, confirming");

            // A failed confirm keeps the target, so the next pass PUTs the whole file again before
            // confirming.
            var confirmed = await _api.ConfirmVideoUploadedAsync(item.SessionId!, cancellationToken).ConfigureAwait(false);

            if (!confirmed.Success)
            {
                return (Fail(item, "uploaded but confirm failed: " + confirmed.Error, confirmed.IsTransient), ItemOutcome.Failed);
            }

            return (item with { LastError = null }, ItemOutcome.Completed);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // A genuine shutdown, not a timeout: surface a failure rather than
            // pretending success, and leave the item queued for next time.
            return (item, ItemOutcome.Failed);
        }
        catch (OperationCanceledException) when (linked.IsCancellationRequested && !boundByLink)
        {
            // The configured maximum, not the link: it is still good, so the item keeps it.
            return (Fail(item, $"the upload was still in progress after the configured maximum of "
                + $"{ceiling.TotalMinutes:F0} min", transient: true), ItemOutcome.Failed);
        }
        catch (OperationCanceledException) when (linked.IsCancellationRequested)
        {
            // Our ceiling, not the caller's: HttpClient abandoned the PUT when
            // the pre-signed URL expired with the file still in flight.
            return (Fail(item, $"the pre-signed URL expired after {ceiling.TotalMinutes:F0}"
                    + $" min with the upload still in progress; {item.DescribeSize()} was too large to "
                    + "send in the window the backend allowed", transient: true)
                with { UploadTarget = null }, ItemOutcome.Failed);
        }
        catch (Exception ex) when (FindStall(ex) is { } stall)
        {
            // The watchdog: no byte moved for _stallTimeout. Transient, because
            // the link is still perfectly good and a fresh attempt may well
            // succeed — the item keeps its upload target.
            return (Fail(item, "upload stalled: " + stall.Message, transient: true), ItemOutcome.Failed);
        }
        catch (Exception ex)
        {
            // Anything else is treated as transient and keeps the target.
            return (Fail(item, "PUT failed: " + Hresult.Describe(ex), transient: true), ItemOutcome.Failed);
        }
    }

    /// <summary>
    /// The watchdog's exception type, found even when buried: HttpClient
    /// wraps transport failures in <see cref="HttpRequestException"/> with the
    /// original as <c>InnerException</c>, so it is looked up rather than
    /// assumed to be the thrown object. Returns null for unrelated failures.
    /// </summary>
    private static UploadStalledException? FindStall(Exception? exception)
    {
        for (var current = exception; current is not null; current = current.InnerException)
        {
            if (current is UploadStalledException stalled)
            {
                return stalled;
            }
        }

        return null;
    }

    /// <summary>Attribute a failure as transient (worth retrying) or permanent.</summary>
    private QueuedRecording Fail(QueuedRecording item, string error, bool transient)
    {
        // Every failed attempt routed through here increments Attempts once.
        var attempts = item.Attempts + 1;
        _logger.Warning(LogCategory, $"{item.ProvisionalId} attempt {attempts} failed ({(transient ? "transient" : "permanent")}): {error}");

        return item with
        {
            Attempts = attempts,
            LastAttemptAt = _clock(),
            LastError = error,
        };
    }

    public void Dispose()
    {
        // Repeated calls are no-ops.
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        // Never a caller's client.
        if (_ownsHttpClient)
        {
            _http.Dispose();
        }
    }

    private enum ItemOutcome
    {
        /// <summary>
        /// Only used inside ProcessAsync. DrainAsync never receives it.
        /// </summary>
        Continue,
        Completed,
        Failed,
        Parked,
    }
}
