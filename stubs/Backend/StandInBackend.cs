// Stand-in for the game-library backend: the host and its routes. See Program.cs.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DalneRen.GameLibrary.BackendStub;

public sealed class StandInBackendOptions
{
    /// <summary>Plain-http address, e.g. http://127.0.0.1:5080; port 0 takes a free one.</summary>
    public string HttpUrl { get; init; } = "http://127.0.0.1:0";

    /// <summary>Loopback port for the https listener; 0 takes a free one.</summary>
    public int HttpsPort { get; init; }

    /// <summary>Holds apps.json, release.json and the installer; defaults to the copy beside the binary.</summary>
    public string? DataDirectory { get; init; }

    /// <summary>Where PUT objects and the certificate are written; defaults to a fresh temp folder.</summary>
    public string? StorageDirectory { get; init; }

    /// <summary>How long an issued upload URL stays valid.</summary>
    public TimeSpan UploadUrlLifetime { get; init; } = TimeSpan.FromMinutes(15);
}

/// <summary>
/// A running stand-in backend: its addresses, its self-signed certificate and its sessions.
/// </summary>
public sealed class StandInBackend : IAsyncDisposable
{
    private const string BasePath = "/api/v1/game-library";

    private readonly WebApplication _app;
    private readonly StandInBackendOptions _options;
    private readonly string _dataDirectory;
    private readonly ConcurrentDictionary<string, Session> _sessions = new();
    private readonly ConcurrentDictionary<string, Upload> _uploads = new();
    private string? _releaseSha256;

    private StandInBackend(WebApplication app, StandInBackendOptions options, string dataDirectory, string storage, X509Certificate2 certificate)
    {
        _app = app;
        _options = options;
        _dataDirectory = dataDirectory;
        StorageDirectory = storage;
        Certificate = certificate;
        CertificatePath = Path.Combine(storage, "backend-stub.crt");
    }

    public string HttpBaseAddress { get; private set; } = string.Empty;

    public string HttpsBaseAddress { get; private set; } = string.Empty;

    public string StorageDirectory { get; }

    /// <summary>The https listener's certificate, written as PEM to <see cref="CertificatePath"/>.</summary>
    public X509Certificate2 Certificate { get; }

    public string CertificatePath { get; }

    public static async Task<StandInBackend> StartAsync(StandInBackendOptions options)
    {
        var data = options.DataDirectory ?? Path.Combine(AppContext.BaseDirectory, "data");
        var storage = options.StorageDirectory ?? Path.Combine(Path.GetTempPath(), "backend-stub-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(storage);
        var certificate = CreateCertificate();

        var builder = WebApplication.CreateBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.UseUrls(options.HttpUrl, $"https://127.0.0.1:{options.HttpsPort}");
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.ConfigureHttpsDefaults(https => https.ServerCertificate = certificate));

        var stub = new StandInBackend(builder.Build(), options, data, storage, certificate);
        stub.MapRoutes();
        await File.WriteAllTextAsync(stub.CertificatePath, certificate.ExportCertificatePem());
        stub._releaseSha256 = stub.ReleaseInstaller() is { } installer && File.Exists(installer)
            ? Convert.ToHexStringLower(SHA256.HashData(await File.ReadAllBytesAsync(installer)))
            : null;

        await stub._app.StartAsync();
        stub.HttpBaseAddress = stub._app.Urls.First(url => url.StartsWith("http:", StringComparison.Ordinal));
        stub.HttpsBaseAddress = stub._app.Urls.First(url => url.StartsWith("https:", StringComparison.Ordinal));
        return stub;
    }

    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();

