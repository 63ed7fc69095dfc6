/*
 * Tests that drive Synchronization's private steps by reflection against a temporary contact
 * folder, with its config files in a sibling folder reached through TestFileUtils. Most tests
 * write contact files and call SaveList to record the state a last sync would leave in dir.xml.
 * They then edit the folder, call PrepareSync first and the step under test after it, and read the
 * private counters to check the classification. The last two tests reach the network side instead:
 * a device that a new SyncServer has never seen, and Remote's error and ack parsing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Xml;
using RalleRio;
using RalleRio.Contact;
using VelnoZa;
using Xunit;

namespace RalleRio.Tests
{
    /// <summary>The rules under a sync: Synchronization's classification and writing, Remote's error paths.</summary>
    public class SyncRulesTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own uniquely named
        /// folder and no files are shared.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "rallerio-test-" + Guid.NewGuid().ToString("N"));
        readonly TestFileUtils files;
        readonly Synchronization sync = new Synchronization();

        public SyncRulesTests()
        {
            Directory.CreateDirectory(folder);
            // The config files, dir.xml among them, live in a "-config" sibling folder rather than
            // in the contact folder that GetContacts lists.
            files = new TestFileUtils(folder + "-config");
            sync.FileUtils = files;
            sync.vCardFolder = folder;
            sync.vCardVersion = 3;
            // "u" is the same user name that SaveList writes by default, so a saved list counts as
            // belonging to this user.
            sync.remote.UserData = new UserData { Username = "u" };
            // Fast is the starting direction; the tests check whether PrepareSync keeps it or
            // falls back to twoway.
            sync.remote.SyncDirection = SyncDirection.fast;
        }

        /// <summary>
        /// Invokes a non-public instance method by name. It unwraps TargetInvocationException so
        /// that Assert.Throws sees the method's own exception, such as SyncException.
        /// </summary>
        object Call(string method, params object[] args)
        {
            try
            {
                return typeof(Synchronization).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(sync, args);
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
        }

        /// <summary>
        /// Reads the private counters in the fixed order created, updated, deleted, not modified;
        /// every expected array in these tests follows that order.
        /// </summary>
        int[] Counts()
        {
            return new[] { "Ncreated", "Nupdated", "Ndeleted", "NnotModified" }
                .Select(n => (int)typeof(Synchronization).GetField(n, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(sync)).ToArray();
        }

        void Write(string name, string fn, string uid)
        {
            // A minimal vCard 3.0 with CRLF line ends. Passing a null uid leaves out the UID line,
            // which gives a file with no id.
            File.WriteAllText(Path.Combine(folder, name), "BEGIN:VCARD\r\nVERSION:3.0\r\nFN:" + fn + "\r\n" + (uid == null ? "" : "UID:" + uid + "\r\n") + "END:VCARD\r\n");
        }

        /// <summary>Saves dir.xml as the last sync left it: every file in the folder, with its UID.</summary>
        void SaveList(string user = "u")
        {
            var list = new FileItemList(files) { UserName = user };
            foreach (var f in files.GetContacts(folder))
            {
                // The Luid comes from the file's own UID, so the list records each file under its
                // id as well as its name.
                f.Luid = f.Load(files).Luid;
                list.FileList.Add(f);
            }
            list.Save();
        }

        [Fact]
        public void PrepareSyncClassifiesFilesAgainstTheLastSync()
        {
            Write("same.vcf", "Same", "l-same");
            Write("changed.vcf", "Changed", "l-changed");
            Write("gone.vcf", "Gone", "l-gone");
            Write("old name.vcf", "Renamed", "l-renamed");
            // The snapshot holds four files. The edits below then change one, delete one, rename
            // one and add one with no UID.
            SaveList();
            Write("changed.vcf", "Changed a lot", "l-changed");
            File.Delete(Path.Combine(folder, "gone.vcf"));
            File.Move(Path.Combine(folder, "old name.vcf"), Path.Combine(folder, "new name.vcf"));
            Write("new.vcf", "New", null);

            Call("PrepareSync");
            // Created 1 is new.vcf, updated 1 is changed.vcf, deleted 1 is gone.vcf. Not modified
            // 2 is same.vcf plus the renamed file, which is matched through its UID l-renamed
            // rather than its name.
            Assert.Equal(new[] { 1, 1, 1, 2 }, Counts());
            Assert.Equal(SyncDirection.fast, sync.remote.SyncDirection);
            var list = new ModificationList();
            Call("PrepareFastSync", list);
            // The types are sorted before comparing, and the renamed file produces no
            // modification.
            Assert.Equal(new[] { "created", "deleted", "updated" }, list.Select(m => m.Type).OrderBy(t => t));
            // The new file had no UID; by the time the fast-sync list is built, one has been
            // written into it.
            Assert.Contains("UID:", File.ReadAllText(Path.Combine(folder, "new.vcf")));
        }

        [Fact]
        public void PrepareSyncFallsBackToSlowOnAnUnreliableList()
        {
            Write("a.vcf", "A", "l-a");
            SaveList();
            Call("PrepareSync");
            Assert.Equal(SyncDirection.fast, sync.remote.SyncDirection);

            // A list saved under another user name is not used: the direction drops to twoway and
            // nothing is counted.
            SaveList("someone else");
            Call("PrepareSync");
            Assert.Equal(SyncDirection.twoway, sync.remote.SyncDirection);
            Assert.Equal(new[] { 0, 0, 0, 0 }, Counts());

            sync.remote.SyncDirection = SyncDirection.fast;
            SaveList();
            // The copy is made after the save, so two files now carry the same UID l-a; the
            // expected result is again twoway.
            File.Copy(Path.Combine(folder, "a.vcf"), Path.Combine(folder, "copy.vcf"));
            // Clearing fileInfos makes the next PrepareSync list the folder again instead of
            // keeping what the earlier call read.
            typeof(Synchronization).GetField("fileInfos", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(sync, null);
            Call("PrepareSync");
            Assert.Equal(SyncDirection.twoway, sync.remote.SyncDirection);
        }

        [Fact]
        public void ServerModificationsAreWrittenAndCounted()
        {
            Write("kept.vcf", "Kept", "l-kept");
            Write("edited.vcf", "Edited", "l-edited");
            SaveList();
            Write("edited.vcf", "Edited here", "l-edited");
            Call("PrepareSync");
            // edited.vcf changed after the save, so it counts as updated and kept.vcf as not
            // modified.
            Assert.Equal(new[] { 0, 1, 0, 1 }, Counts());

            var fromServer = new ContactItem { FormattedName = "Kept" };
            fromServer.Note = "from the server";
            var list = new ModificationList
            {
                new ModificationCreated(new ContactItem { FormattedName = "kept" }),
                new ModificationUpdated(fromServer) ,
                new ModificationDeleted("l-edited"),
            };
            // The luid is set after the list is built but before processing, so the update is
            // aimed at kept.vcf.
            fromServer.Luid = "l-kept";
            Call("ProcessServerModifications", list);
            Assert.Equal(new[] { 1, 1, 1, 1 }, Counts());
            // The created contact "kept" gets "kept (1).vcf" because kept.vcf exists. The deletion
            // of l-edited removes edited.vcf.
            Assert.Equal(new[] { "kept (1).vcf", "kept.vcf" }, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n));
            Assert.Contains("NOTE:from the server", File.ReadAllText(Path.Combine(folder, "kept.vcf")));
            // A contact created from the server is given a luid while it is written.
            Assert.False(string.IsNullOrEmpty(list[0].GetLuid()));

            sync.remote.SyncDirection = SyncDirection.fromserver;
            // With fromserver, an empty modification list from the server is an error with exactly
            // this message.
            Assert.Equal("There are no contacts on the server",
                Assert.Throws<SyncException>(() => Call("ProcessServerModifications", new ModificationList())).Message);
        }

        [Fact]
        public void SlowSyncWritesAMissingIdInTheFilesOwnFormat()
        {
            // A Windows Contacts XML file with a name but no id element.
            File.WriteAllText(Path.Combine(folder, "w.contact"), "<?xml version=\"1.0\" encoding=\"UTF-8\"?><c:contact xmlns:c=\"http://schemas.microsoft.com/Contact\">" +
                "<c:NameCollection><c:Name><c:FormattedName>W</c:FormattedName></c:Name></c:NameCollection></c:contact>");
            var list = new FileItemList(files) { UserName = "u" };
            list.FileList.AddRange(files.GetContacts(folder));
            // The luid is only in the saved list, not in the file itself.
            list.FileList[0].Luid = "l-w";
            list.Save();
            Call("PrepareSync");
            Call("PrepareSlowSync", new ModificationList());
            var back = new FileItem { FileName = "w.contact", FilePath = folder }.Load(files);
            // After the slow sync the file holds l-w in its own XML form, and its name is kept.
            Assert.Equal(new[] { "l-w", "W" }, new[] { back.Luid, back.FormattedName });
        }

        [Fact]
        public void ConvertAllRenamesAroundClashes()
        {
            Write("a.vcf", "A", "l-a");
            Write("A.contact", "Other", "l-o");
            Write("a (1).vcf", "B", "l-b");
            sync.FileFormat = ContactsFileFormat.WinContact;
            // Ordinal order processes "A.contact", then "a (1).vcf", then "a.vcf", since 'A' sorts
            // before 'a' and ' ' sorts before '.'.
            var items = files.GetContacts(folder).OrderBy(f => f.FileName, StringComparer.Ordinal).ToList();
            Call("ConvertAll", items);
            // "a (1).vcf" becomes "a (1).contact". "a.vcf" becomes "a (2).contact", because the
            // expected names treat "a.contact" as taken by "A.contact" and "a (1).contact" as
            // taken too.
            Assert.Equal(new[] { "A.contact", "a (1).contact", "a (2).contact" }, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
            Assert.Equal("B", new FileItem { FileName = "a (1).contact", FilePath = folder }.Load(files).FormattedName);
            Assert.Equal("A", new FileItem { FileName = "a (2).contact", FilePath = folder }.Load(files).FormattedName);
        }

        [Fact]
        public void SyncBeginLogsInAndRegistersAgainWhenTheServerForgotTheDevice()
        {
            Device a;
            using (var server = new SyncServer())
            {
                a = new Device(server);
                a.Write("a.vcf", "A");
                a.Sync();
            }
            using (var server = new SyncServer())
            {
                // The first server is gone. Routing the device's requests through the new server's
                // port as a proxy lets the same stored config reach a server that has no record of
                // the device.
                a.Config.ProxyServer = "http://127.0.0.1:" + server.Port;
                Assert.Equal("Contacts: 1\r\n", a.Sync());
                // The direction is asked a second time, once for the new registration.
                Assert.Equal(2, a.Dialogs.DirectionAsked);
            }
        }

        [Fact]
        public void RemoteErrorsAndAcks()
        {
            // A WebException without a response gives back its own message.
            Assert.Equal("no response", Remote.ParseError(new WebException("no response")));
            var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var answer = System.Threading.Tasks.Task.Run(() =>
            {
                using (var client = listener.AcceptTcpClient())
                using (var stream = client.GetStream())
                {
                    // The request is read once before the canned 500 reply is sent.
                    stream.Read(new byte[4096], 0, 4096);
                    var reply = System.Text.Encoding.ASCII.GetBytes("HTTP/1.0 500 Oops\r\nContent-Type: text/plain\r\nContent-Length: 4\r\n\r\nboom");
                    stream.Write(reply, 0, reply.Length);
                }
            });
            var plain = Assert.Throws<WebException>(() => WebRequest.Create("http://127.0.0.1:" + port + "/").GetResponse());
            answer.Wait();
            listener.Stop();
            // The reply has a 500 status with a plain-text body, and the result expected is the
            // exception's message.
            Assert.Equal(plain.Message, Remote.ParseError(plain));
            Assert.Equal("plain", Remote.ParseError(new SyncException("plain")));

            var parseAck = typeof(Remote).GetMethod("ParseAck", BindingFlags.NonPublic | BindingFlags.Instance);
            var doc = new XmlDocument();
            // A meta element holding ack passes.
            doc.LoadXml("<restsync xmlns='http://restsync.org/ns/restsync/1/'><sync><meta><ack/></meta></sync></restsync>");
            parseAck.Invoke(sync.remote, new object[] { doc });
            // A null document raises nothing.
            parseAck.Invoke(sync.remote, new object[] { null });
            // meta without ack is expected to throw SyncException, which arrives wrapped in
            // TargetInvocationException because the call goes through reflection.
            doc.LoadXml("<restsync xmlns='http://restsync.org/ns/restsync/1/'><sync><meta/></sync></restsync>");
            var e = Assert.Throws<TargetInvocationException>(() => parseAck.Invoke(sync.remote, new object[] { doc }));
            Assert.IsType<SyncException>(e.InnerException);
        }
    }
}
