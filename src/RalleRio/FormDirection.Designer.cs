namespace RalleRio
{
    partial class FormDirection
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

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
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.lblSyncDir = new System.Windows.Forms.Label();
            this.rdbFromClient = new System.Windows.Forms.RadioButton();
            this.lblFromClient = new System.Windows.Forms.Label();
            this.rdbFromServer = new System.Windows.Forms.RadioButton();
            this.lblFromServer = new System.Windows.Forms.Label();
            this.rdbTwoWay = new System.Windows.Forms.RadioButton();
            this.lblTwoWay = new System.Windows.Forms.Label();
            this.btnOK = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lblSyncDir
            // 
            this.lblSyncDir.AutoSize = true;
            this.lblSyncDir.Location = new System.Drawing.Point(13, 13);
            this.lblSyncDir.Name = "lblSyncDir";
            this.lblSyncDir.Size = new System.Drawing.Size(139, 13);
            this.lblSyncDir.TabIndex = 0;
            this.lblSyncDir.Text = "Select synchronization type:";
            // 
            // rdbFromClient
            // 
            this.rdbFromClient.AutoSize = true;
            this.rdbFromClient.Location = new System.Drawing.Point(16, 42);
            this.rdbFromClient.Name = "rdbFromClient";
            this.rdbFromClient.Size = new System.Drawing.Size(126, 17);
            this.rdbFromClient.TabIndex = 1;
            this.rdbFromClient.TabStop = true;
            this.rdbFromClient.Text = "&This device -> Server";
            this.rdbFromClient.UseVisualStyleBackColor = true;
            // 
            // lblFromClient
            // 
            this.lblFromClient.AutoEllipsis = true;
            this.lblFromClient.AutoSize = true;
            this.lblFromClient.Location = new System.Drawing.Point(35, 66);
            this.lblFromClient.Name = "lblFromClient";
            this.lblFromClient.Size = new System.Drawing.Size(234, 26);
            this.lblFromClient.TabIndex = 2;
            this.lblFromClient.Text = "All contacts will be REMOVED on the SERVER.\r\nPut contacts from this computer to server.";
            // 
            // rdbFromServer
            // 
            this.rdbFromServer.AutoSize = true;
            this.rdbFromServer.Location = new System.Drawing.Point(16, 105);
            this.rdbFromServer.Name = "rdbFromServer";
            this.rdbFromServer.Size = new System.Drawing.Size(126, 17);
            this.rdbFromServer.TabIndex = 3;
            this.rdbFromServer.TabStop = true;
            this.rdbFromServer.Text = "&Server -> This device";
            this.rdbFromServer.UseVisualStyleBackColor = true;
            // 
            // lblFromServer
            // 
            this.lblFromServer.AutoSize = true;
            this.lblFromServer.Location = new System.Drawing.Point(35, 129);
            this.lblFromServer.Name = "lblFromServer";
            this.lblFromServer.Size = new System.Drawing.Size(198, 26);
            this.lblFromServer.TabIndex = 4;
            this.lblFromServer.Text = "All files in contacts folder will be DELETED.\r\nPut contacts from server to this device.";
            // 
            // rdbTwoWay
            // 
            this.rdbTwoWay.AutoSize = true;
            this.rdbTwoWay.Location = new System.Drawing.Point(16, 173);
            this.rdbTwoWay.Name = "rdbTwoWay";
            this.rdbTwoWay.Size = new System.Drawing.Size(90, 17);
            this.rdbTwoWay.TabIndex = 5;
            this.rdbTwoWay.TabStop = true;
            this.rdbTwoWay.Text = "&Combine both";
            this.rdbTwoWay.UseVisualStyleBackColor = true;
            // 
            // lblTwoWay
            // 
            this.lblTwoWay.AutoSize = true;
            this.lblTwoWay.Location = new System.Drawing.Point(35, 197);
            this.lblTwoWay.Name = "lblTwoWay";
            this.lblTwoWay.Size = new System.Drawing.Size(266, 39);
            this.lblTwoWay.TabIndex = 6;
            this.lblTwoWay.Text = "Combine contacts from the server and from this device.\r\nIf you have similar set of contacts on both sides,\r\ncontacts will be DUPLICATED !";
            // 
            // btnOK
            // 
            this.btnOK.Location = new System.Drawing.Point(72, 269);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(75, 23);
            this.btnOK.TabIndex = 7;
            this.btnOK.Text = "OK";
            this.btnOK.UseVisualStyleBackColor = true;
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(179, 269);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 8;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // FormDirection
            // 
            this.AcceptButton = this.btnOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(326, 304);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.lblTwoWay);
            this.Controls.Add(this.rdbTwoWay);
            this.Controls.Add(this.lblFromServer);
            this.Controls.Add(this.rdbFromServer);
            this.Controls.Add(this.lblFromClient);
            this.Controls.Add(this.rdbFromClient);
            this.Controls.Add(this.lblSyncDir);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormDirection";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Label lblSyncDir;
        private System.Windows.Forms.RadioButton rdbFromClient;
        private System.Windows.Forms.Label lblFromClient;
        private System.Windows.Forms.RadioButton rdbFromServer;
        private System.Windows.Forms.Label lblFromServer;
        private System.Windows.Forms.RadioButton rdbTwoWay;
        private System.Windows.Forms.Label lblTwoWay;
        private System.Windows.Forms.Button btnOK;
        private System.Windows.Forms.Button btnCancel;
    }
}
