using System.Diagnostics;
using Microsoft.Win32;

namespace _cyneTia;

/// <summary>
/// Finds the versions of installed products and packages, and records installed products for the
/// system the way an installer does.
/// </summary>
public static class VersionManager
{
    private const string UninstallKeyPath = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\";

    public const string NotDetected = "1.0.0.0";

    // The same names as ConfigManager.GetProductExeName and GetProductDisplayName.
    private static string ProductExeName(bool isOnline) => isOnline ? "valtaLinSoftware.exe" : "valtaLinGhost.exe";

    private static string ProductDisplayName(bool isOnline) => isOnline ? "valtaLin" : "valtaLin Ghost";

    /// <summary>
    /// The newest version in the installation's version_history.xml, else the file version of the
    /// product exe, else "1.0.0.0".
    /// </summary>
    public static string DetectInstalledVersion(string installPath, bool isOnline)
    {
        if (File.Exists(Path.Combine(installPath, "version_history.xml")))
        {
            string latest = new EnhancedVersionTracker(installPath).GetLatestVersion();
            if (latest != "0.0.0.0")
                return latest;
        }
        return GetFileVersion(Path.Combine(installPath, ProductExeName(isOnline))) ?? NotDetected;
    }

    /// <summary>
    /// Detects the version a package (folder or .zip) holds: the manifest's version, else the
    /// newest entry of its version history (with installationType, the newest entry of that type
    /// newer than currentVersion), else the file version of a product exe. "1.0.0.0" when none
    /// tells.
    /// </summary>
    public static string DetectPackageVersion(string packagePath, string installationType, string currentVersion)
    {
        string tempDir = null;
        try
        {
            string sourceDir = packagePath;
            if (File.Exists(packagePath) && Path.GetExtension(packagePath).Equals(".zip", StringComparison.OrdinalIgnoreCase))
            {
                (tempDir, sourceDir) = FileUtility.ExtractZipToTempDir(packagePath);
            }
            if (string.IsNullOrEmpty(sourceDir) || !Directory.Exists(sourceDir))
                return NotDetected;

            string manifestPath = Path.Combine(sourceDir, "version_manifest.json");
            if (File.Exists(manifestPath))
            {
                string manifestVersion = ManifestReader.ReadFromFile(manifestPath).Version;
                if (!string.IsNullOrEmpty(manifestVersion))
                    return manifestVersion;
            }

            if (File.Exists(Path.Combine(sourceDir, "version_history.xml")))
            {
                // The history is loaded sorted by version, so the last match is the newest.
                VersionInfo newest = new EnhancedVersionTracker(sourceDir)._versionHistory.Versions.LastOrDefault(v =>
                    installationType == null ||
                    (v.InstallationType == installationType &&
                     (string.IsNullOrEmpty(currentVersion) || VersionUtility.ComparePublicVersions(v.Version, currentVersion) > 0)));
                if (newest != null)
                    return newest.Version;
            }

            return GetFileVersion(Path.Combine(sourceDir, ProductExeName(true)))
                ?? GetFileVersion(Path.Combine(sourceDir, ProductExeName(false)))
                ?? NotDetected;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error detecting package version: {ex.Message}");
            return NotDetected;
        }
        finally
        {
            FileUtility.CleanupTempDir(tempDir);
        }
    }

    /// <summary>
    /// Records the installed product in the current user's Uninstall key.
    /// </summary>
    public static void RegisterApplication(string installPath, string version, bool isOnlineMode)
    {
        try
        {
            using RegistryKey key = Registry.CurrentUser.CreateSubKey(UninstallKeyPath + ProductDisplayName(isOnlineMode));
            key.SetValue("DisplayName", ProductDisplayName(isOnlineMode));
            key.SetValue("DisplayVersion", version ?? "");
            key.SetValue("InstallLocation", installPath);
            key.SetValue("Publisher", "GardaNia");
            key.SetValue("DisplayIcon", Path.Combine(installPath, ProductExeName(isOnlineMode)));
            Console.WriteLine($"Registered {ProductDisplayName(isOnlineMode)} {version} at {installPath}");
        }
        catch (Exception ex)
        {
            Console.WriteLine("Failed to register application: " + ex.Message);
        }
    }

    /// <summary>
    /// Removes the product's Uninstall key; with removeUserData also the manager's own settings key.
    /// </summary>
    public static void UnregisterApplication(bool removeUserData, bool isOnlineMode)
    {
        try
        {
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKeyPath + ProductDisplayName(isOnlineMode), false);
            if (removeUserData)
            {
                // The key ConfigManager.WriteRegistrySettings keeps.
                Registry.CurrentUser.DeleteSubKeyTree(ConfigManager.RegistryKeyPath, false);
            }
            Console.WriteLine($"Unregistered {ProductDisplayName(isOnlineMode)}");
        }
        catch (Exception ex)
        {
            Console.WriteLine("Failed to unregister application: " + ex.Message);
        }
    }

    private static string GetFileVersion(string exePath)
    {
        try
        {
            if (File.Exists(exePath))
            {
                string fileVersion = FileVersionInfo.GetVersionInfo(exePath).FileVersion;
                if (!string.IsNullOrEmpty(fileVersion))
                    return fileVersion;
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Could not read the file version of {exePath}: {ex.Message}");
        }
        return null;
    }
}
