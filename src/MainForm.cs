/*
 * Runs a single window that finds SSH hosts on the wired subnets, opens a DeviceSession to one,
 * and then installs, removes or configures Cortex on it through Installer, reading its state back
 * with StatusProbe. Each slow step leaves the UI thread through Task.Run. The shared busy flag,
 * the operation token source and the refreshing flag keep to one operation and one status read at
 * a time, and SetBusy and SetConnected enable controls from them. The form is also the ILog that
 * installer and shell output is written to, and Append marshals that output onto the UI thread.
 * Settings move through ProvisionSettings, a local settings file and CortexBundle JSON.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CortexManager
{
    /// <summary>
    /// The whole application. One window: connect to a device, install or remove
    /// the software, and watch the result.
    /// </summary>
    public sealed class MainForm : Form, ILog
    {
        // ------------------------------------------------------------------ state

        private DeviceSession session;
        /// <summary>
        /// Remembers host key fingerprints for CheckHostKey for the life of the form. The verdicts
        /// come from KnownHosts.Check, and a key is added only through Trust after the user answers
        /// Yes.
        /// </summary>
        private readonly KnownHosts knownHosts = new KnownHosts();
        /// <summary>
        /// Non-null only while RunOperation is running. The Cancel button and Disconnect call
        /// Cancel on it, and the finally block of RunOperation sets it back to null. SetBusy uses
        /// that null check to decide whether Cancel is enabled.
        /// </summary>
        private CancellationTokenSource operation;
        /// <summary>
        /// Written only by SetBusy. Connect, RunOperation, the auto-refresh tick and Windows shell
        /// input check it, so a second action started while one runs is dropped or refused instead
        /// of queued.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Re-entrancy guard owned by RefreshStatus. It is kept apart from busy so that a status
        /// read and an operation are tracked separately. The timer tick skips while either flag is
        /// set.
        /// </summary>
        private bool refreshing;

        // --------------------------------------------------------------- layout

        private TabControl tabs;
        private TabPage tabConnect;
        private TabPage tabInstall;
        private TabPage tabSettings;
        private TabPage tabStatus;

        private Button btnScan;
        private Button btnConnect;
        private ListView lvFound;
        private TextBox txtHost;
        private TextBox txtUser;
        private TextBox txtPassword;
        private TextBox txtScanLog;
        private Label lblDevice;

        private ComboBox cmbPayload;
        private Button btnBrowse;
        private Button btnInstall;
        private Button btnUninstall;
        private Button btnCancel;
        private Button btnSend;
        private CheckBox chkApplySettings;
        private CheckBox chkPurge;
        private RichTextBox terminal;
        private TextBox txtInput;

        private TextBox txtDeviceName;
        private TextBox txtPort;
        private TextBox txtLogInterval;
        private TextBox txtScanInterval;
        private TextBox txtAdminUser;
        private TextBox txtAdminPassword;
        private TextBox txtAdminConfirm;
        private CheckBox chkCreateUser;
        private CheckBox chkLogging;
        private CheckBox chkLogVFDs;
        private CheckBox chkLogPLCs;
        private CheckBox chkWiFi;
        private CheckBox chkBluetooth;
        private CheckBox chkPeriodicScan;
        private ComboBox cmbLogLocation;
        private Button btnApply;

        private ListView lvProfiles;
        private Button btnLoadProfiles;
        private Button btnRemoveProfile;
        private Button btnExportBundle;
        private Button btnImportBundle;
        private Button btnLoadBundle;

        private Button btnRefresh;
        private Button btnOpenWeb;
        private CheckBox chkAutoRefresh;
        private ListView lvStatus;
        private RichTextBox txtLog;
        private Label lblSummary;
        private System.Windows.Forms.Timer autoTimer;

        private ToolStripStatusLabel lblConnection;
        private ToolStripStatusLabel lblActivity;

        public MainForm()
        {
            Text = "Cortex Device Manager";
            // ExtractAssociatedIcon can throw, for example on an unusual executable path. The
            // empty catch then leaves the default form icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(980, 700);
            MinimumSize = new Size(860, 600);
            Font = SystemFonts.MessageBoxFont;

            // The order matters. BuildUi creates every control. LoadLocalSettings then writes into
            // the text boxes, and SetConnected touches the buttons and autoTimer, so both would
            // fail on null controls if they ran first.
            BuildUi();
            LoadLocalSettings();
            // Puts the form into the not-connected state, with the session-only buttons disabled
            // and the status view blank, before it is shown.
            SetConnected(false);

            // Closing the window goes through the same path as the Disconnect button. It stops the
            // timer, cancels any running operation and disposes the session on a pool thread.
            FormClosing += (s, e) => Disconnect();
        }

        private void BuildUi()
        {
            // The page order set here is the tab order the user sees: Connect, Install, Settings,
            // Status.
            tabs = new TabControl { Dock = DockStyle.Fill, Padding = new Point(14, 6) };
            tabConnect = new TabPage("Connect");
            tabInstall = new TabPage("Install");
            tabSettings = new TabPage("Settings");
            tabStatus = new TabPage("Status");
            tabs.TabPages.AddRange(new TabPage[] { tabConnect, tabInstall, tabSettings, tabStatus });

            BuildConnectTab();
            BuildInstallTab();
            BuildSettingsTab();
            BuildStatusTab();

            var bar = new StatusStrip();
            // Spring lets the connection label take the spare width of the strip, which pushes the
            // activity label to the right-hand end.
            lblConnection = new ToolStripStatusLabel("Not connected") { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
            lblActivity = new ToolStripStatusLabel("");
            bar.Items.Add(lblConnection);
            bar.Items.Add(lblActivity);

            Controls.Add(tabs);
            Controls.Add(bar);
        }

        // -------------------------------------------------------------- helpers

        private static TableLayoutPanel Grid(int columns)
        {
            // Shared starting point for the connect form and the settings grid. Callers add their
            // own column styles and set the column count it was made with.
            return new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = columns,
                AutoSize = true,
                Padding = new Padding(10),
            };
        }

        private static Label FieldLabel(string text)
        {
            return new Label
            {
                Text = text,
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(3, 8, 8, 3),
            };
        }

        private static Label Hint(string text)
        {
            return new Label
            {
                Text = text,
                AutoSize = true,
                ForeColor = SystemColors.GrayText,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(3, 8, 3, 3),
            };
        }

        /// <summary>Add a label + field row to a settings grid.</summary>
        private static void AddRow(TableLayoutPanel grid, string label, Control field, string hint)
        {
            // Post-increment hands out the next free row. With RowCount at 3 the row is 3 and
            // RowCount becomes 4, so each call appends a row below all earlier ones, in a label,
            // field, hint column layout.
            int row = grid.RowCount++;
            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            grid.Controls.Add(FieldLabel(label), 0, row);
            // Left and Right anchoring stretches the field to the width of its column, which the
            // callers fix at 260 pixels.
            field.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            grid.Controls.Add(field, 1, row);
            // A null hint leaves the third column of that row empty. The check boxes under Logging
            // and Features use this.
            if (hint != null)
                grid.Controls.Add(Hint(hint), 2, row);
        }

        // ---------------------------------------------------------- connect tab

        private void BuildConnectTab()
        {
            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Padding = new Padding(8),
            };
            // The scan group gets 55 percent of the height and the connect group takes only the
            // height it needs.
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 55));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            // -- scan group

            var scanGroup = new GroupBox { Text = "Find the device", Dock = DockStyle.Fill };

            var scanLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, Padding = new Padding(8),
            };
            // The scan result list gets 62 percent of the width and the raw scan log gets the
            // remaining 38.
            scanLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 62));
            scanLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 38));
            scanLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            scanLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            var scanBar = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = false };
            btnScan = new Button { Text = "Scan Ethernet", AutoSize = true, Padding = new Padding(6, 2, 6, 2) };
            btnScan.Click += async (s, e) => await Scan();
            scanBar.Controls.Add(btnScan);
            scanBar.Controls.Add(Hint("Checks each wired adapter's subnet for machines answering on port 22. Click a result to use it."));
            scanLayout.Controls.Add(scanBar, 0, 0);
            // The button bar spans both columns so that its long hint is not squeezed into the
            // list's column.
            scanLayout.SetColumnSpan(scanBar, 2);

            lvFound = new ListView
            {
                Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false,
                HideSelection = false,
            };
            lvFound.Columns.Add("Address", 140);
            lvFound.Columns.Add("Looks like", 120);
            lvFound.Columns.Add("SSH banner", 320);
            lvFound.SelectedIndexChanged += (s, e) =>
            {
                // MultiSelect is off, so there is at most one selected item. Its first column, the
                // address, is copied into the host box, ready for Connect.
                if (lvFound.SelectedItems.Count == 1)
                    txtHost.Text = lvFound.SelectedItems[0].Text;
            };
            lvFound.DoubleClick += async (s, e) =>
            {
                // Double-click connects only while there is no session. SetConnected also disables
                // the list once connected.
                if (lvFound.SelectedItems.Count == 1 && session == null)
                    await Connect();
            };
            scanLayout.Controls.Add(lvFound, 0, 1);

            txtScanLog = new TextBox
            {
                Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                BackColor = SystemColors.Window, Font = new Font("Consolas", 8.5f),
            };
            scanLayout.Controls.Add(txtScanLog, 1, 1);

            scanGroup.Controls.Add(scanLayout);

            // -- connect group

            var connectGroup = new GroupBox { Text = "Connect", Dock = DockStyle.Fill, AutoSize = true };
            var form = Grid(3);
            form.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            form.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 260));
            form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            txtHost = new TextBox();
            txtUser = new TextBox { Text = "moxa" };
            txtPassword = new TextBox { UseSystemPasswordChar = true };
            txtPassword.KeyDown += async (s, e) =>
            {
                // Enter in the password box starts Connect. SuppressKeyPress keeps the key from
                // reaching the single-line box, which would otherwise beep.
                if (e.KeyCode == Keys.Return && session == null)
                {
                    e.SuppressKeyPress = true;
                    await Connect();
                }
            };

            AddRow(form, "Device address", txtHost, "IP address or host name of the device, or pick one from the scan above");
            AddRow(form, "Sign in as", txtUser, "The device's own account: \"moxa\" on a Moxa, \"pi\" on a Raspberry Pi, an administrator on Windows");
            // The password is read from this box by Connect and handed to DeviceSession.
            // SaveLocalSettings never includes it.
            AddRow(form, "Password", txtPassword, "Kept in memory for this session only; also used to answer sudo");

            btnConnect = new Button { Text = "Connect", AutoSize = true, Padding = new Padding(10, 2, 10, 2) };
            btnConnect.Click += async (s, e) =>
            {
                // One button toggles both ways. It disconnects when a session exists and connects
                // otherwise, and SetConnected changes its text to match.
                if (session != null) Disconnect();
                else await Connect();
            };

            lblDevice = new Label { AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(3, 8, 3, 3) };
            // This row is added by hand rather than with AddRow, because the button goes in the
            // field column and the device label goes in the hint column with no field label.
            int row = form.RowCount++;
            form.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            form.Controls.Add(btnConnect, 1, row);
            form.Controls.Add(lblDevice, 2, row);

            connectGroup.Controls.Add(form);

            layout.Controls.Add(scanGroup, 0, 0);
            layout.Controls.Add(connectGroup, 0, 1);
            tabConnect.Controls.Add(layout);
        }

        // ---------------------------------------------------------- install tab

        private void BuildInstallTab()
        {
            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(8),
            };
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var form = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 3 };
            form.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            form.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            // DropDownList allows only items the code adds, and all of those are PayloadItem.
            // Install relies on this for its cast, which gives null when nothing is selected.
            cmbPayload = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Anchor = AnchorStyles.Left | AnchorStyles.Right,
            };
            btnBrowse = new Button { Text = "Browse...", AutoSize = true };
            btnBrowse.Click += (s, e) => BrowsePayload();

            form.Controls.Add(FieldLabel("Package"), 0, 0);
            form.Controls.Add(cmbPayload, 1, 0);
            form.Controls.Add(btnBrowse, 2, 0);

            chkApplySettings = new CheckBox
            {
                Text = "After installing, apply the Settings tab",
                Checked = true,
                AutoSize = true,
            };
            // The check box sits under the combo box and spans the browse column as well.
            form.Controls.Add(chkApplySettings, 1, 1);
            form.SetColumnSpan(chkApplySettings, 2);

            var actions = new FlowLayoutPanel
            {
                AutoSize = true, WrapContents = false, Margin = new Padding(0, 6, 0, 6),
            };
            btnInstall = new Button { Text = "Install / upgrade", AutoSize = true, Padding = new Padding(10, 2, 10, 2) };
            btnInstall.Click += async (s, e) => await Install();
            btnUninstall = new Button { Text = "Uninstall", AutoSize = true, Padding = new Padding(10, 2, 10, 2) };
            btnUninstall.Click += async (s, e) => await Uninstall();
            chkPurge = new CheckBox
            {
                Text = "also delete Logs, Exports, the configuration and the source build",
                AutoSize = true, Margin = new Padding(6, 6, 20, 0),
            };
            // Cancel only signals the token. The work running in RunOperation has to observe it.
            // SetBusy enables this button only while operation is non-null.
            btnCancel = new Button { Text = "Cancel", AutoSize = true, Enabled = false };
            btnCancel.Click += (s, e) => { if (operation != null) operation.Cancel(); };
            actions.Controls.AddRange(new Control[] { btnInstall, btnUninstall, chkPurge, btnCancel });
            form.Controls.Add(actions, 1, 2);
            form.SetColumnSpan(actions, 2);

            // Output pane for the ILog methods. Append writes coloured text into it, and Write
            // shows device output without changes.
            terminal = new RichTextBox
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                BackColor = Color.FromArgb(0x18, 0x18, 0x1C),
                ForeColor = Color.Gainsboro,
                Font = new Font("Consolas", 9.75f),
                BorderStyle = BorderStyle.None,
                WordWrap = true,
                DetectUrls = false,
                HideSelection = false,
            };
            terminal.Text = "Connect to a device, then Install. Output from the device appears here; type below to answer a prompt.\n";

            var inputBar = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 3, Margin = new Padding(0, 6, 0, 0),
            };
            inputBar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            inputBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            inputBar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            txtInput = new TextBox { Anchor = AnchorStyles.Left | AnchorStyles.Right, Font = new Font("Consolas", 9.75f) };
            // Enter in the input box sends the line to the device, just like the Send button.
            // SuppressKeyPress stops the default key handling.
            txtInput.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Return)
                {
                    e.SuppressKeyPress = true;
                    SendInput();
                }
            };
            btnSend = new Button { Text = "Send", AutoSize = true };
            btnSend.Click += (s, e) => SendInput();
            inputBar.Controls.Add(FieldLabel(">"), 0, 0);
            inputBar.Controls.Add(txtInput, 1, 0);
            inputBar.Controls.Add(btnSend, 2, 0);

            layout.Controls.Add(form, 0, 0);
            layout.Controls.Add(terminal, 0, 1);
            layout.Controls.Add(inputBar, 0, 2);

            tabInstall.Controls.Add(layout);
        }

        // --------------------------------------------------------- settings tab

        private void BuildSettingsTab()
        {
            // The grid is docked to the top and auto-sized inside an AutoScroll panel. The panel
            // grows a scroll bar when the rows are taller than the tab, instead of squeezing them.
            var scroller = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
            var grid = Grid(3);
            grid.Dock = DockStyle.Top;
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 260));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            // The "blank means leave alone" rule stated here is what ReadSettings implements.
            // Blank text becomes null, and an indeterminate check box becomes a null bool.
            var note = Hint("Blank fields and grey (indeterminate) boxes leave the device's current value alone. "
                     + "Settings are written to the device by Install, or with the button below.");
            note.Margin = new Padding(3, 3, 3, 12);
            // The note takes a row of its own spanning all three columns, above the first section
            // heading.
            int noteRow = grid.RowCount++;
            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            grid.Controls.Add(note, 0, noteRow);
            grid.SetColumnSpan(note, 3);

            AddSection(grid, "Device");
            txtDeviceName = new TextBox();
            // 8000 also appears as the fallback in Port(), so an empty box and this default lead
            // to the same status probe port.
            txtPort = new TextBox { Text = "8000" };
            AddRow(grid, "Device name", txtDeviceName, "Shown at the top left of the web UI and over Bluetooth, e.g. \"Line 3 Cortex\"");
            AddRow(grid, "Web UI port", txtPort, "Also used by the Status tab to reach the device");

            AddSection(grid, "Web interface administrator");
            txtAdminUser = new TextBox();
            txtAdminPassword = new TextBox { UseSystemPasswordChar = true };
            txtAdminConfirm = new TextBox { UseSystemPasswordChar = true };
            chkCreateUser = new CheckBox { Text = "Create this account if it does not exist yet", AutoSize = true };

            AddRow(grid, "User name", txtAdminUser, "Leave blank for \"admin\"");
            AddRow(grid, "Password", txtAdminPassword, "Leave blank to keep the account the device already has");
            // ReadSettings checks the 8-character minimum stated in this hint, and it checks that
            // the two boxes match.
            AddRow(grid, "Confirm password", txtAdminConfirm, "At least 8 characters");
            AddRow(grid, "", chkCreateUser, "Needed only when the device already has other accounts");

            int notePwRow = grid.RowCount++;
            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            grid.Controls.Add(Hint(
                "A fresh install has one disabled administrator with no password, so nobody can sign in until this is set.\r\n" +
                "The password goes to the device over SSH and into main's standard input; it is never written to a command line,\r\n" +
                "is not saved on this PC, and is not part of a bundle."),
                1, notePwRow);
            // The hint was placed without keeping a reference to it. GetControlFromPosition finds
            // it again so that it can span columns 1 and 2.
            grid.SetColumnSpan(grid.GetControlFromPosition(1, notePwRow), 2);

            AddSection(grid, "Logging");
            chkLogging = ThreeState("Telemetry logging");
            chkLogVFDs = ThreeState("Log VFDs");
            chkLogPLCs = ThreeState("Log PLCs");
            txtLogInterval = new TextBox();
            cmbLogLocation = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            // Index 0 stands for no change. ReadSettings sends a location only for index 1 or
            // above, and ApplyBundleToForm falls back to index 0 for any value it cannot match.
            cmbLogLocation.Items.AddRange(new object[] { "(leave as is)", "local", "usb" });
            cmbLogLocation.SelectedIndex = 0;

            AddRow(grid, "", chkLogging, "Master switch; the two below do nothing while this is off");
            AddRow(grid, "", chkLogVFDs, null);
            AddRow(grid, "", chkLogPLCs, null);
            AddRow(grid, "Log interval (s)", txtLogInterval, "How often telemetry is written");
            AddRow(grid, "Log location", cmbLogLocation, "local storage or a USB stick");

            AddSection(grid, "Features");
            chkWiFi = ThreeState("Wi-Fi");
            chkBluetooth = ThreeState("Bluetooth");
            AddRow(grid, "", chkWiFi, null);
            AddRow(grid, "", chkBluetooth, null);

            AddSection(grid, "Device discovery");
            chkPeriodicScan = ThreeState("Re-scan for devices while running");
            txtScanInterval = new TextBox();
            AddRow(grid, "", chkPeriodicScan, "Runs on its own thread on the device");
            AddRow(grid, "Scan interval (s)", txtScanInterval, "A device a scan finds is saved, but only polled after a restart");

            btnApply = new Button
            {
                Text = "Apply to device now",
                AutoSize = true,
                Padding = new Padding(10, 2, 10, 2),
                Margin = new Padding(3, 14, 3, 3),
            };
            // Writes the Settings tab to the device without reinstalling, by running
            // Installer.ProvisionLinux or ProvisionWindows through RunOperation.
            btnApply.Click += async (s, e) => await ApplySettings();
            int applyRow = grid.RowCount++;
            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            grid.Controls.Add(btnApply, 1, applyRow);
            grid.Controls.Add(Hint("Requires Cortex to be installed. Restarts the service."), 2, applyRow);

            AddSection(grid, "Saved devices");
            // Lists the saved devices read from the device or from a bundle file. The first column
            // holds the IP that RemoveSelectedProfile sends for removal.
            lvProfiles = new ListView
            {
                View = View.Details, FullRowSelect = true, HideSelection = false, Height = 150,
                Anchor = AnchorStyles.Left | AnchorStyles.Right,
            };
            lvProfiles.Columns.Add("Address", 130);
            lvProfiles.Columns.Add("Kind", 60);
            lvProfiles.Columns.Add("Driver", 100);
            lvProfiles.Columns.Add("Name", 240);
            int profRow = grid.RowCount++;
            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            grid.Controls.Add(lvProfiles, 1, profRow);
            grid.SetColumnSpan(lvProfiles, 2);

            var profBar = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 4, 0, 0) };
            btnLoadProfiles = new Button { Text = "Read from device", AutoSize = true };
            btnLoadProfiles.Click += async (s, e) => await LoadFromDevice();
            btnRemoveProfile = new Button { Text = "Remove selected", AutoSize = true, Enabled = false };
            btnRemoveProfile.Click += async (s, e) => await RemoveSelectedProfile();
            // Removal stays enabled only while exactly one row is selected and no operation runs.
            // SetBusy and ShowProfiles also reset this button.
            lvProfiles.SelectedIndexChanged += (s, e) =>
                btnRemoveProfile.Enabled = lvProfiles.SelectedItems.Count == 1 && !busy;
            profBar.Controls.AddRange(new Control[]
            {
                btnLoadProfiles, btnRemoveProfile,
                Hint("Removing one stops a later scan registering it again. Applied on the device immediately."),
            });
            int profBarRow = grid.RowCount++;
            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            grid.Controls.Add(profBar, 1, profBarRow);
            grid.SetColumnSpan(profBar, 2);

            AddSection(grid, "Backup and restore");
            var bundleBar = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
            btnExportBundle = new Button { Text = "Export from device...", AutoSize = true, Padding = new Padding(8, 2, 8, 2) };
            btnExportBundle.Click += async (s, e) => await ExportBundle();
            btnImportBundle = new Button { Text = "Import into device...", AutoSize = true, Padding = new Padding(8, 2, 8, 2) };
            btnImportBundle.Click += async (s, e) => await ImportBundle();
            btnLoadBundle = new Button { Text = "Open a bundle here...", AutoSize = true, Padding = new Padding(8, 2, 8, 2) };
            // Loading a bundle file only fills the form, so this button needs no session. SetBusy
            // disables it only while busy.
            btnLoadBundle.Click += (s, e) => LoadBundleIntoForm();
            bundleBar.Controls.AddRange(new Control[] { btnExportBundle, btnImportBundle, btnLoadBundle });
            int bundleRow = grid.RowCount++;
            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            grid.Controls.Add(bundleBar, 1, bundleRow);
            grid.SetColumnSpan(bundleBar, 2);

            int bundleNoteRow = grid.RowCount++;
            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            grid.Controls.Add(
                Hint("A bundle holds the settings above, the saved device list and every motor profile.\r\n" +
                     "\"Open a bundle here\" fills this tab in from a file without touching any device."),
                1, bundleNoteRow);
            // The bundle note is found again by position so that it can span the last two columns.
            grid.SetColumnSpan(grid.GetControlFromPosition(1, bundleNoteRow), 2);

            scroller.Controls.Add(grid);
            tabSettings.Controls.Add(scroller);
        }

        /// <summary>
        /// Bold heading row spanning all three columns. It uses the same RowCount post-increment as
        /// AddRow, so headings and rows keep the order of the calls.
        /// </summary>
        private static void AddSection(TableLayoutPanel grid, string title)
        {
            var label = new Label
            {
                Text = title,
                AutoSize = true,
                Font = new Font(SystemFonts.MessageBoxFont, FontStyle.Bold),
                Margin = new Padding(3, 14, 3, 4),
            };
            int row = grid.RowCount++;
            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            grid.Controls.Add(label, 0, row);
            grid.SetColumnSpan(label, 3);
        }

        private static CheckBox ThreeState(string text)
        {
            // Every tri-state box starts indeterminate, so a box the user never touches reads as
            // null in ReadSettings and leaves the device's value unchanged.
            return new CheckBox
            {
                Text = text,
                ThreeState = true,
                CheckState = CheckState.Indeterminate,
                AutoSize = true,
            };
        }

        // ---------------------------------------------------------- status tab

        private void BuildStatusTab()
        {
            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(8),
            };
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 60));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 40));

            var bar = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top, WrapContents = false };
            btnRefresh = new Button { Text = "Refresh", AutoSize = true, Padding = new Padding(10, 2, 10, 2) };
            btnRefresh.Click += async (s, e) => await RefreshStatus();
            chkAutoRefresh = new CheckBox { Text = "Refresh every 10 s", AutoSize = true, Margin = new Padding(12, 6, 12, 0) };
            // Ticking the box starts the timer only while connected. SetConnected reapplies the
            // same rule when the session changes.
            chkAutoRefresh.CheckedChanged += (s, e) => autoTimer.Enabled = chkAutoRefresh.Checked && session != null;
            btnOpenWeb = new Button { Text = "Open web UI", AutoSize = true, Padding = new Padding(10, 2, 10, 2) };
            btnOpenWeb.Click += (s, e) =>
            {
                if (session != null)
                    System.Diagnostics.Process.Start(string.Format("http://{0}:{1}/", session.Host, Port()));
            };
            bar.Controls.AddRange(new Control[] { btnRefresh, chkAutoRefresh, btnOpenWeb });

            lblSummary = new Label
            {
                AutoSize = true,
                Font = new Font(SystemFonts.MessageBoxFont.FontFamily, 11f, FontStyle.Bold),
                Margin = new Padding(3, 10, 3, 6),
                Text = "Not connected",
            };

            lvStatus = new ListView
            {
                Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true,
                HeaderStyle = ColumnHeaderStyle.Nonclickable, MultiSelect = false,
            };
            lvStatus.Columns.Add("Component", 300);
            lvStatus.Columns.Add("State", 170);
            lvStatus.Columns.Add("Details", 420);

            txtLog = new RichTextBox
            {
                Dock = DockStyle.Fill, ReadOnly = true,
                BackColor = Color.FromArgb(0x18, 0x18, 0x1C), ForeColor = Color.Gainsboro,
                Font = new Font("Consolas", 9f), BorderStyle = BorderStyle.None,
                WordWrap = false, DetectUrls = false,
            };
            var logGroup = new GroupBox { Text = "Recent server log", Dock = DockStyle.Fill, Padding = new Padding(6) };
            logGroup.Controls.Add(txtLog);

            // 10000 ms matches the "every 10 s" label.
            autoTimer = new System.Windows.Forms.Timer { Interval = 10000 };
            autoTimer.Tick += async (s, e) =>
            {
                // A tick that lands during an operation or an earlier refresh is skipped rather
                // than queued, so at most one probe runs at a time.
                if (!busy && !refreshing) await RefreshStatus();
            };

            layout.Controls.Add(bar, 0, 0);
            layout.Controls.Add(lblSummary, 0, 1);
            layout.Controls.Add(lvStatus, 0, 2);
            layout.Controls.Add(logGroup, 0, 3);

            tabStatus.Controls.Add(layout);
        }

        // -------------------------------------------------------------- scanning

        private async Task Scan()
        {
            // The button is re-enabled in the finally block, so a failing scan cannot leave it
            // disabled.
            btnScan.Enabled = false;
            lvFound.Items.Clear();
            txtScanLog.Clear();

            // Progress<string> is created on the UI thread and posts each report back to it, which
            // lets the scanner report from worker threads while this callback touches txtScanLog
            // directly.
            var progress = new Progress<string>(line => txtScanLog.AppendText(line + "\r\n"));

            try
            {
                // The scan is given CancellationToken.None, so once started it runs until
                // ScanAsync returns or throws.
                List<FoundHost> hits = await DeviceScanner.ScanAsync(progress, CancellationToken.None);
                foreach (var hit in hits)
                {
                    var item = new ListViewItem(new[] { hit.Address, hit.LooksLike, hit.Banner });
                    lvFound.Items.Add(item);
                }
                txtScanLog.AppendText(hits.Count == 0
                    ? "nothing answering on port 22. Check the cable, that both ends have an address on the same subnet, and that sshd is running.\r\n"
                    : string.Format("{0} machine(s) found.\r\n", hits.Count));
                // With exactly one hit, the result is selected and copied into the host box, so
                // the user can connect without clicking it.
                if (hits.Count == 1)
                {
                    lvFound.Items[0].Selected = true;
                    txtHost.Text = hits[0].Address;
                }
            }
            catch (Exception e)
            {
                // Any scan failure ends up as a line in the scan log instead of a dialog, and the
                // list stays as far as it got, which is empty because it was cleared first.
                txtScanLog.AppendText("scan failed: " + e.Message + "\r\n");
            }
            finally
            {
                btnScan.Enabled = true;
            }
        }

        // ------------------------------------------------------------ connecting

        private async Task Connect()
        {
            // A second Connect while one is still in progress is dropped, like a second operation.
            if (busy) return;
            // Host and user are trimmed before the checks, so an all-space entry counts as empty
            // and is refused with a message.
            string host = txtHost.Text.Trim();
            string user = txtUser.Text.Trim();
            if (host.Length == 0) { MessageBox.Show(this, "Enter the device address, or scan for it.", "Connect", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            if (user.Length == 0) { MessageBox.Show(this, "Enter the account to sign in as.", "Connect", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }

            // The new session is kept in a local until its OS is known and supported. The session
            // field is therefore never set to a connection that failed or was rejected.
            var candidate = new DeviceSession(host, user, txtPassword.Text);
            // The callback is run from the worker thread inside candidate.Connect, which is why
            // CheckHostKey marshals its dialog with Invoke.
            candidate.HostKeyCheck = CheckHostKey;

            SetBusy(true, "Connecting to " + host + "...");
            lblDevice.Text = "Connecting...";
            try
            {
                // Connecting runs on the pool, so the UI thread stays free to show the host key
                // dialog that the callback asks for through Invoke.
                await Task.Run(() => candidate.Connect());
            }
            catch (Exception e)
            {
                // On failure the candidate is disposed and the busy state is cleared before the
                // message box, so the form is usable again behind the dialog.
                candidate.Dispose();
                lblDevice.Text = "";
                SetBusy(false, "");
                MessageBox.Show(this, "Could not connect to " + host + ":\n\n" + Friendly(e), "Connect", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            SetBusy(false, "");

            // A shell that answered but whose OS is unknown or macOS is rejected here, after the
            // SSH login has succeeded.
            if (candidate.OS == DeviceOS.Unknown || candidate.OS == DeviceOS.MacOS)
            {
                string why = candidate.OS == DeviceOS.MacOS
                    ? "macOS devices are not supported - there is no build for them."
                    : "Could not tell what the device is running. Check that the account gets a shell.";
                candidate.Dispose();
                lblDevice.Text = "";
                MessageBox.Show(this, why, "Connect", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            session = candidate;
            lblDevice.Text = session.OS + "  -  " + session.Description;
            lblDevice.ForeColor = Color.DarkGreen;
            // Host, user and the Settings fields are saved only after a successful, supported
            // connection, so the next start suggests an address that worked.
            SaveLocalSettings();

            // Must come after session is assigned, because SetConnected(true) reads session.User,
            // Host and Description for the status strip.
            SetConnected(true);
            PopulatePayloads();
            Info("Connected to " + user + "@" + host + " (" + session.OS + ")");
            tabs.SelectedTab = tabStatus;
            // Connecting ends on the Status tab with a fresh probe, so the user sees at once
            // whether Cortex is installed.
            await RefreshStatus();
        }

        private void Disconnect()
        {
            // The timer is stopped first so that no tick can start a refresh against a session
            // that is being torn down.
            autoTimer.Enabled = false;
            if (operation != null) operation.Cancel();

            // The field is cleared before disposal, so UI code that checks session sees null at
            // once. Dispose runs on the pool and is not awaited, so the UI does not wait for the
            // SSH teardown.
            DeviceSession s = session;
            session = null;
            if (s != null)
            {
                Task.Run(() => s.Dispose());
                Info("Disconnected");
            }
            SetConnected(false);
        }

        /// <summary>TOFU: first connection per host is shown to the user; later ones must match.</summary>
        private bool CheckHostKey(string host, string algorithm, string fingerprint)
        {
            // Called on the connecting worker thread. A known fingerprint is accepted without
            // touching the UI.
            HostKeyVerdict verdict = knownHosts.Check(host, fingerprint);
            if (verdict == HostKeyVerdict.Known)
                return true;

            // Invoke blocks the worker until the user answers on the UI thread. This works because
            // Connect is awaiting Task.Run and is not blocking the UI thread.
            return (bool)Invoke(new Func<bool>(() =>
            {
                string text;
                MessageBoxIcon icon;
                // Unknown means no fingerprint is recorded for the host. Any other verdict that is
                // not Known is treated as a changed key and gets the warning text.
                if (verdict == HostKeyVerdict.Unknown)
                {
                    text = "First connection to " + host + ".\n\nKey: " + algorithm
                        + "\nFingerprint: " + fingerprint
                        + "\n\nIf this is the device on the other end of your cable, trust it. It will be remembered.";
                    icon = MessageBoxIcon.Question;
                }
                else
                {
                    text = "WARNING: the host key for " + host + " has CHANGED.\n\nNew fingerprint: " + fingerprint
                        + "\n\nThis is expected if the device was re-imaged or replaced. If it was not, something else is "
                        + "answering on this address. Trust the new key?";
                    icon = MessageBoxIcon.Warning;
                }

                // Button2 (No) is the default, so pressing Enter rejects the key. Only an explicit
                // Yes trusts it.
                DialogResult r = MessageBox.Show(this, text, "Host key",
                    MessageBoxButtons.YesNo, icon, MessageBoxDefaultButton.Button2);
                if (r != DialogResult.Yes)
                    return false;

                // The fingerprint is recorded only after Yes, so a rejected key is asked about
                // again on the next connection.
                knownHosts.Trust(host, fingerprint);
                return true;
            }));
        }

        // -------------------------------------------------------------- payload

        private string AppDir { get { return AppDomain.CurrentDomain.BaseDirectory; } }

        /// <summary>
        /// Candidate folders holding packages. Folders that do not exist are dropped, the rest are
        /// turned into full paths, and duplicates are removed ignoring case. A folder reached by
        /// two relative routes is therefore searched once.
        /// </summary>
        private IEnumerable<string> PayloadDirs()
        {
            // Next to the exe, its parent folder, and the deb/out folder of the source tree.
            var dirs = new List<string>
            {
                AppDir,
                Path.Combine(AppDir, ".."),
                Path.Combine(AppDir, @"..\..\..\deb\out"),
            };
            return dirs.Where(Directory.Exists).Select(d => Path.GetFullPath(d)).Distinct(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Picks the first of two fixed locations of the PowerShell install script that exists on
        /// disk. When neither exists, it returns the first path as built, and the Windows install
        /// receives that path.
        /// </summary>
        private string RemoteScriptPath()
        {
            string[] candidates =
            {
                Path.Combine(AppDir, "Install-CortexRemote.ps1"),
                Path.Combine(AppDir, @"..\..\..\..\Scripts\Install-CortexRemote.ps1"),
            };
            return candidates.Select(Path.GetFullPath).FirstOrDefault(File.Exists) ?? candidates[0];
        }

        /// <summary>Packages found on disk, newest first, matching the connected device's OS.</summary>
        private void PopulatePayloads()
        {
            cmbPayload.Items.Clear();
            if (session == null) return;

            // Only Windows and Linux sessions get past Connect. Windows looks for
            // cortex-windows*.zip and every other OS looks for cortex_*.deb.
            string pattern = session.OS == DeviceOS.Windows ? "cortex-windows*.zip" : "cortex_*.deb";

            // Files from all folders are merged and ordered by last write time, newest first, so
            // index 0 is the most recently built package wherever it lies.
            var found = PayloadDirs()
                .SelectMany(d => Directory.GetFiles(d, pattern))
                .Select(f => new FileInfo(f))
                .OrderByDescending(f => f.LastWriteTime)
                .ToList();

            foreach (var f in found)
                cmbPayload.Items.Add(new PayloadItem(f.FullName));

            // The newest package is selected by default. With no match, a warning in the terminal
            // points the user at Browse.
            if (cmbPayload.Items.Count > 0)
                cmbPayload.SelectedIndex = 0;
            else
                Warn("No " + pattern + " found next to the manager. Use Browse... to pick one.");
        }

        private void BrowsePayload()
        {
            using (var dlg = new OpenFileDialog())
            {
                // The filter follows the connected OS. Without a session it offers .deb files.
                dlg.Filter = session != null && session.OS == DeviceOS.Windows
                    ? "Cortex Windows payload (cortex-windows*.zip)|cortex-windows*.zip|All files|*.*"
                    : "Cortex Debian package (*.deb)|*.deb|All files|*.*";
                if (dlg.ShowDialog(this) != DialogResult.OK) return;

                var item = new PayloadItem(dlg.FileName);
                // A browsed file goes to the top of the list and is selected, so Install uses it
                // ahead of the packages found on disk.
                cmbPayload.Items.Insert(0, item);
                cmbPayload.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Combo box entry that keeps the full path for Install. The list shows its ToString text.
        /// </summary>
        private sealed class PayloadItem
        {
            public readonly string Path;
            public PayloadItem(string path) { Path = path; }
            public override string ToString()
            {
                // Version, size and date so two builds are distinguishable at a glance.
                var fi = new FileInfo(Path);
                // Length divided by 1048576 gives mebibytes. For example, 15,728,640 bytes shows
                // as 15.0 MB. The file is read again each time the text is asked for, so the size
                // and date follow the file on disk.
                return string.Format("{0}   ({1:N1} MB, {2:g})   {3}",
                    fi.Name, fi.Length / 1048576d, fi.LastWriteTime, fi.DirectoryName);
            }
        }

        // ---------------------------------------------------------- install/remove

        private async Task Install()
        {
            if (session == null) return;
            var payload = cmbPayload.SelectedItem as PayloadItem;
            if (payload == null)
            {
                MessageBox.Show(this, "Pick a package to install.", "Install", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            ProvisionSettings settings = null;
            // Settings are gathered only when the check box is ticked. A validation error switches
            // to the Settings tab and aborts the install. A result with nothing in it is replaced
            // by null before it is handed to the installer.
            if (chkApplySettings.Checked)
            {
                string err;
                settings = ReadSettings(out err);
                if (err != null)
                {
                    tabs.SelectedTab = tabSettings;
                    MessageBox.Show(this, err, "Settings", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                if (!settings.HasAnything) settings = null;
            }

            bool purge = chkPurge.Checked;
            // Purge needs a second confirmation, and No is the default button.
            if (purge && MessageBox.Show(this,
                    "This deletes the existing Logs, Exports and configuration on the device before installing. Continue?",
                    "Install", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;

            // Port and session are read on the UI thread before the lambda. The lambda runs on a
            // worker that must not read controls, and Disconnect may clear the field while it
            // runs.
            int port = Port();
            DeviceSession s = session;

            await RunOperation("Installing on " + s.Host, ct =>
            {
                var installer = new Installer(s, this);
                if (s.OS == DeviceOS.Linux)
                    installer.InstallLinux(payload.Path, settings, purge, ct);
                else
                    installer.InstallWindows(payload.Path, RemoteScriptPath(), settings, port, ct);
            });

            // Runs once RunOperation returns, whatever the outcome, so the admin password is
            // cleared after a failed or cancelled install as well.
            ClearAdminFields();
        }

        private async Task Uninstall()
        {
            if (session == null) return;
            bool purge = chkPurge.Checked;
            // The text states what is deleted and that the device reboots, depending on the purge
            // box.
            string msg = purge
                ? "Remove Cortex from " + session.Host + " AND delete its Logs, Exports, configuration, source bundle and build tree?\n\nThe device will reboot when this finishes."
                : "Remove Cortex from " + session.Host + "? Logs, Exports and the configuration are kept.\n\nThe device will reboot when this finishes.";
            if (MessageBox.Show(this, msg, "Uninstall", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;

            DeviceSession s = session;
            await RunOperation("Removing Cortex from " + s.Host, ct =>
            {
                var installer = new Installer(s, this);
                if (s.OS == DeviceOS.Linux)
                    installer.UninstallLinux(purge, ct);
                else
                    installer.UninstallWindows(purge, ct);
            });
        }

        private async Task ApplySettings()
        {
            if (session == null)
            {
                MessageBox.Show(this, "Connect to a device first.", "Settings", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            string err;
            // Unlike Install, applying always reads the settings, and it refuses both a validation
            // error and a result with nothing to apply.
            ProvisionSettings settings = ReadSettings(out err);
            if (err != null)
            {
                MessageBox.Show(this, err, "Settings", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (!settings.HasAnything)
            {
                MessageBox.Show(this, "Nothing to apply - every field is blank or left as is.", "Settings",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The form values are stored locally before being sent, so they survive even if the
            // apply fails.
            SaveLocalSettings();
            DeviceSession s = session;
            await RunOperation("Applying settings on " + s.Host, ct =>
            {
                var installer = new Installer(s, this);
                if (s.OS == DeviceOS.Linux)
                    installer.ProvisionLinux(settings, ct);
                else
                    installer.ProvisionWindows(settings, ct);
            });

            ClearAdminFields();
        }

        /// <summary>
        /// Runs work on a background thread with the global busy state, cancellation
        /// and error reporting wired up. Refreshes the status afterwards if still connected.
        /// </summary>
        private async Task RunOperation(string title, Action<CancellationToken> work)
        {
            // A call made while another operation runs returns at once without any message.
            if (busy) return;

            // Each operation gets a new token source, and the Cancel button and Disconnect act on
            // the one stored here.
            operation = new CancellationTokenSource();
            CancellationToken token = operation.Token;
            SetBusy(true, title + "...");
            // Switches to the Install tab so that the installer output written through ILog is
            // visible while it runs.
            tabs.SelectedTab = tabInstall;
            Info(title);

            bool ok = false;
            try
            {
                // The token also goes to Task.Run. If it is cancelled before the work starts, the
                // delegate never runs and the await throws OperationCanceledException, which is
                // reported as cancelled.
                await Task.Run(() => work(token), token);
                ok = true;
            }
            catch (OperationCanceledException)
            {
                Warn("Cancelled");
            }
            catch (InstallException e)
            {
                // InstallException messages are shown as they are. Any other exception goes
                // through Friendly for a shorter wording.
                Error(e.Message);
            }
            catch (Exception e)
            {
                Error(Friendly(e));
            }
            finally
            {
                // operation is cleared before SetBusy(false), so the Cancel button is disabled and
                // a late Cancel click does nothing.
                operation = null;
                SetBusy(false, "");
            }

            // A refresh follows only if the session survived. The Status tab is shown only on
            // success, so a failure stays on the Install tab next to its error output.
            if (session != null)
            {
                await RefreshStatus();
                if (ok) tabs.SelectedTab = tabStatus;
            }
        }

        // ---------------------------------------------------------------- input

        private void SendInput()
        {
            // The box is cleared even when the send is refused, so the text is lost when there is
            // no session.
            string text = txtInput.Text;
            txtInput.Clear();

            DeviceSession s = session;
            if (s == null) { Warn("Not connected"); return; }

            Append("> " + text + "\n", Color.White);

            // On Linux the line goes to one persistent shell that is opened the first time, and it
            // is allowed during an operation. On Windows each line runs as a separate streamed
            // command and is refused while busy.
            if (s.OS == DeviceOS.Linux)
            {
                // The shell can be used while other work runs.
                Task.Run(() =>
                {
                    try
                    {
                        // The shell is opened lazily from the pool thread. Its output goes to this
                        // form through the ILog argument.
                        if (!s.HasShell) s.OpenShell(this);
                        s.ShellWrite(text + "\n");
                    }
                    catch (Exception e) { Error(Friendly(e)); }
                });
            }
            else
            {
                if (busy) { Warn("Wait for the current operation to finish"); return; }
                Task.Run(() =>
                {
                    // Output streams into the terminal through this form as ILog. The command
                    // cannot be cancelled because it gets CancellationToken.None.
                    try { s.RunStreaming(text, null, this, CancellationToken.None); }
                    catch (Exception e) { Error(Friendly(e)); }
                });
            }
        }

        // ------------------------------------------------------------ settings IO

        /// <summary>Read the Settings tab into a <see cref="ProvisionSettings"/>. Sets
        /// an explanation in <paramref name="error"/> if something is wrong.</summary>
        private ProvisionSettings ReadSettings(out string error)
        {
            // Stops at the first invalid field and returns the partly filled object with error
            // set. Every caller checks error before using the result.
            error = null;
            var s = new ProvisionSettings();

            s.DeviceName = Blank(txtDeviceName.Text);

            int num;
            // A blank port leaves ServerPort unset. "8080" sets 8080, while "0", "70000" or "80a"
            // give the range error. Parsing uses the invariant culture.
            if (Blank(txtPort.Text) != null)
            {
                if (!int.TryParse(txtPort.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out num) || num < 1 || num > 65535)
                { error = "The port must be a number between 1 and 65535."; return s; }
                s.ServerPort = num;
            }

            if (Blank(txtLogInterval.Text) != null)
            {
                // The log and scan intervals accept only whole seconds of at least 1. "0" or "1.5"
                // fail the parse or the range check.
                if (!int.TryParse(txtLogInterval.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out num) || num < 1)
                { error = "The log interval must be a whole number of seconds, at least 1."; return s; }
                s.LogInterval = num;
            }

            if (Blank(txtScanInterval.Text) != null)
            {
                if (!int.TryParse(txtScanInterval.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out num) || num < 1)
                { error = "The scan interval must be a whole number of seconds, at least 1."; return s; }
                s.ScanInterval = num;
            }

            if (cmbLogLocation.SelectedIndex > 0)
                s.LogLocation = (string)cmbLogLocation.SelectedItem;

            // Each tri-state box maps to null, true or false through Tri, so only boxes the user
            // has set are sent.
            s.Logging = Tri(chkLogging);
            s.LogVFDs = Tri(chkLogVFDs);
            s.LogPLCs = Tri(chkLogPLCs);
            s.WiFi = Tri(chkWiFi);
            s.Bluetooth = Tri(chkBluetooth);
            s.PeriodicScan = Tri(chkPeriodicScan);

            s.AdminUser = Blank(txtAdminUser.Text);
            string pw = txtAdminPassword.Text;
            string confirm = txtAdminConfirm.Text;
            // Typing in either password box starts the checks. The two must match and be at least
            // 8 characters, so "abc12345" passes and "abc1234" fails. CreateUser is sent only
            // together with a password.
            if (pw.Length > 0 || confirm.Length > 0)
            {
                if (pw != confirm)
                { error = "The two administrator passwords do not match."; return s; }
                if (pw.Length < 8)
                { error = "The administrator password must be at least 8 characters."; return s; }
                s.AdminPassword = pw;
                s.CreateUser = chkCreateUser.Checked;
            }
            else if (s.AdminUser != null)
            {
                error = "Enter a password for the administrator account, or clear the user name to leave the account alone.";
                return s;
            }

            return s;
        }

        /// <summary>
        /// Called after Install and ApplySettings, so the admin password is not kept in the form
        /// once sent. The user name is kept.
        /// </summary>
        private void ClearAdminFields()
        {
            // A password should not sit in a text box for the rest of the session.
            txtAdminPassword.Clear();
            txtAdminConfirm.Clear();
            chkCreateUser.Checked = false;
        }

        private static string Blank(string text)
        {
            // Trims first, so text made only of spaces counts as blank and becomes null.
            text = text.Trim();
            return text.Length == 0 ? null : text;
        }

        private static bool? Tri(CheckBox box)
        {
            // Indeterminate means no change and maps to null. Checked and Unchecked map to true
            // and false.
            if (box.CheckState == CheckState.Indeterminate) return null;
            return box.CheckState == CheckState.Checked;
        }

        private static void SetTri(CheckBox box, bool? value)
        {
            // Inverse of Tri. A setting missing from a bundle becomes null and sets the box back
            // to indeterminate.
            box.CheckState = value == null ? CheckState.Indeterminate : (value.Value ? CheckState.Checked : CheckState.Unchecked);
        }

        private int Port()
        {
            int p;
            // Lenient on purpose for display and probing. Text that fails to parse or lies outside
            // 1..65535, such as "" or "0", gives 8000 instead of an error. It parses with the
            // current culture, unlike ReadSettings.
            return int.TryParse(txtPort.Text.Trim(), out p) && p > 0 && p < 65536 ? p : 8000;
        }

        private void LoadLocalSettings()
        {
            // Only the keys present in the saved file overwrite the controls, so a missing key
            // keeps the default, such as "moxa" for the user or 8000 for the port.
            var s = LocalSettings.Load();
            string v;
            if (s.TryGetValue("host", out v)) txtHost.Text = v;
            if (s.TryGetValue("user", out v)) txtUser.Text = v;
            if (s.TryGetValue("device_name", out v)) txtDeviceName.Text = v;
            if (s.TryGetValue("port", out v)) txtPort.Text = v;
            if (s.TryGetValue("log_interval", out v)) txtLogInterval.Text = v;
            if (s.TryGetValue("scan_interval", out v)) txtScanInterval.Text = v;
        }

        private void SaveLocalSettings()
        {
            // Six trimmed text fields are stored. The SSH password, the admin credentials, the
            // check boxes and the log location are not.
            LocalSettings.Save(new Dictionary<string, string>
            {
                { "host", txtHost.Text.Trim() },
                { "user", txtUser.Text.Trim() },
                { "device_name", txtDeviceName.Text.Trim() },
                { "port", txtPort.Text.Trim() },
                { "log_interval", txtLogInterval.Text.Trim() },
                { "scan_interval", txtScanInterval.Text.Trim() },
            });
        }

        // ------------------------------------------------------- profiles and bundles

        /// <summary>Read settings, saved devices and motor profiles from the device into the form.</summary>
        private async Task LoadFromDevice()
        {
            if (session == null)
            {
                MessageBox.Show(this, "Connect to a device first.", "Saved devices", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            DeviceSession s = session;
            // Assigned inside the worker. It stays null if the read failed, was cancelled or was
            // skipped because another operation was running, and then the form is left unchanged.
            CortexBundle bundle = null;
            await RunOperation("Reading the configuration from " + s.Host, ct =>
            {
                string json = new Installer(s, this).ExportBundle(ct);
                bundle = CortexBundle.Parse(json);
            });

            if (bundle == null) return;
            // announce is false because RunOperation has just refreshed the status, so no message
            // box follows a device read.
            ApplyBundleToForm(bundle, false);
        }

        private async Task RemoveSelectedProfile()
        {
            if (session == null || lvProfiles.SelectedItems.Count != 1) return;
            // The first column of the selected row is the IP that is matched and sent for removal.
            string ip = lvProfiles.SelectedItems[0].Text;
            if (MessageBox.Show(this, "Remove " + ip + " from the device's saved list? "
                    + "A later scan will not add it back.", "Saved devices",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;

            DeviceSession s = session;
            CortexBundle reloaded = null;
            await RunOperation("Removing " + ip + " on " + s.Host, ct =>
            {
                var installer = new Installer(s, this);
                // The current configuration is exported first. Matching IPs are then removed
                // locally, ignoring case, so the form can show the reduced list without a second
                // export.
                CortexBundle current = CortexBundle.Parse(installer.ExportBundle(ct));
                current.Devices.RemoveAll(d => string.Equals(d.Ip, ip, StringComparison.OrdinalIgnoreCase));

                // Import a minimal bundle that only names the device to remove.
                installer.ImportBundle(BuildRemovalBundle(current, ip), ct);
                // Published only after the import succeeds. A failure leaves reloaded null and the
                // list on screen unchanged.
                reloaded = current;
            });

            if (reloaded != null) ApplyBundleToForm(reloaded, false);
        }

        private static string BuildRemovalBundle(CortexBundle bundle, string removedIp)
        {
            var sb = new StringBuilder();
            sb.Append("{\"cortexBundle\":1");
            sb.Append(",\"removeDevices\":[\"").Append(JsonEscape(removedIp)).Append("\"]");
            sb.Append("}");
            return sb.ToString();
        }

        private static string JsonEscape(string value)
        {
            var sb = new StringBuilder();
            foreach (char c in value ?? "")
            {
                // Escapes only double quote and backslash, and turns control characters into
                // spaces. A"B becomes A\"B, a tab becomes a space, and null becomes an empty
                // string.
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c < 0x20) sb.Append(' ');
                else sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>Export everything from the device to a bundle file. This reads the device only.</summary>
        private async Task ExportBundle()
        {
            if (session == null) { MessageBox.Show(this, "Connect to a device first.", "Export", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }

            DeviceSession s = session;
            string json = null;
            await RunOperation("Exporting everything from " + s.Host, ct =>
            {
                json = new Installer(s, this).ExportBundle(ct);
            });
            // json stays null unless the export completed, so a failed or cancelled export never
            // opens the save dialog.
            if (json == null) return;

            string suggested = "cortex";
            // The device name from the bundle is used as the file name stem when it can be parsed.
            // A parse failure or an empty name falls back to "cortex".
            try { suggested = CortexBundle.Parse(json).DeviceName; } catch { }
            if (string.IsNullOrEmpty(suggested)) suggested = "cortex";

            using (var dlg = new SaveFileDialog())
            {
                dlg.Title = "Save the Cortex bundle";
                dlg.Filter = "Cortex bundle (*.json)|*.json|All files (*.*)|*.*";
                // The date is formatted with the invariant culture, giving a name such as
                // cortex-yyyy-MM-dd.cortex.json that does not depend on the PC's regional
                // settings.
                dlg.FileName = suggested + "-" + DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".cortex.json";
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // Written as UTF-8 without a byte order mark. A write failure is reported in
                    // the terminal rather than in a dialog.
                    File.WriteAllText(dlg.FileName, json, new UTF8Encoding(false));
                    Info("Saved " + dlg.FileName);
                }
                catch (Exception e) { Error(Friendly(e)); }
            }
        }

        /// <summary>Import a bundle file onto the connected device, replacing the same kinds of data.</summary>
        private async Task ImportBundle()
        {
            if (session == null) { MessageBox.Show(this, "Connect to a device first.", "Import", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }

            // PickBundleFile returns only text that has already been parsed once, so a broken file
            // is refused before the confirmation dialog.
            string json = PickBundleFile();
            if (json == null) return;

            // Import overwrites settings, the saved device list and motor profiles on the device.
            // No is the default answer.
            if (MessageBox.Show(this,
                    "Apply this bundle to " + session.Host + "? Settings, the saved device list and motor profiles "
                    + "are overwritten, and the service restarts.",
                    "Import", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;

            DeviceSession s = session;
            await RunOperation("Importing into " + s.Host, ct =>
            {
                new Installer(s, this).ImportBundle(json, ct);
            });
        }

        /// <summary>Fill the Settings tab from a bundle file without a device.</summary>
        private void LoadBundleIntoForm()
        {
            string json = PickBundleFile();
            if (json == null) return;
            try
            {
                // announce is true, so a message box reports the counts loaded, and the Settings
                // tab is shown.
                ApplyBundleToForm(CortexBundle.Parse(json), true);
            }
            catch (Exception e)
            {
                MessageBox.Show(this, Friendly(e), "Import", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private string PickBundleFile()
        {
            using (var dlg = new OpenFileDialog())
            {
                dlg.Title = "Open a Cortex bundle";
                dlg.Filter = "Cortex bundle (*.json)|*.json|All files (*.*)|*.*";
                if (dlg.ShowDialog(this) != DialogResult.OK) return null;
                try
                {
                    string json = File.ReadAllText(dlg.FileName);
                    // Parse throws on bad input, and the catch below reports it and returns null,
                    // so callers receive either valid JSON or null.
                    CortexBundle.Parse(json);          // validate before committing to it
                    return json;
                }
                catch (Exception e)
                {
                    MessageBox.Show(this, Friendly(e), "Import", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return null;
                }
            }
        }

        /// <summary>Fill the form from a bundle. <paramref name="announce"/> says how many
        /// profiles were loaded, which is wanted after reading a file but not after a device
        /// read - a refresh is happening anyway there.</summary>
        private void ApplyBundleToForm(CortexBundle bundle, bool announce)
        {
            // The device name is always overwritten, and becomes empty when the bundle lacks it.
            // Port and the intervals change only when the bundle has them, so earlier values stay
            // otherwise.
            txtDeviceName.Text = bundle.Setting("deviceName") ?? "";

            int? port = bundle.SettingInt("serverPort");
            if (port != null) txtPort.Text = port.Value.ToString(CultureInfo.InvariantCulture);
            int? interval = bundle.SettingInt("logInterval");
            if (interval != null) txtLogInterval.Text = interval.Value.ToString(CultureInfo.InvariantCulture);
            int? scan = bundle.SettingInt("scanInterval");
            if (scan != null) txtScanInterval.Text = scan.Value.ToString(CultureInfo.InvariantCulture);

            string location = bundle.Setting("logLocation");
            // Matched by exact string against the combo items, so only "local" and "usb" are
            // found. Any other value or a missing one selects index 0, meaning leave as is.
            int locIndex = location == null ? -1 : cmbLogLocation.Items.IndexOf(location);
            cmbLogLocation.SelectedIndex = locIndex >= 0 ? locIndex : 0;

            SetTri(chkLogging, bundle.SettingBool("isLoggingEnabled"));
            SetTri(chkLogVFDs, bundle.SettingBool("logVFDs"));
            SetTri(chkLogPLCs, bundle.SettingBool("logPLCs"));
            SetTri(chkWiFi, bundle.SettingBool("enableWiFi"));
            SetTri(chkBluetooth, bundle.SettingBool("enableBluetooth"));
            SetTri(chkPeriodicScan, bundle.SettingBool("enablePeriodicScan"));

            // The list is rebuilt from the bundle's device entries. Motor profiles are only
            // counted, in the message below.
            ShowProfiles(bundle.Devices);

            if (announce)
            {
                tabs.SelectedTab = tabSettings;
                MessageBox.Show(this,
                    string.Format("Loaded {0} device profile(s) and {1} motor profile(s) from the file.\r\n\r\n"
                        + "Nothing has been sent to a device yet - use \"Apply to device now\" or \"Import into device\".",
                        bundle.Devices.Count, bundle.MotorProfileCount),
                    "Import", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        private void ShowProfiles(List<DeviceProfile> profiles)
        {
            // BeginUpdate and EndUpdate batch the rebuild into one repaint. The remove button is
            // disabled because clearing the items also clears the selection.
            lvProfiles.BeginUpdate();
            lvProfiles.Items.Clear();
            foreach (var p in profiles)
            {
                var item = new ListViewItem(p.Ip);
                item.SubItems.Add(p.Kind);
                item.SubItems.Add(p.Driver);
                item.SubItems.Add(p.Name);
                lvProfiles.Items.Add(item);
            }
            lvProfiles.EndUpdate();
            btnRemoveProfile.Enabled = false;
        }

        // ------------------------------------------------------------------ status

        private async Task RefreshStatus()
        {
            // A second call while one runs returns at once. refreshing is always reset in the
            // finally block below.
            if (session == null || refreshing) return;
            refreshing = true;
            btnRefresh.Enabled = false;
            lblActivity.Text = "Reading status...";

            DeviceSession s = session;
            // The port is read from the text box on the UI thread, because the probe then runs on
            // a pool thread.
            int port = Port();
            try
            {
                CortexStatus status = await Task.Run(() => StatusProbe.Probe(s, port));
                ShowStatus(status);
            }
            catch (Exception e)
            {
                lblSummary.Text = "Status check failed: " + Friendly(e);
                lblSummary.ForeColor = Color.Firebrick;
                // The probe failed; if it also left the SSH connection down, the form disconnects.
                // Otherwise the session is kept and only the error is shown.
                if (!s.IsConnected) Disconnect();
            }
            finally
            {
                refreshing = false;
                btnRefresh.Enabled = session != null;
                // The activity text is left alone while an operation runs, so the operation's own
                // message stays visible.
                if (!busy) lblActivity.Text = "";
            }
        }

        private void ShowStatus(CortexStatus status)
        {
            lvStatus.BeginUpdate();
            lvStatus.Items.Clear();
            foreach (var row in status.Rows)
            {
                var item = new ListViewItem(new[] { row.Component, row.State, row.Details });
                // Health picks the row colour. Bad rows are also bold, and any other value uses
                // the normal text colour.
                switch (row.Health)
                {
                    case Health.Good: item.ForeColor = Color.DarkGreen; break;
                    case Health.Warn: item.ForeColor = Color.DarkGoldenrod; break;
                    case Health.Bad:
                        item.ForeColor = Color.Firebrick;
                        item.Font = new Font(lvStatus.Font, FontStyle.Bold);
                        break;
                    default: item.ForeColor = SystemColors.ControlText; break;
                }
                lvStatus.Items.Add(item);
            }
            lvStatus.EndUpdate();

            // The caret moves to the end and the box scrolls there, so the newest log lines are in
            // view.
            txtLog.Text = status.LogTail;
            txtLog.SelectionStart = txtLog.TextLength;
            txtLog.ScrollToCaret();

            // The server counts as up when any row whose name starts with "Cortex server" reports
            // the state "active" or "running".
            bool serverActive = status.Rows.Any(r => r.Component.StartsWith("Cortex server")
                && (r.State == "active" || r.State == "running"));
            bool anyBad = status.Rows.Any(r => r.Health == Health.Bad);

            // The branches are checked in order. Not installed comes first. Active, web reachable
            // and no Bad row is green. Active but unreachable is amber whatever the rows say. Not
            // active is red. Only active, reachable with a Bad row reaches the last branch.
            if (!status.Installed)
            {
                lblSummary.Text = "Cortex is not installed on this device";
                lblSummary.ForeColor = Color.DarkGoldenrod;
            }
            else if (serverActive && status.WebOnline && !anyBad)
            {
                lblSummary.Text = "Cortex is running and the web interface is reachable";
                lblSummary.ForeColor = Color.DarkGreen;
            }
            else if (serverActive && !status.WebOnline)
            {
                lblSummary.Text = "Cortex is running, but this PC cannot reach its web interface on port " + Port();
                lblSummary.ForeColor = Color.DarkGoldenrod;
            }
            else if (!serverActive)
            {
                lblSummary.Text = "Cortex is installed but the server is not running";
                lblSummary.ForeColor = Color.Firebrick;
            }
            else
            {
                lblSummary.Text = "Cortex is running, with warnings below";
                lblSummary.ForeColor = Color.DarkGoldenrod;
            }
            // The time of the read is appended, so a stale summary can be told apart from a fresh
            // one.
            lblSummary.Text += "   (" + DateTime.Now.ToString("HH:mm:ss") + ")";
        }

        // ----------------------------------------------------------- UI plumbing

        private void SetConnected(bool connected)
        {
            // Enables controls from the connection state alone. It reads session only when
            // connected is true, so it must run after session is set and may run after it is
            // cleared.
            btnConnect.Text = connected ? "Disconnect" : "Connect";
            txtHost.Enabled = txtUser.Enabled = txtPassword.Enabled = !connected;
            lvFound.Enabled = !connected;
            btnInstall.Enabled = btnUninstall.Enabled = btnBrowse.Enabled = cmbPayload.Enabled = connected;
            btnApply.Enabled = btnRefresh.Enabled = btnOpenWeb.Enabled = connected;
            btnLoadProfiles.Enabled = btnExportBundle.Enabled = btnImportBundle.Enabled = connected;
            btnSend.Enabled = txtInput.Enabled = connected;
            // The timer runs only when connected and the auto-refresh box is ticked. The same rule
            // is used in the box's handler.
            autoTimer.Enabled = connected && chkAutoRefresh.Checked;

            lblConnection.Text = connected
                ? string.Format("Connected: {0}@{1}  -  {2}", session.User, session.Host, session.Description)
                : "Not connected";

            // On disconnect everything tied to the device is cleared, the payload list included,
            // since PopulatePayloads chose those files for the device's OS.
            if (!connected)
            {
                lblDevice.Text = "";
                lblSummary.Text = "Not connected";
                lblSummary.ForeColor = SystemColors.ControlText;
                lvStatus.Items.Clear();
                txtLog.Clear();
                cmbPayload.Items.Clear();
            }
        }

        private void SetBusy(bool isBusy, string activity)
        {
            // Recomputes enabled states from busy, session, refreshing, the selection and
            // operation. Connect and Scan are disabled during any busy period, including Connect's
            // own.
            busy = isBusy;
            lblActivity.Text = activity;
            // A busy cursor shows that the form is waiting on an operation.
            UseWaitCursor = isBusy;

            bool connected = session != null;
            btnConnect.Enabled = !isBusy;
            btnScan.Enabled = !isBusy;
            btnInstall.Enabled = btnUninstall.Enabled = btnApply.Enabled = connected && !isBusy;
            btnLoadProfiles.Enabled = btnExportBundle.Enabled = btnImportBundle.Enabled = connected && !isBusy;
            btnRemoveProfile.Enabled = connected && !isBusy && lvProfiles.SelectedItems.Count == 1;
            btnLoadBundle.Enabled = !isBusy;
            btnRefresh.Enabled = connected && !isBusy && !refreshing;
            // Cancel is enabled only when a token source exists. RunOperation sets operation
            // before calling SetBusy(true), while Connect has none, so its Cancel stays disabled.
            btnCancel.Enabled = isBusy && operation != null;
        }

        private static string Friendly(Exception e)
        {
            // Unwraps nested AggregateExceptions, such as those from a faulted Task, down to the
            // first exception that is not one.
            Exception root = e;
            while (root is AggregateException && root.InnerException != null) root = root.InnerException;

            string msg = root.Message;

            // Known SSH.NET and socket failures become plain sentences. A connection exception
            // counts as a rejected key only if its message mentions the host key, and anything
            // else keeps its own message.
            if (root is Renci.SshNet.Common.SshAuthenticationException)
                msg = "the device rejected the user name or password";
            else if (root is System.Net.Sockets.SocketException)
                msg = "no SSH server answered at that address (" + root.Message + ")";
            else if (root is Renci.SshNet.Common.SshConnectionException && msg.IndexOf("host key", StringComparison.OrdinalIgnoreCase) >= 0)
                msg = "the host key was not trusted";

            return msg;
        }

        // ------------------------------------------------------------------- log

        public void Write(string text)
        {
            // Device output arrives with its own newlines; strip nothing.
            Append(text, Color.Gainsboro);
        }

        /// <summary>
        /// Each kind gets its own prefix and colour. Info and Error add blank lines around the text
        /// so steps stand apart in the terminal.
        /// </summary>
        public void Info(string text) { Append("\n==> " + text + "\n", Color.DeepSkyBlue); }
        public void Warn(string text) { Append("  ! " + text + "\n", Color.Gold); }
        public void Error(string text) { Append("\n  X " + text + "\n", Color.Salmon); }

        private void Append(string text, Color color)
        {
            // Any thread may call this. Calls from other threads are posted back with BeginInvoke,
            // and a failed post, for example while the form is closing, is ignored.
            if (IsDisposed) return;
            if (InvokeRequired)
            {
                try { BeginInvoke(new Action<string, Color>(Append), text, color); } catch { }
                return;
            }

            // Keep the view bounded on long sessions.
            if (terminal.TextLength > 600000)
            {
                // Past 600,000 characters the oldest text is deleted down to the last 400,000. At
                // 600,500 characters, 200,500 are removed.
                terminal.Select(0, terminal.TextLength - 400000);
                terminal.SelectedText = "";
            }

            // The caret moves to the end with nothing selected before the colour is set, so the
            // colour applies to the appended text and not to anything the user has selected.
            terminal.SelectionStart = terminal.TextLength;
            terminal.SelectionLength = 0;
            terminal.SelectionColor = color;
            terminal.AppendText(text);
            // Scrolls to the new end after each append, so the latest output is in view.
            terminal.SelectionStart = terminal.TextLength;
            terminal.ScrollToCaret();
        }
    }
}
