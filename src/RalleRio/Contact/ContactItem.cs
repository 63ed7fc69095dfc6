/*
 * Holds contact data and the logic that names contact files. Metadata keeps name/value parameters
 * and stores a vCard item under its name with a "VCARD_" prefix, which MetadataParameter.VCardName
 * strips again. ContactItem extends Item with contact fields tagged for serialization and vCard
 * mapping, and builds a file name from those fields. CreateFileName picks a base name and
 * extension, and the CreateNewFileName overloads then add " (n)" through AppendNumber until the
 * name is free on disk or in a caller's dictionary. The Windows classes model contact XML
 * elements, and PropertyLabel translates type words between vCard and Windows label forms.
 */
using System;
using System.Collections.Generic;
using VelnoZa;
using RalleRio.Contact;
using System.IO;
using System.Text.RegularExpressions;

namespace RalleRio.Contact {
    /// <summary>
    /// A single name/value pair: by the attributes, Name is written under "name" and Value as inner
    /// text.
    /// </summary>
    public class MetadataParameter {
        [SerializeAsXml("name")]
        public string Name { get; set; }
        [SerializeAsInnerText]
        public string Value { get; set; }

        /// <summary>
        /// Strips the six-character "VCARD_" prefix, so "VCARD_X-FOO" gives "X-FOO", and returns
        /// null when the prefix is absent. Name must not be null, or StartsWith throws.
        /// </summary>
        public string VCardName {
            get {
                if (!Name.StartsWith("VCARD_")) {
                    return null;
                }
                return Name.Substring(6);
            }
        }
    }

    /// <summary>
    /// A Metadata counts as empty exactly when it has no parameters. The constructor guarantees a
    /// non-null list.
    /// </summary>
    public class Metadata: IEmptyable {
        [SerializeItemAs("parameter")]
        public List<MetadataParameter> Parameters { get; set; }

        public Metadata() {
            this.Parameters = new List<MetadataParameter>();
        }

        public bool IsEmpty() {
            return this.Parameters.Count == 0;
        }

        public void AddVCard(VCardItem item) {
            // The prefix added here is the one VCardName removes, so a vCard item stored this way
            // can be recovered by name.
            this.Parameters.Add(new MetadataParameter() { Name = "VCARD_" + item.Name, Value = item.Value });
        }        
    }
}

namespace VelnoZa {
    public abstract class Item {
        [RalleRio.Contact.vCardAttribute("UID")]
        public string Luid { get; set; }

        /// <summary>
        /// Readonly and set only by the constructor, so an item's type cannot change after
        /// creation.
        /// </summary>
        public readonly ItemType Type;

        public Item(ItemType itemType) { Type = itemType; }
    }

}


namespace RalleRio.Contact
{
    /// <summary>
    /// Most properties are backed by fields initialised below to empty objects or lists, so they
    /// are non-null until a caller assigns null. FormattedName, Birthday and Note start as null.
    /// </summary>
    public class ContactItem : Item {
        [SerializeAs("metadata", xmlns="http://restsync.org/ns/pim/metadata/1/")]
        public Metadata Metadata { get { return metadata; } set { metadata = value; } }
        [SerializeAs("formattedname")]
        [vCardAttribute("FN")]
        public string FormattedName { get { return formattedName; } set { formattedName = value; } }
        [SerializeAs("name")]
        [vCardAttribute("N")]
        public Name Name { get { return name; } set { name = value; } }

        [vCardAttribute("TEL")]
        [SerializeItemAs("phone")]
        public List<Phone> Phones { get { return phones; } set { phones = value; } }

        [SerializeItemAs("email")]
        [vCardAttribute("EMAIL")]
        public List<EMail> EMails { get { return eMails; } set { eMails = value; } }

        [SerializeItemAs("address")]
        [vCardAttribute("ADR")]
        public List<Address> Addresses { get { return addresses; } set { addresses = value; } }

        [vCardAttribute("BDAY")]
        [SerializeAs("birthday")]
        public DateTime? Birthday { get { return birthday; } set { birthday = value; } }

        [vCardAttribute("URL")]
        [SerializeItemAs("url")]
        public List<Url> Urls { get { return urls; } set { urls = value; } }

        [SerializeAs("org")]
        [vCardAttribute("ORG")]
        public Org Org { get { return org; } set { org = value; } }

        [vCardAttribute("NOTE")]
        [SerializeAs("note")]
        public string Note { get { return note; } set { note = value; } }

        [vCardAttribute("LABEL")]
        [SerializeItemAs("label")]
        public List<Label> Labels { get { return labels; } set { labels = value; } }

        /// <summary>
        /// Categories has a serialization name but no vCard mapping.
        /// </summary>
        [SerializeItemAs("category")]
        public List<string> Categories { get { return categories; } set { categories = value; } }

