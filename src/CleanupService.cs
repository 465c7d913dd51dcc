using _cyneTia.Helpers;

namespace _cyneTia;

/// <summary>
/// Finds what earlier installations of the products left behind (product folders and shortcuts)
/// and removes it for the first-run setup wizard.
/// </summary>
public class CleanupService
{
    /// <summary>
    /// One thing found: Type is "Folder" or "Shortcut", Name the product, Description where it is.
    /// </summary>
    public class DetectedItem
    {
        public string Type { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool IsOnline { get; set; }
    }

    public class DetectionResult
    {
        public List<DetectedItem> Items { get; } = new List<DetectedItem>();
        public bool HasPreviousInstallation => Items.Count > 0;
        public bool HasUserProfiles { get; set; }
    }

    public event Action<string, int> OnProgressUpdate;
    public event Action<string> OnLogMessage;

    private DetectionResult _lastResult = new DetectionResult();

    /// <summary>
    /// Looks for the product folders (when they hold files) and the products' desktop and Start
    /// Menu shortcuts. The wizard's own registry settings are not counted.
    /// </summary>
    public Task<DetectionResult> DetectExistingInstallationsAsync()
    {
        return Task.Run(() =>
        {
            var result = new DetectionResult();
            foreach (bool isOnline in new[] { true, false })
            {
                string productName = isOnline ? "valtaLin" : "valtaLin Ghost";
                OnProgressUpdate?.Invoke($"Checking for {productName}...", isOnline ? 25 : 75);

                string folder = AppPaths.GetProductDataFolder(isOnline);
                if (Directory.Exists(folder) && Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Length > 0)
                {
                    result.Items.Add(new DetectedItem { Type = "Folder", Name = productName, Description = folder, IsOnline = isOnline });
                    // Profiles is the user data that UninstallApplication also keeps apart.
                    result.HasUserProfiles |= Directory.Exists(Path.Combine(folder, "Profiles"));
                }

                // Where ShortcutManager makes the products' shortcuts.
                string[] shortcuts =
                {
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), productName + ".lnk"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", productName, productName + ".lnk")
                };
                foreach (string shortcut in shortcuts.Where(File.Exists))
                {
                    result.Items.Add(new DetectedItem { Type = "Shortcut", Name = productName, Description = shortcut, IsOnline = isOnline });
                }
            }

            foreach (var item in result.Items)
            {
                OnLogMessage?.Invoke($"Found {item.Type.ToLowerInvariant()}: {item.Description}");
            }
            OnProgressUpdate?.Invoke("Scan complete.", 100);
            _lastResult = result;
            return result;
        });
    }

    /// <summary>
    /// Removes what the last detection found: a product folder (its contents except Profiles when
    /// preserveProfiles is set) with the product's registration, and the shortcuts.
    /// </summary>
    /// <returns>True when every item went.</returns>
    public Task<bool> PerformCleanupAsync(bool preserveProfiles)
    {
        return Task.Run(() =>
        {
            bool allRemoved = true;
            int done = 0;
            foreach (var item in _lastResult.Items)
            {
                OnProgressUpdate?.Invoke($"Removing {item.Description}...", done * 100 / _lastResult.Items.Count);
                bool removed;
                if (item.Type == "Folder")
                {
                    removed = RemoveProductFolder(item.Description, preserveProfiles);
                    VersionManager.UnregisterApplication(false, item.IsOnline);
                }
                else
                {
                    ShortcutManager.DeleteAllShortcuts(item.Name);
                    removed = !File.Exists(item.Description);
                }

                OnLogMessage?.Invoke((removed ? "Removed " : "Could not remove ") + $"{item.Type.ToLowerInvariant()}: {item.Description}");
                allRemoved &= removed;
                done++;
            }
            OnProgressUpdate?.Invoke("Cleanup complete.", 100);
            return allRemoved;
        });
    }

    private static bool RemoveProductFolder(string folder, bool preserveProfiles)
    {
        if (!preserveProfiles)
            return FileUtility.SafeDeleteDirectory(folder, true);

        bool removed = true;
        foreach (string file in Directory.GetFiles(folder))
        {
            removed &= FileUtility.SafeDeleteFile(file);
        }
        foreach (string dir in Directory.GetDirectories(folder))
        {
            if (!Path.GetFileName(dir).Equals("Profiles", StringComparison.OrdinalIgnoreCase))
                removed &= FileUtility.SafeDeleteDirectory(dir, true);
        }
        return removed;
    }
}
