/*
 * Drives InstallerService through installs from a folder or zip, reinstall, patch update, revert
 * and uninstall, and checks the result on disk, in the recorded version and in the per-user
 * uninstall key "valtaLin". Each test gets a fresh temp install folder, but the desktop shortcut
 * and the registry key are shared, so Dispose deletes the shortcut and unregisters after every
 * test. Package folders come from MakePackageFolder, whose exe text "product <version>" shows
 * which version's files are in place; the patch update comes from the update folder under the test
 * Data. Tests that may show dialogs run on TestSupport's UI thread, where a MessageBoxAnswerer
 * clicks OK or Yes.
 */
using _cyneTia;
using Microsoft.Win32;

namespace cyneTia.Tests;

public class InstallerServiceTests : IDisposable
{
    /// <summary>
    /// NewTempDir creates a unique parent but not the valtaLin folder itself, so the first Install
    /// finds no folder and treats the install as fresh.
    /// </summary>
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
        // Asserting here ends the calling test at once if any install fails.
        Assert.True(await service.InstallApplication(packagePath, desktopShortcut, false));
        return service;
    }

    private static string UninstallDisplayVersion()
    {
        // Per-user uninstall key; the result is null when the key is gone or DisplayVersion isn't
        // a string.
        using var key = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\valtaLin");
        return key?.GetValue("DisplayVersion") as string;
    }

    [Fact]
    public async Task InstallFromZip_RecordsVersionRegistryAndDesktopShortcut()
    {
        // ZipFolder wraps the files in one root folder, so readme.txt landing directly in
        // _installDir shows the installer removed that wrapper.
        string zip = TestSupport.ZipFolder(TestSupport.MakePackageFolder("2.0.0.0", "readme.txt"), "valtaLin_2.0.0.0_install.zip");

        await Install(zip, desktopShortcut: true);

        Assert.True(File.Exists(Path.Combine(_installDir, "readme.txt")));
        Assert.Equal("2.0.0.0", VersionManager.DetectInstalledVersion(_installDir, true));
        Assert.Equal("2.0.0.0", UninstallDisplayVersion());
        // On this platform the shortcut is the ShellLink stub's text file, so its Target= line can
        // be read straight from disk.
        Assert.Contains("Target=" + Path.Combine(_installDir, "valtaLinSoftware.exe"), File.ReadAllLines(_desktopShortcut));
    }

    [Fact]
    public async Task Uninstall_RemovesFilesShortcutAndRegistrationButKeepsProfiles()
    {
        var service = await Install(TestSupport.MakePackageFolder("2.0.0.0"), desktopShortcut: true);
        // Profiles is made after the install, as a user's data would be, so uninstalling with
        // removeUserData false should leave it.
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
        // The reinstall's history entry is based on the version it replaced.
        Assert.Equal(new[] { "2.0.0.0" }, new EnhancedVersionTracker(_installDir)._versionHistory.Versions.Single(v => v.Version == "2.1.0.0").RequiredVersions);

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
    public async Task Reinstall_StopsWhenTheBackupCannotBeMade()
    {
        await Install(TestSupport.MakePackageFolder("2.0.0.0", "readme.txt"));
        // Built by hand, as Install would build it, so that the install runs while the file is
        // locked below.
        var service = new InstallerService(_installDir, "valtaLinSoftware.exe");
        service.SetCurrentVersion("2.0.0.0");
        string package = TestSupport.MakePackageFolder("2.1.0.0", "readme.txt");

        // A file that another program holds open can't be copied into the backup.
        using (new FileStream(Path.Combine(_installDir, "readme.txt"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
            // The failure shows a dialog, so the install runs on the UI thread and the answerer
            // closes the dialog with OK.
            Assert.False(TestSupport.OnUiThread(async () =>
            {
                using var answerer = new TestSupport.MessageBoxAnswerer("OK");
                return await service.InstallApplication(package, false, false);
            }).Result);
        }

        Assert.Equal("2.0.0.0", VersionManager.DetectInstalledVersion(_installDir, true));
        Assert.Equal("product 2.0.0.0", File.ReadAllText(Path.Combine(_installDir, "valtaLinSoftware.exe")));
    }

    [Fact]
    public void BackupList_IsEmpty_WhenOnlyTheLegacyApplicationFilesFolderHoldsVersions()
    {
        // Only the legacy folder exists, with its version written in underscores.
        Directory.CreateDirectory(Path.Combine(_installDir, "Application Files", "valtaLinGhost_1_3_0_0"));
        var service = new InstallerService(_installDir, "valtaLinSoftware.exe");

        Assert.Equal(new[] { "1.3.0.0" }, service.GetAvailableBackupVersions());
        Assert.Empty(service.GetValidBackupVersions());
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
        // app.dat from the test Data is the old file that the update's patch is built against, so
        // it must be in place before updating.
        File.Copy(TestSupport.DataPath("app.dat"), Path.Combine(_installDir, "app.dat"));
        service.SetCurrentVersion("2.0.0.0");

        var texts = new List<string>();
        // The update runs on the UI thread so that its dialogs can be answered; the recorded texts
        // are copied inside the lambda, while the answerer is in scope.
        bool updated = await TestSupport.OnUiThread(async () =>
        {
            using var answerer = new TestSupport.MessageBoxAnswerer("OK");
            bool result = await service.UpdateApplication(TestSupport.DataPath("update"));
            texts.AddRange(answerer.Texts);
            return result;
        });

        Assert.True(updated);
        // Each recorded text is the dialog title followed by its labels, joined by " | ", so
        // Contains finds "Update Details" in either.
        Assert.Contains(texts, t => t.Contains("Update Details"));
        var manifest = ManifestReader.ReadFromFile(TestSupport.DataPath("update", "version_manifest.json"));
        // The manifest's first entry is app.dat: its Hash is checked after the update, and its
        // patch base hash after the revert.
        Assert.True(HashValidator.VerifyFileHash(Path.Combine(_installDir, "app.dat"), manifest.Files[0].GetHashWithoutPrefix()));
        Assert.Equal("2.1.0.0", VersionManager.DetectInstalledVersion(_installDir, true));
        Assert.Equal("2.1.0.0", UninstallDisplayVersion());

        var backup = Assert.Single(service.GetValidBackupVersions(includePreRevert: false));
        Assert.True(await service.RevertToVersion(backup.Key));
        Assert.Equal("2.0.0.0", VersionManager.DetectInstalledVersion(_installDir, true));
        Assert.True(HashValidator.VerifyFileHash(Path.Combine(_installDir, "app.dat"), manifest.Files[0].Patch.GetBaseHashWithoutPrefix()));
    }

    [Fact]
    public async Task Update_RefusesAPackageWithAnUnsignedGardaNiaFile()
    {
        var service = await Install(TestSupport.MakePackageFolder("2.0.0.0"));
        service.SetCurrentVersion("2.0.0.0");
        // 3wavesghost.exe is plain text written by MakePackageFolder, so it carries no signature.
        string package = TestSupport.MakePackageFolder("2.1.0.0", "3wavesghost.exe");
        File.WriteAllText(Path.Combine(package, "version_history.xml"), "<VersionHistory><Versions><VersionInfo><Version>2.1.0.0</Version>" +
            "<ChangedFiles><string>3wavesghost.exe</string></ChangedFiles><RequiredVersions><string>2.0.0.0</string></RequiredVersions></VersionInfo></Versions></VersionHistory>");

        var texts = new List<string>();
        bool updated = await TestSupport.OnUiThread(async () =>
        {
            using var answerer = new TestSupport.MessageBoxAnswerer("OK");
            bool result = await service.UpdateApplication(package);
            texts.AddRange(answerer.Texts);
            return result;
        });

        Assert.False(updated);
        // StartsWith tests the dialog title, which the answerer puts first.
        Assert.Contains(texts, t => t.StartsWith("Signature Error"));
        Assert.False(File.Exists(Path.Combine(_installDir, "3wavesghost.exe")));
        Assert.Equal("2.0.0.0", VersionManager.DetectInstalledVersion(_installDir, true));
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
