/*
 * Checks UpdateService.CheckAsync against the fixture backend's release. It compares the running
 * version with the release, downloads the installer over https, checks its SHA-256, and records
 * each check and install attempt in UpdateStateStore. Ready means an installer is on disk for the
 * agent to launch. Tests seed a pending version in the store and read back attempts, blocks and
 * the last check time. AgentVersion's parsing and ordering are covered at the end.
 */
using DalneRen.GameLibrary.BackendStub;
using DalneRen.GameLibrary.Core.Backend;
using DalneRen.GameLibrary.Core.Configuration;
using DalneRen.GameLibrary.Core.Update;

namespace DalneRen.GameLibrary.Core.Tests;

/// <summary>The agent's self-update, checked against the stand-in's release (1.1.0, an https download).</summary>
public sealed class UpdateServiceTests(StubBackendFixture backend) : IClassFixture<StubBackendFixture>
{
    /// <summary>
    /// Each service gets a fresh API client and an http client that trusts only the fixture's
    /// certificate. A null settings argument means the defaults.
    /// </summary>
    private UpdateService NewService(string directory, string runningVersion, UpdateSettings? settings = null) =>
        new(backend.NewClient(), directory, runningVersion, () => settings ?? new UpdateSettings(), backend.NewTrustingHttpClient());

    [Fact]
    public async Task A_newer_release_is_downloaded_verified_and_ready()
    {
        var directory = StubBackendFixture.TempDirectory();

        var readiness = await NewService(directory, "1.0.0").CheckAsync();

        Assert.True(readiness.Ready);
        Assert.Equal("1.1.0", readiness.Version);
        // The downloaded installer must equal the file in the backend's data folder byte for byte.
        Assert.Equal(File.ReadAllBytes(Path.Combine(backend.DataDirectory, "recorder-setup-1.1.0.cmd")), File.ReadAllBytes(readiness.InstallerPath!));
        Assert.NotNull(new UpdateStateStore(directory).Load().LastCheckedUtc);
    }

    [Fact]
    public async Task A_release_that_is_not_newer_is_not_ready()
    {
        var directory = StubBackendFixture.TempDirectory();

        // Running 1.1.0 against a 1.1.0 release: nothing is ready and no installer is written.
        Assert.False((await NewService(directory, "1.1.0").CheckAsync()).Ready);
        Assert.Empty(Directory.GetFiles(directory, "recorder-setup-*"));
    }

    [Fact]
    public async Task Disabled_updates_do_not_even_check()
    {
        var directory = StubBackendFixture.TempDirectory();

        Assert.False((await NewService(directory, "1.0.0", new UpdateSettings { Enabled = false }).CheckAsync()).Ready);
        // With updates disabled, not even the check time is recorded.
        Assert.Null(new UpdateStateStore(directory).Load().LastCheckedUtc);
    }

    [Fact]
    public async Task A_version_that_keeps_failing_to_install_is_blocked()
    {
        var directory = StubBackendFixture.TempDirectory();
        var store = new UpdateStateStore(directory);
        var service = NewService(directory, "1.0.0", new UpdateSettings { MaxAttemptsPerVersion = 2 });

        // Each round: the agent marked 1.1.0 pending and launched it, but came back still 1.0.0.
        store.Save(store.Load().WithPending("1.1.0", DateTimeOffset.UtcNow));
        // The running 1.0.0 never reached the pending 1.1.0, so this counts one failed attempt.
        // With the limit at 2, the release is still offered again.
        Assert.True((await service.CheckAsync()).Ready);
        Assert.Equal(1, store.Load().AttemptsFor("1.1.0"));

        store.Save(store.Load().WithPending("1.1.0", DateTimeOffset.UtcNow));
        // The second failed attempt reaches the limit of 2: the version is blocked, the pending
        // mark is cleared and nothing is offered.
        Assert.False((await service.CheckAsync()).Ready);
        Assert.True(store.Load().IsBlocked("1.1.0"));
        Assert.Null(store.Load().Pending);
    }

