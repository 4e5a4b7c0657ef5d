using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using DalneRen.GameLibrary.Core.Diagnostics;
using DalneRen.GameLibrary.Core.Update;

namespace DalneRen.GameLibrary.Core.Backend;

/// <summary>
/// Talks to the SDK backend's game-library API.
///
/// Routes (<c>/api/v1</c>):
/// <list type="bullet">
///   <item><c>GET  /game-library/apps/{appId}</c></item>
///   <item><c>POST /game-library/sessions</c> — start a recording</item>
///   <item><c>POST /game-library/sessions/{sessionId}/end</c> — finish + get upload targets</item>
///   <item><c>POST /game-library/sessions/{sessionId}/video-uploaded</c> — confirm the PUT</item>
///   <item><c>GET  /game-library/get-version-details</c> — agent update metadata</item>
/// </list>
/// </summary>
public sealed class GameLibraryApiClient : IDisposable
{
    private const string LogCategory = "api";
    private const string BasePath = "/api/v1/game-library";

    /// <summary>
    /// The always-on default base address: the global production backend.
    /// </summary>
    public const string DefaultBaseAddress = "https://sdk.backend.example";

    /// <summary>
    /// Regional endpoint used instead of the default for collectors in China.
    /// </summary>
    public const string ChinaBaseAddress = "https://sdk-recorder.region-cn.example";

    private readonly HttpClient _http;
    private readonly ILogger _logger;
    private readonly bool _ownsHttpClient;
    /// <summary>
    /// Volatile because SetBaseAddress may replace it while requests on other threads are reading
    /// it.
    /// </summary>
    private volatile Uri _baseAddress;

    public GameLibraryApiClient(
        string? baseAddress = null,
        ILogger? logger = null,
        HttpClient? httpClient = null,
        TimeSpan? timeout = null)
    {
        _logger = logger ?? NullLogger.Instance;
        _ownsHttpClient = httpClient is null;
        _http = httpClient ?? new HttpClient();
        // Unlike SetBaseAddress, a malformed address here throws UriFormatException and no scheme
        // check applies. Null selects the production default.
        _baseAddress = new Uri(baseAddress ?? DefaultBaseAddress);

        // A caller-supplied client keeps its own timeout and `timeout` is ignored. That client is
        // also never disposed by Dispose.
        if (_ownsHttpClient)
        {
            // A backend that cannot answer inside ~15s is treated as unavailable;
            // HttpClient's 100s default would only delay that.
            _http.Timeout = timeout ?? TimeSpan.FromSeconds(15);
        }
    }

    /// <summary>
    /// Re-points the client at a different backend (e.g. a per-machine regional
    /// override read at startup). Never throws: a malformed address is refused
    /// with a warning and the current base address is left untouched.
    /// </summary>
    public void SetBaseAddress(string baseAddress)
    {
        // Null, relative, scheme-less and non-http(s) values all fail here, leaving the current
        // address in use.
        if (!IsUsableBaseAddress(baseAddress, out var uri))
        {
            _logger.Warning(LogCategory,
                $"refusing to re-point the api client at '{baseAddress}': not an absolute http or https URL");
            return;
        }

        _baseAddress = uri;
    }

    /// <summary>
    /// An absolute http or https URL — the two schemes worth requesting at
    /// all; anything else (file://, ftp://, scheme-less host names) can never
    /// refer to a backend.
    /// </summary>
    internal static bool IsUsableBaseAddress([NotNullWhen(true)] string? value, [NotNullWhen(true)] out Uri? uri)
    {
        if (Uri.TryCreate(value, UriKind.Absolute, out var parsed)
            && (parsed.Scheme == Uri.UriSchemeHttps || parsed.Scheme == Uri.UriSchemeHttp))
        {
            uri = parsed;
            return true;
        }

        uri = null;
        return false;
    }

    /// <summary>
    /// An absolute https URL — the only scheme the agent downloads its own
    /// payload from.
    /// </summary>
    internal static bool IsAbsoluteHttps([NotNullWhen(true)] string? value, [NotNullWhen(true)] out Uri? uri)
    {
        if (Uri.TryCreate(value, UriKind.Absolute, out var parsed) && parsed.Scheme == Uri.UriSchemeHttps)
        {
            uri = parsed;
            return true;
        }

        uri = null;
        return false;
    }

