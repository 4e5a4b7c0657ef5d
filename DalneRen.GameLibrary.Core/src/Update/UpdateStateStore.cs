using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using DalneRen.GameLibrary.Core.Diagnostics;

namespace DalneRen.GameLibrary.Core.Update;

/// <summary>
/// Reads and writes <see cref="UpdateState"/>: leniently (unknown fields ignored, comments and
/// trailing commas allowed, one corrupt file never breaks a run), and saving atomically by a
/// temp-file-then-rename step.
/// </summary>
public sealed class UpdateStateStore
{
    private const string LogCategory = "update";
    private const string FileName = "update-state.json";

    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true
    };

    private readonly string _directory;
    private readonly ILogger _logger;
    private readonly Func<DateTimeOffset> _clock;

    public UpdateStateStore(string directory, ILogger? logger = null, Func<DateTimeOffset>? clock = null)
    {
        _directory = directory;
        _logger = logger ?? NullLogger.Instance;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    public string FilePath => Path.Combine(_directory, FileName);

    /// <summary>
    /// A missing file is a clean state and logs nothing. A file that cannot be read is logged and a
    /// clean state is used for this run, leaving the file in place. A file that cannot be parsed is
    /// quarantined to a timestamped .bad copy and replaced by a clean state, with an error entry, so
    /// it cannot poison every later run.
    /// </summary>
    public UpdateState Load()
    {
        string path = FilePath;
        if (!File.Exists(path))
        {
            return new UpdateState();
        }

        string text;
        try
        {
            text = File.ReadAllText(path);
        }
        catch (Exception error)
        {
            // An IO fault says nothing about the file's format, so the file is not quarantined.
            _logger.Error(LogCategory, "could not read update-state.json; using a clean state for this run", error);
            return new UpdateState();
        }

        try
        {
            // A file holding just the JSON literal null is treated as unparsable, not as an empty
            // state.
            var state = JsonSerializer.Deserialize<UpdateState>(text, SerializerOptions)
                ?? throw new JsonException("file deserialised to null");

            // Rebuilding with a case-insensitive comparer makes keys differing only in case share
            // one counter. If the file holds two such keys, this constructor throws and the file
            // is quarantined like any other parse failure.
            return state with
            {
                // Upgrade lenient null collections to this build's expectation.
                Attempts = state.Attempts is null
                    ? new Dictionary<string, int>()
                    : new Dictionary<string, int>(state.Attempts, StringComparer.OrdinalIgnoreCase),
                Blocked = state.Blocked ?? []
            };
        }
        catch (Exception error)
        {
            return QuarantineAndReset(path, error.Message);
        }
    }

    /// <summary>
    /// Move the unusable file aside to update-state.bad.[stamp].json (never overwriting an earlier
    /// one) so the fresh write in <see cref="Save"/> has the path to itself.
    /// </summary>
    private UpdateState QuarantineAndReset(string path, string reason)
    {
        string stamp = _clock().UtcDateTime.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        string quarantinePath = Path.Combine(_directory, $"update-state.bad.{stamp}.json");

        _logger.Error(
            LogCategory,
            $"{FileName} is unusable ({reason}); quarantining to {Path.GetFileName(quarantinePath)}. "
            + "Attempt counters and the blocklist are reset.");

        Guarded.Cleanup(_logger, LogCategory, "quarantine bad update state", () =>
        {
            string target = quarantinePath;
            // The stamp has one-second resolution, so two quarantines in the same second would
            // collide. The second gets a -1 suffix, the third -2, and so on.
            for (int counter = 1; File.Exists(target); counter++)
            {
                target = Path.Combine(_directory, $"update-state.bad.{stamp}-{counter}.json");
            }

            File.Move(path, target);
        });

        return new UpdateState();
    }

    /// <summary>Atomic write: temp file then move over. Returns false (logged, never thrown) on failure.</summary>
    public bool Save(UpdateState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        string path = FilePath;
        // The temp name is fixed, so any .tmp left by an earlier failed save is simply overwritten
        // by the next write.
        string temporary = path + ".tmp";

        try
        {
            Directory.CreateDirectory(_directory);
            // Always written with the current build's schema version.
            string json = JsonSerializer.Serialize(state with
            {
                SchemaVersion = UpdateState.CurrentSchemaVersion
            }, SerializerOptions);
            File.WriteAllText(temporary, json);
            // The temp file sits in the same directory as the target, so this is a rename. A
            // reader sees either the old file or the complete new one, never a half-written file.
            File.Move(temporary, path, overwrite: true);
            return true;
        }
        catch (Exception error)
        {
            _logger.Error(LogCategory, "could not save update-state.json", error);
            Guarded.Cleanup(_logger, LogCategory, "remove temp update state", () =>
            {
                if (File.Exists(temporary))
                {
                    File.Delete(temporary);
                }
            });
            return false;
        }
    }
}
