/*
 * Fills the about dialog's title and icon when built and its trimmed version on load; OK closes
 * it.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace RalleRio
{

	public partial class FormAbout : System.Windows.Forms.Form 
	{	
		public FormAbout() {
			InitializeComponent();
			lblTitle.Text = "BranoRa for Windows";
			this.Icon = Program.MainIcon;
		}
		
		private void FormAbout_Load(object sender, EventArgs e) {
			lblVersionNumber.Text = Utils.TrimMinorVersion(Application.ProductVersion);
		}

		private void btnOK_Click(object sender, EventArgs e) {
			Close();
		}

		private void lnkBranoRa_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e) {
			// Both link labels share this handler, so each opens the text it displays.
			Process.Start((sender as LinkLabel).Text);
		}
	}

}
