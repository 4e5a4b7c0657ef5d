/*
 * Drives GameLibraryApiClient against the fixture's local backend. It checks how a call's result
 * separates success, permanent failure and transient failure, and how loose catalogue values for
 * frame rate and bit rate become typed fields. One backend serves every test in the class, so a
 * test that edits its catalogue leaves that edit for the tests that follow.
 */
using System.Text.Json.Nodes;
using DalneRen.GameLibrary.Core.Backend;

namespace DalneRen.GameLibrary.Core.Tests;

public sealed class ApiClientTests(StubBackendFixture backend) : IClassFixture<StubBackendFixture>
{
    [Fact]
    public async Task An_unknown_appId_is_a_permanent_failure_with_the_backends_code()
    {
        using var api = backend.NewClient();

        var result = await api.GetAppDetailsAsync(99999);

        Assert.False(result.Success);
        Assert.False(result.IsTransient);
        Assert.Equal("APP_NOT_FOUND", result.Code);
    }

    [Fact]
    public async Task An_unreachable_backend_is_a_transient_failure()
    {
        // Nothing is expected to answer at this loopback port, so the call fails in transport
        // rather than with a backend error code.
        using var api = new GameLibraryApiClient("http://127.0.0.1:9");

        var result = await api.GetAppDetailsAsync(10001);

        Assert.False(result.Success);
        Assert.True(result.IsTransient);
    }

    [Fact]
    public async Task A_rejected_session_names_each_failing_field()
    {
        using var api = backend.NewClient();

        // A whitespace-only device id is reported as a missing field, joined with the unknown
        // appId into one message.
        var result = await api.CreateSessionAsync(new SessionStartInfo(99999, new DeviceInfo(" ")));

        Assert.False(result.Success);
        Assert.False(result.IsTransient);
        Assert.Contains("422 validation failed — body.appId: appId 99999 is not in the catalogue; body.device.id: Field required", result.Error);
    }

    [Fact]
    public async Task An_app_without_a_windows_target_still_resolves_its_name()
    {
        using var api = backend.NewClient();

        var result = await api.GetAppDetailsAsync(10003);

        Assert.True(result.Success);
        Assert.Equal("Web Arcade", result.Value!.GameName);
        Assert.Null(result.Value.WindowsTarget);
    }

    /// <summary>
    /// Bit rate is given in kbps and expected in bits per second: 12000 × 1000 gives 12,000,000,
    /// 1e12 kbps is held at int.MaxValue, and the quoted "2500" still reads as 2,500,000. A frame
    /// rate of 29.6 rounds to 30, while 0, a word, or a bit rate of 0.5 come back null.
    /// </summary>
    [Theory]
    [InlineData(20001, "30", "12000", 30, 12_000_000)]
    [InlineData(20002, "29.6", "0.5", 30, null)]
    [InlineData(20003, "\"fast\"", "1e12", null, int.MaxValue)]
    [InlineData(20004, "0", "\"2500\"", null, 2_500_000)]
    public async Task Fps_and_kbps_bit_rate_are_read_leniently(int appId, string fps, string bitRate, int? expectedFps, int? expectedBitrate)
    {
        var catalogue = Path.Combine(backend.DataDirectory, "apps.json");
        var apps = JsonNode.Parse(File.ReadAllText(catalogue))!.AsArray();
        // Each row uses its own appId, so all four cases can be appended to the shared catalogue
        // without clashing.
        apps.Add(JsonNode.Parse($"{{ \"appId\": {appId}, \"gameName\": \"Odd\", \"fps\": {fps}, \"bit_rate\": {bitRate} }}"));
        File.WriteAllText(catalogue, apps.ToJsonString());
        using var api = backend.NewClient();

        var details = (await api.GetAppDetailsAsync(appId)).Value!;

        Assert.Equal(expectedFps, details.Fps);
        Assert.Equal(expectedBitrate, details.Bitrate);
    }
}
