/*
 * Converts ContactItem objects to and from vCard 2.1 and 3.0 text, matching lines to properties
 * tagged with vCardAttribute through cached reflection. WriteFile emits BEGIN and VERSION, walks
 * the tagged properties recursively (a collection gives one line per element), then metadata and
 * kept unknown lines, then END. ReadFile calls Parse once per card to fill Items with unfolded,
 * decoded lines; deserializeObject copies matching items into the contact and marks them Known,
 * and the leftovers go to Metadata or UnknownVCardItems. A file holding several cards is split
 * into one new file per card. Version, StreamEncoding and the stream fields are instance state
 * that these steps share.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Reflection;
using System.Xml;


namespace RalleRio.Contact
{
    /// <summary>
    /// XmlAttribute-like attribute keeping NodeName.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field)]
    public class vCardAttribute : VelnoZa.SerializeAttribute
    {
        /// <summary>
        /// NodeName is the vCard line name that a tagged property is written to and read from.
        /// </summary>
        public vCardAttribute(string nodeName)
            : base(nodeName)
        {
        }
    }
}

namespace VelnoZa
{
    /// <summary>
    /// Base SerializeAttribute keeping NodeName.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public abstract class SerializeAttribute : Attribute
    {
        public SerializeAttribute(string nodeName)
        {
            NodeName = nodeName;
        }
        public string NodeName { get; private set; }
    }
}

namespace RalleRio.Contact
{
    public class vCard
    {
        /// <summary>
        /// Unknown means two things: while parsing, that no ENCODING parameter was given; in
        /// DetectEncoding, non-ASCII text without control characters, which WriteRawValue then
        /// writes as it is.
        /// </summary>
        public enum TransferEncoding
        {
            Unknown = -1,
            QuotedPrintable,
            Base64,
            SevenBit,
        }
        #region Messy code related to vCardAttribute (XmlAttribute-like) and inherited attributes

        /// <summary>
        /// Lines of the card being parsed; Parse clears and refills it, and deserializeObject
        /// searches it by name.
        /// </summary>
        private List<VCardItem> Items = new List<VCardItem>();

        /// <summary>
        /// Bound by WriteFile to the writer it opens; every Write method writes here.
        /// </summary>
        internal TextWriter outStream;
        /// <summary>
        /// Bound by ReadFile; Parse casts it to StreamReader to read CurrentEncoding.
        /// </summary>
        internal TextReader inStream;
        /// <summary>
        /// Encoding of the file; Parse replaces it with the encoding the reader detected, and
        /// values are turned into bytes with it for QUOTED-PRINTABLE and BASE64.
        /// </summary>
        private Encoding StreamEncoding;
        /// <summary>
        /// Below 3 selects 2.1 output and rules, 3 or more selects 3.0; Parse sets 2 or 3 from a
        /// VERSION line, and a fresh instance starts at 0, which counts as 2.1.
        /// </summary>
        internal byte Version;
        /// <summary>
        /// Pairs a tagged property with the vCardAttribute that names its line.
        /// </summary>
        private struct PropAttrInfo
        {
            public PropertyInfo Property;
            public vCardAttribute Attribute;
        }

        /// <summary>
        /// Cache for the reflection on [vCardAttribute] properties used by serializeObjectIntoStream(object obj)
        /// </summary>
        private static Dictionary<Type, List<PropAttrInfo>> PropAttrCache =
            new Dictionary<Type, List<PropAttrInfo>>();

        /// <summary>
        /// Shared by every type without tagged properties, so each such type caches this one empty
        /// list instead of allocating its own.
        /// </summary>
        private static List<PropAttrInfo> PropAttrEmpty = new List<PropAttrInfo>(0);


        /// <summary>
        /// Item names whose BASE64 values Parse keeps as encoded text instead of decoding them.
        /// </summary>
        private static string[] BinaryItemNames = { "PHOTO", "LOGO", "SOUND", "KEY" };

        /// <summary>
        /// Guesses QUOTED-PRINTABLE / 7bit / unknown encoding for specified text
        /// </summary>
        public TransferEncoding DetectEncoding(string s, out bool isNotAscii)
        {
            // Control characters (tab, CR and LF among them) or a trailing space force an
            // encoding: BASE64 for 3.0, QUOTED-PRINTABLE for 2.1. Otherwise any character above
            // 127 gives Unknown and pure ASCII gives SevenBit; for example 'café' returns Unknown
            // with isNotAscii true, and 'a<tab>b' returns Base64 under 3.0.
            int controlChars = 0;
            int nonAsciiChars = 0;
            foreach (char c in s)
            {
                if (Char.IsControl(c))
                {
                    controlChars++;
                }
                else if (Convert.ToInt32(c) > 127)
                {
                    nonAsciiChars++;
                }
            }
            if (s.EndsWith(" "))
            {
                // trailing whitespace is not PrintableASCII (http://en.wikipedia.org/wiki/ASCII#ASCII_printable_characters)
                controlChars++;
            }
            isNotAscii = nonAsciiChars > 0;

            if (controlChars > 0)
            {
                return Version >= 3 ? TransferEncoding.Base64 : TransferEncoding.QuotedPrintable;
            }
            return nonAsciiChars > 0 ? TransferEncoding.Unknown : TransferEncoding.SevenBit;
        }

        protected void WriteBinary(string s)
        {
            // Writes the ENCODING parameter and the colon, then the value with CR and LF removed,
            // passed through MimeUtils.FoldData; the caller must already have written the name and
            // any other parameters.
            outStream.Write(Version < 3 ? ";ENCODING=BASE64:" : ";ENCODING=b:");
            outStream.WriteLine(MimeUtils.FoldData(s.Replace("\r", "").Replace("\n", "")));
        }

        protected void WriteRawValue(string value)
        {
            // A null or empty value becomes a bare colon, so no parameters are added to the line.
            if (string.IsNullOrEmpty(value))
            {
                outStream.WriteLine(':');
                return;
            }
            bool isNotAscii;
            TransferEncoding enc = DetectEncoding(value, out isNotAscii);
            // 2.1 output declares the charset of non-ASCII text; 3.0 output never writes CHARSET.
            if (isNotAscii && Version < 3)
            {
                outStream.Write(";CHARSET=");
                outStream.Write(StreamEncoding.WebName);
            }

            switch (enc)
            {
                case TransferEncoding.Base64:
                    // The text becomes bytes with StreamEncoding before BASE64, so it has to be
                    // decoded with that same encoding on reading.
                    WriteBinary(Convert.ToBase64String(StreamEncoding.GetBytes(value)));
                    break;
                case TransferEncoding.QuotedPrintable:
                    outStream.Write(";ENCODING=QUOTED-PRINTABLE:");
                    outStream.WriteLine(MimeUtils.QuotedPrintableEncode(StreamEncoding.GetBytes(value), 0));
                    break;
                // SevenBit and Unknown both land here and are written as they are.
                default:
                    outStream.Write(':');
                    outStream.WriteLine(value);
                    break;
            }
        }

        protected void WriteStructValue(string value)
        {
            // 3.0 escapes commas and turns each CRLF into a literal backslash-n, so 'a,b' CRLF 'c'
            // goes out as 'a\,b\nc' and raises no control-character encoding; a lone CR or LF is
            // left as it is and still forces BASE64.
            if (Version >= 3 && value != null)
            {
                value = value.Replace(",", "\\,").Replace("\r\n", "\\n");
            }
            WriteRawValue(value);
        }
        public static string EscapeValue(string value)
        {
            if (value == null)
            {
                return null;
            }
            // Backslashes are doubled before semicolons get theirs, so the added escapes are not
            // doubled again: 'a\b;c' becomes 'a\\b\;c'.
            return value.Replace("\\", "\\\\").Replace(";", "\\;");
        }
        protected void WriteValue(string value)
        {
            // In 3.0, EscapeValue runs before WriteStructValue, so the backslashes added for
            // commas and newlines are not doubled; 2.1 writes the text unescaped.
            if (Version >= 3)
            {
                WriteStructValue(EscapeValue(value));
            }
            else
            {
                WriteRawValue(value);
            }
        }

        protected void WritePhoto(string s)
        {

            // Text that decodes as BASE64 is taken as image data: a TYPE parameter is added when
            // Utils.ImageType returns a name, and the original text is written as binary.
            try
            {
                byte[] imageData = Convert.FromBase64String(s);
                string imageType = Utils.ImageType(imageData);
                if (imageType != null)
                {
                    outStream.Write(";TYPE=" + imageType);
                }
                WriteBinary(s);
            }
            catch (FormatException)
            {
                // Not BASE64: text the Uri constructor accepts as an absolute URI gets VALUE=URL
                // (2.1) or VALUE=uri (3.0); in both cases the text is then written as ordinary
                // escaped text.
                try
                {
                    new Uri(s);
                    outStream.Write(Version < 3 ? ";VALUE=URL" : ";VALUE=uri");
                }
                catch (UriFormatException) { }
                WriteValue(s);
            }
        }
        private static string toString(object o)
        {
            // bool becomes lowercase true or false, DateTime a yyyyMMdd date, and anything else
            // its ToString() text.
            if (o is bool)
                return (bool)o ? "true" : "false";
            if (o is DateTime)
            {
                DateTime dt = (DateTime)o;
                // Times after noon round up to the next day: 13:00 on the 5th is written as the
                // 6th, while exactly 12:00 stays on the 5th.
                if (dt.TimeOfDay > new TimeSpan(12, 0, 0))
                {
                    dt = dt.Date.AddDays(1);
                }
                return dt.ToString("yyyyMMdd");
            }
            return o.ToString();
        }
        private static bool isNullOrEmpty(object obj)
        {
            if (obj == null)
            {
                return true;
            }
            // Null counts as empty; otherwise an object can be empty only by implementing
            // VelnoZa.IEmptyable, whose IsEmpty then decides.
            VelnoZa.IEmptyable emptyable = obj as VelnoZa.IEmptyable;
            return emptyable == null ? false : emptyable.IsEmpty();
        }

        /// <summary>
        /// Struct values go out as one line with their own parameters, followed by the lines of
        /// their own attributed properties (Name's NICKNAME and TITLE). Strings and value types go
        /// out as one line, skipped when their text is empty. Any other object is flattened into
        /// its own attributed properties, and attr is then unused.
        /// </summary>
        protected void serializeObjectIntoStream(object obj, vCardAttribute attr)
        {
            IvCardStruct voStruct = obj as IvCardStruct;
            if (voStruct != null)
            {
                outStream.Write(attr.NodeName);
                VCardType voType = voStruct as VCardType;
                if (voType != null)
                {
                    voType.WritevCardParameters(this);
                }
                WriteStructValue(voStruct.vCardValue(this));
                serializeObjectIntoStream(obj);
            }
            else if (obj is string || Utils.IsValueType(obj.GetType()))
            {
                string value = vCard.toString(obj);
                // When the text is empty nothing is written, not even the name.
                if (value.Length > 0)
                {
                    outStream.Write(attr.NodeName);
                    // PHOTO text may be BASE64 image data or a URI, so it goes through
                    // WritePhoto's detection.
                    if (attr.NodeName == "PHOTO")
                    {
                        WritePhoto(value);
                    }
                    else
                    {
                        WriteValue(value);
                    }
                }
            }
            else
            {
                serializeObjectIntoStream(obj);
            }
        }

        private static List<PropAttrInfo> GetPropertyInfos(Type typ)
        {
            List<PropAttrInfo> r;
            // Reflection runs once per type; later calls return the cached list, in the order
            // GetProperties gave the properties.
            if (!PropAttrCache.TryGetValue(typ, out r))
            {
                PropAttrInfo pi;
                PropertyInfo[] properties = typ.GetProperties();
                r = PropAttrEmpty;
                foreach (PropertyInfo property in properties)
                {
                    // Only the first vCardAttribute on a property is used; the break skips any
                    // others.
                    foreach (vCardAttribute vca in property.GetCustomAttributes(typeof(vCardAttribute), false))
                    {
                        pi.Attribute = vca;
                        pi.Property = property;
                        // The shared empty list is replaced by a new list only when the first
                        // tagged property turns up.
                        if (r == PropAttrEmpty)
                        {
                            r = new List<PropAttrInfo>();
                        }
                        r.Add(pi);
                        break;
                    }
                }
                r.TrimExcess();
                PropAttrCache.Add(typ, r);
            }
            return r;
        }

        protected void serializeObjectIntoStream(object obj)
        {
            object value;
            ICollection valueList;
            // Each tagged property that is neither null nor IEmptyable-empty is written; a
            // collection writes one line per element under the same node name, so two elements
            // give two lines.
            foreach (PropAttrInfo pi in GetPropertyInfos(obj.GetType()))
            {
                value = pi.Property.GetValue(obj, null);
                if (!isNullOrEmpty(value))
                {
                    valueList = value as ICollection;
                    if (valueList != null)
                    {
                        foreach (object o in valueList)
                        {
                            serializeObjectIntoStream(o, pi.Attribute);
                        }
                    }
                    else
                    {
                        serializeObjectIntoStream(value, pi.Attribute);
                    }
                }
            }
        }

        #endregion

        #region .vCard Serialize (generic)

        protected void WriteItem(VCardItem vItem)
        {
            // outputs VCard item, like
            // NICKNAME;TYPE=GUMMY;CHARSET=WIN1250:Lord of the Hunchbacks
            outStream.Write(vItem.Name);
            // A parameter without a name is written bare, as ';HOME' instead of ';TYPE=HOME'.
            foreach (VCardParameter vParam in vItem.Parameters)
            {
                outStream.Write(';');
                if (!string.IsNullOrEmpty(vParam.ParamName))
                {
                    outStream.Write(vParam.ParamName);
                    outStream.Write('=');
                }
                outStream.Write(vParam.ParamValue);
            }
            // Binary items still hold the BASE64 text that was read, so they are written with a
            // BASE64 ENCODING parameter and no re-encoding; other values go through WriteRawValue,
            // which chooses the encoding again and may add CHARSET.
            if (vItem.Binary)
            {
                WriteBinary(vItem.Value);
            }
            else
            {
                WriteRawValue(vItem.Value);
            }
        }

        protected void WriteFile(ContactItem contact)
        {
            // outStream is bound to the new writer for the whole write, and the writer is disposed
            // at the end, so every Write call has to happen inside this block.
            using (Stream stream = contact.FileUtils.OpenWrite(contact.FileFullName))
            using (TextWriter tw = outStream = new StreamWriter(stream, StreamEncoding))
            {
                outStream.WriteLine("BEGIN:VCARD");
                outStream.Write("VERSION:");
                // Only 2.1 or 3.0 is written, chosen by Version.
                outStream.WriteLine(Version < 3 ? "2.1" : "3.0");
                serializeObjectIntoStream(contact);

                string sName;
                // Metadata entries without a vCard name are skipped; the rest are written as raw
                // values with no parameters.
                foreach (MetadataParameter metaParam in contact.Metadata.Parameters)
                {
                    sName = metaParam.VCardName;
                    if (sName != null)
                    {
                        outStream.Write(sName);
                        WriteRawValue(metaParam.Value);
                    }
                }
                // unknown values must be exported at last
                //  - to avoid duplicates when multiple same entries are present, like 
                //    BEGIN:VCARD,FN:A,BDAY:A,TEL:A,VERSION:2.1,END:VCARD
                //    VERSION is unknown, but is exported twice because of BDAY:A
                //    (like "VERSION:2.1 \n TEL:A\n VERSION:2.1") 
                //  - because of avoiding dependence on write seqvence of attributes
                foreach (VCardItem vItem in contact.UnknownVCardItems)
                {
                    WriteItem(vItem);
                }

                outStream.WriteLine("END:VCARD");
            }
        }

        #endregion

        #region .vCard Serialize

        public static void Save(ContactItem contact, byte version)
        {
            // A new instance for each save, so no encoding, version or stream from another read or
            // write carries over.
            vCard vc = new vCard() { StreamEncoding = Utils.DefaultEncoding(), Version = version };
            vc.WriteFile(contact);
        }

        #endregion

        #region .vCard Deserialize

        public void ReadFile(ContactItem contact)
        {
            // The first Parse must search for a BEGIN:VCARD line.
            beginVcardParsed = false;

            // files starts with the source file's lowercased name and is passed to every
            // CreateNewFileName call made while splitting.
            int cardCount = 0;
            Dictionary<string, bool> files = new Dictionary<string, bool>();
            files.Add(contact.FileName.ToLower(), true);

            StreamEncoding = Utils.DefaultEncoding();
            string filename = contact.FileFullName;
            using (Stream stream = contact.FileUtils.OpenRead(filename))
            using (TextReader tr = inStream = new StreamReader(stream, StreamEncoding, true))
            {
                for (; ; )
                {
                    bool has = Parse();
                    // A card is written to a file of its own only once the source is known to hold
                    // more than one card: with two cards, card one is written when card two parses
                    // and card two when the third Parse returns false; a lone card is never
                    // rewritten and stays in the caller's contact.
                    if (cardCount > 0 && (has || cardCount > 1))
                    {
                        contact.CreateNewFileName(files);
                        WriteFile(contact);
                        // Each later card fills a new ContactItem that keeps the folder and file
                        // utilities.
                        contact = new ContactItem() { FilePath = contact.FilePath, FileUtils = contact.FileUtils };
                    }
                    if (!has)
                    {
                        break;
                    }
                    // deserializeObject sets Known on each item it uses; those still false
                    // afterwards are this card's leftovers.
                    foreach (VCardItem item in Items)
                    {
                        item.Known = false;
                    }
                    deserializeObject(contact);
                    // Unknown items the contact held before are dropped, so only this card's
                    // leftovers are written back.
                    contact.UnknownVCardItems.Clear();
                    foreach (VCardItem item in Items)
                    {
                        if (!item.Known)
                        {
                            // Short, parameterless, non-binary leftovers go to Metadata. The rest
                            // are kept verbatim and written back by WriteFile after the known
                            // properties.
                            if (!item.Binary && item.Parameters.Count == 0 && item.Value.Length < 200)
                            {
                                // is it fixable? Maybe in Metadata...
                                contact.Metadata.AddVCard(item);
                            }
                            else
                            {
                                // not writen to the vCard
                                contact.UnknownVCardItems.Add(item);
                            }
                        }
                    }
                    cardCount++;
                }
            }
            // After a split every card has been written to a new file, so the source file is
            // deleted and FileSplitException is raised for the caller.
            if (cardCount > 1)
            {
                contact.FileUtils.Delete(filename);
                throw new FileSplitException();
            }
        }
        public static void Load(ContactItem contact)
        {
            // Throws FileSplitException when the file held more than one card.
            new vCard().ReadFile(contact);
        }

        /// <summary>
        /// True when the END:VCARD that closed the previous card was directly followed by
        /// BEGIN:VCARD; that line is already consumed, so the next Parse must not search for it, or
        /// it would skip a whole card.
        /// </summary>
        private bool beginVcardParsed = false;
        public bool Parse()
        {
            // Reads one card into Items, from after BEGIN:VCARD up to END:VCARD or the end of
            // input, unfolding lines and decoding values; Version keeps its earlier value when the
            // card has no VERSION line.
            StringBuilder sb = new StringBuilder();
            Items.Clear();
            TransferEncoding curEncoding = TransferEncoding.Unknown;
            Encoding curCharset = StreamEncoding;
            bool isBinary;
            string line;

            if (!beginVcardParsed)
            {
                // Lines before a BEGIN:VCARD line are skipped; running out of input returns false.
                do
                {
                    line = inStream.ReadLine();
                    if (line == null)
                    {
                        return false;
                    }

                } while (!String.Equals(line, "BEGIN:VCARD", StringComparison.OrdinalIgnoreCase));

            }
            // Read after the reader has consumed a line, once it has looked for a byte order mark,
            // so a BOM overrides the default encoding.
            StreamEncoding = ((StreamReader)inStream).CurrentEncoding;


            line = inStream.ReadLine();
            string nextLine;
            for (; line != null; line = nextLine)
            {
                // Encoding, charset and binary flag apply to one line only and are reset for each.
                curEncoding = TransferEncoding.Unknown;
                curCharset = StreamEncoding;
                isBinary = false;

                int separatorPos = line.IndexOf(':');
                // One line is always read ahead so folding can be detected.
                nextLine = inStream.ReadLine();

                if (separatorPos < 0 && !string.IsNullOrEmpty(nextLine) && (nextLine[0] == '\t' || nextLine[0] == ' '))
                {
                    // folded line: (2.1, 3.0) CRLF 1*( WSP )
                    // http://www.faqs.org/rfcs/rfc2426.html
                    sb.Append(line);
                    // Joins lines until one holds a colon, shifting its position by the text
                    // already gathered: 'TEL;TYPE=' followed by ' HOME:1' puts the colon at 9 + 5
                    // = 14 in the joined line.
                    do
                    {
                        separatorPos = nextLine.IndexOf(':');
                        if (separatorPos >= 0)
                        {
                            // correct separator position
                            separatorPos += sb.Length;
                        }
                        sb.Append(nextLine);
                        nextLine = inStream.ReadLine();
                    } while (separatorPos < 0 && !string.IsNullOrEmpty(nextLine) && (nextLine[0] == '\t' || nextLine[0] == ' '));
                    line = sb.ToString();
                    sb.Length = 0;
                }
                // With no colon the whole line is the name and the value stays empty; only a
                // completely empty line is skipped.
                int nameEnd = (separatorPos >= 0 ? separatorPos : line.Length);
                if (nameEnd == 0 && separatorPos < 0)
                {
                    continue;
                }

                VCardItem vItem = new VCardItem();
                // Semicolons are searched for only before the colon, so those inside the value
                // never start parameters.
                int paramPos = line.IndexOf(';', 0, nameEnd);
                if (paramPos < 0)
                {
                    vItem.Name = line.Substring(0, nameEnd).ToUpper();
                }
                else
                {
                    vItem.Name = line.Substring(0, paramPos).ToUpper();
                    char[] paramDelim = { '=' };
                    String[] paramList = line.Substring(paramPos + 1, nameEnd - paramPos - 1)
                        .Split(';');
                    foreach (string par in paramList)
                    {
                        // Parameters are trimmed and upper-cased, so 'type=home' and a bare '
                        // home' both end up as TYPE=HOME; a bare BASE64 or QUOTED-PRINTABLE
                        // becomes ENCODING.
                        string param = par.Trim().ToUpper();
                        if (param.Length > 0)
                        {
                            // NOTE: Maybe check if (vItem.Parameters.Contains(ParamName)) for simple vCard's ...

                            VCardParameter vParam = new VCardParameter();
                            string[] paramNameValue = param.Split(paramDelim, 2);
                            if (paramNameValue.Length == 2)
                            {
                                vParam.ParamName = paramNameValue[0].TrimEnd(null);
                                vParam.ParamValue = paramNameValue[1].TrimStart(null);
                            }
                            else
                            {
                                vParam.ParamName = "TYPE";
                                vParam.ParamValue = param;
                                if (param == "BASE64" || param == "QUOTED-PRINTABLE")
                                {
                                    vParam.ParamName = "ENCODING";
                                }
                            }

                            // CHARSET and ENCODING are consumed here and never stored in
                            // Parameters, because WriteRawValue and WriteBinary write them again
                            // on output. Encoding.GetEncoding throws for a charset name it does
                            // not know, and an ENCODING other than BASE64, B or QUOTED-PRINTABLE
                            // is treated as no encoding.
                            switch (vParam.ParamName)
                            {
                                case "CHARSET":
                                    curCharset = Encoding.GetEncoding(vParam.ParamValue.ToLower());
                                    continue;
                                case "ENCODING":
                                    switch (vParam.ParamValue)
                                    {
                                        case "BASE64":
                                        case "B":
                                            curEncoding = TransferEncoding.Base64;
                                            continue;
                                        case "QUOTED-PRINTABLE":
                                            curEncoding = TransferEncoding.QuotedPrintable;
                                            continue;
                                    }
                                    continue;
                            }
                            // VALUE=BINARY stays in Parameters and also marks BASE64 data to be
                            // kept encoded.
                            if (vParam.ParamName == "VALUE" && vParam.ParamValue == "BINARY")
                            {
                                isBinary = true;
                            }
                            vItem.Parameters.Add(vParam);
                        }
                    }
                }
                string sValue = "";
                if (separatorPos >= 0)
                {
                    if (!string.IsNullOrEmpty(nextLine) && (nextLine[0] == '\t' || nextLine[0] == ' '
                        // RFC 1521: MIME spec + Quoted-Printable (deprecated in 2.1, removed in 3.0):
                        // multi-line encoded value (folding - "CR line feed (LF) in accompanying folding whitespace")
                        || (curEncoding == TransferEncoding.QuotedPrintable && line[line.Length - 1] == '=')))
                    {
                        if (line.Length > separatorPos + 1)
                        {
                            sb.Append(line.Substring(separatorPos + 1));
                        }
                        do
                        {
                            // A QUOTED-PRINTABLE soft break '=' is removed before the next piece
                            // is appended, so '=C3=' followed by '=A9' joins as '=C3=A9'.
                            if (curEncoding == TransferEncoding.QuotedPrintable && sb[sb.Length - 1] == '=')
                            {
                                sb.Length -= 1;
                            }
                            if (curEncoding != TransferEncoding.QuotedPrintable && (nextLine[0] == '\t' || Version >= 3))
                            {
                                // RFC 2047: MIME (2,3) folding (close quotes + space + new line) - only one whitespace!
                                // A 3.0 fold drops its one space or tab; a 2.1 fold keeps a space.
                                sb.Append(nextLine, 1, nextLine.Length - 1);
                            }
                            else
                            {
                                sb.Append(nextLine);
                            }
                            // For QUOTED-PRINTABLE, a value still ending in '=' pulls in the next
                            // line even when it does not start with whitespace.
                            nextLine = inStream.ReadLine();
                        } while (!String.IsNullOrEmpty(nextLine) && (nextLine[0] == '\t' || nextLine[0] == ' '
                            || (curEncoding == TransferEncoding.QuotedPrintable && sb[sb.Length - 1] == '=')));
                        sValue = sb.ToString();
                        sb.Length = 0;
                    }
                    else
                    {
                        sValue = line.Substring(separatorPos + 1);
                    }

                    byte[] rawData = null;
                    // When the CHARSET differs from the file's encoding (BASE64 aside), or for
                    // QUOTED-PRINTABLE, the text is turned back into bytes with the file's
                    // encoding, so it can be decoded and then read with the declared charset.
                    if (curCharset != StreamEncoding && curEncoding != TransferEncoding.Base64
                        || curEncoding == TransferEncoding.QuotedPrintable)
                    {
                        // string from file => bytes in "curCharset = StreamEncoding"
                        rawData = StreamEncoding.GetBytes(sValue);
                    }
                    switch (curEncoding)
                    {
                        case TransferEncoding.QuotedPrintable:
                            rawData = MimeUtils.QuotedPrintableDecode(rawData);
                            break;
                        case TransferEncoding.Base64:
                            // BASE64 under VALUE=BINARY, an X- name or a name in BinaryItemNames
                            // keeps the encoded text and sets Binary; other BASE64 is decoded and
                            // read with the line's charset.
                            if (isBinary || vItem.Name.StartsWith("X-") || Array.IndexOf(BinaryItemNames, vItem.Name) >= 0)
                            {
                                // not required to parse & create in memory data
                                // hexadecimal conversion is slower & the item will be exported
                                vItem.Binary = true;
                            }
                            else
                            {
                                rawData = Convert.FromBase64String(sValue);
                            }
                            break;
                    }
                    if (rawData != null)
                    {
                        sValue = curCharset.GetString(rawData, 0, rawData.Length);
                    }
                }
                // END:VCARD is recognized after decoding, in any letter case, and closes this
                // card.
                if (vItem.Name == "END" && sValue.ToUpper() == "VCARD")
                {
                    beginVcardParsed = nextLine != null && String.Equals(nextLine, "BEGIN:VCARD", StringComparison.OrdinalIgnoreCase);
                    break;
                }
                // VERSION sets Version and is not stored as an item: '2.1' gives 2, '3.0' or '4.0'
                // gives 3, and an empty value gives 2.
                if (vItem.Name == "VERSION")
                {
                    Version = 2;
                    if (sValue.Length > 0 && sValue[0] >= '3')
                    {
                        Version = 3;
                    }
                }
                else
                {
                    vItem.Value = sValue;
                    Items.Add(vItem);
                }
            }
            // A card with nothing but VERSION and END returns false, which ReadFile treats as the
            // end of the file.
            return Items.Count > 0;
        }

        private static void setObjectProperty(object obj, PropertyInfo property, String textValue)
        {
            // Nullable DateTime values are parsed as ISO 8601; text that does not parse sets the
            // property to null.
            if (property.PropertyType == typeof(DateTime?))
            {
                object value = null;
                DateTime date;
                if (Utils.TryParseISO8601(textValue, out date))
                {
                    // A date with no 'T' time part and unspecified kind keeps its ticks but is
                    // marked UTC.
                    if ((date.Kind == DateTimeKind.Unspecified && textValue.IndexOf("T") < 0))
                    {
                        date = new DateTime(date.Ticks, DateTimeKind.Utc);
                    }
                    value = date;
                }
                property.SetValue(obj, value, null);
            }
            else
            {
                // Every other property type is converted by VelnoZa.ObjectXmlSerializer.
                VelnoZa.ObjectXmlSerializer.setObjectProperty(obj, property, textValue);
            }
        }

        protected void deserializeObject(object obj, VCardItem vItem)
        {
            // A struct reads its parameters and value from this one item; the call at the end then
            // fills its own tagged properties from all of Items, not just from this item.
            IvCardStruct voStruct = obj as IvCardStruct;
            if (voStruct != null)
            {
                VCardType voType = voStruct as VCardType;

                if (voType != null)
                {
                    voType.ReadvCardParameters(vItem.Parameters);
                }
                voStruct.ReadvCardValue(vItem.Value, this);
            }
            deserializeObject(obj);

        }

        protected void deserializeObject(object obj)
        {
            Type type = obj.GetType();

            VCardItem vItem;
            PropertyInfo property;
            List<VCardItem> vItems;

            foreach (PropAttrInfo pi in GetPropertyInfos(type))
            {
                property = pi.Property;
                string nodeName = pi.Attribute.NodeName;
                // Items with an empty value never match, so they stay unknown.
                vItems = Items.FindAll(delegate(VCardItem item)
                {
                    return item.Name == nodeName && item.Value.Length > 0;
                });
                if (vItems.Count > 0)
                {
                    object listObj = property.GetValue(obj, null);
                    // A list property must already hold a list instance; every matching item is
                    // added to it and marked Known.
                    if (listObj is IList)
                    {
                        // The element type comes from the property's declared generic argument,
                        // which must exist.
                        Type[] genTypes = property.PropertyType.GetGenericArguments();
                        if (genTypes.Length == 0)
                        {
                            throw new VelnoZa.DeserializationException("Deserializing non-generic collections is not supported.");
                        }
                        Type itemType = genTypes[0];
                        if (!(Utils.IsClass(itemType) || itemType == typeof(string)))
                        {
                            throw new System.Exception("Deserializing collections of primitive types other than string is not implemented.");
                        }

                        foreach (VCardItem vItemListItem in vItems)
                        {
                            vItemListItem.Known = true;
                            object listItem;
                            if (itemType == typeof(string))
                            {
                                listItem = UnescapeValue3(vItemListItem.Value);
                            }
                            else
                            {
                                // Class elements are created through their parameterless
                                // constructor and filled from the item.
                                listItem = Activator.CreateInstance(itemType);
                                deserializeObject(listItem, vItemListItem);
                            }
                            ((IList)listObj).Add(listItem);
                        }
                    }
                    else // (obj?.Simple-Object)
                    {
                        // For a single value the last matching item wins; earlier duplicates stay
                        // unknown, and ReadFile keeps them as leftovers.
                        vItem = vItems[vItems.Count - 1];
                        vItem.Known = true;
                        if (!Utils.IsClass(property.PropertyType) || property.PropertyType == typeof(string))
                        {
                            // Strings and non-class types are set from the text after 3.0
                            // unescaping.
                            setObjectProperty(obj, property, UnescapeValue3(vItem.Value));
                        }
                        else if (listObj != null)
                        {
                            // Other class properties must already hold an instance, which is
                            // filled in place.
                            deserializeObject(listObj, vItem);
                        }
                        else
                        {
                            throw new VelnoZa.DeserializationException(property.PropertyType.FullName + " in object " + obj.GetType().FullName + " should never be null!");
                        }
                    }
                }
            }
        }
        #endregion

        public string UnescapeValue(string s)
        {
            if (s == null)
            {
                return null;
            }
            // Text without a backslash is returned as it is.
            int pos = s.IndexOf('\\');
            if (pos < 0)
            {
                return s;
            }
            int lastPos = 0;
            StringBuilder buf = new StringBuilder(s.Length);
            // Each backslash is dropped and the character after it kept, so '\;' gives ';' and
            // '\\' gives '\'; in 3.0 '\n' or '\N' becomes a line break, while 2.1 leaves just 'n'.
            // Trace for 3.0 'a\nb': 'a' is copied, the break appended, lastPos moves past the n,
            // and the final append adds 'b'.
            do
            {
                buf.Append(s, lastPos, pos - lastPos);
                // after escaped character
                lastPos = pos = pos + 1;
                // A backslash at the very end has nothing to escape; the loop stops and the final
                // append adds nothing, so it is dropped.
                if (pos >= s.Length)
                {
                    break;
                }
                char c = s[pos++];
                if (c == 'n' || c == 'N')
                {
                    // RFC 2426 Text activated escaped new line
                    if (Version >= 3)
                    {
                        buf.AppendLine();
                        lastPos++;
                    }
                }
                pos = s.IndexOf('\\', pos);
            } while (pos >= 0);
            buf.Append(s, lastPos, s.Length - lastPos);
            return buf.ToString();
        }

        public string UnescapeValue3(string s)
        {
            // 2.1 text has no escapes, so it passes through unchanged.
            return Version >= 3 ? UnescapeValue(s) : s;
        }


        public IList<string> SplitValue(string value)
        {
            List<string> values = new List<string>(7);
            string fullValue = "";
            int n = 0;
            // Splits at unescaped semicolons. An odd run of backslashes before a ';' escapes it:
            // one backslash is removed and the part joins the next. Trace for 'Doe;John\;Jr':
            // 'Doe' ends at 3, the ';' at 9 follows one backslash so 'John;' is carried, and the
            // end gives 'John;Jr'. A trailing ';' adds no empty part, a leading one gives an empty
            // first part, and an empty string gives an empty list.
            while (n < value.Length)
            {
                int valueEnd = value.IndexOf(';', n);
                if (valueEnd >= 0)
                {
                    bool escaped = false;
                    for (int i = valueEnd - 1; i >= n && value[i] == '\\'; i--)
                    {
                        escaped = !escaped;
                    }
                    if (escaped)
                    {
                        fullValue += value.Substring(n, valueEnd - 1 - n) + ";";
                    }
                    else
                    {
                        values.Add(fullValue + value.Substring(n, valueEnd - n));
                        fullValue = "";
                    }
                    n = valueEnd + 1;
                }
                else
                {
                    values.Add(fullValue + value.Substring(n));
                    fullValue = "";
                    break;
                }
            }
            // Reached when the text ends with an escaped semicolon, so the carried part is not
            // lost.
            if (fullValue.Length > 0)
            {
                values.Add(fullValue);
            }
            // Unescaping only after the split keeps escaped semicolons from splitting; an even run
            // such as 'a\\;b' splits into 'a\' and 'b'.
            for (int i = 0; i < values.Count; i++)
            {
                values[i] = UnescapeValue(values[i]);
            }
            return values;
        }
    }
}
