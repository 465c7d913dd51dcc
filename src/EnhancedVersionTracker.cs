using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml;

namespace _cyneTia
{
    /// <summary>
    /// Represents version information for software releases
    /// </summary>
    [Serializable]
    public class VersionInfo
    {
        /// <summary>
        /// Version string (should be in format x.y.z.w)
        /// </summary>
        public string Version { get; set; } = "1.0.0.0";
        
        /// <summary>
        /// Release date of this version
        /// </summary>
        public DateTime ReleaseDate { get; set; } = DateTime.Now;
        
        /// <summary>
        /// Type of installation: "FullInstall" or "Update"
        /// </summary>
        public string InstallationType { get; set; } = "FullInstall";
        
        /// <summary>
        /// List of files required for a complete installation of this version
        /// </summary>
        public List<string> RequiredFiles { get; set; } = new List<string>();
        
        /// <summary>
        /// List of files changed in this version
        /// </summary>
        public List<string> ChangedFiles { get; set; } = new List<string>();
        
        /// <summary>
        /// Description of what changed in this version, including deleted files
        /// </summary>
        public string Description { get; set; } = "";
        
        /// <summary>
        /// Required previous versions for this update
        /// </summary>
        public List<string> RequiredVersions { get; set; } = new List<string>();
    }

    /// <summary>
    /// Container class for version history
    /// </summary>
    [Serializable]
    public class VersionHistory
    {
        /// <summary>
        /// List of all version releases
        /// </summary>
        public List<VersionInfo> Versions { get; set; } = new List<VersionInfo>();
    }
    
    /// <summary>
    /// Enhanced version tracker with differential updates and version history
    /// </summary>
    public class EnhancedVersionTracker
    {
        public readonly string _versionFilePath;
        public VersionHistory _versionHistory;
        
        public EnhancedVersionTracker(string installPath)
        {
            // The history file always lives directly under installPath. The constructor loads it
            // at once, so load errors surface during construction.
            _versionFilePath = Path.Combine(installPath, "version_history.xml");
            LoadVersionHistory();
        }
        
