using System.Net;

namespace DalneRen.GameLibrary.Core.Upload;

/// <summary>
/// Streams a file as an HTTP body without buffering it, reporting the fraction sent after each
/// chunk. A watchdog restarts with every chunk the transport takes; when no byte moves for the
/// stall timeout the send is abandoned and <see cref="UploadStalledException"/> is thrown, so a
/// dead connection cannot pin the queue.
/// </summary>
public sealed class ProgressStreamContent : HttpContent
{
    /// <summary>
    /// 80 KiB per chunk, the same as the default Stream.CopyTo buffer size.
    /// </summary>
    private const int ChunkSize = 81920;

    private readonly Stream _source;
    private readonly long _length;
    private readonly Action<double> _progress;
    private readonly TimeSpan _stallTimeout;

    public ProgressStreamContent(Stream source, long length, Action<double> progress, TimeSpan stallTimeout)
    {
        _source = source ?? throw new ArgumentNullException(nameof(source));
        _length = length;
        _progress = progress ?? throw new ArgumentNullException(nameof(progress));
        _stallTimeout = stallTimeout;
    }

    /// <summary>
    /// With no token, only the stall timeout can end a stuck send.
    /// </summary>
    protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context) =>
        SerializeToStreamAsync(stream, context, CancellationToken.None);

    protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context, CancellationToken cancellationToken)
    {
        var buffer = new byte[ChunkSize];
        long sent = 0;

        // The transport's body stream does not honour a write's token, so the watchdog stops
        // waiting on the pending write instead; the exception ends the request.
        try
        {
            int read;
            while ((read = await _source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
            {
                // WaitAsync restarts the timeout for each chunk, so the limit applies to a single
                // write, not to the whole upload. When it expires it throws TimeoutException, even
                // though the write itself may still be pending.
                await stream.WriteAsync(buffer.AsMemory(0, read), cancellationToken).AsTask()
                    .WaitAsync(_stallTimeout, cancellationToken).ConfigureAwait(false);
                sent += read;
                // 40 MB sent of 100 MB reports 0.4. The cap holds at 1 if the source runs past the
                // declared length, and a declared length of 0 reports 1 after every chunk.
                _progress(_length > 0 ? Math.Min(1d, (double)sent / _length) : 1d);
            }

            // The final flush gets the same stall watchdog as each write.
            await stream.FlushAsync(cancellationToken).WaitAsync(_stallTimeout, cancellationToken).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            // Only the stall timeout is translated here; a cancellation propagates unchanged.
            throw new UploadStalledException(
                $"no byte moved for {_stallTimeout.TotalSeconds:F0}s after {sent} of {_length} bytes");
        }
    }

    protected override bool TryComputeLength(out long length)
    {
        // This length is sent as Content-Length, so the source is expected to yield exactly that
        // many bytes.
        length = _length;
        return true;
    }
}
