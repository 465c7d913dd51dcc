using System.Security.Cryptography;

namespace _cyneTia;

/// <summary>
/// SHA-256 hashes of files, as the manifests write them ("sha256:hex").
/// </summary>
public static class HashValidator
{
    private const string Sha256Prefix = "sha256:";

    /// <summary>
    /// Strips a leading "sha256:" from a manifest hash; other text is returned as given.
    /// </summary>
    public static string ParseHash(string hash)
    {
        if (hash != null && hash.StartsWith(Sha256Prefix, StringComparison.OrdinalIgnoreCase))
            return hash.Substring(Sha256Prefix.Length);
        return hash;
    }

    /// <summary>
    /// Computes the SHA-256 of a file as lower-case hex.
    /// </summary>
    public static string ComputeFileHash(string filePath)
    {
        using var sha256 = SHA256.Create();
        using var stream = File.OpenRead(filePath);
        return BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Checks a file against an expected hex hash, ignoring case.
    /// </summary>
    public static bool VerifyFileHash(string filePath, string expectedHash)
    {
        return string.Equals(ComputeFileHash(filePath), expectedHash, StringComparison.OrdinalIgnoreCase);
    }
}
