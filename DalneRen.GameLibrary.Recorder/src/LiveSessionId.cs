using System.Threading;

namespace DalneRen.GameLibrary.Recorder;

/// <summary>
/// The id of the session being captured right now, or null when nothing is being recorded.
///
/// It is written and read from different threads, so every access goes through
/// <see cref="Volatile"/>.
/// </summary>
internal sealed class LiveSessionId
{
    private string? _value;

    /// <summary>
    /// Only single reads and writes are ordered; a read followed by a write from two threads can
    /// still interleave.
    /// </summary>
    public string? Value
    {
        get => Volatile.Read(ref _value);
        set => Volatile.Write(ref _value, value);
    }
}