    private void MapRoutes()
    {
        _app.MapGet(BasePath + "/apps/{appId}", (string appId) =>
            FindApp(appId) is { } app
                ? Results.Json(new JsonObject { ["data"] = app.DeepClone(), ["requestId"] = NewRequestId() })
                : Error(404, "APP_NOT_FOUND", $"no app with appId {appId}"));

        _app.MapPost(BasePath + "/sessions", async (HttpRequest request) =>
        {
            var body = await ReadJsonAsync(request);
            var problems = new JsonArray();
            var appId = body?["appId"] is JsonValue value && value.TryGetValue<int>(out var id) ? id : (int?)null;
            if (appId is null)
            {
                problems.Add(Problem(["body", "appId"], "Field required", "missing"));
            }
            else if (FindApp(appId.Value.ToString()) is null)
            {
                problems.Add(Problem(["body", "appId"], $"appId {appId} is not in the catalogue", "value_error"));
            }

            if (string.IsNullOrWhiteSpace(body?["device"]?["id"]?.GetValue<string>()))
            {
                problems.Add(Problem(["body", "device", "id"], "Field required", "missing"));
            }

            if (problems.Count > 0)
            {
                return Results.Json(new JsonObject { ["detail"] = problems }, statusCode: 422);
            }

            var session = new Session("sess_" + Guid.NewGuid().ToString("N"), appId!.Value, DateTimeOffset.UtcNow);
            _sessions[session.Id] = session;
            return Results.Json(new JsonObject
            {
                ["data"] = new JsonObject
                {
                    ["sessionId"] = session.Id,
                    ["appId"] = session.AppId,
                    ["status"] = session.Status,
                    ["createdAt"] = session.CreatedAt.ToString("O"),
                },
                ["requestId"] = NewRequestId(),
            });
        });

        _app.MapPost(BasePath + "/sessions/{sessionId}/end", (string sessionId, HttpRequest request) =>
        {
            if (!_sessions.TryGetValue(sessionId, out var session))
            {
                return Error(404, "SESSION_NOT_FOUND", $"no session {sessionId}");
            }

            lock (session)
            {
                if (session.Status != "created")
                {
                    return Error(409, "INVALID_SESSION_STATE", $"session {sessionId} is already {session.Status}");
                }

                session.Status = "ended";
            }

            var baseUrl = $"{request.Scheme}://{request.Host}";
            return Results.Json(new JsonObject
            {
                ["data"] = new JsonObject
                {
                    ["sessionId"] = sessionId,
                    ["status"] = session.Status,
                    ["bucket"] = "game-library-stub",
                    ["uploads"] = new JsonObject
                    {
                        ["video"] = IssueUpload(baseUrl, session, $"sessions/{sessionId}/video.mp4", "video/mp4", isVideo: true),
                        ["videoEvents"] = IssueUpload(baseUrl, session, $"sessions/{sessionId}/events.ndjson", "application/x-ndjson", isVideo: false),
                    },
                },
            });
        });

        _app.MapPut("/objects/{token}", async (string token, HttpRequest request) =>
        {
            if (!_uploads.TryGetValue(token, out var upload))
            {
                return Error(404, "NO_SUCH_UPLOAD", "this URL was never issued");
            }

            if (DateTimeOffset.UtcNow >= upload.ExpiresAt)
            {
                return Error(403, "URL_EXPIRED", $"the URL expired at {upload.ExpiresAt:O}");
            }

            var path = Path.Combine(StorageDirectory, upload.ObjectKey);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await using (var file = File.Create(path))
            {
                await request.Body.CopyToAsync(file);
            }

            if (upload.IsVideo)
            {
                upload.Session.VideoObjectPath = path;
            }

            return Results.Ok();
        });

        _app.MapPost(BasePath + "/sessions/{sessionId}/video-uploaded", (string sessionId) =>
        {
            if (!_sessions.TryGetValue(sessionId, out var session))
            {
                return Error(404, "SESSION_NOT_FOUND", $"no session {sessionId}");
            }

            if (session.VideoObjectPath is null)
            {
                return Error(409, "VIDEO_NOT_UPLOADED", $"no video was PUT for session {sessionId}");
            }

            session.Status = "uploaded";
            return Results.Json(new JsonObject
            {
                ["data"] = new JsonObject
                {
                    ["sessionId"] = sessionId,
                    ["status"] = session.Status,
                    ["updatedAt"] = DateTimeOffset.UtcNow.ToString("O"),
                },
            });
        });

        _app.MapGet(BasePath + "/get-version-details", (string? os) =>
        {
            var release = ReadRelease()?[os ?? string.Empty];
            if (release?["latestVersion"] is null || ReleaseInstaller() is not { } installer)
            {
                return Error(404, "NO_RELEASE", $"no release for os '{os}'");
            }

            return Results.Json(new JsonObject
            {
                ["data"] = new JsonObject
                {
                    ["latestVersion"] = release["latestVersion"]!.GetValue<string>(),
                    ["downloadUrl"] = $"{HttpsBaseAddress}/downloads/{Path.GetFileName(installer)}",
                    ["sha256"] = _releaseSha256,
                },
            });
        });

        _app.MapGet("/downloads/{file}", (string file) =>
            ReleaseInstaller() is { } installer && Path.GetFileName(installer) == file && File.Exists(installer)
                ? Results.File(installer, "application/octet-stream")
                : Error(404, "NOT_FOUND", $"no download {file}"));
    }

    private JsonObject IssueUpload(string baseUrl, Session session, string objectKey, string contentType, bool isVideo)
    {
        var token = Guid.NewGuid().ToString("N");
        var upload = new Upload(session, objectKey, DateTimeOffset.UtcNow + _options.UploadUrlLifetime, isVideo);
        _uploads[token] = upload;
        return new JsonObject
        {
            ["url"] = $"{baseUrl}/objects/{token}",
            ["objectKey"] = objectKey,
            ["contentType"] = contentType,
            ["expiresAt"] = upload.ExpiresAt.ToString("O"),
        };
    }

    private JsonNode? FindApp(string appId) =>
        JsonNode.Parse(File.ReadAllText(Path.Combine(_dataDirectory, "apps.json")))!.AsArray()
            .FirstOrDefault(app => app?["appId"]?.ToString() == appId);

    private JsonNode? ReadRelease() =>
        JsonNode.Parse(File.ReadAllText(Path.Combine(_dataDirectory, "release.json")));

    private string? ReleaseInstaller() =>
        ReadRelease()?["windows"]?["installer"]?.GetValue<string>() is { } name ? Path.Combine(_dataDirectory, name) : null;

    private static async Task<JsonNode?> ReadJsonAsync(HttpRequest request)
    {
        try
        {
            return await JsonNode.ParseAsync(request.Body);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static JsonObject Problem(string[] loc, string msg, string type) => new()
    {
        ["loc"] = new JsonArray(loc.Select(part => (JsonNode?)part).ToArray()),
        ["msg"] = msg,
        ["type"] = type,
    };

    private static IResult Error(int status, string code, string msg) =>
        Results.Json(new JsonObject { ["code"] = code, ["msg"] = msg }, statusCode: status);

    private static string NewRequestId() => "req_" + Guid.NewGuid().ToString("N")[..12];

    private static X509Certificate2 CreateCertificate()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=DalneRen backend stand-in", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddYears(1));
        return X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);
    }

    private sealed class Session(string id, int appId, DateTimeOffset createdAt)
    {
        public string Id { get; } = id;
        public int AppId { get; } = appId;
        public DateTimeOffset CreatedAt { get; } = createdAt;
        public string Status { get; set; } = "created";
        public string? VideoObjectPath { get; set; }
    }

    private sealed record Upload(Session Session, string ObjectKey, DateTimeOffset ExpiresAt, bool IsVideo);
}
