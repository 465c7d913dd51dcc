namespace _cyneTia.Helpers;

/// <summary>
/// Well-known folders of the valtaLin products.
/// </summary>
public static class AppPaths
{
    /// <summary>
    /// Gets the default install folder of a product under the local application data folder.
    /// </summary>
    /// <param name="isOnline">True for valtaLin (online), false for valtaLin Ghost (offline).</param>
    public static string GetProductDataFolder(bool isOnline)
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            isOnline ? "valtaLinSoftware" : "valtaLinGhost");
    }
}
