using System;
using System.Linq;
using System.Threading.Tasks;
using DalneRen.GameLibrary.Core.Diagnostics;
using DalneRen.GameLibrary.Core.Upload;
using DalneRen.GameLibrary.Recorder.Localization;

namespace DalneRen.GameLibrary.Recorder;

/// <summary>
/// The upload queue as the window shows it, and the drain that empties it.
/// </summary>
internal sealed partial class RecorderAgent
{
    /// <summary>Recounts the queue for the window and logs its composition when it changed.</summary>
    private void RefreshQueue()
    {
        var items = _queue.List();
        var now = DateTimeOffset.UtcNow;
        // All items are judged against the same moment, so the counts agree with each other.
        var parked = items
            .Where(item => UploadWorker.NextAction(item, now, Config.Upload.UrlExpiryMargin) == QueueAction.Park)
            .ToList();

        QueueCount = items.Count;
        QueueBytes = items.Sum(item => item.FileSizeBytes);
        ParkedCount = parked.Count;
        UploadBlockedCount = parked.Count(item => item.IsUploadBlocked);
        HeldCount = items.Count(item => !item.IsEligibleForAutomaticUpload);
        DeclinedCount = items.Count(item => item.Declined);
        UnplayableCount = items.Count(item => !item.Finalized);

        LogQueueComposition();
    }

    /// <summary>
    /// Uploads what the queue can upload automatically, one recording at a time and in order,
    /// on the dispatcher between the awaits. A failure is kept on the item for the next drain.
    /// </summary>
    private async Task DrainQueueAsync()
    {
        if (_disposed)
        {
            return;
        }

        // A chain already running takes what was queued since it began, each recording once.
        var before = _pendingUploads.Count;
        // Add returns false for an id already taken in this chain, so repeated drains never queue
        // a recording twice. The set is cleared only when the chain ends.
        foreach (var item in _queue.List().Where(item => _uploads.HasActionableWork([item]) && _chainedUploadIds.Add(item.ProvisionalId)))
        {
            _pendingUploads.Enqueue(item);
        }

        if (_draining)
        {
            // A running chain grows its total by what was just added, so the position and total
            // shown stay consistent.
            _uploadTotal += _pendingUploads.Count - before;
            return;
        }

        if (_pendingUploads.Count == 0)
        {
            return;
        }

        _draining = true;
        _uploadTotal = _pendingUploads.Count;
        _uploadPosition = 0;

        try
        {
            while (!_shutdown.IsCancellationRequested && _pendingUploads.TryDequeue(out var item))
            {
                _uploadPosition++;
                _uploadBytes = item.FileSizeBytes;
                UploadFraction = null;
                Raise();

                // One item per call, so progress and errors are tracked per recording.
                DrainResult result = await _uploads.DrainAsync([item], DrainTrigger.Automatic, _shutdown.Token)
                    .ConfigureAwait(true);

                // A completed upload clears an earlier error. A failure only sets one.
                if (result.Completed > 0)
                {
                    LastUploadCompletedAt = DateTimeOffset.Now;
                    _uploadError = null;
                }
                else if (result.Failed > 0)
                {
                    _uploadError = LocalizedMessage.Of("Upload_Failed");
                }

                RefreshQueue();
            }
        }
        catch (Exception ex)
        {
            _logger.Error(LogCategory, "the upload drain stopped unexpectedly", ex);
        }
        finally
        {
            // Items left after cancellation or an exception are dropped here and picked up again
            // from the queue by the next drain.
            _pendingUploads.Clear();
            _chainedUploadIds.Clear();
            _draining = false;
            UploadFraction = null;
            // Runs only once nothing is uploading.
            ApplyPendingApiBaseAddress();
            RefreshQueue();
            Raise();
        }
    }
}
