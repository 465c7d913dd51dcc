using _cyneTia;

namespace cyneTia.Tests;

public class FileUtilityTests
{
    [Fact]
    public void CopyFiles_WithoutOverwrite_KeepsTheFilesAlreadyThere()
    {
        string source = TestSupport.MakePackageFolder("2.1.0.0", "readme.txt");
        string dest = TestSupport.MakePackageFolder("2.0.0.0");

        Assert.True(FileUtility.CopyFiles(source, dest, overwrite: false));

        Assert.Equal("product 2.0.0.0", File.ReadAllText(Path.Combine(dest, "valtaLinSoftware.exe")));
        Assert.True(File.Exists(Path.Combine(dest, "readme.txt")));
    }
}
