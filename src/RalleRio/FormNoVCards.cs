/*
 * Dialog shown when the contacts folder is empty, offering four radio choices for how
 * synchronization should continue. Clicking OK copies the checked choice into the public Action
 * field, sets DialogResult to OK and closes the form, so the caller reads Action after the dialog
 * returns.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace RalleRio
{
    public class FormNoVCards : Form
    {
        IContainer components;
        private Label lblNoVCardsHead;
        private RadioButton rdbGetFromServer;
        private RadioButton rdbDeleteOnServer;
        private RadioButton rdbTryAgain;
        private Button btnOK;
        private RadioButton rdbAbortSync;
        public NoVCardsAction Action;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        void InitializeComponent()
        {
            this.lblNoVCardsHead = new System.Windows.Forms.Label();
            this.rdbGetFromServer = new System.Windows.Forms.RadioButton();
            this.rdbDeleteOnServer = new System.Windows.Forms.RadioButton();
            this.rdbTryAgain = new System.Windows.Forms.RadioButton();
            this.btnOK = new System.Windows.Forms.Button();
            this.rdbAbortSync = new System.Windows.Forms.RadioButton();
            this.SuspendLayout();
            // 
            // lblNoVCardsHead
            // 
            this.lblNoVCardsHead.AutoSize = true;
            this.lblNoVCardsHead.Location = new System.Drawing.Point(13, 17);
            this.lblNoVCardsHead.Name = "lblNoVCardsHead";
            this.lblNoVCardsHead.Size = new System.Drawing.Size(111, 13);
            this.lblNoVCardsHead.TabIndex = 0;
            this.lblNoVCardsHead.Text = "Contacts folder is empty !";
            // 
            // rdbGetFromServer
            // 
            this.rdbGetFromServer.AutoSize = true;
            this.rdbGetFromServer.Location = new System.Drawing.Point(16, 58);
            this.rdbGetFromServer.Name = "rdbGetFromServer";
            this.rdbGetFromServer.Size = new System.Drawing.Size(159, 17);
            this.rdbGetFromServer.TabIndex = 1;
            this.rdbGetFromServer.TabStop = true;
            this.rdbGetFromServer.Text = "&Get contacts from the server";
            this.rdbGetFromServer.UseVisualStyleBackColor = true;
            // 
            // rdbDeleteOnServer
            // 
            this.rdbDeleteOnServer.AutoSize = true;
            this.rdbDeleteOnServer.Location = new System.Drawing.Point(16, 85);
            this.rdbDeleteOnServer.Name = "rdbDeleteOnServer";
            this.rdbDeleteOnServer.Size = new System.Drawing.Size(178, 17);
            this.rdbDeleteOnServer.TabIndex = 2;
            this.rdbDeleteOnServer.TabStop = true;
            this.rdbDeleteOnServer.Text = "&Delete all contacts on the server";
            this.rdbDeleteOnServer.UseVisualStyleBackColor = true;
            // 
            // rdbTryAgain
            // 
            this.rdbTryAgain.AutoSize = true;
            this.rdbTryAgain.Location = new System.Drawing.Point(16, 112);
            this.rdbTryAgain.Name = "rdbTryAgain";
            this.rdbTryAgain.Size = new System.Drawing.Size(69, 17);
            this.rdbTryAgain.TabIndex = 3;
            this.rdbTryAgain.TabStop = true;
            this.rdbTryAgain.Text = "&Try again";
            this.rdbTryAgain.UseVisualStyleBackColor = true;
            // 
            // btnOK
            // 
            this.btnOK.Location = new System.Drawing.Point(104, 186);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(75, 23);
            this.btnOK.TabIndex = 5;
            this.btnOK.Text = "OK";
            this.btnOK.UseVisualStyleBackColor = true;
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            // 
            // rdbAbortSync
            // 
            this.rdbAbortSync.AutoSize = true;
            this.rdbAbortSync.Location = new System.Drawing.Point(16, 139);
            this.rdbAbortSync.Name = "rdbAbortSync";
            this.rdbAbortSync.Size = new System.Drawing.Size(126, 17);
            this.rdbAbortSync.TabIndex = 4;
            this.rdbAbortSync.TabStop = true;
            this.rdbAbortSync.Text = "&Abort synchronization";
            this.rdbAbortSync.UseVisualStyleBackColor = true;
            // 
            // FormNoVCards
            // 
            this.AcceptButton = this.btnOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(289, 231);
            this.Controls.Add(this.rdbAbortSync);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.rdbTryAgain);
            this.Controls.Add(this.rdbDeleteOnServer);
            this.Controls.Add(this.rdbGetFromServer);
            this.Controls.Add(this.lblNoVCardsHead);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormNoVCards";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        public FormNoVCards()
        {
            InitializeComponent();
            this.Text = "BranoRa for Windows";
            Icon = Program.MainIcon;
        }

        void btnOK_Click(object sender, EventArgs e)
        {
            // If no radio button is checked, Action keeps its previous value, which is the enum's
            // default on a fresh form.
            if (rdbGetFromServer.Checked) { Action = NoVCardsAction.GetFromServer ;}
            if (rdbDeleteOnServer.Checked) { Action = NoVCardsAction.DeleteOnServer; }
            if (rdbTryAgain.Checked) { Action = NoVCardsAction.TryAgain; }
            if (rdbAbortSync.Checked) { Action = NoVCardsAction.AbortSync; }
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
