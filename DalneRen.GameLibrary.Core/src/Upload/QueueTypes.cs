namespace DalneRen.GameLibrary.Core.Upload;

/// <summary>What started a drain, which decides the items it may touch.</summary>
public enum DrainTrigger
{
    /// <summary>After a recording, at startup or on a timer: held items are skipped.</summary>
    Automatic,

    /// <summary>Asked for: held items upload too.</summary>
    Manual,
}

/// <summary>The next step a queued item needs; see <see cref="UploadWorker.NextAction"/>.</summary>
public enum QueueAction
{
    CreateSession,
    ObtainUploadTarget,
    Upload,

    /// <summary>Nothing the client can do: the item stays queued and surfaced.</summary>
    Park,
}

/// <summary>How one drain went, item by item.</summary>
public sealed record DrainResult(int Completed, int Failed, int Parked, int Held)
{
    /// <summary>
    /// For example, "2 uploaded, 0 failed, 1 parked, 3 held".
    /// </summary>
    public override string ToString() =>
        $"{Completed} uploaded, {Failed} failed, {Parked} parked, {Held} held";
}

/// <summary>
/// No byte of an upload moved for the stall timeout; see <see cref="ProgressStreamContent"/>.
/// </summary>
public sealed class UploadStalledException : IOException
{
    /// <summary>
    /// Because this derives from IOException, a handler for I/O failures also catches a stall.
    /// </summary>
    public UploadStalledException(string message)
        : base(message)
    {
    }
}
