/*
 * A fixed-size dialog asking for the proxy's user name and password. The constructor fills in the
 * proxy and the realm taken from the authentication header. After it closes, the caller reads
 * UserName and Password straight from the two text boxes. OK and Cancel set the dialog result and
 * are bound to Enter and Esc.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace RalleRio.UI
{
    /// <summary>
    /// Asks for the user name and password the proxy wants, showing the proxy host and the realm
    /// of its Proxy-Authenticate header.
    /// </summary>
    public class FormCredentials : Form
    {
        private Label lblHead;
        private Label lblServer;
        private Label lblRealm;
        private Label lblUserName;
        private TextBox txtUserName;
        private Label lblPassword;
        private TextBox txtPassword;
        private Button btnOK;
        private Button btnCancel;

        public string UserName { get { return txtUserName.Text; } }

        public string Password { get { return txtPassword.Text; } }

        void InitializeComponent()
        {
            this.lblHead = new System.Windows.Forms.Label();
            this.lblServer = new System.Windows.Forms.Label();
            this.lblRealm = new System.Windows.Forms.Label();
            this.lblUserName = new System.Windows.Forms.Label();
            this.txtUserName = new System.Windows.Forms.TextBox();
            this.lblPassword = new System.Windows.Forms.Label();
            this.txtPassword = new System.Windows.Forms.TextBox();
            this.btnOK = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lblHead
            // 
            this.lblHead.AutoSize = true;
            this.lblHead.Location = new System.Drawing.Point(13, 13);
            this.lblHead.Name = "lblHead";
            this.lblHead.TabIndex = 0;
            this.lblHead.Text = "The proxy server requires a user name and password.";
            // 
            // lblServer
            // 
            this.lblServer.AutoSize = true;
            this.lblServer.Location = new System.Drawing.Point(13, 38);
            this.lblServer.Name = "lblServer";
            this.lblServer.TabIndex = 1;
            // 
            // lblRealm
            // 
            this.lblRealm.AutoSize = true;
            this.lblRealm.Location = new System.Drawing.Point(13, 58);
            this.lblRealm.Name = "lblRealm";
            this.lblRealm.TabIndex = 2;
            // 
            // lblUserName
            // 
            this.lblUserName.AutoSize = true;
            this.lblUserName.Location = new System.Drawing.Point(13, 89);
            this.lblUserName.Name = "lblUserName";
            this.lblUserName.TabIndex = 3;
            this.lblUserName.Text = "&User name:";
            // 
            // txtUserName
            // 
            this.txtUserName.Location = new System.Drawing.Point(100, 86);
            this.txtUserName.Name = "txtUserName";
            this.txtUserName.Size = new System.Drawing.Size(180, 20);
            this.txtUserName.TabIndex = 4;
            // 
            // lblPassword
            // 
            this.lblPassword.AutoSize = true;
            this.lblPassword.Location = new System.Drawing.Point(13, 115);
            this.lblPassword.Name = "lblPassword";
            this.lblPassword.TabIndex = 5;
            this.lblPassword.Text = "&Password:";
            // 
            // txtPassword
            // 
            this.txtPassword.Location = new System.Drawing.Point(100, 112);
            this.txtPassword.Name = "txtPassword";
            this.txtPassword.Size = new System.Drawing.Size(180, 20);
            this.txtPassword.TabIndex = 6;
            this.txtPassword.UseSystemPasswordChar = true;
            // 
            // btnOK
            // 
            this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOK.Location = new System.Drawing.Point(72, 150);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(75, 23);
            this.btnOK.TabIndex = 7;
            this.btnOK.Text = "OK";
            this.btnOK.UseVisualStyleBackColor = true;
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(160, 150);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 8;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            // 
            // FormCredentials
            // 
            this.AcceptButton = this.btnOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(300, 190);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.txtPassword);
            this.Controls.Add(this.lblPassword);
            this.Controls.Add(this.txtUserName);
            this.Controls.Add(this.lblUserName);
            this.Controls.Add(this.lblRealm);
            this.Controls.Add(this.lblServer);
            this.Controls.Add(this.lblHead);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormCredentials";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        public FormCredentials(string server, string authHeader, bool https)
        {
            InitializeComponent();
            this.Text = "BranoRa for Windows";
            Icon = Program.MainIcon;
            lblServer.Text = "Proxy: " + server;
            // A null header is searched as empty. With no realm="..." match, Groups[1].Value is
            // empty and the label reads just "Realm: ".
            Match realm = Regex.Match(authHeader ?? "", "realm=\"([^\"]*)\"", RegexOptions.IgnoreCase);
            lblRealm.Text = "Realm: " + realm.Groups[1].Value;
        }
    }
}