    // ----- GET /game-library/apps/{appId} -----------------------------------

    /// <summary>
    /// Resolves an SDK appId to a game name, developer, capture target and
    /// the frame rate and bitrate the game asks for.
    /// </summary>
    public async Task<ApiResult<AppDetails>> GetAppDetailsAsync(int appId, CancellationToken cancellationToken = default)
    {
        var path = $"{BasePath}/apps/{appId}";
        return await SendAsync(HttpMethod.Get, path, body: null, root =>
        {
            var data = root?["data"];
            if (data is null)
            {
                // A 2xx body without data is permanent because repeating the request would return
                // the same body.
                return ApiResults.Permanent<AppDetails>("response had no 'data' object");
            }

            // A missing appId falls back to the requested one. A present but non-integer value
            // makes GetValue throw, which SendAsync turns into a permanent failure.
            var resolvedAppId = data["appId"]?.GetValue<int>() ?? appId;
            var target = WindowsTargetDescriptor.FromExtraPayload(data["extraPayload"]);
            var frameRate = ReadFrameRate(data["fps"]);
            // The snake_case key wins when both are present; the camelCase spelling is only a
            // fallback.
            var bitrateNode = data["bit_rate"] ?? data["bitrate"];
            var bitrate = ReadBitrate(bitrateNode);
            var details = new AppDetails(
                resolvedAppId,
                data["gameName"]?.GetValue<string>() ?? $"app {resolvedAppId}",
                data["developerName"]?.GetValue<string>() ?? "unknown",
                data["gameId"]?.GetValue<string>(),
                target,
                frameRate,
                bitrate);

            // `fps` is a frame rate already; `bit_rate` is sent in kbps
            // (see ReadBitrate).
            if (!frameRate.HasValue && data["fps"] is not null)
            {
                _logger.Warning(LogCategory,
                    $"appId {resolvedAppId} sent fps={data["fps"]!.ToJsonString()}, which is not a usable " +
                    "frame rate; the agent's own targetFrameRate applies instead");
            }
            else if (frameRate.HasValue)
            {
                _logger.Debug(LogCategory,
                    $"appId {resolvedAppId} requests {frameRate.Value} fps");
            }

            if (!bitrate.HasValue && bitrateNode is not null)
            {
                _logger.Warning(LogCategory,
                    $"appId {resolvedAppId} sent bit_rate={bitrateNode.ToJsonString()}, which is not a " +
                    "usable bitrate in kbps; the agent's own bitrateBitsPerSecond applies instead");
            }
            else if (bitrate.HasValue)
            {
                _logger.Debug(LogCategory,
                    $"appId {resolvedAppId} requests bit_rate={bitrateNode!.ToJsonString()} kbps " +
                    $"-> {bitrate.Value} bps");
            }

            if (target is null)
            {
                // Not fatal: the caller still gets the game's name and developer.
                _logger.Warning(LogCategory,
                    $"appId {resolvedAppId} has no extraPayload.windows.processName; " +
                    "the agent cannot target anything from this appId alone");
            }

            return ApiResults.Ok(details);
        }, cancellationToken).ConfigureAwait(false);
    }

    // ----- POST /game-library/sessions --------------------------------------

