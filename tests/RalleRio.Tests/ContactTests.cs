/*
 * Exercises contact reading and writing through real files in a temporary folder. Load writes the
 * given text as UTF-8 without a byte-order mark and reads it back through FileItem.Load, the same
 * path used for both .vcf and .contact files. Save writes an item with vCard.Save at version 2 or
 * 3 and returns the file's text. The tests cover vCard 2.1 and 3.0 decoding, round trips through
 * both versions, splitting a multi-card file, Windows Contact XML conversion in both directions,
 * and how file names are built and numbered on clashes.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using RalleRio;
using RalleRio.Contact;
using RalleRio.Contact.Windows;
using Xunit;

namespace RalleRio.Tests
{
    /// <summary>vCard, Windows Contact and contact file names, through the files the program reads and writes.</summary>
    public class ContactTests
    {
        /// <summary>
        /// xUnit makes a new instance for every test, so each test gets its own empty folder and
        /// sees no other test's files.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "rallerio-test-" + Guid.NewGuid().ToString("N"));
        readonly FileUtils files = new FileUtils();

        public ContactTests() { Directory.CreateDirectory(folder); }

        ContactItem Load(string name, string text)
        {
            File.WriteAllText(Path.Combine(folder, name), text, new UTF8Encoding(false));
            // The item knows only the name and folder; all its fields come from parsing the file.
            return new FileItem { FileName = name, FilePath = folder }.Load(files);
        }

        string Save(ContactItem item, byte version)
        {
            // vCard.Save writes to the item's own FileFullName, so the text returned is whatever
            // file the item names at that moment. As the asserted lines show, 2 gives 2.1-style
            // output and 3 gives 3.0.
            vCard.Save(item, version);
            return File.ReadAllText(item.FileFullName);
        }

        [Fact]
        public void Reads21QuotedPrintableCharsetBase64AndFoldedLines()
        {
            // N is quoted-printable with CHARSET=UTF-8. The trailing '=' is a soft line break that
            // joins the value with the next line. PHOTO continues on lines starting with a space
            // and ends at a blank line. TEL is given once with bare 2.1 parameters and once with
            // TYPE=.
            var c = Load("a.vcf", "BEGIN:VCARD\r\nVERSION:2.1\r\n" +
                "N;CHARSET=UTF-8;ENCODING=QUOTED-PRINTABLE:Kova=C4=8Di=C4=8D;Tja=\r\n=C5=A1a\r\n" +
                "NOTE;ENCODING=QUOTED-PRINTABLE:first=0D=0Asecond\r\n" +
                "TEL;HOME;VOICE;PREF:+386 1 111\r\n" +
                "TEL;TYPE=WORK:+386 1 222\r\n" +
                "PHOTO;ENCODING=BASE64;TYPE=JPEG:\r\n /9j/4AAQ\r\n SkZJRg==\r\n\r\n" +
                "X-SHORT:short value\r\n" +
                "X-LONG;X-PARAM=1:kept\r\n" +
                "END:VCARD\r\n");
            Assert.Equal("Kovačič", c.Name.Family);
            Assert.Equal("Tjaša", c.Name.Given);
            // In quoted-printable the encoded CR LF becomes a real CR LF. The 3.0 test below
            // instead turns \n into Environment.NewLine.
            Assert.Equal("first\r\nsecond", c.Note);
            Assert.Equal("+386 1 111", c.Phones[0].Text);
            // Of HOME;VOICE;PREF, Type is HOME and PREF becomes the Preferred flag rather than a
            // type.
            Assert.Equal("HOME", c.Phones[0].Type);
            Assert.True(c.Phones[0].Preferred);
            Assert.Equal("WORK", c.Phones[1].Type);
            Assert.False(c.Phones[1].Preferred);
            // Spaces are stripped before comparing, so the check holds whether or not the folding
            // whitespace is kept in Photo.
            Assert.Equal("/9j/4AAQSkZJRg==", c.Photo.Replace(" ", ""));
            // An X- property without parameters is kept in Metadata under a VCARD_ prefix. One
            // with parameters goes to UnknownVCardItems. The save below must write both back as
            // they were read.
            Assert.Equal("VCARD_X-SHORT", c.Metadata.Parameters.Single().Name);
            Assert.Equal("X-LONG", c.UnknownVCardItems.Single().Name);

            var written = Save(c, 2);
            Assert.Contains("X-LONG;X-PARAM=1:kept", written);
            Assert.Contains("X-SHORT:short value", written);
            // Even though the second phone was read as TYPE=WORK, saving at version 2 writes
            // phones in the bare-parameter form.
            Assert.Contains("TEL;HOME;VOICE;PREF:+386 1 111", written);
        }

        [Fact]
        public void Reads30EscapesAndTypeListsAndWritesThemBack()
        {
            // In 3.0, \; in N keeps a semicolon inside the family name instead of starting a new
            // component. FN is folded with a tab and contains a bare ';'. \, in ORG is a literal
            // comma. NOTE mixes \n, \\ and a fold that splits a word.
            var c = Load("b.vcf", "BEGIN:VCARD\r\nVERSION:3.0\r\n" +
                "N:O\\;Brien;Pat;;;\r\n" +
                "FN:Pat O;\r\n\tBrien\r\n" +
                "ORG:Acme\\, Inc.;Sales\r\n" +
                "NOTE:one\\ntwo\\\\th\r\n ree\\, four\r\n" +
                "TEL;TYPE=CELL,PREF:+1 555\r\n" +
                "EMAIL;TYPE=INTERNET;TYPE=WORK:pat@example.org\r\n" +
                "ADR;TYPE=HOME:;;Main St 1;Town;;1000;Land\r\n" +
                "PHOTO;ENCODING=b;TYPE=PNG:iVBORw0KGgo=\r\n" +
                "END:VCARD\r\n");
            Assert.Equal("O;Brien", c.Name.Family);
            Assert.Equal("Pat O;Brien", c.FormattedName);
            Assert.Equal("Acme, Inc.", c.Org.Name);
            // \n becomes Environment.NewLine, \\ becomes one backslash and \, becomes a comma. The
            // fold joins "th" and "ree" with nothing in between.
            Assert.Equal("one" + Environment.NewLine + "two\\three, four", c.Note);
            // TYPE=CELL,PREF is a comma list: CELL becomes Type and PREF becomes the Preferred
            // flag.
            Assert.Equal("CELL", c.Phones[0].Type);
            Assert.True(c.Phones[0].Preferred);
            // With repeated TYPE parameters, the first becomes Type and the rest go to MoreTypes.
            // On saving they are merged into one comma list, as the last assertion checks.
            Assert.Equal("INTERNET", c.EMails[0].Type);
            Assert.Equal(new[] { "WORK" }, c.EMails[0].MoreTypes);
            // ADR components follow the standard order: post-office box, extended, street,
            // locality, region, postal code, country. The two leading empty fields therefore leave
            // Main St 1 as Street.
            Assert.Equal("Main St 1", c.Addresses[0].Street);
            Assert.Equal("Land", c.Addresses[0].Country);
            Assert.Equal("iVBORw0KGgo=", c.Photo);

            var written = Save(c, 3);
            Assert.Contains("N:O\\;Brien;Pat;;;", written);
            // The note is checked by reading the saved file back, so its escaping is tested
            // through the reader and not against exact text.
            Assert.Equal(c.Note, new FileItem { FileName = "b.vcf", FilePath = folder }.Load(files).Note);
            Assert.Contains("TEL;TYPE=CELL,PREF:+1 555", written);
            Assert.Contains("EMAIL;TYPE=INTERNET,WORK:pat@example.org", written);
        }

        [Fact]
        public void RoundTripKeepsEveryFieldIn21And30()
        {
            // One 3.0 card holding every field the loop compares, including an X- property with a
            // parameter.
            var text = "BEGIN:VCARD\r\nVERSION:3.0\r\nN:Novak;Janez;Peter;Dr.;ml.\r\nFN:Janez Novak\r\n" +
                "NICKNAME:Jani\r\nTITLE:Boss\r\nORG:Acme;Dev;QA\r\nBDAY:1980-05-04\r\n" +
                "TEL;TYPE=WORK:+386 1 222\r\nEMAIL;TYPE=INTERNET:j@example.org\r\n" +
                "ADR;TYPE=WORK:;;Main 1;Town;Reg;1000;Land\r\nLABEL;TYPE=WORK:Main 1\\nTown\r\n" +
                "URL:http://example.org/\r\nNOTE:Žiga čaka\\nna vlak\r\nUID:u-1\r\nX-EXTRA;X-P=1:keep me\r\nEND:VCARD\r\n";
            var original = Load("c.vcf", text);
            foreach (byte version in new byte[] { 2, 3 })
            {
                // Load first rewrites c.vcf with the original 3.0 text, then Save overwrites it at
                // the given version. So the version 3 pass never reads the version 2 output.
                Save(Load("c.vcf", text), version);
                var back = new FileItem { FileName = "c.vcf", FilePath = folder }.Load(files);
                Assert.Equal(original.FormattedName, back.FormattedName);
                // Name parts, nickname and title are compared as one array, so a value landing in
                // the wrong field also fails.
                Assert.Equal(new[] { original.Name.Family, original.Name.Given, original.Name.Other, original.Name.Prefix, original.Name.Suffix, original.Name.Nickname, original.Name.Title },
                             new[] { back.Name.Family, back.Name.Given, back.Name.Other, back.Name.Prefix, back.Name.Suffix, back.Name.Nickname, back.Name.Title });
                Assert.Equal(original.Org.Name, back.Org.Name);
                // ORG:Acme;Dev;QA splits into Org.Name and the list of units.
                Assert.Equal(new[] { "Dev", "QA" }, back.Org.Units);
                Assert.Equal(original.Birthday, back.Birthday);
                Assert.Equal(original.Phones[0].Text, back.Phones[0].Text);
                Assert.Equal(original.EMails[0].Text, back.EMails[0].Text);
                Assert.Equal(original.Addresses[0].Region, back.Addresses[0].Region);
                Assert.Equal(original.Labels[0].Text, back.Labels[0].Text);
                Assert.Equal(original.Urls[0].Text, back.Urls[0].Text);
                Assert.Equal(original.Note, back.Note);
                // UID is read into Luid.
                Assert.Equal("u-1", back.Luid);
                Assert.Equal("X-EXTRA", back.UnknownVCardItems.Single().Name);
            }
        }

        [Fact]
        public void MultiCardFileIsSplitIntoOneFilePerCard()
        {
            // Three cards in one file, two of them with the same FN.
            var card = "BEGIN:VCARD\r\nVERSION:2.1\r\nFN:{0}\r\nEND:VCARD\r\n";
            File.WriteAllText(Path.Combine(folder, "all.vcf"),
                string.Format(card, "Ann") + string.Format(card, "Bob") + string.Format(card, "Ann"));
            // Loading a multi-card file is expected to throw FileSplitException and leave one file
            // per card, named from FN. The repeated name gets " (1)", and all.vcf itself is gone
            // from the folder.
            Assert.Throws<FileSplitException>(() => new FileItem { FileName = "all.vcf", FilePath = folder }.Load(files));
            var names = Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n);
            Assert.Equal(new[] { "Ann (1).vcf", "Ann.vcf", "Bob.vcf" }, names);
        }

        [Fact]
        public void WindowsContactLoadsAndSavesEveryPart()
        {
            // A Windows Contact file with one entry in most collections. It checks how labels map:
            // Cellular becomes CELL; Preferred and Business on an email become the Preferred flag
            // and WORK; Personal on an address becomes HOME. It also checks that AddressLabel
            // becomes a Label and the Position's Office lands in the business address's Extended
            // field.
            var c = Load("w.contact", "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
                "<c:contact c:Version=\"1\" xmlns:c=\"http://schemas.microsoft.com/Contact\">" +
                "<c:Notes>note</c:Notes><c:Gender>Female</c:Gender>" +
                "<c:ContactIDCollection><c:ContactID><c:Value>id-1</c:Value></c:ContactID></c:ContactIDCollection>" +
                "<c:NameCollection><c:Name><c:FormattedName>Ana Horvat</c:FormattedName><c:FamilyName>Horvat</c:FamilyName>" +
                "<c:GivenName>Ana</c:GivenName><c:Title>Dr.</c:Title></c:Name></c:NameCollection>" +
                "<c:PhoneNumberCollection><c:PhoneNumber><c:Number>+386 1</c:Number><c:LabelCollection><c:Label>Cellular</c:Label></c:LabelCollection></c:PhoneNumber></c:PhoneNumberCollection>" +
                "<c:EmailAddressCollection><c:EmailAddress><c:Address>ana@example.org</c:Address><c:LabelCollection><c:Label>Preferred</c:Label><c:Label>Business</c:Label></c:LabelCollection></c:EmailAddress></c:EmailAddressCollection>" +
                "<c:PhysicalAddressCollection><c:PhysicalAddress><c:Street>Main 1</c:Street><c:Locality>Town</c:Locality><c:AddressLabel>Main 1, Town</c:AddressLabel><c:LabelCollection><c:Label>Personal</c:Label></c:LabelCollection></c:PhysicalAddress>" +
                "<c:PhysicalAddress><c:Street>Office Rd</c:Street><c:LabelCollection><c:Label>Business</c:Label></c:LabelCollection></c:PhysicalAddress></c:PhysicalAddressCollection>" +
                "<c:DateCollection><c:Date><c:Value>1980-05-04T00:00:00Z</c:Value><c:LabelCollection><c:Label>wab:Birthday</c:Label></c:LabelCollection></c:Date>" +
                "<c:Date><c:Value>2000-05-03T13:00:00</c:Value><c:LabelCollection><c:Label>wab:Anniversary</c:Label></c:LabelCollection></c:Date></c:DateCollection>" +
                "<c:PersonCollection><c:Person><c:FormattedName>Bor</c:FormattedName><c:LabelCollection><c:Label>wab:Spouse</c:Label></c:LabelCollection></c:Person></c:PersonCollection>" +
                "<c:PhotoCollection><c:Photo><c:Value c:ContentType=\"image/png\">iVBORw0KGgo=</c:Value></c:Photo></c:PhotoCollection>" +
                "<c:PositionCollection><c:Position><c:Office>Room 7</c:Office><c:Company>Acme</c:Company><c:Department>Dev</c:Department><c:JobTitle>Boss</c:JobTitle><c:LabelCollection><c:Label>Business</c:Label></c:LabelCollection></c:Position></c:PositionCollection>" +
                "</c:contact>");
            Assert.Equal("id-1", c.Luid);
            Assert.Equal("Horvat", c.Name.Family);
            Assert.Equal("Dr.", c.Name.Prefix);
            Assert.Equal("CELL", c.Phones[0].Type);
            Assert.True(c.EMails[0].Preferred);
            Assert.Equal("WORK", c.EMails[0].Type);
            Assert.Equal("HOME", c.Addresses[0].Type);
            Assert.Equal("Main 1, Town", c.Labels[0].Text);
            // Compared on the date part only, so the time-of-day in the stored value does not
            // affect this check.
            Assert.Equal(new DateTime(1980, 5, 4), c.Birthday.Value.Date);
            // Dates, people and gender with no matching vCard field are kept in Metadata as
            // VCARD_X-... entries; Female is expected as "1".
            Assert.Contains(c.Metadata.Parameters, p => p.Name == "VCARD_X-MS-ANNIVERSARY" && p.Value == "20000504");
            Assert.Equal("iVBORw0KGgo=", c.Photo);
            Assert.Equal("Acme", c.Org.Name);
            Assert.Equal("Boss", c.Name.Title);
            Assert.Equal("note", c.Note);
            Assert.Equal("Room 7", c.Addresses[1].Extended);
            Assert.Contains(c.Metadata.Parameters, p => p.Name == "VCARD_X-MS-SPOUSE" && p.Value == "Bor");
            Assert.Contains(c.Metadata.Parameters, p => p.Name == "VCARD_X-WAB-GENDER" && p.Value == "1");

            // The chain runs .contact to vCard 3.0 to .contact. The item is renamed and saved as
            // w.vcf, loaded, renamed again and saved with WinContact.Save, then loaded a third
            // time.
            var vcf = Path.Combine(folder, "w.vcf");
            c.FileName = "w.vcf";
            vCard.Save(c, 3);
            var back = new FileItem { FileName = "w.vcf", FilePath = folder }.Load(files);
            back.FileName = "w2.contact";
            // Switches the reloaded vCard item to the Windows Contact format before
            // WinContact.Save writes it.
            back.FileFormat = ContactsFileFormat.WinContact;
            WinContact.Save(back);
            var again = new FileItem { FileName = "w2.contact", FilePath = folder }.Load(files);
            Assert.Equal(c.FormattedName, again.FormattedName);
            Assert.Equal(c.Phones[0].Text, again.Phones[0].Text);
            Assert.Equal(c.EMails[0].Type, again.EMails[0].Type);
            Assert.Equal(c.Addresses[0].Street, again.Addresses[0].Street);
            Assert.Equal(c.Labels[0].Text, again.Labels[0].Text);
            Assert.Equal(c.Birthday, again.Birthday);
            Assert.Equal(c.Org.Name, again.Org.Name);
            Assert.Equal(c.Photo, again.Photo);
            Assert.Equal("id-1", again.Luid);
            Assert.Equal("Room 7", again.Addresses[1].Extended);
            // Metadata is compared as sorted name-plus-value strings. Entry order may change, but
            // every extra field must survive both conversions.
            Assert.Equal(c.Metadata.Parameters.Select(p => p.Name + p.Value).OrderBy(n => n),
                         again.Metadata.Parameters.Select(p => p.Name + p.Value).OrderBy(n => n));

            // A photo given as a Url is read from that file; the expected Photo is the Base64 of
            // the four bytes written here.
            File.WriteAllBytes(Path.Combine(folder, "tile.png"), new byte[] { 0x89, 0x50, 0x4e, 0x47 });
            var url = Load("u.contact", "<c:contact xmlns:c=\"http://schemas.microsoft.com/Contact\"><c:PhotoCollection><c:Photo>" +
                "<c:Url>" + Path.Combine(folder, "tile.png") + "</c:Url></c:Photo></c:PhotoCollection></c:contact>");
            Assert.Equal("iVBORw==", url.Photo);
        }

        [Fact]
        public void FileNamesComeFromNameEmailOrLuidAndAreNumberedOnClashes()
        {
            // No format is set, so the name gets .vcf and is built from the given and family
            // names. CreateNewFileName also numbers it against files already in the folder, as the
            // end of this test shows.
            var c = new ContactItem { FilePath = folder, FileUtils = files };
            c.Name.Given = "Ana"; c.Name.Family = "Horvat";
            c.CreateNewFileName();
            Assert.Equal("Ana Horvat.vcf", c.FileName);

            c = new ContactItem { FilePath = folder, FileUtils = files, FileFormat = ContactsFileFormat.WinContact };
            // With no name, the part of the email address before '@' is used, and the WinContact
            // format gives .contact.
            c.EMails.Add(new EMail(false, "INTERNET", "pat@example.org"));
            c.CreateFileName();
            Assert.Equal("pat.contact", c.FileName);

            // With no name or email and an empty FormattedName, Luid becomes the file name.
            c = new ContactItem { FilePath = folder, FileUtils = files, Luid = "l-1", FormattedName = "" };
            c.CreateFileName();
            Assert.Equal("l-1.vcf", c.FileName);

            // A '/' in the name becomes '-' in the file name.
            c.FormattedName = "A/B";
            c.CreateFileName();
            Assert.Equal("A-B.vcf", c.FileName);

            // With A-B.vcf and A-B (1).vcf both present, CreateNewFileName moves on to the next
            // free number, (2).
            File.WriteAllText(Path.Combine(folder, "A-B.vcf"), "");
            File.WriteAllText(Path.Combine(folder, "A-B (1).vcf"), "");
            c.CreateNewFileName();
            Assert.Equal("A-B (2).vcf", c.FileName);
        }
    }
}
