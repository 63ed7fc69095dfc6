/*
 * End-to-end tests of the Synchronize job: each Device has its own contact folder and config, and
 * all of them sync against one SyncServer per test. Sync returns the report text, or null when the
 * user aborts. Dialogs scripts and records every prompt: the chosen direction, the queued
 * empty-folder actions and the proxy credentials. Tests chain syncs across devices and check that
 * a change made on one device reaches another on its next sync, with the counts the report shows.
 */
using System.IO;
using System.Net;
using RalleRio;
using Xunit;

namespace RalleRio.Tests
{
    /// <summary>The Synchronize job through Synchronization.LoginAndSynchronize against the stand-in server.</summary>
    public class SyncTests
    {
        [Fact]
        public void FirstSlowSyncCombinesBothAndSecondDeviceGetsAll()
        {
            using (var server = new SyncServer())
            {
                var a = new Device(server);
                a.Write("janez.vcf", "Janez Novak");
                a.Write("ana.vcf", "Ana Horvat");
                // First sync against an empty server: the report shows only the total, and the
                // direction is asked once.
                Assert.Equal("Contacts: 2\r\n", a.Sync());
                Assert.Equal(1, a.Dialogs.DirectionAsked);

                var b = new Device(server);
                b.Write("marko.vcf", "Marko Kranjc");
                // The report counts local changes only: b receives a's two contacts while sending
                // its own.
                Assert.Equal("2 contacts created\r\nContacts: 3\r\n", b.Sync());
                Assert.Equal(new[] { "Ana Horvat", "Janez Novak", "Marko Kranjc" }, b.Names());

                Assert.Equal("1 contact created\r\nContacts: 3\r\n", a.Sync());
                // Still one: a device that has already synced is not asked for a direction again.
                Assert.Equal(1, a.Dialogs.DirectionAsked);
                Assert.Equal(b.Names(), a.Names());

                // A slow sync of a known device (dir.xml lost) sends its contacts as created under
                // the luids the server holds for them: no duplicates, updates for the others.
                File.Delete(new FileItemList(a.Config.FileUtils).DbFile);
                // The slow sync without dir.xml reports no local changes on a.
                Assert.Equal("Contacts: 3\r\n", a.Sync());
                Assert.Equal("3 contacts updated\r\nContacts: 3\r\n", b.Sync());
            }
        }

        [Fact]
        public void FastSyncCarriesEditsAdditionsAndDeletionsBothWays()
        {
            using (var server = new SyncServer())
            {
                var a = new Device(server);
                a.Write("janez.vcf", "Janez Novak");
                a.Write("ana.vcf", "Ana Horvat");
                a.Write("marko.vcf", "Marko Kranjc");
                a.Sync();
                var b = new Device(server);
                // b's folder is empty, so it is asked what to do; GetFromServer fills it from the
                // server.
                b.Dialogs.NoVCardsActions.Enqueue(NoVCardsAction.GetFromServer);
                b.Sync();

                var janez = File.ReadAllText(Path.Combine(a.Folder, "janez.vcf"));
                // Adds a NOTE line just before END:VCARD, which is an edit to an existing contact.
                File.WriteAllText(Path.Combine(a.Folder, "janez.vcf"), janez.Replace("END:VCARD", "NOTE:moved\r\nEND:VCARD"));
                a.Write("petra.vcf", "Petra Zupan");
                File.Delete(Path.Combine(a.Folder, "ana.vcf"));
                // One contact created (petra), one updated (janez), one deleted (ana), with three
                // remaining.
                Assert.Equal("1 contact created\r\n1 contact updated\r\n1 contact deleted\r\nContacts: 3\r\n", a.Sync());

                // b receives exactly the same three changes.
                Assert.Equal("1 contact created\r\n1 contact updated\r\n1 contact deleted\r\nContacts: 3\r\n", b.Sync());
                Assert.Equal(new[] { "Janez Novak", "Marko Kranjc", "Petra Zupan" }, b.Names());
                // b's file names come from its own sync, so the file is found by the name prefix.
                var onB = Directory.GetFiles(b.Folder, "Janez*")[0];
                Assert.Contains("NOTE:moved", File.ReadAllText(onB));

                File.WriteAllText(onB, File.ReadAllText(onB).Replace("NOTE:moved", "NOTE:back"));
                b.Sync();
                // The edit made on b travels back to a as one update.
                Assert.Equal("1 contact updated\r\nContacts: 3\r\n", a.Sync());
                Assert.Contains("NOTE:back", File.ReadAllText(Path.Combine(a.Folder, "janez.vcf")));
            }
        }

