/*
 * Loads and adds entries in version_history.xml through EnhancedVersionTracker, with message boxes
 * answered automatically on a UI thread. Loading must still succeed while another stream holds the
 * file open, and a version that does not parse must be refused while later ones are still saved.
 */
using _cyneTia;

namespace cyneTia.Tests;

public class VersionHistoryTests
{
    /// <summary>
    /// Each call builds a new tracker from the folder, so the list shows what is stored on disk.
    /// </summary>
    private static List<string> Versions(string folder) =>
        new EnhancedVersionTracker(folder)._versionHistory.Versions.Select(v => v.Version).ToList();

    [Fact]
    public void Load_ReadsAHistoryThatAnotherProgramHoldsOpenForReading()
    {
        string folder = TestSupport.NewTempDir();
        string history = Path.Combine(folder, "version_history.xml");
        File.Copy(TestSupport.DataPath("update", "version_history.xml"), history);

        var versions = TestSupport.OnUiThread(() =>
        {
            using var answerer = new TestSupport.MessageBoxAnswerer("OK");
            // This stream allows only other readers, so the load can succeed only if it opens the
            // file for reading alone.
            using (new FileStream(history, FileMode.Open, FileAccess.Read, FileShare.Read))
                return Versions(folder);
        });

        Assert.Equal(new[] { "2.0.0.0", "2.1.0.0" }, versions);
    }

    [Fact]
    public void AddVersion_RefusesAVersionThatDoesNotParse_AndTheNextOneIsSaved()
    {
        string folder = TestSupport.NewTempDir();
        var tracker = new EnhancedVersionTracker(folder);

        var texts = TestSupport.OnUiThread(() =>
        {
            using var answerer = new TestSupport.MessageBoxAnswerer("OK");
            // "2.1-beta" is not a numeric version, so it shows a message starting with "Version
            // Error" and is not stored. The following call must still be saved.
            tracker.AddVersion("2.1-beta", new List<string> { "app.dat" }, "Full installation");
            tracker.AddVersion("2.2.0.0", new List<string> { "app.dat" }, "Full installation");
            return answerer.Texts;
        });

        Assert.Contains(texts, t => t.StartsWith("Version Error"));
        Assert.Equal(new[] { "2.2.0.0" }, Versions(folder));
    }
}
