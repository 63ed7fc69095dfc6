/*
 * Exercises VelnoZa's ObjectXmlSerializer through Config and FileItemList saves and loads, and
 * checks which exception each kind of bad input raises. It also checks PCItemSerializer turning a
 * ModificationList into restsync XML with its namespaces and back again. Unlisted and Holder exist
 * only to provoke serializer errors. Files go to a fresh temp folder for each test instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using RalleRio;
using RalleRio.Contact;
using VelnoZa;
using Xunit;

namespace RalleRio.Tests
{
    /// <summary>
    /// Saving this list property is expected to throw SerializationException.
    /// </summary>
    public class Unlisted
    {
        [SerializeAs("items")]
        public List<string> Items { get; set; }
    }

    /// <summary>
    /// Loading this Name property from XML is expected to throw DeserializationException.
    /// </summary>
    public class Holder
    {
        [SerializeAs("inner")]
        public Name Inner { get; set; }
    }

    /// <summary>VelnoZa's ObjectXmlSerializer and PCItemSerializer, on what the program stores and sends.</summary>
    public class XmlTests
    {
        readonly TestFileUtils files = new TestFileUtils(Path.Combine(Path.GetTempPath(), "rallerio-test-" + Guid.NewGuid().ToString("N")));

        [Fact]
        public void SavesAndLoadsSettingsAndTheSyncList()
        {
            var config = new Config(files) { UserName = "a&b", EnableHTTPS = false, vCardVersion = 3, FileFormat = ContactsFileFormat.WinContact, UseProxy = 2 };
            config.Save();
            var text = File.ReadAllText(config.ConfigFile);
            Assert.Contains("<UserName>a&amp;b</UserName>", text);
            Assert.Contains("<EnableHTTPS>false</EnableHTTPS>", text);
            // The enum is written as its number, and the password is not written at all.
            Assert.Contains("<FileFormat>2</FileFormat>", text);
            Assert.DoesNotContain("Password", text);
            var back = new Config(files);
            back.Load();
            // vCardVersion comes back as a byte, and Password stays null.
            Assert.Equal(new object[] { "a&b", false, (byte)3, ContactsFileFormat.WinContact, 2, null },
                         new object[] { back.UserName, back.EnableHTTPS, back.vCardVersion, back.FileFormat, back.UseProxy, back.Password });

            // The milliseconds and the UTC kind must both survive the round trip.
            var when = new DateTime(2026, 3, 5, 14, 7, 9, 123, DateTimeKind.Utc);
            var list = new FileItemList(files) { UserName = "u", LastSync = when };
            // The size is above the int range, to check that 64 bits are kept.
            list.FileList.Add(new FileItem { FileName = "a.vcf", FileSize = 5000000000, Modified = when, Luid = "l1" });
            list.FileList.Add(new FileItem { FileName = "b.vcf", FileSize = 2, Modified = when, Luid = "l2" });
            list.Save();
            var loaded = new FileItemList(files);
            loaded.Load();
            Assert.Equal(when, loaded.LastSync);
            Assert.Equal(DateTimeKind.Utc, loaded.LastSync.Kind);
            Assert.Equal(new[] { "a.vcf", "b.vcf" }, loaded.FileList.Select(f => f.FileName));
            Assert.Equal(5000000000, loaded.FileList[0].FileSize);
            Assert.Equal("l2", loaded.FileList[1].Luid);
        }

        [Fact]
        public void SerializerErrors()
        {
            Assert.Throws<SerializationException>(() =>
                ObjectXmlSerializer.Save(new MemoryStream(), new Unlisted { Items = new List<string> { "x" } }, "root"));

            var load = new Func<string, object, Exception>((xml, obj) => Record.Exception(() =>
                ObjectXmlSerializer.Load(files, new MemoryStream(System.Text.Encoding.UTF8.GetBytes(xml)), obj, "dir")));
            // A root element other than "dir" is rejected.
            Assert.IsType<DeserializationException>(load("<other/>", new FileItemList(files)));
            Assert.IsType<DeserializationException>(load("<dir><LastSync>yesterday</LastSync></dir>", new FileItemList(files)));
            // A non-numeric size surfaces as a plain FormatException rather than
            // DeserializationException.
            Assert.IsType<FormatException>(load("<dir><file><sz>big</sz></file></dir>", new FileItemList(files)));
            Assert.IsType<DeserializationException>(load("<dir><inner><family>x</family></inner></dir>", new Holder()));
            // An unknown element is skipped without an error.
            Assert.Null(load("<dir><unknown>1</unknown></dir>", new FileItemList(files)));
        }

        static ContactItem Contact(string luid)
        {
            var c = new ContactItem { Luid = luid, FormattedName = "Ana Horvat", Note = "n" };
            c.Name.Family = "Horvat";
            c.Phones.Add(new Phone(true, "CELL", "+386"));
            c.Categories.Add("friends");
            c.Birthday = new DateTime(1980, 5, 4, 0, 0, 0, DateTimeKind.Utc);
            c.Metadata.AddVCard(new VCardItem { Name = "X-A", Value = "b" });
            return c;
        }

        [Fact]
        public void ModificationsSerializeAsSyncPutSendsThemAndReadBack()
        {
            var list = new ModificationList { new ModificationCreated(Contact("c1")), new ModificationUpdated(Contact("u1")), new ModificationDeleted("d1") };
            var doc = new PCItemSerializer().SerializeList(list);
            var mods = doc.DocumentElement.ChildNodes.Cast<XmlElement>().ToList();
            // Modifications are numbered from 1 in list order, and the numbers are also set back
            // on the list items.
            Assert.Equal(new[] { "1", "2", "3" }, mods.Select(m => m.GetAttribute("number")));
            Assert.Equal(new[] { "created", "updated", "deleted" }, mods.Select(m => m.GetAttribute("type")));
            Assert.Equal(new[] { 1, 2, 3 }, list.Select(m => m.Number));
            var contact = (XmlElement)mods[0]["pim", "http://restsync.org/ns/pim/pim/1/"].FirstChild;
            Assert.Equal("contact", contact.LocalName);
            Assert.Equal("http://restsync.org/ns/pim/contact/1/", contact.NamespaceURI);
            Assert.Equal("http://restsync.org/ns/pim/metadata/1/", contact["metadata", "http://restsync.org/ns/pim/metadata/1/"].NamespaceURI);
            Assert.Equal("true", contact["phone", contact.NamespaceURI].GetAttribute("pref"));
            // The phone type is lowercased in the XML and comes back as "CELL" when read.
            Assert.Equal("cell", contact["phone", contact.NamespaceURI].GetAttribute("type"));
            // A deletion carries only its luid and no pim element.
            Assert.Null(mods[2]["pim", "http://restsync.org/ns/pim/pim/1/"]);

            var created = (ModificationCreated)PCItemSerializer.DeserializeNode(mods[0]);
            var item = (ContactItem)created.Item;
            Assert.Equal(1, created.Number);
            Assert.Equal("c1", item.Luid);
            Assert.Equal("Horvat", item.Name.Family);
            Assert.Equal("+386", item.Phones.Single().Text);
            Assert.True(item.Phones.Single().Preferred);
            Assert.Equal("CELL", item.Phones.Single().Type);
            Assert.Equal("friends", item.Categories.Single());
            // DateTime equality ignores Kind, so only the date value is checked here.
            Assert.Equal(new DateTime(1980, 5, 4), item.Birthday);
            // The vCard extra comes back as a metadata parameter whose name has a "VCARD_" prefix.
            Assert.Equal("VCARD_X-A", item.Metadata.Parameters.Single().Name);
            Assert.IsType<ModificationUpdated>(PCItemSerializer.DeserializeNode(mods[1]));
            Assert.Equal("d1", PCItemSerializer.DeserializeNode(mods[2]).GetLuid());
        }

        [Fact]
        public void DeserializeNodeSkipsUnknownTypesAndToleratesAMissingNumber()
        {
            var doc = new XmlDocument();
            doc.LoadXml("<sync>" +
                "<modification number='1' type='created'><pim><calendar/></pim></modification>" +
                "<modification number='2' type='moved'><luid>x</luid></modification>" +
                "<modification number='3'><luid>x</luid></modification>" +
                "<modification type='DELETED'><luid>x</luid></modification>" +
                "<other/></sync>");
            var nodes = doc.DocumentElement.ChildNodes;
            // A created modification whose pim holds no contact gives null.
            Assert.Null(PCItemSerializer.DeserializeNode(nodes[0]));
            // An unknown type "moved" and a missing type both give null.
            Assert.Null(PCItemSerializer.DeserializeNode(nodes[1]));
            Assert.Null(PCItemSerializer.DeserializeNode(nodes[2]));
            // The type matches regardless of case, and a missing number reads as 0.
            var deleted = PCItemSerializer.DeserializeNode(nodes[3]);
            Assert.Equal(0, deleted.Number);
            Assert.Equal("x", deleted.GetLuid());
            // An element that is not a modification gives null.
            Assert.Null(PCItemSerializer.DeserializeNode(nodes[4]));
        }
    }
}