    [Fact]
    public async Task A_pending_update_that_the_running_version_reached_counts_as_applied()
    {
        var directory = StubBackendFixture.TempDirectory();
        var store = new UpdateStateStore(directory);
        store.Save(store.Load().WithPending("1.1.0", DateTimeOffset.UtcNow) with { Attempts = new() { ["1.1.0"] = 1 } });

        // Running 1.1.0 matches the pending version, so the mark is cleared and its attempt count
        // goes from 1 to 0. Nothing newer remains.
        Assert.False((await NewService(directory, "1.1.0").CheckAsync()).Ready);
        Assert.Null(store.Load().Pending);
        Assert.Equal(0, store.Load().AttemptsFor("1.1.0"));
    }

    [Fact]
    public async Task A_release_published_without_a_sha256_is_not_downloaded()
    {
        // The installer is added after the stand-in started, so the release it serves carries no hash.
        var data = StubBackendFixture.TempDirectory();
        File.Copy(Path.Combine(backend.DataDirectory, "release.json"), Path.Combine(data, "release.json"));
        // A second backend over its own data folder, disposed at the end of the test, so the
        // shared fixture keeps its hashed release.
        await using var stub = await StandInBackend.StartAsync(new StandInBackendOptions { DataDirectory = data });
        File.Copy(Path.Combine(backend.DataDirectory, "recorder-setup-1.1.0.cmd"), Path.Combine(data, "recorder-setup-1.1.0.cmd"));
        var directory = StubBackendFixture.TempDirectory();
        using var http = StubBackendFixture.TrustingHttpClient(stub);
        // The http client must trust this backend's certificate, not the fixture's.
        var service = new UpdateService(new GameLibraryApiClient(stub.HttpBaseAddress), directory, "1.0.0", () => new UpdateSettings(), http);

        Assert.False((await service.CheckAsync()).Ready);
        Assert.Empty(Directory.GetFiles(directory, "recorder-setup-*"));
    }

    [Theory]
    [InlineData("1.2", "1.2.0", 0)]
    [InlineData("1.10", "1.9", 1)]
    [InlineData("0.9.9.9", "1", -1)]
    public void Versions_compare_numerically_with_missing_parts_as_zero(string left, string right, int order)
    {
        Assert.True(AgentVersion.TryParse(left, out var a));
        Assert.True(AgentVersion.TryParse(right, out var b));
        Assert.Equal(order, Math.Sign(a.CompareTo(b)));
    }

    [Theory]
    [InlineData("1.2-beta")]
    [InlineData("v1.2")]
    [InlineData("1..2")]
    [InlineData("1.2.3.4.5")]
    [InlineData("")]
    public void Only_plain_numeric_versions_parse(string value) => Assert.False(AgentVersion.TryParse(value, out _));
}

/// <summary>Its own stand-in, because the test changes the installer the release was published with.</summary>
public sealed class TamperedUpdateTests(StubBackendFixture backend) : IClassFixture<StubBackendFixture>
{
    [Fact]
    public async Task An_installer_that_does_not_match_its_sha256_is_refused_and_deleted()
    {
        // The installer changes after the fixture's backend started, so its published SHA-256 no
        // longer matches the bytes served. Doing this in a class of its own keeps the edit away
        // from UpdateServiceTests' fixture.
        File.AppendAllText(Path.Combine(backend.DataDirectory, "recorder-setup-1.1.0.cmd"), "rem tampered\r\n");
        var directory = StubBackendFixture.TempDirectory();
        var service = new UpdateService(backend.NewClient(), directory, "1.0.0", () => new UpdateSettings(), backend.NewTrustingHttpClient());

        Assert.False((await service.CheckAsync()).Ready);
        Assert.Empty(Directory.GetFiles(directory, "recorder-setup-*"));
    }
}