        [SerializeAs("photo")]
        [vCardAttribute("PHOTO")]
        public string Photo { get; set; }

        /// <summary>
        /// Revision has a vCard mapping but no serialization name. SetRevision fills it in.
        /// </summary>
        [vCardAttribute("REV")]
        public string Revision { get; set; }

        #region Fields
        Metadata metadata = new Metadata();
        string formattedName = null;
        Name name = new Name();
        List<Phone> phones = new List<Phone>();
        List<EMail> eMails = new List<EMail>();
        List<Address> addresses = new List<Address>();
        DateTime? birthday = null;
        List<Url> urls = new List<Url>();
        Org org = new Org();
        string note;
        List<Label> labels = new List<Label>();
        List<string> categories = new List<string>();
        #endregion

        /// <summary>
        /// The file location state is used by the naming methods. FileUtils must be set before the
        /// parameterless CreateNewFileName is called.
        /// </summary>
        public string FileName;
        public string FilePath;
        public ContactsFileFormat FileFormat;
        public IFileUtils FileUtils;
        // Other vCard tags
        public List<VCardItem> UnknownVCardItems = new List<VCardItem>();

        #region VelnoZa.Item interface
        public ContactItem() : base(ItemType.Contact) {}
        #endregion
        /// <summary>
        /// The getter joins folder and name. The setter splits a full path, so setting "dir\\a.vcf"
        /// gives FilePath "dir" and FileName "a.vcf".
        /// </summary>
        public string FileFullName { get { return Path.Combine(FilePath, FileName); } set { FilePath = Path.GetDirectoryName(value); FileName = Path.GetFileName(value); } }
        /// <summary>
        /// Returns the extension without a dot: "contact" for WinContact and "vcf" for any other
        /// format.
        /// </summary>
        public static string GetExt(ContactsFileFormat format) { return format == ContactsFileFormat.WinContact ? "contact" : "vcf"; }
        /// <summary>
        /// Tests the suffix case-insensitively, so whole file names such as "Ann.VCF" also pass. A
        /// null argument throws.
        /// </summary>
        public static bool IsSupportedExt(string ext) { return ext.EndsWith(".vcf", StringComparison.OrdinalIgnoreCase) || ext.EndsWith(".contact", StringComparison.OrdinalIgnoreCase); }
        /// <summary>
        /// Converts to UTC first. 'T' and 'Z' are literal in the format, giving eight date digits,
        /// T, six 24-hour time digits, then Z.
        /// </summary>
        public void SetRevision(DateTime d) { Revision = d.ToUniversalTime().ToString("yyyyMMddTHHmmssZ"); }

        /// <summary>
        /// Builds one character class of every invalid file-name character. Backslashes are doubled
        /// so that they are not read as escapes inside the class.
        /// </summary>
        static Regex regexInvalidPathChars = new Regex("[" + new string(Path.GetInvalidFileNameChars()).Replace("\\", "\\\\") + "]");

        public void CreateFileName() {
            var fileName = FormattedName;
            if(string.IsNullOrEmpty(fileName)) {
                // Joins the name parts with single spaces and trims. Given "Ann", Other "B" and
                // Family "Lee" give "Ann B Lee". With Other empty this is "Ann Lee", and if all
                // parts are empty it trims to "", which falls through to the e-mail step.
                fileName = (Name.Given + " " + (string.IsNullOrEmpty(Name.Other) ? null : Name.Other + " ") + Name.Family).Trim();
            }

            if (string.IsNullOrEmpty(fileName) && EMails.Count > 0) {
                fileName = EMails[0].Text;
                var ix = fileName.IndexOf('@');
                if(ix > 0) {
                    fileName = fileName.Substring(0, ix);
                }
            }

            if (string.IsNullOrEmpty(fileName)) {
                // When Luid is null a new GUID is used, so repeated calls give different names.
                fileName = Luid ?? Guid.NewGuid().ToString();
            }
            // Clean fileName from invalid characters.
            fileName = regexInvalidPathChars.Replace(fileName, "-");
            FileName = fileName + "." + GetExt(FileFormat);
        }

        /// <summary>
        /// Inserts the number before the last dot: ("Ann.vcf", 2) gives "Ann (2).vcf", ("a.b.vcf",
        /// 1) gives "a.b (1).vcf", and a name with no dot gets " (n)" at the end.
        /// </summary>
        public static string AppendNumber(string fileName, int number) {
            var num = " (" + number + ")";
            var ix = fileName.LastIndexOf('.');
            if (ix < 0) { return fileName + num; } else { return fileName.Insert(ix, num); }
        }

