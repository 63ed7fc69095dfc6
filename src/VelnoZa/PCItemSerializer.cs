/*
 * Converts sync modifications to and from XML under a "modifications" root with no namespace.
 * Serialize numbers each modification from a per-instance counter and writes its luid and type,
 * and for updated modifications the item body, in a namespace derived from the item type, using
 * the inherited serializeObjectIntoNode. DeserializeNode reads one modification element back,
 * building a ContactItem for contact bodies, and returns null after logging when the element name,
 * item type or modification type is not recognized.
 */
using System;
using System.Xml;
using RalleRio;
using RalleRio.Contact;

namespace VelnoZa
{
    public class PCItemSerializer : ObjectXmlSerializer
    {
        /// <summary>
        /// Counter for every Serialize call on this instance; numbering starts at 1 and continues
        /// across SerializeList calls.
        /// </summary>
        private int lastModificationNo = 0;
        public PCItemSerializer()
		    : base("modifications", "")
        {
        }

        public XmlDocument SerializeList(ModificationList modifications)
        {
            foreach (Modification modification in modifications)
            {
                outputXmlDocument.DocumentElement.AppendChild(Serialize(modification));
            }
            return OutputXmlDocument;
        }

        public XmlNode Serialize(Modification modification)
        {
            XmlElement modificationNode = outputXmlDocument.CreateElement("modification");
            // Overwrites the modification's own Number, so the modifications in one document are
            // numbered 1, 2, 3 in the order they are serialized.
            modification.Number = lastModificationNo += 1;
            modificationNode.Attributes.Append(
                outputXmlDocument.CreateAttribute("number"))
                .Value = modification.Number.ToString();

            Utils.XmlNodeText(modificationNode.AppendChild(outputXmlDocument.CreateElement("luid"))
                , modification.GetLuid());

            ModificationUpdated updated = modification as ModificationUpdated;
            if (updated != null)
            {
                XmlNode pimNode = modificationNode.AppendChild(outputXmlDocument.CreateElement("pim", "http://restsync.org/ns/pim/pim/1/"));
                modificationNode.AppendChild(pimNode);
                Item item = updated.Item;
                // Element name and namespace both come from the lowercased item type; an item type
                // Contact gives a contact element whose namespace embeds that same name.
                string localName = item.Type.ToString().ToLower();
                string ns = "http://restsync.org/ns/pim/" + localName + "/1/";
                XmlNode itemNode = pimNode.AppendChild(outputXmlDocument.CreateElement(localName, ns));
                serializeObjectIntoNode(item, itemNode, ns);
            }

            modificationNode.Attributes.Append(
                outputXmlDocument.CreateAttribute("type"))
                .Value = modification.Type;

            // Serialize adds the node to the root itself, so a standalone call also leaves it in
            // the document.
            outputXmlDocument.DocumentElement.AppendChild(modificationNode);
            return modificationNode;
        }

        /// <summary>
        /// A null node raises ArgumentException; a wrong element name, an unknown item type or an
        /// unknown modification type returns null after logging.
        /// </summary>
        public static Modification DeserializeNode(XmlNode modificationNode)
        {
            if (modificationNode == null)
                throw new ArgumentException("Cannot deserialize modification from null XmlNode");
            if (Utils.XmlNodeName(modificationNode) != "modification")
            {
                log("Modification element should be named \"modification\", but was " + Utils.XmlNodeName(modificationNode));
                return null;
            }

            Modification modification = null;
            Item item = null;
            String luid = null;
            String type = null;

            try
            {
                // Any failure reading the type attribute leaves type null, which reaches the
                // default case below and returns null.
                type = Utils.XmlAttribute(modificationNode, "type").ToLower();
            }catch
            {
            }

            //for each item node
            foreach (XmlNode itemNode in Utils.ChildNodes(modificationNode))
            {
                switch (Utils.XmlNodeName(itemNode))
                {
                    case "luid":
                        luid = Utils.XmlNodeText(itemNode);
                        break;
                    case "pim":
                        foreach (XmlNode node in Utils.ChildNodes(itemNode))
                        {
                            switch (Utils.XmlNodeName(node))
                            {
                                case "contact":
                                    ContactItem contact = new ContactItem();
                                    item = contact;
                                    // The item gets a luid only if the luid element came before
                                    // pim; otherwise its Luid stays null.
                                    item.Luid = luid;
                                    deserializeObjectFromNode(item, node);
                                    contact.FixEOL();
                                    break;
                                // Any pim child other than contact rejects the whole modification.
                                default:
                                    log(Utils.XmlNodeName(node) + " is not a known item type");
                                    return null;
                            }
                        }
                        break;
                }
            }

            // Updated and created take the item, which stays null when no pim element was present;
            // deleted needs only the luid.
            switch (type)
            {
                case "updated":
                    modification = new ModificationUpdated(item);
                    break;
                case "created":
                    modification = new ModificationCreated(item);
                    break;
                case "deleted":
                    modification = new ModificationDeleted(luid);
                    break;
                default:
                    log("Unknown modification type: " + type);
                    return null;
            }

            try
            {
                // A missing or non-numeric number is only logged, and the modification is still
                // returned without a number from the document.
                modification.Number = Int32.Parse(Utils.XmlAttribute(modificationNode, "number"));
            }catch
            {
                log("Missing 'number' attribute");
            }

            return modification;
        }
	}
}
