using BsDiff;

namespace _cyneTia;

/// <summary>
/// Applies binary patches to files using BsDiff/bspatch.
/// </summary>
public class PatchApplier
{
    /// <summary>
    /// Result of patch application.
    /// </summary>
    public class PatchResult
    {
        public bool Success { get; set; }
        public string? ErrorMessage { get; set; }
        public string? OutputPath { get; set; }
        public string? OutputHash { get; set; }
    }

    /// <summary>
    /// Applies a binary patch to a file.
    /// </summary>
    /// <param name="originalFilePath">Path to the original file.</param>
    /// <param name="patchFilePath">Path to the .patch file.</param>
    /// <param name="outputFilePath">Path for the patched output.</param>
    /// <param name="expectedHash">Optional expected hash of the output file.</param>
    /// <returns>Patching result.</returns>
    public static PatchResult ApplyPatch(string originalFilePath, string patchFilePath, string outputFilePath, string? expectedHash = null)
    {
        var result = new PatchResult { OutputPath = outputFilePath };

        try
        {
            // Missing inputs are reported through the result rather than thrown.
            if (!File.Exists(originalFilePath))
            {
                result.ErrorMessage = $"Original file not found: {originalFilePath}";
                return result;
            }

            if (!File.Exists(patchFilePath))
            {
                result.ErrorMessage = $"Patch file not found: {patchFilePath}";
                return result;
            }

            // Ensure output directory exists
            string? outputDir = Path.GetDirectoryName(outputFilePath);
            if (!string.IsNullOrEmpty(outputDir) && !Directory.Exists(outputDir))
            {
                Directory.CreateDirectory(outputDir);
            }

            // Open the original file and create the output file
            using (var originalStream = File.OpenRead(originalFilePath))
            using (var outputStream = File.Create(outputFilePath))
            {
                // Apply the binary patch; each request gets its own patch stream
                BinaryPatch.Apply(originalStream, () => File.OpenRead(patchFilePath), outputStream);
            }

            // Verify output hash if provided
            if (!string.IsNullOrEmpty(expectedHash))
            {
                // Hashing happens after the using block, so the output stream is flushed and
                // closed.
                string computedHash = HashValidator.ComputeFileHash(outputFilePath);
                string expectedHashClean = HashValidator.ParseHash(expectedHash);

                if (!string.Equals(computedHash, expectedHashClean, StringComparison.OrdinalIgnoreCase))
                {
                    result.ErrorMessage = $"Hash mismatch after patching. Expected: {expectedHashClean}, Actual: {computedHash}";
                    try { File.Delete(outputFilePath); } catch { }
                    return result;
                }

                result.OutputHash = computedHash;
            }
            else
            {
                result.OutputHash = HashValidator.ComputeFileHash(outputFilePath);
            }

            result.Success = true;
            return result;
        }
        catch (Exception ex)
        {
            result.ErrorMessage = $"Patch application failed: {ex.Message}";
            // Partial output is removed on any exception. A failed delete is ignored so the
            // original error message is kept.
            try
            {
                if (File.Exists(outputFilePath))
                {
                    File.Delete(outputFilePath);
                }
            }
            catch { }
            return result;
        }
    }

    /// <summary>
    /// Applies a patch to a file in-place (safe replacement).
    /// </summary>
    /// <param name="targetFilePath">Path to the file to patch.</param>
    /// <param name="patchFilePath">Path to the .patch file.</param>
    /// <param name="expectedBaseHash">Expected hash of the base file before patching.</param>
    /// <param name="expectedOutputHash">Expected hash after patching.</param>
    /// <returns>Patching result.</returns>
    public static PatchResult ApplyPatchInPlace(string targetFilePath, string patchFilePath, string? expectedBaseHash, string? expectedOutputHash)
    {
        var result = new PatchResult { OutputPath = targetFilePath };

        try
        {
            // Verify base hash if provided
            if (!string.IsNullOrEmpty(expectedBaseHash))
            {
                // The base hash is checked before anything is written. On mismatch the target is
                // left exactly as it was.
                string currentBaseHash = HashValidator.ComputeFileHash(targetFilePath);
                string expectedBaseClean = HashValidator.ParseHash(expectedBaseHash);

                if (!string.Equals(currentBaseHash, expectedBaseClean, StringComparison.OrdinalIgnoreCase))
                {
                    result.ErrorMessage = $"Base file hash mismatch. Expected: {expectedBaseClean}, Actual: {currentBaseHash}. "
                        + "The installed file has been modified or this patch is not compatible.";
                    return result;
                }
            }

            // Create temp file for patching
            string tempPatchedFile = targetFilePath + ".patched";
            string backupPath = targetFilePath + ".backup";

            // The patch is written to a sibling .patched file and its output hash is checked
            // there, so the target is untouched until a verified result exists.
            var patchResult = ApplyPatch(targetFilePath, patchFilePath, tempPatchedFile, expectedOutputHash);

            // On failure ApplyPatch has already deleted the .patched output, and the original is
            // still in place.
            if (!patchResult.Success)
            {
                return patchResult;
            }

            // Backup the original
            if (File.Exists(backupPath))
                File.Delete(backupPath);

            // Between this move and the next, nothing exists at the target path. The catch block
            // restores the backup if the second move fails.
            File.Move(targetFilePath, backupPath);

            // Move patched file to target
            File.Move(tempPatchedFile, targetFilePath);

            // Delete backup (we're confident the patch succeeded)
            try { File.Delete(backupPath); } catch { }

            result.Success = true;
            result.OutputHash = patchResult.OutputHash;
            return result;
        }
        catch (Exception ex)
        {
            result.ErrorMessage = $"In-place patch failed: {ex.Message}";
            // Put the original back if it was moved aside, and drop the patched copy
            try
            {
                // The restore happens only when the target is missing, meaning the failure hit
                // between the two moves. If the patched file is already in place, it is kept.
                if (!File.Exists(targetFilePath) && File.Exists(targetFilePath + ".backup"))
                    File.Move(targetFilePath + ".backup", targetFilePath);
                // File.Delete does not throw for a missing file, so this is harmless when no
                // .patched copy exists.
                File.Delete(targetFilePath + ".patched");
            }
            catch { }
            return result;
        }
    }

    /// <summary>
    /// Checks if a file can be patched with the given base hash.
    /// </summary>
    /// <param name="filePath">File to check.</param>
    /// <param name="expectedBaseHash">Expected base hash.</param>
    /// <returns>True if file can be patched.</returns>
    public static bool CanApplyPatch(string filePath, string? expectedBaseHash)
    {
        if (!File.Exists(filePath))
            return false;

        // With no base hash, any existing file is accepted.
        if (string.IsNullOrEmpty(expectedBaseHash))
            return true;

        return HashValidator.VerifyFileHash(filePath, HashValidator.ParseHash(expectedBaseHash));
    }
}