    /// <summary>
    /// Opens a recording session for the game's appId in <paramref name="info"/>.
    /// </summary>
    public async Task<ApiResult<SessionCreated>> CreateSessionAsync(SessionStartInfo info, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(info);
        ArgumentNullException.ThrowIfNull(info.Device);

        var body = new JsonObject
        {
            ["appId"] = info.AppId,
            ["device"] = DeviceJson(info.Device)
        };
        // Put skips null and whitespace-only strings, so the backend never receives an empty
        // field. The agent version is sent twice: as recorderVersion here and as agentVersion in
        // extraPayload.
        Put(body, "gameName", info.GameName);
        Put(body, "networkType", info.NetworkType);
        Put(body, "email", info.Email);
        Put(body, "developerName", info.DeveloperName);
        Put(body, "gameId", info.GameId);
        Put(body, "recorderVersion", info.AgentVersion);
        // The app object is left out entirely rather than sent with an empty version.
        if (!string.IsNullOrWhiteSpace(info.AppVersion))
        {
            body["app"] = new JsonObject { ["version"] = info.AppVersion };
        }

        // These two are always sent, even when the optional fields around them are skipped.
        var payload = new JsonObject
        {
            ["targetFrameRate"] = info.TargetFrameRate,
            ["bitrateBitsPerSecond"] = info.BitrateBitsPerSecond
        };
        Put(payload, "captureResolution", info.CaptureResolution);
        Put(payload, "agentVersion", info.AgentVersion);
        body["extraPayload"] = payload;

        const string path = $"{BasePath}/sessions";
        return await SendAsync(HttpMethod.Post, path, body, root =>
        {
            var data = root?["data"];
            var sessionId = data?["sessionId"]?.GetValue<string>();
            // Without a session id the session can neither be ended nor uploaded against, so this
            // is the only field whose absence fails the call.
            if (string.IsNullOrWhiteSpace(sessionId))
            {
                return ApiResults.Permanent<SessionCreated>("response had no data.sessionId");
            }

            var requestId = root?["requestId"]?.GetValue<string>();
            var created = new SessionCreated(
                sessionId,
                data?["appId"]?.GetValue<int>(),
                data?["status"]?.GetValue<string>(),
                ParseTimestamp(data?["createdAt"]),
                requestId);

            // The caller asked for a specific appId; a backend answering with a
            // different one means the identity didn't round-trip.
            if (created.AppId is { } returnedAppId && returnedAppId != info.AppId)
            {
                // Only logged: the session is still returned as Ok under the id the backend
                // assigned.
                _logger.Warning(LogCategory,
                    $"session {sessionId} came back against appId {returnedAppId} " +
                    $"but was requested for {info.AppId}");
            }

            _logger.Info(LogCategory,
                $"session {sessionId} created (status {created.Status ?? "unknown"}, " +
                $"requestId {requestId ?? "none"})");

            return ApiResults.Ok(created);
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Only id is always present; every other field is added only when set. For example, a device
    /// with just an id produces {"id": ...}.
    /// </summary>
    private static JsonObject DeviceJson(DeviceInfo device)
    {
        var json = new JsonObject { ["id"] = device.Id };
        Put(json, "name", device.Name);
        Put(json, "brand", device.Brand);
        Put(json, "manufacturer", device.Manufacturer);
        Put(json, "model", device.Model);
        Put(json, "platform", device.Platform);
        Put(json, "osVersion", device.OsVersion);
        Put(json, "cpuType", device.CpuType);
        Put(json, "cpuCores", device.CpuCores);
        Put(json, "memoryMb", device.MemoryMb);
        Put(json, "gpuName", device.GpuName);
        Put(json, "gpuVendor", device.GpuVendor);
        Put(json, "gpuMemoryMb", device.GpuMemoryMb);
        Put(json, "dpi", device.Dpi);
        Put(json, "orientation", device.Orientation);
        Put(json, "batteryStatus", device.BatteryStatus);
        if (device.BatteryLevel is { } batteryLevel)
        {
            json["batteryLevel"] = batteryLevel;
        }
        if (device.Resolution is { } resolution)
        {
            json["resolution"] = new JsonObject
            {
                ["width"] = resolution.Width,
                ["height"] = resolution.Height
            };
        }

        return json;
    }

    private static void Put(JsonObject json, string key, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            json[key] = value;
        }
    }

    private static void Put(JsonObject json, string key, int? value)
    {
        if (value is { } number)
        {
            json[key] = number;
        }
    }

    /// <summary>
    /// Only a JSON string is parsed; a numeric timestamp or any other node gives null. With
    /// DateTimeStyles.None, a string that carries no offset is read as local time.
    /// </summary>
    private static DateTimeOffset? ParseTimestamp(JsonNode? node)
    {
        if (node is not JsonValue value
            || !value.TryGetValue<string>(out var text)
            || string.IsNullOrEmpty(text))
        {
            return null;
        }

        return DateTimeOffset.TryParse(
            text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)
            ? parsed
            : null;
    }

    /// <summary>
    /// Reads a numeric quality target the backend may send as `fps` or
    /// `bit_rate`: a number of at least 1 as a JSON number or a numeric string,
    /// rounded to an integer; anything else (missing, below 1, non-numeric)
    /// collapses to null rather than throwing, and a value too large for an
    /// int is clamped to int.MaxValue, so one malformed value cannot fail the
    /// whole `/apps/{appId}` response.
    /// </summary>
    private static int? ReadFrameRate(JsonNode? node)
    {
        return ReadPositiveNumber(node);
    }

    private const double WireBitrateUnitMultiplier = 1_000d;

    /// <summary>
    /// Reads `bit_rate`, which is sent in kbps: exactly the same shape as
    /// <see cref="ReadFrameRate"/>, only scaled from kbps to bits per second
    /// (the units <see cref="AppDetails.Bitrate"/> and
    /// <see cref="SessionStartInfo"/> both carry).
    /// </summary>
    private static int? ReadBitrate(JsonNode? node)
    {
        return ReadPositiveNumber(node, scale: WireBitrateUnitMultiplier);
    }

    /// <summary>
    /// Shared by fps and bit_rate. It tries a JSON integer, then a JSON real, then a numeric string
    /// parsed with the invariant culture. Any other node, including an object, array or boolean,
    /// gives null. The minimum check runs on the wire value before scaling, so the smallest
    /// accepted bitrate is 1 kbps, which is 1000 bps.
    /// </summary>
    private static int? ReadPositiveNumber(JsonNode? node, double scale = 1)
    {
        if (node is not JsonValue value)
        {
            return null;
        }

        double number;
        if (value.TryGetValue<int>(out var integer))
        {
            number = integer;
        }
        else if (value.TryGetValue<double>(out var real))
        {
            number = real;
        }
        else if (value.TryGetValue<string>(out var text)
                 && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
        {
            number = parsed;
        }
        else
        {
            return null;
        }

        // Written as a negated comparison so that NaN, which fails every comparison, is rejected
        // along with zero and negatives.
        if (!(number >= 1))
        {
            return null;
        }

        // Example: bit_rate 2500 becomes 2_500_000 bps, and fps 29.97 becomes 30. Math.Round
        // rounds halves to even, so 30.5 gives 30. A bit_rate of 3_000_000 kbps scales to 3e9 and
        // is clamped to 2_147_483_647.
        var scaled = number * scale;

        // Clamp before the cast: an out-of-range `(int)double` has no
        // meaningful result.
        return (int)Math.Round(Math.Min(scaled, int.MaxValue));
    }

    // ----- POST /game-library/sessions/{sessionId}/end ----------------------

    /// <summary>
    /// Finalises a session and returns the signed URLs to PUT video + event
    /// ndjson to. <paramref name="sessionId"/> is the id from
    /// <see cref="CreateSessionAsync"/>. The body carries no appId.
    /// </summary>
    public async Task<ApiResult<SessionUploadTargets>> EndSessionAsync(
        string sessionId, SessionEndInfo info, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionId);
        ArgumentNullException.ThrowIfNull(info);

        // durationMs truncates toward zero, so 1234.9 ms is sent as 1234.
        var body = new JsonObject
        {
            ["reason"] = info.Reason,
            ["durationMs"] = (long)info.Duration.TotalMilliseconds,
            // Always sent as 0.
            ["totalEventsRecorded"] = 0,
            ["extraPayload"] = new JsonObject
            {
                ["framesWritten"] = info.FramesWritten,
                ["framesDropped"] = info.FramesDropped,
                ["framesFaulted"] = info.FramesFaulted,
                ["fileSizeBytes"] = info.FileSizeBytes,
                ["encoder"] = info.Encoder,
                ["captureTier"] = info.CaptureTier,
                ["captureResolution"] = info.CaptureResolution
            }
        };

        // The id is escaped because it becomes a path segment; ConfirmVideoUploadedAsync does the
        // same.
        var path = $"{BasePath}/sessions/{Uri.EscapeDataString(sessionId)}/end";
        return await SendAsync(HttpMethod.Post, path, body, root =>
        {
            var data = root?["data"];
            if (data is null)
            {
                return ApiResults.Permanent<SessionUploadTargets>("response had no 'data' object");
            }

            var bucket = data["bucket"]?.GetValue<string>();
            var uploads = data["uploads"];

            // Both targets share the single bucket from data. A target without a url counts as
            // absent.
            var video = ParseUploadTarget(uploads?["video"], bucket);
            // The events target is optional; the call still returns Ok when it is missing.
            var events = ParseUploadTarget(uploads?["videoEvents"], bucket);

            // Without it the agent has nowhere to send the video.
            if (video is null)
            {
                return ApiResults.Permanent<SessionUploadTargets>(
                    "response had no data.uploads.video.url; the endpoint may have returned the " +
                    "non-game-library EndSessionResponse shape, which carries no upload targets");
            }

            // The backend's echoed id is preferred, and the requested id fills in when it is
            // missing.
            var targets = new SessionUploadTargets(
                data["sessionId"]?.GetValue<string>() ?? sessionId,
                video,
                events,
                data["status"]?.GetValue<string>());

            return ApiResults.Ok(targets);
        }, cancellationToken).ConfigureAwait(false);
    }

    // ----- POST /game-library/sessions/{sessionId}/video-uploaded -----------

    /// <summary>
    /// Confirms that the video PUT landed.
    /// </summary>
    public async Task<ApiResult<UploadConfirmation>> ConfirmVideoUploadedAsync(
        string sessionId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionId);

        var path = $"{BasePath}/sessions/{Uri.EscapeDataString(sessionId)}/video-uploaded";
        return await SendAsync(HttpMethod.Post, path, body: null, root =>
        {
            // Unlike the other calls, any parseable 2xx succeeds here, even without a data object.
            // Each field falls back to the requested id or to null.
            var data = root?["data"];
            var confirmation = new UploadConfirmation(
                data?["sessionId"]?.GetValue<string>() ?? sessionId,
                data?["status"]?.GetValue<string>(),
                ParseTimestamp(data?["updatedAt"]));

            _logger.Info(LogCategory,
                $"session {confirmation.SessionId} upload confirmed (status " +
                $"{confirmation.Status ?? "unreported"})");

            return ApiResults.Ok(confirmation);
        }, cancellationToken).ConfigureAwait(false);
    }

    // ----- GET /api/v1/game-library/get-version-details ---------------------

    /// <summary>
    /// Fetches the agent's own latest release metadata for <paramref name="os"/>.
    ///
    /// Returns a <see cref="ApiResults.Permanent{T}"/> failure when the response names a
    /// version, download URL or hash this agent cannot safely act on; request
    /// failures come back as results rather than exceptions.
    /// </summary>
    public async Task<ApiResult<AgentUpdate>> GetAgentUpdateAsync(
        string os = "windows",
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(os);

        // os is escaped because it goes into the query string.
        var path = $"{BasePath}/get-version-details?os={Uri.EscapeDataString(os)}";
        return await SendAsync(HttpMethod.Get, path, body: null, root =>
        {
            // Accepts both an enveloped {"data": {...}} body and a bare object.
            var data = root?["data"] ?? root;
            if (data is null)
            {
                return ApiResults.Permanent<AgentUpdate>("response body was empty");
            }

            var latestVersion = data["latestVersion"]?.GetValue<string>();
            var downloadUrl = data["downloadUrl"]?.GetValue<string>();
            var sha256 = data["sha256"]?.GetValue<string>();

            // The checks run in this order and the first failure is the one reported: version,
            // then URL, then hash.
            if (string.IsNullOrWhiteSpace(latestVersion))
            {
                return ApiResults.Permanent<AgentUpdate>("response had no 'latestVersion'");
            }

            // Only a plain numeric version can be compared against the running build.
            if (!AgentVersion.TryParse(latestVersion, out _))
            {
                return ApiResults.Permanent<AgentUpdate>(
                    $"'latestVersion' was '{latestVersion}', which is not a plain numeric version");
            }

            if (string.IsNullOrWhiteSpace(downloadUrl))
            {
                return ApiResults.Permanent<AgentUpdate>("response had no 'downloadUrl'");
            }

            // A non-https or relative URL is refused here, before anything
            // is downloaded.
            if (!IsAbsoluteHttps(downloadUrl, out _))
            {
                return ApiResults.Permanent<AgentUpdate>(
                    $"'downloadUrl' was not an absolute https URL: {downloadUrl}");
            }

            // The hash is optional, but when present it must be exactly 64 hex digits. A blank
            // hash is stored as null, never as an empty string.
            if (!string.IsNullOrWhiteSpace(sha256) && !IsSha256Hex(sha256))
            {
                return ApiResults.Permanent<AgentUpdate>(
                    $"'sha256' was present but is not 64 hex characters: '{sha256}'");
            }

            var update = new AgentUpdate(
                latestVersion,
                downloadUrl,
                string.IsNullOrWhiteSpace(sha256) ? null : sha256);

            _logger.Debug(LogCategory, $"version details for {os}: {update}");
            return ApiResults.Ok(update);
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Example: 64 hex characters pass, while 63 characters or a 'g' anywhere fail. Uri.IsHexDigit
    /// accepts upper and lower case alike.
    /// </summary>
    private static bool IsSha256Hex(string value)
    {
        if (value.Length != 64)
        {
            return false;
        }

        foreach (var character in value)
        {
            if (!Uri.IsHexDigit(character))
            {
                return false;
            }
        }

        return true;
    }

    // ----- shared helpers ---------------------------------------------------

    private static UploadTarget? ParseUploadTarget(JsonNode? node, string? bucket)
    {
        var url = node?["url"]?.GetValue<string>();
        if (string.IsNullOrWhiteSpace(url))
        {
            return null;
        }

        return new UploadTarget(
            bucket,
            url,
            node?["objectKey"]?.GetValue<string>(),
            node?["contentType"]?.GetValue<string>(),
            ParseTimestamp(node?["expiresAt"]));
    }

    private async Task<ApiResult<T>> SendAsync<T>(
        HttpMethod method,
        string path,
        JsonNode? body,
        Func<JsonNode?, ApiResult<T>> parse,
        CancellationToken cancellationToken)
    {
        // The catch order matters. TaskCanceledException derives from OperationCanceledException,
        // so the filtered clause must come first to tell the caller's cancellation apart from an
        // HttpClient timeout. Exceptions thrown by a parse callback also land in these handlers,
        // such as GetValue on a node of the wrong JSON type.
        try
        {
            using var request = new HttpRequestMessage(method, new Uri(_baseAddress, path));
            if (body is not null)
            {
                request.Content = JsonContent.Create(body, options: ApiJson.Options);
            }

            using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            // The body is read before the status check so a failed response can still be described
            // and its error code extracted.
            var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                var status = (int)response.StatusCode;
                // Only 5xx, 408 and 429 are reported as transient. Every other non-success status,
                // such as 401, 404 or 422, is permanent.
                var transient = status >= 500
                    || response.StatusCode is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests;
                var message = $"{method} {path} -> {status} {DescribeError(text)}";
                _logger.Warning(LogCategory, message);
                var errorCode = TryReadErrorCode(text);
                return transient
                    ? ApiResults.Transient<T>(message, errorCode)
                    : ApiResults.Permanent<T>(message, errorCode);
            }

            JsonNode? root;
            try
            {
                // An empty or whitespace-only 2xx body reaches the parse callback as a null root
                // rather than failing here.
                root = string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text);
            }
            catch (Exception ex)
            {
                return ApiResults.Permanent<T>($"{method} {path} returned unparseable JSON: {ex.Message}");
            }

            var parsed = parse(root);
            _logger.Debug(LogCategory, $"{method} {path} -> {(int)response.StatusCode} {parsed}");
            return parsed;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return ApiResults.Transient<T>($"{method} {path} cancelled");
        }
        catch (TaskCanceledException ex)
        {
            // HttpClient timeouts surface as cancellation but are not our caller's token.
            return ApiResults.Transient<T>($"{method} {path} timed out: {ex.Message}");
        }
        catch (HttpRequestException ex)
        {
            // No HTTP response at all — DNS, refused connection, TLS failure.
            return ApiResults.Transient<T>($"{method} {path} unreachable: {ex.Message}");
        }
        catch (Exception ex)
        {
            // Reached by anything that is neither a cancellation nor a transport error, including
            // a parse callback throwing on an unexpected JSON type. Such failures are logged as
            // errors and returned as permanent.
            _logger.Error(LogCategory, $"{method} {path} failed unexpectedly", ex);
            return ApiResults.Permanent<T>($"{method} {path} failed: {Hresult.Describe(ex)}");
        }
    }

    /// <summary>
    /// The backend's own classification code from the error envelope's
    /// `code`, so a failed request can be triaged without parsing the
    /// human-readable message.
    /// </summary>
    private static string? TryReadErrorCode(string? body)
    {
        // A parse failure or a non-string code gives null, so reading the code never turns an
        // error response into an exception.
        if (string.IsNullOrWhiteSpace(body))
        {
            return null;
        }

        try
        {
            return JsonNode.Parse(body)?["code"]?.GetValue<string>();
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Pulls a readable one-liner out of the backend's error body. A
    /// validation failure carries a `detail` array whose items name each
    /// failing `loc`ation and why; other errors carry a <c>code</c>/<c>msg</c>
    /// envelope. Anything else is returned truncated.
    /// </summary>
    private static string DescribeError(string? body)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return "(empty body)";
        }

        try
        {
            // A code or msg that is not a JSON string makes GetValue throw, which falls through to
            // the truncated raw body.
            var root = JsonNode.Parse(body);

            // Validation errors: { "detail": [ { "loc": [...], "msg": "...", "type": "...", ... } ] }
            if (root?["detail"] is JsonArray detail && detail.Count > 0)
            {
                return DescribeValidationErrors(detail);
            }

            // Standard envelope: { "code": ..., "msg": ... }
            var code = root?["code"]?.GetValue<string>();
            var msg = root?["msg"]?.GetValue<string>();
            if (code is not null || msg is not null)
            {
                return $"{code ?? "no code"}: {msg ?? "no message"}";
            }
        }
        catch (Exception)
        {
            // Fall through to the raw body below.
        }

        return Truncate(body);
    }

    /// <summary>
    /// Names the first few validation failures by the dotted field path the
    /// backend reports (e.g. <c>device.id</c>, <c>device.platform</c>, <c>appId</c>),
    /// so a single failed attempt is enough to identify the offending
    /// request field.
    /// </summary>
    private static string DescribeValidationErrors(JsonArray detail)
    {
        // Example: five detail items yield three "device.id: msg" parts joined by "; " followed by
        // "(+2 more)".
        const int maxErrors = 3;
        var described = detail.Take(maxErrors).Select(item =>
        {
            var loc = item?["loc"] as JsonArray;
            // Null and empty loc parts are dropped. Numeric parts such as list indexes are joined
            // as text, so ["items",0,"name"] becomes items.0.name.
            var where = loc is { Count: > 0 }
                ? string.Join('.', loc.Select(p => p?.ToString()).Where(p => !string.IsNullOrEmpty(p)))
                : "(unknown field)";
            // msg is preferred, then type, then the literal "invalid".
            var why = item?["msg"]?.GetValue<string>() ?? item?["type"]?.GetValue<string>() ?? "invalid";
            return $"{where}: {why}";
        });

        var summary = string.Join("; ", described);
        var remaining = detail.Count - maxErrors;
        return remaining > 0
            ? $"validation failed — {summary} (+{remaining} more)"
            : $"validation failed — {summary}";
    }

    /// <summary>
    /// Example: a 1000-character body becomes its first 300 characters plus an ellipsis.
    /// </summary>
    private static string Truncate(string value, int max = 300)
        => value.Length <= max ? value : value[..max] + "…";

    public void Dispose()
    {
        // Only a client this instance created is disposed, so an injected client stays usable by
        // its owner.
        if (_ownsHttpClient)
        {
            _http.Dispose();
        }
    }
}