        [Fact]
        public void FromServerReplacesTheFolder()
        {
            using (var server = new SyncServer())
            {
                var a = new Device(server);
                a.Write("janez.vcf", "Janez Novak");
                a.Sync();
                var b = new Device(server);
                b.Write("old.vcf", "Old Contact");
                // With fromserver preset, b's own "Old Contact" is dropped and the server's set
                // replaces it.
                b.Dialogs.Direction = SyncDirection.fromserver;
                b.Sync();
                Assert.Equal(new[] { "Janez Novak" }, b.Names());
            }
        }

        [Fact]
        public void FromClientReplacesTheServersContacts()
        {
            using (var server = new SyncServer())
            {
                var a = new Device(server);
                a.Write("janez.vcf", "Janez Novak");
                a.Sync();
                var b = new Device(server);
                b.Write("ana.vcf", "Ana Horvat");
                b.Dialogs.Direction = SyncDirection.fromclient;
                b.Sync();
                Assert.Equal(new[] { "Ana Horvat" }, b.Names());

                // After b's fromclient sync the server holds only Ana, so a gets Ana created and
                // Janez deleted.
                Assert.Equal("1 contact created\r\n1 contact deleted\r\nContacts: 1\r\n", a.Sync());
                Assert.Equal(new[] { "Ana Horvat" }, a.Names());
            }
        }

        [Fact]
        public void EmptyFolderDoesWhatTheChosenActionSays()
        {
            using (var server = new SyncServer())
            {
                var a = new Device(server);
                a.Write("janez.vcf", "Janez Novak");
                a.Sync();

                var b = new Device(server);
                b.Dialogs.NoVCardsActions.Enqueue(NoVCardsAction.AbortSync);
                // AbortSync ends the sync with a null report.
                Assert.Null(b.Sync());
                // TryAgain asks again, and the second answer aborts; the empty queue shows that
                // each prompt took exactly one action.
                b.Dialogs.NoVCardsActions.Enqueue(NoVCardsAction.TryAgain);
                b.Dialogs.NoVCardsActions.Enqueue(NoVCardsAction.AbortSync);
                Assert.Null(b.Sync());
                Assert.Empty(b.Dialogs.NoVCardsActions);
                b.Dialogs.NoVCardsActions.Enqueue(NoVCardsAction.GetFromServer);
                b.Sync();
                Assert.Equal(new[] { "Janez Novak" }, b.Names());

                var c = new Device(server);
                // A new empty device chooses DeleteOnServer, and a's next sync then empties a as
                // well.
                c.Dialogs.NoVCardsActions.Enqueue(NoVCardsAction.DeleteOnServer);
                c.Sync();
                a.Sync();
                Assert.Empty(a.Names());
            }
        }

        [Fact]
        public void WrongPasswordShowsTheServersMessage()
        {
            using (var server = new SyncServer())
            {
                var a = new Device(server, "demo", "wrong");
                a.Write("janez.vcf", "Janez Novak");
                var e = Assert.Throws<WebException>(() => a.Sync());
                // ParseError pulls the server's own message out of the failed response.
                Assert.Equal("Invalid username or password", Remote.ParseError(e));
            }
        }

        [Fact]
        public void ProxyCredentialsAreAskedAndTheSyncGoesOn()
        {
            // The server demands proxy credentials px:pxpass, which the dialog supplies.
            using (var server = new SyncServer("--proxy-user px:pxpass"))
            {
                var a = new Device(server);
                a.Write("janez.vcf", "Janez Novak");
                a.Dialogs.ProxyUser = "px";
                a.Dialogs.ProxyPassword = "pxpass";
                Assert.Equal("Contacts: 1\r\n", a.Sync());
                // The header shown to the dialog is expected to contain a realm.
                Assert.Contains("realm=", a.Dialogs.AskedHeader);
                // The credentials are saved under host:port of the proxy.
                Assert.Equal("127.0.0.1:" + server.Port, a.Dialogs.SavedHost);
            }
        }
    }
}
