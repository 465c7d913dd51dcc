/*
 * Tests PatchApplier on the app.dat sample and its bsdiff patch from the test Data, and
 * SignatureValidator on package folders. The expected hashes come from the first file entry in
 * Data/update/version_manifest.json: Hash for the patched file and Patch.BaseHash for the old one.
 * Both carry a prefix, as the "sha256:" wrong hash below does, and the WithoutPrefix getters strip
 * it to compare with HashValidator.ComputeFileHash. Each test patches its own copy in a fresh temp
 * folder, so the file in Data never changes.
 */
using _cyneTia;

namespace cyneTia.Tests;

public class PatchAndSignatureTests
{
    /// <summary>
    /// Read once for the whole class.
    /// </summary>
    private static readonly ManifestFile AppDat =
        ManifestReader.ReadFromFile(TestSupport.DataPath("update", "version_manifest.json")).Files[0];

    private static string CopyOfOldFile()
    {
        string target = Path.Combine(TestSupport.NewTempDir(), "app.dat");
        File.Copy(TestSupport.DataPath("app.dat"), target);
        return target;
    }

    [Fact]
    public void ApplyPatchInPlace_BuildsTheNewFileFromABsdiffPatch()
    {
        string target = CopyOfOldFile();

        var result = PatchApplier.ApplyPatchInPlace(target, TestSupport.DataPath("update", "app.dat.patch"), AppDat.Patch.BaseHash, AppDat.Hash);

        Assert.True(result.Success, result.ErrorMessage);
        Assert.Equal(AppDat.GetHashWithoutPrefix(), HashValidator.ComputeFileHash(target));
        // In-place patching should leave no .patched file beside the target.
        Assert.False(File.Exists(target + ".patched"));
    }

    [Fact]
    public void ApplyPatchInPlace_RefusesAWrongBaseOrResultHash_AndLeavesTheFile()
    {
        string target = CopyOfOldFile();
        string patch = TestSupport.DataPath("update", "app.dat.patch");
        string wrongHash = "sha256:" + new string('0', 64);

        var wrongBase = PatchApplier.ApplyPatchInPlace(target, patch, wrongHash, AppDat.Hash);
        // Runs on the same file after the first call was refused.
        var wrongResult = PatchApplier.ApplyPatchInPlace(target, patch, AppDat.Patch.BaseHash, wrongHash);

        Assert.False(wrongBase.Success);
        Assert.Contains("Base file hash mismatch", wrongBase.ErrorMessage);
        Assert.False(wrongResult.Success);
        Assert.Contains("Hash mismatch after patching", wrongResult.ErrorMessage);
        // The file still hashes to the base after both refusals, so neither a base mismatch nor a
        // failed result check changes it.
        Assert.Equal(AppDat.Patch.GetBaseHashWithoutPrefix(), HashValidator.ComputeFileHash(target));
    }

    [Fact]
    public void ApplyPatch_RefusesAFileThatIsNotABsdiffPatch()
    {
        string target = CopyOfOldFile();

        // The unpatched app.dat is passed as the patch; the output file must not be created when
        // the patch can't be read.
        var result = PatchApplier.ApplyPatch(target, TestSupport.DataPath("app.dat"), target + ".out");

        Assert.False(result.Success);
        Assert.StartsWith("Patch application failed", result.ErrorMessage);
        Assert.False(File.Exists(target + ".out"));
    }

    [Fact]
    public void ValidateDirectory_PassesUnsignedProductFiles_AndFailsAnUnsignedGardaNiaFile()
    {
        string package = TestSupport.MakePackageFolder("2.0.0.0", "helper.dll");
        // Product files and helper.dll are unsigned, yet the folder passes.
        Assert.True(SignatureValidator.ValidateDirectory(package).allValid);

        // The same kind of unsigned text under this name makes the whole folder fail.
        File.WriteAllText(Path.Combine(package, "3wavesghost.exe"), "not signed");
        var (allValid, results) = SignatureValidator.ValidateDirectory(package);

        Assert.False(allValid);
        // results pairs each file path with its result; Single picks out the entry for
        // 3wavesghost.exe.
        var gardaNia = Assert.Single(results, r => Path.GetFileName(r.path) == "3wavesghost.exe").result;
        Assert.False(gardaNia.IsSigned);
    }
}