        /// <summary>
        // Создает имя файла на основе полей контакта Name или E-Mail и проверяет существует
        // ли уже файл с таким именем в папке. Если имя файла занято, то добавляет к нему
        // дополнительный порядковый номер.
        // </summary>
        public void CreateNewFileName() {
            CreateFileName();
            var fileName = FileName;
            int n = 1;
            // Each retry starts from the base name, so numbers do not stack: "Ann.vcf", then "Ann
            // (1).vcf", "Ann (2).vcf" and so on. The loop runs until FileUtils reports no file.
            while (FileUtils.FileExists(Path.Combine(FilePath, FileName))) {
                FileName = AppendNumber(fileName, n);
                ++n;
            }
        }

        public void CreateNewFileName(IDictionary<string, bool> list) {
            CreateFileName();
            var baseName = FileName;
            int counter = 1;
            // Keys are compared in lower case, so "ANN.vcf" clashes with a stored "ann.vcf". The
            // dictionary must hold lower-case keys for this to match.
            while (list.ContainsKey(FileName.ToLower())) {
                FileName = AppendNumber(baseName, counter);
                ++counter;
            }
            // Reserves the chosen name, so later calls with the same dictionary pick different
            // names. The dictionary must be writable.
            list.Add(FileName.ToLower(), true);
        }

        /// <summary>
        /// Passes Note and every label's text through Utils.FixEOL. The Labels list must not
        /// contain null entries.
        /// </summary>
        public void FixEOL() {
            Note = Utils.FixEOL(Note);
            foreach (var label in Labels) { label.Text = Utils.FixEOL(label.Text); }
        }

    }
}

namespace RalleRio.Contact.Windows {

    /// <summary>
    /// Every element starts with the same fixed ElementID set in the constructor. Subclasses
    /// inherit it unless a caller overwrites it.
    /// </summary>
    public class ContactElement {
        [SerializeAsXml("c:ElementID")]
        public string ElementID { get; set; }

        public ContactElement() {
            ElementID = "d1084c69-1241-4f0a-929e-3923644e33b6";
        }
    }

    public class PropertyLabel : ContactElement {
        [SerializeListAs("c:Label")]
        public List<string> Labels { get { return labels; } set { labels = value; } }

        /// <summary>
        /// WinContactTypes and ContactTypes are parallel: the word at index i in one array maps to
        /// the word at index i in the other.
        /// </summary>
        static string[] WinContactTypes = new[] { "Personal", "Business", "Preferred", "Cellular" };
        static string[] ContactTypes = new[] { "Home", "Work", "Pref", "Cell" };

        static string vCardToContact(string typ) {
            // "ISDN" skips normalisation through Utils.UppercaseWord. A normalised word found in
            // ContactTypes is swapped for its Windows partner, so "Cell" becomes "Cellular", and
            // any other word is returned as is.
            if (typ != "ISDN") { typ = Utils.UppercaseWord(typ); }
            var ix = Array.IndexOf(ContactTypes, typ);
            if (ix >= 0) {
                typ = WinContactTypes[ix];
            }
            return typ;
        }

        static string ContactTovCard(string typ) {
            // The match is case-sensitive. "Business" maps to "Work" and is returned as "WORK",
            // while an unmapped "Fax" comes back as "FAX".
            var ix = Array.IndexOf(WinContactTypes, typ);
            if (ix >= 0) {
                typ = ContactTypes[ix];
            }
            return typ.ToUpper();
        }

        /// <summary>
        /// Each label goes through the Type setter, so the first mapped label becomes Type,
        /// "Preferred" sets Preferred and later ones go to MoreTypes. An empty list leaves Type
        /// unchanged.
        /// </summary>
        public void GetLabel(TypePref obj) {
            foreach (var l in labels) { obj.Type = ContactTovCard(l); }
        }

        /// <summary>
        /// Any "Preferred" label sets pref. typ becomes the first other label converted to vCard
        /// form, and later labels are ignored. ["Business","Preferred","Cellular"] gives true and
        /// "WORK", and an empty list gives false and "".
        /// </summary>
        public void GetLabel(out bool pref, out string typ) {
            pref = false;
            typ = "";
            foreach (var l in labels) {
                if (l == "Preferred") { pref = true; continue; }
                if (typ.Length == 0) { typ = ContactTovCard(l); continue; }
            }
        }

        /// <summary>
        /// Appends to the existing labels without clearing them, in the order Type, "Preferred",
        /// then MoreTypes, so a second call adds duplicates. MoreTypes must not be null. The return
        /// value is the unconverted vCard Type.
        /// </summary>
        public string SetLabel(TypePref obj) {
            string typ = obj.Type;
            if(!string.IsNullOrEmpty(typ)) {
                labels.Add(vCardToContact(typ));
            }
            if (obj.Preferred) { labels.Add("Preferred"); }
            foreach(var t in obj.MoreTypes) {
                labels.Add(vCardToContact(t));
            }
            return typ;
        }

