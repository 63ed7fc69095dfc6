/*
 * Test scaffolding for sync tests. TestFileUtils passes every call to the program's FileUtils
 * except ConfigFolder, which points at a folder the test chooses. TestDialogs answers the sync
 * prompts from preset fields and records what it was asked. SyncServer runs a local Python stub on
 * a free loopback port. Device combines these into one simulated client with its own contacts and
 * config folders, a Config that reaches the stub as a proxy over plain HTTP, and a Sync method
 * that runs the program's login and synchronization.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using RalleRio;
using RalleRio.Contact;

namespace RalleRio.Tests
{
    /// <summary>The program's FileUtils with the config folder in a folder of the test's own.</summary>
    public class TestFileUtils : IFileUtils
    {
        readonly FileUtils files = new FileUtils();
        readonly string configFolder;

        public TestFileUtils(string configFolder)
        {
            this.configFolder = configFolder;
            // Made on construction, so the folder exists before any Config Load or Save uses it.
            Directory.CreateDirectory(configFolder);
        }

        public string ConfigFolder { get { return configFolder; } }
        public bool FolderExists(string path) { return files.FolderExists(path); }
        public bool FileExists(string path) { return files.FileExists(path); }
        public Stream OpenRead(string path) { return files.OpenRead(path); }
        public Stream OpenWrite(string path) { return files.OpenWrite(path); }
        public byte[] ReadAllBytes(string path) { return files.ReadAllBytes(path); }
        public string ReadAllText(Stream stream) { return files.ReadAllText(stream); }
        public void Delete(string path) { files.Delete(path); }
        public IList<FileItem> GetContacts(string path) { return files.GetContacts(path); }
        public void Info(FileItem fileItem) { files.Info(fileItem); }
    }

    /// <summary>Answers the sync dialogs as a user would, and records what was asked.</summary>
    public class TestDialogs : IDialogs
    {
        /// <summary>
        /// ChooseDirection always returns Direction; DirectionAsked counts how many times the sync
        /// asked.
        /// </summary>
        public SyncDirection Direction = SyncDirection.twoway;
        /// <summary>
        /// Each ChooseNoVCardsAction call takes the next queued answer. A test must queue one
        /// answer per expected prompt; an empty queue makes Dequeue throw
        /// InvalidOperationException.
        /// </summary>
        public Queue<NoVCardsAction> NoVCardsActions = new Queue<NoVCardsAction>();
        public string ProxyUser, ProxyPassword, AskedHeader, SavedHost;
        public int DirectionAsked;

        public SyncDirection ChooseDirection() { DirectionAsked++; return Direction; }

        public NoVCardsAction ChooseNoVCardsAction() { return NoVCardsActions.Dequeue(); }

        /// <summary>
        /// Keeps the header it was shown and answers with ProxyUser and ProxyPassword. Both stay
        /// null unless a test sets them.
        /// </summary>
        public void AskCredentials(string server, string authHeader, bool https, out string proxyUserName, out string proxyPassword)
        {
            AskedHeader = authHeader;
            proxyUserName = ProxyUser;
            proxyPassword = ProxyPassword;
        }

        /// <summary>
        /// Only the host is kept, so a test can check which proxy the credentials were saved for.
        /// </summary>
        public void SaveCredentials(string proxyUserName, string proxyPassword, string proxyHost) { SavedHost = proxyHost; }

        public string GetVersion() { return "1.0"; }
    }

    /// <summary>stubs/sync_server.py on a free port of 127.0.0.1, for one test.</summary>
    public class SyncServer : IDisposable
    {
        public readonly int Port;
        readonly Process process;

        public static string Root
        {
            get
            {
                var dir = AppDomain.CurrentDomain.BaseDirectory;
                // Walks up from the test's base directory until a folder holding
                // stubs/sync_server.py is found. The trailing '/' is trimmed so GetDirectoryName
                // yields the parent instead of the same folder.
                while (!File.Exists(Path.Combine(dir, "stubs", "sync_server.py")))
                    dir = Path.GetDirectoryName(dir.TrimEnd('/'));
                return dir;
            }
        }

        public SyncServer(string args = "")
        {
            // Port 0 lets the system pick a free port. The listener is stopped at once so the stub
            // can bind that port itself.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            process = Process.Start(new ProcessStartInfo("python3",
                Path.Combine(Root, "stubs", "sync_server.py") + " --port " + Port + " --user demo:demo " + args)
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            // Stderr is drained and discarded so the child cannot block on a full pipe.
            process.ErrorDataReceived += (s, e) => { };
            process.BeginErrorReadLine();
            // Blocks until the stub prints its first line, so the constructor returns only once
            // the server is up.
            process.StandardOutput.ReadLine(); // "listening on ..."
        }

        public void Dispose()
        {
            // Kills the stub and waits, so the port and process are gone before the next test.
            process.Kill();
            process.WaitForExit();
        }
    }

    /// <summary>One device: a contacts folder and a config folder of its own, synced as Program.Sync does.</summary>
    public class Device
    {
        public readonly Config Config;
        public readonly TestDialogs Dialogs = new TestDialogs();
        public readonly string Folder;

        public Device(SyncServer server, string user = "demo", string password = "demo")
        {
            // Each Device has its own temporary root, so two devices in one test act as separate
            // machines on the same server account.
            var root = Path.Combine(Path.GetTempPath(), "rallerio-test-" + Guid.NewGuid().ToString("N"));
            Folder = Path.Combine(root, "contacts");
            Directory.CreateDirectory(Folder);
            Config = new Config(new TestFileUtils(Path.Combine(root, "config")))
            {
                UserName = user,
                Password = password,
                VCardFolder = Folder,
                EnableHTTPS = false,
                UseProxy = 2,
                ProxyServer = "http://127.0.0.1:" + server.Port,
                vCardVersion = 3,
                FileFormat = ContactsFileFormat.vCard,
            };
        }

        public string Sync()
        {
            var sync = new Synchronization();
            sync.remote.Dialogs = Dialogs;
            // A fresh Synchronization per call, with the test's dialogs put on its remote side.
            // The returned string is passed back for the test to check.
            return sync.LoginAndSynchronize(Config);
        }

        public void Write(string name, string fn, string extra = "")
        {
            // A minimal 3.0 card where fn fills both N's family part and FN. Extra lines go just
            // before END:VCARD and must carry their own CRLF.
            File.WriteAllText(Path.Combine(Folder, name),
                "BEGIN:VCARD\r\nVERSION:3.0\r\nN:" + fn + ";;;;\r\nFN:" + fn + "\r\n" + extra + "END:VCARD\r\n");
        }

        /// <summary>The FN of every contact file in the folder, sorted.</summary>
        public List<string> Names()
        {
            var names = new List<string>();
            // Every file GetContacts returns is parsed, so a file that fails to load fails the
            // test.
            foreach (var file in Config.FileUtils.GetContacts(Folder))
                names.Add(file.Load(Config.FileUtils).FormattedName);
            names.Sort();
            return names;
        }
    }
}
