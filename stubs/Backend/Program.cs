// Stand-in for the game-library backend (the SDK backend's /api/v1/game-library routes),
// which cannot be had here. It serves on loopback exactly the routes GameLibraryApiClient
// calls, from the apps catalogue and release in data/, keeping sessions in memory and
// storing uploaded objects on disk.
//
//   dotnet run --project stubs/Backend -- --urls http://127.0.0.1:5080
//
// Optional: --httpsPort N (default: any free port), --storage DIR (default: a temp folder).
using DalneRen.GameLibrary.BackendStub;

await using var stub = await StandInBackend.StartAsync(new StandInBackendOptions
{
    HttpUrl = args.SkipWhile(a => a != "--urls").Skip(1).FirstOrDefault() ?? "http://127.0.0.1:5080",
    HttpsPort = int.TryParse(args.SkipWhile(a => a != "--httpsPort").Skip(1).FirstOrDefault(), out var port) ? port : 0,
    StorageDirectory = args.SkipWhile(a => a != "--storage").Skip(1).FirstOrDefault(),
});

Console.WriteLine($"backend stand-in on {stub.HttpBaseAddress} and {stub.HttpsBaseAddress}");
Console.WriteLine($"objects stored under {stub.StorageDirectory}; trust {stub.CertificatePath} for the https downloads");
await stub.WaitForShutdownAsync();
