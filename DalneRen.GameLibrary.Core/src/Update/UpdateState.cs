using System;
using System.Collections.Generic;
using System.Linq;

namespace DalneRen.GameLibrary.Core.Update;

/// <summary>
/// The crash-recovery record of auto-update, stored as a single JSON object.
///
/// <para><see cref="Pending"/> answers "is an update in flight?"; <see cref="Attempts"/>/<see cref="Blocked"/>
/// answer "has a version proven itself bad?". Every change returns a new record and leaves the
/// original untouched.</para>
/// </summary>
public sealed record UpdateState
{
    public UpdateState()
    {
        // A stored file that lacks schemaVersion keeps this value after deserialization, because
        // init setters run only for fields that are present.
        SchemaVersion = CurrentSchemaVersion;
    }

    /// <summary>The schemaVersion this build writes.</summary>
    public static int CurrentSchemaVersion => 1;

    public int SchemaVersion { get; init; }

    /// <summary>When the last check ran, whether or not it found anything. Null until the first run.</summary>
    public DateTimeOffset? LastCheckedUtc { get; init; }

    /// <summary>An update that has started and not yet concluded.</summary>
    public PendingUpdate? Pending { get; init; }

    /// <summary>Failed-install counts per version.</summary>
    public Dictionary<string, int> Attempts { get; init; } = new();

    /// <summary>Versions that proved bad across repeated installs. Oldest first, one per proven bad version.</summary>
    public List<string> Blocked { get; init; } = new();

    /// <summary>The most entries kept in Blocked; the oldest are dropped first.</summary>
    public const int MaxBlockedVersions = 20;

    /// <summary>
    /// This is derived from Pending and Attempts, so it is not written to the JSON.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public int PendingAttempts => Pending is null ? 0 : AttemptsFor(Pending.Version);

    /// <summary>
    /// Version strings are compared ignoring case, matching the Attempts copies below.
    /// </summary>
    public bool IsBlocked(string version) =>
        Blocked.Contains(version, StringComparer.OrdinalIgnoreCase);

    public int AttemptsFor(string version) =>
        Attempts.TryGetValue(version, out int count) ? count : 0;

    public UpdateState WithCheckedAt(DateTimeOffset now) => this with { LastCheckedUtc = now };

    public UpdateState WithPending(string version, DateTimeOffset now) =>
        this with { Pending = new PendingUpdate(version, now) };

    /// <summary>A completed install (or one that found nothing to do): the agent is settled on this version,
    /// so the pending marker is cleared and this version's retry count reads the same as "never attempted".</summary>
    public UpdateState WithApplied(string version)
    {
        // The copy compares keys ignoring case, so a count stored under another casing is removed
        // as well.
        var attempts = new Dictionary<string, int>(Attempts, StringComparer.OrdinalIgnoreCase);
        attempts.Remove(version);
        return this with { Pending = null, Attempts = attempts };
    }

    /// <summary>
    /// A failed install of <paramref name="version"/>: the pending marker is cleared and the failure
    /// counts toward <paramref name="maxAttempts"/>; once that is reached the version is blocked.
    /// </summary>
    public UpdateState WithFailedAttempt(string version, int maxAttempts)
    {
        // For example, two earlier failures with maxAttempts 3 become 3 here, and the version is
        // blocked.
        var attempts = new Dictionary<string, int>(Attempts, StringComparer.OrdinalIgnoreCase)
        {
            [version] = AttemptsFor(version) + 1
        };

        var blocked = Blocked;
        // A maxAttempts of zero or less blocks on the first failure, and a version already blocked
        // is never listed twice.
        if (attempts[version] >= maxAttempts && !IsBlocked(version))
        {
            // A fresh list, never List.Add on the incoming one, so earlier records that share the
            // list are not changed behind their backs.
            blocked = [.. Blocked, version];
            // With 20 entries, blocking a 21st drops the oldest, so the list never exceeds
            // MaxBlockedVersions.
            while (blocked.Count > MaxBlockedVersions)
            {
                blocked.RemoveAt(0);
            }
        }

        return this with { Pending = null, Attempts = attempts, Blocked = blocked };
    }
}

/// <summary>
/// An update that has started and has not reached a definitive verdict.
/// </summary>
public sealed record PendingUpdate(string Version, DateTimeOffset StartedUtc);
