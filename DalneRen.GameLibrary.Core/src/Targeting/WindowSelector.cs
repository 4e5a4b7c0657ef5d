namespace DalneRen.GameLibrary.Core.Targeting;

/// <summary>
/// Pure selection logic for turning an API-level target (see
/// <see cref="TargetCriteria"/>) plus a point-in-time enumeration of top-level desktop
/// windows into a single capture target. Kept here — not in the Windows-specific capture
/// helpers — so it is fully unit-testable on any platform: the caller supplies the candidate
/// list; this class only filters and ranks it.
/// </summary>
/// <remarks>
/// Two entry points, matching the two distinct jobs the source has to do:
/// <list type="bullet">
///   <item><description><see cref="Rank"/> / <see cref="Select"/> — "find a window matching
///     this process name and/or title". Returns a ranked, filtered candidate list (best first)
///     so the caller can try several if the first races a window close.</description></item>
///   <item><description><see cref="FindHeldTarget"/> — with a window already bound, the job is
///     no longer "find any match" but "is this specific window still the one"; a title change
///     must not trigger a re-scan (never self-heal onto a different window).</description></item>
/// </list>
/// </remarks>
public static class WindowSelector
{
	/// <summary>
	/// The single best match for <paramref name="criteria"/>, or <c>null</c> when none of
	/// <paramref name="candidates"/> qualifies. Ranking breaks ties by largest client area,
	/// then lowest window handle for determinism (so the same window wins on every scan
	/// tick while several candidates tie). An unusable criteria yields <c>null</c> rather than
	/// a silent first-window fallback.
	/// </summary>
	/// <param name="candidates">Point-in-time enumeration of top-level desktop windows.</param>
	/// <param name="criteria">Process name and/or title pattern; see <see cref="TargetCriteria.IsUsable"/>.</param>
	/// <param name="excludeProcessIds">Optional. Windows owned by a process in this set are
	/// skipped outright — used by callers that spawn their own windows (an in-process recording
	/// indicator, etc.) that they must never mistake for a real target wherever `criteria` is
	/// loose enough to match one. Empty/absent excludes nothing.</param>
	public static WindowInfo? Select(
		IEnumerable<WindowInfo> candidates,
		TargetCriteria criteria,
		IReadOnlySet<uint>? excludeProcessIds = null)
	{
		ArgumentNullException.ThrowIfNull(candidates);
		ArgumentNullException.ThrowIfNull(criteria);
		// Rank does not check IsUsable, and blank fields do not narrow its list, so this gate is
		// what stops Select returning an unfiltered pick.
		if (!criteria.IsUsable) return null;

		var ranked = Rank(candidates, criteria, excludeProcessIds);
		return ranked.Count > 0 ? ranked[0] : null;
	}

	/// <summary>
	/// Every viable window matching <paramref name="criteria"/>, best first (see <see cref="Select"/>
	/// for the ranking). Exposed (rather than collapsed to a single pick) so a caller can fall back
	/// across the full ranked list when its first choice turns out to be uninspectable or already
	/// blank. A criteria field left blank does not narrow the list.
	/// </summary>
	/// <param name="excludeProcessIds">Optional; windows owned by a process in this set are
	/// removed before ranking (see <see cref="Select"/>'s matching parameter for why).</param>
	public static IReadOnlyList<WindowInfo> Rank(
		IEnumerable<WindowInfo> candidates,
		TargetCriteria criteria,
		IReadOnlySet<uint>? excludeProcessIds = null)
	{
		ArgumentNullException.ThrowIfNull(candidates);
		ArgumentNullException.ThrowIfNull(criteria);

		// The filters compose lazily; candidates are enumerated only once, by the ToList below.
		var filtered = candidates.Where(w => w.IsViableTarget);
		// The property pattern treats both null and an empty set as excluding nothing.
		if (excludeProcessIds is { Count: > 0 })
			filtered = filtered.Where(w => !excludeProcessIds.Contains(w.ProcessId));

		if (!string.IsNullOrWhiteSpace(criteria.ProcessName))
		{
			filtered = filtered.Where(w => ExecutableName.Matches(w.ExecutableName, criteria.ProcessName));
		}

		if (!string.IsNullOrWhiteSpace(criteria.TitlePattern))
		{
			var pattern = criteria.TitlePattern;
			filtered = filtered.Where(w => MatchesTitle(w.Title, pattern));
		}

		// Example: two windows with 1920×1080 client areas tie on pixel count, and the lower
		// handle wins on every scan.
		return filtered
			.OrderByDescending(w => w.ClientPixelCount)
			.ThenBy(w => w.Handle)
			.ToList();
	}

