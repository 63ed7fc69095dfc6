/*
 * Maps a contact between the in-memory ContactItem and an XML contact document shaped like the
 * sample below. ReadFile first lets ObjectXmlSerializer fill this object's attributed properties
 * and lists from the file, then copies them into the ContactItem. WriteFile runs the other way: it
 * fills the lists from the ContactItem and then serializes this object. Both directions fold work
 * details (job title, company, department, profession, office) in or out of a Business or WORK
 * position. Because WriteFile only appends to the lists, Load and Save always use a fresh
 * instance.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.IO;
using VelnoZa;
using RalleRio.Contact;


namespace RalleRio.Contact.Windows
{
/*
  <contact xmlns='http://schemas.microsoft.com/Contact'>
   <c:Version>1</c:Version>
    <c:Metadata/>
    <c:Notes>abc</c:Notes>
    <c:CreationDate>11111111-1111-1111-1111-111111111111</c:CreationDate>
    <c:Extended> </c:Extended>
    <c:ContactID id='00000000-1'>11111111-1111-1111-1111-111111111111</c:ContactID>
    <c:EmailAddress type='WAB:WORK'></c:EmailAddress>
    <c:Name type='DEFAULT'>
	<c:FormattedName>abc</c:FormattedName>
	<c:Family>abc</c:Family>
	<c:Given>abc</c:Given>
	<c:Title>abc</c:Title>
    </c:Name>
    <c:PhysicalAddress type='WAB:WORK'>
	<c:Street>Street</c:Street>
    </c:PhysicalAddress>
    <c:PhoneNumber type='WAB:WORK'></c:PhoneNumber>
    <c:Photo type='UserTile'>
	<c:Url>blah.jpg</c:Url>
        <c:Value ContentType="image/jpeg">f00</c:Value>
    </c:Photo>
    <c:Position id="00000000-1">
	<c:Label type="WORK">
	    <c:PrimaryLabel>US:0</c:PrimaryLabel>
	</c:Label>
	<c:Company></c:Company>
	<c:JobTitle>Developer</c:JobTitle>
    </c:Position>
  </contact>
*/

public class WinContact {
    
    /// <summary>
    /// WriteFile always sets this to 1.
    /// </summary>
    [SerializeAsXml("c:Version")]
    public int Version { get; set; }

    private Metadata metadata = new Metadata();

    public Metadata Metadata {
        get { return this.metadata; }
        set { this.metadata = value; }
    }

    [SerializeAs("c:Notes")]
    public string Note { get; set; }

    [SerializeAs("c:Gender")]
    public string Gender { get; set; }

    /// <summary>
    /// WriteFile sets this to the save time in UTC, so it does not carry the contact's own creation
    /// time.
    /// </summary>
    [SerializeAs("c:CreationDate")]
    public DateTime Created { get; set; }

    /// <summary>
    /// WriteFile always writes this as a single space.
    /// </summary>
    [SerializeAs("c:Extended")]
    public string Extended { get; set; }

    private List<ContactID> ids = new List<ContactID>();

    [SerializeListAs("c:ContactID")]
    public List<ContactID> IDs {
        get { return this.ids; }
        set { this.ids = value; }
    }

    private List<Email> eMails = new List<Email>();

    [SerializeListAs("c:EmailAddress")]
    public List<Email> EMails {
        get { return this.eMails; }
        set { this.eMails = value; }
    }

    private List<Name> names = new List<Name>();

    [SerializeListAs("c:Name")]
    public List<Name> Names {
        get { return this.names; }
        set { this.names = value; }
    }

    private List<Address> addresses = new List<Address>();

    [SerializeListAs("c:PhysicalAddress")]
    public List<Address> Addresses {
        get { return this.addresses; }
        set { this.addresses = value; }
    }

    private List<Phone> phones = new List<Phone>();

    [SerializeListAs("c:PhoneNumber")]
    public List<Phone> Phones {
        get { return this.phones; }
        set { this.phones = value; }
    }

    private List<Url> urls = new List<Url>();

    [SerializeListAs("c:Url")]
    public List<Url> Urls {
       get { return this.urls; }
       set { this.urls = value; }
    }

    private List<Person> persons = new List<Person>();

    [SerializeListAs("c:Person")]
    public List<Person> Persons {
        get { return this.persons; }
        set { this.persons = value; }
    }

    private List<Date> dates = new List<Date>();

    [SerializeListAs("c:Date")]
    public List<Date> Dates {
        get { return this.dates; }
        set { this.dates = value; }
    }

    private List<Photo> photos = new List<Photo>();

    [SerializeListAs("c:Photo")]
    public List<Photo> Photos {
        get { return this.photos; }
        set { this.photos = value; }
    }

    private List<Position> positions = new List<Position>();

