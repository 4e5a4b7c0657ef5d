/*
 * Exercises SessionStateMachine's transition table through Fire and CanFire, its Transitioned
 * event, and the static mappings to UI buckets and to interruptibility. A new machine starts
 * Unconfigured unless a state is passed in. Fire returns a transition whose Accepted flag and
 * target state say whether anything changed.
 */
using DalneRen.GameLibrary.Core.Sessions;

namespace DalneRen.GameLibrary.Core.Tests;

public sealed class SessionStateMachineTests
{
    [Fact]
    public void A_recording_runs_from_configuration_to_the_queue_and_back_to_armed()
    {
        var machine = new SessionStateMachine();
        var seen = new List<SessionState>();
        machine.Transitioned += transition => seen.Add(transition.To);

        // One full run in which each trigger moves the machine one step, from Unconfigured through
        // Idle, Armed and Recording to Queued, after which Reset returns it to Armed.
        foreach (var trigger in new[]
                 {
                     SessionTrigger.Configured, SessionTrigger.WatcherStarted, SessionTrigger.TargetAcquired,
                     SessionTrigger.RecordingStarted, SessionTrigger.TargetClosed, SessionTrigger.FileQueued, SessionTrigger.Reset,
                 })
        {
            Assert.True(machine.Fire(trigger).Accepted, $"{trigger} in {machine.State}");
        }

        Assert.Equal(
            [SessionState.Idle, SessionState.Armed, SessionState.WindowFound, SessionState.Recording,
             SessionState.Finalizing, SessionState.Queued, SessionState.Armed],
            seen);
    }

    [Fact]
    public void An_unlisted_trigger_is_rejected_without_a_transition()
    {
        var machine = new SessionStateMachine(SessionState.Armed);
        var raised = false;
        machine.Transitioned += _ => raised = true;

        Assert.False(machine.CanFire(SessionTrigger.RecordingStarted));
        // A rejected trigger still returns a transition, with To equal to the unchanged state, and
        // raises no event.
        var transition = machine.Fire(SessionTrigger.RecordingStarted);

        Assert.False(transition.Accepted);
        Assert.Equal(SessionState.Armed, transition.To);
        Assert.False(raised);
    }

    [Fact]
    public void An_observer_that_throws_does_not_keep_the_transition_from_the_others()
    {
        var machine = new SessionStateMachine();
        var seen = new List<SessionState>();
        // The throwing handler is subscribed first, so the second handler sees the transition only
        // if Fire carries on past the fault.
        machine.Transitioned += _ => throw new InvalidOperationException("observer fault");
        machine.Transitioned += transition => seen.Add(transition.To);

        Assert.True(machine.Fire(SessionTrigger.Configured).Accepted);
        Assert.Equal([SessionState.Idle], seen);
    }

    [Fact]
    public void Unconfigured_accepts_only_configuration_and_signing_out_works_from_anywhere()
    {
        // Even Reset and Unconfigured are refused while unconfigured, yet Unconfigured is accepted
        // from Recording.
        Assert.False(new SessionStateMachine().CanFire(SessionTrigger.Reset));
        Assert.False(new SessionStateMachine().CanFire(SessionTrigger.Unconfigured));

        var recording = new SessionStateMachine(SessionState.Recording);
        Assert.True(recording.Fire(SessionTrigger.Unconfigured).Accepted);
        Assert.Equal(SessionState.Unconfigured, recording.State);
    }

    [Fact]
    public void Error_is_left_only_by_a_deliberate_reset()
    {
        var machine = new SessionStateMachine(SessionState.WindowFound);
        // FaultOccurred from WindowFound lands in Error, which refuses TargetAcquired and Resumed;
        // only Reset leaves it, for Armed.
        machine.Fire(SessionTrigger.FaultOccurred);

        Assert.Equal(SessionState.Error, machine.State);
        Assert.False(machine.Fire(SessionTrigger.TargetAcquired).Accepted);
        Assert.False(machine.Fire(SessionTrigger.Resumed).Accepted);
        Assert.True(machine.Fire(SessionTrigger.Reset).Accepted);
        Assert.Equal(SessionState.Armed, machine.State);
    }

    [Fact]
    public void A_too_short_clip_is_discarded_and_a_pause_only_leaves_by_resuming()
    {
        var finalizing = new SessionStateMachine(SessionState.Finalizing);
        // A clip found too short while finalizing goes to Discarded instead of Queued.
        Assert.True(finalizing.Fire(SessionTrigger.TooShort).Accepted);
        Assert.Equal(SessionState.Discarded, finalizing.State);

        var paused = new SessionStateMachine(SessionState.Paused);
        Assert.False(paused.CanFire(SessionTrigger.TargetAcquired));
        Assert.True(paused.Fire(SessionTrigger.Resumed).Accepted);
        Assert.Equal(SessionState.Armed, paused.State);
    }

    /// <summary>
    /// TierProbe falls in the Recording bucket, so the UI shows recording while the tier is still
    /// being probed.
    /// </summary>
    [Theory]
    [InlineData(SessionState.Unconfigured, UiState.Setup)]
    [InlineData(SessionState.Armed, UiState.Ready)]
    [InlineData(SessionState.TierProbe, UiState.Recording)]
    [InlineData(SessionState.Uploading, UiState.Uploading)]
    [InlineData(SessionState.Paused, UiState.Paused)]
    [InlineData(SessionState.Error, UiState.Error)]
    public void States_map_to_their_ui_bucket(SessionState state, UiState expected) =>
        Assert.Equal(expected, SessionStateMachine.ToUiState(state));

    /// <summary>
    /// Armed has nothing in flight. Queued holds a file not yet uploaded, so it is not safe to
    /// interrupt.
    /// </summary>
    [Theory]
    [InlineData(SessionState.Armed, true)]
    [InlineData(SessionState.Queued, false)]
    public void Only_states_with_nothing_in_flight_are_safe_to_interrupt(SessionState state, bool safe) =>
        Assert.Equal(safe, SessionStateMachine.IsSafeToInterrupt(state));
}
