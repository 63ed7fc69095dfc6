/*
 * A modal dialog that asks which way contacts synchronize; OK stores the checked radio button's
 * choice in Direction and closes with DialogResult.OK, while Cancel closes with
 * DialogResult.Cancel.
 */
using System;
using System.Windows.Forms;



namespace RalleRio
{
    public partial class FormDirection : Form
    {
        public SyncDirection Direction;

        public FormDirection()
        {
            InitializeComponent();
            Text = "BranoRa for Windows";
            Icon = Program.MainIcon;
        }


        private void btnOK_Click(object sender, EventArgs e)
        {
            // With no radio button checked, Direction keeps whatever value it already had.
            if (rdbFromClient.Checked) Direction = SyncDirection.fromclient;
            if (rdbFromServer.Checked) Direction = SyncDirection.fromserver;
            if (rdbTwoWay.Checked) Direction = SyncDirection.twoway;
            DialogResult = DialogResult.OK;
            this.Close();
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

    }
}
