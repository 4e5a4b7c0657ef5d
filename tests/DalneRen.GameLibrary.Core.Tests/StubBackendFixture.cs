using DalneRen.GameLibrary.BackendStub;
using DalneRen.GameLibrary.Core.Backend;

namespace DalneRen.GameLibrary.Core.Tests;

/// <summary>
/// The backend stand-in on a free loopback port, over a private copy of its data so a test may
/// change the catalogue or the release, and a scratch folder for the test's own files.
/// </summary>
public sealed class StubBackendFixture : IAsyncLifetime
{
    /// <summary>
    /// Set in InitializeAsync and null until then.
    /// </summary>
    public StandInBackend Stub { get; private set; } = null!;

    public string DataDirectory { get; } = TempDirectory();

    public string WorkDirectory { get; } = TempDirectory();

    public TimeSpan UploadUrlLifetime { get; init; } = TimeSpan.FromMinutes(15);

    public GameLibraryApiClient NewClient() => new(Stub.HttpBaseAddress);

    /// <summary>A client that trusts only the stand-in's own certificate, for the https downloads.</summary>
    public HttpClient NewTrustingHttpClient() => TrustingHttpClient(Stub);

    /// <summary>A client that trusts only <paramref name="stub"/>'s own certificate.</summary>
    public static HttpClient TrustingHttpClient(StandInBackend stub) => new(new HttpClientHandler
    {
        ServerCertificateCustomValidationCallback = (_, certificate, _, _) =>
            certificate?.Thumbprint == stub.Certificate.Thumbprint,
    });

    public static string TempDirectory()
    {
        // Eight hex digits of a GUID keep the name short while making clashes between tests
        // unlikely.
        var path = Path.Combine(Path.GetTempPath(), "dalneren-tests-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(path);
        return path;
    }

    public async Task InitializeAsync()
    {
        // Copies the data shipped beside the test binaries. Tests that edit the catalogue or the
        // installer then change only this fixture's copy.
        foreach (var file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "data")))
        {
            File.Copy(file, Path.Combine(DataDirectory, Path.GetFileName(file)));
        }

        // Uploads go to a scratch folder of their own, which tests search for stored videos.
        Stub = await StandInBackend.StartAsync(new StandInBackendOptions
        {
            DataDirectory = DataDirectory,
            StorageDirectory = TempDirectory(),
            UploadUrlLifetime = UploadUrlLifetime,
        });
    }

    public async Task DisposeAsync() => await Stub.DisposeAsync();
}
