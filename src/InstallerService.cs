/*
 * Installs, updates, reverts and uninstalls an application inside one install folder, and reports
 * status through a progress event and a log event. Installation runs three stages: it prepares a
 * source folder (extracting a zip into a temp folder when needed), validates that folder
 * (including code signatures), then copies files, creates shortcuts, registers the application and
 * records version history. Updates choose their files by comparing two versions in the tracked
 * history, back up only those files, then patch or copy each one; manifest updates follow the same
 * steps driven by a manifest's file list and hash checks. Backups sit under a Backups subfolder
 * with names of the form version_timestamp, and the listing, revert and delete methods all parse
 * that naming. _currentVersion and _versionTracker are shared state that install, update and
 * revert rewrite, so SetCurrentVersion should be called before an update or revert reads the
 * installed version.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace _cyneTia
{
    /// <summary>
    /// One instance serves one install folder and one executable name. Every operation resolves its
    /// paths against _installPath and asks the user for decisions through message boxes raised
    /// inside the operation. A caller therefore gets only a bool or a value back, plus the event
    /// traffic raised while the operation runs.
    /// </summary>
    public class InstallerService
    {
        /// <summary>
        /// Log message severity levels for progress reporting
        /// </summary>
        public enum LogLevel
        {
            Info,       // General progress information
            Detail,     // File-level details (copying, removing specific files)
            Warning,    // Non-critical warnings
            Error,      // Errors and failures
            Success     // Successful completion messages
        }

        /// <summary>
        /// Set only by the constructors. Backups, version history, the executable lookup and
        /// uninstall deletion are all rooted here.
        /// </summary>
        private string _installPath;
        /// <summary>
        /// SetExecutableName falls back to this value when given null. The default does not contain
        /// the online marker, so it selects offline mode.
        /// </summary>
        private string _executableName = "valtaLinGhost.exe"; // Default executable name
        /// <summary>
        /// Null until SetCurrentVersion runs or ValidateInstallationPackage detects a package
        /// version. A completed update, revert or manifest update also overwrites it. It prefixes
        /// backup folder names and is the "from" version for update-path checks, so an unset value
        /// produces folder names that begin with an underscore.
        /// </summary>
        private string _currentVersion;
        /// <summary>
        /// Null when the install folder did not exist at construction. ValidateInstallationPackage
        /// may point it at the package folder instead of the install folder. PerformInstallation,
        /// PerformUpdate and RevertToVersion each replace it, so any in-memory edits that were not
        /// saved are lost at those points.
        /// </summary>
        private EnhancedVersionTracker _versionTracker; // Declare as non-readonly so we can reassign it
        
        // Track if this is online mode (valtaLinSoftware) or offline mode (valtaLinGhost)
        private bool _isOnlineMode = false;
        
        // Progress update delegate
        public delegate void ProgressUpdateHandler(string status, int progress);
        /// <summary>
        /// Carries a status text and a value from 0 to 100. It is raised both on the caller's
        /// thread and from inside Task.Run bodies, so UI subscribers must marshal to the UI thread
        /// themselves.
        /// </summary>
        public event ProgressUpdateHandler OnProgressUpdate;

        // Log message delegate
        public delegate void LogMessageHandler(string message, LogLevel level);
        /// <summary>
        /// Raised from worker threads during file copying, update and revert, for the same reason
        /// as the progress event. Handlers must not assume they run on the UI thread.
        /// </summary>
        public event LogMessageHandler OnLogMessage;

        /// <summary>
        /// Leaves the default executable name, and therefore offline mode, in place. The tracker is
        /// created only if the folder already exists; otherwise it stays null until an install or
        /// update assigns it.
        /// </summary>
        public InstallerService(string installPath)
        {
            _installPath = installPath;
            
            // Initialize the version tracker
            InitializeVersionTracker();
        }
        
        /// <summary>
        /// Goes through SetExecutableName so that the online flag is derived from the given name
        /// rather than from the default.
        /// </summary>
        public InstallerService(string installPath, string executableName)
        {
            _installPath = installPath;
            SetExecutableName(executableName);
            
            // Initialize the version tracker
            InitializeVersionTracker();
        }
        
        /// <summary>
        /// Sets the executable name for launching
        /// </summary>
        public void SetExecutableName(string executableName)
        {
            // A null name becomes the default. The online check is an ordinal, case-sensitive
            // substring test, so a name whose marker differs only in case is treated as offline.
            _executableName = executableName ?? "valtaLinGhost.exe";
            
            // Check if this is the online version (valtaLinSoftware) or offline version (valtaLinGhost)
            _isOnlineMode = _executableName.Contains("valtaLinSoftware");
        }
        
        /// <summary>
        /// Gets whether this installer is for the online version
        /// </summary>
        public bool IsOnlineMode => _isOnlineMode;

        /// <summary>
        /// Initialize the version tracker with the current installation path
        /// </summary>
        private void InitializeVersionTracker()
        {
            // Only initialize if installPath is valid to avoid unnecessary operations
            if (!string.IsNullOrEmpty(_installPath) && Directory.Exists(_installPath))
            {
                // Loads whatever history the install folder holds. The update and revert paths
                // call this method again to discard in-memory merges and reread the state on disk.
                _versionTracker = new EnhancedVersionTracker(_installPath);
            }
        }

        public void SetCurrentVersion(string version)
        {
            // Stored without validation. An empty or non-numeric value still flows into backup
            // folder names and into the tracker's update-path checks.
            _currentVersion = version;
        }

        public bool IsApplicationInstalled()
        {
            // Check for the main executable
            string exePath = Path.Combine(_installPath, _executableName);
            
            // Installed means only that the executable file exists in the install folder. The
            // other files and the registration are not checked, so a partly copied folder that
            // contains the executable counts as installed.
            return File.Exists(exePath);
        }

        /// <summary>
        /// Gets a list of available versions that can be reverted to
        /// </summary>
        public List<string> GetAvailableBackupVersions()
        {
            // Collects distinct version strings in the order the directory listing yields them.
            // Only the Backups branch removes duplicates; the legacy branch adds every match.
            List<string> versions = new List<string>();
            try
            {
                string backupDir = Path.Combine(_installPath, "Backups");
                Console.WriteLine("Looking for backups in: " + backupDir);
                
                // The legacy folder is consulted only when Backups is missing entirely. An
                // existing but empty Backups folder yields an empty list without a fallback.
                if (Directory.Exists(backupDir))
                {
                    // Backup folders are named in format: version_timestamp
                    string[] backupFolders = Directory.GetDirectories(backupDir);
                    Console.WriteLine($"Found {backupFolders.Length} directories in backup folder");
                    
                    foreach (string folder in backupFolders)
                    {
                        string folderName = Path.GetFileName(folder);
                        Console.WriteLine($"Checking directory: {folderName}");
                        
                        string version = "";
                        
                        // Check if the folder name contains an underscore (version_timestamp format)
                        if (folderName.Contains("_"))
                        {
                            // Keeps the text before the first underscore. For example,
                            // "2.1.0_PR_yyyyMMdd_HHmm" and "2.1.0_yyyyMMdd_HHmmss" both yield
                            // "2.1.0", so regular and pre-revert backups of one version collapse
                            // into a single entry here.
                            version = folderName.Split('_')[0];
                            Console.WriteLine($"Extracted version: {version}");
                            
                            // Only include if it's not already in the list
                            if (!versions.Contains(version))
                            {
                                versions.Add(version);
                            }
                        }
                        else
                        {
                            Console.WriteLine($"Directory name does not contain underscore: {folderName}");
                        }
                    }
                }
                else
                {
                    Console.WriteLine("Backup directory does not exist");
                    
                    // As a fallback, try the old location
                    string appFilesDir = Path.Combine(_installPath, "Application Files");
                    Console.WriteLine("Checking legacy directory: " + appFilesDir);
                    
                    if (Directory.Exists(appFilesDir))
                    {
                        var legacyVersionDirs = Directory.GetDirectories(appFilesDir);
                        Console.WriteLine($"Found {legacyVersionDirs.Length} directories in Application Files folder");
                        
                        foreach (var versionDir in legacyVersionDirs)
                        {
                            string dirName = Path.GetFileName(versionDir);
                            Console.WriteLine($"Checking directory: {dirName}");
                            
                            // Convert directory name (valtaLinGhost_1_3_0_0) to version (1.3.0.0)
                            if (dirName.StartsWith("valtaLinGhost_"))
                            {
                                // Replace strips every occurrence of the prefix and turns every
                                // remaining underscore into a dot. The result is not checked to be
                                // numeric.
                                string version = dirName.Replace("valtaLinGhost_", "").Replace("_", ".");
                                Console.WriteLine($"Extracted version: {version}");
                                versions.Add(version);
                            }
                        }
                    }
                    else
                    {
                        Console.WriteLine("Legacy Application Files directory does not exist either");
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are swallowed, so the caller receives whatever versions were collected
                // before the failure, possibly none.
                Console.WriteLine($"Error getting backup versions: {ex.Message}");
                Console.WriteLine($"Stack trace: {ex.StackTrace}");
            }
            
            Console.WriteLine($"Total versions found: {versions.Count}");
            // An empty list means no backups, a missing folder, or an error. Callers cannot tell
            // these cases apart.
            return versions;
        }

        /// <summary>
        /// Gets a list of valid backup versions, filtering out empty backups and formatting them properly
        /// </summary>
        /// <param name="includePreRevert">Include pre-revert backup snapshots in the list</param>
        /// <returns>A list of key-value pairs where key is backup folder name and value is display name</returns>
        public List<KeyValuePair<string, string>> GetValidBackupVersions(bool includePreRevert = true)
        {
            // Each key is the exact backup folder name, which RevertToVersion and DeleteBackup
            // accept directly; each value is the display text. The method returns early when
            // Backups is missing, because the fallback versions from the legacy folder have no
            // matching backup folders.
            List<KeyValuePair<string, string>> validBackups = new List<KeyValuePair<string, string>>();
            
            // Versions from the legacy Application Files folder have no backup folder to list
            if (!Directory.Exists(Path.Combine(_installPath, "Backups")))
                return validBackups;
            
            // Each folder's text before its first underscore equals exactly one listed version, so
            // every qualifying folder is added once. Results are grouped by version in the order
            // GetAvailableBackupVersions returned them.
            foreach (var version in GetAvailableBackupVersions())
            {
                foreach (var folder in Directory.GetDirectories(Path.Combine(_installPath, "Backups")))
                {
                    string folderName = Path.GetFileName(folder);
                    // Matching on version plus underscore keeps "1.2" from claiming a folder named
                    // "1.20_...".
                    if (folderName.StartsWith(version + "_"))
                    {
                        // Check if this is a pre-revert snapshot (contains "_PR_" or "_prerevert_")
                        bool isPreRevert = folderName.Contains("_PR_") || folderName.Contains("_prerevert_");
                        
                        // Skip pre-revert snapshots if not requested
                        if (isPreRevert && !includePreRevert)
                        {
                            // With includePreRevert false, only regular version_timestamp backups
                            // remain in the list.
                            continue;
                        }
                        
                        // Only include non-empty backup folders
                        if (Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Length > 0)
                        {
                            // Extract version and timestamp for better display
                            string displayName = version;
                            // This point is reached only for folders that hold at least one file
                            // at any depth. Empty backup folders are never offered. The display
                            // name stays as the bare version unless the timestamp below parses.
                            try
                            {
                                // Parse the folderName to extract version and timestamp
                                // Format could be: version_yyyyMMdd_HHmmss or version_PR_yyyyMMdd_HHmm
                                string versionPart = folderName.Substring(version.Length + 1);
                                
                                // Check for pre-revert pattern specifically
                                // Handle both old and new formats:
                                // - Old format: {version}_prerevert_yyyyMMdd_HHmmss
                                // - New format: {version}_PR_yyyyMMdd_HHmm
                                isPreRevert = versionPart.StartsWith("PR_") || folderName.Contains("_prerevert_");
                                
                                // isPreRevert is recomputed from the remainder after the version.
                                // In the new format the leading "PR_" is cut off with
                                // Substring(3), so only the date and time are left.
                                if (isPreRevert && versionPart.StartsWith("PR_"))
                                {
                                    // Remove the "PR_" prefix for parsing
                                    versionPart = versionPart.Substring(3);
                                }
                                else if (isPreRevert)
                                {
                                    // Handle old format pre-revert (backward compatibility)
                                    // versionPart starts after the version's underscore
                                    int preRevertIndex = versionPart.IndexOf("prerevert_");
                                    // The old format is located by searching the remainder. If
                                    // "prerevert_" is not found, versionPart is left untouched and
                                    // the parse below will normally fail, keeping the bare
                                    // version.
                                    if (preRevertIndex >= 0)
                                    {
                                        // Skipping the marker's 10 characters leaves a remainder
                                        // starting at the date. For "prerevert_yyyyMMdd_HHmmss",
                                        // the index is 0 and the new start is 10.
                                        versionPart = versionPart.Substring(preRevertIndex + 10); // Length of "prerevert_"
                                    }
                                }
                                
                                // Now handle the timestamp part (supports both _HHmmss and _HHmm formats)
                                if (versionPart.Length >= 11 && versionPart.Contains("_"))
                                {
                                    // The remainder must be at least 11 characters and contain an
                                    // underscore. The new format "yyyyMMdd_HHmm" is 13 characters:
                                    // Substring(0,8) takes the date, the underscore sits at index
                                    // 8, and Substring(9) takes the 4-digit time. The regular
                                    // format "yyyyMMdd_HHmmss" yields a 6-digit time instead.
                                    string datePart = versionPart.Substring(0, 8);  // yyyyMMdd
                                    string timePart = versionPart.Substring(9);     // HHmmss or HHmm
                                    
                                    // Normalize time part to 6 digits (HHmmss) if it's 4 digits (HHmm)
                                    if (timePart.Length == 4)
                                    {
                                        // A 4-digit HHmm becomes HHmm00, so both folder formats
                                        // parse against the single pattern "yyyyMMdd HHmmss".
                                        timePart = timePart + "00"; // Add seconds as 00
                                    }
                                    
                                    // Only process if we have at least 4 digits (HHmm or more)
                                    if (timePart.Length >= 4)
                                    {
                                        DateTime timestamp;
                                        // The invariant culture keeps parsing independent of the
                                        // user's locale. A failed parse leaves the bare version as
                                        // the display name without throwing.
                                        if (DateTime.TryParseExact(datePart + " " + timePart, 
                                            "yyyyMMdd HHmmss", 
                                            System.Globalization.CultureInfo.InvariantCulture, 
                                            System.Globalization.DateTimeStyles.None, out timestamp))
                                        {
                                            // The date and time are formatted with the current
                                            // culture, so month names and the AM/PM marker follow
                                            // the user's locale.
                                            string formattedDate = timestamp.ToString("MMM d, yyyy");
                                            string formattedTime = timestamp.ToString("h:mm tt");
                                            
                                            if (isPreRevert)
                                            {
                                                displayName = $"{version} - Pre-revert: {formattedDate}, {formattedTime}";
                                            }
                                            else
                                            {
                                                displayName = $"{version} - {formattedDate}, {formattedTime}";
                                            }
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // Substring can throw for remainders that are too short. The
                                // folder is still listed, just with the bare version as its name.
                                Console.WriteLine($"Error formatting version timestamp: {ex.Message}");
                                // Keep the original display name if there's an error
                            }
                            
                            // Reached for every non-empty matching folder, whether or not its
                            // timestamp was formatted.
                            validBackups.Add(new KeyValuePair<string, string>(folderName, displayName));
                        }
                    }
                }
            }
            
            return validBackups;
        }

        /// <summary>
        /// Pipeline: prepare a source folder, validate it, then perform the copy, with each stage
        /// run on a worker thread. Any stage's failure returns false after a progress reset to 0.
        /// Users see message boxes from the failing stage itself, and this method adds its own box
        /// only for unexpected exceptions.
        /// </summary>
        public async Task<bool> InstallApplication(string packagePath, bool createDesktopShortcut, bool createStartMenuShortcut)
        {
            // Captured before any file moves, because once the copy starts the executable exists
            // and every install would look like a reinstall. It decides whether a backup is made
            // and how the history entry is labelled.
            bool isReinstall = IsApplicationInstalled();
            string tempDir = null;
            try
            {
                UpdateProgress("Preparing installation...", 10);
                // Message boxes inside the preparation step are shown from this worker thread.
                var sourceInfo = await Task.Run(() => PrepareInstallationSourceEx(packagePath));
                // A null source means the preparation step has already told the user why it
                // failed.
                if (sourceInfo.sourceDir == null)
                {
                    UpdateProgress("Installation preparation failed.", 0);
                    return false;
                }
                // From here on, the finally block removes the extraction folder after success or
                // failure.
                tempDir = sourceInfo.tempToCleanUp;
                // Validation may replace _currentVersion with the detected package version and may
                // repoint _versionTracker. PerformInstallation depends on both.
                bool validated = await Task.Run(() => ValidateInstallationPackage(sourceInfo.sourceDir));
                if (!validated)
                {
                    UpdateProgress("Installation validation failed.", 0);
                    return false;
                }
                // The isReinstall value captured above is passed on, rather than rechecked after
                // validation.
                bool success = await Task.Run(() => PerformInstallation(sourceInfo.sourceDir, isReinstall, createDesktopShortcut, createStartMenuShortcut));
                if (!success)
                {
                    UpdateProgress("Installation failed.", 0);
                    return false;
                }
                // The success message overrides whatever progress text the last stage set.
                UpdateProgress("Installation completed successfully!", 100);
                return true;
            }
            catch (Exception ex)
            {
                // Catches only exceptions that escape the stages, which already catch their own
                // errors.
                MessageBox.Show($"Installation error: {ex.Message}", "Installation Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                UpdateProgress("Installation failed.", 0);
                return false;
            }
            finally
            {
                // Runs for every exit path. tempDir is still null when the source was a plain
                // folder or when preparation failed.
                FileUtility.CleanupTempDir(tempDir);
            }
        }

        /// <summary>
        /// Prepares the installation source directory from ZIP or folder, returning both source and temp dirs for cleanup.
        /// </summary>
        private (string sourceDir, string tempToCleanUp) PrepareInstallationSourceEx(string packagePath)
        {
            // Returns the folder to install from, plus a temp folder the caller must delete. The
            // temp path is returned even on failure paths after extraction, so a caller can clean
            // it up; it is null for folder sources.
            string tempDir = null;
            string sourceDir = null;
            try
            {
                // A folder source is used in place, with no copy made.
                if (Directory.Exists(packagePath))
                {
                    sourceDir = packagePath;
                }
                else if (File.Exists(packagePath) && Path.GetExtension(packagePath).Equals(".zip", StringComparison.OrdinalIgnoreCase))
                {
                    UpdateProgress("Extracting installation package...", 15);
                    // The extraction yields two paths: the temp root to delete later, and the
                    // folder to install from. An empty second value means extraction failed.
                    var (tempExtractDir, extractedDir) = FileUtility.ExtractZipToTempDir(packagePath);
                    tempDir = tempExtractDir;
                    if (string.IsNullOrEmpty(extractedDir))
                        return (null, tempDir);
                    sourceDir = extractedDir;
                }
                else
                {
                    MessageBox.Show("The specified installation package is not valid.", "Installation Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return (null, null);
                }
                // Both sides are normalized with GetFullPath, stripped of trailing backslashes and
                // compared case-insensitively. For example, "C:\App\" and "c:\app" count as the
                // same folder, which blocks copying an installation onto itself.
                if (Path.GetFullPath(sourceDir).TrimEnd('\\').Equals(Path.GetFullPath(_installPath).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                {
                    MessageBox.Show("The source and destination folders cannot be the same.", "Installation Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return (null, tempDir);
                }
                return (sourceDir, tempDir);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error preparing installation source: {ex.Message}", "Installation Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return (null, tempDir);
            }
        }

        /// <summary>
        /// Prepares the installation source directory from ZIP or folder (legacy: caller handles cleanup).
        /// </summary>
        private string PrepareInstallationSource(string packagePath)
        {
            // Makes the same source decision as PrepareInstallationSourceEx but returns only the
            // source path. On its failure paths after extraction it removes the temp folder
            // itself.
            string tempDir = null;
            try
            {
                string sourceDir;
                if (Directory.Exists(packagePath))
                {
                    sourceDir = packagePath;
                }
                else if (File.Exists(packagePath) && Path.GetExtension(packagePath).Equals(".zip", StringComparison.OrdinalIgnoreCase))
                {
                    UpdateProgress("Extracting installation package...", 15);
                    var (tempExtractDir, extractedDir) = FileUtility.ExtractZipToTempDir(packagePath);
                    tempDir = tempExtractDir;
                    if (string.IsNullOrEmpty(extractedDir))
                        return null;
                    sourceDir = extractedDir;
                }
                else
                {
                    MessageBox.Show("The specified installation package is not valid.", "Installation Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return null;
                }
                if (Path.GetFullPath(sourceDir).TrimEnd('\\').Equals(Path.GetFullPath(_installPath).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                {
                    MessageBox.Show("The source and destination folders cannot be the same.", "Installation Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    // Removes the extracted copy before reporting failure.
                    FileUtility.CleanupTempDir(tempDir);
                    return null;
                }
                return sourceDir;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error preparing installation source: {ex.Message}", "Installation Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                FileUtility.CleanupTempDir(tempDir);
                return null;
            }
        }

        /// <summary>
        /// Validates the installation package contents
        /// </summary>
        private bool ValidateInstallationPackage(string sourceDir)
        {
            // Returns true only after three checks: tracker compatibility (the user may override a
            // failure), version detection, and code signatures (a failing critical file cannot be
            // overridden). It also has side effects: it may set _currentVersion and repoint
            // _versionTracker for PerformInstallation.
            try
            {
                UpdateProgress("Validating installation package...", 20);
                
                // Make sure we have a valid version tracker
                if (_versionTracker == null && IsApplicationInstalled())
                {
                    // Covers an install folder that was created after construction.
                    // InitializeVersionTracker only acts if the folder exists.
                    InitializeVersionTracker();
                }
                
                // Only create a new tracker if we don't have one, and we're not upgrading an existing installation
                if (_versionTracker == null || !IsApplicationInstalled())
                {
                    string versionHistoryPath = Path.Combine(sourceDir, "version_history.xml");
                    if (File.Exists(versionHistoryPath))
                    {
                        // For a fresh install, the compatibility check below runs against the
                        // package's own version history. The tracker keeps pointing at the package
                        // folder until PerformInstallation replaces it.
                        _versionTracker = new EnhancedVersionTracker(sourceDir);
                    }
                }
                
                // Use VersionManager to detect the package version, but prioritize the current installed version if detected version
                // is not significantly different (avoids downgrades from metadata issues)
                string detectedVersion = VersionManager.DetectPackageVersion(sourceDir, null, null);
                        
                // The detected package version replaces the stored one only when detection
                // produced a real value. PerformInstallation then registers and records the
                // package version rather than the old one.
                if (!string.IsNullOrEmpty(detectedVersion) && detectedVersion != VersionManager.NotDetected)
                {
                    _currentVersion = detectedVersion;
                }
                
                // Validate manifest compatibility for updates
                if (_versionTracker != null)
                {
                    // Skipped entirely when no tracker could be built, for example a fresh install
                    // from a package without version_history.xml.
                    var compatResult = _versionTracker.ValidateFullInstallation(sourceDir);
                    if (!compatResult.isValid)
                    {
                        // Lists at most 10 files. With 13 missing, the dialog shows the first 10
                        // and then "... and 3 more files".
                        string missingFiles = string.Join("\n", compatResult.missingFiles.Count > 10
                            ? compatResult.missingFiles.GetRange(0, 10) : compatResult.missingFiles);
                        if (compatResult.missingFiles.Count > 10)
                            missingFiles += $"\n... and {compatResult.missingFiles.Count - 10} more files";

                        var result = MessageBox.Show(
                            $"The installation package is missing {compatResult.missingFiles.Count} required files:\n\n{missingFiles}\n\nDo you want to continue anyway?",
                            "Installation Warning", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);

                        // Only an explicit Yes continues; No or closing the dialog aborts the
                        // install.
                        if (result != DialogResult.Yes)
                            return false;
                    }
                }
                
                // Verify code signatures - this is CRITICAL for security
                UpdateProgress("Validating code signatures...", 25);
                Log("Checking code signatures...", LogLevel.Info);
                
                var (allValid, results) = SignatureValidator.ValidateDirectory(sourceDir, true);
                
                // When the directory-wide result fails, only the fixed critical list decides the
                // outcome.
                if (!allValid)
                {
                    // Check if critical GardaNia executables have signature issues
                    var signatureErrors = new System.Text.StringBuilder();
                    // Counts failing files from the critical list only. Files outside the list
                    // that failed the signature check do not block installation and are not
                    // logged.
                    int unsignedCount = 0;
                    int invalidCount = 0;
                    
                    // CRITICAL: ALL GardaNia executables MUST be signed
                    string[] criticalFiles = { "3wavesghost.exe", "3wavessoftware.exe", "3wavescppdll.dll", "cynetia.exe" };
                    
                    foreach (var (file, validation) in results)
                    {
                        // The name is lower-cased with the invariant culture, so a file named
                        // "Setup.EXE" compares as "setup.exe" against the lowercase list.
                        string fileName = Path.GetFileName(file).ToLowerInvariant();
                        bool isCriticalFile = Array.Exists(criticalFiles, f => f == fileName);
                        
                        if (isCriticalFile)
                        {
                            // An unsigned critical file counts as unsigned. A signed one counts as
                            // invalid when its signature fails or the publisher-specific flag is
                            // not set.
                            if (!validation.IsSigned)
                            {
                                unsignedCount++;
                                Log("Unsigned GardaNia file: " + Path.GetFileName(file), LogLevel.Warning);
                            }
                            else if (!validation.IsValid || !validation.IsGardaNiaSigned)
                            {
                                invalidCount++;
                                Log("Invalid signature on GardaNia file: " + Path.GetFileName(file) + " - " + validation.ErrorMessage, LogLevel.Warning);
                            }
                        }
                    }
                    
                    // Block installation if ANY GardaNia file is unsigned or has invalid signature
                    // This prevents users from being tricked into installing malicious software
                    if (unsignedCount > 0 || invalidCount > 0)
                    {
                        // The dialog text names only the categories that actually occurred.
                        if (unsignedCount > 0)
                        {
                            signatureErrors.AppendLine($"{unsignedCount} GardaNia file(s) are not signed.");
                        }
                        if (invalidCount > 0)
                        {
                            signatureErrors.AppendLine($"{invalidCount} GardaNia file(s) have invalid signatures.");
                        }
                        
                        // This dialog offers no override: after it, the method returns false.
                        MessageBox.Show(
                            $"Code signature validation failed:\n\n{signatureErrors}\n" +
                            $"This package cannot be installed because it may not be from GardaNia.\n\n" +
                            $"Please download an official signed package.",
                            "Signature Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        
                        Log($"Installation blocked due to signature issues.", LogLevel.Error);
                        return false;
                    }
                    else
                    {
                        // Reached when the directory-wide check failed but every failure was
                        // outside the critical list.
                        Log("All GardaNia code signatures validated successfully.", LogLevel.Success);
                    }
                }
                else
                {
                    Log("All GardaNia code signatures validated successfully.", LogLevel.Success);
                }
                
                // Reaching here means the compatibility check passed or was overridden and the
                // signature check passed.
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error validating installation package: {ex.Message}", "Validation Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        /// <summary>
        /// Performs the actual installation file copy operation
        /// </summary>
        private bool PerformInstallation(string sourceDir, bool isReinstall, bool createDesktopShortcut, bool createStartMenuShortcut)
        {
            // Order matters here. Backup happens before any copy, the copy before shortcuts and
            // registration, and version history is recorded last. A backup failure stops the
            // install before files change, but a failure after the copy starts leaves a partly
            // updated folder.
            try
            {
                Log("Starting installation...", LogLevel.Info);
                
                // Ensure installation directory exists.
                if (!Directory.Exists(_installPath))
                {
                    Log($"Creating directory: {_installPath}", LogLevel.Detail);
                    // Needed for a first install. The backup branch below only runs for
                    // reinstalls, where the folder already exists.
                    Directory.CreateDirectory(_installPath);
                }

                // Store a backup if this is a reinstall.
                // The installed version names it: _currentVersion already holds the package's.
                string installedVersion = isReinstall ? VersionManager.DetectInstalledVersion(_installPath, _isOnlineMode) : null;
                if (isReinstall)
                {
                    UpdateProgress("Creating backup of current installation...", 25);
                    Log("Backing up current version...", LogLevel.Info);
                    // The name is installedVersion_yyyyMMdd_HHmmss in local time. This is the
                    // regular backup form that GetAvailableBackupVersions and RevertToVersion
                    // parse by splitting at the first underscore.
                    string backupPath = Path.Combine(Path.Combine(_installPath, "Backups"), $"{installedVersion}_{DateTime.Now:yyyyMMdd_HHmmss}");
                    Log($"Backup location: {backupPath}", LogLevel.Detail);
                    // Passes null as the file list, whereas the update path passes an explicit
                    // list of relative paths.
                    if (!FileUtility.CreateBackup(_installPath, backupPath, null))
                    {
                        Log("Backup failed; the installation was stopped.", LogLevel.Error);
                        return false;
                    }
                    Log("Backup created successfully.", LogLevel.Success);
                }

                // Copy files from source to install directory.
                UpdateProgress("Installing application files...", 30);
                // Used only for the log line. The copy helper reports its own progress.
                int totalFiles = Directory.GetFiles(sourceDir, "*", SearchOption.AllDirectories).Length;
                Log($"Copying {totalFiles} files...", LogLevel.Info);

                // Check if this is a direct package (files at root) or a package with "Application Files" folder
                if (Directory.Exists(Path.Combine(sourceDir, "Application Files")))
                {
                    // Legacy package structure with "Application Files" folder
                    Log("Detected legacy package structure.", LogLevel.Detail);
                    
                    // Copy root files (excluding hidden files and special files) to installation root.
                    foreach (var file in Directory.GetFiles(sourceDir))
                    {
                        // Dotfiles and the listed instruction and manifest files are not copied to
                        // the root. Only files at the package root are handled here; root
                        // subfolders other than "Application Files" are not copied in this branch.
                        string fileName = Path.GetFileName(file);
                        if (!fileName.StartsWith(".") && 
                            fileName != "update.manifest" && 
                            fileName != "Installation Instructions.txt" && 
                            fileName != "Update Instructions.txt")
                        {
                            File.Copy(file, Path.Combine(_installPath, fileName), true);
                            Log($"  Copied: {fileName}", LogLevel.Detail);
                        }
                    }
                    
                    // Copy contents of "Application Files" with progress
                    UpdateProgress("Copying application files...", 40);
                    // The callback maps the reported progress onto the 40-80 band. A reported
                    // value of 100 lands at 80, where shortcut creation begins.
                    FileUtility.CopyFiles(Path.Combine(sourceDir, "Application Files"), Path.Combine(_installPath, "Application Files"), true,
                        (file, progress) =>
                        {
                            UpdateProgress($"Copying: {file}", 40 + (int)(progress * 0.4));
                            Log($"  Copied: {file}", LogLevel.Detail);
                        }, showFailureMessages: true);
                }
                else
                {
                    // Direct package structure - copy all files directly to install directory
                    FileUtility.CopyFiles(sourceDir, _installPath, true,
                        (file, progress) => {
                            // The flat layout uses the 30-80 band instead. A reported value of 100
                            // again lands at 80.
                            UpdateProgress($"Copying: {file}", 30 + (int)(progress * 0.5));
                            Log($"  Copied: {file}", LogLevel.Detail);
                        }, showFailureMessages: true);
                }
                
                Log("File copy completed.", LogLevel.Success);

                // Create shortcuts if requested.
                if (createDesktopShortcut || createStartMenuShortcut)
                {
                    UpdateProgress("Creating shortcuts...", 80);
                    // The shortcut label is chosen by a case-insensitive "Ghost" test on the
                    // executable name. This is independent of the online flag, which is set by a
                    // different case-sensitive test.
                    bool isGhost = _executableName.Contains("Ghost", StringComparison.OrdinalIgnoreCase);
                    string shortcutName = isGhost ? "valtaLin Ghost" : "valtaLin";
                    
                    if (createDesktopShortcut)
                    {
                        Log($"Creating desktop shortcut for {shortcutName}...", LogLevel.Info);
                        ShortcutManager.CreateDesktopShortcut(_installPath, _executableName, shortcutName, isGhost);
                        Log("Desktop shortcut created.", LogLevel.Success);
                    }
                    
                    if (createStartMenuShortcut)
                    {
                        Log($"Creating Start Menu shortcut for {shortcutName}...", LogLevel.Info);
                        ShortcutManager.CreateStartMenuShortcut(_installPath, _executableName, shortcutName, isGhost);
                        Log("Start Menu shortcut created.", LogLevel.Success);
                    }
                }

                // Register installation with proper executable name.
                UpdateProgress("Registering application...", 90);
                Log("Registering application in system...", LogLevel.Info);
                // Registers _currentVersion. After validation, that is the detected package
                // version when detection succeeded, otherwise whatever SetCurrentVersion stored.
                VersionManager.RegisterApplication(_installPath, _currentVersion, isOnlineMode: _isOnlineMode);
                Log("Application registered.", LogLevel.Success);

                // Create version history file if needed.
                UpdateProgress("Updating version history...", 95);
                try
                {
                    // Initialize version tracker to track the installation
                    Log("Updating version history...", LogLevel.Info);
                    // Built after the copy, so it reads any version_history.xml the package
                    // brought into the install folder. This replaces a tracker that validation may
                    // have pointed at the package.
                    _versionTracker = new EnhancedVersionTracker(_installPath);
                    
                    var fileList = FileUtility.GetFilesInDirectory(_installPath);
                    string installType = isReinstall ? "Reinstallation" : "Full installation";
                    
                    // A reinstall lists the version it replaced, so the version tracker knows this is
                    // based on the previous version
                    List<string> basedOn = null;
                    if (isReinstall)
                    {
                        // A reinstall records the version it replaced as its base. For a first
                        // install, basedOn stays null.
                        basedOn = new List<string> { installedVersion };
                    }
                    
                    // Failures here are downgraded to warnings and do not fail the install.
                    _versionTracker.AddVersion(_currentVersion, fileList, installType, basedOn);
                    Log($"Version history updated with {fileList.Count} files.", LogLevel.Detail);
                }
                catch (Exception ex)
                {
                    // Non-critical, so just log the exception
                    Log($"Warning: Could not update version history: {ex.Message}", LogLevel.Warning);
                }
                
                // Create manual install detection file
                File.WriteAllText(Path.Combine(_installPath, ".manual_install"), $"Installed on {DateTime.Now}");

                // The success path reports 100 here, and InstallApplication reports 100 again with
                // its own message.
                UpdateProgress("Installation complete!", 100);
                Log("Installation completed successfully!", LogLevel.Success);
                return true;
            }
            catch (Exception ex)
            {
                // Any exception after the backup lands here, including one from writing the marker
                // file. The files already copied stay in place.
                Log($"Installation failed: {ex.Message}", LogLevel.Error);
                MessageBox.Show($"Installation failed: {ex.Message}", "Installation Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        /// <summary>
        /// Sequence: require an installed executable, reload history from disk, detect the target
        /// version, load the package history and check signatures, check the update path, check for
        /// missing files, list the files to change, confirm with the user, then apply on a worker
        /// thread. Each dialog can end the update with false.
        /// </summary>
        public async Task<bool> UpdateApplication(string updatePackagePath)
        {
            try
            {
                // An update needs an existing executable. The reload below depends on the install
                // folder existing.
                if (!IsApplicationInstalled())
                {
                    MessageBox.Show("The application is not installed. Please install it first.", "Update Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }

                // Start from the version history on disk, so a refused update leaves nothing behind
                InitializeVersionTracker();

                // The update path and file selection below use _currentVersion, so it must hold
                // the installed version by this point.
                UpdateProgress("Preparing to update...", 10);
                
                Console.WriteLine("Current version before update: " + _currentVersion);
                
                // Detect target version from the update package
                string targetVersion = VersionManager.DetectPackageVersion(updatePackagePath, "Update", _currentVersion);
                
                // If version detection fails, try a second time without passing the current version
                if (string.IsNullOrEmpty(targetVersion) || targetVersion == VersionManager.NotDetected)
                {
                    // The second attempt drops the "Update" and current-version hints passed to
                    // the first detection call.
                    targetVersion = VersionManager.DetectPackageVersion(updatePackagePath, null, null);
                    
                    // If still not detected, ask the user whether to continue
                    if (string.IsNullOrEmpty(targetVersion) || targetVersion == VersionManager.NotDetected)
                    {
                        // Answering Yes continues with a target that may be empty or the
                        // not-detected value. The checks below then run with that value.
                        if (MessageBox.Show("Could not detect the version of the update package. Continue anyway?", 
                            "Version Detection Failed", 
                            MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                        {
                            return false;
                        }
                    }
                }
                
                Console.WriteLine("Detected target version: " + targetVersion);
                
                // Check if the package contains version history
                // Look for version_history.xml and extract version details into memory rather than modifying the actual file
                EnhancedVersionTracker packageTracker = null;
                string tempExtractedDir = null;
                string packageDir = null;
                
                try
                {
                    // This extraction only reads history and checks signatures. Its temp folder is
                    // deleted in the finally block, and PerformUpdate extracts the zip again.
                    if (File.Exists(updatePackagePath) && 
                            Path.GetExtension(updatePackagePath).Equals(".zip", StringComparison.OrdinalIgnoreCase))
                    {
                        // Extract the zip to a temporary location
                        var (extractTempDir, extractedDir) = FileUtility.ExtractZipToTempDir(updatePackagePath);
                        tempExtractedDir = extractTempDir;
                        packageDir = extractedDir;
                        
                        if (!string.IsNullOrEmpty(extractedDir))
                        {
                                // The package history is loaded only into memory; the package's
                                // files are not modified.
                                packageTracker = new EnhancedVersionTracker(extractedDir);
                        }
                    }
                    else if (Directory.Exists(updatePackagePath))
                    {
                        // It's a direct folder
                        packageDir = updatePackagePath;
                            packageTracker = new EnhancedVersionTracker(updatePackagePath);
                    }
                    
                    // Verify code signatures, as the installation does: a GardaNia file that is not
                    // properly signed blocks the update
                    if (packageDir != null && !SignatureValidator.ValidateDirectory(packageDir, true).allValid)
                    {
                        // Here any failure in the directory-wide signature check blocks the
                        // update. Installation uses a narrower rule that checks only a fixed
                        // critical list.
                        Log("Update blocked due to signature issues.", LogLevel.Error);
                        MessageBox.Show("Code signature validation failed: a GardaNia file in this package is not properly signed.\n\n" +
                            "Please download an official signed package.", "Signature Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return false;
                    }
                    
                    // If we found version info in the package, merge it into our version tracker
                    if (packageTracker != null && packageTracker._versionHistory.Versions.Count > 0)
                    {
                        // First, check if the target version is in the package
                        VersionInfo targetVersionInfo = packageTracker._versionHistory.Versions
                                .FirstOrDefault(v => v.Version.Trim() == targetVersion);
                            
                            // Only the target version's entry is merged, and only if the local
                            // history lacks it. The list is then re-sorted by System.Version,
                            // which throws on a non-numeric version string; the catch below
                            // reports that as a warning and the update continues.
                            if (targetVersionInfo != null)
                            {
                            // Add this to our version tracker
                            Console.WriteLine($"Found target version information in package: {targetVersionInfo.Description}");
                            
                            // If we don't have this version in our tracker, add it
                            if (!_versionTracker._versionHistory.Versions.Any(v => v.Version.Trim() == targetVersion))
                            {
                                _versionTracker._versionHistory.Versions.Add(targetVersionInfo);
                                // Update the list to maintain sort order
                                _versionTracker._versionHistory.Versions = 
                                    _versionTracker._versionHistory.Versions.OrderBy(v => new Version(v.Version)).ToList();
                                Console.WriteLine("Added target version info to local version history");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Failures in this block never stop the update, with one exception: the
                    // signature check returns false from inside it before this catch is reached.
                    Console.WriteLine($"Warning: Error loading version information from update package: {ex.Message}");
                }
                finally
                {
                    // Clean up temporary extracted directory
                    if (!string.IsNullOrEmpty(tempExtractedDir))
                    {
                        // Removes the extraction made above. PerformUpdate extracts the package
                        // again.
                        FileUtility.CleanupTempDir(tempExtractedDir);
                    }
                }
                
                // Check if direct update is possible
                var (canDirectUpdate, chain, errorMsg) = _versionTracker.CanUpdateDirectly(_currentVersion, targetVersion);
                
                // chain and errorMsg come from the tracker and feed the missing-file grouping
                // below.
                if (!canDirectUpdate)
                {
                    // If direct update is not possible, inform the user
                    var result = MessageBox.Show(
                        $"{errorMsg}\n\nDo you want to cancel the update?", 
                        "Update Path Warning", 
                        MessageBoxButtons.YesNo, 
                        MessageBoxIcon.Warning);
                    
                    // The question asks whether to cancel. Yes or closing the dialog aborts, and
                    // only No continues.
                    if (result != DialogResult.No)
                    {
                        return false;
                    }
                }
                
                // Validate that the update package contains all files from the direct update path
                var (isValid, missingFiles) = _versionTracker.ValidateUpdatePackage(
                        updatePackagePath, _currentVersion, targetVersion);
                
                // Missing files are grouped by the version that introduced them, so the user can
                // see which intermediate versions the package lacks.
                if (!isValid)
                {
                    // Show detailed warning about missing files with version info
                    var fileDetails = new Dictionary<string, List<string>>();
                    var message = new StringBuilder();
                    
                    // Create a comprehensive list of required versions
                    List<string> allRequiredVersions = new List<string>();
                    
                    // Add update chain versions if available
                    if (chain != null && chain.Count > 0)
                    {
                        // This assignment shares the chain list itself, so the Add below also
                        // appends the target to chain.
                        allRequiredVersions = chain;
                    }
                    
                    // Also add target version if it's not already in the list
                    if (!allRequiredVersions.Contains(targetVersion))
                    {
                        allRequiredVersions.Add(targetVersion);
                    }
                    
                    // Process each missing file to determine the version it's from
                    foreach (var missingFile in missingFiles)
                    {
                        // Each missing file is assigned to the first version in chain order whose
                        // changed or required files contain it. It is listed under that version
                        // only.
                        bool foundVersionMatch = false;
                        
                        // Check each version in the update chain
                        foreach (var version in allRequiredVersions)
                        {
                            // Get the version info to check which files it contains
                            VersionInfo versionInfo = _versionTracker._versionHistory.Versions.FirstOrDefault(v => v.Version.Trim() == version);
                            
                            // If this version's changelist includes the missing file, add it under this version
                            if (versionInfo != null && (versionInfo.ChangedFiles.Contains(missingFile) || 
                                                       versionInfo.RequiredFiles.Contains(missingFile)))
                            {
                                if (!fileDetails.ContainsKey(version))
                                {
                                    fileDetails[version] = new List<string>();
                                }
                                fileDetails[version].Add(missingFile);
                                foundVersionMatch = true;
                                break;
                            }
                        }
                        
                        // If no version match was found, it's likely from an unknown version
                        if (!foundVersionMatch)
                        {
                            // Files that no version in the path claims are collected under
                            // "Unknown".
                            if (!fileDetails.ContainsKey("Unknown"))
                            {
                                fileDetails["Unknown"] = new List<string>();
                            }
                            fileDetails["Unknown"].Add(missingFile);
                        }
                    }
                    
                    // Build a detailed message showing files by version
                    message.AppendLine("The update package is missing files required for this update:");
                    message.AppendLine();
                    
                    foreach (var versionGroup in fileDetails)
                    {
                        string versionNum = versionGroup.Key;
                        List<string> files = versionGroup.Value;
                        
                        message.AppendLine($"Files from version {versionNum}:");
                        // Shows at most 5 files per group. A group of 8 shows 5 lines followed by
                        // "And 3 more files...".
                        int filesToShow = Math.Min(files.Count, 5); // Show at most 5 files per version
                        
                        for (int i = 0; i < filesToShow; i++)
                        {
                            message.AppendLine($"  - {files[i]}");
                        }
                        
                        if (files.Count > 5)
                        {
                            message.AppendLine($"  - And {files.Count - 5} more files...");
                        }
                        
                        message.AppendLine();
                    }
                    
                    message.AppendLine("Do you want to cancel the update?");
                    
                    var result = MessageBox.Show(
                        message.ToString(), 
                        "Missing Files", 
                        MessageBoxButtons.YesNo, 
                        MessageBoxIcon.Warning);
                    
                    // The same inverted question as above applies: only No continues.
                    if (result != DialogResult.No)
                    {
                        return false;
                    }
                }
                
                // Get the list of files to update based on version change
                List<string> filesToUpdate = _versionTracker.GetFilesToUpdate(_currentVersion, targetVersion);
                
                // An empty or null list ends the update with false, after an information box.
                // PerformUpdate therefore never runs with zero files, and its progress division
                // cannot divide by zero.
                if (filesToUpdate == null || filesToUpdate.Count == 0)
                {
                    MessageBox.Show("No files need to be updated for this version change.", "No Update Required", 
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return false;
                }
                
                // Show file list and confirm
                var fileList = new StringBuilder();
                fileList.AppendLine($"Updating from {_currentVersion} to {targetVersion}:\nFiles to be updated:");
                
                // The confirmation lists at most 10 files. With 14, it shows 10 and then "... and
                // 4 more files".
                foreach (var file in filesToUpdate.Take(10))
                {
                    fileList.AppendLine($"- {file}");
                }
                
                if (filesToUpdate.Count > 10)
                {
                    fileList.AppendLine($"... and {filesToUpdate.Count - 10} more files");
                }
                
                // Cancel or closing the dialog aborts the update before anything on disk changes.
                if (MessageBox.Show(fileList.ToString(), "Update Details", 
                    MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK)
                {
                    return false;
                }

                // Now perform the update in the background
                bool updateSuccess = await Task.Run(() =>
                {
                    // Runs on a worker thread, so the message box below and every progress and log
                    // event raised from PerformUpdate come from that thread.
                    try
                    {
                        // Close any running application instance
                        CloseRunningApplication();
                        
                        // Perform the update with targeted files
                        return PerformUpdate(updatePackagePath, targetVersion, filesToUpdate);
                    }
                    catch (Exception ex)
                    {
                        // Show error message
                        MessageBox.Show($"Update failed during execution: {ex.Message}", "Update Error", 
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                        
                        return false;
                    }
                });

                // The outcome is PerformUpdate's return value, or false if the worker body threw.
                if (updateSuccess)
                {
                    UpdateProgress("Update completed successfully!", 100);
                    return true;
                }
                else
                {
                    UpdateProgress("Update failed.", 0);
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Reached for exceptions outside the worker body, such as from the version-path or
                // file-list calls.
                MessageBox.Show($"Update error: {ex.Message}", "Update Failed", 
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                UpdateProgress("Update failed.", 0);
                return false;
            }
        }

        /// <summary>
        /// Order: back up the affected files and the history file, obtain a source folder, patch or
        /// copy each listed file, then refresh history, registration and the tracker. A backup
        /// failure stops the update before any file changes. Individual files that are skipped are
        /// only logged and do not make the result false.
        /// </summary>
        private bool PerformUpdate(string updatePackagePath, string targetVersion, List<string> filesToUpdate)
        {
            try
            {
                Log($"Starting update to version {targetVersion}...", LogLevel.Info);
                Log($"Updating {filesToUpdate.Count} files...", LogLevel.Detail);
                
                // Create backup of current version
                UpdateProgress("Creating backup...", 20);
                Log("Creating backup of current installation...", LogLevel.Info);
                
                string backupDir = Path.Combine(_installPath, "Backups");
                if (!Directory.Exists(backupDir))
                {
                    Directory.CreateDirectory(backupDir);
                }
                
                // The name uses the from-version and seconds, so GetAvailableBackupVersions lists
                // this backup under the version being replaced.
                string backupFolderPath = Path.Combine(backupDir, $"{_currentVersion}_{DateTime.Now:yyyyMMdd_HHmmss}");
                Directory.CreateDirectory(backupFolderPath);
                Log($"Backup location: {backupFolderPath}", LogLevel.Detail);
                
                // Only paths that resolve inside the install folder are backed up. Paths rejected
                // by GetPathWithin are skipped again in the copy loop.
                var filesToBackUp = filesToUpdate.Where(p => GetPathWithin(_installPath, p) != null).ToList();
                // The update rewrites the version history, so a revert must restore it too.
                filesToBackUp.Add("version_history.xml");
                // The backup result gates the update. False leaves the installation untouched.
                if (!FileUtility.CreateBackup(_installPath, backupFolderPath, filesToBackUp))
                {
                    Log("Backup failed; the update was stopped.", LogLevel.Error);
                    return false;
                }
                Log("Backup created successfully.", LogLevel.Success);

                // Prepare update source (dir or extracted zip)
                UpdateProgress("Preparing update source...", 30);
                Log("Preparing update source...", LogLevel.Info);
                string updateSourceDir;
                string tempExtractDir = null;
                // A folder package is used in place; a zip is extracted again here, because the
                // earlier extraction was already deleted.
                if (Directory.Exists(updatePackagePath))
                {
                    updateSourceDir = updatePackagePath;
                    Log("Using directory source directly.", LogLevel.Detail);
                }
                else if (File.Exists(updatePackagePath) && Path.GetExtension(updatePackagePath).Equals(".zip", StringComparison.OrdinalIgnoreCase))
                {
                    Log("Extracting update package...", LogLevel.Info);
                    var (tempDir, extractedDir) = FileUtility.ExtractZipToTempDir(updatePackagePath);
                    tempExtractDir = tempDir;
                    updateSourceDir = extractedDir;
                    
                    // Check if extraction failed with error message
                    if (string.IsNullOrEmpty(updateSourceDir))
                    {
                        Log("Failed to extract update package.", LogLevel.Error);
                        return false;
                    }
                    Log("Package extracted successfully.", LogLevel.Success);
                }
                else
                {
                    Log("Invalid update package.", LogLevel.Error);
                    MessageBox.Show("The update package is not valid.", "Update Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }

                // The inner try/finally deletes the extraction folder even when applying files
                // throws. The outer catch still reports that exception.
                try
                {
                    // Apply updates with progress updates
                    UpdateProgress("Applying update...", 40);
                    Log("Applying update files...", LogLevel.Info);

                    // Check if the update package contains a version manifest (and load it for diagnostics)
                    string manifestPath = Path.Combine(updateSourceDir, "version_manifest.json");
                    Dictionary<string, ManifestFile> manifestFiles = null;
                    // The manifest is optional and used only to supply hashes for patch checks.
                    // Without it, patches are applied with null expected hashes.
                    if (File.Exists(manifestPath))
                    {
                        try
                        {
                            var updateManifest = ManifestReader.ReadFromFile(manifestPath);
                            if (updateManifest?.Files != null)
                            {
                                // ToDictionary throws on duplicate paths. The catch below turns
                                // that into a warning and leaves manifestFiles null.
                                manifestFiles = updateManifest.Files.ToDictionary(f => f.Path, f => f);
                                Log($"Loaded version manifest with {manifestFiles.Count} file entries.", LogLevel.Detail);
                            }
                        }
                        catch (Exception ex)
                        {
                            Log($"Could not load version manifest: {ex.Message}", LogLevel.Warning);
                        }
                    }

                    // Copy only the changed files with progress tracking
                    int filesUpdated = 0;
                    int totalFiles = filesToUpdate.Count;
                    
                    foreach (var relativePath in filesToUpdate)
                    {
                        filesUpdated++;
                        // filesUpdated is incremented before the division, so the first file
                        // already counts. With 10 files, the third reports 40 + (int)(0.3 * 50) =
                        // 55, and the last reports 90.
                        float progress = (float)filesUpdated / totalFiles;
                        
                        UpdateProgress($"Updating: {relativePath}", 40 + (int)(progress * 50));
                        
                        // Both paths are confined to their base folders. A relative path such as
                        // "..\x.dll" resolves outside and makes the file be skipped.
                        string targetPath = GetPathWithin(_installPath, relativePath);
                        string sourcePath = GetPathWithin(updateSourceDir, relativePath);
                        
                        if (targetPath == null || sourcePath == null)
                        {
                            Log($"  [SKIP] {relativePath} - path is outside the installation folder", LogLevel.Warning);
                            continue;
                        }
                        
                        // Check for patch file first (patches use forward slashes in manifest, convert for file system)
                        string patchPath = Path.Combine(updateSourceDir, relativePath.Replace('\\', '_').Replace('/', '_') + ".patch");
                        bool patchApplied = false;
                        
                        if (File.Exists(patchPath) && File.Exists(targetPath))
                        {
                            // Get expected hashes from manifest for validation
                            ManifestFile manifestEntry = null;
                            // Manifest keys use forward slashes, so the relative path is
                            // normalized before lookup. A missing entry leaves both expected
                            // hashes null.
                            manifestFiles?.TryGetValue(relativePath.Replace('\\', '/'), out manifestEntry);
                            
                            string expectedBaseHash = manifestEntry?.Patch?.BaseHash; // Hash of file BEFORE patching
                            string expectedResultHash = manifestEntry?.Hash; // Hash of file AFTER patching
                            
                            Log($"  Applying patch for: {relativePath}", LogLevel.Detail);
                            
                            // A patch is attempted only when both the patch file and the installed
                            // target exist. A failed patch falls back to copying the full file.
                            var result = PatchApplier.ApplyPatchInPlace(targetPath, patchPath, expectedBaseHash, expectedResultHash);
                            
                            if (result.Success)
                            {
                                Log($"  [PATCH] {relativePath}", LogLevel.Success);
                                patchApplied = true;
                            }
                            else
                            {
                                Log($"  Patch failed for {relativePath}: {result.ErrorMessage}", LogLevel.Warning);
                                Log($"  Falling back to full file copy...", LogLevel.Detail);
                                // Fall through to copy full file
                            }
                        }
                        
                        if (!patchApplied)
                        {
                            // The full-file copy runs when no patch applied, whether because none
                            // existed, the target was absent, or the patch failed.
                            if (File.Exists(sourcePath))
                            {
                                // Ensure directory exists
                                string directory = Path.GetDirectoryName(targetPath);
                                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                                {
                                    Directory.CreateDirectory(directory);
                                }
                                
                                // Copy the file
                                File.Copy(sourcePath, targetPath, true);
                                Log($"  [COPY] {relativePath}", LogLevel.Detail);
                            }
                            else
                            {
                                // A file absent from the package is logged and skipped. The update
                                // still completes and reports success.
                                Log($"  [SKIP] {relativePath} - not found in update package", LogLevel.Warning);
                            }
                        }
                    }

                    Log("File updates completed.", LogLevel.Success);

                    // Update version history in the target
                    string versionHistorySource = Path.Combine(updateSourceDir, "version_history.xml");
                    // The package's history file overwrites the installed one. The backup above
                    // includes that file, so a revert can restore it.
                    if (File.Exists(versionHistorySource))
                    {
                        // Simply copy the version history file from the package to the installation
                        File.Copy(versionHistorySource, 
                            Path.Combine(_installPath, "version_history.xml"), 
                            true);
                        Log("Version history updated.", LogLevel.Detail);
                    }

                    // Update registry information for version
                    UpdateProgress("Updating registry information...", 95);
                    Log("Updating registry information...", LogLevel.Info);
                    // The new version is registered after the files change and before the tracker
                    // bookkeeping, so a bookkeeping failure still leaves it registered.
                    VersionManager.RegisterApplication(_installPath, targetVersion, isOnlineMode: _isOnlineMode);
                    Log("Registry updated.", LogLevel.Success);

                    // Make sure the version tracker was updated correctly
                    try
                    {
                        var fileList = FileUtility.GetFilesInDirectory(_installPath);

                        // Check for existing version info
                        VersionInfo existingVersion = _versionTracker._versionHistory.Versions
                            .FirstOrDefault(v => v.Version.Trim() == targetVersion);
                        
                        // The target version is added only if neither the local history nor the
                        // merge in UpdateApplication already supplied it. The entry records the
                        // updated files and the from-version as its requirement.
                        if (existingVersion == null)
                        {
                            // Create a new version entry.
                            var newVersion = new VersionInfo
                            {
                                Version = targetVersion,
                                ReleaseDate = DateTime.Now,
                                InstallationType = "Update",
                                ChangedFiles = filesToUpdate,
                                Description = $"Update from {_currentVersion} to {targetVersion}",
                                RequiredVersions = new List<string> { _currentVersion }
                            };
                            
                            _versionTracker._versionHistory.Versions.Add(newVersion);
                            // The sort uses System.Version, so a non-numeric version throws. That
                            // lands in the catch below as a warning.
                            _versionTracker._versionHistory.Versions = 
                                _versionTracker._versionHistory.Versions.OrderBy(v => new Version(v.Version)).ToList();
                            
                            Log($"Added new version info for {targetVersion}.", LogLevel.Detail);
                        }
                        
                        // Failures in saving are warnings only. The update has already succeeded
                        // on disk.
                        _versionTracker.SaveVersionHistory();
                    }
                    catch (Exception ex)
                    {
                        // Non-critical, so just log the exception
                        Log($"Warning: Could not update version history: {ex.Message}", LogLevel.Warning);
                    }
                    
                    // Update the current version in the installer.
                    _currentVersion = targetVersion;
                    
                    // Reinitialize the version tracker with updated info.
                    InitializeVersionTracker();
                    
                    // By this point _currentVersion holds the target and the tracker has been
                    // reloaded from the install folder.
                    Log("Update completed successfully!", LogLevel.Success);
                    return true;
                }
                finally
                {
                    // Clean up temp directory if needed
                    if (!string.IsNullOrEmpty(tempExtractDir))
                    {
                        // Deletes only a folder this method extracted; a folder source is never
                        // deleted.
                        FileUtility.CleanupTempDir(tempExtractDir);
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached for exceptions from the backup or preparation stages and for exceptions
                // that escape the apply stage after the temp cleanup. Files already changed stay
                // changed.
                Log($"Update failed: {ex.Message}", LogLevel.Error);
                MessageBox.Show($"Update failed: {ex.Message}", "Update Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        /// <summary>
        /// Accepts either an exact backup folder name (anything containing an underscore) or a bare
        /// version. It snapshots the current state as a pre-revert backup, copies the chosen backup
        /// over the install folder, then registers the restored version. Copying and registration
        /// run on a worker thread.
        /// </summary>
        public async Task<bool> RevertToVersion(string versionOrFolderName)
        {
            try
            {
                Log("[DIAG] RevertToVersion started", LogLevel.Info);
                UpdateProgress("Preparing to revert...", 10);

                string backupDir = Path.Combine(_installPath, "Backups");
                Log($"[DIAG] Checking backup dir: {backupDir}", LogLevel.Detail);
                // The same missing folder is reported here as when no backup matches below.
                if (!Directory.Exists(backupDir))
                {
                    MessageBox.Show("No backups found. Cannot revert to previous version.", "Revert Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }

                // If a folder name is passed, use it directly
                string backupFolder = null;
                Log($"[DIAG] Looking for: {versionOrFolderName}", LogLevel.Detail);
                
                // First, check if this is a full folder name with timestamp
                if (versionOrFolderName.Contains("_"))
                {
                    // A name containing an underscore is treated only as an exact folder name. If
                    // that folder is missing, no prefix search follows.
                    backupFolder = Path.Combine(backupDir, versionOrFolderName);
                    if (!Directory.Exists(backupFolder))
                    {
                        backupFolder = null;
                    }
                }
                else
                {
                    // Not a folder name with timestamp, look for a version match
                    string version = versionOrFolderName;
                    
                    // Find a regular (non pre-revert) backup folder for this version
                    foreach (var folder in Directory.GetDirectories(backupDir))
                    {
                        string folderName = Path.GetFileName(folder);
                        // For a bare version, the first regular backup the directory listing
                        // yields is chosen; pre-revert snapshots in either naming form are
                        // excluded. With several backups of one version, the folder picked depends
                        // on enumeration order.
                        if (folderName.StartsWith(version + "_") && 
                            !folderName.Contains("_PR_") && 
                            !folderName.Contains("_prerevert_"))
                        {
                            backupFolder = folder;
                            break;
                        }
                    }
                }
                
                // Final check if we found a valid backup
                if (string.IsNullOrEmpty(backupFolder))
                {
                    MessageBox.Show($"No backup found for {versionOrFolderName}.", "Revert Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }
                
                Log($"[DIAG] Found backup folder: {backupFolder}", LogLevel.Detail);
                
                // Extract version from folder name (assuming format version_timestamp)
                string folderNameOnly = Path.GetFileName(backupFolder);
                // The restored version is the text before the first underscore. For example,
                // "2.1.0_PR_yyyyMMdd_HHmm" yields "2.1.0".
                string versionFromFolder = folderNameOnly.Split('_')[0];

                // Create a backup of the current installation before reverting
                Log("[DIAG] Creating pre-revert backup...", LogLevel.Info);
                UpdateProgress("Backing up current state...", 20);
                // The snapshot uses the PR form with minute precision, which
                // GetValidBackupVersions recognises as pre-revert. It is named after the version
                // currently installed, not the one being restored.
                string currentBackupPath = Path.Combine(backupDir, $"{_currentVersion}_PR_{DateTime.Now:yyyyMMdd_HHmm}");
                Directory.CreateDirectory(currentBackupPath);
                Log("[DIAG] Starting backup Task.Run...", LogLevel.Detail);
                // A failed snapshot stops the revert before any installed file is overwritten.
                if (!await Task.Run(() => FileUtility.CreateBackup(_installPath, currentBackupPath, null)))
                {
                    UpdateProgress("Revert failed.", 0);
                    return false;
                }
                Log("[DIAG] Backup completed", LogLevel.Detail);

                // Revert to the selected version
                UpdateProgress("Reverting to previous version...", 30);
                Log("[DIAG] Starting revert Task.Run...", LogLevel.Info);

                string revertError = null;
                // revertError is captured from the worker so the message box can be shown after
                // the await. Every event raised inside fires on the worker thread.
                var revertSuccess = await Task.Run(() => 
                {
                    try
                    {
                        Log("[DIAG] Inside Task.Run, starting CopyFiles...", LogLevel.Detail);
                        // The backup's files overwrite their counterparts in the install folder,
                        // with progress mapped onto 30-90. A reported value of 100 lands at 90.
                        FileUtility.CopyFiles(backupFolder, _installPath, true, (file, progress) =>
                        {
                            UpdateProgress($"Reverting: {file}", 30 + (int)(progress * 0.6));
                        }, showFailureMessages: true);
                        
                        Log("[DIAG] CopyFiles completed, updating registry...", LogLevel.Detail);
                        // Update registry information for version
                        UpdateProgress("Updating registry information...", 95);
                        // The restored version is registered before _currentVersion changes and
                        // before the tracker reloads, so later calls compare against the restored
                        // version.
                        VersionManager.RegisterApplication(_installPath, versionFromFolder, isOnlineMode: _isOnlineMode);
                        
                        // Update current version
                        _currentVersion = versionFromFolder;
                        
                        // Refresh version history
                        Log("[DIAG] Refreshing version tracker...", LogLevel.Detail);
                        InitializeVersionTracker();
                        Log("[DIAG] Task.Run completed successfully", LogLevel.Detail);
                        return true;
                    }
                    catch (Exception ex)
                    {
                        Log($"[DIAG] Task.Run exception: {ex.Message}", LogLevel.Error);
                        revertError = ex.Message;
                        return false;
                    }
                });
                Log($"[DIAG] Task.Run returned: {revertSuccess}", LogLevel.Info);

                // True means the copy, registration and tracker reload all completed without an
                // exception.
                if (revertSuccess)
                {
                    UpdateProgress("Revert completed successfully!", 100);
                    return true;
                }
                else
                {
                    // Show the error if we have one
                    if (!string.IsNullOrEmpty(revertError))
                    {
                        // A failure without a message, which can happen only if the worker
                        // returned false with no exception, shows no dialog.
                        MessageBox.Show($"Revert failed: {revertError}", "Revert Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    UpdateProgress("Revert failed.", 0);
                    return false;
                }
            }
            catch (Exception ex)
            {
                Log($"[DIAG] RevertToVersion exception: {ex.Message}", LogLevel.Error);
                MessageBox.Show($"Revert error: {ex.Message}", "Revert Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                UpdateProgress("Revert failed.", 0);
                return false;
            }
        }

        /// <summary>
        /// Removes shortcuts and registration first, then the files, then the directories from
        /// deepest to shallowest. With removeUserData false, everything under Profiles is kept.
        /// Per-item failures are logged and skipped, so the method returns true even if some files
        /// remain.
        /// </summary>
        public async Task<bool> UninstallApplication(bool removeUserData)
        {
            try
            {
                UpdateProgress("Preparing to uninstall...", 10);
                
                // Remove shortcuts.
                UpdateProgress("Removing shortcuts...", 20);
                // The product name is chosen from the online flag. It must match the label used
                // when the shortcuts were created for them to be found.
                string productName = _isOnlineMode ? "valtaLin" : "valtaLin Ghost";
                Console.WriteLine($"Removing shortcuts for product: {productName} (isOnlineMode={_isOnlineMode})");
                
                // Delete shortcuts for current product type
                ShortcutManager.DeleteAllShortcuts(productName);
                
                // Also delete Software Manager GUI shortcuts
                ShortcutManager.DeleteAllShortcuts("valtaLin Software Manager");
                
                // Remove registry entries.
                UpdateProgress("Removing registry entries...", 30);
                // Registration is removed before any file is deleted, so an interruption after
                // this point leaves files with no registration.
                VersionManager.UnregisterApplication(removeUserData, isOnlineMode: _isOnlineMode);
                
                // Get all files and directories in the installation folder on a background thread
                // Run in background task to prevent UI blocking
                string[] allFiles = await Task.Run(() => Directory.GetFiles(_installPath, "*", SearchOption.AllDirectories));
                string[] allDirs = await Task.Run(() => Directory.GetDirectories(_installPath, "*", SearchOption.AllDirectories));
                
                List<string> filesToDelete = new List<string>();
                List<string> dirsToDelete = new List<string>();
                
                // Profiles directory path
                string profilesPath = Path.Combine(_installPath, "Profiles");
                bool hasProfilesDir = Directory.Exists(profilesPath);
                
                // Process files - make it explicit which files to preserve
                foreach (var file in allFiles)
                {
                    // Only preserve data in the Profiles directory if not removing user data
                    if (!removeUserData && hasProfilesDir && file.StartsWith(profilesPath, StringComparison.OrdinalIgnoreCase))
                    {
                        // The file test is a plain prefix match on the Profiles path; the
                        // directory test below also requires a separator after it.
                        Console.WriteLine($"Preserving user data file: {file}");
                        continue;
                    }
                    
                    // Every file not preserved is queued for deletion, including version history
                    // and backups.
                    filesToDelete.Add(file);
                }
                
                // Sort directories by depth (deepest first) to ensure proper deletion order
                Array.Sort(allDirs, (a, b) => b.Length.CompareTo(a.Length));
                
                // allDirs is sorted by path length, longest first. A child path is always longer
                // than its parent, so children are deleted before their parents, which the
                // non-recursive delete below requires.
                foreach (var dir in allDirs)
                {
                    // Only preserve contents of the Profiles directory if not removing user data
                    bool preserveDir = false;
                    
                    if (!removeUserData && hasProfilesDir)
                    {
                        // Check if this is the Profiles directory itself or inside it
                        if (dir.Equals(profilesPath, StringComparison.OrdinalIgnoreCase) || 
                            dir.StartsWith(profilesPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        {
                            // The Profiles folder and everything under it are skipped. This also
                            // keeps their parent folders non-empty, so those fall through to the
                            // fallback delete.
                            preserveDir = true;
                            Console.WriteLine($"Preserving user data directory: {dir}");
                        }
                    }
                    
                    if (!preserveDir)
                    {
                        dirsToDelete.Add(dir);
                    }
                }
                
                // Delete all files first
                int totalFiles = filesToDelete.Count;
                int filesDeleted = 0;
                
                UpdateProgress($"Removing {totalFiles} files...", 40);
                
                foreach (var file in filesToDelete)
                {
                    try
                    {
                        // Skip reparse points (symlinks) for extra safety in an uninstaller
                        var attributes = File.GetAttributes(file);
                        // Links are left in place, and no delete is attempted through them.
                        // Skipped entries do not advance the counter, so progress can stop short
                        // of 70.
                        if ((attributes & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint)
                        {
                            continue;
                        }
                        
                        File.Delete(file);
                        filesDeleted++;
                        // Progress moves through 40-70 by files deleted. With 200 files, deleting
                        // the 50th reports 40 + (int)(0.25 * 30) = 47.
                        int progress = 40 + (int)((double)filesDeleted / totalFiles * 30);
                        UpdateProgress($"Deleted: {Path.GetFileName(file)}", progress);
                    }
                    catch (Exception ex)
                    {
                        // Continue with other files even if one fails
                        Console.WriteLine($"Failed to delete file {file}: {ex.Message}");
                    }
                }
                
                // Delete directories from deepest to shallowest
                int totalDirs = dirsToDelete.Count;
                int dirsDeleted = 0;
                
                UpdateProgress($"Removing directories...", 70);
                
                foreach (var dir in dirsToDelete)
                {
                    try
                    {
                        // Skip if the directory doesn't exist anymore
                        if (!Directory.Exists(dir))
                            continue;
                            
                        // A non-recursive delete succeeds only when the folder is empty. Preserved
                        // or undeletable files cause an IOException, which is handled by the
                        // fallback below.
                        Directory.Delete(dir, false); // Non-recursive deletion, should be empty
                        dirsDeleted++;
                        int progress = 70 + (int)((double)dirsDeleted / totalDirs * 20);
                        UpdateProgress($"Removed directory: {Path.GetFileName(dir)}", progress);
                    }
                    catch (DirectoryNotFoundException)
                    {
                        // Directory already gone, that's fine
                    }
                    catch (IOException)
                    {
                        // Directory not empty or locked - try alternative approach if any files remain
                        try
                        {
                            // The recursive fallback runs for any IOException, so it also handles
                            // folders whose contents were supposed to be gone.
                            FileUtility.SafeDeleteDirectory(dir, true);
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"Failed to force delete directory {dir}: {ex.Message}");
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Failed to delete directory {dir}: {ex.Message}");
                    }
                }
                
                // Try to remove the main directory last
                if (removeUserData)
                {
                    try
                    {
                        // The install folder itself is removed only when user data is removed and
                        // nothing at all remains in it.
                        if (Directory.GetFiles(_installPath).Length == 0 && Directory.GetDirectories(_installPath).Length == 0)
                        {
                            try
                            {
                                Directory.Delete(_installPath);
                                Console.WriteLine("Successfully deleted main installation directory");
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine($"Failed to delete main directory: {ex.Message}");
                            }
                        }
                        else
                        {
                            Console.WriteLine("Main directory not empty, cannot delete");
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Error checking main directory: {ex.Message}");
                    }
                }
                
                // Reported whenever no exception escaped, even if some files or folders could not
                // be deleted.
                UpdateProgress("Uninstall completed successfully!", 100);
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Uninstall error: {ex.Message}", "Uninstall Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                UpdateProgress("Uninstall failed.", 0);
                return false;
            }
        }

        public bool LaunchApplication()
        {
            try
            {
                string exePath = Path.Combine(_installPath, _executableName);
                if (File.Exists(exePath))
                {
                    // Shell execution starts the executable through the shell rather than as a
                    // direct child process; the method returns without waiting for it.
                    Process.Start(new ProcessStartInfo(exePath) { UseShellExecute = true });
                    return true;
                }
                else
                {
                    MessageBox.Show($"Cannot find the application executable: {_executableName}", "Launch Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error launching application: {ex.Message}", "Launch Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        /// <summary>
        /// Deletes the specified backup folder
        /// </summary>
        /// <param name="folderName">Name of the backup folder to delete</param>
        /// <returns>True if deletion was successful</returns>
        public bool DeleteBackup(string folderName)
        {
            // Returns true only when the folder existed and is gone afterwards. A name that
            // matches no folder returns false without a message.
            try
            {
                string backupDir = Path.Combine(_installPath, "Backups");
                string backupFolderPath = Path.Combine(backupDir, folderName);
                
                if (Directory.Exists(backupFolderPath))
                {
                    // Use the safer method for folder deletion
                    FileUtility.SafeDeleteDirectory(backupFolderPath, true);
                    // Success is checked by testing existence again rather than trusting the
                    // delete call.
                    return !Directory.Exists(backupFolderPath);
                }
                
                return false;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error deleting backup: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// With no subscriber this does nothing; otherwise the handlers run on the calling thread,
        /// which may be a worker thread.
        /// </summary>
        private void UpdateProgress(string status, int progress)
        {
            // Raise the OnProgressUpdate event
            OnProgressUpdate?.Invoke(status, progress);
        }

        /// <summary>
        /// Logs a message to the event log with level.
        /// </summary>
        private void Log(string message, LogLevel level = LogLevel.Info)
        {
            // The level defaults to Info. Delivery is synchronous, on the thread that called Log.
            OnLogMessage?.Invoke(message, level);
        }

        /// <summary>
        /// Combines a relative path with a base folder and returns the full path, or null if it lies outside the base folder.
        /// </summary>
        private static string GetPathWithin(string baseDir, string relativePath)
        {
            // Null or empty input yields null, so callers treat it like a path outside the base.
            if (string.IsNullOrEmpty(relativePath))
                return null;
            // An empty base means the process's current directory. Both paths are made absolute,
            // so any ".." segments are resolved before the prefix test.
            string basePath = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
            string fullPath = Path.GetFullPath(Path.Combine(basePath, relativePath));
            // A trailing separator is ensured so that a sibling such as "C:\AppData" does not pass
            // as inside "C:\App". For the same reason, the base folder itself (relative path ".")
            // is rejected.
            string prefix = basePath.EndsWith(Path.DirectorySeparatorChar.ToString()) ? basePath : basePath + Path.DirectorySeparatorChar;
            // The comparison is case-insensitive. With base "C:\App", "bin\a.dll" yields
            // "C:\App\bin\a.dll", while "..\a.dll" or an absolute "D:\a.dll" yields null.
            return fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? fullPath : null;
        }
        
        /// <summary>
        /// Extract release notes from a package without full installation
        /// This method properly cleans up extraction directories
        /// </summary>
        public static string ExtractReleaseNotes(string packagePath)
        {
            // Returns the first notes found, checking in order: RELEASE_NOTES.txt, the manifest's
            // ReleaseNotes, then the description of the highest version in version_history.xml.
            // Returns null if none is found or on any error. A zip is extracted to a temp folder
            // that the finally block removes on every exit.
            string tempDir = null;
            try
            {
                string sourceDir;
                
                // Extract zip or use folder directly
                if (File.Exists(packagePath) && Path.GetExtension(packagePath).Equals(".zip", StringComparison.OrdinalIgnoreCase))
                {
                     var (tempExtractDir, extractedDir) = FileUtility.ExtractZipToTempDir(packagePath);
                     tempDir = tempExtractDir;
                     sourceDir = extractedDir;
                     
                     if (string.IsNullOrEmpty(sourceDir))
                     {
                         return null;
                     }
                }
                else if (Directory.Exists(packagePath))
                {
                    sourceDir = packagePath;
                }
                else
                {
                    return null;
                }
                
                // Check for release notes in various formats
                
                // First, look for RELEASE_NOTES.txt file
                string notesPath = Path.Combine(sourceDir, "RELEASE_NOTES.txt");
                if (File.Exists(notesPath))
                {
                    // When this file exists, its contents are returned even if empty, and the
                    // other sources are not consulted.
                    return File.ReadAllText(notesPath);
                }
                
                // Check for version_manifest.json
                string manifestPath = Path.Combine(sourceDir, "version_manifest.json");
                if (File.Exists(manifestPath))
                {
                    try
                    {
                        var manifest = ManifestReader.ReadFromFile(manifestPath);
                        if (!string.IsNullOrEmpty(manifest?.ReleaseNotes))
                        {
                            // Parse errors in the manifest are swallowed, and the search moves on
                            // to the history file.
                            return manifest.ReleaseNotes;
                        }
                    }
                    catch { }
                }
                
                // Check for version_history.xml
                string versionHistoryPath = Path.Combine(sourceDir, "version_history.xml");
                if (File.Exists(versionHistoryPath))
                {
                    try
                    {
                        // Versions are ordered by System.Version. A non-numeric entry throws and
                        // is swallowed, so that source yields nothing.
                        EnhancedVersionTracker tracker = new EnhancedVersionTracker(sourceDir);
                        if (tracker._versionHistory?.Versions?.Count > 0)
                        {
                            // Get the latest version's description
                            VersionInfo latestVersion = tracker._versionHistory.Versions
                                .OrderByDescending(v => new Version(v.Version))
                                .FirstOrDefault();
                                
                            // The description of the highest version is returned only if it is
                            // non-empty; otherwise the method returns null.
                            if (!string.IsNullOrEmpty(latestVersion?.Description))
                            {
                                return latestVersion.Description;
                            }
                        }
                    }
                    catch { }
                }
                
                return null;
            }
            catch
            {
                return null;
            }
            finally
            {
                // Runs after the return value is computed, so notes read from the extracted folder
                // are already in memory.
                if (!string.IsNullOrEmpty(tempDir))
                {
                    FileUtility.CleanupTempDir(tempDir);
                }
            }
        }
        
        /// <summary>
        /// Extract both version and release notes from a package.
        /// Returns a tuple of (version, notes). Uses finally for cleanup.
        /// </summary>
        public static (string version, string notes) ExtractVersionAndReleaseNotes(string packagePath)
        {
            // Fills the version and the notes independently, each taking its first non-empty
            // source. Notes come from RELEASE_NOTES.txt, then the manifest, then the history; the
            // version comes from the manifest's display version, then the history, then package
            // detection.
            string tempDir = null;
            try
            {
                string sourceDir;
                
                // Extract zip or use folder directly
                if (File.Exists(packagePath) && Path.GetExtension(packagePath).Equals(".zip", StringComparison.OrdinalIgnoreCase))
                {
                    var (tempExtractDir, extractedDir) = FileUtility.ExtractZipToTempDir(packagePath);
                    tempDir = tempExtractDir;
                    sourceDir = extractedDir;
                    
                    if (string.IsNullOrEmpty(sourceDir))
                    {
                        return (null, null);
                    }
                }
                else if (Directory.Exists(packagePath))
                {
                    sourceDir = packagePath;
                }
                else
                {
                    return (null, null);
                }
                
                string version = null;
                string notes = null;
                
                // Check for release notes in various formats
                
                // First, look for RELEASE_NOTES.txt file
                string notesPath = Path.Combine(sourceDir, "RELEASE_NOTES.txt");
                if (File.Exists(notesPath))
                {
                    // Unlike ExtractReleaseNotes, an empty file here leaves notes empty, so later
                    // sources can still supply them.
                    notes = File.ReadAllText(notesPath);
                }
                
                // Check for version_manifest.json
                string manifestPath = Path.Combine(sourceDir, "version_manifest.json");
                if (File.Exists(manifestPath))
                {
                    try
                    {
                        VersionManifest manifest = ManifestReader.ReadFromFile(manifestPath);
                        if (manifest != null)
                        {
                            // The manifest's version is taken even when notes already came from
                            // the text file.
                            version = manifest.DisplayVersion;
                            if (string.IsNullOrEmpty(notes))
                            {
                                notes = manifest.ReleaseNotes;
                            }
                        }
                    }
                    catch { }
                }
                
                // Check for version_history.xml
                if (string.IsNullOrEmpty(version) || string.IsNullOrEmpty(notes))
                {
                    // The history is read only if something is still missing. It fills only the
                    // empty field, from the highest version by System.Version.
                    string versionHistoryPath = Path.Combine(sourceDir, "version_history.xml");
                    if (File.Exists(versionHistoryPath))
                    {
                        try
                        {
                            EnhancedVersionTracker tracker = new EnhancedVersionTracker(sourceDir);
                            if (tracker._versionHistory?.Versions?.Count > 0)
                            {
                                // Get the latest version's info
                                VersionInfo latestVersion = tracker._versionHistory.Versions
                                    .OrderByDescending(v => new Version(v.Version))
                                    .FirstOrDefault();
                                    
                                if (latestVersion != null)
                                {
                                    if (string.IsNullOrEmpty(version))
                                    {
                                        version = latestVersion.Version;
                                    }
                                    
                                    if (string.IsNullOrEmpty(notes))
                                    {
                                        notes = latestVersion.Description;
                                    }
                                }
                            }
                        }
                        catch { }
                    }
                }
                
                // If we still don't have a version, try to detect it
                if (string.IsNullOrEmpty(version))
                {
                    // Last resort for the version. The value can be the not-detected marker rather
                    // than null, so callers should check for both.
                    version = VersionManager.DetectPackageVersion(sourceDir, null, null);
                }
                
                return (version, notes);
            }
            catch
            {
                return (null, null);
            }
            finally
            {
                if (!string.IsNullOrEmpty(tempDir))
                {
                    // Deletes the extraction folder after the tuple is built, on every exit path.
                    FileUtility.CleanupTempDir(tempDir);
                }
            }
        }

        /// <summary>
        /// Closes any running instances of the application
        /// </summary>
        private void CloseRunningApplication()
        {
            // Processes are matched by executable name without the extension. For example,
            // "app.exe" matches every running process named "app".
            foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(_executableName)))
            {
                try
                {
                    process.CloseMainWindow();
                    // Sends a close request first, then waits up to 5000 ms. Only a process still
                    // running after that is killed.
                    if (!process.WaitForExit(5000)) // Wait up to 5 seconds for clean exit
                    {
                        process.Kill(); // Force kill if needed
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Failed to close process: {ex.Message}");
                }
                finally
                {
                    // Each Process object is disposed, even when closing or killing it threw.
                    process.Dispose();
                }
            }
        }

        /// <summary>
        /// Applies an update package using a version manifest for intelligent updates
        /// </summary>
        /// <param name="packagePath">Path to the update package</param>
        /// <param name="manifest">Version manifest describing the update</param>
        /// <param name="validateSignatures">Whether to validate code signatures</param>
        public bool ApplyManifestUpdate(string packagePath, VersionManifest manifest, bool validateSignatures = true)
        {
            // Order: validate the manifest, check base-version compatibility, optionally check
            // signatures, back up, then apply each file entry as a delete, a patch or a full copy.
            // Registration and _currentVersion move to the manifest version even when some files
            // failed. Those failures make the return value false and are listed to the user.
            try
            {
                // Any validation error aborts before the compatibility check, with the errors
                // joined one per line in the dialog.
                var validationErrors = ManifestReader.Validate(manifest);
                if (validationErrors.Count > 0)
                {
                    string errorMessage = string.Join("\n", validationErrors);
                    MessageBox.Show($"Invalid manifest:\n{errorMessage}", "Update Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }

                // Compatibility is judged against _currentVersion, so it must hold the installed
                // version.
                if (!manifest.IsCompatibleWith(_currentVersion))
                {
                    MessageBox.Show(
                        $"This update requires version {manifest.MinimumBaseVersion} or later.\n" +
                        $"Current version: {_currentVersion}\n\n" +
                        "Please download the full installation package instead.",
                        "Version Incompatible",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    return false;
                }

                if (validateSignatures)
                {
                    UpdateProgress("Validating package signatures...", 15);
                    // Signatures are checked in warn-only mode. Invalid results become a Yes/No
                    // prompt, and only Yes continues.
                    var (packageValid, warnings) = SignatureValidator.ValidatePackage(
                        packagePath, manifest, SignatureValidator.ValidationMode.WarnOnly);

                    if (!packageValid)
                    {
                        if (MessageBox.Show(
                            "Signature validation warnings:\n\n" + warnings + "\n\n" +
                            "Do you want to continue anyway?",
                            "Signature Warning",
                            MessageBoxButtons.YesNo,
                            MessageBoxIcon.Warning) != DialogResult.Yes)
                        {
                            return false;
                        }
                    }
                }

                UpdateProgress("Creating backup...", 20);
                string backupDir = Path.Combine(_installPath, "Backups");
                // CreateDirectory does nothing if Backups already exists.
                Directory.CreateDirectory(backupDir);
                string backupFolderPath = Path.Combine(backupDir, $"{_currentVersion}_{DateTime.Now:yyyyMMdd_HHmmss}");

                // The backup covers only entries that are not marked for deletion and that resolve
                // inside the install folder.
                var filesToBackup = manifest.Files.Where(f => !f.Delete && GetPathWithin(_installPath, f.Path) != null).Select(f => f.Path).ToList();
                // A failed backup returns false with no message from this method, before any file
                // changes.
                if (!FileUtility.CreateBackup(_installPath, backupFolderPath, filesToBackup))
                    return false;

                int totalFiles = manifest.Files.Count;
                int processedFiles = 0;
                var failedFiles = new List<string>();

                foreach (var file in manifest.Files)
                {
                    processedFiles++;
                    // Progress moves through 25-90 by entries processed. With 8 entries, the
                    // fourth reports 25 + (int)(0.5 * 65) = 57.
                    int progress = 25 + (int)((double)processedFiles / totalFiles * 65);

                    // An entry outside the install folder counts as failed and is never touched.
                    string destPath = GetPathWithin(_installPath, file.Path);
                    if (destPath == null)
                    {
                        Console.WriteLine($"Path is outside the installation folder: {file.Path}");
                        failedFiles.Add(file.Path);
                        continue;
                    }
                    string destDir = Path.GetDirectoryName(destPath);

                    // A delete entry removes the file if present. Its failure is only logged and
                    // does not count as failed.
                    if (file.Delete)
                    {
                        UpdateProgress($"Removing: {file.Path}", progress);
                        try
                        {
                            if (File.Exists(destPath))
                                File.Delete(destPath);
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"Failed to delete {file.Path}: {ex.Message}");
                        }
                        continue;
                    }

                    if (!string.IsNullOrEmpty(destDir) && !Directory.Exists(destDir))
                        Directory.CreateDirectory(destDir);

                    // A patch is tried only if the patch file resolves inside the package, the
                    // installed file exists and its base hash matches. Any miss falls through to a
                    // full copy.
                    if (file.HasPatch)
                    {
                        UpdateProgress($"Patching: {file.Path}", progress);
                        // The patch path is resolved against packagePath, so this branch expects
                        // packagePath to be a folder.
                        string patchPath = GetPathWithin(packagePath, file.Patch.PatchFile);

                        // Validate base hash before applying patch
                        // This ensures the patch is compatible with the user's specific version
                        if (patchPath != null && File.Exists(destPath) && PatchApplier.CanApplyPatch(destPath, file.Patch.BaseHash))
                        {
                            // Success skips the full copy. A failed patch continues to the copy
                            // below, because HasPatch is true.
                            var patchResult = PatchApplier.ApplyPatchInPlace(destPath, patchPath, file.Patch.BaseHash, file.Hash);
                            if (patchResult.Success)
                            {
                                Console.WriteLine($"Successfully patched: {file.Path}");
                                continue;
                            }
                            Console.WriteLine($"Patch failed for {file.Path}: {patchResult.ErrorMessage}");
                        }
                        else
                        {
                            Console.WriteLine($"Cannot apply patch for {file.Path}: base hash mismatch or file missing");
                        }
                    }

                    // An entry that is neither a full file nor a patch, and was not deleted, gets
                    // only its folder created here.
                    if (file.FullFile || file.HasPatch)
                    {
                        UpdateProgress($"Copying: {file.Path}", progress);
                        string sourcePath = GetPathWithin(packagePath, file.Path);

                        if (sourcePath != null && File.Exists(sourcePath))
                        {
                            try
                            {
                                File.Copy(sourcePath, destPath, overwrite: true);

                                // A copied file whose hash does not match is kept but counted as
                                // failed. Entries with no hash skip this check.
                                if (!string.IsNullOrEmpty(file.Hash) && !HashValidator.VerifyFileHash(destPath, file.GetHashWithoutPrefix()))
                                {
                                    Console.WriteLine($"Hash mismatch after copy for {file.Path}");
                                    failedFiles.Add(file.Path);
                                }
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine($"Failed to copy {file.Path}: {ex.Message}");
                                failedFiles.Add(file.Path);
                            }
                        }
                        else
                        {
                            Console.WriteLine($"Source file not found: {file.Path}");
                            failedFiles.Add(file.Path);
                        }
                    }
                }

                // The dialog lists at most 10 failures and then a count of the rest, and suggests
                // reverting to the backup made above.
                if (failedFiles.Count > 0)
                {
                    string failedList = string.Join("\n", failedFiles.Take(10));
                    if (failedFiles.Count > 10)
                        failedList += $"\n... and {failedFiles.Count - 10} more";

                    MessageBox.Show(
                        $"Some files could not be updated:\n\n{failedList}\n\n" +
                        "The update may be incomplete. Consider reverting to the backup.",
                        "Update Warning",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                }

                UpdateProgress("Updating registry...", 95);
                // The version is registered and _currentVersion set before the failure check
                // below, so a partial update is recorded as the new version.
                VersionManager.RegisterApplication(_installPath, manifest.DisplayVersion, isOnlineMode: _isOnlineMode);
                _currentVersion = manifest.DisplayVersion;

                UpdateProgress("Update complete!", 100);
                // False here means some entries failed, even though the registry already shows the
                // new version.
                return failedFiles.Count == 0;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Manifest update failed: {ex.Message}", "Update Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        /// <summary>
        /// Attempts to load a manifest from an update package
        /// </summary>
        public static VersionManifest TryLoadManifest(string packagePath)
        {
            // Returns the parsed manifest or null, without extracting anything. A folder is read
            // from its root; a zip is read from the first entry with that file name at any depth.
            try
            {
                string manifestPath;

                if (Directory.Exists(packagePath))
                {
                    manifestPath = Path.Combine(packagePath, "version_manifest.json");
                }
                else if (File.Exists(packagePath) && Path.GetExtension(packagePath).Equals(".zip", StringComparison.OrdinalIgnoreCase))
                {
                    // using var keeps the archive open until the method returns, so the entry
                    // stream below stays readable.
                    using var archive = ZipFile.OpenRead(packagePath);
                    // Entry.Name is the file name without folders, so a manifest nested in a
                    // subfolder of the zip is also found.
                    var manifestEntry = archive.Entries.FirstOrDefault(e => 
                        e.Name.Equals("version_manifest.json", StringComparison.OrdinalIgnoreCase));
                    
                    if (manifestEntry == null)
                        return null;

                    using var stream = manifestEntry.Open();
                    using var reader = new StreamReader(stream);
                    // The entry is read straight from the archive into a string and parsed in
                    // memory.
                    return ManifestReader.ReadFromJson(reader.ReadToEnd());
                }
                else
                {
                    return null;
                }

                // A folder without the manifest file yields null. Read errors land in the catch,
                // which also returns null.
                return File.Exists(manifestPath) ? ManifestReader.ReadFromFile(manifestPath) : null;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error loading manifest: {ex.Message}");
                return null;
            }
        }
    }
}
