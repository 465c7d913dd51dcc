using _cyneTia;
using Microsoft.Win32;

namespace cyneTia.Tests;

public class InstallerServiceTests : IDisposable
{
    private readonly string _installDir = Path.Combine(TestSupport.NewTempDir(), "valtaLin");
    private readonly string _desktopShortcut = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "valtaLin.lnk");

    public void Dispose()
    {
        File.Delete(_desktopShortcut);
        VersionManager.UnregisterApplication(true, isOnlineMode: true);
    }

    // As Form1 does: a new service for the folder, told the installed version, then the package.
    private async Task<InstallerService> Install(string packagePath, bool desktopShortcut = false)
    {
        var service = new InstallerService(_installDir, "valtaLinSoftware.exe");
        bool installed = Directory.Exists(_installDir);
        service.SetCurrentVersion(installed ? VersionManager.DetectInstalledVersion(_installDir, true) : "");
        Assert.True(await service.InstallApplication(packagePath, desktopShortcut, false));
        return service;
    }

    private static string UninstallDisplayVersion()
    {
        using var key = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\valtaLin");
        return key?.GetValue("DisplayVersion") as string;
    }

    [Fact]
    public async Task InstallFromZip_RecordsVersionRegistryAndDesktopShortcut()
    {
        string zip = TestSupport.ZipFolder(TestSupport.MakePackageFolder("2.0.0.0", "readme.txt"), "valtaLin_2.0.0.0_install.zip");

        await Install(zip, desktopShortcut: true);

        Assert.True(File.Exists(Path.Combine(_installDir, "readme.txt")));
        Assert.Equal("2.0.0.0", VersionManager.DetectInstalledVersion(_installDir, true));
        Assert.Equal("2.0.0.0", UninstallDisplayVersion());
        Assert.Contains("Target=" + Path.Combine(_installDir, "valtaLinSoftware.exe"), File.ReadAllLines(_desktopShortcut));
    }

    [Fact]
    public async Task Uninstall_RemovesFilesShortcutAndRegistrationButKeepsProfiles()
    {
        var service = await Install(TestSupport.MakePackageFolder("2.0.0.0"), desktopShortcut: true);
        Directory.CreateDirectory(Path.Combine(_installDir, "Profiles"));
        File.WriteAllText(Path.Combine(_installDir, "Profiles", "me.json"), "{}");

        Assert.True(await service.UninstallApplication(removeUserData: false));

        Assert.False(File.Exists(_desktopShortcut));
        Assert.Null(UninstallDisplayVersion());
        Assert.False(File.Exists(Path.Combine(_installDir, "valtaLinSoftware.exe")));
        Assert.True(File.Exists(Path.Combine(_installDir, "Profiles", "me.json")));
    }

    [Fact]
    public async Task Reinstall_BacksUpTheInstalledVersion_AndRevertRestoresIt()
    {
        await Install(TestSupport.MakePackageFolder("2.0.0.0"));
        var service = await Install(TestSupport.MakePackageFolder("2.1.0.0"));
        Assert.Equal("2.1.0.0", VersionManager.DetectInstalledVersion(_installDir, true));

        var backup = Assert.Single(service.GetValidBackupVersions(includePreRevert: false));
        Assert.StartsWith("2.0.0.0_", backup.Key);

        service.SetCurrentVersion("2.1.0.0");
        Assert.True(await service.RevertToVersion(backup.Key));

        Assert.Equal("2.0.0.0", VersionManager.DetectInstalledVersion(_installDir, true));
        Assert.Equal("product 2.0.0.0", File.ReadAllText(Path.Combine(_installDir, "valtaLinSoftware.exe")));
        Assert.Equal("2.0.0.0", UninstallDisplayVersion());
        Assert.Contains(service.GetValidBackupVersions(includePreRevert: true), b => b.Key.StartsWith("2.1.0.0_PR_"));
    }

    [Fact]
    public async Task Reinstall_DoesNotRecordTheBackupAsRequiredFiles()
    {
        await Install(TestSupport.MakePackageFolder("2.0.0.0"));
        await Install(TestSupport.MakePackageFolder("2.1.0.0"));

        var (_, missingFiles) = new EnhancedVersionTracker(_installDir).ValidateFullInstallation(TestSupport.MakePackageFolder("2.1.0.0", "version_history.xml"));
        Assert.Empty(missingFiles);
    }

    [Fact]
    public async Task Update_AppliesThePackagesPatch_AndRevertingItRestoresTheEarlierVersion()
    {
        var service = await Install(TestSupport.MakePackageFolder("2.0.0.0"));
        File.Copy(TestSupport.DataPath("app.dat"), Path.Combine(_installDir, "app.dat"));
        service.SetCurrentVersion("2.0.0.0");

        var texts = new List<string>();
        bool updated = await TestSupport.OnUiThread(async () =>
        {
            using var answerer = new TestSupport.MessageBoxAnswerer("OK");
            bool result = await service.UpdateApplication(TestSupport.DataPath("update"));
            texts.AddRange(answerer.Texts);
            return result;
        });

        Assert.True(updated);
        Assert.Contains(texts, t => t.Contains("Update Details"));
        var manifest = ManifestReader.ReadFromFile(TestSupport.DataPath("update", "version_manifest.json"));
        Assert.True(HashValidator.VerifyFileHash(Path.Combine(_installDir, "app.dat"), manifest.Files[0].GetHashWithoutPrefix()));
        Assert.Equal("2.1.0.0", VersionManager.DetectInstalledVersion(_installDir, true));
        Assert.Equal("2.1.0.0", UninstallDisplayVersion());

        var backup = Assert.Single(service.GetValidBackupVersions(includePreRevert: false));
        Assert.True(await service.RevertToVersion(backup.Key));
        Assert.Equal("2.0.0.0", VersionManager.DetectInstalledVersion(_installDir, true));
        Assert.True(HashValidator.VerifyFileHash(Path.Combine(_installDir, "app.dat"), manifest.Files[0].Patch.GetBaseHashWithoutPrefix()));
    }

    [Fact]
    public async Task Update_RefusedForItsPath_LeavesNothingForTheNextUpdate()
    {
        var service = await Install(TestSupport.MakePackageFolder("2.0.0.0"));
        File.Copy(TestSupport.DataPath("app.dat"), Path.Combine(_installDir, "app.dat"));
        service.SetCurrentVersion("2.0.0.0");
        string refused = TestSupport.MakePackageFolder("3.0.0.0");
        File.WriteAllText(Path.Combine(refused, "version_history.xml"), "<VersionHistory><Versions><VersionInfo><Version>3.0.0.0</Version>" +
            "<RequiredVersions><string>2.5.0.0</string></RequiredVersions></VersionInfo></Versions></VersionHistory>");

        TestSupport.OnUiThread(async () =>
        {
            using var answerer = new TestSupport.MessageBoxAnswerer("Yes", "OK");
            Assert.False(await service.UpdateApplication(refused));
            Assert.True(await service.UpdateApplication(TestSupport.DataPath("update")));
        });

        Assert.Equal("2.1.0.0", VersionManager.DetectInstalledVersion(_installDir, true));
    }
}
