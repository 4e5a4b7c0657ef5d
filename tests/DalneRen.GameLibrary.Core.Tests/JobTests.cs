/*
 * Runs the Core's jobs end to end: resolving an appId and saving it as config, watching for the
 * game window, and draining the upload queue to the backend. The appId lookup fills
 * CachedAppDetails, which ConfigStore saves and reloads with its effective frame rate and bit
 * rate. The watcher test drives polls by hand over a window list it changes between polls. The
 * upload test enqueues a file and lets UploadWorker send it. Window and NewRecording are helpers
 * that TargetingTests also uses.
 */
using System.Collections.Concurrent;
using DalneRen.GameLibrary.Core.Backend;
using DalneRen.GameLibrary.Core.Configuration;
using DalneRen.GameLibrary.Core.Targeting;
using DalneRen.GameLibrary.Core.Upload;

namespace DalneRen.GameLibrary.Core.Tests;

/// <summary>The jobs the Core carries, joined as the Recorder joins them, against the backend stand-in.</summary>
public sealed class JobTests(StubBackendFixture backend) : IClassFixture<StubBackendFixture>
{
    [Fact]
    public async Task Setting_up_resolves_the_appId_and_saves_it_in_config_json()
    {
        using var api = backend.NewClient();
        var result = await api.GetAppDetailsAsync(10001);
        Assert.True(result.Success, result.Error);

        // As RecorderAgent.ConfigureAsync builds and saves it.
        var details = result.Value!;
        var store = new ConfigStore(StubBackendFixture.TempDirectory());
        var saved = store.Save(new AppConfig
        {
            AppId = details.AppId,
            WorkEmail = "tester@studio.example",
            AppDetails = new CachedAppDetails(details.AppId, details.GameName, details.DeveloperName, details.GameId,
                details.WindowsTarget!.ToCriteria(), details.WindowsTarget.LauncherProcessName, details.Fps, details.Bitrate),
        });

        var loaded = store.Load();
        Assert.True(saved);
        Assert.True(loaded.IsConfigured);
        Assert.True(loaded.CanUpload);
        Assert.Equal("SuperTuxKart", loaded.EffectiveGameName);
        Assert.Equal(new TargetCriteria("supertuxkart.exe", "SuperTuxKart*"), loaded.Target);
        // These values come from the catalogue entry for 10001, not from the defaults.
        Assert.Equal(60, loaded.EffectiveFrameRate);
        Assert.Equal(8_000_000, loaded.EffectiveBitrate);
    }

    [Fact]
    public void The_watcher_acquires_the_game_window_and_loses_it_when_the_game_closes()
    {
        var windows = new List<WindowInfo> { Window(0x100, "explorer.exe", "Desktop"), Window(0x200, "supertuxkart.exe", "SuperTuxKart 1.4") };
        var events = new BlockingCollection<string>();
        // The hour-long interval keeps the timer from polling during the test, so only the
        // explicit PollOnce calls take snapshots. ToList hands each poll its own copy of the list
        // the test changes.
        using var watcher = new TargetWatcher(snapshotSource: () => windows.ToList(), interval: TimeSpan.FromHours(1));
        watcher.TargetAcquired += target => events.Add($"acquired {target.Handle:X}");
        watcher.TargetLost += target => events.Add($"lost {target.Handle:X}");

        Assert.True(watcher.Start(new TargetCriteria("supertuxkart.exe", "SuperTuxKart*")));
        watcher.PollOnce();
        // TryTake waits up to five seconds, in case the event is raised on another thread.
        Assert.True(events.TryTake(out var first, TimeSpan.FromSeconds(5)));
        Assert.Equal("acquired 200", first);
        Assert.Equal(0x200, watcher.CurrentTarget?.Handle);

        windows.RemoveAt(1);
        watcher.PollOnce();
        Assert.True(events.TryTake(out var second, TimeSpan.FromSeconds(5)));
        Assert.Equal("lost 200", second);
        Assert.Null(watcher.CurrentTarget);
        // No further event, such as a second acquisition, may have been raised.
        Assert.Empty(events);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task A_queued_recording_drains_to_the_backend_and_is_removed_or_kept(bool keepLocalCopies)
    {
        var work = StubBackendFixture.TempDirectory();
        var queue = new UploadQueue(Path.Combine(work, "queue"));
        var kept = Path.Combine(work, "recordings");
        // 300,000 bytes cycling through 0 to 255 (the byte cast wraps), so the backend's copy can
        // be compared byte for byte.
        var bytes = Enumerable.Range(0, 300_000).Select(i => (byte)i).ToArray();
        var file = Path.Combine(work, "clip.mp4");
        File.WriteAllBytes(file, bytes);
        var queued = queue.Enqueue(file, NewRecording(appId: 10001));
        Assert.NotNull(queued);

        using var api = backend.NewClient();
        var progress = new List<double>();
        using var worker = new UploadWorker(queue, api, () => new DeviceInfo("device-1"),
            keepLocalCopies: () => keepLocalCopies, keptRecordingsDirectory: kept);
        worker.UploadProgress += (_, fraction) => progress.Add(fraction);

        var result = await worker.DrainAsync();

        // The drain handles exactly this one recording, and DrainResult must match these four
        // counts.
        Assert.Equal(new DrainResult(1, 0, 0, 0), result);
        Assert.Empty(queue.List());
        Assert.Equal(1d, progress.Last());
        var stored = Assert.Single(Directory.GetFiles(backend.Stub.StorageDirectory, "video.mp4", SearchOption.AllDirectories));
        Assert.Equal(bytes, File.ReadAllBytes(stored));
        Assert.False(File.Exists(queued!.FilePath));
        Assert.Equal(keepLocalCopies, File.Exists(Path.Combine(kept, Path.GetFileName(queued.FilePath))));
        // Both theory cases share the storage folder, so the uploaded copy is removed; otherwise
        // the next case's Assert.Single would find two files.
        File.Delete(stored);
    }

    /// <summary>
    /// Builds a visible, uncloaked window whose client size equals its bounds, by default 1280×720
    /// in process 42.
    /// </summary>
    internal static WindowInfo Window(nint handle, string exe, string title, int width = 1280, int height = 720,
        bool minimized = false, uint processId = 42) =>
        new(handle, processId, exe, title, new WindowRect(0, 0, width, height), new WindowSize(width, height),
            IsVisible: true, IsMinimized: minimized, IsCloaked: false);

    /// <summary>
    /// 720 frames over 12 seconds matches the 60 fps target frame rate.
    /// </summary>
    internal static QueuedRecording NewRecording(int? appId) => new()
    {
        Duration = TimeSpan.FromSeconds(12),
        FramesWritten = 720,
        Encoder = "test encoder",
        CaptureTier = "Background",
        Reason = "TargetClosed",
        AppId = appId,
        GameName = "SuperTuxKart",
        TargetFrameRate = 60,
        BitrateBitsPerSecond = 8_000_000,
    };
}
