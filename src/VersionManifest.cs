using System.Text.Json.Serialization;

namespace _cyneTia;

/// <summary>
/// Represents the version.json manifest file structure.
/// Used to identify release versions and distribute update packages.
/// </summary>
public class VersionManifest
{
    /// <summary>
    /// Version number (e.g., "2.0.0").
    /// </summary>
    [JsonPropertyName("version")]
    public string Version { get; set; }

    /// <summary>
    /// Full version string for display (e.g., "Build 5.1").
    /// </summary>
    [JsonPropertyName("fullVersion")]
    public string? FullVersion { get; set; }

    /// <summary>
    /// Gets the display version string.
    /// </summary>
    public string DisplayVersion => string.IsNullOrEmpty(FullVersion) ? Version : FullVersion;

    /// <summary>
    /// Release date (YYYY-MM-DD).
    /// </summary>
    [JsonPropertyName("releaseDate")]
    public string ReleaseDate { get; set; }

    /// <summary>
    /// Minimum compatible version for delta updates (e.g., "1.9.0").
    /// </summary>
    [JsonPropertyName("minimumBaseVersion")]
    public string MinimumBaseVersion { get; set; }

    /// <summary>
    /// Release notes or changelog summary.
    /// </summary>
    [JsonPropertyName("releaseNotes")]
    public string? ReleaseNotes { get; set; }

    /// <summary>
    /// Checks if this update is compatible with the current version.
    /// </summary>
    /// <param name="currentVersion">Current application version.</param>
    /// <returns>True if compatible, false if incompatible.</returns>
    public bool IsCompatibleWith(string currentVersion)
    {
        // A null or empty minimum places no lower bound, so every current version is accepted,
        // including an empty one.
        if (string.IsNullOrEmpty(MinimumBaseVersion))
            return true;

        // The current version goes first. A non-negative result means it is not below the minimum,
        // so a version equal to the minimum counts as compatible. Only versions comparing below it
        // are rejected.
        return VersionUtility.ComparePublicVersions(currentVersion, MinimumBaseVersion) >= 0;
    }

    /// <summary>
    /// List of file changes in this version.
    /// </summary>
    [JsonPropertyName("files")]
    public List<ManifestFile> Files { get; set; } = new();
}

/// <summary>
/// Represents a single file entry in the version manifest.
/// </summary>
public class ManifestFile
{
    /// <summary>
    /// Relative file path (forward slashes).
    /// Example: "application.exe" or "data/config.json"
    /// </summary>
    [JsonPropertyName("path")]
    public string Path { get; set; }

    /// <summary>
    /// SHA256 hash of the final expected file.
    /// Format: "sha256:hexstring"
    /// </summary>
    [JsonPropertyName("hash")]
    public string Hash { get; set; }

    /// <summary>
    /// File size in bytes (for validation).
    /// </summary>
    [JsonPropertyName("size")]
    public long Size { get; set; }

    /// <summary>
    /// True if this is a complete new file (not a patch).
    /// </summary>
    [JsonPropertyName("fullFile")]
    public bool FullFile { get; set; }

    /// <summary>
    /// Patch information (if this is a patched file).
    /// Null for full files.
    /// </summary>
    [JsonPropertyName("patch")]
    public PatchInfo? Patch { get; set; }

    /// <summary>
    /// True if this file should be deleted.
    /// </summary>
    [JsonPropertyName("delete")]
    public bool Delete { get; set; }

    /// <summary>
    /// Gets the hash value without the "sha256:" prefix.
    /// </summary>
    public string GetHashWithoutPrefix() => HashValidator.ParseHash(Hash);

    /// <summary>
    /// Checks if this file entry has patch information.
    /// </summary>
    public bool HasPatch => Patch != null && !string.IsNullOrEmpty(Patch.PatchFile);
}

/// <summary>
/// Patch information for binary patch files.
/// </summary>
public class PatchInfo
{
    /// <summary>
    /// SHA256 hash of the old file before patching.
    /// This is used to verify we're patching the correct version.
    /// Format: "sha256:hexstring"
    /// </summary>
    [JsonPropertyName("baseHash")]
    public string BaseHash { get; set; }

    /// <summary>
    /// Path within the update package to the .patch file.
    /// Example: "files/application.exe.patch"
    /// </summary>
    [JsonPropertyName("patchFile")]
    public string PatchFile { get; set; }

    /// <summary>
    /// Size of the patch file in bytes.
    /// </summary>
    [JsonPropertyName("patchSize")]
    public long PatchSize { get; set; }

    /// <summary>
    /// Gets the base hash value without the "sha256:" prefix.
    /// </summary>
    public string GetBaseHashWithoutPrefix() => HashValidator.ParseHash(BaseHash);
}
