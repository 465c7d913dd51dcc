/*
 * Installs, updates, reverts and uninstalls one of two product variants, online or the offline
 * Ghost build, from a single window. InstallerService does the file work, and UpdateService and
 * PackageDownloader fetch manifests and packages. The constructor runs the first-run wizard, loads
 * fonts and records command-line requests. Form1_Load then resolves the install folder, builds the
 * InstallerService, reads the installed version and sets up the controls, and queues any pending
 * download or resumed install for the Shown event. The fields _packagePath, _destinationPath,
 * _isOnlineProduct, _isInstalled and _currentVersion are shared by every handler. The
 * InstallerService is rebuilt whenever the folder or product changes. Before an update, the
 * package is checked for a newer signed Software Manager; if one is found, it is started with
 * --continue-install and this process exits so the new one can finish the update.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing.Text;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using _cyneTia.Helpers;

namespace _cyneTia
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Path of the package chosen for install or update, either a zip file or a folder. Drag
        /// and drop, the browse dialogs, downloads and the command line set it, and SwitchToProduct
        /// clears it. Install and update both read it, so the last source chosen on either tab
        /// wins.
        /// </summary>
        private string _packagePath = "";
        /// <summary>
        /// Install folder for the current product. It stays null until the command line or
        /// FindInstallationPath fills it. Each InstallerService is built with this value, so a new
        /// service is created whenever it changes.
        /// </summary>
        private string _destinationPath;
        /// <summary>
        /// Installed version as detected by VersionManager, empty when nothing is installed.
        /// Titles, confirmation prompts, the uninstall warning and update comparisons all read it.
        /// </summary>
        private string _currentVersion = "";
        private readonly string _defaultInstallDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "valtaLinSoftware");
        /// <summary>
        /// Backup folder names, in the same order as the display strings in cmbVersions, so a combo
        /// index picks a folder. The "No backups available" placeholder goes into the combo only
        /// and leaves this list empty.
        /// </summary>
        private List<string> _availableVersions = new List<string>();
        /// <summary>
        /// True when the product exe exists in _destinationPath. It is recomputed on load and on
        /// product switch, and set after a successful install.
        /// </summary>
        private bool _isInstalled;
        /// <summary>
        /// Replaced rather than reconfigured: browsing a new folder, switching product and starting
        /// an install each build a new instance. Each new instance gets its progress and log events
        /// wired to UpdateProgress and AddLogMessage again.
        /// </summary>
        private InstallerService _installerService;
        private ConfigManager _configManager;
        private UpdateService _updateService;
        /// <summary>
        /// Version and notes read from the last package shown in a drop panel. btnInstall_Click
        /// compares this version with the installed one to word its prompt, and SwitchToProduct
        /// clears both.
        /// </summary>
        private string _packageVersion = "";
        private string _packageReleaseNotes = "";
        /// <summary>
        /// Set around code that changes cmbProductSelector.SelectedIndex itself, so the change
        /// handler returns early instead of saving settings and switching products.
        /// </summary>
        private bool _suppressProductSelectorEvents = false;
        private bool _isOnlineProduct = true;  // Tracks current product mode (true=Online, false=Offline)
        private PrivateFontCollection _privateFontCollection;
        /// <summary>
        /// One unmanaged block per embedded font. The blocks are kept here because the collection
        /// still needs them after loading, and Dispose releases them with FreeCoTaskMem.
        /// </summary>
        private readonly List<IntPtr> _fontMemory = new List<IntPtr>();
        /// <summary>
        /// Both pending values come from the command line. Each is used by its own Shown handler,
        /// which clears it in a finally block.
        /// </summary>
        private string _pendingUpdateUrl = null;
        private string _pendingContinueInstall = null;
        /// <summary>
        /// Command-line flags. _autoUpdate skips the apply prompt after a URL download, and
        /// _launchAfterUpdate starts the product after an update without asking.
        /// </summary>
        private bool _autoUpdate = false;
        private bool _launchAfterUpdate = false;
        /// <summary>
        /// These exist only while HandleUrlUpdateAsync runs; its finally block disposes and clears
        /// both.
        /// </summary>
        private PackageDownloader _packageDownloader;
        private CancellationTokenSource _downloadCancellation;

        /// <summary>
        /// The order of steps matters here. The config is needed by the wizard and by
        /// UpdateWindowTitle, and InitializeComponent must run before fonts, command-line handling
        /// and drag-and-drop set-up touch any control. The rest of start-up waits for Form1_Load.
        /// </summary>
        public Form1(string[] args)
        {
            _configManager = new ConfigManager();
            
            // Show first-time setup wizard if this is the first run
            if (_configManager.IsFirstRun)
            {
                // The wizard works on the same ConfigManager instance that the form uses from here
                // on.
                using (var wizard = new SetupWizard(_configManager))
                {
                    // Any result other than OK, including closing the wizard window, ends the
                    // process before the main form is built.
                    if (wizard.ShowDialog() != DialogResult.OK)
                    {
                        // User cancelled the setup wizard - exit the application
                        Environment.Exit(0);
                        return;
                    }
                }
            }
            
            InitializeComponent();
            // Mono's libgdiplus cannot measure fonts from a PrivateFontCollection, so text boxes,
            // combo boxes and tabs given one throw; there the designer fonts stay.
            if (Type.GetType("Mono.Runtime") == null)
                ApplyCustomFonts(this);
            // This runs before Form1_Load, so _isInstalled is still false and the description
            // reads as an install prompt until load configures the UI.
            UpdateWindowTitle();
            
            // Set up global exception handler to catch all unhandled exceptions
            AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
            {
                try
                {
                    // Write crash to a file so we can see it next boot
                    string logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "crash_log.txt");
                    // Failures while writing the log are swallowed so the handler cannot throw
                    // while the process is already failing. WriteAllText replaces the file, so
                    // only the most recent crash is kept.
                    File.WriteAllText(logPath, (e.ExceptionObject as Exception)?.ToString() ?? "Unhandled non-Exception crash.");
                }
                catch { }
            };

            // This runs after InitializeComponent because it may set the selected tab and the
            // product selector. It only records paths and flags; Form1_Load acts on them.
            ProcessCommandLineArgs(args);
            // Drag events are hooked at run time, and the panel borders are swapped for the dashed
            // frame drawn by panel_Paint.
            SetupDragAndDrop();
        }

        /// <summary>
        /// Update window title based on current product name from config
        /// </summary>
        private void UpdateWindowTitle()
        {
            // Update title based on product mode
            string productName = _configManager.GetProductDisplayName(_isOnlineProduct);

            // ConfigureUI runs after this in both Form1_Load and SwitchToProduct and sets its own
            // title and description, so the text set here shows only until then.
            this.Text = $"{productName} Software Manager";
            
            // Update header labels
            if (lblTitle != null)
                lblTitle.Text = "Software Manager";
            
            if (lblDescription != null)
            {
                // For example, installed version 2.1 gives "Managing <name> v2.1". With nothing
                // installed, only the install wording and the name appear.
                if (_isInstalled)
                    lblDescription.Text = $"Managing {productName} v{_currentVersion}";
                else
                    lblDescription.Text = $"Install {productName}";
            }
        }
        
        
        /// <summary>
        /// Start-up depends on what the constructor recorded from the command line. It settles the
        /// product mode, resolves the install folder, builds the services and reads the installed
        /// version. Only after that does it configure the controls that depend on them and queue
        /// any Shown-time work.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {
            try
            {
                // Set product selector based on current product mode
                // Skip if called from SwitchProducts with a specific product selected
                _suppressProductSelectorEvents = true;
                
                // Only set based on config if not switching products
                // (SwitchProducts sets the selector directly)
                if (string.IsNullOrEmpty(_pendingContinueInstall))
                {
                    // With no pending continue-install, the saved mode decides the product. With
                    // one, the --offline choice made in ProcessCommandLineArgs is kept. Index 0 is
                    // the online item and 1 the Ghost item in the designer's list.
                    _isOnlineProduct = _configManager.IsOnlineMode;
                    cmbProductSelector.SelectedIndex = _isOnlineProduct ? 0 : 1;
                }
                
                _suppressProductSelectorEvents = false;
                
                // Ghost-only mode: disable product selector entirely
                if (_configManager.IsGhostOnlyMode)
                {
                    cmbProductSelector.Enabled = false;
                    new ToolTip().SetToolTip(cmbProductSelector, "Ghost mode is locked to offline-only. Cannot switch to online mode.");
                }

                // The folder must be known before the exe check and before the InstallerService is
                // created, since both use _destinationPath.
                FindInstallationPath();
                _isInstalled = IsApplicationInstalled();

                string exeName = _configManager.GetProductExeName(_isOnlineProduct);
                // The service is bound to this folder and exe name. Later folder or product
                // changes replace it instead of updating it.
                _installerService = new InstallerService(_destinationPath, exeName);
                _installerService.OnProgressUpdate += UpdateProgress;
                _installerService.OnLogMessage += AddLogMessage;

                _updateService = new UpdateService(_configManager);
                // ConfigureUpdateButton can call ShowUpdateInfo, which uses _updateService, so the
                // update service has to be created on the line before.
                ConfigureUpdateButton();

                if (_isInstalled)
                {
                    // The version is read after the service exists so it can be handed to the
                    // service through SetCurrentVersion.
                    _currentVersion = VersionManager.DetectInstalledVersion(_destinationPath, _isOnlineProduct);
                    _installerService.SetCurrentVersion(_currentVersion);
                }

                // ConfigureUI runs before the backup list is filled. PopulateAvailableVersions
                // needs _isInstalled and the service, both set above.
                ConfigureUI();
                
                if (_isInstalled)
                {
                    PopulateAvailableVersions();
                }

                // A package from the command line is previewed on whichever tab
                // ProcessCommandLineArgs selected: tab 0 gets the install preview and tab 1 the
                // update preview. txtUpdateSource is filled either way, because btnUpdate_Click
                // reads its source from that box.
                if (!string.IsNullOrEmpty(_packagePath))
                {
                    txtUpdateSource.Text = _packagePath;
                    if (tabControl.SelectedIndex == 0)
                    {
                        UpdateInstallPanel(_packagePath);
                    }
                    else if (tabControl.SelectedIndex == 1)
                    {
                        // Skip product mode check if we are continuing an install (already in correct mode)
                        bool skipModeCheck = !string.IsNullOrEmpty(_pendingContinueInstall);
                        UpdateUpdatePanel(_packagePath, skipModeCheck);
                    }
                }

                // This runs after the package preview, so a product that is not installed ends on
                // the Install tab with the other tabs disabled, even when the command line
                // selected the Update tab.
                if (!_isInstalled)
                {
                    if (tabControl != null && tabControl.TabCount > 0)
                        tabControl.SelectedIndex = 0; // Install tab
                    tabUpdate.Enabled = false;
                    tabRevert.Enabled = false;
                    tabUninstall.Enabled = false;
                }

                // Handle URL update from command line
                if (!string.IsNullOrEmpty(_pendingUpdateUrl))
                {
                    // Schedule the update check for after the form is fully loaded
                    this.Shown += async (s, args) => await HandleUrlUpdateAsync();
                }
                else if (!string.IsNullOrEmpty(_pendingContinueInstall))
                {
                    // Continue installation from package after Software Manager self-update
                    this.Shown += async (s, args) => await HandleContinueInstallAsync();
                }

                // Ensure Software Manager has its shortcuts if running from proper location
                EnsureSoftwareManagerShortcuts();
            }
            catch (Exception ex)
            {
                // A start-up failure shows the message and stack trace. The form stays open with
                // whatever the steps before the failure had set.
                MessageBox.Show($"Error during startup: {ex.Message}\n\n{ex.StackTrace}", "Startup Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Ensures shortcuts to Software Manager exist when it's running from the proper install location.
        /// </summary>
        private void EnsureSoftwareManagerShortcuts()
        {
            // Shortcuts are checked only when this exe sits in the folder given by
            // Program.ProperInstallPath. A copy started from any other folder returns without
            // touching shortcuts.
            try
            {
                // Get path to current running executable
                var currentProcess = System.Diagnostics.Process.GetCurrentProcess();
                string? currentExe = currentProcess.MainModule?.FileName;
                if (string.IsNullOrEmpty(currentExe))
                    return;

                // Check if running from proper install location
                var properPath = Program.ProperInstallPath.TrimEnd('\\', '/');
                // Trailing separators are trimmed on both sides, so "C:\Apps\SM\" and "C:\Apps\SM"
                // compare equal. The comparison ignores case.
                var currentDir = Path.GetDirectoryName(currentExe)?.TrimEnd('\\', '/');
                if (!string.Equals(currentDir, properPath, StringComparison.OrdinalIgnoreCase))
                    return; // Not running from proper location, skip

                // Check if shortcuts exist
                string desktopShortcut = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                    "valtaLin Software Manager.lnk");
                string startMenuShortcut = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),
                    "Programs", "valtaLin", "valtaLin Software Manager.lnk");

                // Each shortcut is checked on its own, so only a missing one is recreated, on
                // every start from the proper folder.
                bool needsDesktop = !System.IO.File.Exists(desktopShortcut);
                bool needsStartMenu = !System.IO.File.Exists(startMenuShortcut);

                if (needsDesktop || needsStartMenu)
                {
                    Console.WriteLine("Creating missing Software Manager shortcuts...");
                    ShortcutManager.CreateSoftwareManagerShortcuts(currentExe, needsDesktop, needsStartMenu);
                }
            }
            catch (Exception ex)
            {
                // Failures go only to the console, and start-up carries on.
                Console.WriteLine($"Error ensuring Software Manager shortcuts: {ex.Message}");
            }
        }

        /// <summary>
        /// There are three sources, in priority order: a continue-install request, URL update
        /// parameters, then bare positional paths. The first two return early, so only one applies.
        /// This runs in the constructor, before Form1_Load reads the fields it sets.
        /// </summary>
        private void ProcessCommandLineArgs(string[] args)
        {
            var opts = Program.Options;

            // Handle install continuation (from Software Manager self-update)
            if (opts != null && !string.IsNullOrEmpty(opts.ContinueInstall))
            {
                Console.WriteLine($"Continuing install from: {opts.ContinueInstall}");
                Console.WriteLine($"Offline mode: {opts.Offline}");

                // The same path goes into _packagePath for the load-time preview and into
                // _pendingContinueInstall. Form1_Load uses the latter to keep the product choice
                // and to queue HandleContinueInstallAsync.
                _packagePath = opts.ContinueInstall;
                _pendingContinueInstall = opts.ContinueInstall;

                if (!string.IsNullOrEmpty(opts.InstallPath))
                {
                    // An explicit path survives FindInstallationPath, which only fills an empty
                    // _destinationPath.
                    _destinationPath = opts.InstallPath;
                }

                // Set product mode if offline - must match the package type
                if (opts.Offline)
                {
                    _isOnlineProduct = false;
                    // The suppress flag keeps this programmatic change from running the selector
                    // handler, which would save settings and rebuild services before the form has
                    // loaded.
                    _suppressProductSelectorEvents = true;
                    cmbProductSelector.SelectedIndex = 1;  // Offline (Ghost mode)
                    _suppressProductSelectorEvents = false;
                }

                _autoUpdate = opts.AutoUpdate;
                _launchAfterUpdate = opts.LaunchAfterUpdate;

                // Switch to update tab - will continue install after form loads
                tabControl.SelectedIndex = 1;
                return;
            }

            // Handle URL-based update
            if (opts != null && opts.HasUpdateParameters)
            {
                // InstallPath is taken without an empty check here. A null or empty value still
                // lets FindInstallationPath choose the folder during load.
                _destinationPath = opts.InstallPath;
                _pendingUpdateUrl = opts.UpdateUrl;
                _autoUpdate = opts.AutoUpdate;
                _launchAfterUpdate = opts.LaunchAfterUpdate;

                // Switch to update tab
                tabControl.SelectedIndex = 1;
                return;
            }

            // Handle legacy positional arguments (for backwards compatibility)
            if (args.Length > 0)
            {
                // For example, arguments "pkg.zip C:\valtaLin" set the package and, if that folder
                // exists, the destination. A first argument that is neither an existing file nor a
                // folder is ignored, but the second is still checked.
                if (File.Exists(args[0]) || Directory.Exists(args[0]))
                {
                    _packagePath = args[0];
                    tabControl.SelectedIndex = 1;
                }
                if (args.Length > 1 && Directory.Exists(args[1]))
                {
                    _destinationPath = args[1];
                }
                
                // Also check unknown args for file paths
                if (opts?.UnknownArgs != null)
                {
                    // The first unknown argument that is an existing .zip file or an existing
                    // folder replaces the positional package and selects the Update tab. Later
                    // ones are ignored.
                    foreach (var arg in opts.UnknownArgs)
                    {
                        if ((File.Exists(arg) && arg.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) ||
                            (Directory.Exists(arg)))
                        {
                            _packagePath = arg;
                            tabControl.SelectedIndex = 1;
                            break;
                        }
                    }
                }
            }
        }

        private void SetupDragAndDrop()
        {
            panelInstallDragDrop.AllowDrop = true;
            panelInstallDragDrop.DragEnter += Panel_DragEnter;
            panelInstallDragDrop.DragDrop += PanelInstall_DragDrop;

            panelUpdateDragDrop.AllowDrop = true;
            panelUpdateDragDrop.DragEnter += Panel_DragEnter;
            panelUpdateDragDrop.DragDrop += PanelUpdate_DragDrop;

            // Borders are removed because panel_Paint draws a dashed frame in their place.
            panelInstallDragDrop.BorderStyle = BorderStyle.None;
            panelUpdateDragDrop.BorderStyle = BorderStyle.None;
        }

        private void FindInstallationPath()
        {
            // Fallback order when no path came from the command line: first the saved path for the
            // current product, if that folder exists; then the program's own folder, if the
            // product exe is there; otherwise the per-product data folder from AppPaths. For
            // example, a saved path whose folder was deleted falls through to the next check.
            if (string.IsNullOrEmpty(_destinationPath))
            {
                // First try the config for saved install path
                string savedPath = _configManager.GetProductInstallPath(_isOnlineProduct);
                if (!string.IsNullOrEmpty(savedPath) && Directory.Exists(savedPath))
                {
                    _destinationPath = savedPath;
                }
                else
                {
                    // Check if the exe exists in the current directory (for version folders)
                    string exeName = _configManager.GetProductExeName(_isOnlineProduct);
                    string exePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exeName);
                    if (File.Exists(exePath))
                    {
                        _destinationPath = AppDomain.CurrentDomain.BaseDirectory;
                    }
                    else
                    {
                        // Default to product data folder path
                        _destinationPath = AppPaths.GetProductDataFolder(_isOnlineProduct);
                    }
                }
            }
            // The text box is filled even when the path came from the command line, because
            // btnInstall_Click reads the folder back from it.
            txtInstallLocation.Text = _destinationPath;
        }

        private bool IsApplicationInstalled()
        {
            string exeName = _configManager.GetProductExeName(_isOnlineProduct);
            string exePath = Path.Combine(_destinationPath, exeName);
            // Installed means only that the product exe is present in the destination folder. A
            // folder with other files but no exe counts as not installed.
            return File.Exists(exePath);
        }

        /// <summary>
        /// Switches the whole window between manager and installer wording. The Update, Revert and
        /// Uninstall tabs are enabled only when something is installed. Callers run this after each
        /// change to _isInstalled or _currentVersion.
        /// </summary>
        private void ConfigureUI()
        {
            if (_isInstalled)
            {
                this.Text = "valtaLin Software Manager";
                lblTitle.Text = "Software Manager";
                lblDescription.Text = $"Current version: {_currentVersion}";
                tabInstall.Text = "Reinstall";
                tabUpdate.Enabled = true;
                tabRevert.Enabled = true;
                tabUninstall.Enabled = true;
                lblDragDropInstall.Text = "Drag and drop reinstall package here";
                lblDragDropUpdate.Text = "Drag and drop update package here";
            }
            else
            {
                this.Text = "valtaLin Software Installer";
                lblTitle.Text = "Software Installer";
                lblDescription.Text = "Install valtaLin Software on your computer.";
                tabInstall.Text = "Install";
                tabUpdate.Enabled = false;
                tabRevert.Enabled = false;
                tabUninstall.Enabled = false;
                lblDragDropInstall.Text = "Drag and drop installation package here";
            }

            UpdateInstallButtonText();
        }

        private void UpdateInstallButtonText()
        {
            // A package counts only while its path still exists on disk, so a deleted download
            // brings back the online wording.
            bool hasPendingPackage = !string.IsNullOrEmpty(_packagePath) &&
                                     (File.Exists(_packagePath) || Directory.Exists(_packagePath));

            // The online wording follows the configured mode, the same test btnInstall_Click uses
            // to decide whether to download.
            if (_configManager.IsOnlineMode && !hasPendingPackage)
            {
                btnInstall.Text = _isInstalled ? "Reinstall from Online" : "Install from Online";
            }
            else
            {
                btnInstall.Text = _isInstalled ? "Reinstall" : "Install";
            }
        }

        private void PopulateAvailableVersions()
        {
            // Both lists are cleared first, so a reload never duplicates entries. If nothing is
            // installed they stay empty, and the buttons keep their current state.
            _availableVersions.Clear();
            cmbVersions.Items.Clear();

            try
            {
                if (_isInstalled && _installerService != null)
                {
                    // Keys are backup folder names and values are the display text. Pre-revert
                    // backups are included so they can be restored or deleted too.
                    var versions = _installerService.GetValidBackupVersions(includePreRevert: true);
                    foreach (var kvp in versions)
                    {
                        string folderName = kvp.Key;
                        string displayText = kvp.Value;

                        // Folder and display text are added together, keeping the two lists
                        // index-aligned.
                        _availableVersions.Add(folderName);
                        cmbVersions.Items.Add(displayText);
                    }

                    if (cmbVersions.Items.Count > 0)
                    {
                        cmbVersions.SelectedIndex = 0;
                        cmbVersions.Enabled = true;
                        btnRevert.Enabled = true;
                        btnDeleteBackup.Enabled = true;
                    }
                    else
                    {
                        // The placeholder is added to the combo only, and the buttons that would
                        // index _availableVersions are turned off.
                        cmbVersions.Items.Add("No backups available");
                        cmbVersions.SelectedIndex = 0;
                        cmbVersions.Enabled = false;
                        btnRevert.Enabled = false;
                        btnDeleteBackup.Enabled = false;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error loading available versions: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// A drop is accepted only when the first dragged item is an existing .zip file or an
        /// existing folder; extra items are ignored. Setting Copy lets the DragDrop event fire, and
        /// None shows the no-drop cursor.
        /// </summary>
        private void Panel_DragEnter(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                if (files.Length > 0)
                {
                    string path = files[0];
                    if ((File.Exists(path) && Path.GetExtension(path).Equals(".zip", StringComparison.OrdinalIgnoreCase)) ||
                        Directory.Exists(path))
                    {
                        e.Effect = DragDropEffects.Copy;
                        return;
                    }
                }
            }
            e.Effect = DragDropEffects.None;
        }

        private void PanelInstall_DragDrop(object sender, DragEventArgs e)
        {
            string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
            if (files.Length > 0)
            {
                string path = files[0];

                // The name is checked first. A file named like an update package moves to the
                // Update tab instead of becoming the install package, and a name with no type
                // marker stays here.
                string detectedType = DetectPackageType(path);
                if (detectedType == "update")
                {
                    tabControl.SelectedIndex = 1;
                    _packagePath = path;
                    txtUpdateSource.Text = path;
                    UpdateUpdatePanel(path);
                    lblStatus.Text = "Switched to Update tab - you provided an update package. For install/reinstall, use an install package.";
                    return;
                }

                _packagePath = path;
                UpdateInstallPanel(path);
            }
        }

        private void PanelUpdate_DragDrop(object sender, DragEventArgs e)
        {
            string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
            if (files.Length > 0)
            {
                string path = files[0];

                // This mirrors the install handler: a name with "_install" moves to the Install
                // tab. Anything else, including a name with no marker, is kept as the update
                // package.
                string detectedType = DetectPackageType(path);
                if (detectedType == "install")
                {
                    tabControl.SelectedIndex = 0;
                    _packagePath = path;
                    UpdateInstallPanel(path);
                    lblStatus.Text = "Switched to Install tab - you provided an install package.";
                    return;
                }

                _packagePath = path;
                txtUpdateSource.Text = path;
                UpdateUpdatePanel(path);
            }
        }

        private string StripMarkdown(string markdown)
        {
            // Turns release-note markdown into plain text for the read-only text boxes, one line
            // at a time. For example, "## New **fast** mode" becomes "New fast mode" and "- item"
            // becomes "* item". Null or empty input is returned unchanged.
            if (string.IsNullOrEmpty(markdown))
                return markdown;

            // Remove ### prefix and keep text
            string[] lines = markdown.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
            StringBuilder sb = new StringBuilder();

            foreach (string line in lines)
            {
                string processedLine = line;

                // Remove header markers (###, ##, #)
                if (processedLine.StartsWith("###"))
                {
                    // All three header branches strip every leading '#' and the surrounding
                    // spaces. Only lines whose first character is '#' count, so an indented "  #
                    // x" is left as it is.
                    processedLine = processedLine.TrimStart('#').Trim();
                }
                else if (processedLine.StartsWith("##"))
                {
                    processedLine = processedLine.TrimStart('#').Trim();
                }
                else if (processedLine.StartsWith("#"))
                {
                    processedLine = processedLine.TrimStart('#').Trim();
                }

                // Convert bold **text** to just text
                processedLine = System.Text.RegularExpressions.Regex.Replace(
                    processedLine,
                    @"\*\*([^*]+)\*\*",
                    "$1"
                );

                // Convert italic *text* to just text
                processedLine = System.Text.RegularExpressions.Regex.Replace(
                    processedLine,
                    @"\*([^*]+)\*",
                    "$1"
                );

                // Handle bullet points nicely
                if (processedLine.TrimStart().StartsWith("-"))
                {
                    // Only the first dash is replaced, and its indentation is kept: "  - sub"
                    // becomes "  * sub".
                    int dashIndex = processedLine.IndexOf('-');
                    processedLine = processedLine.Substring(0, dashIndex) + "*" + processedLine.Substring(dashIndex + 1);
                }

                sb.AppendLine(processedLine);
            }

            // TrimEnd drops the line break that AppendLine adds after the last line.
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Shows what is known about an install package in the drop panel: the release notes in the
        /// scrolling text box when present, otherwise a top-left label with the file name and
        /// version.
        /// </summary>
        private void UpdateInstallPanel(string filePath)
        {
            lblInstallPackage.Visible = false;
            panelInstallDragDrop.BackColor = Color.FromArgb(245, 248, 250);

            // The mode check comes first because accepting a switch resets both drop panels, which
            // would otherwise wipe the preview written below.
            CheckAndSwitchProductMode(filePath);

            try
            {
                // If reading the package throws, for example on an unreadable zip, the catch below
                // shows only the file name, and the cached version and notes keep their previous
                // values.
                var (version, releaseNotes) = InstallerService.ExtractVersionAndReleaseNotes(filePath);

                _packageVersion = version ?? "";
                _packageReleaseNotes = releaseNotes ?? "";

                // For example, "pkg.zip" with version 2.1 shows "Package: pkg.zip (v2.1)"; without
                // a version, only the file name appears.
                string displayText = !string.IsNullOrEmpty(version)
                    ? $"Package: {Path.GetFileName(filePath)} (v{version})"
                    : $"Package: {Path.GetFileName(filePath)}";

                if (!string.IsNullOrEmpty(releaseNotes))
                {
                    lblDragDropInstall.Visible = false;
                    txtReleaseNotesInstall.Visible = true;
                    txtReleaseNotesInstall.Text = displayText + "\r\n\r\nRelease Notes:\r\n" + StripMarkdown(releaseNotes) + "\r\n\r\n(Click to change package)";
                }
                else
                {
                    txtReleaseNotesInstall.Visible = false;
                    lblDragDropInstall.Visible = true;
                    lblDragDropInstall.Text = displayText + "\n\n(Click to change package)";
                    lblDragDropInstall.TextAlign = ContentAlignment.TopLeft;
                    lblDragDropInstall.Padding = new Padding(8);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error extracting release notes: {ex.Message}");
                txtReleaseNotesInstall.Visible = false;
                lblDragDropInstall.Visible = true;
                lblDragDropInstall.Text = "Package: " + Path.GetFileName(filePath) + "\n\n(Click to change package)";
                lblDragDropInstall.TextAlign = ContentAlignment.TopLeft;
                lblDragDropInstall.Padding = new Padding(8);
            }

            // Once a real package path is set, the button changes from the "from Online" wording
            // to the plain wording.
            UpdateInstallButtonText();
        }

        /// <summary>
        /// Gives the same preview as UpdateInstallPanel for the Update tab. The mode prompt can be
        /// skipped when the command line already set the mode. The install button text is left
        /// alone here.
        /// </summary>
        private void UpdateUpdatePanel(string filePath, bool skipProductModeCheck = false)
        {
            lblUpdatePackage.Visible = false;
            panelUpdateDragDrop.BackColor = Color.FromArgb(245, 248, 250);

            // Skip product mode check when continuing an install (already set correctly)
            if (!skipProductModeCheck)
            {
                CheckAndSwitchProductMode(filePath);
            }

            try
            {
                var (version, releaseNotes) = InstallerService.ExtractVersionAndReleaseNotes(filePath);

                _packageVersion = version ?? "";
                _packageReleaseNotes = releaseNotes ?? "";

                string displayText = !string.IsNullOrEmpty(version)
                    ? $"Package: {Path.GetFileName(filePath)} (v{version})"
                    : $"Package: {Path.GetFileName(filePath)}";

                if (!string.IsNullOrEmpty(releaseNotes))
                {
                    lblDragDropUpdate.Visible = false;
                    txtReleaseNotesUpdate.Visible = true;
                    txtReleaseNotesUpdate.Text = displayText + "\r\n\r\nRelease Notes:\r\n" + StripMarkdown(releaseNotes) + "\r\n\r\n(Click to change package)";
                }
                else
                {
                    txtReleaseNotesUpdate.Visible = false;
                    lblDragDropUpdate.Visible = true;
                    lblDragDropUpdate.Text = displayText + "\n\n(Click to change package)";
                    lblDragDropUpdate.TextAlign = ContentAlignment.TopLeft;
                    lblDragDropUpdate.Padding = new Padding(8);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error extracting release notes: {ex.Message}");
                txtReleaseNotesUpdate.Visible = false;
                lblDragDropUpdate.Visible = true;
                lblDragDropUpdate.Text = "Package: " + Path.GetFileName(filePath) + "\n\n(Click to change package)";
                lblDragDropUpdate.TextAlign = ContentAlignment.TopLeft;
                lblDragDropUpdate.Padding = new Padding(8);
            }
        }

        private void tabControl_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Refreshes data that may have gone stale when a tab is opened: the install label and
            // button wording, the backup list each time Revert is opened, and the uninstall
            // warning with the current name and version. The Update tab needs nothing.
            switch (tabControl.SelectedIndex)
            {
                case 0:
                    lblInstallLocation.Text = _isInstalled ? "Reinstall Location:" : "Install Location:";
                    UpdateInstallButtonText();
                    break;
                case 1:
                    break;
                case 2:
                    PopulateAvailableVersions();
                    break;
                case 3:
                    string productName = _configManager.GetProductDisplayName(_isOnlineProduct);
                    lblUninstallWarning.Text = $"Warning: This will remove {productName} v{_currentVersion} from your computer. This action cannot be undone.";
                    break;
            }
        }

        private void btnBrowseInstallLocation_Click(object sender, EventArgs e)
        {
            using (FolderBrowserDialog folderBrowser = new FolderBrowserDialog())
            {
                folderBrowser.Description = "Select Installation Folder";
                folderBrowser.SelectedPath = txtInstallLocation.Text;

                if (folderBrowser.ShowDialog() == DialogResult.OK)
                {
                    _destinationPath = folderBrowser.SelectedPath;
                    txtInstallLocation.Text = _destinationPath;

                    // A new service is built only once load has created the first one. The old
                    // instance is dropped, and the new one gets fresh event hooks and the known
                    // version.
                    if (_installerService != null)
                    {
                        string exeName = _configManager.GetProductExeName(_isOnlineProduct);
                        _installerService = new InstallerService(_destinationPath, exeName);
                        _installerService.OnProgressUpdate += UpdateProgress;
                        _installerService.OnLogMessage += AddLogMessage;
                        _installerService.SetCurrentVersion(_currentVersion);
                    }
                }
            }
        }

        private void btnBrowseUpdateSource_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog openFileDialog = new OpenFileDialog())
            {
                openFileDialog.Title = "Select Update Package";
                openFileDialog.Filter = "Update Packages (*.zip)|*.zip|All Files (*.*)|*.*";

                if (openFileDialog.ShowDialog() == DialogResult.OK)
                {
                    // Choosing a file sets both the package and the update text box, which
                    // btnUpdate_Click reads back as its source.
                    _packagePath = openFileDialog.FileName;
                    txtUpdateSource.Text = _packagePath;
                    UpdateUpdatePanel(openFileDialog.FileName);
                }
            }
        }

        private void panelInstallDragDrop_Click(object sender, EventArgs e)
        {
            // The designer wires clicks on the panel, its label and its notes box to this handler,
            // so a click anywhere in the drop area opens the dialog.
            using (OpenFileDialog openFileDialog = new OpenFileDialog())
            {
                openFileDialog.Title = "Select Installation Package";
                openFileDialog.Filter = "Installation Packages (*.zip)|*.zip|All Files (*.*)|*.*";

                if (openFileDialog.ShowDialog() == DialogResult.OK)
                {
                    _packagePath = openFileDialog.FileName;
                    UpdateInstallPanel(openFileDialog.FileName);
                }
            }
        }

        private void panelUpdateDragDrop_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog openFileDialog = new OpenFileDialog())
            {
                openFileDialog.Title = "Select Update Package";
                openFileDialog.Filter = "Update Packages (*.zip)|*.zip|All Files (*.*)|*.*";

                if (openFileDialog.ShowDialog() == DialogResult.OK)
                {
                    _packagePath = openFileDialog.FileName;
                    txtUpdateSource.Text = _packagePath;
                    UpdateUpdatePanel(openFileDialog.FileName);
                }
            }
        }

        private void panel_Paint(object sender, PaintEventArgs e)
        {
            // Draws a one-pixel dashed gray frame for both drop panels. The rectangle is one pixel
            // smaller than the panel because DrawRectangle covers width+1 by height+1 pixels;
            // otherwise the right and bottom edges would be clipped.
            if (sender is Panel panel)
            {
                using (Pen dashPen = new Pen(Color.Gray, 1))
                {
                    dashPen.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash;
                    Rectangle borderRect = new Rectangle(0, 0, panel.Width - 1, panel.Height - 1);
                    e.Graphics.DrawRectangle(dashPen, borderRect);
                }
            }
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        private void btnCopyLog_Click(object sender, EventArgs e)
        {
            // An empty log does nothing. Otherwise every line is joined with line breaks, and a
            // clipboard failure only reaches the console.
            if (lstProgressLog.Items.Count == 0) return;

            var sb = new System.Text.StringBuilder();
            foreach (var item in lstProgressLog.Items)
            {
                sb.AppendLine(item.ToString());
            }

            try
            {
                Clipboard.SetText(sb.ToString());
                lblStatus.Text = "Log copied to clipboard";
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error copying to clipboard: {ex.Message}");
            }
        }

        private void UpdateProgress(string message, int progress)
        {
            // InstallerService progress may arrive on a worker thread. BeginInvoke queues the
            // change on the UI thread without blocking the caller.
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new Action(() =>
                {
                    lblStatus.Text = message;
                    lblStatus.Visible = true;
                    // The value is capped at 100, the bar's default maximum, because a larger
                    // value would make ProgressBar throw.
                    progressBar.Value = Math.Min(progress, 100);
                    progressBar.Visible = true;
                }));
                return;
            }

            lblStatus.Text = message;
            lblStatus.Visible = true;
            progressBar.Value = Math.Min(progress, 100);
            progressBar.Visible = true;
        }

        private void AddLogMessage(string message, InstallerService.LogLevel level)
        {
            // Uses the same thread hop as UpdateProgress. Code already on the UI thread can call
            // AddLogMessageInternal directly, as the revert handler does.
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new Action(() => AddLogMessageInternal(message, level)));
                return;
            }
            AddLogMessageInternal(message, level);
        }

        private void AddLogMessageInternal(string message, InstallerService.LogLevel level)
        {
            lstProgressLog.Visible = true;

            // Keep it simple - just time + message
            string timestamp = DateTime.Now.ToString("HH:mm:ss");
            string prefix;
            switch (level)
            {
                case InstallerService.LogLevel.Success: prefix = "[OK]"; break;
                case InstallerService.LogLevel.Warning: prefix = "[!]"; break;
                case InstallerService.LogLevel.Error: prefix = "[X]"; break;
                case InstallerService.LogLevel.Detail: prefix = "   "; break;
                default: prefix = "[*]"; break;
            }
            // For example, a Success entry "Files copied" logged at 14:05:09 reads "[14:05:09]
            // [OK] Files copied". Detail lines get blank padding instead of a tag, so they line up
            // under their parent entry.
            string logEntry = $"[{timestamp}] {prefix} {message}";

            lstProgressLog.Items.Add(logEntry);
            // Scrolls the list so the newest entry is visible.
            lstProgressLog.TopIndex = lstProgressLog.Items.Count - 1;
        }

        private void ClearProgressLog()
        {
            lstProgressLog.Items.Clear();
        }

        private void cmbProductSelector_SelectedIndexChanged(object sender, EventArgs e)
        {
            // This is the user-driven product switch. Programmatic changes made under the suppress
            // flag stop here.
            if (_suppressProductSelectorEvents) return;

            bool wasOnline = _isOnlineProduct;
            _isOnlineProduct = cmbProductSelector.SelectedIndex == 0;  // 0 = Online, 1 = Offline

            // Reselecting the product already in use does nothing.
            if (wasOnline == _isOnlineProduct) return;

            if (!string.IsNullOrEmpty(_destinationPath) && _isInstalled)
            {
                // Saved under wasOnline, the product being left, so switching back later finds its
                // folder through SwitchToProduct.
                _configManager.SetProductInstallPath(wasOnline, _destinationPath);
                _configManager.SetProductVersion(wasOnline, _currentVersion);
            }

            if (_isOnlineProduct)
            {
                // The new mode is stored before switching, so anything that reads the configured
                // mode afterwards sees the new product.
                _configManager.SetOnlineMode();
            }
            else
            {
                _configManager.SetOfflineMode();
            }

            SwitchToProduct(_isOnlineProduct);
        }

        private void SwitchToProduct(bool isOnline)
        {
            // Drops any chosen package, resolves the folder for the product from config or
            // AppPaths, rebuilds the installer service and re-reads the installed version. It then
            // refreshes each part of the UI that depends on them. Unlike FindInstallationPath, it
            // ignores a command-line path and the program's own folder.
            _packagePath = "";
            _packageVersion = "";
            _packageReleaseNotes = "";

            // For version folder model, check saved path or default to product data folder
            string savedPath = _configManager.GetProductInstallPath(isOnline);
            if (!string.IsNullOrEmpty(savedPath) && Directory.Exists(savedPath))
            {
                _destinationPath = savedPath;
            }
            else
            {
                // Default to product data folder - no Products subfolder
                _destinationPath = AppPaths.GetProductDataFolder(isOnline);
            }
            txtInstallLocation.Text = _destinationPath;

            _isInstalled = IsApplicationInstalled();

            string exeName = _configManager.GetProductExeName(isOnline);
            _installerService = new InstallerService(_destinationPath, exeName);
            _installerService.OnProgressUpdate += UpdateProgress;
            _installerService.OnLogMessage += AddLogMessage;

            if (_isInstalled)
            {
                _currentVersion = VersionManager.DetectInstalledVersion(_destinationPath, _isOnlineProduct);
                _installerService.SetCurrentVersion(_currentVersion);
            }
            else
            {
                // Cleared so prompts and titles do not show the other product's version.
                _currentVersion = "";
            }

            UpdateWindowTitle();
            ConfigureUpdateButton();
            ConfigureUI();

            if (_isInstalled)
            {
                PopulateAvailableVersions();
            }

            // Runs after ConfigureUI so the drop text matches the new installed state.
            ResetDragDropPanels();

            string productName = _configManager.GetProductDisplayName(isOnline);
            lblStatus.Text = _isInstalled
                ? $"Managing {productName} v{_currentVersion}"
                : $"{productName} is not installed";
        }

        private void ResetDragDropPanels()
        {
            // Restores both drop panels to their designer look and clears the update source box,
            // so no package from the previous product stays visible or usable.
            panelInstallDragDrop.BackColor = SystemColors.ControlLight;
            txtReleaseNotesInstall.Visible = false;
            lblDragDropInstall.Visible = true;
            lblDragDropInstall.Text = _isInstalled ? "Drag and drop reinstall package here\nor click to browse" : "Drag and drop installation package here\nor click to browse";
            lblDragDropInstall.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            lblDragDropInstall.Padding = new Padding(0);
            lblInstallPackage.Visible = false;

            panelUpdateDragDrop.BackColor = SystemColors.ControlLight;
            txtReleaseNotesUpdate.Visible = false;
            lblDragDropUpdate.Visible = true;
            lblDragDropUpdate.Text = "Drag and drop update package here\nor click to browse";
            lblDragDropUpdate.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            lblDragDropUpdate.Padding = new Padding(0);
            lblDragDropUpdate.ForeColor = SystemColors.ControlDarkDark;
            lblUpdatePackage.Visible = false;

            txtUpdateSource.Text = "";
        }

        private async void btnInstall_Click(object sender, EventArgs e)
        {
            // Steps in order: check the folder, refuse Program Files, confirm a reinstall, get a
            // package (download in online mode, prompt in offline mode), then install with a fresh
            // InstallerService and save the folder and version to config and registry. The finally
            // block re-enables controls on every exit, early returns included.
            try
            {
                if (string.IsNullOrWhiteSpace(txtInstallLocation.Text))
                {
                    MessageBox.Show("Please specify an installation location.", "Installation Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                _destinationPath = txtInstallLocation.Text;

                // Program Files folders need administrator rights, so they are refused before any
                // work starts.
                if (IsInProgramFiles(_destinationPath))
                {
                    MessageBox.Show("You do not have permission to install to this folder without administrator rights. Please choose a different folder (e.g., your Local App Data).", "Access Denied", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                if (_isInstalled)
                {
                    string productName = _configManager.GetProductDisplayName(_isOnlineProduct);
                    string confirmMessage;
                    string confirmTitle;
                    // With no package version, the current one is used, so the comparison is equal
                    // and the prompt is a plain reinstall.
                    string pkgVersion = !string.IsNullOrEmpty(_packageVersion) ? _packageVersion : _currentVersion;
                    // For example, with 2.0 installed, a 2.1 package compares as 1 and asks
                    // "Confirm Upgrade", while a 1.9 package gives "Confirm Downgrade".
                    int versionCompare = CompareVersions(pkgVersion, _currentVersion);
                    if (versionCompare > 0)
                    {
                        confirmMessage = $"This will install {productName} v{pkgVersion} (upgrading from v{_currentVersion}). Continue?";
                        confirmTitle = "Confirm Upgrade";
                    }
                    else if (versionCompare < 0)
                    {
                        confirmMessage = $"This will install {productName} v{pkgVersion} (downgrading from v{_currentVersion}). Continue?";
                        confirmTitle = "Confirm Downgrade";
                    }
                    else
                    {
                        confirmMessage = $"This will reinstall {productName} v{_currentVersion}. Continue?";
                        confirmTitle = "Confirm Reinstall";
                    }

                    if (MessageBox.Show(confirmMessage, confirmTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                        return;
                }

                // A path that no longer exists counts as no package. The configured online or
                // offline mode picks the branch.
                if (string.IsNullOrEmpty(_packagePath) || (!File.Exists(_packagePath) && !Directory.Exists(_packagePath)))
                {
                    // No package set - check if we should download from online
                    if (_configManager.IsOnlineMode)
                    {
                        // Auto-download the install package from the update URL
                        bool downloaded = await DownloadInstallPackageFromOnlineAsync();
                        if (!downloaded)
                            return;
                    }
                    else
                    {
                        // Offline mode - prompt for local package
                        if (!SelectLocalPackage())
                            return;
                    }
                }

                // Checked again because the download or dialog above may have set the path.
                if (!File.Exists(_packagePath) && !Directory.Exists(_packagePath))
                {
                    MessageBox.Show("The specified installation package does not exist.", "Installation Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                SetControlsEnabled(false);

                string exeName = _configManager.GetProductExeName(_isOnlineProduct);
                // Rebuilt with the folder from the text box, which may differ from the folder the
                // previous service was made for.
                _installerService = new InstallerService(_destinationPath, exeName);
                _installerService.OnProgressUpdate += UpdateProgress;
                _installerService.OnLogMessage += AddLogMessage;
                _installerService.SetCurrentVersion(_currentVersion);

                // Cleared so the log shows only this install.
                ClearProgressLog();

                if (await _installerService.InstallApplication(_packagePath, chkDesktopShortcut.Checked, chkStartMenuShortcut.Checked))
                {
                    _isInstalled = true;
                    // Re-read from disk instead of taken from the package, so the UI, config and
                    // registry record the version found in the folder.
                    _currentVersion = VersionManager.DetectInstalledVersion(_destinationPath, _isOnlineProduct);
                    ConfigureUI();
                    PopulateAvailableVersions();

                    _configManager.SetProductInstallPath(_isOnlineProduct, _destinationPath);
                    _configManager.SetProductVersion(_isOnlineProduct, _currentVersion);

                    // Written after the config, so both hold the same folder and version.
                    _configManager.WriteRegistrySettings(_destinationPath, _currentVersion);

                    // Get product name for message
                    string productName = _configManager.ProductName ?? "valtaLin";
                    MessageBox.Show($"{productName} has been successfully installed.", "Installation Complete",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);

                    if (MessageBox.Show($"Would you like to start {productName} now?", "Start Application", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    {
                        _installerService.LaunchApplication();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Installation error: {ex.Message}", "Installation Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                lblStatus.Text = "Installation failed.";
                progressBar.Value = 0;
            }
            finally
            {
                SetControlsEnabled(true);
            }
        }

        private async void btnUpdate_Click(object sender, EventArgs e)
        {
            // Reads the source from the text box and checks whether the package carries a newer
            // Software Manager, handing off to it if so. Otherwise it updates through the existing
            // InstallerService and records the new version. The download and resume flows also
            // call it directly; because it is async void, those callers regain control at its
            // first await.
            try
            {
                if (string.IsNullOrEmpty(txtUpdateSource.Text))
                {
                    MessageBox.Show("Please specify an update package.", "Update Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // The text box is the source of truth here, so a path typed by hand is used as
                // well.
                _packagePath = txtUpdateSource.Text;

                if (!File.Exists(_packagePath) && !Directory.Exists(_packagePath))
                {
                    MessageBox.Show("The specified update package does not exist.", "Update Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                SetControlsEnabled(false);

                // First, extract and check if package contains Software Manager update
                string extractedPath = await ExtractPackageForSmCheck(_packagePath);
                if (!string.IsNullOrEmpty(extractedPath))
                {
                    // This is true only after a new Software Manager process was started and
                    // Application.Exit was called. The finally block below still re-enables
                    // controls while the form closes.
                    if (CheckAndTriggerSmSelfUpdate(extractedPath))
                        return; // Form is closing for SM update
                }

                // Uses the service created at load, browse or switch time, so it updates whichever
                // folder that service was built for.
                if (await _installerService.UpdateApplication(_packagePath))
                {
                    _currentVersion = VersionManager.DetectInstalledVersion(_destinationPath, _isOnlineProduct);
                    _installerService.SetCurrentVersion(_currentVersion);
                    ConfigureUI();
                    PopulateAvailableVersions();

                    _configManager.SetProductVersion(_isOnlineProduct, _currentVersion);
                    _configManager.WriteRegistrySettings(_destinationPath, _currentVersion);

                    // The bar turns green because the version just installed is taken as current.
                    lblUpdateStatus.Text = "Up to date";
                    lblUpdateStatus.ForeColor = Color.FromArgb(80, 140, 80);

                    lblStatus.Text = $"Update completed successfully.";

                    ResetDragDropPanels();

                    // Get product name for message
                    string productName = _configManager.ProductName ?? "valtaLin";
                    MessageBox.Show($"{productName} has been successfully updated to v{_currentVersion}.", "Update Complete", MessageBoxButtons.OK, MessageBoxIcon.Information);

                    // "--launch-after-update" starts the product without asking.
                    if (_launchAfterUpdate || MessageBox.Show($"Would you like to restart {productName} now?", "Restart Application", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    {
                        _installerService.LaunchApplication();
                    }
                }
                else
                {
                    // A false result is reported through the status line only, with no dialog.
                    UpdateProgress("Update failed.", 0);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Update error: {ex.Message}", "Update Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                UpdateProgress("Update failed.", 0);
                lblStatus.Text = "Update failed.";
                progressBar.Value = 0;
            }
            finally
            {
                SetControlsEnabled(true);
            }
        }

        private void btnDeleteBackup_Click(object sender, EventArgs e)
        {
            try
            {
                // The combo index maps into _availableVersions, so the two lists must stay in
                // step.
                if (cmbVersions.SelectedIndex < 0 || cmbVersions.Items.Count == 0)
                {
                    MessageBox.Show("Please select a backup to delete.", "Delete Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                string selectedBackupFolder = _availableVersions[cmbVersions.SelectedIndex];
                // The version is the text before the first underscore. For example,
                // "2.0.3_prerevert_1" is shown as the pre-revert backup for version 2.0.3.
                string versionNumber = selectedBackupFolder.Split('_')[0];
                bool isPreRevertBackup = selectedBackupFolder.Contains("_PR_") || selectedBackupFolder.Contains("_prerevert_");
                string backupType = isPreRevertBackup ? "pre-revert backup" : "backup";

                DialogResult result = MessageBox.Show(
                    $"Are you sure you want to delete the {backupType} for version {versionNumber}?\n\nThis action cannot be undone.",
                    "Confirm Delete Backup",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning);

                if (result != DialogResult.Yes)
                    return;

                if (_installerService.DeleteBackup(selectedBackupFolder))
                {
                    MessageBox.Show($"Successfully deleted the {backupType} for version {versionNumber}.",
                        "Backup Deleted", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    // On success, the list is rebuilt so the deleted entry and its index disappear
                    // together.
                    PopulateAvailableVersions();
                }
                else
                {
                    MessageBox.Show("Failed to delete the backup. It may be in use or you may not have permission.",
                        "Delete Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error deleting backup: {ex.Message}", "Delete Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private async void btnRevert_Click(object sender, EventArgs e)
        {
            // ALWAYS show log and log entry point
            ClearProgressLog();
            lstProgressLog.Visible = true;
            AddLogMessageInternal("[DIAG] === REVERT STARTED ===", InstallerService.LogLevel.Info);
            Application.DoEvents();

            try
            {
                AddLogMessageInternal($"[DIAG] btnRevert_Click try block entered", InstallerService.LogLevel.Info);
                Application.DoEvents();

                if (cmbVersions.SelectedIndex < 0 || cmbVersions.Items.Count == 0)
                {
                    MessageBox.Show("Please select a version to revert to.", "Revert Error",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                string selectedBackupFolder = _availableVersions[cmbVersions.SelectedIndex];
                AddLogMessageInternal($"[DIAG] Selected folder: {selectedBackupFolder}", InstallerService.LogLevel.Info);
                Application.DoEvents();
                bool isPreRevertBackup = selectedBackupFolder.Contains("_PR_") || selectedBackupFolder.Contains("_prerevert_");
                // Uses the same naming rule as the delete handler: the version is the text before
                // the first underscore, and "_PR_" or "_prerevert_" marks a pre-revert backup.
                string versionNumber = selectedBackupFolder.Split('_')[0];
                string backupType = isPreRevertBackup ? "pre-revert backup" : "version";
                AddLogMessageInternal($"[DIAG] About to show confirm dialog for {backupType} {versionNumber}", InstallerService.LogLevel.Info);
                Application.DoEvents();

                string revertProductName = _configManager.GetProductDisplayName(_isOnlineProduct);
                DialogResult result = MessageBox.Show(
                    $"This will revert {revertProductName} to {backupType} {versionNumber}. Continue?",
                    "Confirm Revert",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question);

                if (result != DialogResult.Yes)
                {
                    AddLogMessageInternal("[DIAG] User cancelled revert", InstallerService.LogLevel.Info);
                    return;
                }

                AddLogMessageInternal("[DIAG] User confirmed, disabling controls...", InstallerService.LogLevel.Info);
                Application.DoEvents();
                // Disabled only after confirmation. The finally block re-enables controls whether
                // the user cancels, the revert fails or it succeeds.
                SetControlsEnabled(false);
                AddLogMessageInternal("[DIAG] Controls disabled, calling RevertToVersion...", InstallerService.LogLevel.Info);
                Application.DoEvents();

                bool success = await _installerService.RevertToVersion(selectedBackupFolder);

                // A false result adds a [DIAG] line but no dialog; only exceptions show an error
                // box.
                AddLogMessageInternal($"[DIAG] RevertToVersion returned: {success}", InstallerService.LogLevel.Info);
                Application.DoEvents();

                if (success)
                {
                    _currentVersion = VersionManager.DetectInstalledVersion(_destinationPath, _isOnlineProduct);
                    _installerService.SetCurrentVersion(_currentVersion);
                    ConfigureUI();
                    PopulateAvailableVersions();

                    MessageBox.Show($"Successfully reverted to {backupType} {versionNumber}.",
                        "Revert Complete", MessageBoxButtons.OK, MessageBoxIcon.Information);

                    if (MessageBox.Show($"Would you like to restart {revertProductName} now?",
                        "Restart Application", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    {
                        _installerService.LaunchApplication();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Revert error: {ex.Message}", "Revert Failed",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                lblStatus.Text = "Revert failed.";
                progressBar.Value = 0;
            }
            finally
            {
                SetControlsEnabled(true);
            }
        }


        private async void btnUninstall_Click(object sender, EventArgs e)
        {
            try
            {
                string uninstallProductName = _configManager.GetProductDisplayName(_isOnlineProduct);
                DialogResult result = MessageBox.Show(
                    $"Are you sure you want to uninstall {uninstallProductName}? This action cannot be undone.",
                    "Confirm Uninstall",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning);

                if (result != DialogResult.Yes)
                    return;

                SetControlsEnabled(false);

                if (await _installerService.UninstallApplication(chkRemoveUserData.Checked))
                {
                    MessageBox.Show($"{uninstallProductName} was successfully uninstalled.",
                        "Uninstall Complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    // On success, the whole application exits. The finally block still runs while
                    // it shuts down.
                    Application.Exit();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Uninstall error: {ex.Message}", "Uninstall Failed",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                lblStatus.Text = "Uninstall failed.";
                progressBar.Value = 0;
            }
            finally
            {
                SetControlsEnabled(true);
            }
        }

        /// <summary>
        /// Locks or unlocks each control that can start work, including the tab strip and the drop
        /// panels, so a second operation cannot begin while one is running.
        /// </summary>
        private void SetControlsEnabled(bool enabled)
        {
            btnInstall.Enabled = enabled;
            btnUpdate.Enabled = enabled;
            // Revert and delete stay disabled while only the "No backups available" placeholder shows.
            btnRevert.Enabled = enabled && _availableVersions.Count > 0;
            btnDeleteBackup.Enabled = enabled && _availableVersions.Count > 0;
            btnUninstall.Enabled = enabled;
            btnBrowseInstallLocation.Enabled = enabled;
            btnBrowseUpdateSource.Enabled = enabled;
            // The check button also needs the configured online mode before it is enabled.
            btnCheckUpdates.Enabled = enabled && _configManager.IsOnlineMode;
            panelUpdateBar.Enabled = enabled;
            tabControl.Enabled = enabled;
            panelInstallDragDrop.Enabled = enabled;
            panelUpdateDragDrop.Enabled = enabled;
        }

        private void ConfigureUpdateButton()
        {
            // Sets the header badge and the online update bar for the current product. For
            // example, assembly version 2.3 shows "v2.3 Online" in blue or "v2.3 Offline" in
            // brown.
            string smVersion = GetCurrentSmVersion();

            if (_isOnlineProduct)
            {
                lblVersionMode.Text = $"v{smVersion} Online";
                lblVersionMode.ForeColor = Color.FromArgb(70, 130, 160);
            }
            else
            {
                lblVersionMode.Text = $"v{smVersion} Offline";
                lblVersionMode.ForeColor = Color.FromArgb(130, 100, 70);
            }

            // The bar is hidden for the Ghost product, so online checks are unreachable from it.
            panelUpdateBar.Visible = _isOnlineProduct;
            btnCheckUpdates.Enabled = _isOnlineProduct;

            if (_isInstalled)
            {
                btnCheckUpdates.Text = "Check for Updates";
            }
            else
            {
                // With nothing installed, the same button starts a download and install in
                // btnCheckUpdates_Click.
                btnCheckUpdates.Text = "Install VALTALIN";
            }

            if (_isOnlineProduct)
            {
                if (!string.IsNullOrEmpty(_configManager.LastAvailableVersion))
                {
                    lblUpdateStatus.Text = $"Latest: {_configManager.LastAvailableVersion}";
                }
                else
                {
                    lblUpdateStatus.Text = _isInstalled ? "Click to check for updates" : "Click to install from online";
                }
            }

            // Update package panel based on product type
            if (!_isOnlineProduct)
            {
                // Offline mode: set package panel size
                panelUpdateDragDrop.Size = new System.Drawing.Size(427, 120);
            }
            else
            {
                // Online mode: show release notes if available
                if (!string.IsNullOrEmpty(_configManager.LastAvailableVersion))
                {
                    // A latest version stored from an earlier check is shown straight away,
                    // without contacting the server.
                    ShowUpdateInfo(_configManager.LastAvailableVersion, _configManager.ReleaseNotes);
                }
            }
        }

        private void ShowUpdateInfo(string version, string releaseNotes)
        {
            // Writes a version notice into the update drop panel. With notes, the text box shows
            // them, in red when the version is newer than the installed one. Without notes, the
            // label is used only when the version is newer; otherwise the panel is left as it was.
            // An empty version changes nothing.
            if (!string.IsNullOrEmpty(version))
            {
                bool isNewer = _updateService.IsNewerVersion(_currentVersion, version);

                if (!string.IsNullOrEmpty(releaseNotes))
                {
                    string textToShow = isNewer
                        ? $"Update Available: v{version}"
                        : $"Latest Version: v{version}";

                    lblDragDropUpdate.Visible = false;
                    txtReleaseNotesUpdate.Visible = true;
                    txtReleaseNotesUpdate.Text = textToShow + "\r\n\r\nRelease Notes:\r\n" + StripMarkdown(releaseNotes) + "\r\n\r\n(Drop package here or click to browse)";
                    txtReleaseNotesUpdate.ForeColor = isNewer ? Color.FromArgb(180, 80, 80) : Color.FromArgb(60, 70, 80);
                }
                else if (isNewer)
                {
                    txtReleaseNotesUpdate.Visible = false;
                    lblDragDropUpdate.Visible = true;
                    lblDragDropUpdate.Text = $"Update Available: v{version}\n\n(Drop package here or click to browse)";
                }
            }
        }

        private async void btnCheckUpdates_Click(object sender, EventArgs e)
        {
            // Offline configs are turned away before anything is disabled. Otherwise the manifest
            // is fetched, and one of three things follows: a product that is not installed goes
            // straight to download and install, an older installed product is offered the update,
            // and an up-to-date one gets a notice. The finally block restores the button.
            if (_configManager.IsOfflineMode)
            {
                MessageBox.Show("Update checking is not available in offline mode.", "Offline Mode",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                btnCheckUpdates.Enabled = false;
                btnCheckUpdates.Text = "Checking...";
                lblUpdateStatus.Text = "Checking...";
                lblStatus.Text = "Checking for updates...";

                var updateInfo = await _updateService.CheckForUpdatesXmlAsync();

                if (updateInfo != null)
                {
                    // Show release notes and "Update Available" message in the panel text area
                    ShowUpdateInfo(updateInfo.Version, updateInfo.ReleaseNotes);

                    // Check if install button should be used (not installed)
                    if (!_isInstalled)
                    {
                        // Not installed - proceed directly to download/install
                        if (!string.IsNullOrEmpty(updateInfo.FullInstallUrl) || !string.IsNullOrEmpty(updateInfo.DownloadUrl))
                        {
                            // The install starts without a confirm dialog. DownloadAndInstallAsync
                            // prefers FullInstallUrl.
                            await DownloadAndInstallAsync(updateInfo);
                        }
                        else
                        {
                            MessageBox.Show("No download URL available.", "Install Error",
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }
                    else if (_updateService.IsNewerVersion(_currentVersion, updateInfo.Version))
                    {
                        // Show dialog with more info
                        string productName = _configManager.ProductName ?? "valtaLin";
                        string message = $"A new version of {productName} is available!\n\n" +
                                       $"Current version: {_currentVersion}\n" +
                                       $"Available version: {updateInfo.Version}\n\n" +
                                       $"Release Notes:\n{updateInfo.ReleaseNotes}\n\n";

                        // Answering Yes when there is no DownloadUrl downloads nothing, but the
                        // labels below still report the available version.
                        if (MessageBox.Show(message + "Would you like to download the update?",
                            "Update Available", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes
                            && !string.IsNullOrEmpty(updateInfo.DownloadUrl))
                        {
                            await DownloadUpdateAsync(updateInfo);
                        }

                        lblStatus.Text = $"Update available: v{updateInfo.Version}";
                        lblUpdateStatus.Text = $"Update available: v{updateInfo.Version}";
                        lblUpdateStatus.ForeColor = System.Drawing.Color.FromArgb(200, 80, 80);
                    }
                    else
                    {
                        MessageBox.Show($"You are running the latest version ({_currentVersion}).",
                            "Up to Date", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        lblStatus.Text = "No updates available.";
                        lblUpdateStatus.Text = "Up to date";
                        lblUpdateStatus.ForeColor = System.Drawing.Color.FromArgb(80, 140, 80);
                    }

                    if (!string.IsNullOrEmpty(updateInfo.SoftwareManagerVersion))
                    {
                        // This only informs the user. The Software Manager update itself happens
                        // later, from the package, in btnUpdate_Click.
                        CheckSoftwareManagerUpdate(updateInfo);
                    }
                }
                else
                {
                    // The service returns null when the manifest could not be fetched, which is
                    // reported as a connection problem.
                    MessageBox.Show("Could not check for updates. Please check your internet connection.",
                        "Update Check Failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    lblStatus.Text = "Update check failed.";
                    lblUpdateStatus.Text = "Check failed";
                    lblUpdateStatus.ForeColor = System.Drawing.Color.FromArgb(80, 80, 80);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error checking for updates: {ex.Message}", "Update Check Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                lblStatus.Text = "Update check failed.";
                lblUpdateStatus.Text = "Check failed";
                lblUpdateStatus.ForeColor = System.Drawing.Color.FromArgb(80, 80, 80);
            }
            finally
            {
                btnCheckUpdates.Enabled = true;
                btnCheckUpdates.Text = _isInstalled ? "Check for Updates" : "Install VALTALIN";
            }
        }

        /// <summary>
        /// Handle update from URL parameter
        /// </summary>
        private async Task HandleUrlUpdateAsync()
        {
            // Runs once, from the Shown event, when the command line gave an update URL. It
            // downloads into temp with live progress and fills the Update tab, then applies the
            // update at once with auto-update or after asking. All download objects are disposed
            // and the URL cleared in finally, whatever the outcome.
            if (string.IsNullOrEmpty(_pendingUpdateUrl))
                return;

            try
            {
                lblStatus.Text = "Preparing to download update...";
                lblStatus.Visible = true;
                progressBar.Visible = true;
                progressBar.Value = 0;

                _packageDownloader = new PackageDownloader();
                _downloadCancellation = new CancellationTokenSource();

                // Subscribe to progress events
                _packageDownloader.OnProgress += (progress) =>
                {
                    if (this.InvokeRequired)
                    {
                        // Invoke blocks the downloader's thread until the UI has shown this
                        // report.
                        this.Invoke(new Action(() => UpdateDownloadProgress(progress)));
                    }
                    else
                    {
                        UpdateDownloadProgress(progress);
                    }
                };

                // Download the package
                var result = await _packageDownloader.DownloadToTempAsync(
                    _pendingUpdateUrl,
                    null,  // Use filename from URL
                    _downloadCancellation.Token);

                if (result.Success)
                {
                    _packagePath = result.FilePath;
                    txtUpdateSource.Text = result.FilePath;
                    UpdateUpdatePanel(result.FilePath);

                    lblStatus.Text = "Download complete.";

                    // If auto-update is enabled, proceed automatically
                    if (_autoUpdate)
                    {
                        // The half-second pause keeps "Download complete." on screen before the
                        // update replaces the status.
                        await Task.Delay(500); // Brief pause to show "Download complete"
                        // Not awaited: btnUpdate_Click is async void, so the finally below runs as
                        // soon as the update reaches its first await.
                        btnUpdate_Click(this, EventArgs.Empty);
                    }
                    else
                    {
                        // Ask user if they want to proceed
                        tabControl.SelectedIndex = 1; // Switch to update tab

                        var proceed = MessageBox.Show(
                            $"Package downloaded successfully!\n\n" +
                            $"Would you like to apply the update now?",
                            "Download Complete",
                            MessageBoxButtons.YesNo,
                            MessageBoxIcon.Question);

                        if (proceed == DialogResult.Yes)
                        {
                            btnUpdate_Click(this, EventArgs.Empty);
                        }
                    }
                }
                else
                {
                    lblStatus.Text = "Download failed.";
                    MessageBox.Show(
                        $"Failed to download package:\n\n{result.ErrorMessage}",
                        "Download Failed",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                }
            }
            catch (Exception ex)
            {
                lblStatus.Text = "Download failed.";
                MessageBox.Show(
                    $"Error downloading package:\n\n{ex.Message}",
                    "Download Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            finally
            {
                progressBar.Visible = false;
                _pendingUpdateUrl = null;
                _packageDownloader?.Dispose();
                _packageDownloader = null;
                _downloadCancellation?.Dispose();
                _downloadCancellation = null;
            }
        }

        /// <summary>
        /// Continue an install/update after Software Manager self-update
        /// </summary>
        private async Task HandleContinueInstallAsync()
        {
            // Resumes the product update after a new Software Manager started with
            // --continue-install. It confirms the package path still exists and shows it on the
            // Update tab without another mode prompt, then starts btnUpdate_Click. The pending
            // path is cleared in finally, so this runs at most once.
            if (string.IsNullOrEmpty(_pendingContinueInstall))
                return;

            try
            {
                Console.WriteLine($"Resuming installation from: {_pendingContinueInstall}");

                // Verify package still exists
                if (!File.Exists(_pendingContinueInstall) && !Directory.Exists(_pendingContinueInstall))
                {
                    MessageBox.Show($"The update package could not be found. The installation cannot continue.\n\nExpected: {_pendingContinueInstall}",
                        "Package Not Found", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // Set up the update panel with the package
                _packagePath = _pendingContinueInstall;
                txtUpdateSource.Text = _pendingContinueInstall;
                // The mode check is skipped because --offline already set the product in
                // ProcessCommandLineArgs.
                UpdateUpdatePanel(_pendingContinueInstall, skipProductModeCheck: true);

                // Switch to update tab
                tabControl.SelectedIndex = 1;

                // Brief delay to let UI update
                await Task.Delay(500);

                // Inform user
                string productName = _configManager.ProductName ?? (_isOnlineProduct ? "valtaLin" : "valtaLin Ghost");
                MessageBox.Show($"Software Manager has been updated successfully!\n\n" +
                              $"The {productName} update will now continue.",
                    "Update Resumed", MessageBoxButtons.OK, MessageBoxIcon.Information);

                // Start the actual update
                btnUpdate_Click(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error continuing install: {ex.Message}");
                MessageBox.Show($"Error resuming installation:\n\n{ex.Message}",
                    "Installation Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                _pendingContinueInstall = null;
            }
        }

        /// <summary>
        /// Update progress bar and status for download
        /// </summary>
        private void UpdateDownloadProgress(PackageDownloader.DownloadProgress progress)
        {
            // Null reports are ignored. The bar moves only when the server gave a total size; for
            // an unknown length the text still updates, but the bar stays where it was.
            if (progress == null) return;

            lblStatus.Text = $"{progress.Status} - {progress.FormattedProgress} ({progress.FormattedSpeed})";
            
            if (progress.TotalBytes > 0)
            {
                progressBar.Value = Math.Min(progress.ProgressPercentage, 100);
            }
        }

        private async Task DownloadUpdateAsync(UpdateInfo updateInfo)
        {
            string actionWord;
            // Downloads an update into a fixed temp folder under a name from the manifest or
            // "update.zip", previews it on the Update tab and offers to apply it. The
            // Progress<int> below is created on the UI thread, so its callback runs there and can
            // touch controls.
            try
            {
                string tempDir = Path.Combine(Path.GetTempPath(), "valtaLinUpdate");
                Directory.CreateDirectory(tempDir);

                // GetDownloadFileName keeps only the bare name, so the file lands inside the temp
                // folder.
                string downloadPath = Path.Combine(tempDir, GetDownloadFileName(updateInfo.FileName, "update.zip"));

                progressBar.Visible = true;
                progressBar.Value = 0;
                lblStatus.Text = "Downloading update...";
                lblStatus.Visible = true;

                actionWord = _isInstalled ? "update" : "install package";
                var progress = new Progress<int>(percent =>
                {
                    progressBar.Value = percent;
                    lblStatus.Text = $"Downloading {actionWord}... {percent}%";
                });

                if (await _updateService.DownloadUpdateAsync(updateInfo.DownloadUrl, downloadPath, progress))
                {
                    lblStatus.Text = "Download complete.";
                    _packagePath = downloadPath;
                    txtUpdateSource.Text = downloadPath;
                    UpdateUpdatePanel(downloadPath);
                    tabControl.SelectedIndex = 1;

                    if (MessageBox.Show("Update downloaded successfully!\n\nWould you like to apply the update now?",
                        "Download Complete", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    {
                        // Started without awaiting, so this method's finally hides the progress
                        // bar while the update is still starting.
                        btnUpdate_Click(this, EventArgs.Empty);
                    }
                }
                else
                {
                    MessageBox.Show("Failed to download the update.", "Download Failed",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    lblStatus.Text = "Download failed.";
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error downloading update: {ex.Message}", "Download Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                lblStatus.Text = "Download failed.";
            }
            finally
            {
                progressBar.Visible = false;
            }
        }

        /// <summary>
        /// Reduces a file name from the update manifest to its bare file name, using the fallback when none remains.
        /// </summary>
        private static string GetDownloadFileName(string? manifestFileName, string fallback)
        {
            // For example, "sub/valtaLin-2.1.zip" gives "valtaLin-2.1.zip". Null, "", "folder/"
            // and ".." all give the fallback, since none leaves a usable name.
            string name = Path.GetFileName(manifestFileName ?? "");
            if (string.IsNullOrWhiteSpace(name) || name == "." || name == "..")
                return fallback;
            return name;
        }

        /// <summary>
        /// True when the path lies in a Program Files folder. A folder the system does not name
        /// (Mono returns "" for both) refuses nothing, since every path starts with "".
        /// </summary>
        private static bool IsInProgramFiles(string path)
        {
            // For example, with Program Files at "C:\Program Files", the folder "c:\program
            // files\valtaLin" is refused because the prefix test ignores case.
            return new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 }
                .Select(Environment.GetFolderPath)
                .Any(folder => !string.IsNullOrEmpty(folder) && path.StartsWith(folder, StringComparison.OrdinalIgnoreCase));
        }

        private bool SelectLocalPackage()
        {
            // Asks whether the package is a zip. Yes opens a file dialog and No opens a folder
            // dialog; Cancel, or closing either dialog, returns false so the install stops. A
            // chosen path becomes _packagePath and is previewed on the Install tab.
            DialogResult result = MessageBox.Show(
                "Is the Installation Package Zipped?",
                "Select Source Type",
                MessageBoxButtons.YesNoCancel,
                MessageBoxIcon.Question);

            if (result == DialogResult.Cancel)
                return false;

            if (result == DialogResult.Yes)
            {
                using (OpenFileDialog openFileDialog = new OpenFileDialog())
                {
                    openFileDialog.Title = "Select Installation Package";
                    openFileDialog.Filter = "Installation Packages (*.zip)|*.zip|All Files (*.*)|*.*";

                    if (openFileDialog.ShowDialog() == DialogResult.OK)
                    {
                        _packagePath = openFileDialog.FileName;
                        UpdateInstallPanel(openFileDialog.FileName);
                        return true;
                    }
                }
            }
            else
            {
                using (FolderBrowserDialog folderBrowser = new FolderBrowserDialog())
                {
                    folderBrowser.Description = "Select Installation Folder";
                    folderBrowser.ShowNewFolderButton = false;

                    if (folderBrowser.ShowDialog() == DialogResult.OK)
                    {
                        _packagePath = folderBrowser.SelectedPath;
                        UpdateInstallPanel(folderBrowser.SelectedPath);
                        return true;
                    }
                }
            }

            return false;
        }

        private async Task DownloadAndInstallAsync(UpdateInfo updateInfo)
        {
            try
            {
                // This is the path for a product that is not installed. It downloads to the
                // install temp folder and previews the package, then checks the folder and
                // installs the same way btnInstall_Click does, without the reinstall prompt.
                // Controls stay locked throughout and are restored in finally.
                SetControlsEnabled(false);
                lblStatus.Text = "Preparing to install...";
                lblStatus.Visible = true;
                progressBar.Visible = true;
                progressBar.Value = 0;

                // DownloadUrl is used only when FullInstallUrl is null.
                string downloadUrl = updateInfo.FullInstallUrl ?? updateInfo.DownloadUrl;

                if (string.IsNullOrEmpty(downloadUrl))
                {
                    MessageBox.Show("No download URL available.", "Install Error",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                string tempDir = Path.Combine(Path.GetTempPath(), "valtaLinInstall");
                Directory.CreateDirectory(tempDir);

                // For example, with no manifest file name and version 2.1, the file is saved as
                // "valtaLin-2.1.zip".
                string fileName = GetDownloadFileName(updateInfo.FileName, $"valtaLin-{updateInfo.Version}.zip");
                string downloadPath = Path.Combine(tempDir, fileName);

                lblStatus.Text = $"Downloading {fileName}...";

                var progress = new Progress<int>(percent =>
                {
                    progressBar.Value = percent;
                    lblStatus.Text = $"Downloading... {percent}%";
                });

                if (!await _updateService.DownloadUpdateAsync(downloadUrl, downloadPath, progress))
                {
                    MessageBox.Show("Failed to download the installation package.", "Download Failed",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    lblStatus.Text = "Download failed.";
                    return;
                }

                _packagePath = downloadPath;
                UpdateInstallPanel(downloadPath);

                lblStatus.Text = "Download complete. Starting installation...";

                // The folder is checked only after the download, so an empty or Program Files
                // folder stops the install here and leaves the downloaded file in temp.
                if (string.IsNullOrWhiteSpace(txtInstallLocation.Text))
                {
                    MessageBox.Show("Please specify an installation location.", "Installation Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                _destinationPath = txtInstallLocation.Text;

                if (IsInProgramFiles(_destinationPath))
                {
                    MessageBox.Show("You do not have permission to install to this folder without administrator rights. Please choose a different folder.", "Access Denied", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                string exeName = _configManager.GetProductExeName(_isOnlineProduct);
                _installerService = new InstallerService(_destinationPath, exeName);
                _installerService.OnProgressUpdate += UpdateProgress;
                _installerService.OnLogMessage += AddLogMessage;
                _installerService.SetCurrentVersion(_currentVersion);

                ClearProgressLog();

                // The same desktop and Start Menu choices as a manual install are passed through.
                if (await _installerService.InstallApplication(_packagePath, chkDesktopShortcut.Checked, chkStartMenuShortcut.Checked))
                {
                    _isInstalled = true;
                    _currentVersion = VersionManager.DetectInstalledVersion(_destinationPath, _isOnlineProduct);
                    ConfigureUI();
                    PopulateAvailableVersions();

                    _configManager.SetProductInstallPath(_isOnlineProduct, _destinationPath);
                    _configManager.SetProductVersion(_isOnlineProduct, _currentVersion);
                    _configManager.WriteRegistrySettings(_destinationPath, _currentVersion);

                    string productName = _configManager.ProductName ?? "valtaLin";
                    MessageBox.Show($"{productName} has been successfully installed.\n\nVersion: {_currentVersion}", "Installation Complete",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);

                    lblStatus.Text = $"Installed version {_currentVersion}";

                    if (MessageBox.Show($"Would you like to start {productName} now?", "Start Application", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    {
                        _installerService.LaunchApplication();
                    }
                }
                else
                {
                    lblStatus.Text = "Installation failed.";
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error during installation: {ex.Message}", "Installation Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                lblStatus.Text = "Installation failed.";
            }
            finally
            {
                SetControlsEnabled(true);
                progressBar.Visible = false;
            }
        }

        /// <summary>
        /// Downloads the install package from the online update source.
        /// Fetches update.xml to get InstallPackage filename, then downloads from base URL + filename.
        /// </summary>
        private async Task<bool> DownloadInstallPackageFromOnlineAsync()
        {
            // btnInstall_Click uses this in online mode when no package is set. It fetches the
            // manifest, resolves the URL the same way DownloadAndInstallAsync does, downloads to
            // the same temp folder and sets _packagePath. Any failure shows its own message and
            // returns false, so the caller just stops. The finally block re-enables controls
            // before the caller's install disables them again.
            try
            {
                SetControlsEnabled(false);
                lblStatus.Text = "Fetching update information...";
                lblStatus.Visible = true;
                progressBar.Visible = true;
                progressBar.Value = 0;

                // Fetch update manifest to get InstallPackage filename
                var updateInfo = await _updateService.CheckForUpdatesXmlAsync();

                if (updateInfo == null)
                {
                    // The URL is rebuilt only for the error text. A null UpdateUrl gives just
                    // "/update.xml".
                    string baseUrl = _configManager.UpdateUrl?.TrimEnd('/') ?? "";
                    string updateXmlUrl = baseUrl + "/update.xml";
                    MessageBox.Show($"Could not fetch update information from:\n{updateXmlUrl}\n\nPlease check your internet connection.",
                        "Download Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }

                // As in DownloadAndInstallAsync, DownloadUrl is used only when FullInstallUrl is
                // null.
                string downloadUrl = updateInfo.FullInstallUrl ?? updateInfo.DownloadUrl;

                if (string.IsNullOrEmpty(downloadUrl))
                {
                    MessageBox.Show("No download URL available in the update manifest.",
                        "Download Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }

                string tempDir = Path.Combine(Path.GetTempPath(), "valtaLinInstall");
                Directory.CreateDirectory(tempDir);

                string fileName = GetDownloadFileName(updateInfo.FileName, $"valtaLin-{updateInfo.Version}.zip");
                string downloadPath = Path.Combine(tempDir, fileName);

                lblStatus.Text = $"Downloading {fileName}...";

                var progress = new Progress<int>(percent =>
                {
                    progressBar.Value = percent;
                    lblStatus.Text = $"Downloading... {percent}%";
                });

                if (await _updateService.DownloadUpdateAsync(downloadUrl, downloadPath, progress))
                {
                    _packagePath = downloadPath;
                    UpdateInstallPanel(downloadPath);
                    lblStatus.Text = "Download complete.";
                    return true;
                }
                else
                {
                    MessageBox.Show("Failed to download the installation package.", "Download Failed",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    lblStatus.Text = "Download failed.";
                    return false;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error downloading installation package: {ex.Message}", "Download Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                lblStatus.Text = "Download failed.";
                return false;
            }
            finally
            {
                SetControlsEnabled(true);
                progressBar.Visible = false;
            }
        }

        /// <summary>
        /// Check for Software Manager updates and notify user if available.
        /// </summary>
        private void CheckSoftwareManagerUpdate(UpdateInfo updateInfo)
        {
            try
            {
                // Compares the Major.Minor of this assembly with the manifest's Software Manager
                // version and only shows a notice. Errors go to the console so the update check
                // still completes.
                string currentSmVersion = GetCurrentSmVersion();

                if (_updateService.IsNewerVersion(currentSmVersion, updateInfo.SoftwareManagerVersion))
                {
                    string productName = _configManager.ProductName ?? (_isOnlineProduct ? "valtaLin" : "valtaLin Ghost");
                    string message = $"A new version of the Software Manager is available!\n\n" +
                                     $"Current version: {currentSmVersion}\n" +
                                     $"Available version: {updateInfo.SoftwareManagerVersion}\n\n" +
                                     $"The update will be included in the {productName} update package.\n" +
                                     $"The Software Manager will update itself when you apply the {productName} update.";

                    MessageBox.Show(message, "Software Manager Update Available", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error checking Software Manager version: {ex.Message}");
            }
        }

        /// <summary>
        /// Gets the SM version (Major.Minor only).
        /// </summary>
        private static string GetCurrentSmVersion()
        {
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            if (version == null) return "1.0";
            return $"{version.Major}.{version.Minor}";
        }

        /// <summary>
        /// Check if a downloaded package contains a newer Software Manager and trigger self-update if needed.
        /// </summary>
        private bool CheckAndTriggerSmSelfUpdate(string extractedPackagePath)
        {
            // Returns true only when a newer, correctly signed Software Manager was found, the
            // user agreed and the new process was started. Every other outcome, exceptions
            // included, returns false so the normal product update goes on.
            try
            {
                // Find the SM exe in the package - at root or in a nested folder
                string newSmPath = Path.Combine(extractedPackagePath, "cyneTia.exe");
                // The root is checked first. Otherwise the whole tree is searched, and the first
                // match returned by GetFiles is used.
                if (!File.Exists(newSmPath))
                {
                    // Check for nested folder
                    string[] nestedSmPaths = Directory.GetFiles(extractedPackagePath, "cyneTia.exe", System.IO.SearchOption.AllDirectories);
                    if (nestedSmPaths.Length > 0)
                        newSmPath = nestedSmPaths[0];
                }

                if (!File.Exists(newSmPath))
                {
                    Console.WriteLine("No Software Manager found in update package");
                    return false; // Package doesn't contain SM update
                }

                // Validate signature before proceeding
                var validation = SignatureValidator.ValidateSignature(newSmPath, requireGardaNia: true);
                // Both flags must hold. An unsigned or differently signed exe is skipped with a
                // warning, and the product update continues with the current Software Manager.
                if (!validation.IsValid || !validation.IsGardaNiaSigned)
                {
                    Console.WriteLine($"Package SM signature validation failed: {validation.ErrorMessage}");
                    MessageBox.Show($"The Software Manager in the update package is not properly signed.\n\n" +
                                    $"This could indicate a tampered package. The update will continue without updating the Software Manager.",
                        "Signature Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false; // Continue with regular update, skip SM update
                }

                // Get versions
                string packageSmVersion = GetFileVersion(newSmPath);
                string currentSmVersion = GetCurrentSmVersion();

                Console.WriteLine($"Current SM version: {currentSmVersion}");
                Console.WriteLine($"Package SM version: {packageSmVersion}");

                // Check if package SM is newer
                if (!_updateService.IsNewerVersion(currentSmVersion, packageSmVersion))
                {
                    Console.WriteLine("Package SM is not newer than current SM");
                    return false; // No SM update needed
                }

                // Ask user for confirmation
                string productName = _configManager.ProductName ?? (_isOnlineProduct ? "valtaLin" : "valtaLin Ghost");
                string message = $"This update package contains a newer Software Manager.\n\n" +
                                 $"Current version: {currentSmVersion}\n" +
                                 $"Package version: {packageSmVersion}\n\n" +
                                 $"The Software Manager needs to update itself before continuing with the {productName} update.\n\n" +
                                 $"Proceed with Software Manager update?";

                if (MessageBox.Show(message, "Software Manager Update Required",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Information) != DialogResult.Yes)
                {
                    return false; // User declined
                }

                // Perform SM self-update
                return PerformSmSelfUpdate(newSmPath, extractedPackagePath);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error checking for SM self-update: {ex.Message}");
                return false; // Continue with regular update on error
            }
        }

        /// <summary>
        /// Gets file version as Major.Minor string (e.g., "2.1.0.0" -> "2.1").
        /// </summary>
        private static string GetFileVersion(string filePath)
        {
            try
            {
                var versionInfo = FileVersionInfo.GetVersionInfo(filePath);
                if (!string.IsNullOrEmpty(versionInfo.FileVersion))
                {
                    // Parse version and return Major.Minor only
                    var parts = versionInfo.FileVersion.Split('.');
                    if (parts.Length >= 2)
                        return $"{parts[0]}.{parts[1]}";
                    return versionInfo.FileVersion;
                }
                return "0.0";
            }
            catch
            {
                return "0.0";
            }
        }

        /// <summary>
        /// Perform Software Manager self-update by launching new SM and waiting for this one to close.
        /// </summary>
        private bool PerformSmSelfUpdate(string newSmPath, string packagePath)
        {
            // Hands off to the packaged Software Manager. It is copied to a temp folder and
            // started with --update-from naming this exe, --wait-for-pid naming this process and
            // --continue-install naming the package, plus the install folder and --offline when
            // they apply. This process then exits. packagePath here is the extracted folder, which
            // ProcessCommandLineArgs and HandleContinueInstallAsync accept as a continue-install
            // source.
            try
            {
                Console.WriteLine($"Initiating SM self-update from: {newSmPath}");

                // Create temp directory for new SM
                string tempDir = Path.Combine(Path.GetTempPath(), "valtaLinSMUpdate");
                Directory.CreateDirectory(tempDir);

                // Copy new SM to temp location
                string tempSmPath = Path.Combine(tempDir, "cyneTia.exe");
                // Overwrite is allowed, so a copy left in the temp folder by an earlier attempt is
                // replaced.
                System.IO.File.Copy(newSmPath, tempSmPath, true);
                Console.WriteLine($"Copied new SM to: {tempSmPath}");

                // Get current process info
                string currentSmPath = System.Diagnostics.Process.GetCurrentProcess().MainModule!.FileName;
                int currentPid = System.Diagnostics.Process.GetCurrentProcess().Id;

                // Build arguments for new SM
                var args = new List<string>
                {
                    $"--update-from {CommandLineOptions.Quote(currentSmPath)}",
                    $"--wait-for-pid {currentPid}",
                    $"--continue-install {CommandLineOptions.Quote(packagePath)}"
                };

                if (!string.IsNullOrEmpty(_destinationPath))
                    args.Add($"--install-path {CommandLineOptions.Quote(_destinationPath)}");

                if (!_isOnlineProduct)
                    args.Add("--offline");

                // For example: --update-from <this exe> --wait-for-pid 4120 --continue-install
                // <package folder> --install-path <folder> --offline, with each path passed
                // through CommandLineOptions.Quote.
                string arguments = string.Join(" ", args);
                Console.WriteLine($"Launching new SM with args: {arguments}");

                // Launch new SM
                var startInfo = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = tempSmPath,
                    Arguments = arguments,
                    UseShellExecute = true,
                    WorkingDirectory = tempDir
                };

                // The new process is started before the notice, and this one exits only after the
                // user dismisses it.
                System.Diagnostics.Process.Start(startInfo);

                // Inform user about the update
                string productName = _configManager.ProductName ?? (_isOnlineProduct ? "valtaLin" : "valtaLin Ghost");
                MessageBox.Show($"The Software Manager will now restart to complete its update.\n\n" +
                              $"The {productName} installation will continue automatically after the restart.",
                    "Restarting Software Manager", MessageBoxButtons.OK, MessageBoxIcon.Information);

                // Close current SM
                Application.Exit();
                // True tells btnUpdate_Click to stop instead of running the product update in this
                // process.
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error performing SM self-update: {ex.Message}");
                string productName = _configManager.ProductName ?? (_isOnlineProduct ? "valtaLin" : "valtaLin Ghost");
                MessageBox.Show($"Failed to start Software Manager update: {ex.Message}\n\n" +
                              $"The {productName} update will continue with the current Software Manager.",
                    "Update Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false; // Continue with regular update on error
            }
        }

        /// <summary>
        /// Extracts a package's zip to temp for SM version checking without fully installing.
        /// </summary>
        private async Task<string> ExtractPackageForSmCheck(string packagePath)
        {
            // Returns a folder to scan for the Software Manager exe: an existing folder as is, a
            // .zip extracted on a worker thread so the UI keeps responding, and null for anything
            // else or on failure. Only the extract folder is used here.
            try
            {
                // If it's already a directory, return it
                if (Directory.Exists(packagePath))
                    return packagePath;

                // If it's a zip file, extract to temp
                if (File.Exists(packagePath) && Path.GetExtension(packagePath).Equals(".zip", StringComparison.OrdinalIgnoreCase))
                {
                    var (rootDir, extractDir) = await Task.Run(() => FileUtility.ExtractZipToTempDir(packagePath));
                    return extractDir;
                }

                return null;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error extracting package for SM check: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Win32 call that registers font data held in memory for this process, so GDI-drawn text
        /// can use the embedded fonts as well as GDI+ through the PrivateFontCollection. The last
        /// argument receives how many fonts were added.
        /// </summary>
        [DllImport("gdi32.dll")]
        private static extern IntPtr AddFontMemResourceEx(
            IntPtr pbFont,
            uint cbFont,
            IntPtr pdv,
            [In] ref uint pcFonts);

        public void ApplyCustomFonts(Control control)
        {
            // The fonts are loaded first, because the tree walk indexes into the collection's
            // families.
            InitializePrivateFontCollection();
            ApplyFontToControls(control);
        }

        private void InitializePrivateFontCollection()
        {
            // The collection is built only on the first call; later calls reuse it.
            if (_privateFontCollection == null)
            {
                _privateFontCollection = new PrivateFontCollection();

                try
                {
                    // The order of the files matches the tag list in GetFontFamilyIndexByTag:
                    // Furore, MavenPro regular, MavenPro medium.
                    string[] fontFiles = {
                "Furore.otf",
                "MavenPro-Regular.ttf",
                "MavenPro-Medium.ttf"
            };

                    foreach (string fontFile in fontFiles)
                    {
                        if (fontFile.EndsWith(".ttf") || fontFile.EndsWith(".otf"))
                        {
                            if (!string.IsNullOrEmpty(fontFile))
                            {
                                // Resources are looked up as "_cyneTia." plus the file name. A
                                // missing resource gives a null stream, so the copy throws and the
                                // catch shows a font error; fonts already added stay in the
                                // collection.
                                using (Stream fontStream = Assembly.GetExecutingAssembly()
                                    .GetManifestResourceStream("_cyneTia." + fontFile))
                                {
                                    using (MemoryStream memoryStream = new MemoryStream())
                                    {
                                        fontStream.CopyTo(memoryStream);
                                        byte[] fontData = memoryStream.ToArray();
                                        // The data is copied to unmanaged memory because both
                                        // AddFontMemResourceEx and AddMemoryFont take a pointer.
                                        // The pointer is kept in _fontMemory so it can be released
                                        // later.
                                        IntPtr fontPtr = Marshal.AllocCoTaskMem(fontData.Length);
                                        Marshal.Copy(fontData, 0, fontPtr, fontData.Length);
                                        uint dummy = 0;
                                        AddFontMemResourceEx(fontPtr, (uint)fontData.Length, IntPtr.Zero, ref dummy);
                                        // The collection reads the block while it is in use, so
                                        // the block is freed in Dispose.
                                        _privateFontCollection.AddMemoryFont(fontPtr, fontData.Length);
                                        _fontMemory.Add(fontPtr);
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Error loading fonts: {ex.Message}", "Font Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        private void ApplyFontToControls(Control innerControl)
        {
            // Walks the control tree depth first. Listed control types get a private font at their
            // current size in regular style, so bold set in the designer is dropped. A Tag naming
            // a known font selects it, an unknown Tag leaves the font alone, and no Tag gives
            // family 1.
            if (innerControl != null)
            {
                // && binds tighter than ||, so each ToolStrip line counts only a strip that holds
                // that item type.
                if (innerControl is Button ||
                    innerControl is CheckBox ||
                    innerControl is ComboBox ||
                    innerControl is GroupBox ||
                    innerControl is Label ||
                    innerControl is Panel ||
                    innerControl is PictureBox ||
                    innerControl is ProgressBar ||
                    innerControl is RadioButton ||
                    innerControl is TabControl ||
                    innerControl is TabPage ||
                    innerControl is TextBox ||
                    innerControl is ToolStrip && ((ToolStrip)innerControl).Items.OfType<ToolStripMenuItem>().Any() ||
                    innerControl is ToolStrip && ((ToolStrip)innerControl).Items.OfType<ToolStripComboBox>().Any() ||
                    innerControl is TrackBar)
                {
                    if (innerControl.Tag != null)
                    {
                        string fontTag = innerControl.Tag.ToString();
                        int fontFamilyIndex = GetFontFamilyIndexByTag(fontTag);
                        if (fontFamilyIndex >= 0)
                        {
                            // For example, label1's "Furore" tag gives index 0, and lblTitle's
                            // "MavenProMed" tag gives index 2.
                            innerControl.Font = new Font(_privateFontCollection.Families[fontFamilyIndex], innerControl.Font.Size, FontStyle.Regular);
                        }
                    }
                    else
                    {
                        // Untagged controls, such as lblStatus and most buttons, get family 1.
                        innerControl.Font = new Font(_privateFontCollection.Families[1], innerControl.Font.Size, FontStyle.Regular);
                    }
                }
            }

            // Children are visited whatever the parent's type, so controls inside panels and tab
            // pages are reached too.
            foreach (Control childControl in innerControl.Controls)
            {
                ApplyFontToControls(childControl);
            }
        }

        private int GetFontFamilyIndexByTag(string tag)
        {
            string[] fontTags = { "Furore", "MavenProReg", "MavenProMed" };
            // Returns -1 for any tag not in the list, which ApplyFontToControls treats as leaving
            // the font unchanged.
            return Array.IndexOf(fontTags, tag);
        }

        private string? DetectPackageType(string filePath)
        {
            // Classifies a package by file name only, ignoring case. For example,
            // "valtaLin_2.1_Install.zip" gives "install" and "valtaLin_2.1_update.zip" gives
            // "update". A name with neither marker, or a null or empty path, gives null.
            if (string.IsNullOrEmpty(filePath))
                return null;

            string fileName = Path.GetFileName(filePath).ToLowerInvariant();

            // "_install" is tested first, so a name holding both markers counts as an install
            // package.
            if (fileName.Contains("_install"))
                return "install";

            if (fileName.Contains("_update"))
                return "update";

            return null;
        }

        private void CheckAndSwitchProductMode(string filePath)
        {
            // Asks to switch products when a package's name shows it belongs to the other product.
            // Declining keeps the current mode and leaves the package set.
            if (string.IsNullOrEmpty(filePath))
                return;

            string fileName = Path.GetFileName(filePath);

            // The Ghost prefix must be tested first because "valtaLinGhost" also starts with
            // "valtaLin".
            bool isGhostPackage = fileName.StartsWith("valtaLinGhost", StringComparison.OrdinalIgnoreCase);
            // A name is online only when it starts with "valtaLin" and is not a Ghost name. For
            // example, "valtaLin_2.1_update.zip" counts as online and "valtaLinGhost_2.1_update.zip"
            // counts as Ghost. A name like "setup.zip" matches neither, so it never prompts.
            bool isOnlinePackage = fileName.StartsWith("valtaLin_", StringComparison.OrdinalIgnoreCase) ||
                                   (fileName.StartsWith("valtaLin", StringComparison.OrdinalIgnoreCase) && !isGhostPackage);

            if (!isGhostPackage && !isOnlinePackage)
                return;

            // Only the two prefixes are known, so any name that reached here and is not Ghost is
            // online.
            bool packageIsOnline = !isGhostPackage;

            if (packageIsOnline != _isOnlineProduct)
            {
                string currentMode = _isOnlineProduct ? "valtaLin (Online)" : "valtaLin Ghost (Offline)";
                string packageMode = packageIsOnline ? "valtaLin (Online)" : "valtaLin Ghost (Offline)";

                var result = MessageBox.Show(
                    $"You selected a {packageMode} package, but you're currently in {currentMode} mode.\n\n" +
                    $"Would you like to switch to {packageMode} mode?",
                    "Product Mode Mismatch",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question);

                if (result == DialogResult.Yes)
                {
                    // The selector's handler saves the outgoing product, sets the mode and switches,
                    // which drops any package; the one given here is then kept.
                    bool isUpdateSource = txtUpdateSource.Text == filePath;
                    cmbProductSelector.SelectedIndex = packageIsOnline ? 0 : 1;
                    _packagePath = filePath;
                    if (isUpdateSource)
                        txtUpdateSource.Text = filePath;
                }
            }
        }

        private int CompareVersions(string v1, string v2)
        {
            // Returns negative, zero or positive, like CompareTo. An empty value sorts below any
            // other, and two empty values are equal. For example, "2.1" against "2.0.5" gives 1,
            // because Version compares part by part.
            if (string.IsNullOrEmpty(v1) && string.IsNullOrEmpty(v2)) return 0;
            if (string.IsNullOrEmpty(v1)) return -1;
            if (string.IsNullOrEmpty(v2)) return 1;

            try
            {
                var version1 = new Version(v1);
                var version2 = new Version(v2);
                return version1.CompareTo(version2);
            }
            catch
            {
                // A string Version cannot parse, such as "2.1-beta", sends the pair to a
                // case-insensitive ordinal string comparison.
                return string.Compare(v1, v2, StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
