/*
 * Drives Program's static handlers and forms directly. The constructor points the static
 * Program.Config at a fresh config folder and loads the main icon from the assembly's resources.
 * Dispose closes every form still open so tests do not see each other's windows. Private static
 * methods are reached by reflection through Invoke, and controls are found by name anywhere in a
 * form. One test starts the built executable twice to check the second-start handoff; others read
 * and write the current user's Run registry key.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using RalleRio;
using Xunit;

namespace RalleRio.Tests
{
    /// <summary>The tray program's jobs, through Program as Main joins them.</summary>
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// The per-user autostart key where the program's "RalleRio" value is set and removed.
        /// </summary>
        const string RunKey = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run";
        readonly string root = Path.Combine(Path.GetTempPath(), "rallerio-test-" + Guid.NewGuid().ToString("N"));

        [DllImport("user32.dll")]
        static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        public ProgramTests()
        {
            // Program.Config is static and shared, so each test replaces it with one backed by its
            // own temporary folder.
            Program.Config = new Config(new TestFileUtils(Path.Combine(root, "config")));
            Program.MainIcon = new System.Drawing.Icon(typeof(Program), "Main.ico");
            Program.MainIconSmall = Program.MainIcon;
        }

        public void Dispose()
        {
            // Copied to an array first, because closing a form removes it from OpenForms during
            // the loop. DoEvents then lets pending close messages run.
            foreach (var form in Application.OpenForms.Cast<Form>().ToArray())
                form.Close();
            Application.DoEvents();
        }

        static T Control<T>(Form form, string name) where T : Control
        {
            // Find with true searches nested containers as well. [0] throws
            // IndexOutOfRangeException when no control has that name.
            return (T)form.Controls.Find(name, true)[0];
        }

        static object Invoke(string method, params object[] args)
        {
            // Only non-public static methods are looked up. A missing or public name gives null
            // and the call throws NullReferenceException.
            return typeof(Program).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
        }

        [Fact]
        public void StartShowsTheTrayMenu()
        {
            Invoke("CreateTrayIcon");
            var items = Program.NotifyIcon.ContextMenu.MenuItems.Cast<MenuItem>().Select(m => m.Text);
            // The tray menu's items in order; each & marks an access key.
            Assert.Equal(new[] { "&Settings", "Contacts &folder", "S&ynchronize", "&About", "&Exit" }, items);
            // Hides the icon so it is not left in the tray after the test.
            Program.NotifyIcon.Visible = false;
        }

        [Fact]
        public void SecondStartSignalsTheRunningOneAndQuits()
        {
            var exe = typeof(Program).Assembly.Location;
            var info = new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false };
            // The child runs under Mono with XDG_CONFIG_HOME set to the test folder, so its config
            // folder resolves there and starts empty.
            info.EnvironmentVariables["XDG_CONFIG_HOME"] = root;
            using (var first = Process.Start(info))
            {
                try
                {
                    // Polls up to 100 times at 100 ms, about ten seconds, for the hidden window
                    // the first instance creates. The settings window must not be up yet.
                    for (int i = 0; i < 100 && FindWindow(null, "RalleRioHiddenWindow") == IntPtr.Zero; i++)
                        Thread.Sleep(100);
                    Assert.NotEqual(IntPtr.Zero, FindWindow(null, "RalleRioHiddenWindow"));
                    Assert.Equal(IntPtr.Zero, FindWindow(null, "BranoRa for Windows"));

                    using (var second = Process.Start(info))
                    {
                        // The second instance must exit on its own with code 0 within 20 seconds.
                        Assert.True(second.WaitForExit(20000));
                        Assert.Equal(0, second.ExitCode);
                    }
                    // The running one opens Settings, as "Synchronize when the application starts" is off.
                    for (int i = 0; i < 100 && FindWindow(null, "BranoRa for Windows") == IntPtr.Zero; i++)
                        Thread.Sleep(100);
                    Assert.NotEqual(IntPtr.Zero, FindWindow(null, "BranoRa for Windows"));
                    Assert.False(first.HasExited);
                }
                finally
                {
                    // Killed in finally so a failed assertion does not leave the first instance
                    // running.
                    first.Kill();
                }
            }
        }

        [Fact]
        public void UninstallRemovesTheRunEntry()
        {
            // Plants a value so there is something for -uninstall to remove.
            using (var key = Registry.CurrentUser.CreateSubKey(RunKey))
                key.SetValue("RalleRio", "x");
            Invoke("Main", new object[] { new[] { "-uninstall" } });
            using (var key = Registry.CurrentUser.OpenSubKey(RunKey))
                Assert.Null(key.GetValue("RalleRio"));
            // Uninstall only removes the entry and opens no window.
            Assert.Empty(Application.OpenForms);
        }

        [Fact]
        public void SettingsShowsSavesAndCancels()
        {
            var c = Program.Config;
            c.UserName = "alice";
            c.UseProxy = 2;
            c.ProxyServer = "http://127.0.0.1:1";
            c.vCardVersion = 3;
            // Opens the settings form and keeps it in Program.OptionsForm. Its controls must
            // reflect the values set just above: version 3 shows as "3.0" and UseProxy 2 selects
            // the second proxy button.
            Program.Options_Click(null, null);
            var form = Program.OptionsForm;
            Assert.Equal("alice", Control<TextBox>(form, "txtUsername").Text);
            Assert.True(Control<RadioButton>(form, "rdbProxy2").Checked);
            Assert.Equal("3.0", Control<ComboBox>(form, "ddlVCardVersion").Text);

            Control<TextBox>(form, "txtUsername").Text = "bob";
            Control<TextBox>(form, "txtVCardFolder").Text = root;
            Control<RadioButton>(form, "rdbWinContact").Checked = true;
            Control<RadioButton>(form, "rdbProxy1").Checked = true;
            Control<CheckBox>(form, "chkSyncStartup").Checked = true;
            Control<CheckBox>(form, "chkStartup").Checked = true;
            // OK must close the form and clear OptionsForm, save config.xml and add the Run entry
            // because chkStartup is checked.
            Control<Button>(form, "btnOK").PerformClick();
            Assert.Null(Program.OptionsForm);

            // A second Config over the same folder reads config.xml from disk, so the checks see
            // what was saved and not the in-memory object.
            var saved = new Config(c.FileUtils);
            saved.Load();
            Assert.Equal("bob", saved.UserName);
            Assert.Equal(root, saved.VCardFolder);
            Assert.Equal(RalleRio.Contact.ContactsFileFormat.WinContact, saved.FileFormat);
            Assert.Equal(1, saved.UseProxy);
            Assert.True(saved.SyncStartup);
            // Stays 3 because the version box was left alone.
            Assert.Equal(3, saved.vCardVersion);
            using (var key = Registry.CurrentUser.OpenSubKey(RunKey))
                Assert.NotNull(key.GetValue("RalleRio"));

            Program.Options_Click(null, null);
            form = Program.OptionsForm;
            Control<TextBox>(form, "txtUsername").Text = "carol";
            // Cancel must leave config.xml as it was, so reloading still gives the earlier name.
            Control<Button>(form, "btnCancel").PerformClick();
            saved.Load();
            Assert.Equal("bob", saved.UserName);

            Program.Options_Click(null, null);
            // Unchecking chkStartup and pressing OK must remove the Run value again.
            Control<CheckBox>(Program.OptionsForm, "chkStartup").Checked = false;
            Control<Button>(Program.OptionsForm, "btnOK").PerformClick();
            using (var key = Registry.CurrentUser.OpenSubKey(RunKey))
                Assert.Null(key.GetValue("RalleRio"));
        }

        [Fact]
        public void ContactsFolderWithNoneSetOpensSettings()
        {
            // The fresh config has no VCardFolder, so opening the contacts folder shows the
            // settings form instead.
            Program.Folder_Click(null, null);
            Assert.NotNull(Program.OptionsForm);
        }

        [Fact]
        public void AboutShowsTitleVersionAndLinks()
        {
            Program.About_Click(null, null);
            var about = Application.OpenForms.OfType<FormAbout>().Single();
            Assert.Equal("BranoRa for Windows", Control<Label>(about, "lblTitle").Text);
            var version = typeof(Program).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion;
            // The label shows the assembly's informational version as trimmed by
            // Utils.TrimMinorVersion.
            Assert.Equal(Utils.TrimMinorVersion(version), Control<Label>(about, "lblVersionNumber").Text);
            Assert.Equal("www.product.example", Control<LinkLabel>(about, "lnkBranoRa").Text);
            Assert.Equal("www.vendor.example", Control<LinkLabel>(about, "lnkPrivovex").Text);
        }

        [Fact]
        public void IconClicksLeaveRightToTheMenuAndOpenSettingsOnMiddle()
        {
            // A right click is left to the tray menu and opens nothing; a middle click opens
            // settings.
            Program.Icon_Click(null, new MouseEventArgs(MouseButtons.Right, 1, 0, 0, 0));
            Assert.Null(Program.OptionsForm);
            Program.Icon_Click(null, new MouseEventArgs(MouseButtons.Middle, 1, 0, 0, 0));
            Assert.NotNull(Program.OptionsForm);
        }

        [Fact]
        public void ExitClosesEveryWindow()
        {
            Program.About_Click(null, null);
            // Exit must close the About window too, leaving no form open.
            Program.Exit_Click(null, null);
            Assert.Empty(Application.OpenForms);
        }
    }
}
