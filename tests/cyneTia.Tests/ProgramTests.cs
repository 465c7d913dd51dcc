/*
 * Covers the program's start-up logic: parsing command lines, replacing the old manager exe with
 * the running one during self-update, and Form1 on a first run and when opened with a package. The
 * form tests run on TestSupport's UI thread and delete the settings file before and after, because
 * every test in the run shares it. "true" is started as a process, so the replace test needs a
 * Unix-like system.
 */
using System.Diagnostics;
using _cyneTia;

namespace cyneTia.Tests;

public class ProgramTests
{
    [Fact]
    public void Parse_ReadsTheSelfUpdateAndTheUpdateUrlCommandLines()
    {
        // As Form1.PerformSmSelfUpdate builds it, once the system has split it.
        var selfUpdate = CommandLineOptions.Parse(new[]
        {
            "--update-from", "/apps/cyneTia/cyneTia.exe", "--wait-for-pid", "4242",
            "--continue-install", "/tmp/valtaLinGhost_2.1_update.zip", "--install-path", "/apps/valtaLin Ghost", "--offline"
        });
        Assert.Equal("/apps/cyneTia/cyneTia.exe", selfUpdate.UpdateFrom);
        Assert.Equal(4242, selfUpdate.WaitForPid);
        Assert.Equal("/tmp/valtaLinGhost_2.1_update.zip", selfUpdate.ContinueInstall);
        Assert.Equal("/apps/valtaLin Ghost", selfUpdate.InstallPath);
        Assert.True(selfUpdate.Offline);
        // HasUpdateParameters is false for this self-update line and true for the line below,
        // which has --update-url.
        Assert.False(selfUpdate.HasUpdateParameters);
        Assert.Empty(selfUpdate.UnknownArgs);

        var urlUpdate = CommandLineOptions.Parse(new[]
        {
            "--update-url", "http://127.0.0.1:8000/valtaLin_2.1_update.zip", "--install-path", "/apps/valtaLin",
            "--auto-update", "--launch-after-update", "extra.zip"
        });
        Assert.True(urlUpdate.HasUpdateParameters);
        Assert.Equal("http://127.0.0.1:8000/valtaLin_2.1_update.zip", urlUpdate.UpdateUrl);
        Assert.Equal("/apps/valtaLin", urlUpdate.InstallPath);
        Assert.True(urlUpdate.AutoUpdate);
        Assert.True(urlUpdate.LaunchAfterUpdate);
        // --offline is absent here, so Offline is false.
        Assert.False(urlUpdate.Offline);
        // extra.zip is neither an option nor an option's value, so it goes to UnknownArgs instead
        // of failing the parse.
        Assert.Equal(new[] { "extra.zip" }, urlUpdate.UnknownArgs);
    }

    [Fact]
    public void ReplaceOldExecutable_WaitsForTheEndedProcess_ThenCopiesThisExeOverTheOldOne()
    {
        int endedPid;
        // The process is started and waited for, so endedPid names a process that has already
        // exited.
        using (var ended = Process.Start(new ProcessStartInfo("true") { UseShellExecute = false }))
        {
            ended.WaitForExit();
            endedPid = ended.Id;
        }
        string oldExe = Path.Combine(TestSupport.NewTempDir(), "cyneTia.exe");
        File.WriteAllText(oldExe, "old manager");

        Assert.True(Program.ReplaceOldExecutable(oldExe, endedPid));

        // The old exe now holds the bytes of the running program.
        Assert.Equal(File.ReadAllBytes(Application.ExecutablePath), File.ReadAllBytes(oldExe));
        // A path under a folder that doesn't exist, with no pid to wait for, gives false instead
        // of throwing.
        Assert.False(Program.ReplaceOldExecutable(Path.Combine(TestSupport.NewTempDir(), "missing", "cyneTia.exe"), null));
    }

    [Fact]
    public void FirstRun_PassesTheWizardWithNothingFound_AndOpensTheMainWindow()
    {
        TestSupport.DeleteConfig();
        try
        {
            string shownTitle = TestSupport.OnUiThread(() =>
            {
                using var form = new Form1(Array.Empty<string>());
                form.Show();
                // Lets queued window messages run before Visible is read; a form that is not
                // visible gives null and fails the title check.
                Application.DoEvents();
                return form.Visible ? form.Text : null;
            });

            // No answerer is used here: the wizard finished by itself with nothing found and saved
            // settings, so a new ConfigManager no longer sees a first run.
            Assert.False(new ConfigManager().IsFirstRun);
            Assert.Equal("valtaLin Software Installer", shownTitle);
        }
        finally
        {
            TestSupport.DeleteConfig();
        }
    }

    [Fact]
    public void PackageOfTheOtherProduct_SwitchesAndSavesTheMode_AndKeepsThePackage()
    {
        // The saved mode is online, while the package below belongs to the other product, Ghost,
        // so Form1 should offer a mode switch.
        TestSupport.FreshConfig().SetOnlineMode();
        try
        {
            string ghostPackage = TestSupport.ZipFolder(TestSupport.MakePackageFolder("3.1.0.0"), "valtaLinGhost_3.1.0.0_update.zip");
            string updateSource = TestSupport.OnUiThread(() =>
            {
                // Yes accepts the mode switch.
                using var answerer = new TestSupport.MessageBoxAnswerer("Yes");
                using var form = new Form1(new[] { ghostPackage });
                form.Show();
                Application.DoEvents();
                // The true argument makes Find search nested controls, and the box shows which
                // package the form kept.
                return form.Controls.Find("txtUpdateSource", true)[0].Text;
            });

            Assert.Equal(ghostPackage, updateSource);
            // A new ConfigManager reads the settings file, so this shows that offline mode was
            // saved and not just set in memory.
            Assert.True(new ConfigManager().IsOfflineMode);
        }
        finally
        {
            TestSupport.DeleteConfig();
        }
    }
}