    [SerializeListAs("c:Position")]
    public List<Position> Positions {
        get { return this.positions; }
        set { this.positions = value; }
    }


#region Load
    /// <summary>
    /// Entries are added to the contact's existing lists, so anything already in the contact is
    /// kept alongside what is read.
    /// </summary>
    public void ReadFile(ContactItem contact) {
        using (System.IO.Stream s = contact.FileUtils.OpenRead(contact.FileFullName)) {
            ObjectXmlSerializer.Load(contact.FileUtils, s, this, "contact");
        }

        // Only the first ContactID becomes the Luid, and any later IDs are ignored.
        if (this.IDs.Count > 0) {
            contact.Luid = this.IDs[0].Value;
        }

        bool pref;
        string type;
        // Only the first Name is copied.
        if (this.Names.Count > 0) {
            Name name = this.Names[0];
            contact.FormattedName = name.FormattedName;
            contact.Name.Family = name.Family;
            contact.Name.Given = name.Given;
            contact.Name.Other = name.Other;
            contact.Name.Nickname = name.Nickname;
            // Title and Prefix are joined by a space and trimmed, so a Title of "Dr" with a null
            // Prefix gives "Dr ", which trims to "Dr". WriteFile stores the whole prefix back into
            // Title.
            contact.Name.Prefix = (name.Title + " " + name.Prefix).Trim();
            contact.Name.Suffix = (name.Generation + " " + name.Suffix).Trim();
        }
        foreach (Phone wo in this.Phones) {
            // Inside this namespace the short names Phone, Url and Address resolve to the Windows
            // types, so the contact-side types are written in full.
            RalleRio.Contact.Phone no = new RalleRio.Contact.Phone();
            no.Text = wo.Number;
            // The phone overload of GetLabel receives the new contact phone itself rather than
            // filling out parameters as the other loops do.
            wo.GetLabel(no);
            contact.Phones.Add(no);
        }
        foreach (Email e in this.EMails) {
            e.GetLabel(out pref, out type);
            contact.EMails.Add(new EMail(pref, type, e.Address));
        }
        foreach (Address adr in this.Addresses) {
            adr.GetLabel(out pref, out type);
            contact.Addresses.Add(new RalleRio.Contact.Address {
                Street = adr.Street,
                City = adr.City,
                Region = adr.Region,
                Code = adr.Code,
                Country = adr.Country,
                Pobox = adr.Pobox,
                Extended = adr.Extended,
                Type = type,
                Preferred = pref
            });
            // A non-empty address label also becomes a separate Label entry with the same type.
            if (!string.IsNullOrEmpty(adr.Label)) {
                contact.Labels.Add(new Label(type, adr.Label));
            }
        }
        DateTime t;
        foreach (Date dt in this.Dates) {
            // Dates that do not parse as ISO 8601 are skipped, and any type other than the two
            // cases below is ignored.
            if (Utils.TryParseISO8601(dt.Value, out t)) {
                dt.GetLabel(out pref, out type);
                switch (type) {
                    case "WAB:BIRTHDAY":
                        contact.Birthday = t;
                        break;
                    case "WAB:ANNIVERSARY":
                        // An anniversary stored with a time after noon moves to the next day. For
                        // example, 13:00 yields the following day's date, while exactly 12:00
                        // keeps the same day.
                        if (t.TimeOfDay > new TimeSpan(12, 0, 0))
                            t = t.Date.AddDays(1);
                        contact.Metadata.AddVCard(new VCardItem { Name = "X-MS-ANNIVERSARY", Value = t.ToString("yyyyMMdd") });
                        break;
                }
            }
        }
        foreach (Url url in this.Urls) {
            url.GetLabel(out pref, out type);
            contact.Urls.Add(new RalleRio.Contact.Url {
                 Preferred = pref,
                 Type = type,
                 Text = url.Value
            });
        }
        foreach (Position pos in this.Positions) {
            pos.GetLabel(out pref, out type);
            // Only WORK positions are used. A later one overwrites the title and company of an
            // earlier one, but each non-empty department is appended.
            if (type == "WORK") {
                contact.Name.Title = pos.JobTitle;
                contact.Org.Name = pos.Company;
                if (!string.IsNullOrEmpty(pos.Department)) contact.Org.Units.Add(pos.Department);
                if (!string.IsNullOrEmpty(pos.Profession)) contact.Metadata.AddVCard(new VCardItem { Name = "ROLE", Value = pos.Profession });
                // The office goes into the Extended field of the first WORK address, which only
                // works because the address loop above has already run.
                if (!string.IsNullOrEmpty(pos.Office)) {
                    foreach (RalleRio.Contact.Address wa in contact.Addresses) {
                        if (wa.Type == "WORK") {
                            wa.Extended = pos.Office;
                            break;
                        }
                    }
                }
            }
        }
        foreach (Person p in this.Persons) {
            p.GetLabel(out pref, out type);
            // A "WAB:" prefix is replaced with "X-MS-", so "WAB:SPOUSE" becomes "X-MS-SPOUSE",
            // while "AGENT" is kept as it is. Other person types are dropped.
            switch (type) {
                case "WAB:SPOUSE":
                case "WAB:MANAGER":
                case "WAB:ASSISTANT":
                case "WAB:CHILD":
                case "AGENT":
                    contact.Metadata.AddVCard(new VCardItem { Name = type.StartsWith("WAB:") ? "X-MS-" + type.Substring(4) : type, Value = p.FormattedName });
                    break;
            }
        }
        foreach (Photo ph in this.Photos) {
            ph.GetLabel(out pref, out type);
            // A photo is taken when none is set yet or when it is a USERTILE photo, so a USERTILE
            // photo replaces an earlier one but other types never do.
            if (string.IsNullOrEmpty(contact.Photo) || type == "USERTILE") {
                contact.Photo = ph.Value.Data;
                // When there is no inline data, the file at Url is read and base64-encoded. Any
                // exception is caught, and the photo is then left as the empty inline value.
                if (string.IsNullOrEmpty(contact.Photo) && !string.IsNullOrEmpty(ph.Url)) {
                    try {
                        contact.Photo = Convert.ToBase64String(contact.FileUtils.ReadAllBytes(ph.Url));
                    }
                    catch { };
                }
            }
        }
        contact.Note = this.Note;
        // Only "Female" and "Male" are mapped, to "1" and "2"; any other value adds no item.
        if (!string.IsNullOrEmpty(this.Gender)) {
            string gender = null;
            if (this.Gender == "Female") gender = "1";
            if (this.Gender == "Male") gender = "2";
            if (gender != null) {
                contact.Metadata.AddVCard(new VCardItem { Name = "X-WAB-GENDER", Value = gender });
            }
        }
    }

