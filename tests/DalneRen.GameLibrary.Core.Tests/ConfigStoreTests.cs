/*
 * Checks how ConfigStore loads and saves, and the AppConfig properties derived from what it holds.
 * A corrupt file is moved aside, an older schema version is adjusted on load, and a manual target
 * overrides the resolved one.
 */
using DalneRen.GameLibrary.Core.Configuration;

namespace DalneRen.GameLibrary.Core.Tests;

public sealed class ConfigStoreTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own empty folder.
    /// </summary>
    private readonly string _directory = StubBackendFixture.TempDirectory();

    [Fact]
    public void Corrupt_json_is_quarantined_and_defaults_are_used()
    {
        File.WriteAllText(Path.Combine(_directory, "config.json"), "{ \"appId\": 10001, ");
        // The fixed clock names the quarantined copy: 2026-12-01 10:00:00 UTC becomes
        // config.bad.20261201-100000.json, and the original file no longer exists afterwards.
        var store = new ConfigStore(_directory, clock: () => new DateTimeOffset(2026, 12, 1, 10, 0, 0, TimeSpan.Zero));

        var config = store.Load();

        Assert.Null(config.AppId);
        Assert.Equal(30, config.EffectiveFrameRate);
        Assert.False(File.Exists(store.FilePath));
        Assert.True(File.Exists(Path.Combine(_directory, "config.bad.20261201-100000.json")));
    }

    /// <summary>
    /// Only a stored true under schema 1 is cleared to null. A stored false, or true under schema
    /// 2, is kept, and saving then stamps the current schema version.
    /// </summary>
    [Theory]
    [InlineData(1, "true", null)]
    [InlineData(1, "false", false)]
    [InlineData(2, "true", true)]
    public void Schema_v1_resets_only_a_stored_fragmented_true(int schema, string stored, bool? expected)
    {
        File.WriteAllText(Path.Combine(_directory, "config.json"),
            $"{{ \"schemaVersion\": {schema}, \"encoder\": {{ \"useFragmentedMp4\": {stored} }} }}");
        var store = new ConfigStore(_directory);

        Assert.Equal(expected, store.Load().Encoder.UseFragmentedMp4);
        Assert.True(store.Save(store.Load()));
        Assert.Equal(AppConfig.CurrentSchemaVersion, store.Load().SchemaVersion);
    }

    [Fact]
    public void A_manual_target_wins_and_uploads_only_with_an_appId()
    {
        var resolved = new CachedAppDetails(10001, "SuperTuxKart", "stk-team", "game_stk", new("supertuxkart.exe"));
        // The manual override supplies both the process name and appId 20002, replacing 10001 from
        // the resolved details. The test expects no developer name under it.
        var manual = new AppConfig { AppId = 10001, AppDetails = resolved, ManualTarget = new ManualTargetOverride("other.exe", AppId: 20002) };

        Assert.Equal("other.exe", manual.Target!.ProcessName);
        Assert.Equal(20002, manual.EffectiveAppId);
        Assert.True(manual.CanUpload);
        Assert.Null(manual.EffectiveDeveloperName);
        Assert.False((manual with { AppId = null, ManualTarget = new ManualTargetOverride("other.exe") }).CanUpload);
        // A target with only a title pattern and no process name does not count as configured.
        Assert.False(new AppConfig { AppDetails = resolved with { Target = new(null, "SuperTuxKart") } }.IsConfigured);
    }
}
