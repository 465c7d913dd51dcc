/*
 * Creates and removes Windows .lnk shortcuts for installed executables on the desktop and in the
 * Start menu, and can copy embedded icon resources into the temp folder. The create methods build
 * a target from an install folder and an executable, clear any older shortcut of the same name,
 * and pass the details to CreateShortcutFile. That method fills a shell link COM object through
 * IShellLink and saves it through IPersistFile; CreateDesktopShortcut and CreateStartMenuShortcut
 * also require the .lnk to exist afterwards before reporting success. Start menu creation walks
 * two folder lookups and then falls back to a renamed desktop shortcut. Removal searches the
 * per-user and all-users desktops and several Start menu folders through DeleteShortcutWithRetry,
 * which retries on IOException and ends with a cmd del fallback. Progress and errors go to the
 * console, and failures are mostly reported as false rather than thrown.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;
using System.Runtime.InteropServices;

namespace _cyneTia
{
    public static partial class ShortcutManager
    {
        // Windows API constants
        private const int CSIDL_DESKTOP = 0x0000;
        private const int CSIDL_PROGRAMS = 0x0002; // Start menu
        private const int CSIDL_COMMON_DESKTOP = 0x0019; // Public desktop
        private const int CSIDL_COMMON_PROGRAMS = 0x0017; // Public start menu
        
        // Import for resolving special folder paths
        [DllImport("shell32.dll", EntryPoint = "SHGetFolderPath")]
        private static extern int SHGetFolderPath(IntPtr hwndOwner, int nFolder, IntPtr hToken, uint dwFlags, [Out] StringBuilder pszPath);
        
        // Create desktop shortcut
        public static bool CreateDesktopShortcut(string targetPath)
        {
            // Default assumes valtaLinGhost
            return CreateDesktopShortcut(targetPath, "valtaLinGhost.exe", "valtaLin Ghost", true);
        }
        
        // Create desktop shortcut with custom executable and product name
        public static bool CreateDesktopShortcut(string targetPath, string exeName, string productName, bool isOffline)
        {
            // The shortcut is written to the current user's desktop as <productName>.lnk and
            // points at targetPath joined with exeName. For targetPath C:\Apps\Tool and exeName
            // Tool.exe, the target is C:\Apps\Tool\Tool.exe and the working directory is
            // C:\Apps\Tool.
            try
            {
                Console.WriteLine($"Creating desktop shortcut for: {productName} ({exeName})");
                
                // Get target executable path
                string exePath = Path.Combine(targetPath, exeName);
                
                // Verify executable exists
                if (!File.Exists(exePath))
                {
                    // A missing executable only produces a warning and the shortcut is still
                    // written. Because iconPath then names a missing file, CreateShortcutFile
                    // leaves the icon location unset.
                    Console.WriteLine($"Warning: Target executable does not exist: {exePath}");
                }
                
                // Create shortcut using WinForms
                string shortcutPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                    productName + ".lnk"
                );
                
                Console.WriteLine($"Creating shortcut at: {shortcutPath}");
                
                // Ensure directory exists
                string shortcutDir = Path.GetDirectoryName(shortcutPath);
                // The directory of the shortcut path is the desktop folder itself, so this only
                // matters when that folder has not been created yet.
                if (!Directory.Exists(shortcutDir))
                {
                    Directory.CreateDirectory(shortcutDir);
                }
                
                // Delete existing shortcut if it exists
                if (File.Exists(shortcutPath))
                {
                    try
                    {
                        // File.Delete refuses read-only files, so the attributes are reset first.
                        // A failed delete is only logged; the method carries on, and the later
                        // save and existence check decide the result.
                        File.SetAttributes(shortcutPath, FileAttributes.Normal);
                        File.Delete(shortcutPath);
                        Console.WriteLine("Deleted existing shortcut");
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Warning: Failed to delete existing shortcut: " + ex.Message);
                    }
                }
                
                // Use the executable's own icon
                string iconPath = exePath;
                // The executable doubles as the icon source, so the shortcut shows the first icon
                // embedded in it (index 0 in CreateShortcutFile).
                Console.WriteLine("Using icon from executable: " + iconPath);
                
                // Use native Windows API to create the shortcut
                bool success = CreateShortcutFile(shortcutPath, exePath, targetPath, productName, iconPath);
                
                // Verify the shortcut was created
                bool exists = File.Exists(shortcutPath);
                // Both conditions are needed: CreateShortcutFile returns true whenever no COM call
                // threw, and the file check confirms that the .lnk actually landed on disk.
                Console.WriteLine(success && exists 
                    ? "Desktop shortcut created successfully" 
                    : "Failed to create desktop shortcut");
                
                return success && exists;
            }
            catch (Exception ex)
            {
                // Any unexpected exception, such as one from creating the desktop folder, ends
                // here, and the method reports false instead of propagating it.
                Console.WriteLine("Error creating desktop shortcut: " + ex.Message);
                Console.WriteLine("Stack trace: " + ex.StackTrace);
                return false;
            }
        }
        
        // Create start menu shortcut
        public static bool CreateStartMenuShortcut(string targetPath)
        {
            // Default assumes valtaLinGhost
            return CreateStartMenuShortcut(targetPath, "valtaLinGhost.exe", "valtaLin Ghost", true);
        }
        
        // Create start menu shortcut with custom executable and product name
        public static bool CreateStartMenuShortcut(string targetPath, string exeName, string productName, bool isOffline)
        {
            // Unlike the desktop variant, this tries several places in turn and stops at the first
            // that works. It tries <StartMenu>\Programs\<productName> first, then the folder
            // returned by SHGetFolderPath for CSIDL_PROGRAMS joined with productName, and finally
            // a renamed shortcut on the desktop.
            try
            {
                Console.WriteLine($"Creating start menu shortcut for: {productName} ({exeName})");
                
                // Get target executable path
                string exePath = Path.Combine(targetPath, exeName);
                
                // Verify executable exists
                if (!File.Exists(exePath))
                {
                    Console.WriteLine($"Warning: Target executable does not exist: {exePath}");
                }
                
                // Create shortcut in start menu directory
                string startMenuFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),
                    "Programs",
                    productName
                );
                
                // Also try alternate location
                StringBuilder path = new StringBuilder(260);
                // The buffer holds 260 characters, the MAX_PATH limit this API expects. The call
                // normally names the same per-user Programs folder as the lookup above, so the
                // second pass mostly repeats the first through a different route.
                SHGetFolderPath(IntPtr.Zero, CSIDL_PROGRAMS, IntPtr.Zero, 0, path);
                // Joining productName keeps the same Programs\<productName> layout as the first
                // location.
                string alternateLocation = Path.Combine(path.ToString(), productName);
                
                // Try both locations
                string[] locations = new string[] { startMenuFolder, alternateLocation };
                
                // Use the executable's own icon
                string iconPath = exePath;
                bool success = false;
                
                // Each folder gets its own try, so an exception in one, such as access denied
                // while creating the directory, is logged and the next location is still tried.
                // break leaves the loop on the first verified success.
                foreach (string folder in locations)
                {
                    Console.WriteLine("Attempting to create shortcut in: " + folder);
                    
                    try
                    {
                        // Ensure directory exists
                        if (!Directory.Exists(folder))
                        {
                            Directory.CreateDirectory(folder);
                            Console.WriteLine("Created directory: " + folder);
                        }
                        
                        // The shortcut sits inside a subfolder named after the product, for
                        // example Programs\Tool\Tool.lnk when productName is Tool.
                        // DeleteStartMenuShortcut later looks in that same subfolder.
                        string shortcutPath = Path.Combine(folder, productName + ".lnk");
                        
                        // Delete existing shortcut if it exists
                        if (File.Exists(shortcutPath))
                        {
                            try
                            {
                                // Read-only attributes are cleared so File.Delete can proceed. A
                                // failure here is only a warning, and creation is still attempted
                                // in this folder.
                                File.SetAttributes(shortcutPath, FileAttributes.Normal);
                                File.Delete(shortcutPath);
                                Console.WriteLine("Deleted existing shortcut");
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine("Warning: Failed to delete existing shortcut: " + ex.Message);
                            }
                        }
                        
                        // Use native Windows API to create the shortcut and verify it was created
                        if (CreateShortcutFile(shortcutPath, exePath, targetPath, productName, iconPath) && File.Exists(shortcutPath))
                        {
                            Console.WriteLine("Start menu shortcut created successfully at: " + shortcutPath);
                            success = true;
                            break;
                        }
                        
                        // Reached when CreateShortcutFile returned false after a failed COM call,
                        // or when the .lnk is missing afterwards; the loop then moves to the next
                        // folder.
                        Console.WriteLine("Failed to create shortcut at: " + shortcutPath);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Error creating shortcut in " + folder + ": " + ex.Message);
                        // Continue with next location
                    }
                }
                
                // Fallback: If we still failed, try a desktop-based location that we know is accessible
                if (!success)
                {
                    Console.WriteLine("Attempting to create start menu shortcut in user's desktop as fallback");
                    // The fallback name gets a " (Start Menu)" suffix, so for productName Tool it
                    // becomes Tool (Start Menu).lnk and does not replace Tool.lnk written by
                    // CreateDesktopShortcut. No existing file is removed first on this path.
                    string fallbackPath = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                        productName + " (Start Menu).lnk"
                    );
                    
                    try
                    {
                        success = CreateShortcutFile(fallbackPath, exePath, targetPath, productName, iconPath) &&
                                  File.Exists(fallbackPath);
                        
                        Console.WriteLine(success 
                            ? "Fallback shortcut created successfully" 
                            : "Failed to create fallback shortcut");
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Error creating fallback shortcut: " + ex.Message);
                    }
                }
                
                // True if either Start menu folder or the desktop fallback produced a verified
                // shortcut.
                return success;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error creating start menu shortcut: " + ex.Message);
                Console.WriteLine("Stack trace: " + ex.StackTrace);
                return false;
            }
        }
        
        // Native Windows API for creating shortcuts (works in PublishSingleFile mode)
        private static bool CreateShortcutFile(string shortcutPath, string targetExe, string workingDirectory, string description, string iconPath)
        {
            // Only target, working directory, description and, when the file exists, icon are set;
            // arguments, hotkey and show command keep the object's defaults. The description
            // receives the product name from every caller here. A true result only means no call
            // threw, which is why the callers that need certainty check File.Exists themselves.
            try
            {
                // Create COM interface-based shortcut 
                object shell = new ShellLink();
                // The cast performs a COM QueryInterface. If the object does not support the
                // interface, an InvalidCastException is thrown and caught below, giving false.
                IShellLink link = (IShellLink)shell;
                
                link.SetPath(targetExe);
                link.SetWorkingDirectory(workingDirectory);
                link.SetDescription(description);
                
                // Set icon if provided
                if (!string.IsNullOrEmpty(iconPath) && File.Exists(iconPath))
                {
                    // Icon index 0 selects the first icon resource in the file. An empty or
                    // nonexistent iconPath simply leaves the icon location unset.
                    link.SetIconLocation(iconPath, 0);
                }
                
                // Save with the provided file path
                System.Runtime.InteropServices.ComTypes.IPersistFile persistFile = (System.Runtime.InteropServices.ComTypes.IPersistFile)shell;
                // The second argument, false, tells the object not to adopt shortcutPath as its
                // current file; the .lnk is still written at shortcutPath.
                persistFile.Save(shortcutPath, false);
                
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error creating shortcut file: " + ex.Message);
                return false;
            }
        }
        
        // Create shortcuts for Software Manager
        public static bool CreateSoftwareManagerShortcuts(string softwareManagerPath, bool createDesktop = true, bool createStartMenu = true)
        {
            // Here the caller passes the full executable path rather than a folder and a name, and
            // a missing executable is a hard failure instead of a warning. success starts true,
            // and each requested shortcut that fails clears it, so with both flags false the
            // method returns true after only the existence check.
            bool success = true;
            
            if (!File.Exists(softwareManagerPath))
            {
                Console.WriteLine("Software Manager not found at: " + softwareManagerPath);
                return false;
            }
            
            // Get Software Manager directory
            string dir = Path.GetDirectoryName(softwareManagerPath);
            string productName = "valtaLin Software Manager";
            
            // Create desktop shortcut
            if (createDesktop)
            {
                try
                {
                    string shortcutPath = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                        productName + ".lnk"
                    );
                    
                    Console.WriteLine("Creating Software Manager desktop shortcut: " + shortcutPath);
                    
                    // Delete existing shortcut if it exists
                    if (File.Exists(shortcutPath))
                    {
                        // Unlike the other create methods, a failed delete here is not caught
                        // locally. It jumps to the catch below, skips creating this shortcut and
                        // sets success to false.
                        File.SetAttributes(shortcutPath, FileAttributes.Normal);
                        File.Delete(shortcutPath);
                    }
                    
                    // Use native Windows API to create the shortcut
                    if (CreateShortcutFile(shortcutPath, softwareManagerPath, dir, productName, softwareManagerPath))
                    {
                        Console.WriteLine("Software Manager desktop shortcut created successfully");
                    }
                    else
                    {
                        Console.WriteLine("Failed to create Software Manager desktop shortcut");
                        success = false;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error creating Software Manager desktop shortcut: " + ex.Message);
                    success = false;
                }
            }
            
            // Create start menu shortcut
            if (createStartMenu)
            {
                // The Start menu shortcut goes into a fixed folder under Programs rather than a
                // folder named after the product. The CreateDirectory call below does nothing when
                // the folder already exists. DeleteStartMenuShortcut also searches this folder.
                try
                {
                    // Create in valtaLin folder
                    string folder = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),
                        "Programs",
                        "valtaLin"
                    );
                    
                    // Ensure directory exists
                    Directory.CreateDirectory(folder);
                    
                    string shortcutPath = Path.Combine(folder, productName + ".lnk");
                    
                    Console.WriteLine("Creating Software Manager start menu shortcut: " + shortcutPath);
                    
                    // Delete existing shortcut if it exists
                    if (File.Exists(shortcutPath))
                    {
                        // This delete is also not caught locally, so an exception here skips
                        // creation and clears success.
                        File.SetAttributes(shortcutPath, FileAttributes.Normal);
                        File.Delete(shortcutPath);
                    }
                    
                    // Create the shortcut using native Windows API
                    if (CreateShortcutFile(shortcutPath, softwareManagerPath, dir, productName, softwareManagerPath))
                    {
                        Console.WriteLine("Software Manager start menu shortcut created successfully");
                    }
                    else
                    {
                        Console.WriteLine("Failed to create Software Manager start menu shortcut");
                        success = false;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error creating Software Manager start menu shortcut: " + ex.Message);
                    success = false;
                }
            }
            
            // The desktop and Start menu outcomes are combined: the result is false if either
            // requested shortcut failed, even when the other was created.
            return success;
        }
        
        // Delete desktop shortcut
        public static bool DeleteDesktopShortcut()
        {
            // Uses the same default product name as the parameterless create methods, so the
            // shortcut they write is the one removed.
            return DeleteDesktopShortcut("valtaLin Ghost");
        }
        
        // Delete desktop shortcut with custom product name
        public static bool DeleteDesktopShortcut(string productName)
        {
            // Both the per-user and the all-users desktop are checked, and each is attempted
            // regardless of the other's result, so a shortcut present in both places is removed
            // from both when deletion succeeds. Returns true if at least one file was removed;
            // false covers both nothing found and could not delete.
            try
            {
                Console.WriteLine("Attempting to delete desktop shortcut for: " + productName);
                
                // Try both personal and public desktop
                string[] desktopPaths = new string[] {
                    Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory)
                };
                
                bool anySuccess = false;
                string shortcutName = productName + ".lnk";
                
                foreach (string desktopPath in desktopPaths)
                {
                    if (DeleteShortcutWithRetry(desktopPath, shortcutName, 3))
                    {
                        anySuccess = true;
                    }
                }
                
                return anySuccess;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error in DeleteDesktopShortcut: " + ex.Message);
                return false;
            }
        }
        
        // Delete start menu shortcut
        public static bool DeleteStartMenuShortcut()
        {
            return DeleteStartMenuShortcut("valtaLin Ghost");
        }
        
        // Delete start menu shortcut with custom product name
        public static bool DeleteStartMenuShortcut(string productName)
        {
            try
            {
                // Looks for <productName>.lnk in four folders: the per-user and all-users
                // Programs\<productName> folders, and the per-user and all-users copies of the
                // fixed folder used by CreateSoftwareManagerShortcuts. Every folder is tried, even
                // after an earlier success.
                Console.WriteLine("Attempting to delete start menu shortcut for: " + productName);
                bool anySuccess = false;
                string shortcutName = productName + ".lnk";
                
                // User start menu
                string userStartMenu = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),
                    "Programs",
                    productName
                );
                
                // Common start menu (all users)
                string commonStartMenu = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu),
                    "Programs",
                    productName
                );
                
                // Also try valtaLin folder for software manager shortcuts
                string user3WavesMenu = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),
                    "Programs",
                    "valtaLin"
                );
                
                string common3WavesMenu = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu),
                    "Programs",
                    "valtaLin"
                );
                
                // Try all the possible locations
                string[] locations = new string[] { 
                    userStartMenu, commonStartMenu, 
                    user3WavesMenu, common3WavesMenu
                };
                
                foreach (string folder in locations)
                {
                    if (DeleteShortcutWithRetry(folder, shortcutName, 3))
                    {
                        // A folder is removed only after a shortcut was deleted from it and only
                        // when it holds no files and no subfolders. For productName Tool,
                        // Programs\Tool disappears once Tool.lnk was its last entry, while the
                        // fixed shared folder survives as long as other shortcuts remain in it.
                        anySuccess = true;
                        
                        // Try to clean up empty directory
                        try 
                        {
                            if (Directory.Exists(folder) && 
                                Directory.GetFiles(folder).Length == 0 && 
                                Directory.GetDirectories(folder).Length == 0)
                            {
                                // Directory.Delete without the recursive flag throws on a
                                // non-empty folder, and the emptiness check above avoids that
                                // case. Any remaining error is only logged and does not change
                                // anySuccess.
                                Directory.Delete(folder);
                                Console.WriteLine("Deleted empty directory: " + folder);
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("Failed to delete start menu directory: " + ex.Message);
                        }
                    }
                }
                
                return anySuccess;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error in DeleteStartMenuShortcut: " + ex.Message);
                return false;
            }
        }
        
        // Remove both shortcuts
        public static void DeleteAllShortcuts(string productName)
        {
            // The results of both deletions are ignored, and the Start menu pass runs even when
            // the desktop pass found nothing.
            Console.WriteLine("Removing all shortcuts for: " + productName);
            DeleteDesktopShortcut(productName);
            DeleteStartMenuShortcut(productName);
        }

        /// <summary>
        /// Deletes a shortcut with retry attempts, even if file is in use
        /// </summary>
        /// <param name="directory">Directory containing the shortcut</param>
        /// <param name="shortcutName">Name of the shortcut file</param>
        /// <param name="maxRetries">Maximum number of retry attempts</param>
        /// <returns>True if the shortcut was successfully deleted, false otherwise</returns>
        private static bool DeleteShortcutWithRetry(string directory, string shortcutName, int maxRetries = 3)
        {
            // Returns false without any attempt when the folder or the file is absent, so callers
            // cannot tell nothing to delete from deletion failed by the result alone.
            if (!Directory.Exists(directory)) 
            {
                Console.WriteLine("Directory does not exist: " + directory);
                return false;
            }
            
            string fullPath = Path.Combine(directory, shortcutName);
            Console.WriteLine("Checking for shortcut at: " + fullPath);
            
            if (!File.Exists(fullPath))
            {
                Console.WriteLine("Shortcut does not exist: " + fullPath);
                return false;
            }
            
            Console.WriteLine("Attempting to delete shortcut: " + fullPath);
            
            // The loop runs maxRetries times; with zero or less it never runs and false is
            // returned. Example with 3: an IOException on attempts 1 and 2 each triggers a 500 ms
            // wait. On attempt 3 the filter no longer matches, so the general catch runs and tries
            // the cmd fallback.
            for (int attempt = 1; attempt <= maxRetries; attempt++)
            {
                try
                {
                    // Remove any read-only attribute if present
                    File.SetAttributes(fullPath, FileAttributes.Normal);
                    File.Delete(fullPath);
                    Console.WriteLine("Successfully deleted shortcut: " + fullPath);
                    return true;
                }
                catch (IOException) when (attempt < maxRetries)
                {
                    // If the file is in use, wait and retry
                    Console.WriteLine($"Shortcut in use, waiting to retry... (Attempt {attempt}/{maxRetries})");
                    // Only an IOException with attempts still remaining gets this wait.
                    Thread.Sleep(500); // Wait 500ms before retry
                }
                catch (Exception ex)
                {
                    // Other exceptions, such as UnauthorizedAccessException, land here on every
                    // attempt. Before the last attempt they are only logged, and the loop retries
                    // immediately without sleeping.
                    Console.WriteLine($"Failed to delete shortcut '{shortcutName}' (Attempt {attempt}/{maxRetries}): {ex.Message}");
                    
                    // On last attempt, try using a command line as a fallback when the path can be quoted safely
                    if (attempt == maxRetries && fullPath.IndexOfAny(new[] { '"', '%' }) < 0)
                    {
                        // A double quote could end the quoted argument early, and cmd can expand a
                        // percent sign as a variable reference, so paths containing either skip
                        // this step. /F also deletes read-only files, and /Q suppresses the
                        // confirmation prompt.
                        try 
                        {
                            // Try using cmd del as fallback
                            using var process = new System.Diagnostics.Process();
                            process.StartInfo.FileName = "cmd.exe";
                            process.StartInfo.Arguments = $"/c del /F /Q \"{fullPath}\"";
                            process.StartInfo.UseShellExecute = false;
                            process.StartInfo.CreateNoWindow = true;
                            process.Start();
                            // WaitForExit has no timeout, so this blocks until cmd finishes. The
                            // exit code is not read; success is judged only by whether the file is
                            // gone.
                            process.WaitForExit();
                            
                            // Check if deletion was successful
                            if (!File.Exists(fullPath))
                            {
                                Console.WriteLine("Successfully deleted shortcut via cmd: " + fullPath);
                                return true;
                            }
                        }
                        catch (Exception ex2)
                        {
                            Console.WriteLine("Failed to delete via cmd: " + ex2.Message);
                        }
                    }
                }
            }
            
            // Reached when every attempt failed and the cmd fallback was skipped, threw or left
            // the file in place.
            return false;
        }

        // Extract the online icon from resources to disk
        private static string ExtractOnlineIconToDisk()
        {
            // The icon goes to a fixed file name in the temp folder. When that file already exists
            // it is reused untouched, and resources are read only when it is absent. The returned
            // path names either this .ico or, as a last resort, the system shell32.dll.
            string iconPath = Path.Combine(Path.GetTempPath(), "valtaLinLogo.ico");
            try
            {
                // Always create a fresh icon to make sure permissions are correct
                if (!File.Exists(iconPath))
                {
                    // Try multiple possible resource names
                    string[] resourceNames = new string[] {
                        "_cyneTia.valtaLinLogoUpdate.ico",
                        "_cyneTia.valtaLinLogo.ico",
                        "_cyneTia.Resources.valtaLinLogo.ico"
                    };
                    
                    bool resourceFound = false;
                    // Resource names are tried in the listed order, and the first one present
                    // wins. GetManifestResourceStream yields null for a missing name, which moves
                    // the loop on to the next name.
                    foreach (string resourceName in resourceNames)
                    {
                        using (Stream stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
                        {
                            if (stream != null)
                            {
                                using (FileStream fileStream = new FileStream(iconPath, FileMode.Create, FileAccess.Write))
                                {
                                    stream.CopyTo(fileStream);
                                }
                                Console.WriteLine($"Online icon extracted from {resourceName} to: {iconPath}");
                                resourceFound = true;
                                break;
                            }
                        }
                    }
                    
                    if (!resourceFound)
                    {
                        // When no name matches, the standard application icon from SystemIcons is
                        // saved in ICO format instead, so a file is still produced at iconPath.
                        Console.WriteLine("Warning: Online icon resource not found. Using fallback icon.");
                        // Create a simple fallback icon if resource not found
                        Icon fallbackIcon = System.Drawing.SystemIcons.Application;
                        using (FileStream fileStream = new FileStream(iconPath, FileMode.Create, FileAccess.Write))
                        {
                            fallbackIcon.Save(fileStream);
                        }
                    }
                }
                else
                {
                    Console.WriteLine("Using existing online icon at: " + iconPath);
                }
            }
            catch (Exception ex)
            {
                // An exception here can follow a partly written file. The fallback reopens it with
                // FileMode.Create, which truncates it before the standard application icon is
                // saved.
                Console.WriteLine("Error extracting online icon: " + ex.Message);
                
                // Try to create a fallback icon as a last resort
                try
                {
                    Icon fallbackIcon = System.Drawing.SystemIcons.Application;
                    using (FileStream fileStream = new FileStream(iconPath, FileMode.Create, FileAccess.Write))
                    {
                        fallbackIcon.Save(fileStream);
                    }
                }
                catch
                {
                    // If all else fails, return path to Windows shell32.dll which contains many standard icons
                    iconPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "shell32.dll");
                }
            }
            
            // Callers receive either the temp .ico or the shell32.dll path, so the value must be
            // used as a generic icon source and not assumed to be an .ico file.
            return iconPath;
        }

        // Extract the ghost icon from resources to disk
        private static string ExtractGhostIconToDisk()
        {
            // Uses the same scheme as ExtractOnlineIconToDisk but with a single resource name and
            // its own temp file, so both icons can exist side by side. An existing file is reused
            // here as well.
            string iconPath = Path.Combine(Path.GetTempPath(), "valtaLinLogoGhost.ico");
            try
            {
                // Always create a fresh icon to make sure permissions are correct
                if (!File.Exists(iconPath))
                {
                    // Debug output of all manifest resources
                    string[] resourceNames = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceNames();
                    // Before reading, every manifest resource name in the assembly is printed,
                    // which shows the exact name to use when the lookup below returns null.
                    Console.WriteLine("Available resources:");
                    foreach (string res in resourceNames)
                    {
                        Console.WriteLine("- " + res);
                    }
                    
                    // The manifest name must match exactly, including the namespace prefix. A null
                    // stream leads to the fallback branch rather than to an exception.
                    using (Stream stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("_cyneTia.valtaLinLogoGhost.ico"))
                    {
                        if (stream != null)
                        {
                            using (FileStream fileStream = new FileStream(iconPath, FileMode.Create, FileAccess.Write))
                            {
                                stream.CopyTo(fileStream);
                            }
                            Console.WriteLine("Icon extracted to: " + iconPath);
                        }
                        else
                        {
                            Console.WriteLine("Warning: Icon resource not found. Using fallback icon.");
                            // Create a simple fallback icon if resource not found
                            Icon fallbackIcon = System.Drawing.SystemIcons.Application;
                            using (FileStream fileStream = new FileStream(iconPath, FileMode.Create, FileAccess.Write))
                            {
                                fallbackIcon.Save(fileStream);
                            }
                            Console.WriteLine("Fallback icon created");
                        }
                    }
                }
                else
                {
                    Console.WriteLine("Using existing icon at: " + iconPath);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error extracting icon: " + ex.Message);
                
                // Try to create a fallback icon as a last resort
                try
                {
                    Icon fallbackIcon = System.Drawing.SystemIcons.Application;
                    using (FileStream fileStream = new FileStream(iconPath, FileMode.Create, FileAccess.Write))
                    {
                        fallbackIcon.Save(fileStream);
                    }
                    Console.WriteLine("Created fallback icon after error");
                }
                catch
                {
                    // If all else fails, return path to Windows shell32.dll which contains many standard icons
                    iconPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "shell32.dll");
                    // Reached only when even saving the fallback icon failed.
                    Console.WriteLine("Using system icon as last resort: " + iconPath);
                }
            }
            
            return iconPath;
        }

        // COM interface for shortcut creation
        [ComImport]
        [Guid("000214F9-0000-0000-C000-000000000046")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellLink
        {
            /// <summary>
            /// With InterfaceIsIUnknown, calls bind by position in the COM vtable, so these members
            /// must stay in this exact order and none may be removed, even the ones this code never
            /// calls. Reordering would make, for example, SetPath invoke a different native method.
            /// </summary>
            void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszFile, int cchMaxPath, IntPtr pfd, uint fFlags);
            void GetIDList(out IntPtr ppidl);
            void SetIDList(IntPtr pidl);
            void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszName, int cchMaxName);
            void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string pszName);
            void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszDir, int cchMaxPath);
            void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string pszDir);
            void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszArgs, int cchMaxPath);
            void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string pszArgs);
            void GetHotkey(out short pwHotkey);
            void SetHotkey(short wHotkey);
            void GetShowCmd(out int piShowCmd);
            void SetShowCmd(int iShowCmd);
            void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszIconPath, int cchIconPath, out int piIcon);
            void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string pszIconPath, int iIcon);
            void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string pszPathRel, uint dwReserved);
            void Resolve(IntPtr hwnd, uint fFlags);
            void SetPath([MarshalAs(UnmanagedType.LPWStr)] string pszFile);
        }
    }
} 
