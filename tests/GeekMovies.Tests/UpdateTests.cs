/*
 * Checks update detection, version comparison, the installer download and the player flags. The
 * tests use two catalogue processes: the default StandIn, whose latest version is not newer, and
 * NewerStandIn, which serves 1.0.10.
 */
using GeekMovies.Models;
using GeekMovies.Services;
using Xunit;

namespace GeekMovies.Tests;

/// <summary>
/// A stand-in whose latest version is 1.0.10 (newer than 1.0.5 only when compared as numbers) and
/// whose player flags differ from AppConfig's defaults.
/// </summary>
public sealed class NewerStandIn : StandIn
{
    /// <summary>
    /// Each argument overrides one Catalog setting of the started process.
    /// </summary>
    public NewerStandIn() : base("--Catalog:LatestVersion=1.0.10", "--Catalog:Playable=false", "--Catalog:Iframe=true")
    {
    }
}

/// <summary>
/// Each fixture runs its own process with its own DataFolder.
/// </summary>
public class UpdateTests : IClassFixture<StandIn>, IClassFixture<NewerStandIn>
{
    private readonly StandIn _sameVersion;
    private readonly NewerStandIn _newer;

    public UpdateTests(StandIn sameVersion, NewerStandIn newer)
    {
        _sameVersion = sameVersion;
        _newer = newer;
    }

    [Fact]
    public async Task UpdateIsFoundOnlyWhenTheServersVersionIsNewer()
    {
        var newer = await new UpdateService(new UserSessionManager(_newer.CreateApi())).CheckForUpdatesAsync();
        var same = await new UpdateService(new UserSessionManager(_sameVersion.CreateApi())).CheckForUpdatesAsync();

        Assert.True(newer.IsUpdateAvailable);
        // The current version 1.0.5 is lower than 1.0.10 only when the parts are compared as
        // numbers.
        Assert.Equal(("1.0.5", "1.0.10"), (newer.CurrentVersion, newer.LatestVersion));
        Assert.False(same.IsUpdateAvailable);
    }

    [Theory]
    [InlineData("1.0.10", "1.0.9", true)]
    [InlineData("1.0.9", "1.0.10", false)]
    [InlineData("2.0", "1.9.9", true)]
    [InlineData("1.0.5", "1.0.5", false)]
    public void VersionsCompareAsNumbersPartByPart(string latest, string current, bool newer)
    {
        // For "2.0" against "1.9.9", the first parts already differ (2 > 1), so the result is
        // true.
        Assert.Equal(newer, UpdateService.IsNewerVersion(latest, current));
    }

    [Fact]
    public async Task DownloadReportsProgressAndSavesTheInstaller()
    {
        var updateService = new UpdateService(new UserSessionManager(_newer.CreateApi()));
        var progress = new List<DownloadProgress>();
        updateService.ProgressChanged += (_, p) => progress.Add(p);
        // The check must come first: it sets the version that the download uses for its URL and
        // file name.
        await updateService.CheckForUpdatesAsync();

        // Starting the installer fails here; the download before it is what is checked.
        await updateService.DownloadAndInstallUpdateAsync();

        using var client = new HttpClient();
        var served = await client.GetByteArrayAsync(_newer.BaseUrl + "pc/download_update.php?version=1.0.10");
        // The installer lands in DataFolder because CreateApi set TMPDIR, which Path.GetTempPath
        // reads on Unix.
        Assert.Equal(served, await File.ReadAllBytesAsync(Path.Combine(_newer.DataFolder, "GeekMovies-Setup-1.0.10.exe")));
        Assert.True(progress.Count > 1);
        // The last event reaches 100 because the server sends a Content-Length and every byte has
        // arrived.
        Assert.Equal(100, progress[^1].ProgressPercentage);
        Assert.Equal(served.Length, progress[^1].TotalBytesToReceive);
    }

    [Fact]
    public void PlayerCheckPutsTheServersFlagsIntoAppConfig()
    {
        var appConfig = new AppConfig();
        var changed = 0;
        appConfig.ConfigChanged += () => changed++;

        new UpdatePlayerService(new UserSessionManager(_newer.CreateApi()), appConfig).CheckAndRun();

        // Works keeps its default of true, while Playable and Iframe come from NewerStandIn's
        // overrides.
        Assert.Equal((true, false, true), (appConfig.Works, appConfig.Playable, appConfig.Iframe));
        // A single check raises ConfigChanged exactly once.
        Assert.Equal(1, changed);
    }
}
