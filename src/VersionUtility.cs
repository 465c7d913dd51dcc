namespace _cyneTia;

/// <summary>
/// Compares the public, dotted version numbers of the products.
/// </summary>
public static class VersionUtility
{
    /// <summary>
    /// Compares dotted numeric versions part by part; a missing part counts as 0, so "2.1" equals
    /// "2.1.0.0". Returns a negative number, zero or a positive number, like CompareTo.
    /// </summary>
    public static int ComparePublicVersions(string a, string b)
    {
        string[] partsA = (a ?? "").Split('.');
        string[] partsB = (b ?? "").Split('.');
        for (int i = 0; i < Math.Max(partsA.Length, partsB.Length); i++)
        {
            int.TryParse(i < partsA.Length ? partsA[i] : "0", out int partA);
            int.TryParse(i < partsB.Length ? partsB[i] : "0", out int partB);
            if (partA != partB)
                return partA.CompareTo(partB);
        }
        return 0;
    }
}
