using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms; // Needed for MessageBoxIcon

namespace _cyneTia
{
    /// <summary>
    /// Static helpers for install and update. Most failures are caught and reported through a
    /// message box or the console, so callers see an empty list, a false result or an early stop
    /// rather than an exception.
    /// </summary>
    public static class FileUtility
    {
        /// <summary>
        /// Gets all files in a directory (or from a ZIP file)
        /// </summary>
        /// <param name="sourcePath">Path to directory or ZIP file</param>
        /// <returns>List of relative file paths</returns>
        public static List<string> GetFilesInDirectory(string sourcePath)
        {
            var files = new List<string>();
            
            try
            {
                if (Directory.Exists(sourcePath))
                {
                    foreach (string filePath in Directory.GetFiles(sourcePath, "*", SearchOption.AllDirectories))
                    {
                        // Skip certain files (log files, temporary files, etc.)
                        if (ShouldSkipFile(filePath))
                            continue;
                            
                        string relativePath = GetRelativePath(filePath, sourcePath);
                        // Skip Backups folders, as copying, counting and backing up do
                        if (Path.GetDirectoryName(relativePath).Split(Path.DirectorySeparatorChar).Contains("Backups", StringComparer.OrdinalIgnoreCase))
                            continue;
                        files.Add(relativePath);
                    }
                }
                else if (File.Exists(sourcePath) && Path.GetExtension(sourcePath).Equals(".zip", StringComparison.OrdinalIgnoreCase))
                {
                    // The archive is unpacked only so it can be listed. The finally block deletes
                    // the temp folder, so the returned relative paths do not point at any
                    // extracted files afterwards. A caller must extract again to copy them.
                    var (tempDir, extractedDir) = ExtractZipToTempDir(sourcePath);
                    
                    // A null extractedDir means extraction failed and was already reported, so an
                    // unreadable zip yields an empty list.
                    if (!string.IsNullOrEmpty(extractedDir))
                    {
                        try
                        {
                            // Paths are made relative to extractedDir, not tempDir, so a zip that
                            // wraps everything in one root folder lists "a.dll" instead of
                            // "root\a.dll".
                            foreach (string filePath in Directory.GetFiles(extractedDir, "*", SearchOption.AllDirectories))
                            {
                                // Skip certain files (log files, temporary files, etc.)
                                if (ShouldSkipFile(filePath))
                                    continue;
                                    
                                string relativePath = GetRelativePath(filePath, extractedDir);
                                files.Add(relativePath);
                            }
                        }
                        finally
                        {
                            CleanupTempDir(tempDir);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any error here returns the files gathered so far, which can be a partial list.
                MessageBox.Show($"Error scanning files: {ex.Message}", "File Scan Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            
            // A path that is neither a directory nor a .zip file gives an empty list.
            return files;
        }
        
        /// <summary>
        /// Extracts a zip file to a temporary directory
        /// </summary>
        /// <param name="zipPath">Path to the zip file</param>
        /// <returns>Tuple containing (tempDir, extractedDir)</returns>
        public static (string tempDir, string extractedDir) ExtractZipToTempDir(string zipPath)
        {
            // The "valtaLinInstall_" prefix and the temp root are exactly what CleanupTempDir
            // checks before deleting, so both must change together.
            string tempDir = Path.Combine(Path.GetTempPath(), "valtaLinInstall_" + Guid.NewGuid().ToString().Substring(0, 8));
            string extractedDir = tempDir;
            
            try
            {
                Directory.CreateDirectory(tempDir);
                System.IO.Compression.ZipFile.ExtractToDirectory(zipPath, tempDir);
                
                // Check if the zip contains a single directory at the root
                var directories = Directory.GetDirectories(tempDir);
                var files = Directory.GetFiles(tempDir);
                
                // A single folder with no loose files at the root is unwrapped. For example, a zip
                // holding only "app\x.dll" and "app\y.dll" makes extractedDir point at "...\app".
                if (directories.Length == 1 && files.Length == 0)
                {
                    // If there's only one directory and no files at the root,
                    // use that directory as the source
                    extractedDir = directories[0];
                }
                
                // tempDir is returned separately so the caller cleans up the whole extraction even
                // when extractedDir is a subfolder.
                return (tempDir, extractedDir);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error extracting zip: {ex.Message}", "Extraction Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                CleanupTempDir(tempDir);
                // Both values are null on failure, and the partly extracted folder has already
                // been removed.
                return (null, null);
            }
        }
        
        /// <summary>
        /// Copies all files from source directory to destination directory
        /// </summary>
        /// <param name="sourceDir">Source directory</param>
        /// <param name="destDir">Destination directory</param>
        /// <param name="overwrite">Whether to overwrite existing files</param>
        /// <param name="progressCallback">Callback for progress reporting</param>
        /// <param name="processDeployFiles">Whether to process .deploy files (remove extension)</param>
        /// <param name="showFailureMessages">Whether a failure is reported in a message box (else only on the console)</param>
        /// <returns>False when a file or folder could not be copied</returns>
        public static bool CopyFiles(string sourceDir, string destDir, bool overwrite = true, Action<string, int>? progressCallback = null, bool processDeployFiles = true, bool showFailureMessages = true)
        {
            try
            {
                // Ensure destination directory exists
                if (!Directory.Exists(destDir))
                {
                    Directory.CreateDirectory(destDir);
                }
                
                // Check if we need to use long path format by detecting long path names
                bool useLongPaths = false;
                // Above 200 characters both roots get the "\\?\" prefix. The StartsWith checks
                // keep it from being added twice when a prefixed path is passed back in.
                if (sourceDir.Length > 200 || destDir.Length > 200)
                {
                    Console.WriteLine($"WARNING: Long path detected:");
                    Console.WriteLine($"Source: {sourceDir}");
                    Console.WriteLine($"Destination: {destDir}");
                    
                    // Convert to long path format (\\?\)
                    try
                    {
                        // Only add \\\\?\\ if it doesn't already start with it
                        if (!sourceDir.StartsWith("\\\\?\\"))
                        {
                            sourceDir = "\\\\?\\" + sourceDir;
                        }
                        if (!destDir.StartsWith("\\\\?\\"))
                        {
                            destDir = "\\\\?\\" + destDir;
                        }
                        useLongPaths = true;
                        Console.WriteLine("Enabled long path support");
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Couldn't use long path format: {ex.Message}");
                    }
                }
                
                // Get the total count of files (excluding Backups)
                int totalFiles = CountFiles(sourceDir);
                int copiedFiles = 0;
                
                // Copy all files and directories recursively
                return CopyFilesRecursive(sourceDir, destDir, ref copiedFiles, totalFiles, overwrite, progressCallback, processDeployFiles, useLongPaths);
            }
            catch (Exception ex)
            {
                // A failure outside the per-file handlers, such as failing to create destDir,
                // stops the whole copy at this point.
                if (showFailureMessages)
                    MessageBox.Show($"Error copying files: {ex.Message}", "Copy Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                else
                    Console.WriteLine($"Error copying files: {ex.Message}");
                return false;
            }
        }
        
        /// <summary>
        /// Copies one folder level and then recurses. Errors on one file or one subfolder are
        /// logged and skipped, so one bad entry does not stop the rest; the result is then false.
        /// </summary>
        private static bool CopyFilesRecursive(string sourceDir, string destDir, ref int copiedFiles, int totalFiles, bool overwrite, Action<string, int>? progressCallback, bool processDeployFiles, bool useLongPaths = false)
        {
            // Ensure destination directory exists
            if (!Directory.Exists(destDir))
            {
                Directory.CreateDirectory(destDir);
            }
            bool allCopied = true;
            
            // Copy all files in the current directory
            foreach (string filePath in Directory.GetFiles(sourceDir))
            {
                try
                {
                    // Skip certain files
                    if (ShouldSkipFile(filePath))
                        continue;
                        
                    string fileName = Path.GetFileName(filePath);
                    string destFilePath = Path.Combine(destDir, fileName);
                    
                    // Handle .deploy extension (files are written without the extension)
                    if (processDeployFiles && fileName.EndsWith(".deploy", StringComparison.OrdinalIgnoreCase))
                    {
                        // Remove the .deploy extension
                        destFilePath = destFilePath.Substring(0, destFilePath.Length - 7); // Remove ".deploy"
                    }
                    
                    // Check for long paths
                    if (destFilePath.Length > 240) // Windows path limit is 260 but we need buffer
                    {
                        Console.WriteLine($"Long file path detected: {destFilePath.Length} characters");
                        Console.WriteLine($"File: {destFilePath}");
                        
                        // Use long path support if requested
                        if (useLongPaths && !destFilePath.StartsWith("\\\\?\\"))
                        {
                            destFilePath = "\\\\?\\" + destFilePath;
                        }
                    }
                    
                    // Try copying the file with retries, with expanded error handling
                    try
                    {
                        // A false result is logged and makes the result false, and the file still
                        // counts toward progress below. Without overwrite an existing file is kept.
                        if (!overwrite && File.Exists(destFilePath))
                        {
                            Console.WriteLine($"Keeping existing {fileName}");
                        }
                        else if (!SafeCopyFile(filePath, destFilePath))
                        {
                            Console.WriteLine($"Warning: Could not copy {fileName}, continuing with other files");
                            allCopied = false;
                        }
                    }
                    catch (PathTooLongException)
                    {
                        // If path is too long, try a direct copy approach with a shorter temporary path
                        string tempPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString().Substring(0, 8) + Path.GetExtension(fileName));
                        
                        File.Copy(filePath, tempPath, true);
                        
                        // Then move to destination
                        string destDirectory = Path.GetDirectoryName(destFilePath)!;
                        if (!Directory.Exists(destDirectory) && destDirectory != null)
                        {
                            Directory.CreateDirectory(destDirectory);
                        }
                        
                        // The existing target is deleted first so the move can go through.
                        if (File.Exists(destFilePath))
                        {
                            File.Delete(destFilePath);
                        }
                        
                        File.Move(tempPath, destFilePath);
                        Console.WriteLine($"Successfully worked around long path: {destFilePath}");
                    }
                    
                    // Update progress
                    copiedFiles++;
                    // totalFiles of 0 is excluded so the division never runs on zero. For example,
                    // 3 of 8 gives 37.
                    if (progressCallback != null && totalFiles > 0)
                    {
                        int percentage = (int)((double)copiedFiles / totalFiles * 100);
                        // The value is clamped in case files copied outnumber the earlier count.
                        progressCallback(fileName, Math.Min(percentage, 100));
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Error copying file {filePath}: {ex.Message}");
                    allCopied = false;
                    // Continue with other files
                }
            }
            
            // Recursively copy subdirectories
            foreach (string dirPath in Directory.GetDirectories(sourceDir))
            {
                try
                {
                    string dirName = Path.GetFileName(dirPath);
                    
                    // Skip the Backups directory
                    if (dirName.Equals("Backups", StringComparison.OrdinalIgnoreCase))
                    {
                        Console.WriteLine($"Skipping Backups directory during copy");
                        continue;
                    }
                    
                    string destSubDir = Path.Combine(destDir, dirName);
                    
                    // Check for long directory paths
                    if (destSubDir.Length > 250) // Windows path limit is 260 but we need buffer
                    {
                        Console.WriteLine($"Warning: Long directory path: {destSubDir.Length} characters");
                        Console.WriteLine($"Directory: {destSubDir}");
                    }
                    
                    if (!CopyFilesRecursive(dirPath, destSubDir, ref copiedFiles, totalFiles, overwrite, progressCallback, processDeployFiles, useLongPaths))
                        allCopied = false;
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Error processing directory {dirPath}: {ex.Message}");
                    allCopied = false;
                    // Continue with other directories
                }
            }
            return allCopied;
        }
        
        /// <summary>
        /// Copies specific files from source to destination
        /// </summary>
        public static void CopySpecificFiles(string sourceDir, string destDir, List<string> filesToCopy, Action<string, int>? progressCallback = null)
        {
            try
            {
                // The total is the list length, but missing sources are skipped with no callback.
                // Only successful copies raise the percentage. For example, 2 successes out of 4
                // entries reports 50.
                int totalFiles = filesToCopy.Count;
                int copiedFiles = 0;
                
                foreach (string relativePath in filesToCopy)
                {
                    string sourceFilePath = Path.Combine(sourceDir, relativePath);
                    // The relative path is kept under destDir, and its subfolders are created as
                    // needed.
                    string destFilePath = Path.Combine(destDir, relativePath);
                    
                    // Ensure the file exists in the source
                    if (File.Exists(sourceFilePath))
                    {
                        // Ensure destination directory exists
                        string? destDirPath = Path.GetDirectoryName(destFilePath);
                        if (!string.IsNullOrEmpty(destDirPath) && !Directory.Exists(destDirPath))
                        {
                            Directory.CreateDirectory(destDirPath);
                        }
                        
                        // Copy the file with retries and better error handling
                        bool success = SafeCopyFile(sourceFilePath, destFilePath);
                        if (success)
                        {
                            copiedFiles++;
                        }
                        
                        // Update progress
                        if (progressCallback != null && totalFiles > 0)
                        {
                            int percentage = (int)((double)copiedFiles / totalFiles * 100);
                            progressCallback(relativePath, Math.Min(percentage, 100));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error copying specific files: {ex.Message}", "Copy Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        
        /// <summary>
        /// Creates a backup of files from the specified source to the backup directory
        /// </summary>
        public static bool CreateBackup(string sourcePath, string backupPath, List<string>? filesToBackup = null)
        {
            try
            {
                // Ensure backup directory exists
                if (!Directory.Exists(backupPath))
                {
                    Directory.CreateDirectory(backupPath);
                }
                
                // A null or empty list means the whole tree is backed up, minus Backups folders,
                // temp files and logs.
                if (filesToBackup != null && filesToBackup.Count > 0)
                {
                    // Backup only specified files
                    foreach (string relPath in filesToBackup)
                    {
                        string sourceFilePath = Path.Combine(sourcePath, relPath);
                        if (File.Exists(sourceFilePath))
                        {
                            string destFilePath = Path.Combine(backupPath, relPath);
                            string? destDirPath = Path.GetDirectoryName(destFilePath);
                            
                            if (!string.IsNullOrEmpty(destDirPath) && !Directory.Exists(destDirPath))
                            {
                                Directory.CreateDirectory(destDirPath);
                            }
                            
                            // Listed files are copied directly without retries, so a locked file
                            // throws and the whole backup returns false.
                            File.Copy(sourceFilePath, destFilePath, true);
                        }
                    }
                }
                else
                {
                    // Backup entire directory (excluding Backups folder); a file that could not be
                    // copied fails the backup
                    if (!CopyFiles(sourcePath, backupPath, true, null, true))
                        throw new IOException("Some files could not be copied.");
                }
                
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error creating backup: {ex.Message}", "Backup Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }
        
        /// <summary>
        /// Safely cleans up a temporary directory with better safeguards against deleting development folders
        /// </summary>
        /// <param name="tempDir">The temporary directory to clean up</param>
        public static void CleanupTempDir(string tempDir)
        {
            try
            {
                // Only delete directories that:
                // 1. Are not null
                // 2. Exist
                // 3. Contain our expected naming pattern/prefix (to avoid deleting important folders)
                // 4. Are in the system temp directory (to avoid deleting project folders)
                if (!string.IsNullOrEmpty(tempDir) && 
                    Directory.Exists(tempDir) && 
                    tempDir.Contains("valtaLinInstall_") && 
                    tempDir.StartsWith(Path.GetTempPath()))
                {
                    Directory.Delete(tempDir, true);
                }
            }
            catch
            {
                // Ignore errors on cleanup
            }
        }
        
        /// <summary>
        /// Counts the number of files in a directory recursively (excluding Backups).
        /// </summary>
        private static int CountFiles(string directory)
        {
            // Unreadable folders count as 0 and are logged rather than thrown.
            try
            {
                int count = 0;
                
                // Count files in this directory
                foreach (string file in Directory.GetFiles(directory))
                {
                    if (!ShouldSkipFile(file))
                    {
                        count++;
                    }
                }
                
                // Count files in subdirectories (but skip Backups)
                foreach (string dir in Directory.GetDirectories(directory))
                {
                    if (!Path.GetFileName(dir).Equals("Backups", StringComparison.OrdinalIgnoreCase))
                    {
                        count += CountFiles(dir);
                    }
                }
                
                return count;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error counting files: {ex.Message}");
                return 0;
            }
        }
        
        /// <summary>
        /// Gets the relative path of a file within a directory
        /// </summary>
        private static string GetRelativePath(string fullPath, string basePath)
        {
            // A trailing separator is added first, so "C:\a" with "C:\a\b\c.txt" gives "b\c.txt"
            // instead of "\b\c.txt".
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                basePath += Path.DirectorySeparatorChar;
            }
            
            if (fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
            {
                // Paths under a different base come back unchanged as full paths.
                return fullPath.Substring(basePath.Length);
            }
            
            return fullPath;
        }
        
        /// <summary>
        /// Determines if a file should be skipped during backup/copy operations
        /// </summary>
        private static bool ShouldSkipFile(string filePath)
        {
            // This excludes *.tmp, *.log and any name that starts with a dot. It is used for
            // listing, counting and copying alike.
            string fileName = Path.GetFileName(filePath);
            
            // Skip temporary files, log files, etc.
            return fileName.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase) || 
                   fileName.EndsWith(".log", StringComparison.OrdinalIgnoreCase) ||
                   fileName.StartsWith(".");
        }
        
        /// <summary>
        /// Safely copies a file with retry logic for overcoming file locks
        /// </summary>
        public static bool SafeCopyFile(string sourcePath, string destPath, int maxRetries = 5, int retryDelayMs = 500)
        {
            string fileName = Path.GetFileName(sourcePath);
            
            // Special handling for cyneTia.exe - it's usually locked by the running process
            if (fileName.Equals("cyneTia.exe", StringComparison.OrdinalIgnoreCase))
            {
                Console.WriteLine($"Skipping {fileName} - handled by self-update mechanism");
                return true; // Return true as this is expected to be handled by the self-update process
            }
            
            // maxRetries of 0 or less skips the loop and returns false without trying.
            for (int attempt = 0; attempt < maxRetries; attempt++)
            {
                try
                {
                    File.Copy(sourcePath, destPath, true);
                    return true; // Success
                }
                catch (IOException ex) when (attempt < maxRetries - 1)
                {
                    Console.WriteLine($"Copy attempt {attempt + 1}/{maxRetries} failed for {fileName}: {ex.Message}");
                    Console.WriteLine($"Retrying in {retryDelayMs}ms...");
                    System.Threading.Thread.Sleep(retryDelayMs);
                    continue;
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Error copying {fileName}: {ex.Message}");
                    return false;
                }
            }
            
            Console.WriteLine($"Failed to copy {fileName} after {maxRetries} attempts");
            return false;
        }
        
        /// <summary>
        /// Safely deletes a file with retry logic for overcoming file locks
        /// </summary>
        public static bool SafeDeleteFile(string filePath, int maxRetries = 3)
        {
            // A missing file counts as deleted.
            if (!File.Exists(filePath))
                return true;
                
            for (int attempt = 0; attempt < maxRetries; attempt++)
            {
                try
                {
                    File.Delete(filePath);
                    return true; // Success
                }
                catch (IOException)
                {
                    // The file might be locked, wait and try again
                    System.Threading.Thread.Sleep(100);
                    continue;
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Error deleting file {filePath}: {ex.Message}");
                    return false;
                }
            }
            
            // This is reached only when every attempt hit an IOException.
            return false; // All attempts failed
        }
        
        /// <summary>
        /// Verifies that a file exists and is at least the expected size
        /// </summary>
        public static bool VerifyFile(string filePath, long minSizeBytes = 1)
        {
            try
            {
                if (!File.Exists(filePath))
                    return false;
                    
                var fileInfo = new FileInfo(filePath);
                // The default minimum of 1 byte means an existing empty file fails the check.
                return fileInfo.Length >= minSizeBytes;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error verifying file {filePath}: {ex.Message}");
                return false;
            }
        }
        
        /// <summary>
        /// Safely deletes a directory and all its contents with better safeguards against problems
        /// </summary>
        /// <param name="directoryPath">The directory path to delete</param>
        /// <param name="recursive">Whether to delete subdirectories</param>
        /// <returns>True if successful, false otherwise</returns>
        public static bool SafeDeleteDirectory(string directoryPath, bool recursive = true)
        {
            if (!Directory.Exists(directoryPath))
                return true;
                
            try
            {
                // Check for and remove read-only attributes
                if (recursive)
                {
                    var files = Directory.GetFiles(directoryPath, "*", SearchOption.AllDirectories);
                    foreach (var file in files)
                    {
                        try
                        {
                            File.SetAttributes(file, FileAttributes.Normal);
                        }
                        catch
                        {
                            // Ignore errors setting attributes
                        }
                    }
                }
                
                // With recursive false this only succeeds on an empty folder. Otherwise the
                // exception is logged and false is returned.
                Directory.Delete(directoryPath, recursive);
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error deleting directory {directoryPath}: {ex.Message}");
                return false;
            }
        }
        
        /// <summary>
        /// Ensures a directory exists by creating it if necessary
        /// </summary>
        /// <param name="directoryPath">The directory path to ensure</param>
        /// <returns>True if successful, false otherwise</returns>
        public static bool EnsureDirectoryExists(string directoryPath)
        {
            try
            {
                if (!Directory.Exists(directoryPath))
                {
                    Directory.CreateDirectory(directoryPath);
                }
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error creating directory {directoryPath}: {ex.Message}");
                return false;
            }
        }
    }
}
