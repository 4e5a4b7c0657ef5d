/*
 * Checks for a newer agent, then downloads, verifies and stages its installer, keeping a small
 * state record in the updates folder between runs. CheckAsync is the only entry point and runs a
 * fixed order: it reads the settings, parses the running version, settles any pending marker left
 * by the last run, asks the backend, stamps and saves the state, and compares versions and checks
 * the block list before StageAsync downloads. The state store shares this instance's directory and
 * clock. StageAsync writes into the same directory and calls VerifyAsync both on a file already
 * staged and on a fresh download.
 */
using System.Security.Cryptography;
using DalneRen.GameLibrary.Core.Backend;
using DalneRen.GameLibrary.Core.Configuration;
using DalneRen.GameLibrary.Core.Diagnostics;

namespace DalneRen.GameLibrary.Core.Update;

/// <summary>
/// Checks for the agent's own update, then downloads, verifies and stages its installer in the
/// updates folder. Applying it is the host's job, once it is idle: it marks the version
/// <see cref="UpdateState.Pending"/> and launches the installer, and the next check settles
/// that marker — reached, or one more failed attempt toward blocking the version.
/// </summary>
/// <remarks>
/// Never throws into the caller's poll loop: every failure is logged and answered as
/// <see cref="UpdateReadiness.NotReady"/>.
/// </remarks>
public sealed class UpdateService
{
    private const string LogCategory = "update";
    /// <summary>
    /// Sent with every check so the backend answers with the Windows release.
    /// </summary>
    private const string Os = "windows";

    private readonly GameLibraryApiClient _api;
    private readonly string _directory;
    private readonly string _currentVersion;
    /// <summary>
    /// A delegate rather than a snapshot, so a config change (turning updates off, changing the
    /// attempt limit) takes effect on the next check without rebuilding the service.
    /// </summary>
    private readonly Func<UpdateSettings> _settings;
    private readonly HttpClient _http;
    private readonly ILogger _logger;
    private readonly Func<DateTimeOffset> _clock;
    private readonly UpdateStateStore _store;

    public UpdateService(
        GameLibraryApiClient api,
        string directory,
        string currentVersion,
        Func<UpdateSettings> settings,
        HttpClient? httpClient = null,
        ILogger? logger = null,
        Func<DateTimeOffset>? clock = null)
    {
        _api = api ?? throw new ArgumentNullException(nameof(api));
        _directory = directory;
        _currentVersion = currentVersion;
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _http = httpClient ?? new HttpClient();
        _logger = logger ?? NullLogger.Instance;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        // The store gets the same directory and clock, so its stamps line up with the ones
        // CheckAsync passes to WithCheckedAt.
        _store = new UpdateStateStore(directory, _logger, _clock);
    }

    public async Task<UpdateReadiness> CheckAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // Read once per check, so the enabled flag and the attempt limit below come from the
            // same snapshot.
            var settings = _settings();
            if (!settings.Enabled)
            {
                _logger.Debug(LogCategory, "updates are disabled in config.json; not checking");
                return UpdateReadiness.NotReady;
            }

            // A running version that cannot be ordered makes every later comparison meaningless,
            // so the check stops before touching the stored state.
            if (!AgentVersion.TryParse(_currentVersion, out var running))
            {
                _logger.Warning(LogCategory, $"the running version '{_currentVersion}' is not plain numeric; not checking");
                return UpdateReadiness.NotReady;
            }

            // Settling happens before the backend is asked, so the attempt count and block list
            // are current when the answer is judged. For example, pending 1.3 with the agent still
            // at 1.2 adds a failed attempt now, and that attempt can block 1.3 in this same check.
            var state = SettlePending(_store.Load(), running, settings.EffectiveMaxAttemptsPerVersion);

            var answer = await _api.GetAgentUpdateAsync(Os, cancellationToken).ConfigureAwait(false);
            // The state is saved before the answer is examined, so a settled marker and the check
            // time persist even when the backend call fails. If the call throws instead, nothing
            // is saved and the next check settles the same marker again.
            state = state.WithCheckedAt(_clock());
            _store.Save(state);

            if (!answer.Success)
            {
                _logger.Info(LogCategory, "update check failed: " + answer.Error);
                return UpdateReadiness.NotReady;
            }

            var update = answer.Value!;
            if (!AgentVersion.TryParse(update.LatestVersion, out var latest))
            {
                _logger.Warning(LogCategory, $"the latest version '{update.LatestVersion}' is not plain numeric; not updating");
                return UpdateReadiness.NotReady;
            }

            // Missing parts read as zero, so latest "1.2" against running "1.2.0" compares equal
            // and counts as up to date.
            if (latest.CompareTo(running) <= 0)
            {
                _logger.Debug(LogCategory, $"up to date: running {_currentVersion}, {update}");
                return UpdateReadiness.NotReady;
            }

            // The block comes from the failed attempts SettlePending has recorded for this exact
            // version string.
            if (state.IsBlocked(update.LatestVersion))
            {
                _logger.Warning(LogCategory,
                    $"{update.LatestVersion} is available but blocked: it failed to install {state.AttemptsFor(update.LatestVersion)} time(s)");
                return UpdateReadiness.NotReady;
            }

