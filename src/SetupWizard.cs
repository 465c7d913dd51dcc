/*
 * Runs a setup dialog that scans for earlier installations through CleanupService, offers to
 * remove them, and reports the outcome through WizardCompleted, DialogResult, SelectedMode and the
 * shortcut properties. The form starts at the detection step: the Load handler shows the detection
 * view and runs detection, which after a short pause calls MoveToNextStep to either close with OK
 * or show the cleanup confirmation. _currentStep is the shared state that decides what each
 * Continue click does, while the three Show...Panel methods only toggle which of the overlapping
 * controls are visible. Progress and log events from the service are marshalled to the UI thread
 * and routed to whichever progress bar and log are visible. Embedded fonts are copied into
 * unmanaged memory at construction and released in Dispose.
 */
using System;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace _cyneTia
{
    public class SetupWizard : Form
    {
        /// <summary>
        /// Supplied by the caller; the wizard writes the chosen mode into it, online at
        /// construction and online or offline in the ModeSelection step.
        /// </summary>
        private readonly ConfigManager _configManager;
        private PrivateFontCollection _privateFontCollection;
        /// <summary>
        /// One unmanaged block per successfully loaded font, in load order; each is freed in
        /// Dispose.
        /// </summary>
        private readonly List<IntPtr> _fontMemory = new List<IntPtr>();
        /// <summary>
        /// Created in the constructor, which subscribes to its progress and log events before any
        /// detection or cleanup runs.
        /// </summary>
        private CleanupService _cleanupService;
        /// <summary>
        /// Null until PerformDetectionAsync succeeds; read by MoveToNextStep, the confirmation
        /// panel and PerformCleanupAsync, each of which treats null as "nothing found".
        /// </summary>
        private CleanupService.DetectionResult _detectionResult;

        // Page tracking for multi-step wizard
        private enum WizardStep
        {
            /// <summary>
            /// Steps in the order MoveToNextStep advances through them; Detection goes straight to
            /// completion when nothing was found.
            /// </summary>
            ModeSelection,
            Detection,
            CleanupConfirmation,
            CleanupProgress,
            Complete
        }

        /// <summary>
        /// The user's selected mode: "online" or "offline"
        /// </summary>
        public string SelectedMode { get; private set; }

        /// <summary>
        /// Whether the wizard completed (user didn't cancel)
        /// </summary>
        public bool WizardCompleted { get; private set; }

        /// <summary>
        /// Whether user wants to create a desktop shortcut
        /// </summary>
        public bool CreateDesktopShortcut { get; private set; } = true;

        /// <summary>
        /// Whether user wants to create a Start Menu shortcut
        /// </summary>
        public bool CreateStartMenuShortcut { get; private set; } = true;

        /// <summary>
        /// The order matters: InitializeComponent must create the controls before LoadLogo,
        /// ApplyCustomFonts and the radio and event wiring below touch them.
        /// </summary>
        public SetupWizard(ConfigManager configManager)
        {
            _configManager = configManager;
            _cleanupService = new CleanupService();
            InitializeComponent();
            LoadLogo();
            ApplyCustomFonts();

            // Always default to online mode
            SelectedMode = "online";
            // Set here because the wizard starts at the Detection step, which does not touch the
            // mode, so this is the mode the caller sees unless the ModeSelection step runs.
            _configManager.SetOnlineMode();
            _configManager.IsGhostOnlyMode = false;

            // Set initial selection
            radioOnline.Checked = true;
            radioOffline.Checked = false;

            // Always set initial step to detection - it will handle everything
            _currentStep = WizardStep.Detection;

            // Handle radio button changes for selection
            radioOnline.CheckedChanged += (s, e) =>
            {
                // The two radios sit in different panels, and WinForms only makes radio buttons in
                // the same container mutually exclusive, so the other one is unchecked by hand.
                if (radioOnline.Checked)
                {
                    radioOffline.Checked = false;
                }
                // Repaint both cards so panel_Paint moves the highlighted border to the one now
                // checked; this handler runs alongside the designer-wired
                // radioOnline_CheckedChanged.
                panelOnline.Invalidate();
                panelOffline.Invalidate();
            };

            radioOffline.CheckedChanged += (s, e) =>
            {
                if (radioOffline.Checked)
                {
                    radioOnline.Checked = false;
                }
                panelOnline.Invalidate();
                panelOffline.Invalidate();
            };

            // Handle cleanup service events
            _cleanupService.OnProgressUpdate += (status, progress) =>
            {
                // If the service raises the event on a thread other than the UI thread, Invoke
                // runs the update on the UI thread and blocks the raising thread until it
                // finishes.
                if (InvokeRequired)
                {
                    Invoke(new Action(() => UpdateCleanupProgress(status, progress)));
                }
                else
                {
                    UpdateCleanupProgress(status, progress);
                }
            };

            // Same marshalling as the progress event; messages arriving while the log list is
            // hidden are dropped by AddCleanupLogMessage.
            _cleanupService.OnLogMessage += (message) =>
            {
                if (InvokeRequired)
                {
                    Invoke(new Action(() => AddCleanupLogMessage(message)));
                }
                else
                {
                    AddCleanupLogMessage(message);
                }
            };

            // Trigger the detection flow immediately when the form loads
            Load += SetupWizard_Load;
        }

        /// <summary>
        /// Runs when the form loads, so detection starts as soon as the dialog appears; being async
        /// void, it returns to the message loop while detection is awaited.
        /// </summary>
        private async void SetupWizard_Load(object sender, EventArgs e)
        {
            // Start the detection process automatically
            ShowDetectionPanel();
            await PerformDetectionAsync();
        }

        /// <summary>
        /// Looks the icon up by its manifest resource name; a missing resource leaves picLogo
        /// empty, and any load error is only written to the console so the wizard still opens.
        /// </summary>
        private void LoadLogo()
        {
            try
            {
                using (Stream logoStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("_cyneTia.valtaLinLogoUpdate.ico"))
                {
                    if (logoStream != null)
                    {
                        // Requests the 64×64 image to match picLogo's size; Icon picks the closest
                        // size stored in the file.
                        Icon logoIcon = new Icon(logoStream, 64, 64);
                        picLogo.Image = logoIcon.ToBitmap();
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error loading logo: " + ex.Message);
            }
        }

        /// <summary>
        /// Apply custom Typeface fonts to UI elements
        /// </summary>
        private void ApplyCustomFonts()
        {
            try
            {
                _privateFontCollection = new PrivateFontCollection();

                // Load custom fonts from embedded resources
                string[] fontResources = new string[]
                {
                    "Furore.otf",
                    "MavenPro-Regular.ttf",
                    "MavenPro-Medium.ttf"
                };

                // Each font is loaded in its own try, so a missing or unreadable resource is
                // logged and skipped while the rest still load.
                foreach (string fontResource in fontResources)
                {
                    try
                    {
                        // Manifest names are the namespace prefix plus the file name, e.g.
                        // "_cyneTia.Furore.otf".
                        using (Stream fontStream = Assembly.GetExecutingAssembly()
                            .GetManifestResourceStream("_cyneTia." + fontResource))
                        {
                            if (fontStream != null)
                            {
                                using (MemoryStream memoryStream = new MemoryStream())
                                {
                                    fontStream.CopyTo(memoryStream);
                                    byte[] fontData = memoryStream.ToArray();
                                    // Both AddFontMemResourceEx and AddMemoryFont take a pointer
                                    // and length, so the bytes are copied from the managed array
                                    // into a CoTaskMem block.
                                    IntPtr fontPtr = Marshal.AllocCoTaskMem(fontData.Length);
                                    Marshal.Copy(fontData, 0, fontPtr, fontData.Length);

                                    uint dummy = 0;
                                    // The font is registered with GDI and also added to the
                                    // collection. The collection reads the block while it is in
                                    // use, so the block is freed in Dispose.
                                    // The count written to dummy is not used.
                                    AddFontMemResourceEx(fontPtr, (uint)fontData.Length, IntPtr.Zero, ref dummy);
                                    _privateFontCollection.AddMemoryFont(fontPtr, fontData.Length);
                                    _fontMemory.Add(fontPtr);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Error loading font {fontResource}: {ex.Message}");
                    }
                }

                // Apply fonts to label controls
                ApplyFontToControl(this);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error applying custom fonts: " + ex.Message);
            }
        }

        /// <summary>
        /// Walks the whole control tree from the form down, swapping the font only on controls
        /// whose Tag names one of the loaded fonts; with no fonts loaded it returns at once and
        /// every control keeps its designer font.
        /// </summary>
        private void ApplyFontToControl(Control control)
        {
            if (_privateFontCollection == null || _privateFontCollection.Families.Length == 0)
                return;

            // Apply appropriate font based on control name/tag
            if (control.Tag != null)
            {
                string tag = control.Tag.ToString();

                // Map tags to font indices
                int fontIndex = GetFontFamilyIndexByTag(tag);
                // The bounds check covers fonts that failed to load: if only one family loaded, a
                // tag mapping to index 1 or 2 is ignored.
                if (fontIndex >= 0 && fontIndex < _privateFontCollection.Families.Length)
                {
                    // Keeps size and style, so lblTitle, the one control tagged "Furore" in
                    // InitializeComponent, stays 16pt bold but in the family at index 0.
                    control.Font = new Font(_privateFontCollection.Families[fontIndex], control.Font.Size, control.Font.Style);
                }
            }

            // Recursively apply to child controls
            foreach (Control child in control.Controls)
            {
                ApplyFontToControl(child);
            }
        }

        /// <summary>
        /// Returns the tag's position in the array, "Furore" 0, "MavenProReg" 1, "MavenProMed" 2,
        /// and -1 for any other tag (case-sensitive), which ApplyFontToControl then skips. The
        /// positions match the load order of fontResources.
        /// </summary>
        private int GetFontFamilyIndexByTag(string tag)
        {
            // Map font tags to indices in _privateFontCollection
            string[] fontTags = { "Furore", "MavenProReg", "MavenProMed" };
            return Array.IndexOf(fontTags, tag);
        }

        /// <summary>
        /// Each click advances exactly one step, chosen by _currentStep; the button is disabled
        /// while detection or cleanup is running.
        /// </summary>
        private void btnContinue_Click(object sender, EventArgs e)
        {
            MoveToNextStep();
        }

        /// <summary>
        /// Leaves WizardCompleted false and closes with Cancel; Esc triggers this too because
        /// btnCancel is the form's CancelButton.
        /// </summary>
        private void btnCancel_Click(object sender, EventArgs e)
        {
            WizardCompleted = false;
            DialogResult = DialogResult.Cancel;
            Close();
        }

        private void radioOnline_CheckedChanged(object sender, EventArgs e)
        {
            UpdateDescriptions();
        }

        private void radioOffline_CheckedChanged(object sender, EventArgs e)
        {
            UpdateDescriptions();
        }

        /// <summary>
        /// Called through the designer-wired CheckedChanged handlers, including once when the
        /// constructor checks radioOnline, so the label starts with the online text.
        /// </summary>
        private void UpdateDescriptions()
        {
            if (radioOnline.Checked)
            {
                lblSelectedDescription.Text = "valtaLin will check for updates automatically when connected to the internet.";
            }
            else
            {
                lblSelectedDescription.Text = "valtaLin Ghost operates without internet. Updates are installed manually from USB or CD.";
            }
        }

        // Track current wizard step
        private WizardStep _currentStep = WizardStep.ModeSelection;

        /// <summary>
        /// Async void so the Continue button and PerformDetectionAsync can both call it without
        /// awaiting. Code after each await resumes on the UI thread, so it can touch controls
        /// directly.
        /// </summary>
        private async void MoveToNextStep()
        {
            switch (_currentStep)
            {
                // Stores the radio choice in SelectedMode and the config before moving to
                // Detection; the unchecked radio means offline.
                case WizardStep.ModeSelection:
                    // User selected mode, proceed to detection
                    if (radioOnline.Checked)
                    {
                        SelectedMode = "online";
                        _configManager.SetOnlineMode();
                        _configManager.IsGhostOnlyMode = false;
                    }
                    else
                    {
                        SelectedMode = "offline";
                        _configManager.SetOfflineMode();
                        _configManager.IsGhostOnlyMode = true;
                    }

                    _currentStep = WizardStep.Detection;
                    ShowDetectionPanel();
                    await PerformDetectionAsync();
                    break;

                // Reached after detection succeeds, or from the "Continue Anyway" button after it
                // failed; a null result, left by a detection call that threw, completes the wizard
                // without cleanup.
                case WizardStep.Detection:
                    if (_detectionResult != null && _detectionResult.HasPreviousInstallation)
                    {
                        _currentStep = WizardStep.CleanupConfirmation;
                        ShowCleanupConfirmationPanel();
                    }
                    else
                    {
                        // No cleanup needed, finish
                        CompleteWizard();
                    }
                    break;

                // Reached when the user clicks "Clean Up" on the confirmation panel.
                case WizardStep.CleanupConfirmation:
                    // User confirmed cleanup, perform it
                    _currentStep = WizardStep.CleanupProgress;
                    ShowCleanupProgressPanel();
                    await PerformCleanupAsync();
                    break;

                // Reached by clicking "Finish", which is enabled whether cleanup succeeded,
                // reported errors or threw, so all three close with OK.
                case WizardStep.CleanupProgress:
                    // Cleanup complete, finish
                    CompleteWizard();
                    break;
            }
        }

        /// <summary>
        /// Closes with OK and WizardCompleted true, exactly as a finished cleanup does, so the
        /// caller can't tell a skip from a cleanup by those values.
        /// </summary>
        private void SkipCleanup()
        {
            // Skip directly to completion, no shortcut options
            CompleteWizard();
        }

        /// <summary>
        /// The shortcut checkboxes are never made visible in this form and are reset to checked on
        /// the confirmation panel, so the captured values are the checked states they hold, true
        /// from the designer onward.
        /// </summary>
        private void CompleteWizard()
        {
            // Capture shortcut preferences
            CreateDesktopShortcut = chkCreateDesktopShortcut.Checked;
            CreateStartMenuShortcut = chkCreateStartMenuShortcut.Checked;

            WizardCompleted = true;
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Hides the mode-selection cards and shows the detection controls, which share the same
        /// area of the form.
        /// </summary>
        private void ShowDetectionPanel()
        {
            panelOnline.Visible = false;
            panelOffline.Visible = false;
            lblSelectedDescription.Visible = false;

            lblSubtitle.Text = "Checking for previous installations...";
            panelDetection.Visible = true;
            progressDetection.Visible = true;
            lblDetectionStatus.Visible = true;
            lblDetectionStatus.Text = "Scanning...";
            // Disabled so a click can't advance _currentStep while detection runs;
            // PerformDetectionAsync re-enables it only on error.
            btnContinue.Enabled = false;
            btnContinue.Text = "Please wait...";
        }

        private void ShowCleanupConfirmationPanel()
        {
            panelDetection.Visible = false;
            progressDetection.Visible = false;
            lblDetectionStatus.Visible = false;

            lblSubtitle.Text = "Clean Up Recommended";

            panelCleanupConfirm.Visible = true;
            lstDetectedItems.Visible = false;  // Hide items list - we use lstCleanupLog instead
            chkPreserveProfiles.Visible = true;
            lblCleanupDescription.Visible = true;

            // Show detected items in the log listbox
            lstCleanupLog.Visible = true;
            // Cleared each time the panel is shown so the list doesn't accumulate; log lines added
            // later during cleanup follow this list.
            lstCleanupLog.Items.Clear();
            lstCleanupLog.Items.Add("=== Items detected for cleanup ===");
            lstCleanupLog.Items.Add("");
            if (_detectionResult != null)
            {
                foreach (var item in _detectionResult.Items)
                {
                    // Each item gives a "[Type] Name" line plus an indented description line when
                    // one exists, so 3 items with descriptions produce 6 lines before the total.
                    lstCleanupLog.Items.Add($"[{item.Type}] {item.Name}");
                    if (!string.IsNullOrEmpty(item.Description))
                    {
                        lstCleanupLog.Items.Add($"    {item.Description}");
                    }
                }
                lstCleanupLog.Items.Add("");
                lstCleanupLog.Items.Add($"Total: {_detectionResult.Items.Count} item(s) to clean up");
            }

            // Null-safe count: 0 when no detection result exists.
            int itemCount = _detectionResult?.Items.Count ?? 0;
            lblCleanupDescription.Text =
                $"Found {itemCount} item(s) to clean up. These are necessary to remove before\r\n" +
                "continuing with the valtaLin Software Manager installation.\r\n" +
                "All profiles and preferences will be saved.";

            // Set preserve profiles checkbox default state
            chkPreserveProfiles.Checked = true;
            // Checked is reset to true each time this panel is shown. The box is then hidden when
            // no profiles were detected, and PerformCleanupAsync then reads "do not preserve".
            chkPreserveProfiles.Visible = _detectionResult?.HasUserProfiles ?? false;

            // Hide shortcut options until cleanup is complete
            lblShortcutOptions.Visible = false;
            chkCreateDesktopShortcut.Visible = false;
            chkCreateStartMenuShortcut.Visible = false;
            chkCreateDesktopShortcut.Checked = true;
            chkCreateStartMenuShortcut.Checked = true;

            // Continue now starts cleanup, and Enter triggers it because btnContinue is the
            // AcceptButton; Skip is offered beside it.
            btnContinue.Enabled = true;
            btnContinue.Text = "Clean Up";
            btnSkipCleanup.Visible = true;
        }

        /// <summary>
        /// lstCleanupLog stays visible and is not cleared, so cleanup log lines are appended below
        /// the detected-item list.
        /// </summary>
        private void ShowCleanupProgressPanel()
        {
            panelCleanupConfirm.Visible = false;
            lstDetectedItems.Visible = false;  // Hide items list during cleanup
            chkPreserveProfiles.Visible = false;
            btnSkipCleanup.Visible = false;
            lblShortcutOptions.Visible = false;
            chkCreateDesktopShortcut.Visible = false;
            chkCreateStartMenuShortcut.Visible = false;
            lblCleanupDescription.Visible = false;

            lblSubtitle.Text = "Removing previous installations...";
            panelCleanupProgress.Visible = true;
            progressCleanup.Visible = true;
            lstCleanupLog.Visible = true;
            btnContinue.Enabled = false;
            btnContinue.Text = "Please wait...";
        }

        private async Task PerformDetectionAsync()
        {
            try
            {
                // If this throws, _detectionResult keeps its previous value, which is null on the
                // first run.
                _detectionResult = await _cleanupService.DetectExistingInstallationsAsync();

                if (_detectionResult.HasPreviousInstallation)
                {
                    lblDetectionStatus.Text = $"Found {_detectionResult.Items.Count} item(s) to clean up.";
                }
                else
                {
                    lblDetectionStatus.Text = "No previous installations found.";
                }

                // The half-second pause leaves the status text readable before MoveToNextStep
                // either closes the form or swaps the panel.
                await Task.Delay(500);
                MoveToNextStep();
            }
            catch (Exception ex)
            {
                // The step stays at Detection, so clicking "Continue Anyway" re-enters
                // MoveToNextStep's Detection case.
                lblDetectionStatus.Text = $"Error during detection: {ex.Message}";
                btnContinue.Enabled = true;
                btnContinue.Text = "Continue Anyway";
            }
        }

        private async Task PerformCleanupAsync()
        {
            try
            {
                // The preserve flag counts only when user profiles were detected, the case in which
                // the checkbox was shown; otherwise preserveProfiles is false even though Checked
                // was set to true. (The progress panel has hidden the checkbox by now.)
                bool preserveProfiles = (_detectionResult?.HasUserProfiles ?? false) && chkPreserveProfiles.Checked;
                // A false result is still treated as finished: it only changes the log message,
                // and Finish is enabled either way.
                bool result = await _cleanupService.PerformCleanupAsync(preserveProfiles);

                if (result)
                {
                    AddCleanupLogMessage("Cleanup completed successfully!");
                }
                else
                {
                    AddCleanupLogMessage("Cleanup completed with some errors.");
                }

                btnContinue.Enabled = true;
                btnContinue.Text = "Finish";

                // Give user time to see the completion message
                await Task.Delay(1000);
            }
            catch (Exception ex)
            {
                AddCleanupLogMessage($"Error: {ex.Message}");
                btnContinue.Enabled = true;
                btnContinue.Text = "Finish";
            }
        }

        /// <summary>
        /// Visibility decides which step a progress event belongs to: the detection bar is visible
        /// only on the detection view, the cleanup bar only during cleanup.
        /// </summary>
        private void UpdateCleanupProgress(string status, int progress)
        {
            // Update the visible progress bars
            if (progressCleanup.Visible)
            {
                // Values above 100 are capped at the bar's default maximum, e.g. 130 shows as 100.
                progressCleanup.Value = Math.Min(progress, 100);
            }
            if (progressDetection.Visible)
            {
                progressDetection.Value = Math.Min(progress, 100);
                lblDetectionStatus.Text = status;
            }
        }

        /// <summary>
        /// Messages are kept only while the log list is visible, from the confirmation panel
        /// onward; earlier messages are discarded.
        /// </summary>
        private void AddCleanupLogMessage(string message)
        {
            // Show scrollable log (listbox) if visible
            if (lstCleanupLog.Visible)
            {
                // Local time in 24-hour form, giving lines like "[14:05:09] Cleanup completed
                // successfully!".
                string timestamp = DateTime.Now.ToString("HH:mm:ss");
                lstCleanupLog.Items.Add($"[{timestamp}] {message}");
                // Scrolls so the newest line is the top visible row, keeping the latest message in
                // view.
                lstCleanupLog.TopIndex = lstCleanupLog.Items.Count - 1;
            }
        }

        private void btnSkipCleanup_Click(object sender, EventArgs e)
        {
            SkipCleanup();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            // Called before the font cleanup, so controls using fonts built from the collection
            // are disposed before the collection and its memory.
            base.Dispose(disposing);
            if (disposing)
            {
                // The font collection reads the font memory until it is disposed
                _privateFontCollection?.Dispose();
                // Each block is freed only after the collection is disposed, matching the one
                // AllocCoTaskMem per loaded font.
                _fontMemory.ForEach(Marshal.FreeCoTaskMem);
            }
        }

        /// <summary>
        /// Builds the controls for every step at once. The step panels, bars and lists overlap in
        /// the area from (30,90) down, and the Show...Panel methods decide which are visible. Enter
        /// clicks Continue and Esc clicks Cancel through AcceptButton and CancelButton on the fixed
        /// 500×400 dialog.
        /// </summary>
        private void InitializeComponent()
        {
            this.lblTitle = new System.Windows.Forms.Label();
            this.lblSubtitle = new System.Windows.Forms.Label();
            this.panelOnline = new System.Windows.Forms.Panel();
            this.lblOnlineDesc = new System.Windows.Forms.Label();
            this.radioOnline = new System.Windows.Forms.RadioButton();
            this.panelOffline = new System.Windows.Forms.Panel();
            this.lblOfflineDesc = new System.Windows.Forms.Label();
            this.radioOffline = new System.Windows.Forms.RadioButton();
            this.lblSelectedDescription = new System.Windows.Forms.Label();
            this.btnContinue = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.picLogo = new System.Windows.Forms.PictureBox();
            // Detection panel controls
            this.panelDetection = new System.Windows.Forms.Panel();
            this.progressDetection = new System.Windows.Forms.ProgressBar();
            this.lblDetectionStatus = new System.Windows.Forms.Label();
            // Cleanup confirmation panel controls
            this.panelCleanupConfirm = new System.Windows.Forms.Panel();
            this.lstDetectedItems = new System.Windows.Forms.ListBox();
            this.chkPreserveProfiles = new System.Windows.Forms.CheckBox();
            this.lblCleanupDescription = new System.Windows.Forms.Label();
            this.btnSkipCleanup = new System.Windows.Forms.Button();
            this.chkCreateDesktopShortcut = new System.Windows.Forms.CheckBox();
            this.chkCreateStartMenuShortcut = new System.Windows.Forms.CheckBox();
            this.lblShortcutOptions = new System.Windows.Forms.Label();
            this.lblVersion = new System.Windows.Forms.Label();
            // Cleanup progress panel controls
            this.panelCleanupProgress = new System.Windows.Forms.Panel();
            this.progressCleanup = new System.Windows.Forms.ProgressBar();
            this.lstCleanupLog = new System.Windows.Forms.ListBox();
            this.panelOnline.SuspendLayout();
            this.panelOffline.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picLogo)).BeginInit();
            this.SuspendLayout();

            // Colors from color scheme
            Color textBlack = Color.FromArgb(0, 0, 0);        // Black (form text)
            Color textDark = Color.FromArgb(8, 22, 40);       // HoverBlack
            Color textMedium = Color.FromArgb(34, 66, 81);    // RichBlack (headings)
            Color textLight = Color.FromArgb(73, 80, 87);     // MenuForeColor (subdued)
            Color panelBg = Color.FromArgb(255, 255, 255);    // White
            Color panelBorder = Color.FromArgb(222, 226, 230); // Gainsbor07
            Color accent = Color.FromArgb(123, 180, 198);     // LightBlue
            Color warning = Color.FromArgb(232, 59, 59);      // FlameScarlet (errors)

            // picLogo
            this.picLogo.Location = new System.Drawing.Point(30, 20);
            this.picLogo.Name = "picLogo";
            this.picLogo.Size = new System.Drawing.Size(64, 64);
            this.picLogo.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.picLogo.TabIndex = 10;
            this.picLogo.TabStop = false;
            this.picLogo.BackColor = Color.Transparent;

            // lblTitle
            this.lblTitle.AutoSize = true;
            this.lblTitle.Font = new System.Drawing.Font("Segoe UI", 16F, System.Drawing.FontStyle.Bold);
            this.lblTitle.ForeColor = textDark;
            this.lblTitle.Location = new System.Drawing.Point(100, 30);
            this.lblTitle.Name = "lblTitle";
            this.lblTitle.Size = new System.Drawing.Size(300, 30);
            this.lblTitle.TabIndex = 0;
            this.lblTitle.Text = "VALTALIN Software Manager";
            this.lblTitle.Tag = "Furore"; // Font tag

            // lblSubtitle
            this.lblSubtitle.AutoSize = true;
            this.lblSubtitle.Font = new System.Drawing.Font("Segoe UI", 10F);
            this.lblSubtitle.ForeColor = textLight;
            this.lblSubtitle.Location = new System.Drawing.Point(102, 58);
            this.lblSubtitle.Name = "lblSubtitle";
            this.lblSubtitle.Size = new System.Drawing.Size(230, 19);
            this.lblSubtitle.TabIndex = 1;
            this.lblSubtitle.Text = "Select your installation mode:";

            // panelOnline
            this.panelOnline.BackColor = panelBg;
            this.panelOnline.Controls.Add(this.lblOnlineDesc);
            this.panelOnline.Controls.Add(this.radioOnline);
            this.panelOnline.Cursor = System.Windows.Forms.Cursors.Hand;
            this.panelOnline.Location = new System.Drawing.Point(30, 90);
            this.panelOnline.Name = "panelOnline";
            this.panelOnline.Size = new System.Drawing.Size(440, 85);
            this.panelOnline.TabIndex = 2;
            this.panelOnline.Click += new System.EventHandler(this.panelOnline_Click);
            this.panelOnline.Paint += new System.Windows.Forms.PaintEventHandler(this.panel_Paint);

            // lblOnlineDesc
            this.lblOnlineDesc.AutoSize = true;
            this.lblOnlineDesc.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.lblOnlineDesc.ForeColor = textLight;
            this.lblOnlineDesc.Location = new System.Drawing.Point(35, 38);
            this.lblOnlineDesc.Name = "lblOnlineDesc";
            this.lblOnlineDesc.Size = new System.Drawing.Size(350, 34);
            this.lblOnlineDesc.TabIndex = 1;
            this.lblOnlineDesc.Text = "Automatic update notifications\r\nDownloads updates from the internet";
            this.lblOnlineDesc.Click += new System.EventHandler(this.panelOnline_Click);

            // radioOnline
            this.radioOnline.AutoSize = true;
            this.radioOnline.Font = new System.Drawing.Font("Segoe UI Semibold", 12F, System.Drawing.FontStyle.Bold);
            this.radioOnline.ForeColor = textMedium;
            this.radioOnline.Location = new System.Drawing.Point(12, 12);
            this.radioOnline.Name = "radioOnline";
            this.radioOnline.Size = new System.Drawing.Size(165, 25);
            this.radioOnline.TabIndex = 0;
            this.radioOnline.TabStop = true;
            this.radioOnline.Text = "valtaLin (Online)";
            this.radioOnline.UseVisualStyleBackColor = true;
            this.radioOnline.CheckedChanged += new System.EventHandler(this.radioOnline_CheckedChanged);

            // panelOffline
            this.panelOffline.BackColor = panelBg;
            this.panelOffline.Controls.Add(this.lblOfflineDesc);
            this.panelOffline.Controls.Add(this.radioOffline);
            this.panelOffline.Cursor = System.Windows.Forms.Cursors.Hand;
            this.panelOffline.Location = new System.Drawing.Point(30, 185);
            this.panelOffline.Name = "panelOffline";
            this.panelOffline.Size = new System.Drawing.Size(440, 85);
            this.panelOffline.TabIndex = 3;
            this.panelOffline.Click += new System.EventHandler(this.panelOffline_Click);
            this.panelOffline.Paint += new System.Windows.Forms.PaintEventHandler(this.panel_Paint);

            // lblOfflineDesc
            this.lblOfflineDesc.AutoSize = true;
            this.lblOfflineDesc.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.lblOfflineDesc.ForeColor = textLight;
            this.lblOfflineDesc.Location = new System.Drawing.Point(35, 38);
            this.lblOfflineDesc.Name = "lblOfflineDesc";
            this.lblOfflineDesc.Size = new System.Drawing.Size(320, 34);
            this.lblOfflineDesc.TabIndex = 1;
            this.lblOfflineDesc.Text = "For air-gapped or classified systems\r\nManual update installation via USB or CD";
            this.lblOfflineDesc.Click += new System.EventHandler(this.panelOffline_Click);

            // radioOffline
            this.radioOffline.AutoSize = true;
            this.radioOffline.Font = new System.Drawing.Font("Segoe UI Semibold", 12F, System.Drawing.FontStyle.Bold);
            this.radioOffline.ForeColor = textMedium;
            this.radioOffline.Location = new System.Drawing.Point(12, 12);
            this.radioOffline.Name = "radioOffline";
            this.radioOffline.Size = new System.Drawing.Size(200, 25);
            this.radioOffline.TabIndex = 0;
            this.radioOffline.Text = "valtaLin Ghost (Offline)";
            this.radioOffline.UseVisualStyleBackColor = true;
            this.radioOffline.CheckedChanged += new System.EventHandler(this.radioOffline_CheckedChanged);

            // lblSelectedDescription
            this.lblSelectedDescription.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Italic);
            this.lblSelectedDescription.ForeColor = textMedium;
            this.lblSelectedDescription.Location = new System.Drawing.Point(30, 310);
            this.lblSelectedDescription.Name = "lblSelectedDescription";
            this.lblSelectedDescription.Size = new System.Drawing.Size(440, 40);
            this.lblSelectedDescription.TabIndex = 4;
            this.lblSelectedDescription.Text = "VALTALIN will only check for updates if online mode is selected.";

            // btnContinue
            this.btnContinue.BackColor = Color.FromArgb(70, 120, 140);
            this.btnContinue.FlatAppearance.BorderSize = 0;
            this.btnContinue.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnContinue.Font = new System.Drawing.Font("Segoe UI Semibold", 10F, System.Drawing.FontStyle.Bold);
            this.btnContinue.ForeColor = System.Drawing.Color.White;
            this.btnContinue.Location = new System.Drawing.Point(355, 350);
            this.btnContinue.Name = "btnContinue";
            this.btnContinue.Size = new System.Drawing.Size(115, 38);
            this.btnContinue.TabIndex = 5;
            this.btnContinue.Text = "Continue";
            this.btnContinue.UseVisualStyleBackColor = false;
            this.btnContinue.Click += new System.EventHandler(this.btnContinue_Click);

            // btnCancel
            this.btnCancel.BackColor = System.Drawing.Color.Transparent;
            this.btnCancel.FlatAppearance.BorderColor = panelBorder;
            this.btnCancel.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnCancel.Font = new System.Drawing.Font("Segoe UI", 10F);
            this.btnCancel.ForeColor = textLight;
            this.btnCancel.Location = new System.Drawing.Point(235, 350);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(105, 38);
            this.btnCancel.TabIndex = 6;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = false;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);

            // panelDetection (for detection progress)
            this.panelDetection.Location = new System.Drawing.Point(30, 90);
            this.panelDetection.Name = "panelDetection";
            this.panelDetection.Size = new System.Drawing.Size(440, 180);
            this.panelDetection.TabIndex = 11;
            this.panelDetection.Visible = false;

            // progressDetection
            this.progressDetection.Location = new System.Drawing.Point(30, 140);
            this.progressDetection.Name = "progressDetection";
            this.progressDetection.Size = new System.Drawing.Size(440, 23);
            this.progressDetection.TabIndex = 12;
            this.progressDetection.Visible = false;

            // lblDetectionStatus
            this.lblDetectionStatus.AutoSize = true;
            this.lblDetectionStatus.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.lblDetectionStatus.ForeColor = textLight;
            this.lblDetectionStatus.Location = new System.Drawing.Point(30, 120);
            this.lblDetectionStatus.Name = "lblDetectionStatus";
            this.lblDetectionStatus.Size = new System.Drawing.Size(200, 15);
            this.lblDetectionStatus.TabIndex = 13;
            this.lblDetectionStatus.Text = "Scanning for previous installations...";
            this.lblDetectionStatus.Visible = false;

            // panelCleanupConfirm
            this.panelCleanupConfirm.Location = new System.Drawing.Point(30, 90);
            this.panelCleanupConfirm.Name = "panelCleanupConfirm";
            this.panelCleanupConfirm.Size = new System.Drawing.Size(440, 180);
            this.panelCleanupConfirm.TabIndex = 14;
            this.panelCleanupConfirm.Visible = false;

            // lblCleanupDescription
            this.lblCleanupDescription.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.lblCleanupDescription.ForeColor = textLight;
            this.lblCleanupDescription.Location = new System.Drawing.Point(30, 90);
            this.lblCleanupDescription.Name = "lblCleanupDescription";
            this.lblCleanupDescription.Size = new System.Drawing.Size(440, 75);
            this.lblCleanupDescription.TabIndex = 15;
            this.lblCleanupDescription.Text = "Cleanup is highly recommended when upgrading to valtaLin 2.1.0.0";
            this.lblCleanupDescription.Visible = false;

            // lstDetectedItems
            this.lstDetectedItems.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.lstDetectedItems.FormattingEnabled = true;
            this.lstDetectedItems.ItemHeight = 15;
            this.lstDetectedItems.Location = new System.Drawing.Point(30, 170);
            this.lstDetectedItems.Name = "lstDetectedItems";
            this.lstDetectedItems.Size = new System.Drawing.Size(440, 79);
            this.lstDetectedItems.TabIndex = 16;
            this.lstDetectedItems.Visible = false;

            // chkPreserveProfiles
            this.chkPreserveProfiles.AutoSize = true;
            this.chkPreserveProfiles.Checked = true;
            this.chkPreserveProfiles.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chkPreserveProfiles.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.chkPreserveProfiles.ForeColor = textMedium;
            this.chkPreserveProfiles.Location = new System.Drawing.Point(30, 255);
            this.chkPreserveProfiles.Name = "chkPreserveProfiles";
            this.chkPreserveProfiles.Size = new System.Drawing.Size(180, 19);
            this.chkPreserveProfiles.TabIndex = 17;
            this.chkPreserveProfiles.Text = "Preserve user profiles and preferences";
            this.chkPreserveProfiles.UseVisualStyleBackColor = true;
            this.chkPreserveProfiles.Visible = false;

            // lblShortcutOptions (label for shortcuts)
            this.lblShortcutOptions.AutoSize = true;
            this.lblShortcutOptions.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.lblShortcutOptions.ForeColor = textLight;
            this.lblShortcutOptions.Location = new System.Drawing.Point(30, 280);
            this.lblShortcutOptions.Name = "lblShortcutOptions";
            this.lblShortcutOptions.Size = new System.Drawing.Size(150, 15);
            this.lblShortcutOptions.TabIndex = 22;
            this.lblShortcutOptions.Text = "Create shortcuts:";
            this.lblShortcutOptions.Visible = false;

            // chkCreateDesktopShortcut
            this.chkCreateDesktopShortcut.AutoSize = true;
            this.chkCreateDesktopShortcut.Checked = true;
            this.chkCreateDesktopShortcut.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chkCreateDesktopShortcut.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.chkCreateDesktopShortcut.ForeColor = textMedium;
            this.chkCreateDesktopShortcut.Location = new System.Drawing.Point(30, 300);
            this.chkCreateDesktopShortcut.Name = "chkCreateDesktopShortcut";
            this.chkCreateDesktopShortcut.Size = new System.Drawing.Size(130, 19);
            this.chkCreateDesktopShortcut.TabIndex = 23;
            this.chkCreateDesktopShortcut.Text = "Desktop shortcut";
            this.chkCreateDesktopShortcut.UseVisualStyleBackColor = true;
            this.chkCreateDesktopShortcut.Visible = false;

            // chkCreateStartMenuShortcut
            this.chkCreateStartMenuShortcut.AutoSize = true;
            this.chkCreateStartMenuShortcut.Checked = true;
            this.chkCreateStartMenuShortcut.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chkCreateStartMenuShortcut.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.chkCreateStartMenuShortcut.ForeColor = textMedium;
            this.chkCreateStartMenuShortcut.Location = new System.Drawing.Point(180, 300);
            this.chkCreateStartMenuShortcut.Name = "chkCreateStartMenuShortcut";
            this.chkCreateStartMenuShortcut.Size = new System.Drawing.Size(140, 19);
            this.chkCreateStartMenuShortcut.TabIndex = 24;
            this.chkCreateStartMenuShortcut.Text = "Start Menu shortcut";
            this.chkCreateStartMenuShortcut.UseVisualStyleBackColor = true;
            this.chkCreateStartMenuShortcut.Visible = false;

            // lblVersion (bottom left version display)
            this.lblVersion.AutoSize = true;
            this.lblVersion.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.lblVersion.ForeColor = textLight;
            this.lblVersion.Location = new System.Drawing.Point(12, 378);
            this.lblVersion.Name = "lblVersion";
            this.lblVersion.Size = new System.Drawing.Size(35, 15);
            this.lblVersion.TabIndex = 25;
            this.lblVersion.Text = "v2.0";

            // btnSkipCleanup
            this.btnSkipCleanup.BackColor = System.Drawing.Color.Transparent;
            this.btnSkipCleanup.FlatAppearance.BorderColor = panelBorder;
            this.btnSkipCleanup.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnSkipCleanup.Font = new System.Drawing.Font("Segoe UI", 10F);
            this.btnSkipCleanup.ForeColor = textLight;
            this.btnSkipCleanup.Location = new System.Drawing.Point(115, 350);
            this.btnSkipCleanup.Name = "btnSkipCleanup";
            this.btnSkipCleanup.Size = new System.Drawing.Size(105, 38);
            this.btnSkipCleanup.TabIndex = 18;
            this.btnSkipCleanup.Text = "Skip";
            this.btnSkipCleanup.UseVisualStyleBackColor = false;
            this.btnSkipCleanup.Visible = false;
            this.btnSkipCleanup.Click += new System.EventHandler(this.btnSkipCleanup_Click);

            // panelCleanupProgress
            this.panelCleanupProgress.Location = new System.Drawing.Point(30, 90);
            this.panelCleanupProgress.Name = "panelCleanupProgress";
            this.panelCleanupProgress.Size = new System.Drawing.Size(440, 180);
            this.panelCleanupProgress.TabIndex = 19;
            this.panelCleanupProgress.Visible = false;

            // progressCleanup
            this.progressCleanup.Location = new System.Drawing.Point(30, 90);
            this.progressCleanup.Name = "progressCleanup";
            this.progressCleanup.Size = new System.Drawing.Size(440, 23);
            this.progressCleanup.TabIndex = 20;
            this.progressCleanup.Visible = false;

            // lstCleanupLog
            this.lstCleanupLog.BackColor = Color.FromArgb(20, 30, 40);
            this.lstCleanupLog.Font = new System.Drawing.Font("Consolas", 9F);
            this.lstCleanupLog.ForeColor = Color.FromArgb(180, 200, 220);
            this.lstCleanupLog.FormattingEnabled = true;
            this.lstCleanupLog.ItemHeight = 14;
            this.lstCleanupLog.Location = new System.Drawing.Point(30, 120);
            this.lstCleanupLog.Name = "lstCleanupLog";
            this.lstCleanupLog.Size = new System.Drawing.Size(440, 130);
            this.lstCleanupLog.TabIndex = 21;
            this.lstCleanupLog.Visible = false;

            // SetupWizard
            this.AcceptButton = this.btnContinue;
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = panelBg;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(500, 400);
            this.Controls.Add(this.lblVersion);
            this.Controls.Add(this.lstCleanupLog);
            this.Controls.Add(this.progressCleanup);
            this.Controls.Add(this.panelCleanupProgress);
            this.Controls.Add(this.btnSkipCleanup);
            this.Controls.Add(this.chkCreateStartMenuShortcut);
            this.Controls.Add(this.chkCreateDesktopShortcut);
            this.Controls.Add(this.lblShortcutOptions);
            this.Controls.Add(this.chkPreserveProfiles);
            this.Controls.Add(this.lstDetectedItems);
            this.Controls.Add(this.lblCleanupDescription);
            this.Controls.Add(this.panelCleanupConfirm);
            this.Controls.Add(this.lblDetectionStatus);
            this.Controls.Add(this.progressDetection);
            this.Controls.Add(this.panelDetection);
            this.Controls.Add(this.picLogo);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnContinue);
            this.Controls.Add(this.lblSelectedDescription);
            this.Controls.Add(this.panelOffline);
            this.Controls.Add(this.panelOnline);
            this.Controls.Add(this.lblSubtitle);
            this.Controls.Add(this.lblTitle);
            this.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.ForeColor = textBlack;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SetupWizard";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "valtaLin Software Manager - Setup";
            this.panelOnline.ResumeLayout(false);
            this.panelOnline.PerformLayout();
            this.panelOffline.ResumeLayout(false);
            this.panelOffline.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picLogo)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// Wired to both the card and its description label, so a click anywhere on the card
        /// selects it; the CheckedChanged handlers then uncheck the other radio and repaint.
        /// </summary>
        private void panelOnline_Click(object sender, EventArgs e)
        {
            radioOnline.Checked = true;
        }

        private void panelOffline_Click(object sender, EventArgs e)
        {
            radioOffline.Checked = true;
        }

        /// <summary>
        /// Draws each card's border, accent-coloured and 2 px wide when its radio is checked, grey
        /// and 1 px otherwise.
        /// </summary>
        private void panel_Paint(object sender, PaintEventArgs e)
        {
            if (sender is Panel panel)
            {
                // Colors from color scheme
                Color accent = Color.FromArgb(123, 180, 198);    // LightBlue (selected accent)
                Color panelBorder = Color.FromArgb(222, 226, 230); // Gainsbor07 (default border)
                Color textMedium = Color.FromArgb(34, 66, 81);   // RichBlack

                // A card counts as selected only when it is the card of the checked radio; any
                // other panel sharing this handler gets the plain border.
                bool isSelected = (panel == panelOnline && radioOnline.Checked) ||
                                 (panel == panelOffline && radioOffline.Checked);

                Color borderColor = isSelected ? accent : panelBorder;
                int borderWidth = isSelected ? 2 : 1;

                using (Pen pen = new Pen(borderColor, borderWidth))
                {
                    // Insets the rectangle so the pen stays inside the panel: a selected 440×85
                    // card gets (1,1,438,83), an unselected one (0,0,439,84), since DrawRectangle
                    // covers one pixel beyond the width and height.
                    Rectangle rect = new Rectangle(borderWidth / 2, borderWidth / 2, panel.Width - borderWidth, panel.Height - borderWidth);
                    e.Graphics.DrawRectangle(pen, rect);
                }
            }
        }

        #region Win32 API Imports

        /// <summary>
        /// Registers a font from a memory block with GDI for this process; the handle it returns is
        /// not kept.
        /// </summary>
        [DllImport("gdi32.dll")]
        private static extern IntPtr AddFontMemResourceEx(IntPtr pbFont, uint cbFont, IntPtr pdv, [In] ref uint pcFonts);

        #endregion
        private System.ComponentModel.IContainer components;
        private Label lblTitle;
        private Label lblSubtitle;
        private Panel panelOnline;
        private Label lblOnlineDesc;
        private RadioButton radioOnline;
        private Panel panelOffline;
        private Label lblOfflineDesc;
        private RadioButton radioOffline;
        private Label lblSelectedDescription;
        private Button btnContinue;
        private Button btnCancel;
        private PictureBox picLogo;
        // Detection and cleanup UI controls
        private Panel panelDetection;
        /// <summary>
        /// Its Visible state tells UpdateCleanupProgress that detection is the current step.
        /// </summary>
        private ProgressBar progressDetection;
        private Label lblDetectionStatus;
        private Panel panelCleanupConfirm;
        private ListBox lstDetectedItems;
        /// <summary>
        /// Shown on the confirmation panel only when profiles were detected; PerformCleanupAsync
        /// reads it.
        /// </summary>
        private CheckBox chkPreserveProfiles;
        private Label lblCleanupDescription;
        private Button btnSkipCleanup;
        private Panel panelCleanupProgress;
        /// <summary>
        /// Its Visible state tells UpdateCleanupProgress that cleanup is the current step.
        /// </summary>
        private ProgressBar progressCleanup;
        /// <summary>
        /// Holds the detected-item list and then the timestamped cleanup log; AddCleanupLogMessage
        /// writes only while it is visible.
        /// </summary>
        private ListBox lstCleanupLog;
        private Label lblShortcutOptions;
        private CheckBox chkCreateDesktopShortcut;
        private CheckBox chkCreateStartMenuShortcut;
        private Label lblVersion;
    }
}
