/*
 * Keeps a disk-backed queue of recordings: each recording file is moved into the queue directory
 * under a provisional id and paired with a JSON sidecar named after that id. Enqueue moves the
 * file first and then writes the sidecar, moving the file back if the sidecar write fails. List
 * reads every sidecar, moves unparseable ones into a corrupt subdirectory, and orders the rest.
 * Update rewrites a sidecar, and Remove deletes the sidecar and either deletes or relocates the
 * recording. The injected clock supplies every timestamp, including those inside new ids.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using DalneRen.GameLibrary.Core.Diagnostics;
namespace DalneRen.GameLibrary.Core.Upload;
public sealed class UploadQueue
{
  const string LogCategory = "queue";
  const string SidecarExtension = ".json";
  const string CorruptSubdirectory = "corrupt";
  readonly string _directory;
  readonly ILogger _logger;
  /// <summary>
  /// Defaults to UTC now; a caller-supplied function lets ids, default recording times and
  /// quarantine stamps come from a fixed time.
  /// </summary>
  readonly Func<DateTimeOffset> _clock;
  public UploadQueue(string directory, ILogger? logger = null, Func<DateTimeOffset>? clock = null)
  {
    _directory = directory;
    _logger = logger ?? NullLogger.Instance;
    _clock = clock ?? (() => DateTimeOffset.UtcNow);
  }
  public string Directory => _directory;
  public string CorruptDirectory => Path.Combine(_directory, CorruptSubdirectory);
  public QueuedRecording? Enqueue(string sourceFilePath, QueuedRecording record)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(sourceFilePath);
    ArgumentNullException.ThrowIfNull(record);
    if (!File.Exists(sourceFilePath))
    {
      _logger.Error(LogCategory, $"cannot queue {Path.GetFileName(sourceFilePath)}: file does not exist");
      return null;
    }
    // A blank id gets a fresh one; the same id names both the moved recording and its sidecar, so
    // the two stay paired.
    var provisionalId = string.IsNullOrWhiteSpace(record.ProvisionalId) ? NewProvisionalId() : record.ProvisionalId;
    var extension = Path.GetExtension(sourceFilePath);
    // The source extension is kept, so "clip.mp4" queued as id X becomes "X.mp4" in the queue
    // directory.
    var destinationPath = Path.Combine(_directory, provisionalId + extension);
    try
    {
      System.IO.Directory.CreateDirectory(_directory);
      // The size is read before the move because the source path no longer exists afterwards.
      var size = new FileInfo(sourceFilePath).Length;
      File.Move(sourceFilePath, destinationPath, overwrite: true);
      var queued = record with
      {
        ProvisionalId = provisionalId,
        FilePath = destinationPath,
        FileSizeBytes = size,
        RecordedAt = record.RecordedAt == default ? _clock() : record.RecordedAt
      };
      if (!WriteSidecar(queued))
      {
        _logger.Error(LogCategory, $"could not write the sidecar for {provisionalId}; moving its recording back");
        // This rollback does not overwrite; if it throws, the catch below logs the error and
        // returns null with the recording still in the queue directory.
        File.Move(destinationPath, sourceFilePath);
        return null;
      }
      _logger.Info(LogCategory, $"queued {queued}");
      return queued;
    }
    catch (Exception exception)
    {
      _logger.Error(LogCategory, $"could not queue {Path.GetFileName(sourceFilePath)}", exception);
      return null;
    }
  }
  public IReadOnlyList<QueuedRecording> List()
  {
    if (!System.IO.Directory.Exists(_directory))
      return [];
    var results = new List<QueuedRecording>();
    try
    {
      foreach (var path in System.IO.Directory.EnumerateFiles(_directory, "*" + SidecarExtension))
      {
        var recording = ReadSidecar(path);
        if (recording != null)
          results.Add(recording);
      }
    }
    catch (Exception exception)
    {
      _logger.Error(LogCategory, "could not enumerate the queue", exception);
      // An enumeration failure returns whatever was read so far, unsorted.
      return results;
    }
    // Ordinal id ordering breaks ties between equal recording times, so the order is the same on
    // every call.
    return results.OrderBy(item => item.RecordedAt).ThenBy(item => item.ProvisionalId, StringComparer.Ordinal).ToList();
  }
  public bool Update(QueuedRecording record)
  {
    ArgumentNullException.ThrowIfNull(record);
    // Only the sidecar is rewritten; the recording file is not touched or moved.
    return WriteSidecar(record);
  }
  public bool Remove(QueuedRecording record, bool deleteRecording = true, string? moveKeptRecordingTo = null)
  {
    ArgumentNullException.ThrowIfNull(record);
    var sidecarDeleted = true;
    Guarded.Cleanup(_logger, LogCategory, $"delete sidecar for {record.ProvisionalId}", () =>
    {
      var sidecarPath = SidecarPath(record.ProvisionalId);
      if (File.Exists(sidecarPath))
        File.Delete(sidecarPath);
    });
    // Reported in the log; it changes only if the move below completes.
    var keptAt = record.FilePath;
    if (deleteRecording)
    {
      Guarded.Cleanup(_logger, LogCategory, $"delete recording for {record.ProvisionalId}", () =>
      {
        if (File.Exists(record.FilePath))
          File.Delete(record.FilePath);
      });
    }
    else if (moveKeptRecordingTo != null)
    {
      Guarded.Cleanup(_logger, LogCategory, $"move kept recording for {record.ProvisionalId}", () =>
      {
        if (!File.Exists(record.FilePath))
          return;
        System.IO.Directory.CreateDirectory(moveKeptRecordingTo);
        var destination = Path.Combine(moveKeptRecordingTo, Path.GetFileName(record.FilePath));
        File.Move(record.FilePath, destination, overwrite: true);
        keptAt = destination;
      });
    }
    // Success rests on whether the sidecar is still on disk, not on the delete call above, so the
    // result is false whenever the sidecar survives.
    if (File.Exists(SidecarPath(record.ProvisionalId)))
      sidecarDeleted = false;
    if (sidecarDeleted)
    {
      _logger.Info(LogCategory, deleteRecording
        ? $"removed {record.ProvisionalId} from the queue"
        : $"removed {record.ProvisionalId} from the queue; keeping its recording at {keptAt}");
    }
    return sidecarDeleted;
  }
  /// <summary>
  /// Sums the sizes stored in the sidecars, not sizes read from disk, and runs a full List, which
  /// can quarantine bad sidecars.
  /// </summary>
  public long TotalBytes() => List().Sum(item => item.FileSizeBytes);
  public string NewProvisionalId()
    => string.Create(CultureInfo.InvariantCulture, $"{_clock().UtcDateTime:yyyyMMdd-HHmmss}-{Guid.NewGuid().ToString("N")[..8]}");
  /// <summary>
  /// Writes camelCase names and omits nulls; reading accepts comments and trailing commas.
  /// </summary>
  private static readonly JsonSerializerOptions SerializerOptions = new()
  {
    WriteIndented = true,
    PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    ReadCommentHandling = JsonCommentHandling.Skip,
    AllowTrailingCommas = true
  };
  string SidecarPath(string provisionalId) => Path.Combine(_directory, provisionalId + SidecarExtension);
  bool WriteSidecar(QueuedRecording record)
  {
    var path = SidecarPath(record.ProvisionalId);
    // Writing a temp file and then moving it over the sidecar keeps partly written JSON off the
    // .json path that List reads.
    var temporary = path + ".tmp";
    try
    {
      System.IO.Directory.CreateDirectory(_directory);
      File.WriteAllText(temporary, JsonSerializer.Serialize(record, SerializerOptions));
      File.Move(temporary, path, overwrite: true);
      return true;
    }
    catch (Exception exception)
    {
      _logger.Error(LogCategory, $"could not write sidecar for {record.ProvisionalId}", exception);
      Guarded.Cleanup(_logger, LogCategory, "remove temp sidecar", () =>
      {
        if (File.Exists(temporary))
          File.Delete(temporary);
      });
      return false;
    }
  }
  QueuedRecording? ReadSidecar(string path)
  {
    try
    {
      var json = File.ReadAllText(path);
      var recording = JsonSerializer.Deserialize<QueuedRecording>(json, SerializerOptions);
      // JSON null or a blank id is quarantined because the id is what names the sidecar and
      // recording.
      if (recording == null || string.IsNullOrWhiteSpace(recording.ProvisionalId))
      {
        Quarantine(path, "sidecar has no provisionalId");
        return null;
      }
      return recording;
    }
    catch (JsonException exception)
    {
      Quarantine(path, $"invalid JSON: {exception.Message}");
      return null;
    }
    catch (Exception exception)
    {
      // Other failures, such as an IO error, skip the sidecar for this pass only and leave it in
      // place for the next List.
      _logger.Warning(LogCategory, $"could not read {Path.GetFileName(path)} this pass: {exception.Message}");
      return null;
    }
  }
  void Quarantine(string sidecarPath, string reason)
  {
    _logger.Error(LogCategory, $"quarantining {Path.GetFileName(sidecarPath)} ({reason}); its recording is left in place");
    Guarded.Cleanup(_logger, LogCategory, "quarantine sidecar", () =>
    {
      System.IO.Directory.CreateDirectory(CorruptDirectory);
      var stamp = _clock().UtcDateTime.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
      var destination = Path.Combine(CorruptDirectory, $"{Path.GetFileName(sidecarPath)}.{stamp}");
      // Name clashes get a counter suffix, so "X.json.<stamp>" becomes "X.json.<stamp>-1", then
      // "-2", until a free name is found.
      var attempt = 1;
      while (File.Exists(destination))
        destination = Path.Combine(CorruptDirectory, $"{Path.GetFileName(sidecarPath)}.{stamp}-{attempt++}");
      File.Move(sidecarPath, destination);
    });
  }
}
