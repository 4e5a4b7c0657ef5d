/*
 * Checks how targets are chosen and guarded. WindowSelector matches windows against TargetCriteria
 * and ranks them, and TargetWatcher holds one window across polls. ContainmentGuard decides from a
 * GuardSnapshot of the window, the foreground and the monitor whether a capture tier may keep
 * recording. Windows are built with JobTests.Window through the static using.
 */
using System.Collections.Concurrent;
using DalneRen.GameLibrary.Core.Targeting;
using static DalneRen.GameLibrary.Core.Tests.JobTests;

namespace DalneRen.GameLibrary.Core.Tests;

public sealed class TargetingTests
{
    private static readonly TargetCriteria Game = new("Game.exe");

    [Fact]
    public void Viable_matches_rank_by_client_area_then_handle()
    {
        // 0x40 is dropped for being minimized, 0x50 for its process 7 in the exclusion set, and
        // 0x60 for its other executable. "game" and "GAME.EXE" both match Game.exe, ignoring case
        // and the extension. The rest rank by client area, largest first, and 0x10 beats 0x20 at
        // an equal 1920×1080 by its lower handle.
        var ranked = WindowSelector.Rank(
        [
            Window(0x30, "game", "overlay", 200, 200),
            Window(0x20, "GAME.EXE", "main", 1920, 1080),
            Window(0x10, "Game.exe", "main twin", 1920, 1080),
            Window(0x40, "Game.exe", "minimized", 2560, 1440, minimized: true),
            Window(0x50, "Game.exe", "our indicator", 3840, 2160, processId: 7),
            Window(0x60, "Other.exe", "other", 3840, 2160),
        ], Game, new HashSet<uint> { 7 });

        Assert.Equal([0x10, 0x20, 0x30], ranked.Select(window => window.Handle));
    }

    /// <summary>
    /// Without a '*' the pattern is a case-insensitive substring of the title. With one it must
    /// match the whole title, so "SuperTuxKart*" fails on a title starting with "The", and
    /// "*Launcher" fails when text follows "Launcher".
    /// </summary>
    [Theory]
    [InlineData("supertuxkart", "SuperTuxKart Recoil Edition", true)]
    [InlineData("SUPERTUXKART - Track: * - Laps: *", "SuperTuxKart - Track: Zen - Laps: 3", true)]
    [InlineData("SuperTuxKart*", "The SuperTuxKart launcher", false)]
    [InlineData("*Launcher", "SuperTuxKart Launcher settings", false)]
    [InlineData("*Track*", "Lap 2 on Track 5", true)]
    public void Title_patterns_are_substrings_or_anchored_globs(string pattern, string title, bool matches)
    {
        var selected = WindowSelector.Select([Window(0x10, "Game.exe", title)], Game with { TitlePattern = pattern });

        Assert.Equal(matches, selected is not null);
    }

    [Fact]
    public void Weak_or_empty_criteria_select_nothing_and_are_refused_by_the_watcher()
    {
        // Criteria with neither a process name nor a title select nothing. Criteria with only a
        // title are refused by Start, which leaves the watcher stopped.
        Assert.Null(WindowSelector.Select([Window(0x10, "Game.exe", "Game")], new TargetCriteria(null)));
        using var watcher = new TargetWatcher(snapshotSource: () => []);
        Assert.False(watcher.Start(new TargetCriteria(null, "Game")));
        Assert.False(watcher.IsRunning);
    }

    [Fact]
    public void A_held_window_that_is_minimized_is_kept_dormant_and_a_reused_handle_is_lost()
    {
        var windows = new List<WindowInfo> { Window(0x10, "Game.exe", "Game") };
        var lost = new BlockingCollection<string>();
        using var watcher = new TargetWatcher(snapshotSource: () => windows.ToList(), interval: TimeSpan.FromHours(1));
        watcher.TargetLost += target => lost.Add(target.ExecutableName!);
        watcher.Start(Game);
        watcher.PollOnce();

        // The same handle, now minimized, stays held but dormant, and no loss is raised.
        windows[0] = Window(0x10, "Game.exe", "Game", minimized: true);
        watcher.PollOnce();
        Assert.True(watcher.IsTargetDormant);
        Assert.Equal("minimized", watcher.DormantReason);
        Assert.Empty(lost);

        // The handle now reports another executable, so it is treated as reused, and the loss
        // carries the name that was held, Game.exe.
        windows[0] = Window(0x10, "Notepad.exe", "Untitled");
        watcher.PollOnce();
        Assert.True(lost.TryTake(out var name, TimeSpan.FromSeconds(5)));
        Assert.Equal("Game.exe", name);
        Assert.Null(watcher.CurrentTarget);
    }

    [Theory]
    [InlineData("gone", ContainmentViolation.TargetWindowGone)]
    [InlineData("recycled", ContainmentViolation.ExecutableMismatch)]
    [InlineData("background", ContainmentViolation.TargetNotForeground)]
    [InlineData("moved", ContainmentViolation.MonitorChanged)]
    [InlineData("windowed", ContainmentViolation.TargetDoesNotCoverMonitor)]
    [InlineData("fullscreen", ContainmentViolation.None)]
    public void The_monitor_tier_is_contained_only_by_a_foreground_window_covering_its_monitor(string situation, ContainmentViolation expected)
    {
        var monitor = new WindowRect(0, 0, 1920, 1080);
        // Baseline that passes: the target is the foreground window and sits on the expected
        // monitor, and its bounds (-1,-1,1921,1081) cover the 1920×1080 monitor, overhang
        // included. The expected name "game" still matches Game.exe. Each situation changes one
        // field, so exactly one check fails.
        var snapshot = new GuardSnapshot(true, 0x10, 0x10, "Game.exe", new WindowRect(-1, -1, 1921, 1081), 0x77, 0x77, monitor);
        snapshot = situation switch
        {
            "gone" => snapshot with { TargetWindowExists = false },
            "recycled" => snapshot with { TargetExecutableName = "notepad.exe" },
            "background" => snapshot with { ForegroundHandle = 0x99 },
            "moved" => snapshot with { TargetMonitorHandle = 0x78 },
            "windowed" => snapshot with { TargetBounds = new WindowRect(100, 100, 1380, 820) },
            _ => snapshot,
        };

        var verdict = ContainmentGuard.Evaluate(CaptureTier.Monitor, snapshot, "game");

        Assert.Equal(expected, verdict.Violation);
        Assert.Equal(expected == ContainmentViolation.None, verdict.IsContained);
    }

    [Fact]
    public void The_background_tier_needs_only_the_same_live_executable()
    {
        // The window is not in the foreground, its monitor handles differ and no monitor rectangle
        // is given, yet the background tier still counts it as contained. The same snapshot is
        // refused for entering the monitor tier.
        var behind = new GuardSnapshot(true, 0x10, 0x99, "Game.exe", new WindowRect(100, 100, 800, 600), 0x78, 0x77, default);

        Assert.True(ContainmentGuard.Evaluate(CaptureTier.Background, behind, "Game.exe").IsContained);
        Assert.False(ContainmentGuard.CanEnterMonitorTier(behind, "Game.exe"));
        // A null executable name counts as a mismatch, not a pass.
        Assert.Equal(ContainmentViolation.ExecutableMismatch,
            ContainmentGuard.Evaluate(CaptureTier.Background, behind with { TargetExecutableName = null! }, "Game.exe").Violation);
    }
}
