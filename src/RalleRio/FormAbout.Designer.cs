namespace RalleRio
{
	partial class FormAbout
	{
		private System.ComponentModel.IContainer components = null;

		private System.Windows.Forms.Button btnOK;
		private System.Windows.Forms.Label lblTitle;
		private System.Windows.Forms.Label lblVersion;
		private System.Windows.Forms.LinkLabel lnkBranoRa;
		private System.Windows.Forms.LinkLabel lnkPrivovex;
		private System.Windows.Forms.PictureBox pictureBox1;
		private System.Windows.Forms.Label lblVersionNumber;

		#region Windows Form Designer generated code

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null)) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
            this.btnOK = new System.Windows.Forms.Button();
            this.lblTitle = new System.Windows.Forms.Label();
            this.lblVersion = new System.Windows.Forms.Label();
            this.lnkBranoRa = new System.Windows.Forms.LinkLabel();
            this.lnkPrivovex = new System.Windows.Forms.LinkLabel();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.lblVersionNumber = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // btnOK
            // 
            this.btnOK.Location = new System.Drawing.Point(93, 226);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(75, 23);
            this.btnOK.TabIndex = 0;
            this.btnOK.Text = "OK";
            this.btnOK.UseVisualStyleBackColor = true;
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            // 
            // lblTitle
            // 
            this.lblTitle.AutoSize = true;
            this.lblTitle.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.lblTitle.Location = new System.Drawing.Point(42, 96);
            this.lblTitle.Name = "lblTitle";
            this.lblTitle.Size = new System.Drawing.Size(0, 16);
            this.lblTitle.TabIndex = 1;
            this.lblTitle.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // lblVersion
            // 
            this.lblVersion.AutoSize = true;
            this.lblVersion.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.lblVersion.Location = new System.Drawing.Point(96, 124);
            this.lblVersion.Name = "lblVersion";
            this.lblVersion.Size = new System.Drawing.Size(48, 15);
            this.lblVersion.TabIndex = 2;
            this.lblVersion.Text = "Version";
            this.lblVersion.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // lnkBranoRa
            // 
            this.lnkBranoRa.AutoSize = true;
            this.lnkBranoRa.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.lnkBranoRa.Location = new System.Drawing.Point(68, 158);
            this.lnkBranoRa.Name = "lnkBranoRa";
            this.lnkBranoRa.Size = new System.Drawing.Size(124, 15);
            this.lnkBranoRa.TabIndex = 3;
            this.lnkBranoRa.TabStop = true;
            this.lnkBranoRa.Text = "www.product.example";
            this.lnkBranoRa.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lnkBranoRa_LinkClicked);
            // 
            // lnkPrivovex
            // 
            this.lnkPrivovex.AutoSize = true;
            this.lnkPrivovex.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.lnkPrivovex.Location = new System.Drawing.Point(76, 191);
            this.lnkPrivovex.Name = "lnkPrivovex";
            this.lnkPrivovex.Size = new System.Drawing.Size(108, 15);
            this.lnkPrivovex.TabIndex = 4;
            this.lnkPrivovex.TabStop = true;
            this.lnkPrivovex.Text = "www.vendor.example";
            this.lnkPrivovex.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lnkBranoRa_LinkClicked);
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = global::RalleRio.Properties.Resources.BranoRa;
            this.pictureBox1.Location = new System.Drawing.Point(0, 5);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(258, 73);
            this.pictureBox1.TabIndex = 5;
            this.pictureBox1.TabStop = false;
            // 
            // lblVersionNumber
            // 
            this.lblVersionNumber.AutoSize = true;
            this.lblVersionNumber.Location = new System.Drawing.Point(150, 126);
            this.lblVersionNumber.Name = "lblVersionNumber";
            this.lblVersionNumber.Size = new System.Drawing.Size(13, 13);
            this.lblVersionNumber.TabIndex = 6;
            this.lblVersionNumber.Text = "0";
            // 
            // FormAbout
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(260, 263);
            this.Controls.Add(this.lblVersionNumber);
            this.Controls.Add(this.pictureBox1);
            this.Controls.Add(this.lnkPrivovex);
            this.Controls.Add(this.lnkBranoRa);
            this.Controls.Add(this.lblVersion);
            this.Controls.Add(this.lblTitle);
            this.Controls.Add(this.btnOK);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormAbout";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "About";
            this.Load += new System.EventHandler(this.FormAbout_Load);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
		}

		#endregion
	}
}