	/// <summary>
	/// For a target already held: look up the window the last successful attach bound to, and
	/// return it only while it still matches <paramref name="criteria"/>'s process/exe half.
	/// Title is deliberately NOT re-checked here — a launcher/in-game title swap is a normal
	/// mid-session thing this must survive rather than drop-and-rebind. Returns <c>null</c> when
	/// the window is gone OR its process no longer matches (handle recycled onto something
	/// else — surface it, never silently re-point the session onto a different window).
	/// </summary>
	/// <param name="heldHandle">The bound window's handle; <see cref="IntPtr.Zero"/> means "no window
	/// currently bound" and always returns <c>null</c>.</param>
	public static WindowInfo? FindHeldTarget(IEnumerable<WindowInfo> candidates, IntPtr heldHandle, TargetCriteria criteria)
	{
		ArgumentNullException.ThrowIfNull(candidates);
		ArgumentNullException.ThrowIfNull(criteria);
		if (heldHandle == IntPtr.Zero) return null;

		foreach (var window in candidates)
		{
			if (window.Handle != heldHandle) continue;
			// The first handle match decides: if its process no longer fits, this returns null
			// instead of scanning on for another window.
			return ExecutableName.Matches(window.ExecutableName, criteria.ProcessName) ? window : null;
		}

		return null;
	}

	/// <summary>
	/// Case-insensitive title match. Plain text with no <c>*</c> is a whole-title SUBSTRING test
	/// (`"SUPERTUXKART"` matches both `"SUPERTUXKART"` and
	/// `"SuperTuxKart Recoil Edition — Track 1"`). A pattern containing `*` is treated as a
	/// simple glob instead — each `*` matches any run of characters (possibly empty), all other
	/// characters are literal — so callers can anchor it or wildcard a mutable middle
	/// (e.g. `"SUPERTUXKART - Track: * - Laps: * - Random Seed: *"`).
	/// </summary>
	private static bool MatchesTitle(string title, string pattern)
	{
		pattern = pattern.Trim();

		// Without a star the pattern may match anywhere in the title, unlike the glob branch,
		// which anchors both ends.
		if (!pattern.Contains('*', StringComparison.Ordinal))
		{
			return title.Contains(pattern, StringComparison.OrdinalIgnoreCase);
		}

		// "Game*" splits to ["Game", ""] and "*Game" to ["", "Game"]; an empty segment, including
		// one from "**", anchors nothing and is skipped.
		var segments = pattern.Split('*');
		var searchFrom = 0;
		for (var i = 0; i < segments.Length; i++)
		{
			var segment = segments[i];
			if (segment.Length == 0) continue;

			var found = title.IndexOf(segment, searchFrom, StringComparison.OrdinalIgnoreCase);
			if (found < 0) return false;
			// IndexOf returns the earliest occurrence, so if that is not at 0 no later one can be,
			// and rejecting here is final.
			if (i == 0 && found != 0) return false; // First literal must anchor the start.
			searchFrom = found + segment.Length;
		}

		// Last literal must anchor the end unless the pattern ends in `*`.
		var last = segments[^1];
		// Example: "Game*Lap" against "Game - Lap" finds "Game" at 0, then "Lap" at 7, and the
		// title ends with "Lap", so it matches.
		return last.Length == 0 || title.EndsWith(last, StringComparison.OrdinalIgnoreCase);
	}
}
