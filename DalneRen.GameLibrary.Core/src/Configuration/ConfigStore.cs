using System.Globalization;
using System.Text.Json;
using DalneRen.GameLibrary.Core.Diagnostics;

namespace DalneRen.GameLibrary.Core.Configuration;

/// <summary>
/// Reads and writes <c>config.json</c> in the app's data directory.
///
/// <para>
/// Load never throws and never returns null: a missing file, an unreadable file
/// or corrupt JSON all yield a valid in-memory <see cref="AppConfig"/>. Corrupt
/// JSON moves the bad file aside as <c>config.bad.&lt;timestamp&gt;.json</c> so it
/// is preserved for diagnosis rather than overwritten.
/// </para>
/// </summary>
public sealed class ConfigStore
{
    private const string LogCategory = "config";
    private const string FileName = "config.json";

    /// <summary>
    /// Comments and trailing commas are accepted on read, so a hand-edited file is not quarantined
    /// for them. Nulls are omitted on write, so on load such a property takes its initializer
    /// value.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    private readonly string _directory;
    private readonly ILogger _logger;
    private readonly Func<DateTimeOffset> _clock;

    /// <param name="directory">Directory holding <c>config.json</c>; created on save if needed.</param>
    public ConfigStore(string directory, ILogger? logger = null, Func<DateTimeOffset>? clock = null)
    {
        _directory = directory;
        _logger = logger ?? NullLogger.Instance;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>Full path of the config file. May not exist yet.</summary>
    public string FilePath => Path.Combine(_directory, FileName);

    /// <summary>
    /// Load the config. Always returns a usable instance; never throws.
    /// </summary>
    public AppConfig Load()
    {
        var path = FilePath;
        // A missing file is the normal first run. It is logged at Debug and nothing is
        // quarantined.
        if (!File.Exists(path))
        {
            _logger.Debug(LogCategory, "no config file; starting from defaults");
            return new AppConfig();
        }

        string raw;
        try
        {
            raw = File.ReadAllText(path);
        }
        catch (Exception ex)
        {
            // A read failure returns defaults but leaves the file in place, so a later run can
            // still read it.
            _logger.Error(LogCategory, "could not read config.json; using defaults for this run", ex);
            return new AppConfig();
        }

        try
        {
            var loaded = JsonSerializer.Deserialize<AppConfig>(raw, SerializerOptions);
            // A JSON literal null deserialises to null instead of throwing, and is treated as
            // corrupt.
            if (loaded is null)
            {
                return QuarantineAndDefault(path, "file deserialised to null");
            }

            // A newer schema still loads, and the serializer skips unknown members. Save stamps
            // this build's version and writes only known members, so those settings are lost on
            // the next save.
            if (loaded.SchemaVersion > AppConfig.CurrentSchemaVersion)
            {
                _logger.Warning(LogCategory,
                    $"config schema v{loaded.SchemaVersion} is newer than this build's " +
                    $"v{AppConfig.CurrentSchemaVersion}; unknown settings are ignored");
            }

            // One-shot migration from schema v1, where every encoder field was
            // written unconditionally on save, so a stored UseFragmentedMp4 = true
            // recorded the old default rather than a choice. It is reset to
            // automatic; an explicit `false` is left alone.
            if (loaded.SchemaVersion < 2 && loaded.Encoder.UseFragmentedMp4 == true)
            {
                _logger.Info(LogCategory,
                    $"config schema v{loaded.SchemaVersion}: resetting useFragmentedMp4 (true) to automatic " +
                    "— v1 wrote it unconditionally, so it recorded the old default rather than a choice. " +
                    "Set it explicitly to pin a container.");
                // The reset is in memory only. Until a Save restamps the schema version, it
                // repeats on every load.
                loaded = loaded with { Encoder = loaded.Encoder with { UseFragmentedMp4 = null } };
            }

            _logger.Info(LogCategory, "loaded config: " + loaded.DescribeTarget());

            if (loaded.IsUsingManualTarget)
            {
                _logger.Warning(LogCategory,
                    "MANUAL TARGET OVERRIDE IS ACTIVE: the configured appId's target is being ignored" +
                    (loaded.CanUpload ? "." : ", and no appId is set so recordings will NOT be uploaded."));
            }

            return loaded;
        }
        catch (JsonException ex)
        {
            // JsonException covers both malformed JSON and values of the wrong type.
            return QuarantineAndDefault(path, "invalid JSON: " + ex.Message);
        }
        catch (Exception ex)
        {
            return QuarantineAndDefault(path, "unexpected error: " + Hresult.Describe(ex));
        }
    }

    /// <summary>
    /// Save atomically (write to a temp file, then move over). Returns false and
    /// logs on failure rather than throwing: losing a setting write should never
    /// crash the service.
    /// </summary>
    public bool Save(AppConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);

        var path = FilePath;
        // The temp file sits beside the target, so the move stays on the same volume.
        var temporary = path + ".tmp";

        try
        {
            Directory.CreateDirectory(_directory);
            // The caller's instance is left untouched. The stamp is what ends the v1 migration
            // after one save.
            var stamped = config with { SchemaVersion = AppConfig.CurrentSchemaVersion };
            var json = JsonSerializer.Serialize(stamped, SerializerOptions);
            File.WriteAllText(temporary, json);
            // config.json is only ever replaced by a fully written file.
            File.Move(temporary, path, overwrite: true);

            _logger.Debug(LogCategory, $"saved config (appId={config.AppId})");
            return true;
        }
        catch (Exception ex)
        {
            _logger.Error(LogCategory, "could not save config.json", ex);
            // This removes a partially written .tmp, so a failed save leaves nothing stale beside
            // the config.
            Guarded.Cleanup(_logger, LogCategory, "remove temp config", () =>
            {
                if (File.Exists(temporary)) File.Delete(temporary);
            });
            return false;
        }
    }

    private AppConfig QuarantineAndDefault(string path, string reason)
    {
        // UTC with one-second resolution and invariant digits, so the name does not vary by
        // locale.
        var stamp = _clock().UtcDateTime.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        var quarantinePath = Path.Combine(_directory, $"config.bad.{stamp}.json");

        _logger.Error(LogCategory, $"config is unusable ({reason}); quarantining to {Path.GetFileName(quarantinePath)}");

        Guarded.Cleanup(_logger, LogCategory, "quarantine bad config", () =>
        {
            // Avoid clobbering an earlier quarantine taken within the same second.
            var destination = quarantinePath;
            var suffix = 1;
            while (File.Exists(destination))
            {
                // When config.bad.<stamp>.json exists, this tries -1, then -2, and so on.
                destination = Path.Combine(_directory, $"config.bad.{stamp}-{suffix++}.json");
            }

            File.Move(path, destination);
        });

        return new AppConfig();
    }
}
