/*
 * Modal picker for the network interface used to find devices. On construction it fills a list
 * with one row for each non-loopback IPv4 address of every interface that is up, showing name,
 * address and mask. The OK button stays disabled until one row is selected. Clicking it copies
 * that row's name into SelectedNICName, and the button's DialogResult closes the dialog. A caller
 * can set SelectedNICName after construction to highlight the current choice.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows.Forms;

namespace VXL1_16P_FirmwareUpdater
{
    public class NetworkDialog : Form
    {
        private System.ComponentModel.IContainer components;
        private ListView m_listViewNetworkInterface;
        private Button m_buttonOK;
        private Button m_buttonCancel;
        private ColumnHeader columnHeader1;
        private ColumnHeader columnHeader2;
        private ColumnHeader columnHeader3;

        /// <summary>
        /// Holds the chosen or preset interface name. It is empty until one is set, and it keeps a
        /// preset value even when no row matches it.
        /// </summary>
        private string m_selectedNicName = "";

        public NetworkDialog()
        {
            this.InitializeComponent();
            this.SetupNicList();
        }

        public string SelectedNICName
        {
            get
            {
                return this.m_selectedNicName;
            }
            set
            {
                this.m_selectedNicName = value;
                // Selects the first row whose name matches. An interface with several IPv4
                // addresses has several rows with the same name, and only the first of them is
                // selected. The rows already exist because the constructor fills them.
                foreach (var item in this.m_listViewNetworkInterface.Items)
                {
                    ListViewItem lvi = item as ListViewItem;
                    if (lvi != null)
                    {
                        if (this.m_selectedNicName == lvi.Text)
                        {
                            lvi.Selected = true;
                            break;
                        }
                    }
                }
            }
        }

        private void SetupNicList()
        {
            NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();

            foreach (NetworkInterface nic in nics)
            {
                if (nic.OperationalStatus == OperationalStatus.Up)
                {
                    // Each qualifying address becomes its own row, so the Name column can repeat.
                    foreach (UnicastIPAddressInformation uipi in nic.GetIPProperties().UnicastAddresses)
                    {
                        if ((uipi.Address.AddressFamily == AddressFamily.InterNetwork)
                            && (IPAddress.IsLoopback(uipi.Address) == false))
                        {
                            ListViewItem lvi = new ListViewItem();
                            lvi.Text = nic.Name;
                            lvi.SubItems.Add(uipi.Address.ToString());
                            lvi.SubItems.Add(uipi.IPv4Mask.ToString());
                            this.m_listViewNetworkInterface.Items.Add(lvi);
                        }
                    }
                }
            }
        }

        private void ButtonOK_Click(object sender, EventArgs e)
        {
            // Reads the name only when exactly one row is selected, the same condition that
            // enables the button.
            if (this.m_listViewNetworkInterface.SelectedItems.Count == 1)
            {
                this.m_selectedNicName = this.m_listViewNetworkInterface.SelectedItems[0].Text;
            }
        }

        private void ListViewNetworkInterface_SelectedIndexChanged(object sender, EventArgs e)
        {
            // MultiSelect is off, so this is true whenever any row is selected.
            this.m_buttonOK.Enabled = (this.m_listViewNetworkInterface.SelectedItems.Count == 1);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.m_listViewNetworkInterface = new System.Windows.Forms.ListView();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
            this.m_buttonOK = new System.Windows.Forms.Button();
            this.m_buttonCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // m_listViewNetworkInterface
            // 
            this.m_listViewNetworkInterface.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.m_listViewNetworkInterface.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1,
            this.columnHeader2,
            this.columnHeader3});
            this.m_listViewNetworkInterface.FullRowSelect = true;
            this.m_listViewNetworkInterface.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.m_listViewNetworkInterface.HideSelection = false;
            this.m_listViewNetworkInterface.Location = new System.Drawing.Point(12, 12);
            this.m_listViewNetworkInterface.MultiSelect = false;
            this.m_listViewNetworkInterface.Name = "m_listViewNetworkInterface";
            this.m_listViewNetworkInterface.Size = new System.Drawing.Size(498, 155);
            this.m_listViewNetworkInterface.TabIndex = 0;
            this.m_listViewNetworkInterface.UseCompatibleStateImageBehavior = false;
            this.m_listViewNetworkInterface.View = System.Windows.Forms.View.Details;
            this.m_listViewNetworkInterface.SelectedIndexChanged += new System.EventHandler(this.ListViewNetworkInterface_SelectedIndexChanged);
            // 
            // columnHeader1
            // 
            this.columnHeader1.Text = "Name";
            this.columnHeader1.Width = 120;
            // 
            // columnHeader2
            // 
            this.columnHeader2.Text = "IP Address";
            this.columnHeader2.Width = 120;
            // 
            // columnHeader3
            // 
            this.columnHeader3.Text = "Subnet Mask";
            this.columnHeader3.Width = 120;
            // 
            // m_buttonOK
            // 
            this.m_buttonOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.m_buttonOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.m_buttonOK.Enabled = false;
            this.m_buttonOK.Location = new System.Drawing.Point(354, 173);
            this.m_buttonOK.Name = "m_buttonOK";
            this.m_buttonOK.Size = new System.Drawing.Size(75, 23);
            this.m_buttonOK.TabIndex = 1;
            this.m_buttonOK.Text = "OK";
            this.m_buttonOK.UseVisualStyleBackColor = true;
            this.m_buttonOK.Click += new System.EventHandler(this.ButtonOK_Click);
            // 
            // m_buttonCancel
            // 
            this.m_buttonCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.m_buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.m_buttonCancel.Location = new System.Drawing.Point(435, 173);
            this.m_buttonCancel.Name = "m_buttonCancel";
            this.m_buttonCancel.Size = new System.Drawing.Size(75, 23);
            this.m_buttonCancel.TabIndex = 2;
            this.m_buttonCancel.Text = "Cancel";
            this.m_buttonCancel.UseVisualStyleBackColor = true;
            // 
            // NetworkDialog
            // 
            this.AcceptButton = this.m_buttonOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.m_buttonCancel;
            this.ClientSize = new System.Drawing.Size(522, 208);
            this.Controls.Add(this.m_buttonCancel);
            this.Controls.Add(this.m_buttonOK);
            this.Controls.Add(this.m_listViewNetworkInterface);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "NetworkDialog";
            this.ShowIcon = false;
            this.Text = "Select Network Interface Card";
            this.ResumeLayout(false);
        }
    }
}
