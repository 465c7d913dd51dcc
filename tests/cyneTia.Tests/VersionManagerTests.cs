using _cyneTia;

namespace cyneTia.Tests;

public class VersionManagerTests
{
    private const string History = @"<VersionHistory><Versions>
  <VersionInfo><Version>2.0.0.0</Version><InstallationType>FullInstall</InstallationType></VersionInfo>
  <VersionInfo><Version>2.1.0.0</Version><InstallationType>Update</InstallationType></VersionInfo>
  <VersionInfo><Version>2.2.0.0</Version><InstallationType>FullInstall</InstallationType></VersionInfo>
</Versions></VersionHistory>";

    [Fact]
    public void DetectPackageVersion_ReadsTheHistory_WithAndWithoutTheUpdateFilter()
    {
        string folder = TestSupport.NewTempDir();
        File.WriteAllText(Path.Combine(folder, "version_history.xml"), History);
        // The same history is zipped, so the zip path is checked against the folder path.
        string zip = TestSupport.ZipFolder(folder, "valtaLin_update.zip");

        // With no filter, the highest version in the history is chosen, whatever its type.
        Assert.Equal("2.2.0.0", VersionManager.DetectPackageVersion(folder, null, null));
        Assert.Equal("2.2.0.0", VersionManager.DetectPackageVersion(zip, null, null));
        Assert.Equal("2.1.0.0", VersionManager.DetectPackageVersion(zip, "Update", "2.0.0.0"));
        // No Update entry newer than 2.1: "not detected", which InstallerService asks again about.
        Assert.Equal("1.0.0.0", VersionManager.DetectPackageVersion(folder, "Update", "2.1.0.0"));
    }

    [Fact]
    public void DetectPackageVersion_PrefersTheManifest_AndReportsNothingForAnUnknownPackage()
    {
        Assert.Equal("2.1.0.0", VersionManager.DetectPackageVersion(TestSupport.DataPath("update"), "Update", "2.0.0.0"));
        Assert.Equal("1.0.0.0", VersionManager.DetectPackageVersion(TestSupport.NewTempDir(), null, null));
        Assert.Equal("1.0.0.0", VersionManager.DetectPackageVersion(Path.Combine(TestSupport.NewTempDir(), "missing.zip"), null, null));
    }

    [Fact]
    public void ComparePublicVersions_CountsMissingPartsAsZero_AndComparesNumerically()
    {
        Assert.Equal(0, VersionUtility.ComparePublicVersions("2.1", "2.1.0.0"));
        Assert.True(VersionUtility.ComparePublicVersions("2.1", "2.1.0.1") < 0);
        // Parts are compared as numbers, so 10 > 9. An ordinal string comparison would put "2.10"
        // before "2.9".
        Assert.True(VersionUtility.ComparePublicVersions("2.10", "2.9.9") > 0);
    }
}