            var installer = await StageAsync(update, cancellationToken).ConfigureAwait(false);
            // A null path covers every staging failure: no hash, a bad status, or a hash mismatch.
            return installer is null ? UpdateReadiness.NotReady : new UpdateReadiness(true, update.LatestVersion, installer);
        }
        catch (Exception exception)
        {
            _logger.Error(LogCategory, "update check failed", exception);
            return UpdateReadiness.NotReady;
        }
    }

    /// <summary>
    /// Concludes an update the previous run started: running the pending version (or a later
    /// one) means it applied; anything older is a failed attempt. The caller saves the result
    /// with the check's stamp.
    /// </summary>
    private UpdateState SettlePending(UpdateState state, AgentVersion running, int maxAttempts)
    {
        // Without a marker there is nothing to settle, and the state goes back unchanged.
        if (state.Pending is not { } pending)
        {
            return state;
        }

        // Running the wanted version or any later one counts as applied (pending 1.3 while running
        // 1.4 is applied). A pending version that cannot be parsed falls through to the failed
        // branch.
        if (AgentVersion.TryParse(pending.Version, out var wanted) && running.CompareTo(wanted) >= 0)
        {
            _logger.Info(LogCategory, $"update to {pending.Version} applied (running {_currentVersion})");
            state = state.WithApplied(pending.Version);
        }
        else
        {
            // The log below reads the new count and block from the returned state, so it must
            // follow this call.
            state = state.WithFailedAttempt(pending.Version, maxAttempts);
            _logger.Warning(LogCategory,
                $"update to {pending.Version} did not apply (still running {_currentVersion}); attempt " +
                $"{state.AttemptsFor(pending.Version)} of {maxAttempts}" +
                (state.IsBlocked(pending.Version) ? "; the version is now blocked" : string.Empty));
        }

        return state;
    }

    /// <summary>
    /// Downloads the installer beside a <c>.part</c> name and moves it into place once complete
    /// and verified; an installer already staged and still matching is reused.
    /// </summary>
    private async Task<string?> StageAsync(AgentUpdate update, CancellationToken cancellationToken)
    {
        // Without a hash nothing could vouch for the download, so it is not fetched at all.
        if (update.Sha256 is null)
        {
            _logger.Warning(LogCategory, $"the release {update.LatestVersion} carries no sha256, so its installer cannot be verified; not downloading it");
            return null;
        }

        // A null download URL throws here, and CheckAsync's catch answers NotReady.
        var uri = new Uri(update.DownloadUrl!);
        var extension = Path.GetExtension(uri.AbsolutePath);
        // The extension comes from the URL path, so ".../setup.msi" for 1.4.0 becomes
        // recorder-setup-1.4.0.msi, and a path with no extension becomes recorder-setup-1.4.0.exe.
        var path = Path.Combine(_directory, $"recorder-setup-{update.LatestVersion}{(extension.Length > 0 ? extension : ".exe")}");

        // A file already at the final name is reused only if it still hashes right; otherwise it
        // is downloaded again and replaced at the move below.
        if (File.Exists(path) && await VerifyAsync(path, update.Sha256, cancellationToken).ConfigureAwait(false))
        {
            return path;
        }

        Directory.CreateDirectory(_directory);
        // The download lands under a .part name, so the final path only ever holds a complete,
        // verified installer.
        var partial = path + ".part";
        // ResponseHeadersRead streams the body into the file instead of buffering the whole
        // installer in memory first.
        using (var response = await _http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
        {
            if (!response.IsSuccessStatusCode)
            {
                _logger.Warning(LogCategory, $"downloading {update.LatestVersion} failed: {(int)response.StatusCode}");
                return null;
            }

            // The file is disposed when this block ends, before VerifyAsync reopens it, so the
            // hash reads every byte written and the file is no longer held open.
            await using var file = File.Create(partial);
            await response.Content.CopyToAsync(file, cancellationToken).ConfigureAwait(false);
        }

        if (!await VerifyAsync(partial, update.Sha256, cancellationToken).ConfigureAwait(false))
        {
            _logger.Error(LogCategory, $"the installer for {update.LatestVersion} does not match its sha256; it was deleted");
            File.Delete(partial);
            return null;
        }

        // Overwrite replaces a stale file left at the final name that failed the check above.
        File.Move(partial, path, overwrite: true);
        _logger.Info(LogCategory, $"update {update.LatestVersion} downloaded and verified: {path}");
        return path;
    }

    /// <summary>True when the file's SHA-256 equals <paramref name="sha256"/>.</summary>
    private static async Task<bool> VerifyAsync(string path, string sha256, CancellationToken cancellationToken)
    {
        await using var file = File.OpenRead(path);
        var hash = await SHA256.HashDataAsync(file, cancellationToken).ConfigureAwait(false);
        // Convert.ToHexString yields uppercase hex, so the case-insensitive comparison also
        // accepts a lowercase hash from the backend.
        return string.Equals(Convert.ToHexString(hash), sha256, StringComparison.OrdinalIgnoreCase);
    }
}
