/*
 * Drives the updater's main window: each button hands one step (adapter, firmware file, device
 * search, update) to the IUpdateManager given to the constructor, and the manager reports back
 * through AppendDevice, StatusChanged and UpdateFinished. After every step that can change the
 * manager's state, UpdateControls reads IsUpdating and CanUpdate again to set the buttons. The
 * device list stores each reported DeviceInfo in its row's Tag, and StatusChanged uses that to
 * find the row to refresh.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace VXL1_16P_FirmwareUpdater
{
    /// <summary>
    /// Main window. The user chooses an adapter and a firmware file, searches for devices and
    /// updates them through IUpdateManager; the IForm callbacks arrive on worker threads and are
    /// marshalled to the UI thread.
    /// </summary>
    public class MainForm : Form, IForm
    {
        private Button m_buttonNetwork;
        private TextBox m_textBoxNetwork;
        private Button m_buttonFile;
        private TextBox m_textBoxFile;
        private ListView m_listViewVersion;
        private ColumnHeader columnHeaderVersionModel;
        private ColumnHeader columnHeaderVersion;
        private Button m_buttonSearch;
        private Button m_buttonUpdate;
        private ListView m_listViewDevice;
        private ColumnHeader columnHeaderModel;
        private ColumnHeader columnHeaderMacAddress;
        private ColumnHeader columnHeaderIPAddress;
        private ColumnHeader columnHeaderID;
        private ColumnHeader columnHeaderLabel;
        private ColumnHeader columnHeaderFirmVer;
        private ColumnHeader columnHeaderStatus;

        /// <summary>
        /// All enable and disable decisions are read from this manager each time; the form keeps no
        /// update state of its own beyond what its lists and text boxes show.
        /// </summary>
        private IUpdateManager m_manager;

        public MainForm(IUpdateManager manager)
        {
            this.m_manager = manager;
            // InitializeComponent must run first: UpdateControls sets Enabled on the buttons it
            // creates, which are null until then.
            this.InitializeComponent();
            this.UpdateControls();
        }

        public void AppendDevice(DeviceInfo info)
        {
            // BeginInvoke queues the work and returns at once, so the calling thread does not wait
            // for the list to be drawn.
            this.BeginInvoke(new Action(() =>
            {
                ListViewItem lvi = new ListViewItem();
                lvi.Text = info.ModelName;
                lvi.SubItems.Add(info.MacAddress);
                lvi.SubItems.Add(info.IPAddress);
                lvi.SubItems.Add(info.ID);
                lvi.SubItems.Add(info.Label);
                lvi.SubItems.Add(info.FirmVer);
                // Sub-items are added in the same order as the device columns in
                // InitializeComponent, so the status text ends up at the index StatusChanged reads
                // through columnHeaderStatus.Index.
                lvi.SubItems.Add(DeviceInfo.ToString(info.Status));
                lvi.Tag = info;
                this.m_listViewDevice.Items.Add(lvi);
                this.UpdateControls();
            }));
        }

        public void StatusChanged(DeviceInfo info)
        {
            this.BeginInvoke(new Action(() =>
            {
                foreach (ListViewItem lvi in this.m_listViewDevice.Items)
                {
                    // Tag is typed object, so == compares references: only the exact DeviceInfo
                    // instance passed to AppendDevice matches. After Search clears the list, a
                    // late status for an old instance finds no row and changes nothing.
                    if (lvi.Tag == info)
                    {
                        // The item text is sub-item 0, so the seventh column, Status, is sub-item
                        // 6.
                        lvi.SubItems[this.columnHeaderStatus.Index].Text = DeviceInfo.ToString(info.Status);
                    }
                }
            }));
        }

        public void UpdateFinished()
        {
            this.BeginInvoke(new Action(() =>
            {
                // Buttons are restored before the modal message box below, which blocks this UI
                // callback until the user closes it.
                this.UpdateControls();
                if (this.m_manager.HasRebootDevice() == true)
                {
                    MessageBox.Show(this, "The update has finished. Please restart the updated devices.",
                        this.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }));
        }

        /// <summary>
        /// While an update runs every button is disabled; otherwise Update follows CanUpdate.
        /// </summary>
        private void UpdateControls()
        {
            // Read once so the three buttons agree even if the manager's state changes during this
            // call.
            bool updating = this.m_manager.IsUpdating();
            this.m_buttonNetwork.Enabled = !updating;
            this.m_buttonFile.Enabled = !updating;
            this.m_buttonSearch.Enabled = !updating;
            this.m_buttonUpdate.Enabled = this.m_manager.CanUpdate();
        }

        private void ButtonNetwork_Click(object sender, EventArgs e)
        {
            using (NetworkDialog dialog = new NetworkDialog())
            {
                // Preselects the adapter shown now; the box is empty until the first choice.
                dialog.SelectedNICName = this.m_textBoxNetwork.Text;
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    this.m_manager.SetNetworkInterfaceName(dialog.SelectedNICName);
                    this.m_textBoxNetwork.Text = dialog.SelectedNICName;
                }
            }
            // Runs on Cancel too, where nothing has changed.
            this.UpdateControls();
        }

        private void ButtonFile_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    // A cancelled dialog changes nothing, so UpdateControls is skipped as well.
                    return;
                }

                // A rejected file leaves the text box and the version list showing the earlier
                // file, in line with the manager keeping its earlier version.
                if (this.m_manager.SetFilePath(dialog.FileName) == false)
                {
                    MessageBox.Show(this, "The file is not a valid firmware file.", this.Text,
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                this.m_textBoxFile.Text = dialog.FileName;
                // Cleared before refilling so each model appears once; a file with "V123" at the
                // version offset yields one row, VXL1-16P with V1.2.3.
                this.m_listViewVersion.Items.Clear();
                foreach (KeyValuePair<string, string> pair in this.m_manager.GetModelVersion())
                {
                    ListViewItem lvi = new ListViewItem(pair.Key);
                    lvi.SubItems.Add(pair.Value);
                    this.m_listViewVersion.Items.Add(lvi);
                }
            }
            this.UpdateControls();
        }

        private void ButtonSearch_Click(object sender, EventArgs e)
        {
            // Rows from an earlier search are dropped before detection starts; the new results
            // arrive later through AppendDevice.
            this.m_listViewDevice.Items.Clear();
            this.m_manager.StartDetectDevice();
            this.UpdateControls();
        }

        /// <summary>
        /// When every device is skipped no update runs and UpdateFinished never comes, so the
        /// controls are restored here.
        /// </summary>
        private void ButtonUpdate_Click(object sender, EventArgs e)
        {
            this.m_manager.StartUpdate();
            // Buttons are disabled at once when StartUpdate leaves the manager updating.
            this.UpdateControls();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (this.m_manager.IsUpdating() == true)
            {
                MessageBox.Show(this, "The firmware is being updated. Please wait until it finishes.",
                    this.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // Cancelling keeps the window open while devices are being written;
                // base.OnFormClosing still runs so FormClosing handlers see the cancelled state.
                e.Cancel = true;
            }
            base.OnFormClosing(e);
        }

        private void InitializeComponent()
        {
            this.m_buttonNetwork = new System.Windows.Forms.Button();
            this.m_textBoxNetwork = new System.Windows.Forms.TextBox();
            this.m_buttonFile = new System.Windows.Forms.Button();
            this.m_textBoxFile = new System.Windows.Forms.TextBox();
            this.m_listViewVersion = new System.Windows.Forms.ListView();
            this.columnHeaderVersionModel = new System.Windows.Forms.ColumnHeader();
            this.columnHeaderVersion = new System.Windows.Forms.ColumnHeader();
            this.m_buttonSearch = new System.Windows.Forms.Button();
            this.m_buttonUpdate = new System.Windows.Forms.Button();
            this.m_listViewDevice = new System.Windows.Forms.ListView();
            this.columnHeaderModel = new System.Windows.Forms.ColumnHeader();
            this.columnHeaderMacAddress = new System.Windows.Forms.ColumnHeader();
            this.columnHeaderIPAddress = new System.Windows.Forms.ColumnHeader();
            this.columnHeaderID = new System.Windows.Forms.ColumnHeader();
            this.columnHeaderLabel = new System.Windows.Forms.ColumnHeader();
            this.columnHeaderFirmVer = new System.Windows.Forms.ColumnHeader();
            this.columnHeaderStatus = new System.Windows.Forms.ColumnHeader();
            this.SuspendLayout();
            // 
            // m_buttonNetwork
            // 
            this.m_buttonNetwork.Location = new System.Drawing.Point(12, 12);
            this.m_buttonNetwork.Name = "m_buttonNetwork";
            this.m_buttonNetwork.Size = new System.Drawing.Size(120, 23);
            this.m_buttonNetwork.TabIndex = 0;
            this.m_buttonNetwork.Text = "Network Interface...";
            this.m_buttonNetwork.UseVisualStyleBackColor = true;
            this.m_buttonNetwork.Click += new System.EventHandler(this.ButtonNetwork_Click);
            // 
            // m_textBoxNetwork
            // 
            this.m_textBoxNetwork.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.m_textBoxNetwork.Location = new System.Drawing.Point(138, 14);
            this.m_textBoxNetwork.Name = "m_textBoxNetwork";
            this.m_textBoxNetwork.ReadOnly = true;
            this.m_textBoxNetwork.Size = new System.Drawing.Size(610, 19);
            this.m_textBoxNetwork.TabIndex = 1;
            // 
            // m_buttonFile
            // 
            this.m_buttonFile.Location = new System.Drawing.Point(12, 41);
            this.m_buttonFile.Name = "m_buttonFile";
            this.m_buttonFile.Size = new System.Drawing.Size(120, 23);
            this.m_buttonFile.TabIndex = 2;
            this.m_buttonFile.Text = "Firmware File...";
            this.m_buttonFile.UseVisualStyleBackColor = true;
            this.m_buttonFile.Click += new System.EventHandler(this.ButtonFile_Click);
            // 
            // m_textBoxFile
            // 
            this.m_textBoxFile.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.m_textBoxFile.Location = new System.Drawing.Point(138, 43);
            this.m_textBoxFile.Name = "m_textBoxFile";
            this.m_textBoxFile.ReadOnly = true;
            this.m_textBoxFile.Size = new System.Drawing.Size(610, 19);
            this.m_textBoxFile.TabIndex = 3;
            // 
            // m_listViewVersion
            // 
            this.m_listViewVersion.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeaderVersionModel,
            this.columnHeaderVersion});
            this.m_listViewVersion.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.m_listViewVersion.Location = new System.Drawing.Point(138, 70);
            this.m_listViewVersion.Name = "m_listViewVersion";
            this.m_listViewVersion.Size = new System.Drawing.Size(250, 60);
            this.m_listViewVersion.TabIndex = 4;
            this.m_listViewVersion.UseCompatibleStateImageBehavior = false;
            this.m_listViewVersion.View = System.Windows.Forms.View.Details;
            // 
            // columnHeaderVersionModel
            // 
            this.columnHeaderVersionModel.Text = "Model";
            this.columnHeaderVersionModel.Width = 120;
            // 
            // columnHeaderVersion
            // 
            this.columnHeaderVersion.Text = "Version";
            this.columnHeaderVersion.Width = 100;
            // 
            // m_buttonSearch
            // 
            this.m_buttonSearch.Location = new System.Drawing.Point(12, 136);
            this.m_buttonSearch.Name = "m_buttonSearch";
            this.m_buttonSearch.Size = new System.Drawing.Size(75, 23);
            this.m_buttonSearch.TabIndex = 5;
            this.m_buttonSearch.Text = "Search";
            this.m_buttonSearch.UseVisualStyleBackColor = true;
            this.m_buttonSearch.Click += new System.EventHandler(this.ButtonSearch_Click);
            // 
            // m_buttonUpdate
            // 
            this.m_buttonUpdate.Location = new System.Drawing.Point(93, 136);
            this.m_buttonUpdate.Name = "m_buttonUpdate";
            this.m_buttonUpdate.Size = new System.Drawing.Size(75, 23);
            this.m_buttonUpdate.TabIndex = 6;
            this.m_buttonUpdate.Text = "Update";
            this.m_buttonUpdate.UseVisualStyleBackColor = true;
            this.m_buttonUpdate.Click += new System.EventHandler(this.ButtonUpdate_Click);
            // 
            // m_listViewDevice
            // 
            this.m_listViewDevice.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.m_listViewDevice.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeaderModel,
            this.columnHeaderMacAddress,
            this.columnHeaderIPAddress,
            this.columnHeaderID,
            this.columnHeaderLabel,
            this.columnHeaderFirmVer,
            this.columnHeaderStatus});
            this.m_listViewDevice.FullRowSelect = true;
            this.m_listViewDevice.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.m_listViewDevice.Location = new System.Drawing.Point(12, 165);
            this.m_listViewDevice.Name = "m_listViewDevice";
            this.m_listViewDevice.Size = new System.Drawing.Size(736, 223);
            this.m_listViewDevice.TabIndex = 7;
            this.m_listViewDevice.UseCompatibleStateImageBehavior = false;
            this.m_listViewDevice.View = System.Windows.Forms.View.Details;
            // 
            // columnHeaderModel
            // 
            this.columnHeaderModel.Text = "Model";
            this.columnHeaderModel.Width = 80;
            // 
            // columnHeaderMacAddress
            // 
            this.columnHeaderMacAddress.Text = "MAC Address";
            this.columnHeaderMacAddress.Width = 120;
            // 
            // columnHeaderIPAddress
            // 
            this.columnHeaderIPAddress.Text = "IP Address";
            this.columnHeaderIPAddress.Width = 100;
            // 
            // columnHeaderID
            // 
            this.columnHeaderID.Text = "ID";
            this.columnHeaderID.Width = 100;
            // 
            // columnHeaderLabel
            // 
            this.columnHeaderLabel.Text = "Label";
            this.columnHeaderLabel.Width = 120;
            // 
            // columnHeaderFirmVer
            // 
            this.columnHeaderFirmVer.Text = "Firmware Version";
            this.columnHeaderFirmVer.Width = 110;
            // 
            // columnHeaderStatus
            // 
            this.columnHeaderStatus.Text = "Status";
            this.columnHeaderStatus.Width = 100;
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(760, 400);
            this.Controls.Add(this.m_listViewDevice);
            this.Controls.Add(this.m_buttonUpdate);
            this.Controls.Add(this.m_buttonSearch);
            this.Controls.Add(this.m_listViewVersion);
            this.Controls.Add(this.m_textBoxFile);
            this.Controls.Add(this.m_buttonFile);
            this.Controls.Add(this.m_textBoxNetwork);
            this.Controls.Add(this.m_buttonNetwork);
            this.Name = "MainForm";
            this.Text = "VXL1-16P Firmware Updater";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
