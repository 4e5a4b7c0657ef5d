using System.Buffers;
using System.Diagnostics;
using DalneRen.GameLibrary.Core.Diagnostics;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.System.Threading;

namespace DalneRen.GameLibrary.Core.Targeting;

/// <summary>
/// Reads the version a target application declares about its own executable, for joining a
/// game recording to the code that produced it.
/// </summary>
/// <remarks>
/// Best-effort: an unopenable process or an image with no returned version resource returns
/// null, which a recording must treat as unknown. The image is located with the limited
/// query right only.
/// </remarks>
public static class TargetAppVersion
{
    private const string LogCategory = "target";

    /// <summary>
    /// Size of the buffer the image path is read into.
    /// </summary>
    private const int MaxImagePathLength = 1024;

    /// <summary>
    /// The result is null whenever no version can be read. Apart from a null logger, this method
    /// does not throw.
    /// </summary>
    public static string? TryRead(uint processId, Diagnostics.ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(logger);

        var imagePath = TryGetImagePath(processId);
        if (imagePath is null)
        {
            logger.Debug(
                LogCategory,
                $"no app version: pid {processId} could not be opened or read");
            return null;
        }

        try
        {
            var info = FileVersionInfo.GetVersionInfo(imagePath);
            // Product version wins when both are set. A whitespace-only value counts as absent.
            var version = FirstUsable(info.ProductVersion, info.FileVersion);
            if (version is null)
            {
                logger.Debug(
                    LogCategory,
                    $"no app version: pid {processId}'s image declares none");
            }

            return version;
        }
        catch (Exception exception) when (
            exception is IOException
                or UnauthorizedAccessException
                or ArgumentException)
        {
            // Expected failures to read the file are logged at Debug, because a missing version is
            // a normal outcome.
            logger.Debug(
                LogCategory,
                $"no app version: pid {processId}'s image could not be read ({exception.GetType().Name})");
            return null;
        }
        catch (Exception exception)
        {
            // Any other exception is logged at Warning with its details. The method still returns
            // null so the recording can go on.
            logger.Warning(
                LogCategory,
                $"no app version: reading pid {processId}'s file version threw unexpectedly",
                exception);
            return null;
        }
    }

    /// <summary>
    /// Product version first, file version otherwise. Either may be empty rather than null,
    /// so emptiness is tested here.
    /// </summary>
    private static string? FirstUsable(string? preferred, string? fallback)
    {
        if (!string.IsNullOrWhiteSpace(preferred))
            return preferred.Trim();

        if (!string.IsNullOrWhiteSpace(fallback))
            return fallback.Trim();

        return null;
    }

    /// <summary>
    /// Resolves the process's full image path once into a pooled buffer, or null when the
    /// process cannot be opened or queried.
    /// </summary>
    private static string? TryGetImagePath(uint processId)
    {
        // Process id 0 is refused here and never passed to OpenProcess.
        if (processId == 0)
            return null;

        using var process = PInvoke.OpenProcess_SafeHandle(
            PROCESS_ACCESS_RIGHTS.PROCESS_QUERY_LIMITED_INFORMATION,
            bInheritHandle: false,
            processId);

        // A process that has exited or refuses the limited query right gives an invalid handle,
        // and so no version.
        if (process.IsInvalid)
            return null;

        // The pool may hand back more than 1024 characters. The whole rented length is offered to
        // the API.
        var buffer = ArrayPool<char>.Shared.Rent(MaxImagePathLength);
        try
        {
            // On input, length is the buffer's capacity. On success it is the number of characters
            // written, which is what the string is cut to.
            uint length = (uint)buffer.Length;
            if (!PInvoke.QueryFullProcessImageName(
                process,
                PROCESS_NAME_FORMAT.PROCESS_NAME_WIN32,
                buffer,
                ref length))
            {
                // A path longer than the buffer fails the call. It is not retried with a larger
                // buffer.
                return null;
            }

            return new string(buffer, 0, (int)length);
        }
        finally
        {
            ArrayPool<char>.Shared.Return(buffer, clearArray: false);
        }
    }
}