    /// <summary>
    /// A fresh instance is used so that the lists hold only this file's entries.
    /// </summary>
    public static void Load(ContactItem contact) {
        new WinContact().ReadFile(contact);
    }
#endregion

#region Save
    /// <summary>
    /// The lists must be empty before this runs, since every entry is appended; Save guarantees
    /// this by creating a new instance.
    /// </summary>
    public void WriteFile(ContactItem contact) {
        // The Luid serves as both the element value and its id.
        this.IDs.Add(new ContactID { Value = contact.Luid, ElementID = contact.Luid });
        // Prefix goes into Title and Suffix into Generation, and ReadFile joins each pair back
        // together.
        this.Names.Add(new Name {
            FormattedName = contact.FormattedName,
            Family = contact.Name.Family,
            Given = contact.Name.Given,
            Other = contact.Name.Other,
            Nickname = contact.Name.Nickname,
            Title = contact.Name.Prefix,
            Generation = contact.Name.Suffix
        });
        foreach (RalleRio.Contact.Phone p in contact.Phones) {
            Phone no = new Phone { Number = p.Text };
            no.SetLabel(p);
            // When labelling leaves exactly one label, a second is added: "Business" or "Personal"
            // gets "Voice", and "Fax" gets "Business". Any other single label stays alone.
            if (no.Labels.Count == 1) {
                string t = no.Labels[0];
                if (t == "Business" || t == "Personal") {
                    no.Labels.Add("Voice");
                }
                if (t == "Fax") {
                    no.Labels.Add("Business");
                }
            }
            this.Phones.Add(no);
        }
        foreach (EMail em in contact.EMails) {
            Email ne = new Email { Address = em.Text };
            ne.SetLabel(em);
            this.EMails.Add(ne);
        }
        // Collects work fields from the addresses, the metadata and the organization, and is
        // written only if it ends up non-empty.
        Position mainPos = new Position();
        foreach (RalleRio.Contact.Address adr in contact.Addresses) {
            Address nadr = new Address {
                Street = adr.Street,
                City = adr.City,
                Region = adr.Region,
                Code = adr.Code,
                Country = adr.Country,
                Pobox = adr.Pobox,
                Extended = adr.Extended,
            };
            // SetLabel returns the address type. For WORK, Extended moves to the position's Office
            // and is cleared on the address, the reverse of what ReadFile does.
            if (nadr.SetLabel(adr) == "WORK") {
                mainPos.Office = nadr.Extended;
                nadr.Extended = null;
            }
            this.Addresses.Add(nadr);
        }
        // Each label's text is merged into the first address carrying the label's first type. If
        // there is no such address, or the label has no types, it is written as an extra address
        // holding only the label text.
        foreach (Label l in contact.Labels) {
            Address nadr = new Address { Label = l.Text };
            nadr.SetLabel(l);
            Address ladr = null;
            if (nadr.Labels.Count > 0) {
                string typ = nadr.Labels[0];
                ladr = this.Addresses.Find(delegate(Address o) {
                    return o.Labels.Contains(typ);
                } );
            }
            if (ladr != null) {
                ladr.Label = l.Text;
            } else {
                this.Addresses.Add(nadr);
            }
        }
        // Written in the round-trip "o" format with the wab:Birthday label.
        if (contact.Birthday != null) {
            Date dt = new Date { Value = contact.Birthday.Value.ToString("o") };
            dt.Labels.Add("wab:Birthday");
            this.Dates.Add(dt);
        }
        // Metadata parameters are translated by their vCard name, and names not listed are not
        // written. If several gender parameters are present, the last one wins.
        foreach (MetadataParameter par in contact.Metadata.Parameters) {
            string name = par.VCardName;
            switch (name) {
                case "ROLE":
                    mainPos.Profession = par.Value;
                    break;
                case "X-WAB-GENDER":
                    if (par.Value == "1") this.Gender = "Female";
                    if (par.Value == "2") this.Gender = "Male";
                    break;
                case "X-GENDER":
                    if (par.Value == "Male" || par.Value == "Female") this.Gender = par.Value;
                    break;
                case "X-MS-ANNIVERSARY":
                case "X-ANNIVERSARY":
                    DateTime t;
                    // Anniversaries that do not parse are dropped.
                    if (Utils.TryParseISO8601(par.Value, out t)) {
                        Date dt = new Date { Value = t.ToString("o") };
                        dt.Labels.Add("wab:Anniversary");
                        this.Dates.Add(dt);
                    }

                    break;
                case "X-MS-SPOUSE":
                case "X-SPOUSE":
                case "X-MS-MANAGER":
                case "X-MANAGER":
                case "X-MS-ASSISTANT":
                case "X-ASSISTANT":
                case "X-MS-CHILD":
                case "X-CHILD":
                case "AGENT":
                    // Names with "X-MS-" lose five characters and names with "X-" lose two, so
                    // "X-MS-SPOUSE" and "X-SPOUSE" both pass "SPOUSE" to UppercaseWord before the
                    // "wab:" prefix is added. "AGENT" gets no prefix.
                    if (name.StartsWith("X-")) {
                        name = "wab:" + Utils.UppercaseWord(name.StartsWith("X-MS-") ? name.Substring(5) : name.Substring(2));
                    } else {
                        name = Utils.UppercaseWord(name);
                    }
                    Person p = new Person { FormattedName = par.Value };
                    p.Labels.Add(name);
                    this.Persons.Add(p);
                    break;
            }
        }
        foreach (RalleRio.Contact.Url url in contact.Urls) {
            Url nurl = new Url { Value = url.Text };
            nurl.SetLabel(url);
            this.Urls.Add(nurl);
        }
        
        string photo = contact.Photo;
        if (!string.IsNullOrEmpty(photo)) {
            Photo np = new Photo();
            // A value containing a colon is stored as a Url. Anything else is stored as inline
            // data, with a content type from Utils.ImageType that defaults to JPEG and is
            // lowercased, giving "image/jpeg".
            if (photo.Contains(":")) {
                np.Url = photo;
            } else {
                np.Value.Data = photo;
                np.Value.ContentType = "image/" + (Utils.ImageType(photo) ?? "JPEG").ToLower();
            }
            np.Labels.Add("UserTile");
            this.Photos.Add(np);
        }

        // Runs after the address and metadata loops, since those have already set Office and
        // Profession on this position.
        mainPos.Labels.Add("Business");
        mainPos.JobTitle = contact.Name.Title;
        mainPos.Company = contact.Org.Name;
        if (contact.Org.Units.Count > 0) {
            mainPos.Department = contact.Org.Units[0];
        }
        // The position is added only when IsEmpty returns false.
        if (!mainPos.IsEmpty()) {
            this.Positions.Add(mainPos);
        }

        this.Note = contact.Note;
        this.Extended = " ";
        this.Created = DateTime.UtcNow;
        this.Version = 1;
        // The file is opened for writing only after every field has been filled.
        using (System.IO.Stream s = contact.FileUtils.OpenWrite(contact.FileFullName)) {
            ObjectXmlSerializer.Save(s, this, "c:contact", "http://schemas.microsoft.com/Contact");
        }
    }

    /// <summary>
    /// Uses a new instance each time, because WriteFile appends to the lists and a reused instance
    /// would write earlier entries again.
    /// </summary>
    public static void Save(ContactItem contact) {
        new WinContact().WriteFile(contact);
    }
#endregion
}
}
