/*
 * Tests for the upload queue and worker, run against a shared stub backend fixture. Each test
 * builds queue items through the `Queue` helper or `Enqueue` directly, runs `DrainAsync`, and
 * checks the returned `DrainResult` counts and the sidecar state left in `_queue`. `NextAction` is
 * also checked on its own as a pure function of an item and a time. Some tests make failures
 * happen on purpose: a skewed clock, a raw TCP listener that never reads, an occupied temp name,
 * or a malformed sidecar.
 */
using System.Net;
using System.Net.Sockets;
using DalneRen.GameLibrary.Core.Backend;
using DalneRen.GameLibrary.Core.Upload;
using static DalneRen.GameLibrary.Core.Tests.JobTests;

namespace DalneRen.GameLibrary.Core.Tests;

public sealed class UploadRulesTests(StubBackendFixture backend) : IClassFixture<StubBackendFixture>
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so this initializer runs once per test.
    /// Each test gets its own queue object, while the backend fixture is shared across the class.
    /// </summary>
    private readonly UploadQueue _queue = new(StubBackendFixture.TempDirectory());

    private QueuedRecording Queue(QueuedRecording record)
    {
        var file = Path.Combine(StubBackendFixture.TempDirectory(), "clip.mp4");
        // The recording file is 4096 zero bytes. The same byte count is reported when
        // `EndedSessionAsync` ends its session.
        File.WriteAllBytes(file, new byte[4096]);
        // `Enqueue` can return null (see the unwritable-sidecar test), so this helper should only
        // be used where enqueueing is expected to succeed.
        return _queue.Enqueue(file, record)!;
    }

    /// <summary>
    /// A null `http` or `clock` is passed straight through to the worker.
    /// </summary>
    private UploadWorker NewWorker(GameLibraryApiClient api, HttpClient? http = null, Func<DateTimeOffset>? clock = null) =>
        new(_queue, api, () => new DeviceInfo("device-1"), http, clock: clock);

    /// <summary>A backend session already ended, and the upload target it issued.</summary>
    private async Task<(string SessionId, UploadTarget Target)> EndedSessionAsync(GameLibraryApiClient api)
    {
        var created = await api.CreateSessionAsync(new SessionStartInfo(10001, new DeviceInfo("device-1")));
        var ended = await api.EndSessionAsync(created.Value!.SessionId,
            new SessionEndInfo(TimeSpan.FromSeconds(12), 720, 0, 0, 4096, "test encoder", "Background", "TargetClosed"));
        // The upload target comes from the end-session response, not the create response.
        return (created.Value.SessionId, ended.Value!.Video);
    }

    [Fact]
    public void The_next_action_follows_the_items_own_state()
    {
        var now = DateTimeOffset.UtcNow;
        var item = Queue(NewRecording(appId: 10001));
        // This target expires 30 minutes after `now`, which counts as usable.
        var target = new UploadTarget("bucket", "http://127.0.0.1/objects/x", "key", "video/mp4", now.AddMinutes(30));

        Assert.Equal(QueueAction.CreateSession, UploadWorker.NextAction(item, now));
        Assert.Equal(QueueAction.ObtainUploadTarget, UploadWorker.NextAction(item with { SessionId = "sess_1" }, now));
        Assert.Equal(QueueAction.Upload, UploadWorker.NextAction(item with { SessionId = "sess_1", UploadTarget = target }, now));
        // The same target expiring 2 minutes after `now` sends the item back to obtain a new
        // target. The worker therefore treats a target close to expiry as already unusable.
        Assert.Equal(QueueAction.ObtainUploadTarget,
            UploadWorker.NextAction(item with { SessionId = "sess_1", UploadTarget = target with { ExpiresAt = now.AddMinutes(2) } }, now));
        Assert.Equal(QueueAction.Park, UploadWorker.NextAction(item with { SessionId = "sess_1", UploadBlockedReason = "ended" }, now));
        Assert.Equal(QueueAction.Park, UploadWorker.NextAction(item with { AppId = null }, now));
        Assert.Equal(QueueAction.Park, UploadWorker.NextAction(item with { FilePath = item.FilePath + ".gone" }, now));
    }

    [Fact]
    public async Task A_recording_without_an_appId_is_parked_and_kept()
    {
        var item = Queue(NewRecording(appId: null));
        using var api = backend.NewClient();
        using var worker = NewWorker(api);

        // The third count is one parked item; the recording file is still on disk afterwards.
        Assert.Equal(new DrainResult(0, 0, 1, 0), await worker.DrainAsync());
        Assert.True(File.Exists(item.FilePath));
        Assert.False(worker.HasActionableWork(_queue.List()));
    }

    [Fact]
    public async Task A_session_the_backend_already_ended_parks_the_item_as_upload_blocked()
    {
        using var api = backend.NewClient();
        var (sessionId, _) = await EndedSessionAsync(api);
        // The item already references a session the backend has closed. Asking for an upload
        // target then fails with `INVALID_SESSION_STATE`, and the item is parked as blocked.
        Queue(NewRecording(appId: 10001) with { SessionId = sessionId });
        using var worker = NewWorker(api);

        Assert.Equal(new DrainResult(0, 0, 1, 0), await worker.DrainAsync());

        var parked = Assert.Single(_queue.List());
        Assert.True(parked.IsUploadBlocked);
        Assert.Contains("INVALID_SESSION_STATE", parked.LastError);
        Assert.Equal(QueueAction.Park, UploadWorker.NextAction(parked, DateTimeOffset.UtcNow));
    }

    [Fact]
    public async Task An_expired_url_is_dropped_and_the_attempt_recorded()
    {
        // A separate fixture whose upload URLs expire immediately. It is not the class fixture, so
        // this test must initialize and dispose it itself.
        var expiring = new StubBackendFixture { UploadUrlLifetime = TimeSpan.Zero };
        await expiring.InitializeAsync();
        try
        {
            using var api = expiring.NewClient();
            Queue(NewRecording(appId: 10001));

            // The worker's clock runs an hour behind, so it starts a PUT the backend already refuses.
            using var worker = NewWorker(api, clock: () => DateTimeOffset.UtcNow.AddHours(-1));

            // The second count is one failed item.
            Assert.Equal(new DrainResult(0, 1, 0, 0), await worker.DrainAsync());

            var failed = Assert.Single(_queue.List());
            // After a 403 on the PUT, the target is cleared and the session is kept. The next
            // drain will therefore request a new target rather than a new session.
            Assert.Null(failed.UploadTarget);
            Assert.NotNull(failed.SessionId);
            Assert.Equal(1, failed.Attempts);
            Assert.StartsWith("PUT -> 403", failed.LastError);
        }
        finally
        {
            await expiring.DisposeAsync();
        }
    }

    [Theory(Timeout = 20000)]
    [InlineData(1, 600, "upload stalled")]
    [InlineData(600, 1, "the upload was still in progress after the configured maximum")]
    public async Task A_stalled_or_overlong_upload_fails_transiently_and_keeps_its_target(int stallSeconds, int maxSeconds, string error)
    {
        using var api = backend.NewClient();
        var (sessionId, issued) = await EndedSessionAsync(api);
        // Port 0 lets the OS choose a free loopback port, which then becomes the target URL.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var accepted = listener.AcceptTcpClientAsync(); // accepts the PUT, then never reads a byte
        var target = issued with { Url = $"http://{listener.LocalEndpoint}/objects/stalled" };
        var file = Path.Combine(StubBackendFixture.TempDirectory(), "large.mp4");
        File.WriteAllBytes(file, new byte[64 * 1024 * 1024]); // more than the socket buffers hold
        var queued = _queue.Enqueue(file, NewRecording(appId: 10001) with { SessionId = sessionId, UploadTarget = target })!;
        try
        {
            // In the first case the 1-second stall timeout fires first. In the second case the
            // 1-second maximum duration fires before the 600-second stall timeout.
            using var worker = new UploadWorker(_queue, api, () => new DeviceInfo("device-1"),
                stallTimeout: TimeSpan.FromSeconds(stallSeconds), maxUploadDuration: TimeSpan.FromSeconds(maxSeconds));

            Assert.Equal(new DrainResult(0, 1, 0, 0), await worker.DrainAsync());

            var failed = Assert.Single(_queue.List());
            Assert.StartsWith(error, failed.LastError);
            // On a timeout the issued target is kept, unlike after the 403 in the expired-URL
            // test.
            Assert.Equal(target, failed.UploadTarget);
        }
        finally
        {
            // The 64 MB file is deleted explicitly so it does not stay in the temp directory.
            File.Delete(queued.FilePath);
            listener.Stop();
            (await accepted).Dispose();
        }
    }

    [Fact]
    public async Task Declined_and_unplayable_recordings_wait_for_a_manual_drain()
    {
        Queue(NewRecording(appId: 10001) with { Declined = true });
        Queue(NewRecording(appId: 10001) with { Finalized = false });
        using var api = backend.NewClient();
        using var worker = NewWorker(api);

        // Both items land in the fourth count. They do not count as actionable work for a normal
        // drain.
        Assert.Equal(new DrainResult(0, 0, 0, 2), await worker.DrainAsync());
        Assert.False(worker.HasActionableWork(_queue.List()));
        // A manual drain processes both items, and afterwards the queue is empty.
        Assert.Equal(new DrainResult(2, 0, 0, 0), await worker.DrainAsync(trigger: DrainTrigger.Manual));
        Assert.Empty(_queue.List());
    }

    [Fact]
    public void A_recording_whose_sidecar_cannot_be_written_stays_where_it_was()
    {
        var file = Path.Combine(StubBackendFixture.TempDirectory(), "clip.mp4");
        File.WriteAllBytes(file, new byte[4096]);
        // A directory with the sidecar's temp name makes the sidecar write fail. `Enqueue` then
        // returns null and leaves the source file in place.
        Directory.CreateDirectory(Path.Combine(_queue.Directory, "unwritable.json.tmp")); // the sidecar's temp name is taken

        Assert.Null(_queue.Enqueue(file, NewRecording(appId: 10001) with { ProvisionalId = "unwritable" }));
        Assert.True(File.Exists(file));
    }

    [Fact]
    public void A_corrupt_sidecar_is_quarantined_and_the_rest_still_list()
    {
        var good = Queue(NewRecording(appId: 10001));
        // This sidecar is not valid JSON. `List` moves it into `CorruptDirectory` and still
        // returns the good item.
        File.WriteAllText(Path.Combine(_queue.Directory, "broken.json"), "{ nope");

        Assert.Equal(good.ProvisionalId, Assert.Single(_queue.List()).ProvisionalId);
        Assert.Single(Directory.GetFiles(_queue.CorruptDirectory));
    }
}
