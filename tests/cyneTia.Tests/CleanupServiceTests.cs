/*
 * Checks that CleanupService finds and removes an earlier Ghost install, built by
 * MakeEarlierGhostInstall as the product data folder from AppPaths.GetProductDataFolder(false)
 * plus a "valtaLin Ghost.lnk" desktop shortcut. xUnit makes a new instance for each test and
 * disposes it afterwards, so Dispose clears both and the no-install test never sees what another
 * test left. One test reaches the same cleanup through Form1's first-run wizard on the UI thread,
 * answering its dialogs, and another also checks that the uninstall registration is gone.
 */
using _cyneTia;
using _cyneTia.Helpers;

namespace cyneTia.Tests;

public class CleanupServiceTests : IDisposable
{
    /// <summary>
    /// The folder that detection should report as the "valtaLin Ghost" Folder item, with this path
    /// as its Description.
    /// </summary>
    private readonly string _ghostFolder = AppPaths.GetProductDataFolder(false);
    private readonly string _desktopShortcut = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "valtaLin Ghost.lnk");

    public void Dispose()
    {
        // The folder goes through SafeDeleteDirectory, and File.Delete raises nothing for a
        // missing file, so Dispose also works after tests that already removed one or both.
        FileUtility.SafeDeleteDirectory(_ghostFolder);
        File.Delete(_desktopShortcut);
    }

    private void MakeEarlierGhostInstall()
    {
        // Creates an exe and a Profiles\me.json in the data folder; the desktop folder is created
        // before the shortcut because the test desktop may not exist yet.
        Directory.CreateDirectory(Path.Combine(_ghostFolder, "Profiles"));
        File.WriteAllText(Path.Combine(_ghostFolder, "valtaLinGhost.exe"), "old");
        File.WriteAllText(Path.Combine(_ghostFolder, "Profiles", "me.json"), "{}");
        Directory.CreateDirectory(Path.GetDirectoryName(_desktopShortcut));
        File.WriteAllText(_desktopShortcut, "shortcut");
    }

    [Fact]
    public async Task Detect_FindsNothing_WhenNoProductWasInstalled()
    {
        var result = await new CleanupService().DetectExistingInstallationsAsync();

        Assert.False(result.HasPreviousInstallation);
        Assert.False(result.HasUserProfiles);
        Assert.Empty(result.Items);
    }

    [Fact]
    public async Task Detect_ListsTheFolderShortcutAndProfilesOfAnEarlierInstall()
    {
        MakeEarlierGhostInstall();

        var result = await new CleanupService().DetectExistingInstallationsAsync();

        Assert.True(result.HasPreviousInstallation);
        Assert.True(result.HasUserProfiles);
        // Two items, not three: Profiles is reported only through HasUserProfiles and is not
        // listed as an item of its own.
        Assert.Equal(2, result.Items.Count);
        Assert.Contains(result.Items, i => i.Type == "Folder" && i.Name == "valtaLin Ghost" && i.Description == _ghostFolder);
        Assert.Contains(result.Items, i => i.Type == "Shortcut" && i.Description == _desktopShortcut);
    }

    [Fact]
    public void FirstRunWizard_CleansUpAnEarlierInstall_KeepingProfilesWhenTicked()
    {
        MakeEarlierGhostInstall();
        // With no settings file, Form1 treats this as a first run and opens its wizard.
        TestSupport.DeleteConfig();
        try
        {
            string shownTitle = TestSupport.OnUiThread(() =>
            {
                // The answerer clicks only "Clean Up" and "Finish" buttons, so the kept profiles
                // come from the wizard's own initial tick.
                using (new TestSupport.MessageBoxAnswerer("Clean Up", "Finish"))
                using (var form = new Form1(Array.Empty<string>()))
                {
                    form.Show();
                    return form.Text;
                }
            });

            Assert.Equal("valtaLin Software Installer", shownTitle);
            Assert.False(File.Exists(_desktopShortcut));
            Assert.False(File.Exists(Path.Combine(_ghostFolder, "valtaLinGhost.exe")));
            // The exe and shortcut are gone while me.json stays, which is the keep-profiles
            // choice.
            Assert.True(File.Exists(Path.Combine(_ghostFolder, "Profiles", "me.json")));
        }
        finally
        {
            // The wizard wrote a settings file, and it is removed so later tests start without it.
            TestSupport.DeleteConfig();
        }
    }

    [Fact]
    public async Task CleanUp_WithoutPreservingProfiles_RemovesTheWholeFolderAndRegistration()
    {
        MakeEarlierGhostInstall();
        // Gives cleanup a registration to remove; it is checked at the end under the "valtaLin
        // Ghost" uninstall key.
        VersionManager.RegisterApplication(_ghostFolder, "1.5.0.0", isOnlineMode: false);
        var service = new CleanupService();
        await service.DetectExistingInstallationsAsync();
        var logged = new List<string>();
        // The handler is attached after detection, so logged holds only cleanup messages.
        service.OnLogMessage += logged.Add;

        Assert.True(await service.PerformCleanupAsync(preserveProfiles: false));

        // One "Removed " line for each of the two detected items; with preserveProfiles false, the
        // Profiles folder goes along with the rest of the folder.
        Assert.Equal(2, logged.Count(m => m.StartsWith("Removed ")));
        Assert.False(File.Exists(_desktopShortcut));
        Assert.False(Directory.Exists(_ghostFolder));
        Assert.Null(Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\valtaLin Ghost"));
    }
}
