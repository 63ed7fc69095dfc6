/*
 * Options dialog that copies the shared Program.Config into its controls on Load. On OK it writes
 * the controls back, saves the config, adds or removes a per-user Run registry value, and may
 * offer to move contact files to a changed contacts folder. Cancel and the close box leave the
 * config as Load left it, though on Windows 98 Load itself has already set ResultMessageBox to
 * true. Every way of closing clears Program.OptionsForm. DeleteRunAtStartup is static and needs no
 * instance.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Drawing;
using RalleRio.Contact;
using Label = System.Windows.Forms.Label;

namespace RalleRio
{
    public class FormOptions : Form
    {
        /// <summary>
        /// Per-user Run key under HKEY_CURRENT_USER; Load, OK and DeleteRunAtStartup all read or
        /// write the value named by startupAppName inside it.
        /// </summary>
        private const string startupKey = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run";
        private const string startupAppName = "RalleRio";

        private System.ComponentModel.IContainer components;
        private TextBox txtUsername;
        private Label lblUsername;
        private Label lblPassword;
        private TextBox txtPassword;
        private Button btnOK;
        private Button btnCancel;
        private CheckBox chkStartup;
        private CheckBox chkSyncStartup;
        private CheckBox chkResultMessageBox;
        private RadioButton rdbProxy0;
        private RadioButton rdbProxy1;
        private RadioButton rdbProxy2;
        private TextBox txtProxyServer;
        private GroupBox pnlProxy;
        private GroupBox pnlFormat;
        private RadioButton rdbWinContact;
        private RadioButton rdbVCard;
        private Label lblVCardVersion;
        private ComboBox ddlVCardVersion;
        private Button btnVCardFolderBrowser;
        private TextBox txtVCardFolder;
        private Label lblVCardFolder;
        private CheckBox chkEnableHTTPS;

        public FormOptions()
        {
            InitializeComponent();

            this.Text = "BranoRa for Windows";

			this.Icon = Program.MainIcon;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds and places every control and wires the Click, Load and FormClosed handlers;
        /// layout is suspended while children are added and resumed once at the end.
        /// </summary>
        private void InitializeComponent()
        {
            this.txtUsername = new TextBox();
            this.lblUsername = new Label();
            this.lblPassword = new Label();
            this.txtPassword = new TextBox();
            this.btnOK = new Button();
            this.btnCancel = new Button();
            this.chkStartup = new CheckBox();
            this.chkSyncStartup = new CheckBox();
            this.chkResultMessageBox = new CheckBox();
            this.rdbProxy0 = new RadioButton();
            this.rdbProxy1 = new RadioButton();
            this.rdbProxy2 = new RadioButton();
            this.txtProxyServer = new TextBox();
            this.pnlProxy = new GroupBox();
            this.pnlFormat = new GroupBox();
            this.rdbWinContact = new RadioButton();
            this.rdbVCard = new RadioButton();
            this.lblVCardVersion = new Label();
            this.ddlVCardVersion = new ComboBox();
            this.btnVCardFolderBrowser = new Button();
            this.txtVCardFolder = new TextBox();
            this.lblVCardFolder = new Label();
            this.chkEnableHTTPS = new CheckBox();
            this.pnlProxy.SuspendLayout();
            this.pnlFormat.SuspendLayout();
            this.SuspendLayout();
            // 
            // txtUsername
            // 
            this.txtUsername.Location = new Point(102, 107);
            this.txtUsername.Name = "txtUsername";
            this.txtUsername.Size = new Size(126, 20);
            this.txtUsername.TabIndex = 5;
            // 
            // lblUsername
            // 
            this.lblUsername.AutoSize = true;
            this.lblUsername.Location = new Point(12, 110);
            this.lblUsername.Name = "lblUsername";
            this.lblUsername.Size = new Size(58, 13);
            this.lblUsername.TabIndex = 4;
            this.lblUsername.Text = "&Username:";
            // 
            // lblPassword
            // 
            this.lblPassword.AutoSize = true;
            this.lblPassword.Location = new Point(12, 136);
            this.lblPassword.Name = "lblPassword";
            this.lblPassword.Size = new Size(56, 13);
            this.lblPassword.TabIndex = 6;
            this.lblPassword.Text = "&Password:";
            // 
            // txtPassword
            // 
            this.txtPassword.Location = new Point(102, 133);
            this.txtPassword.Name = "txtPassword";
            this.txtPassword.Size = new Size(126, 20);
            this.txtPassword.TabIndex = 7;
            this.txtPassword.UseSystemPasswordChar = true;
            // 
            // btnOK
            // 
            this.btnOK.Location = new Point(70, 405);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new Size(84, 23);
            this.btnOK.TabIndex = 13;
            this.btnOK.Text = "OK";
            this.btnOK.UseVisualStyleBackColor = true;
            this.btnOK.Click += new EventHandler(this.btnOK_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = DialogResult.Cancel;
            this.btnCancel.Location = new Point(199, 405);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(84, 23);
            this.btnCancel.TabIndex = 14;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new EventHandler(this.btnCancel_Click);
            // 
            // chkStartup
            // 
            this.chkStartup.AutoSize = true;
            this.chkStartup.Location = new Point(15, 11);
            this.chkStartup.Name = "chkStartup";
            this.chkStartup.Size = new Size(140, 17);
            this.chkStartup.TabIndex = 0;
            this.chkStartup.Text = "&Run at Windows startup";
            this.chkStartup.UseVisualStyleBackColor = true;
            // 
            // chkSyncStartup
            // 
            this.chkSyncStartup.AutoSize = true;
            this.chkSyncStartup.Location = new Point(15, 34);
            this.chkSyncStartup.Name = "chkSyncStartup";
            this.chkSyncStartup.Size = new Size(213, 17);
            this.chkSyncStartup.TabIndex = 1;
            this.chkSyncStartup.Text = "&Synchronize when the application starts";
            this.chkSyncStartup.UseVisualStyleBackColor = true;
            // 
            // chkResultMessageBox
            // 
            this.chkResultMessageBox.AutoSize = true;
            this.chkResultMessageBox.Location = new Point(15, 57);
            this.chkResultMessageBox.Name = "chkResultMessageBox";
            this.chkResultMessageBox.Size = new Size(257, 17);
            this.chkResultMessageBox.TabIndex = 2;
            this.chkResultMessageBox.Text = "Show &message box after synchronization finished";
            this.chkResultMessageBox.UseVisualStyleBackColor = true;
            // 
            // rdbProxy0
            // 
            this.rdbProxy0.AutoSize = true;
            this.rdbProxy0.Location = new Point(12, 23);
            this.rdbProxy0.Name = "rdbProxy0";
            this.rdbProxy0.Size = new Size(65, 17);
            this.rdbProxy0.TabIndex = 0;
            this.rdbProxy0.TabStop = true;
            this.rdbProxy0.Text = "&no proxy";
            this.rdbProxy0.UseVisualStyleBackColor = true;
            // 
            // rdbProxy1
            // 
            this.rdbProxy1.AutoSize = true;
            this.rdbProxy1.Location = new Point(12, 46);
            this.rdbProxy1.Name = "rdbProxy1";
            this.rdbProxy1.Size = new Size(210, 17);
            this.rdbProxy1.TabIndex = 1;
            this.rdbProxy1.TabStop = true;
            this.rdbProxy1.Text = "use the same proxy as &Internet Explorer";
            this.rdbProxy1.UseVisualStyleBackColor = true;
            // 
            // rdbProxy2
            // 
            this.rdbProxy2.AutoSize = true;
            this.rdbProxy2.Location = new Point(12, 69);
            this.rdbProxy2.Name = "rdbProxy2";
            this.rdbProxy2.Size = new Size(85, 17);
            this.rdbProxy2.TabIndex = 2;
            this.rdbProxy2.TabStop = true;
            this.rdbProxy2.Text = "pro&xy server:";
            this.rdbProxy2.UseVisualStyleBackColor = true;
            // 
            // txtProxyServer
            // 
            this.txtProxyServer.Location = new Point(117, 69);
            this.txtProxyServer.Name = "txtProxyServer";
            this.txtProxyServer.Size = new Size(222, 20);
            this.txtProxyServer.TabIndex = 3;
            // 
            // pnlProxy
            // 
            this.pnlProxy.Controls.Add(this.txtProxyServer);
            this.pnlProxy.Controls.Add(this.rdbProxy2);
            this.pnlProxy.Controls.Add(this.rdbProxy1);
            this.pnlProxy.Controls.Add(this.rdbProxy0);
            this.pnlProxy.Location = new Point(15, 296);
            this.pnlProxy.Name = "pnlProxy";
            this.pnlProxy.Size = new Size(352, 99);
            this.pnlProxy.TabIndex = 12;
            this.pnlProxy.TabStop = false;
            this.pnlProxy.Text = "Proxy";
            // 
            // pnlFormat
            // 
            this.pnlFormat.Controls.Add(this.rdbWinContact);
            this.pnlFormat.Controls.Add(this.rdbVCard);
            this.pnlFormat.Controls.Add(this.lblVCardVersion);
            this.pnlFormat.Controls.Add(this.ddlVCardVersion);
            this.pnlFormat.Location = new Point(15, 207);
            this.pnlFormat.Name = "pnlFormat";
            this.pnlFormat.Size = new Size(352, 77);
            this.pnlFormat.TabIndex = 11;
            this.pnlFormat.TabStop = false;
            this.pnlFormat.Text = "File format";
            // 
            // rdbWinContact
            // 
            this.rdbWinContact.AutoSize = true;
            this.rdbWinContact.Location = new Point(12, 53);
            this.rdbWinContact.Name = "rdbWinContact";
            this.rdbWinContact.Size = new Size(109, 17);
            this.rdbWinContact.TabIndex = 3;
            this.rdbWinContact.TabStop = true;
            this.rdbWinContact.Text = "&Windows Contact";
            this.rdbWinContact.UseVisualStyleBackColor = true;
            // 
            // rdbVCard
            // 
            this.rdbVCard.AutoSize = true;
            this.rdbVCard.Location = new Point(12, 29);
            this.rdbVCard.Name = "rdbVCard";
            this.rdbVCard.Size = new Size(53, 17);
            this.rdbVCard.TabIndex = 0;
            this.rdbVCard.TabStop = true;
            this.rdbVCard.Text = "v&Card";
            this.rdbVCard.UseVisualStyleBackColor = true;
            // 
            // lblVCardVersion
            // 
            this.lblVCardVersion.AutoSize = true;
            this.lblVCardVersion.Location = new Point(147, 31);
            this.lblVCardVersion.Name = "lblVCardVersion";
            this.lblVCardVersion.Size = new Size(75, 13);
            this.lblVCardVersion.TabIndex = 1;
            this.lblVCardVersion.Text = "vCard &version:";
            // 
            // ddlVCardVersion
            // 
            this.ddlVCardVersion.DropDownStyle = ComboBoxStyle.DropDownList;
            this.ddlVCardVersion.FormattingEnabled = true;
            this.ddlVCardVersion.Items.AddRange(new object[] { "2.1", "3.0" });
            this.ddlVCardVersion.Location = new Point(232, 28);
            this.ddlVCardVersion.Name = "ddlVCardVersion";
            this.ddlVCardVersion.Size = new Size(68, 21);
            this.ddlVCardVersion.TabIndex = 2;
            // 
            // btnVCardFolderBrowser
            // 
            this.btnVCardFolderBrowser.Location = new Point(338, 162);
            this.btnVCardFolderBrowser.Name = "btnVCardFolderBrowser";
            this.btnVCardFolderBrowser.Size = new Size(29, 23);
            this.btnVCardFolderBrowser.TabIndex = 10;
            this.btnVCardFolderBrowser.Text = "...";
            this.btnVCardFolderBrowser.UseVisualStyleBackColor = true;
            this.btnVCardFolderBrowser.Click += new EventHandler(this.btnVCardFolderBrowser_Click);
            // 
            // txtVCardFolder
            // 
            this.txtVCardFolder.Location = new Point(102, 165);
            this.txtVCardFolder.Name = "txtVCardFolder";
            this.txtVCardFolder.Size = new Size(230, 20);
            this.txtVCardFolder.TabIndex = 9;
            // 
            // lblVCardFolder
            // 
            this.lblVCardFolder.AutoSize = true;
            this.lblVCardFolder.Location = new Point(12, 168);
            this.lblVCardFolder.Name = "lblVCardFolder";
            this.lblVCardFolder.Size = new Size(81, 13);
            this.lblVCardFolder.TabIndex = 8;
            this.lblVCardFolder.Text = "Contacts &folder:";
            // 
            // chkEnableHTTPS
            // 
            this.chkEnableHTTPS.AutoSize = true;
            this.chkEnableHTTPS.Location = new Point(15, 80);
            this.chkEnableHTTPS.Name = "chkEnableHTTPS";
            this.chkEnableHTTPS.Size = new Size(201, 17);
            this.chkEnableHTTPS.TabIndex = 3;
            this.chkEnableHTTPS.Text = "Use &HTTPS protocol (recommended)";
            this.chkEnableHTTPS.UseVisualStyleBackColor = true;
            // 
            // FormOptions
            // 
            this.AcceptButton = this.btnOK;
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new Size(379, 437);
            this.Controls.Add(this.chkEnableHTTPS);
            this.Controls.Add(this.btnVCardFolderBrowser);
            this.Controls.Add(this.txtVCardFolder);
            this.Controls.Add(this.lblVCardFolder);
            this.Controls.Add(this.pnlFormat);
            this.Controls.Add(this.pnlProxy);
            this.Controls.Add(this.chkResultMessageBox);
            this.Controls.Add(this.chkSyncStartup);
            this.Controls.Add(this.chkStartup);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.txtPassword);
            this.Controls.Add(this.lblPassword);
            this.Controls.Add(this.lblUsername);
            this.Controls.Add(this.txtUsername);
            this.FormBorderStyle = FormBorderStyle.Fixed3D;
            this.MaximizeBox = false;
            this.Name = "FormOptions";
            this.FormClosed += new FormClosedEventHandler(this.FormOptions_FormClosed);
            this.Load += new EventHandler(this.FormOptions_Load);
            this.pnlProxy.ResumeLayout(false);
            this.pnlProxy.PerformLayout();
            this.pnlFormat.ResumeLayout(false);
            this.pnlFormat.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private void FormOptions_Load(object sender, EventArgs e)
        {
            Config c = Program.Config;

            chkSyncStartup.Checked = c.SyncStartup;

            // On Windows 98 the result message box is forced on in the shared config and its
            // checkbox is hidden, so OK can only save true for it there.
            if (Utils.IsWin98())
            {
                c.ResultMessageBox = true;

                chkResultMessageBox.Visible = false;
            }

            chkResultMessageBox.Checked = c.ResultMessageBox;
            chkEnableHTTPS.Checked = c.EnableHTTPS;
            txtUsername.Text = c.UserName;
            txtPassword.Text = c.Password;
            txtVCardFolder.Text = c.VCardFolder;

            // The list holds "2.1" at index 0 and "3.0" at index 1; any stored version of 3 or
            // more shows "3.0", anything lower shows "2.1". Setting Text selects the matching
            // item, which OK turns back into a number.
            ddlVCardVersion.Text = (c.vCardVersion >= 3 ? "3.0" : "2.1");

            if (string.IsNullOrEmpty(txtVCardFolder.Text))
            {
                //Set default contacts folder
                txtVCardFolder.Text = Utils.GetKnownFolderPath(new Guid("56784854-C6CB-462B-8169-88E350ACB882"));
            }

            if (c.FileFormat == ContactsFileFormat.WinContact)
            {
                rdbWinContact.Checked = true;
            }
            else
            {
                rdbVCard.Checked = true;
            }

            //UseProxy = 0 - no proxy, 1 - use the same proxy as IE, 2 - use proxy server
            switch (c.UseProxy)
            {
                case 0:
                    rdbProxy0.Checked = true;
                    break;

                case 1:
                    rdbProxy1.Checked = true;
                    break;

                case 2:
                    rdbProxy2.Checked = true;
                    break;
            }

            txtProxyServer.Text = c.ProxyServer;

            //Check "Run at startup" checkbox
            using (var rkApp = Registry.CurrentUser.OpenSubKey(startupKey))
                chkStartup.Checked = rkApp != null && rkApp.GetValue(startupAppName) != null;
        }

        private void FormOptions_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Runs after OK, Cancel or the window's close box, since all three close the form.
            Program.OptionsForm = null;
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        public static void DeleteRunAtStartup()
        {
            using (var rkApp = Registry.CurrentUser.OpenSubKey(startupKey, true))
            {
                if (rkApp != null)
                {
                    // Passing false means a missing value is not an error, so this is safe to call
                    // when the entry was never made.
                    rkApp.DeleteValue(startupAppName, false);
                }
            }
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            Config c = Program.Config;

            // Captured before VCardFolder is overwritten below; the move step compares against it.
            string oldContactsFolder = c.VCardFolder;

            //Save settings
            c.SyncStartup = chkSyncStartup.Checked;
            c.ResultMessageBox = chkResultMessageBox.Checked;
            c.EnableHTTPS = chkEnableHTTPS.Checked;
            c.UserName = txtUsername.Text;
            c.Password = txtPassword.Text;
            c.VCardFolder = txtVCardFolder.Text;
            // Index 0 ("2.1") gives 2 and index 1 ("3.0") gives 3, which Load maps back to the
            // same item.
            c.vCardVersion = (byte)(ddlVCardVersion.SelectedIndex + 2);

            // The two format radios share one group box, so at most one is checked; if neither is,
            // FileFormat keeps its old value.
            if (rdbVCard.Checked)
            {
                c.FileFormat = ContactsFileFormat.vCard;
            }

            if (rdbWinContact.Checked)
            {
                c.FileFormat = ContactsFileFormat.WinContact;
            }

            //UseProxy = 0 - no proxy, 1 - use the same proxy as IE, 2 - use proxy server
            if (rdbProxy0.Checked)
            {
                c.UseProxy = 0;
            }

            if (rdbProxy1.Checked)
            {
                c.UseProxy = 1;
            }

            if (rdbProxy2.Checked)
            {
                c.UseProxy = 2;
            }

            c.ProxyServer = txtProxyServer.Text;

            //Save settings to file
            c.Save();

            //Run at Windows startup
            if (chkStartup.Checked)
            {
                using (var rkApp = Registry.CurrentUser.CreateSubKey(startupKey))
                    rkApp.SetValue(startupAppName, "\"" + Application.ExecutablePath + "\"" + " -startup");
            }
            else
            {
                DeleteRunAtStartup();
            }

            try
            {
                //Move contacts from old folder to new folder
                if (oldContactsFolder != c.VCardFolder && !string.IsNullOrEmpty(oldContactsFolder))
                {
                    if (c.FileUtils.FolderExists(c.VCardFolder))
                    {
                        IList<FileItem> oldContacts = c.FileUtils.GetContacts(oldContactsFolder);

                        if (oldContacts.Count > 0 && MessageBox.Show("Contacts folder has been changed.\r\nDo you want to move all contacts from old folder to new folder ?",
                            "BranoRa for Windows", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                        {
                            int errCount = 0;

                            //Move files
                            foreach (FileItem file in oldContacts)
                            {
                                try
                                {
                                    // Each file keeps its name in the new folder; a failed move,
                                    // such as one where the name already exists there, is only
                                    // counted, and the loop goes on with the rest.
                                    System.IO.File.Move(file.FullName, System.IO.Path.Combine(c.VCardFolder, file.FileName));
                                }
                                catch
                                {
                                    errCount++;
                                }
                            }

                            if (errCount > 0)
                            {
                                // Example: 1 failure gives "Could not move 1 file", 3 give "Could
                                // not move 3 files".
                                Program.ShowError("Could not move " + errCount + " file" + (errCount > 1 ? "s" : ""));
                            }
                        }
                    }
                }
            }
            catch
            { }

            Close();
        }

        private void btnVCardFolderBrowser_Click(object sender, EventArgs e)
        {
            // Opens at the folder currently typed in the box; the box changes only when the user
            // confirms with OK.
            var folderBrowser = new FolderBrowserDialog
            {
                SelectedPath = txtVCardFolder.Text,
                ShowNewFolderButton = true,
                Description = "Select folder for your contacts"
            };

            try
            {
                if (folderBrowser.ShowDialog() == DialogResult.OK)
                {
                    txtVCardFolder.Text = folderBrowser.SelectedPath;
                }
            }
            finally
            {
                folderBrowser.Dispose();
            }
        }
    }
}
