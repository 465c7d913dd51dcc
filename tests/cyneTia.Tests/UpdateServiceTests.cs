/*
 * Checks the update service against a local HTTP server: reading update.xml into an UpdateInfo and
 * saving its result in the config, comparing version strings, and downloading packages with
 * progress reporting. Each test gets its own server and fresh config file, and the config file is
 * deleted afterwards so that saved update results do not carry into other tests.
 */
using _cyneTia;

namespace cyneTia.Tests;

public class UpdateServiceTests : IDisposable
{
    private readonly TestSupport.LocalHttpServer _server = new TestSupport.LocalHttpServer();
    private readonly ConfigManager _config = TestSupport.FreshConfig();
    private readonly UpdateService _updateService;

    public UpdateServiceTests()
    {
        // The URL is set before the service is built, so anything the service reads from the
        // config when it is constructed already points at the local server.
        _config.UpdateUrl = _server.BaseUrl;
        _updateService = new UpdateService(_config);
    }

    public void Dispose()
    {
        _server.Dispose();
        // Deleting the saved config stops values written by one test, such as
        // LastAvailableVersion, from being read by a later ConfigManager.
        TestSupport.DeleteConfig();
    }

    [Fact]
    public async Task CheckForUpdates_ReadsUpdateXml_AndKeepsTheResult()
    {
        _server.Add("update.xml", @"<update>
  <Version>2.1.0.0</Version>
  <ReleaseNotes>What changed</ReleaseNotes>
  <UpdatePackage>valtaLin_2.1.0.0_update.zip</UpdatePackage>
  <InstallPackage>valtaLin_2.1.0.0_install.zip</InstallPackage>
  <SoftwareManagerVersion>2.1</SoftwareManagerVersion>
</update>");

        UpdateInfo info = await _updateService.CheckForUpdatesXmlAsync();

        Assert.Equal("2.1.0.0", info.Version);
        Assert.Equal("What changed", info.ReleaseNotes);
        // Package names in update.xml are joined to the server's base URL, while FileName keeps
        // only the bare install package name.
        Assert.Equal(_server.BaseUrl + "valtaLin_2.1.0.0_update.zip", info.DownloadUrl);
        Assert.Equal(_server.BaseUrl + "valtaLin_2.1.0.0_install.zip", info.FullInstallUrl);
        Assert.Equal("valtaLin_2.1.0.0_install.zip", info.FileName);
        Assert.Equal("2.1", info.SoftwareManagerVersion);
        // A new ConfigManager reads what was saved, which proves the check wrote the result to
        // disk and did not only keep it in memory.
        var reloaded = new ConfigManager();
        Assert.Equal("2.1.0.0", reloaded.LastAvailableVersion);
        Assert.Equal("What changed", reloaded.ReleaseNotes);
    }

    [Fact]
    public async Task CheckForUpdates_GivesNull_WhenTheSiteHasNoUpdateXml()
    {
        // No file is added, so the request for update.xml fails, and the check returns null
        // without recording any version.
        Assert.Null(await _updateService.CheckForUpdatesXmlAsync());
        Assert.Null(_config.LastAvailableVersion);
    }

    [Fact]
    public void IsNewerVersion_ComparesVersions_AndTreatsNothingInstalledAsOlder()
    {
        Assert.True(_updateService.IsNewerVersion("2.0.0.0", "2.1"));
        Assert.False(_updateService.IsNewerVersion("2.1.0.0", "2.0.9.9"));
        Assert.False(_updateService.IsNewerVersion("2.1", "2.1.0.0"));
        Assert.True(_updateService.IsNewerVersion("", "1.0"));
        Assert.False(_updateService.IsNewerVersion("2.0", ""));
    }

    [Fact]
    public async Task DownloadUpdate_WritesTheServedBytes_AndFailsForAMissingFile()
    {
        byte[] package = File.ReadAllBytes(TestSupport.DataPath("update", "app.dat.patch"));
        _server.Files["valtaLin_2.1.0.0_update.zip"] = package;
        string destination = Path.Combine(TestSupport.NewTempDir(), "update.zip");
        var reported = new List<int>();

        // SynchronousProgress records each value at the moment it is reported. Progress<T> can
        // post its callbacks later, so they might arrive after the assertion runs.
        Assert.True(await _updateService.DownloadUpdateAsync(_server.BaseUrl + "valtaLin_2.1.0.0_update.zip", destination, new SynchronousProgress(reported)));
        Assert.Equal(package, File.ReadAllBytes(destination));
        Assert.Contains(100, reported);

        // The destination still holds the file from the first download, so this also shows that a
        // failed download removes it.
        Assert.False(await _updateService.DownloadUpdateAsync(_server.BaseUrl + "missing.zip", destination, null));
        Assert.False(File.Exists(destination));
    }

    [Fact]
    public async Task DownloadToTemp_RefusesAPackageWithTheWrongHash()
    {
        _server.Add("valtaLin_update.zip", "package bytes");
        using var downloader = new PackageDownloader();

        var result = await downloader.DownloadToTempAsync(_server.BaseUrl + "valtaLin_update.zip", "sha256:" + new string('0', 64));

        Assert.False(result.Success);
        Assert.Contains("Hash verification failed", result.ErrorMessage);
        Assert.False(File.Exists(result.FilePath));
    }

    /// <summary>
    /// Adds each reported value to the caller's list on the reporting thread, with no
    /// synchronization context involved.
    /// </summary>
    private sealed class SynchronousProgress : IProgress<int>
    {
        private readonly List<int> _values;
        public SynchronousProgress(List<int> values) => _values = values;
        public void Report(int value) => _values.Add(value);
    }
}
