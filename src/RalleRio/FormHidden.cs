/*
 * Runs a minimized 1-by-1 form titled Title, which, on receiving window message Message with
 * wParam MessageWparam, calls Program.NewInstanceStarted before normal message handling.
 */
using System;
using System.Windows.Forms;


namespace RalleRio
{
    public partial class FormHidden : Form
    {

        public const string Title = "RalleRioHiddenWindow";
        public const int Message = 0x8437;

        public static IntPtr MessageWparam = (IntPtr) 0x51378543;

        public FormHidden() {
            InitializeComponent();
            Text = Title;
        }

        protected override void WndProc(ref Message m) {
            if (m.Msg == Message && m.WParam == MessageWparam) {
                Program.NewInstanceStarted();
            }
            base.WndProc(ref m);
        }
    }
}
