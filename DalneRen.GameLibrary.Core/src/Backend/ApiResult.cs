namespace DalneRen.GameLibrary.Core.Backend;

/// <summary>
/// Outcome of a backend HTTP call, classified so callers can tell "retry later"
/// from "this is permanently broken".
/// </summary>
/// <param name="Code">
/// Machine code from the backend's error envelope, e.g.
/// <c>QUEUE_PARTITION_OVER_CAPACITY</c>. Null when the caller did not read one.
/// </param>
public sealed record ApiResult<T>(bool Success, T? Value, string? Error, bool IsTransient, string? Code = null)
{
    /// <summary>
    /// The conditional binds looser than +, so only failures get the suffix, e.g. "transient
    /// failure: timeout". A null Error leaves the text ending after the colon.
    /// </summary>
    public override string ToString() =>
        Success ? "ok" : (IsTransient ? "transient" : "permanent") + " failure: " + Error;
}

public static class ApiResults
{
    /// <summary>
    /// Successes are never transient and carry no code.
    /// </summary>
    public static ApiResult<T> Ok<T>(T value) => new(true, value, null, false);

    /// <summary>Retrying with backoff is the right response.</summary>
    public static ApiResult<T> Transient<T>(string error, string? code = null) => new(false, default, error, true, code);

    /// <summary>
    /// Retrying is pointless until something else changes. The caller should
    /// surface an actionable message instead.
    /// </summary>
    public static ApiResult<T> Permanent<T>(string error, string? code = null) => new(false, default, error, false, code);
}
