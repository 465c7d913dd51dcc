using System.ComponentModel;

namespace _cyneTia
{
    partial class Form1
    {
        private IContainer components = null;

        private Label lblTitle;
        private Label lblDescription;
        private ProgressBar progressBar;
        private Label lblStatus;
        private Button btnCancel;

        private TabControl tabControl;
        private TabPage tabInstall;
        private TabPage tabUpdate;
        private TabPage tabRevert;
        private TabPage tabUninstall;
        private Button btnInstall;
        private Button btnBrowseInstallLocation;
        private TextBox txtInstallLocation;
        private Label lblInstallLocation;
        private CheckBox chkStartMenuShortcut;
        private CheckBox chkDesktopShortcut;
        private Button btnUpdate;
        private Button btnBrowseUpdateSource;
        private TextBox txtUpdateSource;
        private Label lblUpdateSource;
        private Label lblSelectVersion;
        private ComboBox cmbVersions;
        private Button btnDeleteBackup;
        private Button btnRevert;
        private Label lblUninstallWarning;
        private CheckBox chkRemoveUserData;
        private Button btnUninstall;
        private Panel panelInstallDragDrop;
        private Label lblDragDropInstall;
        private Label lblInstallPackage;
        private Panel panelUpdateDragDrop;
        private Label lblDragDropUpdate;
        private Label lblUpdatePackage;
        private Label label1;
        private Button btnCheckUpdates;
        private ListBox lstProgressLog;
        private Label lblVersionMode;
        private Label lblUpdateStatus;
        private Panel panelUpdateBar;
        private ComboBox cmbProductSelector;
        private TextBox txtReleaseNotesInstall;
        private TextBox txtReleaseNotesUpdate;
        private Button btnCopyLog;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
            if (disposing)
            {
                // The font collection reads the font memory until it is disposed
                _privateFontCollection?.Dispose();
                _fontMemory.ForEach(System.Runtime.InteropServices.Marshal.FreeCoTaskMem);
            }
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            lblTitle = new Label();
            lblDescription = new Label();
            progressBar = new ProgressBar();
            lblStatus = new Label();
            btnCancel = new Button();
            tabControl = new TabControl();
            tabInstall = new TabPage();
            lblInstallPackage = new Label();
            panelInstallDragDrop = new Panel();
            lblDragDropInstall = new Label();
            chkDesktopShortcut = new CheckBox();
            chkStartMenuShortcut = new CheckBox();
            btnInstall = new Button();
            btnBrowseInstallLocation = new Button();
            txtInstallLocation = new TextBox();
            lblInstallLocation = new Label();
            tabUpdate = new TabPage();
            lblUpdatePackage = new Label();
            panelUpdateDragDrop = new Panel();
            lblDragDropUpdate = new Label();
            btnUpdate = new Button();
            btnBrowseUpdateSource = new Button();
            txtUpdateSource = new TextBox();
            lblUpdateSource = new Label();
            tabRevert = new TabPage();
            lblSelectVersion = new Label();
            cmbVersions = new ComboBox();
            btnDeleteBackup = new Button();
            btnRevert = new Button();
            tabUninstall = new TabPage();
            lblUninstallWarning = new Label();
            chkRemoveUserData = new CheckBox();
            btnUninstall = new Button();
            btnCheckUpdates = new Button();
            label1 = new Label();
            lstProgressLog = new ListBox();
            lblVersionMode = new Label();
            lblUpdateStatus = new Label();
            panelUpdateBar = new Panel();
            cmbProductSelector = new ComboBox();
            txtReleaseNotesInstall = new TextBox();
            txtReleaseNotesUpdate = new TextBox();
            btnCopyLog = new Button();
            tabControl.SuspendLayout();
            tabInstall.SuspendLayout();
            panelInstallDragDrop.SuspendLayout();
            tabUpdate.SuspendLayout();
            panelUpdateDragDrop.SuspendLayout();
            tabRevert.SuspendLayout();
            tabUninstall.SuspendLayout();
            panelUpdateBar.SuspendLayout();
            SuspendLayout();
            // 
            // lblTitle
            // 
            lblTitle.AutoSize = true;
            lblTitle.Font = new Font("Segoe UI", 14F, FontStyle.Bold, GraphicsUnit.Point);
            lblTitle.Location = new Point(145, 15);
            lblTitle.Name = "lblTitle";
            lblTitle.Size = new Size(177, 25);
            lblTitle.TabIndex = 0;
            lblTitle.Tag = "MavenProMed";
            lblTitle.Text = "Software Manager";
            // 
            // lblDescription
            // 
            lblDescription.Location = new Point(14, 44);
            lblDescription.Name = "lblDescription";
            lblDescription.Size = new Size(300, 20);
            lblDescription.TabIndex = 1;
            lblDescription.Tag = "MavenProMed";
            lblDescription.Text = "Manage your valtaLin installation";
            // 
            // progressBar
            // 
            progressBar.Location = new Point(17, 435);
            progressBar.Name = "progressBar";
            progressBar.Size = new Size(465, 18);
            progressBar.TabIndex = 7;
            progressBar.Visible = false;
            // 
            // lblStatus
            // 
            lblStatus.AutoSize = true;
            lblStatus.Location = new Point(17, 415);
            lblStatus.Name = "lblStatus";
            lblStatus.Size = new Size(39, 15);
            lblStatus.TabIndex = 8;
            lblStatus.Text = "Ready";
            // 
            // btnCancel
            // 
            btnCancel.Location = new Point(405, 514);
            btnCancel.Name = "btnCancel";
            btnCancel.Size = new Size(77, 28);
            btnCancel.TabIndex = 10;
            btnCancel.Text = "Exit";
            btnCancel.UseVisualStyleBackColor = true;
            btnCancel.Click += btnCancel_Click;
            // 
            // tabControl
            // 
            tabControl.Controls.Add(tabInstall);
            tabControl.Controls.Add(tabUpdate);
            tabControl.Controls.Add(tabRevert);
            tabControl.Controls.Add(tabUninstall);
            tabControl.Location = new Point(17, 118);
            tabControl.Name = "tabControl";
            tabControl.SelectedIndex = 0;
            tabControl.Size = new Size(465, 290);
            tabControl.TabIndex = 13;
            tabControl.Tag = "MavenProMed";
            tabControl.SelectedIndexChanged += tabControl_SelectedIndexChanged;
            // 
            // tabInstall
            // 
            tabInstall.Controls.Add(lblInstallPackage);
            tabInstall.Controls.Add(panelInstallDragDrop);
            tabInstall.Controls.Add(chkDesktopShortcut);
            tabInstall.Controls.Add(chkStartMenuShortcut);
            tabInstall.Controls.Add(btnInstall);
            tabInstall.Controls.Add(btnBrowseInstallLocation);
            tabInstall.Controls.Add(txtInstallLocation);
            tabInstall.Controls.Add(lblInstallLocation);
            tabInstall.Location = new Point(4, 24);
            tabInstall.Name = "tabInstall";
            tabInstall.Padding = new Padding(3);
            tabInstall.Size = new Size(457, 262);
            tabInstall.TabIndex = 0;
            tabInstall.Text = "Install";
            tabInstall.UseVisualStyleBackColor = true;
            // 
            // lblInstallPackage
            // 
            lblInstallPackage.AutoSize = true;
            lblInstallPackage.Location = new Point(17, 85);
            lblInstallPackage.Name = "lblInstallPackage";
            lblInstallPackage.Size = new Size(79, 15);
            lblInstallPackage.TabIndex = 12;
            lblInstallPackage.Text = "Package: N/A";
            lblInstallPackage.Visible = false;
            // 
            // panelInstallDragDrop
            // 
            panelInstallDragDrop.BackColor = SystemColors.ControlLight;
            panelInstallDragDrop.BorderStyle = BorderStyle.FixedSingle;
            panelInstallDragDrop.Controls.Add(txtReleaseNotesInstall);
            panelInstallDragDrop.Controls.Add(lblDragDropInstall);
            panelInstallDragDrop.Cursor = Cursors.Hand;
            panelInstallDragDrop.Location = new Point(17, 85);
            panelInstallDragDrop.Name = "panelInstallDragDrop";
            panelInstallDragDrop.Size = new Size(427, 120);
            panelInstallDragDrop.TabIndex = 13;
            panelInstallDragDrop.Click += panelInstallDragDrop_Click;
            panelInstallDragDrop.Paint += panel_Paint;
            // 
            // txtReleaseNotesInstall
            // 
            txtReleaseNotesInstall.BackColor = Color.FromArgb(245, 248, 250);
            txtReleaseNotesInstall.BorderStyle = BorderStyle.None;
            txtReleaseNotesInstall.Cursor = Cursors.Hand;
            txtReleaseNotesInstall.Font = new Font("Segoe UI", 8.25F, FontStyle.Regular, GraphicsUnit.Point);
            txtReleaseNotesInstall.Location = new Point(4, 4);
            txtReleaseNotesInstall.Multiline = true;
            txtReleaseNotesInstall.Name = "txtReleaseNotesInstall";
            txtReleaseNotesInstall.ReadOnly = true;
            txtReleaseNotesInstall.ScrollBars = ScrollBars.Vertical;
            txtReleaseNotesInstall.Size = new Size(417, 110);
            txtReleaseNotesInstall.TabIndex = 1;
            txtReleaseNotesInstall.Visible = false;
            txtReleaseNotesInstall.Click += panelInstallDragDrop_Click;
            // 
            // lblDragDropInstall
            // 
            lblDragDropInstall.Dock = DockStyle.Fill;
            lblDragDropInstall.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            lblDragDropInstall.ForeColor = SystemColors.ControlDarkDark;
            lblDragDropInstall.Location = new Point(0, 0);
            lblDragDropInstall.Name = "lblDragDropInstall";
            lblDragDropInstall.Size = new Size(425, 118);
            lblDragDropInstall.TabIndex = 0;
            lblDragDropInstall.Text = "Drag and drop installation package here\nor click to browse";
            lblDragDropInstall.TextAlign = ContentAlignment.MiddleCenter;
            lblDragDropInstall.Click += panelInstallDragDrop_Click;
            // 
            // chkDesktopShortcut
            // 
            chkDesktopShortcut.AutoSize = true;
            chkDesktopShortcut.Checked = true;
            chkDesktopShortcut.CheckState = CheckState.Checked;
            chkDesktopShortcut.Location = new Point(17, 223);
            chkDesktopShortcut.Name = "chkDesktopShortcut";
            chkDesktopShortcut.Size = new Size(69, 19);
            chkDesktopShortcut.TabIndex = 5;
            chkDesktopShortcut.Text = "Desktop";
            chkDesktopShortcut.UseVisualStyleBackColor = true;
            // 
            // chkStartMenuShortcut
            // 
            chkStartMenuShortcut.AutoSize = true;
            chkStartMenuShortcut.Checked = true;
            chkStartMenuShortcut.CheckState = CheckState.Checked;
            chkStartMenuShortcut.Location = new Point(95, 223);
            chkStartMenuShortcut.Name = "chkStartMenuShortcut";
            chkStartMenuShortcut.Size = new Size(84, 19);
            chkStartMenuShortcut.TabIndex = 6;
            chkStartMenuShortcut.Text = "Start Menu";
            chkStartMenuShortcut.UseVisualStyleBackColor = true;
            // 
            // btnInstall
            // 
            btnInstall.Location = new Point(329, 212);
            btnInstall.Name = "btnInstall";
            btnInstall.Size = new Size(115, 42);
            btnInstall.TabIndex = 11;
            btnInstall.Text = "Install";
            btnInstall.UseVisualStyleBackColor = true;
            btnInstall.Click += btnInstall_Click;
            // 
            // btnBrowseInstallLocation
            // 
            btnBrowseInstallLocation.Location = new Point(350, 47);
            btnBrowseInstallLocation.Name = "btnBrowseInstallLocation";
            btnBrowseInstallLocation.Size = new Size(94, 30);
            btnBrowseInstallLocation.TabIndex = 4;
            btnBrowseInstallLocation.Text = "Browse...";
            btnBrowseInstallLocation.UseVisualStyleBackColor = true;
            btnBrowseInstallLocation.Click += btnBrowseInstallLocation_Click;
            // 
            // txtInstallLocation
            // 
            txtInstallLocation.Location = new Point(17, 47);
            txtInstallLocation.Name = "txtInstallLocation";
            txtInstallLocation.Size = new Size(327, 23);
            txtInstallLocation.TabIndex = 3;
            // 
            // lblInstallLocation
            // 
            lblInstallLocation.AutoSize = true;
            lblInstallLocation.Location = new Point(13, 19);
            lblInstallLocation.Name = "lblInstallLocation";
            lblInstallLocation.Size = new Size(90, 15);
            lblInstallLocation.TabIndex = 2;
            lblInstallLocation.Tag = "MavenProMed";
            lblInstallLocation.Text = "Install Location:";
            // 
            // tabUpdate
            // 
            tabUpdate.Controls.Add(lblUpdatePackage);
            tabUpdate.Controls.Add(panelUpdateDragDrop);
            tabUpdate.Controls.Add(btnUpdate);
            tabUpdate.Controls.Add(btnBrowseUpdateSource);
            tabUpdate.Controls.Add(txtUpdateSource);
            tabUpdate.Controls.Add(lblUpdateSource);
            tabUpdate.Location = new Point(4, 24);
            tabUpdate.Name = "tabUpdate";
            tabUpdate.Padding = new Padding(3);
            tabUpdate.Size = new Size(457, 262);
            tabUpdate.TabIndex = 1;
            tabUpdate.Text = "Update";
            tabUpdate.UseVisualStyleBackColor = true;
            // 
            // lblUpdatePackage
            // 
            lblUpdatePackage.AutoSize = true;
            lblUpdatePackage.Location = new Point(17, 85);
            lblUpdatePackage.Name = "lblUpdatePackage";
            lblUpdatePackage.Size = new Size(79, 15);
            lblUpdatePackage.TabIndex = 17;
            lblUpdatePackage.Text = "Package: N/A";
            lblUpdatePackage.Visible = false;
            // 
            // panelUpdateDragDrop
            // 
            panelUpdateDragDrop.BackColor = SystemColors.ControlLight;
            panelUpdateDragDrop.BorderStyle = BorderStyle.FixedSingle;
            panelUpdateDragDrop.Controls.Add(txtReleaseNotesUpdate);
            panelUpdateDragDrop.Controls.Add(lblDragDropUpdate);
            panelUpdateDragDrop.Cursor = Cursors.Hand;
            panelUpdateDragDrop.Location = new Point(17, 85);
            panelUpdateDragDrop.Name = "panelUpdateDragDrop";
            panelUpdateDragDrop.Size = new Size(427, 120);
            panelUpdateDragDrop.TabIndex = 16;
            panelUpdateDragDrop.Click += panelUpdateDragDrop_Click;
            panelUpdateDragDrop.Paint += panel_Paint;
            // 
            // txtReleaseNotesUpdate
            // 
            txtReleaseNotesUpdate.BackColor = Color.FromArgb(245, 248, 250);
            txtReleaseNotesUpdate.BorderStyle = BorderStyle.None;
            txtReleaseNotesUpdate.Cursor = Cursors.Hand;
            txtReleaseNotesUpdate.Font = new Font("Segoe UI", 8.25F, FontStyle.Regular, GraphicsUnit.Point);
            txtReleaseNotesUpdate.Location = new Point(4, 4);
            txtReleaseNotesUpdate.Multiline = true;
            txtReleaseNotesUpdate.Name = "txtReleaseNotesUpdate";
            txtReleaseNotesUpdate.ReadOnly = true;
            txtReleaseNotesUpdate.ScrollBars = ScrollBars.Vertical;
            txtReleaseNotesUpdate.Size = new Size(417, 110);
            txtReleaseNotesUpdate.TabIndex = 1;
            txtReleaseNotesUpdate.Visible = false;
            txtReleaseNotesUpdate.Click += panelUpdateDragDrop_Click;
            // 
            // lblDragDropUpdate
            // 
            lblDragDropUpdate.Dock = DockStyle.Fill;
            lblDragDropUpdate.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            lblDragDropUpdate.ForeColor = SystemColors.ControlDarkDark;
            lblDragDropUpdate.Location = new Point(0, 0);
            lblDragDropUpdate.Name = "lblDragDropUpdate";
            lblDragDropUpdate.Size = new Size(425, 118);
            lblDragDropUpdate.TabIndex = 0;
            lblDragDropUpdate.Text = "Drag and drop update package here\nor click to browse";
            lblDragDropUpdate.TextAlign = ContentAlignment.MiddleCenter;
            lblDragDropUpdate.Click += panelUpdateDragDrop_Click;
            // 
            // btnUpdate
            // 
            btnUpdate.Location = new Point(329, 212);
            btnUpdate.Name = "btnUpdate";
            btnUpdate.Size = new Size(115, 40);
            btnUpdate.TabIndex = 15;
            btnUpdate.Text = "Update";
            btnUpdate.UseVisualStyleBackColor = true;
            btnUpdate.Click += btnUpdate_Click;
            // 
            // btnBrowseUpdateSource
            // 
            btnBrowseUpdateSource.Location = new Point(350, 47);
            btnBrowseUpdateSource.Name = "btnBrowseUpdateSource";
            btnBrowseUpdateSource.Size = new Size(94, 30);
            btnBrowseUpdateSource.TabIndex = 14;
            btnBrowseUpdateSource.Text = "Browse...";
            btnBrowseUpdateSource.UseVisualStyleBackColor = true;
            btnBrowseUpdateSource.Click += btnBrowseUpdateSource_Click;
            // 
            // txtUpdateSource
            // 
            txtUpdateSource.Location = new Point(17, 47);
            txtUpdateSource.Name = "txtUpdateSource";
            txtUpdateSource.Size = new Size(327, 23);
            txtUpdateSource.TabIndex = 13;
            // 
            // lblUpdateSource
            // 
            lblUpdateSource.AutoSize = true;
            lblUpdateSource.Location = new Point(13, 19);
            lblUpdateSource.Name = "lblUpdateSource";
            lblUpdateSource.Size = new Size(87, 15);
            lblUpdateSource.TabIndex = 12;
            lblUpdateSource.Tag = "MavenProMed";
            lblUpdateSource.Text = "Update Source:";
            // 
            // tabRevert
            // 
            tabRevert.Controls.Add(lblSelectVersion);
            tabRevert.Controls.Add(cmbVersions);
            tabRevert.Controls.Add(btnDeleteBackup);
            tabRevert.Controls.Add(btnRevert);
            tabRevert.Location = new Point(4, 24);
            tabRevert.Name = "tabRevert";
            tabRevert.Size = new Size(457, 262);
            tabRevert.TabIndex = 2;
            tabRevert.Text = "Revert";
            tabRevert.UseVisualStyleBackColor = true;
            // 
            // lblSelectVersion
            // 
            lblSelectVersion.AutoSize = true;
            lblSelectVersion.Location = new Point(13, 19);
            lblSelectVersion.Name = "lblSelectVersion";
            lblSelectVersion.Size = new Size(146, 15);
            lblSelectVersion.TabIndex = 13;
            lblSelectVersion.Tag = "MavenProMed";
            lblSelectVersion.Text = "Select Version to Revert to:";
            // 
            // cmbVersions
            // 
            cmbVersions.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbVersions.FormattingEnabled = true;
            cmbVersions.Location = new Point(17, 47);
            cmbVersions.Name = "cmbVersions";
            cmbVersions.Size = new Size(427, 23);
            cmbVersions.TabIndex = 14;
            // 
            // btnDeleteBackup
            // 
            btnDeleteBackup.Location = new Point(17, 212);
            btnDeleteBackup.Name = "btnDeleteBackup";
            btnDeleteBackup.Size = new Size(115, 40);
            btnDeleteBackup.TabIndex = 16;
            btnDeleteBackup.Text = "Delete Backup";
            btnDeleteBackup.UseVisualStyleBackColor = true;
            btnDeleteBackup.Click += btnDeleteBackup_Click;
            // 
            // btnRevert
            // 
            btnRevert.Location = new Point(329, 212);
            btnRevert.Name = "btnRevert";
            btnRevert.Size = new Size(115, 40);
            btnRevert.TabIndex = 15;
            btnRevert.Text = "Revert";
            btnRevert.UseVisualStyleBackColor = true;
            btnRevert.Click += btnRevert_Click;
            // 
            // tabUninstall
            // 
            tabUninstall.Controls.Add(lblUninstallWarning);
            tabUninstall.Controls.Add(chkRemoveUserData);
            tabUninstall.Controls.Add(btnUninstall);
            tabUninstall.Location = new Point(4, 24);
            tabUninstall.Name = "tabUninstall";
            tabUninstall.Size = new Size(457, 262);
            tabUninstall.TabIndex = 3;
            tabUninstall.Text = "Uninstall";
            tabUninstall.UseVisualStyleBackColor = true;
            // 
            // lblUninstallWarning
            // 
            lblUninstallWarning.ForeColor = Color.Red;
            lblUninstallWarning.Location = new Point(13, 19);
            lblUninstallWarning.Name = "lblUninstallWarning";
            lblUninstallWarning.Size = new Size(431, 71);
            lblUninstallWarning.TabIndex = 14;
            lblUninstallWarning.Text = "Warning: This will remove valtaLin Software from your computer. This action cannot be undone.";
            // 
            // chkRemoveUserData
            // 
            chkRemoveUserData.AutoSize = true;
            chkRemoveUserData.Location = new Point(17, 93);
            chkRemoveUserData.Name = "chkRemoveUserData";
            chkRemoveUserData.Size = new Size(167, 19);
            chkRemoveUserData.TabIndex = 15;
            chkRemoveUserData.Text = "Also remove user data files";
            chkRemoveUserData.UseVisualStyleBackColor = true;
            // 
            // btnUninstall
            // 
            btnUninstall.BackColor = Color.Firebrick;
            btnUninstall.ForeColor = Color.White;
            btnUninstall.Location = new Point(307, 212);
            btnUninstall.Name = "btnUninstall";
            btnUninstall.Size = new Size(137, 40);
            btnUninstall.TabIndex = 16;
            btnUninstall.Text = "Uninstall";
            btnUninstall.UseVisualStyleBackColor = false;
            btnUninstall.Click += btnUninstall_Click;
            // 
            // btnCheckUpdates
            // 
            btnCheckUpdates.BackColor = SystemColors.Control;
            btnCheckUpdates.Font = new Font("Segoe UI", 9F);
            btnCheckUpdates.ForeColor = SystemColors.ControlText;
            btnCheckUpdates.Location = new Point(17, 8);
            btnCheckUpdates.Name = "btnCheckUpdates";
            btnCheckUpdates.Size = new Size(135, 30);
            btnCheckUpdates.TabIndex = 0;
            btnCheckUpdates.Text = "Check for Updates";
            btnCheckUpdates.UseVisualStyleBackColor = false;
            btnCheckUpdates.Click += btnCheckUpdates_Click;
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Font = new Font("Furore", 20.25F, FontStyle.Regular, GraphicsUnit.Point);
            label1.Location = new Point(15, 9);
            label1.Name = "label1";
            label1.Size = new Size(133, 30);
            label1.TabIndex = 14;
            label1.Tag = "Furore";
            label1.Text = "valtaLin";
            // 
            // lstProgressLog
            // 
            lstProgressLog.BackColor = Color.FromArgb(245, 248, 250);
            lstProgressLog.BorderStyle = BorderStyle.FixedSingle;
            lstProgressLog.Font = new Font("Consolas", 8.25F, FontStyle.Regular, GraphicsUnit.Point);
            lstProgressLog.ForeColor = Color.FromArgb(60, 70, 80);
            lstProgressLog.FormattingEnabled = true;
            lstProgressLog.ItemHeight = 13;
            lstProgressLog.Location = new Point(17, 458);
            lstProgressLog.Name = "lstProgressLog";
            lstProgressLog.Size = new Size(465, 54);
            lstProgressLog.TabIndex = 15;
            // 
            // btnCopyLog
            // 
            btnCopyLog.Font = new Font("Segoe UI", 8F);
            btnCopyLog.Location = new Point(17, 514);
            btnCopyLog.Name = "btnCopyLog";
            btnCopyLog.Size = new Size(77, 28);
            btnCopyLog.TabIndex = 19;
            btnCopyLog.Text = "Copy Log";
            btnCopyLog.UseVisualStyleBackColor = true;
            btnCopyLog.Click += btnCopyLog_Click;
            // 
            // lblVersionMode
            // 
            lblVersionMode.AutoSize = true;
            lblVersionMode.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            lblVersionMode.ForeColor = Color.FromArgb(70, 130, 160);
            lblVersionMode.Location = new Point(390, 20);
            lblVersionMode.Name = "lblVersionMode";
            lblVersionMode.Size = new Size(84, 19);
            lblVersionMode.TabIndex = 16;
            lblVersionMode.Text = "v2.0 Online";
            lblVersionMode.TextAlign = ContentAlignment.TopRight;
            // 
            // lblUpdateStatus
            // 
            lblUpdateStatus.AutoSize = true;
            lblUpdateStatus.BackColor = Color.LightSlateGray;
            lblUpdateStatus.Font = new Font("Segoe UI", 9F);
            lblUpdateStatus.ForeColor = Color.WhiteSmoke;
            lblUpdateStatus.Location = new Point(160, 14);
            lblUpdateStatus.Name = "lblUpdateStatus";
            lblUpdateStatus.Size = new Size(144, 15);
            lblUpdateStatus.TabIndex = 1;
            lblUpdateStatus.Text = "Click to check for updates";
            // 
            // panelUpdateBar
            // 
            panelUpdateBar.BackColor = Color.LightSlateGray;
            panelUpdateBar.Controls.Add(btnCheckUpdates);
            panelUpdateBar.Controls.Add(lblUpdateStatus);
            panelUpdateBar.Location = new Point(0, 68);
            panelUpdateBar.Name = "panelUpdateBar";
            panelUpdateBar.Size = new Size(494, 45);
            panelUpdateBar.TabIndex = 17;
            // 
            // cmbProductSelector
            // 
            cmbProductSelector.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbProductSelector.Font = new Font("Segoe UI", 8F);
            cmbProductSelector.FormattingEnabled = true;
            cmbProductSelector.Items.AddRange(new object[] { "valtaLin (Online)", "valtaLin Ghost (Offline)" });
            cmbProductSelector.Location = new Point(320, 40);
            cmbProductSelector.Name = "cmbProductSelector";
            cmbProductSelector.Size = new Size(160, 21);
            cmbProductSelector.TabIndex = 18;
            cmbProductSelector.SelectedIndexChanged += cmbProductSelector_SelectedIndexChanged;
            // 
            // Form1
            // 
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(494, 565);
            Controls.Add(btnCopyLog);
            Controls.Add(cmbProductSelector);
            Controls.Add(lblVersionMode);
            Controls.Add(lstProgressLog);
            Controls.Add(label1);
            Controls.Add(panelUpdateBar);
            Controls.Add(tabControl);
            Controls.Add(btnCancel);
            Controls.Add(lblStatus);
            Controls.Add(progressBar);
            Controls.Add(lblDescription);
            Controls.Add(lblTitle);
            Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            Icon = (Icon)resources.GetObject("$this.Icon");
            MaximizeBox = false;
            Name = "Form1";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "valtaLin Software Manager";
            Load += Form1_Load;
            tabControl.ResumeLayout(false);
            tabInstall.ResumeLayout(false);
            tabInstall.PerformLayout();
            panelInstallDragDrop.ResumeLayout(false);
            tabUpdate.ResumeLayout(false);
            tabUpdate.PerformLayout();
            panelUpdateDragDrop.ResumeLayout(false);
            tabRevert.ResumeLayout(false);
            tabRevert.PerformLayout();
            tabUninstall.ResumeLayout(false);
            tabUninstall.PerformLayout();
            panelUpdateBar.ResumeLayout(false);
            panelUpdateBar.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion
    }
}