        #region Fields
        List<string> labels = new List<string>();
        #endregion
    }

    public class ContactID : ContactElement {
        [SerializeAs("c:Value")]
        public string Value { get; set; }
    }

    public class Email : PropertyLabel, IEmptyable {
        [SerializeAs("c:Type")]
        public string Type { get; set; }
        [SerializeAs("c:Address")]
        public string Address { get; set; }

        /// <summary>
        /// Every new e-mail element starts with Type "SMTP". Emptiness depends on Address alone.
        /// </summary>
        public Email() { Type = "SMTP"; }
        public bool IsEmpty() { return string.IsNullOrEmpty(Address); }
    }

    public class Name : ContactElement, IEmptyable {
        [SerializeAs("c:NickName")]
        public string Nickname { get; set; }
        [SerializeAs("c:Title")]
        public string Title { get; set; }
        [SerializeAs("c:Generation")]
        public string Generation { get; set; }
        [SerializeAs("c:FormattedName")]
        public string FormattedName { get; set; }
        [SerializeAs("c:FamilyName")]
        public string Family { get; set; }
        [SerializeAs("c:MiddleName")]
        public string Other { get; set; }
        [SerializeAs("c:GivenName")]
        public string Given { get; set; }
        [SerializeAs("c:Prefix")]
        public string Prefix { get; set; }
        [SerializeAs("c:Suffix")]
        public string Suffix { get; set; }

        /// <summary>
        /// Generation, Prefix and Suffix do not count, so a name holding only a prefix is still
        /// empty.
        /// </summary>
        public bool IsEmpty() {
            return string.IsNullOrEmpty(Family) && string.IsNullOrEmpty(Given) &&
                string.IsNullOrEmpty(Other) && string.IsNullOrEmpty(Nickname) &&
                string.IsNullOrEmpty(Title) && string.IsNullOrEmpty(FormattedName);
        }
    }

    public class Address : PropertyLabel, IEmptyable {
        [SerializeAs("c:Country")]
        public string Country { get; set; }
        [SerializeAs("c:PostalCode")]
        public string Code { get; set; }
        [SerializeAs("c:Region")]
        public string Region { get; set; }
        [SerializeAs("c:Locality")]
        public string City { get; set; }
        [SerializeAs("c:Street")]
        public string Street { get; set; }
        [SerializeAs("c:POBox")]
        public string Pobox { get; set; }
        [SerializeAs("c:ExtendedAddress")]
        public string Extended { get; set; }
        [SerializeAs("c:AddressLabel")]
        public string Label { get; set; }

        /// <summary>
        /// Label does not count towards emptiness, only the seven address parts do.
        /// </summary>
        public bool IsEmpty() {
            return string.IsNullOrEmpty(Pobox) && string.IsNullOrEmpty(Extended) && string.IsNullOrEmpty(Street) &&
                string.IsNullOrEmpty(City) && string.IsNullOrEmpty(Region) && string.IsNullOrEmpty(Code) &&
                string.IsNullOrEmpty(Country);
        }
    }

    public class Phone : PropertyLabel {
        [SerializeAs("c:Number")]
        public string Number { get; set; }
    }

    public class Url : PropertyLabel {
        [SerializeAs("c:Value")]
        public string Value { get; set; }
    }

    public class Person : PropertyLabel {
        [SerializeAs("c:FormattedName")]
        public string FormattedName { get; set; }
    }

    public class Date : PropertyLabel {
        [SerializeAs("c:Value")]
        public string Value { get; set; }
    }

    public class PhotoValue {
        [SerializeAsXml("c:ContentType")]
        public string ContentType { get; set; }
        [SerializeAsInnerText]
        public string Data { get; set; }
    }

    public class Photo: PropertyLabel {
        [SerializeAs("c:Url")]
        public string Url { get; set; }
        [SerializeAs("c:Value")]
        public PhotoValue Value { get { return photoValue; } set { photoValue = value; } }
        #region Fields

        /// <summary>
        /// Initialised so that Value is non-null unless a caller assigns null.
        /// </summary>
        PhotoValue photoValue = new PhotoValue();
        #endregion
    }

    public class Position : PropertyLabel, IEmptyable {
        [SerializeAs("c:Profession")]
        public string Profession { get; set; }
        [SerializeAs("c:Office")]
        public string Office { get; set; }
        [SerializeAs("c:Department")]
        public string Department { get; set; }
        [SerializeAs("c:JobTitle")]
        public string JobTitle { get; set; }
        [SerializeAs("c:Company")]
        public string Company { get; set; }

        public bool IsEmpty() {
            return string.IsNullOrEmpty(Profession) && string.IsNullOrEmpty(Office) && string.IsNullOrEmpty(Department)
                && string.IsNullOrEmpty(JobTitle) && string.IsNullOrEmpty(Company);
        }
    }
}