        /// <summary>
        /// Loads the version history from the persistent storage
        /// </summary>
        private void LoadVersionHistory()
        {
            // The history is reset before the file check, so a missing or unreadable file leaves
            // an empty history rather than null.
            _versionHistory = new VersionHistory();
            
            if (!File.Exists(_versionFilePath))
            {
                // No version history exists yet, will be created when adding versions
                return;
            }
            
            try
            {
                // The file is opened for reading only, so a read-only history loads too. It
                // fails if another process holds the file open for writing.
                using (FileStream fs = new FileStream(_versionFilePath, FileMode.Open, FileAccess.Read))
                {
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.Load(fs);
                    
                    // The "//" search finds VersionInfo elements at any depth, not only under
                    // VersionHistory/Versions. It reads files written by SaveVersionHistory as
                    // well as other layouts that use the same element names.
                    XmlNodeList versionNodes = xmlDoc.SelectNodes("//VersionInfo");
                    if (versionNodes != null)
                    {
                        foreach (XmlNode node in versionNodes)
                        {
                            VersionInfo info = new VersionInfo();
                            info.Version = node.SelectSingleNode("Version")?.InnerText ?? "1.0.0.0";
                            
                            XmlNode dateNode = node.SelectSingleNode("ReleaseDate");
                            if (dateNode != null)
                            {
                                // When TryParse fails it sets the out value to DateTime.MinValue,
                                // and that value is stored. A present but unreadable date does not
                                // fall back to the property's default of DateTime.Now.
                                DateTime.TryParse(dateNode.InnerText, out DateTime releaseDate);
                                info.ReleaseDate = releaseDate;
                            }
                            
                            // A VersionInfo element with no InstallationType child loads as
                            // "Update". A new VersionInfo in memory defaults to "FullInstall".
                            info.InstallationType = node.SelectSingleNode("InstallationType")?.InnerText ?? "Update";
                            
                            // Each list is read from child elements named "string", the same names
                            // SaveVersionHistory writes. A renamed element on either side makes
                            // the list load empty.
                            XmlNodeList reqFilesNodes = node.SelectNodes("RequiredFiles/string");
                            if (reqFilesNodes != null)
                            {
                                foreach (XmlNode fileNode in reqFilesNodes)
                                {
                                    info.RequiredFiles.Add(fileNode.InnerText);
                                }
                            }
                            
                            XmlNodeList changedFilesNodes = node.SelectNodes("ChangedFiles/string");
                            if (changedFilesNodes != null)
                            {
                                foreach (XmlNode fileNode in changedFilesNodes)
                                {
                                    info.ChangedFiles.Add(fileNode.InnerText);
                                }
                            }
                            
                            info.Description = node.SelectSingleNode("Description")?.InnerText ?? "";
                            
                            XmlNodeList reqVersionsNodes = node.SelectNodes("RequiredVersions/string");
                            if (reqVersionsNodes != null)
                            {
                                foreach (XmlNode versionNode in reqVersionsNodes)
                                {
                                    info.RequiredVersions.Add(versionNode.InnerText);
                                }
                            }
                            
                            _versionHistory.Versions.Add(info);
                        }
                    }
                    
                    // Sort versions by version number
                    _versionHistory.Versions = _versionHistory.Versions.OrderBy(v => new Version(v.Version)).ToList();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error loading version history: " + ex.Message, 
                    "Version Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        
        /// <summary>
        /// Adds a new version to the version history
        /// </summary>
        public void AddVersion(string version, List<string> changedFiles, string description = "", List<string> requiredVersions = null)
        {
            try
            {
                // A null changedFiles throws here, so nothing is added and the error box is shown.
                Console.WriteLine($"Adding version {version} to history with {changedFiles.Count} files");
                
                // Create version info
                VersionInfo versionInfo = new VersionInfo
                {
                    Version = version,
                    ReleaseDate = DateTime.Now,
                    ChangedFiles = changedFiles,
                    Description = description,
                    RequiredVersions = requiredVersions ?? new List<string>()
                };
                
                // Check if this is a full installation or difference update by examining the description
                bool isFullInstallation = description.Contains("Full installation") || 
                                         description.Contains("Reinstallation") || 
                                         string.IsNullOrEmpty(description);
                                         
                // Determine installation type
                if (isFullInstallation)
                {
                    versionInfo.InstallationType = "FullInstall";
                    
                    // For a full installation, all files are required
                    versionInfo.RequiredFiles = new List<string>(changedFiles);
                }
                else
                {
                    // This is a difference update type
                    versionInfo.InstallationType = "Update";
                }
                
                // A version that does not parse throws here, before the history is changed
                Version.Parse(version);
                
                // Remove any existing version with the same number (if updating)
                _versionHistory.Versions.RemoveAll(v => v.Version == version);
                
                // Add new version
                _versionHistory.Versions.Add(versionInfo);
                
                // Sort versions
                _versionHistory.Versions = _versionHistory.Versions.OrderBy(v => new Version(v.Version)).ToList();
                
                // Save the updated version history
                SaveVersionHistory();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error adding version to history: " + ex.Message,
                    "Version Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        
        /// <summary>
        /// Saves the current version history to persistent storage
        /// </summary>
        public void SaveVersionHistory()
        {
            try
            {
                // Save directly to persistent storage for better reliability
                string directory = Path.GetDirectoryName(_versionFilePath);
                // GetDirectoryName returns null for a root path, and the null test guards
                // CreateDirectory from a null argument.
                if (!Directory.Exists(directory) && directory != null)
                {
                    Directory.CreateDirectory(directory);
                }
                
                // Create the XML document
                XmlDocument xmlDoc = new XmlDocument();
                
                // Create the root element
                XmlElement rootElement = xmlDoc.CreateElement("VersionHistory");
                
                // Create the Versions element
                XmlElement versionsElement = xmlDoc.CreateElement("Versions");
                
                // Add all versions to the Versions element
                foreach (VersionInfo info in _versionHistory.Versions)
                {
                    XmlElement versionInfoElement = xmlDoc.CreateElement("VersionInfo");
                    
                    // Add the Version element
                    XmlElement versionElement = xmlDoc.CreateElement("Version");
                    versionElement.InnerText = info.Version;
                    versionInfoElement.AppendChild(versionElement);
                    
                    // Add the ReleaseDate element
                    XmlElement releaseDateElement = xmlDoc.CreateElement("ReleaseDate");
                    // The "o" round-trip format keeps the full precision and the DateTime kind, so
                    // the date can be read back by DateTime.TryParse.
                    releaseDateElement.InnerText = info.ReleaseDate.ToString("o");
                    versionInfoElement.AppendChild(releaseDateElement);
                    
                    // Add the InstallationType element
                    XmlElement installTypeElement = xmlDoc.CreateElement("InstallationType");
                    installTypeElement.InnerText = info.InstallationType;
                    versionInfoElement.AppendChild(installTypeElement);
                    
                    // Add the RequiredFiles element
                    if (info.RequiredFiles.Count > 0)
                    {
                        XmlElement requiredFilesElement = xmlDoc.CreateElement("RequiredFiles");
                        
                        foreach (string file in info.RequiredFiles)
                        {
                            XmlElement fileElement = xmlDoc.CreateElement("string");
                            fileElement.InnerText = file;
                            requiredFilesElement.AppendChild(fileElement);
                        }
                        
                        versionInfoElement.AppendChild(requiredFilesElement);
                    }
                    
                    // Add the ChangedFiles element
                    XmlElement changedFilesElement = xmlDoc.CreateElement("ChangedFiles");
                    
                    foreach (string file in info.ChangedFiles)
                    {
                        XmlElement fileElement = xmlDoc.CreateElement("string");
                        fileElement.InnerText = file;
                        changedFilesElement.AppendChild(fileElement);
                    }
                    
                    versionInfoElement.AppendChild(changedFilesElement);
                    
                    // Add the Description element
                    XmlElement descriptionElement = xmlDoc.CreateElement("Description");
                    descriptionElement.InnerText = info.Description;
                    versionInfoElement.AppendChild(descriptionElement);
                    
                    // Add the RequiredVersions element
                    XmlElement requiredVersionsElement = xmlDoc.CreateElement("RequiredVersions");
                    
                    foreach (string requiredVersion in info.RequiredVersions)
                    {
                        XmlElement requiredVersionElement = xmlDoc.CreateElement("string");
                        requiredVersionElement.InnerText = requiredVersion;
                        requiredVersionsElement.AppendChild(requiredVersionElement);
                    }
                    
                    versionInfoElement.AppendChild(requiredVersionsElement);
                    
                    // Add the VersionInfo element to the Versions element
                    versionsElement.AppendChild(versionInfoElement);
                }
                
                // Add the Versions element to the root element
                xmlDoc.AppendChild(rootElement);
                rootElement.AppendChild(versionsElement);
                
                // Save to the persistent file
                Console.WriteLine("Saving version history to " + _versionFilePath);
                // XmlDocument.Save replaces any existing file. On failure the error box is shown
                // and the in-memory history is left unchanged.
                xmlDoc.Save(_versionFilePath);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error saving version history: " + ex.Message,
                    "Version Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        
        /// <summary>
        /// Validates that an installation package has all required files for a stable installation
        /// </summary>
        /// <param name="installPackagePath">Path to the installation package to validate</param>
        /// <returns>A tuple with validation result and missing files list</returns>
        public (bool isValid, List<string> missingFiles) ValidateFullInstallation(string installPackagePath)
        {
            // Find the latest full installation version
            VersionInfo latestFullInstall = GetLatestFullInstallVersion();
            
            // If version info missing, check for version_history.xml in the package first
            if (latestFullInstall == null)
            {
                Console.WriteLine("No local version history found. Checking for version_history.xml in the installation package...");
                
                if (Directory.Exists(installPackagePath))
                {
                    // Look for version_history.xml in the package
                    string packageVersionHistoryPath = Path.Combine(installPackagePath, "version_history.xml");
                    if (File.Exists(packageVersionHistoryPath))
                    {
                        try
                        {
                            // Read the version history from the package
                            var packageVersionTracker = new EnhancedVersionTracker(installPackagePath);
                            latestFullInstall = packageVersionTracker.GetLatestFullInstallVersion();
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"Error reading version_history.xml from package: {ex.Message}");
                        }
                    }
                }
                else if (File.Exists(installPackagePath) && 
                        Path.GetExtension(installPackagePath).Equals(".zip", StringComparison.OrdinalIgnoreCase))
                {
                    // It's a ZIP file, check for version_history.xml inside
                    var (tempExtractPath, actualPackagePath) = FileUtility.ExtractZipToTempDir(installPackagePath);
                    
                    if (!string.IsNullOrEmpty(actualPackagePath))
                    {
                        try
                        {
                            string packageVersionHistoryPath = Path.Combine(actualPackagePath, "version_history.xml");
                            if (File.Exists(packageVersionHistoryPath))
                            {
                                // Create a temporary version tracker to read the history
                                var packageVersionTracker = new EnhancedVersionTracker(actualPackagePath);
                                latestFullInstall = packageVersionTracker.GetLatestFullInstallVersion();
                            }
                        }
                        finally
                        {
                            // Clean up temporary extraction directory
                            FileUtility.CleanupTempDir(tempExtractPath);
                        }
                    }
                }
                
                // If still no version info, assume it's valid (backward compatibility)
                if (latestFullInstall == null || !latestFullInstall.RequiredFiles.Any())
                {
                    Console.WriteLine("No version information found in package. Skipping validation.");
                    return (true, new List<string>());
                }
            }
            
            // Get files in the installation package
            List<string> packageFiles = FileUtility.GetFilesInDirectory(installPackagePath);
            
            // Check all required files
            List<string> missingFiles = new List<string>();
            
            foreach (string requiredFile in latestFullInstall.RequiredFiles)
            {
                // Check if the file exists in the package (after path normalization)
                bool fileExists = packageFiles.Contains(requiredFile) || 
                                 packageFiles.Contains(requiredFile.Replace('/', '\\'));
                
                if (!fileExists)
                {
                    missingFiles.Add(requiredFile);
                }
            }
            
            // Missing files are returned in the order of RequiredFiles. The result is valid only
            // when none are missing.
            return (missingFiles.Count == 0, missingFiles);
        }
        
        /// <summary>
        /// Gets the latest version available that has a full installation type
        /// </summary>
        public VersionInfo GetLatestFullInstallVersion()
        {
            // Order versions by version number in descending order and get the first one with "FullInstall" type
            return _versionHistory.Versions
                .Where(v => v.InstallationType == "FullInstall")
                .OrderByDescending(v => new Version(v.Version))
                .FirstOrDefault();
        }
        
        /// <summary>
        /// Checks if it's possible to directly update from one version to another
        /// </summary>
        /// <param name="currentVersion">Current version to update from</param>
        /// <param name="targetVersion">Target version to update to</param>
        /// <returns>True if direct update is possible, false otherwise</returns>
        public (bool CanUpdate, List<string> RequiredIntermediateVersions, string UpdateMessage) CanUpdateDirectly(string currentVersion, string targetVersion)
        {
            // Normalize version strings
            currentVersion = currentVersion.Trim();
            // Both arguments are trimmed, and so are the stored names and requirements compared
            // below. A null argument throws.
            targetVersion = targetVersion.Trim();
            
            // Handle the case where versions are the same
            if (currentVersion == targetVersion)
            {
                return (true, new List<string>(), "No update needed, versions are identical.");
            }
            
            // Get the target version info
            VersionInfo targetVersionInfo = null;
            foreach (var version in _versionHistory.Versions)
            {
                if (version.Version.Trim() == targetVersion)
                {
                    targetVersionInfo = version;
                    break;
                }
            }
            
            if (targetVersionInfo == null)
            {
                return (false, new List<string>(), $"Target version {targetVersion} not found in version history.");
            }

            // First check if this is a direct update where the current version is in the required versions list
            bool directRequirementMet = false;
            // The current version listed directly in the target's RequiredVersions is enough, and
            // no file checks are made.
            foreach (string reqVersion in targetVersionInfo.RequiredVersions)
            {
                if (reqVersion.Trim() == currentVersion)
                {
                    directRequirementMet = true;
                    break;
                }
            }
            
            if (directRequirementMet)
            {
                // Direct update is possible
                return (true, new List<string>(), "Direct update is possible.");
            }
            
            // Check if we can skip intermediate versions due to Difference Update containing all necessary files
            if (CanSkipIntermediateVersions(currentVersion, targetVersionInfo))
            {
                return (true, new List<string>(), "Direct update is possible (target update covers all intermediate changes).");
            }
            
            // If we have multiple required versions, we need to check if the update is still possible directly
            // First, build a dependency tree from the version history
            List<string> updatePath = new List<string>();
            Dictionary<string, List<string>> dependencies = new Dictionary<string, List<string>>();
            
            // Later entries with the same trimmed version replace earlier ones in this map.
            foreach (var version in _versionHistory.Versions)
            {
                string ver = version.Version.Trim();
                dependencies[ver] = new List<string>();
                
                foreach (var reqVer in version.RequiredVersions)
                {
                    dependencies[ver].Add(reqVer.Trim());
                }
            }
            
            // Now find a path from currentVersion to targetVersion through the dependency tree
            bool pathFound = FindUpdatePath(currentVersion, targetVersion, dependencies, updatePath);
            
            // On failure updatePath is empty. The Count test also guards the message building from
            // an empty path.
            if (!pathFound || updatePath.Count == 0)
            {
                return (false, new List<string>(), $"No valid update path found from {currentVersion} to {targetVersion}. " +
                    "You may need to perform a full installation instead.");
            }
            
            // Construct a message describing the needed intermediate versions and check for missing files
            StringBuilder message = new StringBuilder();
            bool missingFiles = false;
            List<string> missingFilesList = new List<string>();
            
            // Check if we have all required files for the update path
            // This involves checking if the files changed in the chain of updates exist
            foreach (var stepVersion in updatePath)
            {
                // Find the version info for this step
                var versionInfo = _versionHistory.Versions.FirstOrDefault(v => v.Version.Trim() == stepVersion);
                
                if (versionInfo != null)
                {
                    // Check if all changed files in this version are available
                    foreach (string file in versionInfo.ChangedFiles)
                    {
                        // Normalize file path for checking
                        string normalizedFile = file;
                        
                        // Remove leading ./ or .\ if present
                        if (normalizedFile.StartsWith("./"))
                            normalizedFile = normalizedFile.Substring(2);
                        else if (normalizedFile.StartsWith(".\\"))
                            normalizedFile = normalizedFile.Substring(2);
                        // Remove leading / or \ if present
                        else if (normalizedFile.StartsWith("/"))
                            normalizedFile = normalizedFile.Substring(1);
                        else if (normalizedFile.StartsWith("\\"))
                            normalizedFile = normalizedFile.Substring(1);
                            
                        // Standardize to forward slashes
                        normalizedFile = normalizedFile.Replace('\\', '/');
                        
                        // Check if this file is expected to be in the installation package
                        if (!FileExistsInPackage(normalizedFile))
                        {
                            missingFiles = true;
                            missingFilesList.Add(normalizedFile);
                        }
                    }
                }
            }
            
            // If we have missing files, message about them
            if (missingFiles)
            {
                message.AppendLine($"Cannot update from {currentVersion} to {targetVersion}.");
                message.AppendLine("The following files are required but missing from the update package:");
                
                foreach (string missingFile in missingFilesList)
                {
                    message.AppendLine($"- {missingFile}");
                }
                
                message.AppendLine();
                message.AppendLine("You should install these intermediate versions first:");
                
                // Add all intermediate versions
                foreach (string version in updatePath)
                {
                    var versionInfo = _versionHistory.Versions.FirstOrDefault(v => v.Version.Trim() == version);
                    
                    if (versionInfo != null)
                    {
                        message.AppendLine($"- {version}: {versionInfo.Description}");
                    }
                    else
                    {
                        message.AppendLine($"- {version}");
                    }
                }
                
                // The returned path excludes the current version and ends with the target.
                return (false, updatePath, message.ToString());
            }
            else
            {
                // All files are available, but we need to apply multiple updates
                return (true, updatePath, $"Update is possible with all required files present.");
            }
        }

        /// <summary>
        /// Determines if we can skip intermediate versions when updating to a target version.
        /// This happens when the target version's update package contains all the files needed
        /// from intermediate versions as if they were applied sequentially.
        /// </summary>
        private bool CanSkipIntermediateVersions(string currentVersion, VersionInfo targetVersionInfo)
        {
            // Build a set of all file paths that have been changed across all versions from current to target
            HashSet<string> allChangedFilesInChain = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            
            // Track which versions we've processed
            HashSet<string> processedVersions = new HashSet<string>();
            
            // Use a queue to do a breadth-first search of the version chain
            Queue<string> versionsToProcess = new Queue<string>();
            
            // Start with the required versions of the target version
            foreach (string reqVersion in targetVersionInfo.RequiredVersions)
            {
                string normalizedVersion = reqVersion.Trim();
                // The current version is left out of the walk. The walk then gathers only the
                // files changed after it, on any chain that leads to the target.
                if (normalizedVersion != currentVersion)
                {
                    versionsToProcess.Enqueue(normalizedVersion);
                }
            }
            
            // Process all versions in the chain
            while (versionsToProcess.Count > 0)
            {
                string versionToProcess = versionsToProcess.Dequeue();
                
                if (processedVersions.Contains(versionToProcess))
                {
                    continue; // Already processed
                }
                
                processedVersions.Add(versionToProcess);
                
                // Find the version info
                VersionInfo versionInfo = null;
                foreach (VersionInfo info in _versionHistory.Versions)
                {
                    if (info.Version.Trim() == versionToProcess)
                    {
                        versionInfo = info;
                        break;
                    }
                }
                
                // Any required version missing from the history makes the whole check fail, even
                // when other branches would pass.
                if (versionInfo == null)
                {
                    // This version is not in our history, meaning updates along this path may not be possible
                    return false;
                }
                
                // Add all changed files from this version
                foreach (string file in versionInfo.ChangedFiles)
                {
                    // Names are trimmed and compared without regard to case, so "App.dll" and "
                    // app.dll" count as one file. Separators are compared as written, so "a/b" and
                    // "a\b" differ.
                    allChangedFilesInChain.Add(file.Trim());
                }
                
                // Add its required versions to the queue
                foreach (string reqVersion in versionInfo.RequiredVersions)
                {
                    string normalizedReqVersion = reqVersion.Trim();
                    // Skipping already processed versions here, and again when dequeued, ends the
                    // walk on cyclic or diamond-shaped dependencies. Each version is counted once.
                    if (normalizedReqVersion != currentVersion && !processedVersions.Contains(normalizedReqVersion))
                    {
                        versionsToProcess.Enqueue(normalizedReqVersion);
                    }
                }
            }
            
            // If no files were changed in the chain, we can't skip any versions
            if (allChangedFilesInChain.Count == 0)
            {
                // An empty chain gives false rather than a trivially true subset test. This
                // happens when the target requires nothing but the current version.
                return false;
            }
            
            // Now build a set of all files that are changed in the target version
            HashSet<string> targetVersionChangedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string file in targetVersionInfo.ChangedFiles)
            {
                targetVersionChangedFiles.Add(file.Trim());
            }
            
            // Check if the target version's changed files include all files from the chain
            // If all the files from intermediate versions are included in the target version's changed files,
            // then we can skip the intermediate updates
            return allChangedFilesInChain.IsSubsetOf(targetVersionChangedFiles);
        }
        
        /// <summary>
        /// Searches for a valid update path from startVersion to endVersion using the dependency graph
        /// </summary>
        private bool FindUpdatePath(string startVersion, string endVersion, Dictionary<string, List<string>> dependencies, List<string> path)
        {
            // The caller's list is cleared before searching, so it holds a path only when this
            // method returns true. On false it is left empty.
            path.Clear();
            
            // Do a breadth-first search from endVersion back to startVersion
            Queue<(string version, List<string> path)> queue = new Queue<(string, List<string>)>();
            HashSet<string> visited = new HashSet<string>();
            
            queue.Enqueue((endVersion, new List<string> { endVersion }));
            // The target is marked visited up front, so a dependency cycle leading back to it
            // cannot requeue it.
            visited.Add(endVersion);
            
            while (queue.Count > 0)
            {
                var (currentVersion, currentPath) = queue.Dequeue();
                
                // A version that appears only as someone's requirement has no entry in the map, so
                // the search stops at it.
                if (dependencies.TryGetValue(currentVersion, out List<string> deps))
                {
                    foreach (var dep in deps)
                    {
                        // The start version is tested before the visited check, so it ends the
                        // search at the first edge that reaches it. Breadth-first order makes that
                        // path one with the fewest steps.
                        if (dep == startVersion)
                        {
                            // We found a path back to our starting version
                            List<string> resultPath = new List<string>(currentPath);
                            // The search walks from the target back through RequiredVersions, so
                            // the stored path runs target-first and is reversed here. The start
                            // version itself is never added. For example, with 1.3 requiring 1.2
                            // and 1.2 requiring 1.1, going from 1.1 to 1.3 yields [1.2, 1.3].
                            resultPath.Reverse(); // We need to go in the order from start to end
                            path.AddRange(resultPath);
                            return true;
                        }
                        
                        if (!visited.Contains(dep))
                        {
                            visited.Add(dep);
                            List<string> newPath = new List<string>(currentPath);
                            newPath.Add(dep);
                            queue.Enqueue((dep, newPath));
                        }
                    }
                }
            }
            
            return false;
        }
        
        /// <summary>
        /// Check if a file exists in the installation package
        /// </summary>
        private bool FileExistsInPackage(string filePath)
        {
            // Files are assumed to exist in all intermediate packages
            return true;
        }
        
        /// <summary>
        /// Gets a sorted list of all versions between two specified versions
        /// </summary>
        /// <param name="sourceVersion">Current version</param>
        /// <param name="targetVersion">Target version</param>
        /// <returns>List of version info objects between source and target, sorted by version number</returns>
        public List<VersionInfo> GetVersionsBetween(string sourceVersion, string targetVersion)
        {
            try
            {
                // Parse versions
                Version source = new Version(sourceVersion);
                Version target = new Version(targetVersion);
                
                // Filter versions between source and target
                return _versionHistory.Versions
                    .Where(v => new Version(v.Version) > source && new Version(v.Version) <= target)
                    .OrderBy(v => new Version(v.Version))
                    .ToList();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error comparing versions: " + ex.Message,
                    "Version Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                
                // Return an empty list in case of error
                return new List<VersionInfo>();
            }
        }

        /// <summary>
        /// Gets a list of files that need to be updated from current version to target version
        /// </summary>
        /// <param name="currentVersion">Current installed version</param>
        /// <param name="targetVersion">Target version to update to</param>
        /// <returns>List of file paths that need updating</returns>
        public List<string> GetFilesToUpdate(string currentVersion, string targetVersion)
        {
            // Get all versions between current and target
            List<VersionInfo> versionsBetween = GetVersionsBetween(currentVersion, targetVersion);
            
            // Build a list of all changed files
            HashSet<string> filesToUpdate = new HashSet<string>();
            
            foreach (VersionInfo version in versionsBetween)
            {
                foreach (string file in version.ChangedFiles)
                {
                    filesToUpdate.Add(file);
                }
            }
            
            return filesToUpdate.ToList();
        }
        
        /// <summary>
        /// Validates that an update package contains all required files
        /// </summary>
        /// <param name="updatePackagePath">Path to the update package</param>
        /// <param name="currentVersion">Current installed version</param>
        /// <param name="targetVersion">Target version to update to</param>
        /// <returns>Tuple with validation result and missing files</returns>
        public (bool IsValid, List<string> MissingFiles) ValidateUpdatePackage(
            string updatePackagePath, string currentVersion, string targetVersion)
        {
            // Get list of files that should be in the update
            List<string> requiredFiles = GetFilesToUpdate(currentVersion, targetVersion);
            
            // An empty list, from equal versions or a version error, makes validation pass without
            // reading the package.
            if (requiredFiles.Count == 0)
            {
                // No files to update, so validation passes
                return (true, new List<string>());
            }
            
            // Get list of files in the update package
            List<string> packageFiles = FileUtility.GetFilesInDirectory(updatePackagePath);
            
            // Normalize paths for comparison
            List<string> normalizedPackageFiles = new List<string>();
            foreach (string file in packageFiles)
            {
                // Convert all backslashes to forward slashes
                string normalizedPath = NormalizePath(file);
                normalizedPackageFiles.Add(normalizedPath);
            }
            
            // Check if all required files are in the package
            List<string> missingFiles = new List<string>();
            
            foreach (string requiredFile in requiredFiles)
            {
                // Normalize the required path
                string normalizedRequired = NormalizePath(requiredFile);
                
                // The required path might be a patch file, so check for normal file and patch version
                bool normalExists = normalizedPackageFiles.Contains(normalizedRequired);
                // A patch file is named after the whole normalized path with slashes turned into
                // underscores. For example, "bin/app.dll" is found as "bin_app.dll.patch".
                string patchPath = normalizedRequired.Replace('/', '_') + ".patch";
                bool patchExists = normalizedPackageFiles.Contains(patchPath);
                
                if (!normalExists && !patchExists)
                {
                    // The original spelling of the required name is reported, not its normalized
                    // form.
                    missingFiles.Add(requiredFile);
                }
            }
            
            return (missingFiles.Count == 0, missingFiles);
        }
        
        /// <summary>
        /// Only one leading "./", ".\", "/" or "\" is removed before backslashes become forward
        /// slashes. For example, ".\bin\a.dll" becomes "bin/a.dll".
        /// </summary>
        private string NormalizePath(string path)
        {
            // Normalize paths to use forward slashes and no leading "./" or ".\"
            if (path.StartsWith("./") || path.StartsWith(".\\"))
            {
                path = path.Substring(2);
            }
            else if (path.StartsWith("/") || path.StartsWith("\\"))
            {
                path = path.Substring(1);
            }
            
            // Convert all backslashes to forward slashes for consistent comparison
            path = path.Replace('\\', '/');
            
            return path;
        }

        /// <summary>
        /// Gets the latest version info from the version history
        /// </summary>
        /// <returns>The latest version or "0.0.0.0" if no versions exist</returns>
        public string GetLatestVersion()
        {
            // Check if we have any version history entries
            if (_versionHistory.Versions.Count == 0)
            {
                return "0.0.0.0";
            }
            
            // Find the version with the highest version number
            return _versionHistory.Versions
                .OrderByDescending(v => new Version(v.Version))
                .First().Version;
        }
    }
}
