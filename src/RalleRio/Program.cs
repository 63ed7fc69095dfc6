/*
 * Runs the tray application: Main handles the uninstall switch, lets only one instance go on,
 * loads Config, builds the tray icon, then runs a message loop with no main form until Exit. Menu
 * and icon clicks start a sync on a new worker thread or open settings, the folder or the about
 * box. Sync and IconAnimation share the Syncing flag: the animation thread changes frames while it
 * is above zero and marshals each change through the hidden window. Dialogs shows modal forms for
 * the sync on its worker thread and aborts that thread when the user cancels.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using RalleRio.UI;

namespace RalleRio
{
	static class Program
	{
		public static NotifyIcon NotifyIcon;
		public static Icon MainIcon, MainIconSmall;
		public static Form OptionsForm;
		public static Config Config;
		/// <summary>
		/// 0 means idle, 1 a sync in progress, and -1 a sync finished whose result message is still
		/// showing.
		/// </summary>
		public static int Syncing;

		/// <summary>
		/// Set in EnsureSingleApplication; later instances find it by title, and IconAnimation uses
		/// it to reach the UI thread.
		/// </summary>
		private static Form HiddenWindow;

		[DllImport("user32.dll")]
		public static extern bool SetForegroundWindow(IntPtr hWnd);

		[DllImport("user32.dll")]
		private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

		[DllImport("user32.dll")]
		public static extern int PostMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

		private static void CreateTrayIcon() {
			NotifyIcon = new NotifyIcon();
			NotifyIcon.Icon = MainIconSmall;
			NotifyIcon.Text = "BranoRa";

			ContextMenu menu = new ContextMenu();
			menu.MenuItems.Add(Lang.GetString("Settings", "&Settings"), Options_Click);
			menu.MenuItems.Add(Lang.GetString("OpenVCardFolder", "Contacts &folder"), Folder_Click);
			menu.MenuItems.Add(Lang.GetString("Sync", "S&ynchronize"), Sync_Click);
			menu.MenuItems.Add(Lang.GetString("About", "&About"), About_Click);
			menu.MenuItems.Add(Lang.GetString("Exit", "&Exit"), Exit_Click);
			NotifyIcon.ContextMenu = menu;
			NotifyIcon.MouseClick += Icon_Click;

			NotifyIcon.Visible = true;
		}

		[STAThread]
		static void Main(string[] args) {
			// The uninstall switch only removes the run-at-startup entry and exits before any
			// window or instance check.
			if(args.Length > 0 && args[0] == "-uninstall") {
				FormOptions.DeleteRunAtStartup();
				return;
			}
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);

			// Returns before Config is loaded, so a second instance leaves no tray icon behind.
			if(EnsureSingleApplication()) return; // already running

			Config = new Config(new FileUtils());
			Config.Load();

			MainIcon = new Icon(typeof(Program), "Main.ico");
			MainIconSmall = new Icon(MainIcon, 16, 16);
			CreateTrayIcon();
			if(Config.SyncStartup) Sync_Click(null, null);
			
			// Runs with no form until Exit_Click calls Application.Exit; the icon is hidden
			// afterwards, before the process ends.
			Application.Run();

			NotifyIcon.Visible = false;
		}

		public static void ShowError(String message) {
			MessageBox.Show(message, "BranoRa for Windows", MessageBoxButtons.OK, MessageBoxIcon.Error);
		}

		private static void Sync() {
			// Exchange returns the old value, so a click while it is 1 or -1 returns at once
			// without a second sync.
			if(Interlocked.Exchange(ref Syncing, 1) != 0) return;
			try {
				// animacija
				new Thread(IconAnimation).Start();

				// sinhronizacija
				Synchronization sync = new Synchronization();
				sync.remote.Dialogs = new Dialogs();
				String status = sync.LoginAndSynchronize(Config);
				// Dropping below zero ends the animation loop before a message box can block this
				// thread.
				Syncing = -1;

				// sporocilo status, ker je sinhronizacija uspesno zakljucena
				if(status != null) {
					if(Config.ResultMessageBox) {
						MessageBox.Show("Synchronization successful.\r\n" + status, "BranoRa for Windows");
					}
					else {
						NotifyIcon.ShowBalloonTip(15000, "Synchronization successful.", status, ToolTipIcon.Info);
					}
				}
			}
			catch(Exception e) {
				// A cancelled dialog aborts this thread; that abort is not shown as an error.
				if(!(e is ThreadAbortException)) ShowError(Remote.ParseError(e));
			}
			finally {
				// Runs on every path, so the next click can start a new sync.
				Syncing = 0;
			}
		}

		public static void Sync_Click(object sender, EventArgs e) {
			new Thread(Sync).Start();
		}

		public static void LeftButton_Click() {
			// Without a user name or a contacts folder there is nothing to sync, so settings open
			// instead.
			if(String.IsNullOrEmpty(Config.UserName) || String.IsNullOrEmpty(Config.VCardFolder)) Options_Click(null, null);
			else Sync_Click(null, null);
		}

		public static void NewInstanceStarted() {
			if(Config.SyncStartup) LeftButton_Click();
			else Options_Click(null, null);
		}

		public static void Icon_Click(object sender, EventArgs e) {
			MouseEventArgs me = e as MouseEventArgs;
			// Right clicks are left to the context menu; middle opens settings; left or a
			// non-mouse event goes to LeftButton_Click.
			if(me != null && me.Button == MouseButtons.Right) return;
			if(me != null && me.Button == MouseButtons.Middle) {
				Options_Click(sender, e);
				return;
			}
			LeftButton_Click();
		}

		public static void Options_Click(object sender, EventArgs e) {
			// Creates the settings form only while none is stored, then brings the stored one to
			// the front.
			if(OptionsForm == null) {
				OptionsForm = new FormOptions();
				OptionsForm.Show();
			}
			SetForegroundWindow(OptionsForm.Handle);
		}

		public static void Folder_Click(object sender, EventArgs e) {
			if(String.IsNullOrEmpty(Config.VCardFolder)) {
				Options_Click(sender, e);
				return;
			}

			// odpri mapo
			if(!Directory.Exists(Config.VCardFolder)) {
				ShowError("Contacts folder not found." + Environment.NewLine + Config.VCardFolder);
				return;
			}
			try {
				Process.Start(Config.VCardFolder);
			}
			catch(Exception ex) {
				ShowError(ex.Message);
			}
		}

		public static void About_Click(object sender, EventArgs e) {
			FormAbout formAbout = new FormAbout();
			formAbout.Show();
		}

		public static void Exit_Click(object sender, EventArgs e) {
			Application.Exit();
		}

		/// <summary>
		/// Animira BranoRa ikonco, v casu sinhronizacije.
		/// </summary>
		private static void IconAnimation() {
			Icon[] images = new Icon[9];
			for(int i = 0; i < 9; i++) {
				images[i] = new Icon(typeof(Program), "Images.ico" + (i + 1) + ".ico");
			}
			// Nine frames at 200 ms each make one 1.8 s cycle. The icon is set on the UI thread,
			// which paints it, through the hidden window; after Exit that window is gone, and the
			// animation ends with its frames left to the ending process.
			try {
				// Frames cycle 0 to 8 and back while a sync is running.
				for(int i = 0; Syncing > 0; i = (i + 1) % 9) {
					Icon frame = images[i];
					// frame is declared inside the loop, so each queued delegate keeps its own
					// icon.
					HiddenWindow.BeginInvoke((MethodInvoker)delegate { NotifyIcon.Icon = frame; });
					Thread.Sleep(200);
				}
				// Invoke waits for this last set, which follows the frames' sets, so that no frame is
				// in use when they are disposed.
				HiddenWindow.Invoke((MethodInvoker)delegate { NotifyIcon.Icon = MainIconSmall; });
			}
			catch(InvalidOperationException) {
				return;
			}
			for(int i = 0; i < 9; i++) {
				images[i].Dispose();
			}
		}

		/// <summary>
		/// Zagotovi, da je ta aplikacija lahko le enkrat zagnana.
		/// </summary>
		public static bool EnsureSingleApplication() {
			bool createdNew;
			// Released only when this call created, and so owns, the mutex; closed on every path.
			Mutex m = new Mutex(true, "RalleRiodowsPrivovex", out createdNew);
			try {
				// A running instance's hidden window is found by title and sent a message, and
				// Main then quits.
				IntPtr handle = FindWindow(null, FormHidden.Title);
				if(handle != IntPtr.Zero) {
					PostMessage(handle, FormHidden.Message, FormHidden.MessageWparam, IntPtr.Zero);
					return true;
				}
				int pid = Process.GetCurrentProcess().Id;
				string asmName = Assembly.GetEntryAssembly().GetName().Name;
				// Any other process with the same assembly name also counts as running, even one
				// whose hidden window is not yet shown.
				Process[] running = Process.GetProcessesByName(asmName);
				foreach(Process p in running) {
					if(pid != p.Id) {
						return true;
					}
				}
				// Show then Hide gives the hidden window its handle and title without leaving it
				// on screen.
				HiddenWindow = new FormHidden();
				HiddenWindow.Show();
				HiddenWindow.Hide();
			}
			finally {
				if(createdNew) m.ReleaseMutex();
				m.Close();
			}
			return false;
		}

	}

	public class Dialogs : IDialogs
	{
		public SyncDirection ChooseDirection() {
			using (FormDirection fd = new FormDirection()) {
				// Cancelling aborts the sync thread here rather than returning a direction.
				if(fd.ShowDialog() != DialogResult.OK) Thread.CurrentThread.Abort();
				return fd.Direction;
			}
		}

		public NoVCardsAction ChooseNoVCardsAction() {
			using (FormNoVCards formNoVCards = new FormNoVCards()) {
				// Cancelling this form yields AbortSync instead of aborting the thread.
				if (formNoVCards.ShowDialog() != DialogResult.OK) return NoVCardsAction.AbortSync;
				return formNoVCards.Action;
			}
		}

		public void AskCredentials(string server, string authHeader, bool https, out string proxyUserName, out string proxyPassword) {
			using(FormCredentials credentials = new FormCredentials(server, authHeader, https)) {
				 if(credentials.ShowDialog() != DialogResult.OK) Thread.CurrentThread.Abort();
				 proxyUserName = credentials.UserName;
				 proxyPassword = credentials.Password;
			}
		}

		public void SaveCredentials(string proxyUserName, string proxyPassword, string proxyHost) {
			Config config = Program.Config;
			config.ProxyUser = proxyUserName;
			config.ProxyPassword = proxyPassword;
			config.ProxyHost = proxyHost;
			// The proxy credentials are written back through the shared Config.
			config.Save();
		}

		public string GetVersion() {
			return Application.ProductVersion;
		}
	}

}
