/*
 * Maps model objects to and from XML, driven by serialization attributes on their public
 * properties. Serializing walks an object's properties through a reflection cache and writes each
 * value as a collection, inner text, XML attribute or child element into an XmlDocument owned by
 * the instance. Deserializing walks an element's child nodes and then its attributes, finds the
 * property each one maps to, and either parses text into that property's type or recurses into
 * nested objects and lists that already exist. Save and Load are the static entry points. The
 * reflection cache and the log handler are static and shared by every instance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Text;
using System.Reflection;
using RalleRio;
using RalleRio.Contact;

namespace VelnoZa
{
	/// <summary>
	/// Used to serialize model objects into XML and to deserialize them back
	/// </summary>
	public class ObjectXmlSerializer
	{
		/// <summary>
		/// Target document; never null after construction, because the constructor sets it through
		/// the checking property, and its root element is the node that Save serializes into.
		/// </summary>
		protected XmlDocument outputXmlDocument;
		/// <summary>
		/// Static, so one handler receives messages from every instance and from the static
		/// deserialization methods; while it is null, log drops them.
		/// </summary>
		protected static SimpleMessageEventHandler messageHandler = null;
		/// <summary>
		/// Starts a fresh document whose only child is the root element named rootName in namespace
		/// xmlns.
		/// </summary>
		public ObjectXmlSerializer(string rootName, string xmlns) : base()
		{
			OutputXmlDocument = new XmlDocument();
			outputXmlDocument.AppendChild(outputXmlDocument.CreateElement(rootName, xmlns));
		}

		/// <summary>
		/// The XML document into which to serialize the model object
		/// </summary>
		public XmlDocument OutputXmlDocument
		{
			get
			{
				return outputXmlDocument;
			}
			set
			{
				if (value == null)
				{
					throw new ArgumentException("Cannot pass null as ObjectXmlSerializer.OutputXmlDocument");
				}
				outputXmlDocument = value;
			}
		}

		/// <summary>
		/// Formats scalars as XML text: booleans in lowercase, DateTime converted to UTC in the
		/// round-trip "o" format, and enums as their numeric value, so a member with value 2
		/// becomes "2", which Enum.Parse in setObjectProperty reads back. Callers pass only values
		/// already checked by isNullOrEmpty.
		/// </summary>
		private static string toString(object o)
		{
			if (o is bool)
			{
				if ((bool)o)
				{
					return "true";
				}
				else
				{
					return "false";
				}
			}
			if (o is DateTime)
			{
				DateTime dt = (DateTime)o;
				return dt.ToUniversalTime().ToString("o");
			}
			if (o is Enum)
			{
				return Enum.Format(o.GetType(),o, "d");
			}
			return o.ToString();
		}

		/// <summary>
		/// A value counts as empty only when it is null or implements IEmptyable and reports empty;
		/// every other value, an empty string included, counts as present.
		/// </summary>
		private static bool isNullOrEmpty(object obj)
		{
			if (obj == null)
			{
				return true;
			}
			else
			{
				if (obj is IEmptyable)
				{
					return ((IEmptyable)obj).IsEmpty();
				}
				return false;
			}
		}

		/// <summary>
		/// One entry per property: the property itself plus whichever serialization attributes it
		/// carries, each field left null when that attribute is absent.
		/// </summary>
		private class PropAttrInfo
		{
			public PropertyInfo Property;
			public SerializeAs serializeAs;
			public SerializeItemAs serializeItemAs;
			public SerializeListAs serializeListAs;
			public SerializeAsXmlAttribute serializeAsXmlAttribute;
			public SerializeAsInnerText serializeAsInnerText;
		}

		/// <summary>
		/// Filled on the first use of each type and never cleared, so later lookups for that type
		/// skip reflection.
		/// </summary>
		private static Dictionary<Type, List<PropAttrInfo>> PropAttrCache =
			new Dictionary<Type, List<PropAttrInfo>>();

		// Using cached reflection
		private static List<PropAttrInfo> GetPropertyInfos(Type typ)
		{
			List<PropAttrInfo> props;
			if (!PropAttrCache.TryGetValue(typ, out props))
			{
				PropertyInfo[] propertyList = typ.GetProperties();
				props = new List<PropAttrInfo>();
				foreach (PropertyInfo property in propertyList)
				{
					object[] cAttrs = property.GetCustomAttributes(false);
					PropAttrInfo attrs = null;
					foreach (object attr in cAttrs)
					{
						// Creating the entry at the first attribute keeps properties without
						// attributes out of the list.
						if (attrs == null)
						{
							attrs = new PropAttrInfo();
							attrs.Property = property;
							props.Add(attrs);
						}
						if (attr is SerializeAs)
						{
							attrs.serializeAs = (SerializeAs)attr;
						}
						else if (attr is SerializeItemAs)
						{
							attrs.serializeItemAs = (SerializeItemAs)attr;
						}
						else if (attr is SerializeListAs)
						{
							attrs.serializeListAs = (SerializeListAs)attr;
						}
						else if (attr is SerializeAsXmlAttribute)
						{
							attrs.serializeAsXmlAttribute = (SerializeAsXmlAttribute)attr;
						}
						else if (attr is SerializeAsInnerText)
						{
							attrs.serializeAsInnerText = (SerializeAsInnerText)attr;
						}
					}
				}
				props.TrimExcess();
				PropAttrCache.Add(typ, props);
			}
			return props;
		}

		/// <summary>
		/// Writes each non-empty property of serializedObj into node, taking the first branch that
		/// applies in this order: collection, inner text, XML attribute, child element. Properties
		/// matching none of these are skipped.
		/// </summary>
		protected void serializeObjectIntoNode(object serializedObj, XmlNode node, string xmlNamespace)
		{
			if (isNullOrEmpty(serializedObj))
			{
				//Nothing to serialize
				return;
			}

			Type objType = serializedObj.GetType();
			foreach (PropAttrInfo attrs in GetPropertyInfos(objType))
			{
				object propValue = attrs.Property.GetValue(serializedObj, null);
				if (!isNullOrEmpty(propValue))
				{
					// The collection test comes before any attribute check, so every non-empty
					// ICollection value takes the list path; one without SerializeItemAs or
					// SerializeListAs raises SerializationException.
					if (propValue is ICollection) //"List"
					{
						if (((ICollection)propValue).Count > 0)
						{
							XmlNode insertNode = null;
							string itemNodeName;
							// SerializeItemAs puts each item directly under node; SerializeListAs
							// leaves insertNode null so the wrapper element is created only when
							// the first non-empty item appears, and no wrapper is written when
							// every item is empty.
							if (attrs.serializeItemAs != null)
							{
								itemNodeName = attrs.serializeItemAs.NodeName;
								insertNode = node;
							}
							else if (attrs.serializeListAs != null)
							{
								itemNodeName = attrs.serializeListAs.ItemNodeName;
							}
							else
							{
								throw new SerializationException(
									"Property " + objType + "." + attrs.Property.Name +
									" is collection, but does not have SerializeItemAs or SerializeListAs attribute");
							}
							foreach (object subObj in ((ICollection)propValue))
							{
								if (!isNullOrEmpty(subObj))
								{
									if (insertNode == null)
									{
										//We haven't yet created XmlNode for the collection, do so NOW:
										insertNode = node.AppendChild(outputXmlDocument.CreateElement(attrs.serializeListAs.NodeName, xmlNamespace));
									}
									XmlNode newNode = insertNode.AppendChild(outputXmlDocument.CreateElement(itemNodeName, xmlNamespace));
									// Value types and strings become the item element's text; any
									// other item is serialized recursively into that element.
									if (Utils.IsValueType(subObj.GetType()) || subObj is string)
									{
										Utils.XmlNodeText(newNode, toString(subObj));
									}
									else
									{
										serializeObjectIntoNode(subObj, newNode, xmlNamespace);
									}
								}
							}
						}
					}
					else if (attrs.serializeAsInnerText != null)
					{
						Utils.XmlNodeText(node, toString(propValue));
					}
					else if (attrs.serializeAsXmlAttribute != null)
					{
						string name = attrs.serializeAsXmlAttribute.NodeName;
						// Labels never write a pref attribute, and the type attribute of a
						// VCardType is written in lowercase.
						if (name == "pref" && serializedObj is RalleRio.Contact.Label) continue;
						string tvalue = toString(propValue);
						if (name == "type" && serializedObj is VCardType) tvalue = tvalue.ToLower();
						XmlAttribute attr;
						// A colon after the first character marks a prefixed name, which is
						// created in the current namespace; plain names get no namespace.
						if (name.IndexOf(':') > 0)
						{
							attr = outputXmlDocument.CreateAttribute(name, xmlNamespace);
						}
						else
						{
							attr = outputXmlDocument.CreateAttribute(name);
						}
						node.Attributes.Append(attr).Value = tvalue;
					}
					else if (attrs.serializeAs != null)
					{
						// A namespace set on SerializeAs overrides the inherited one and is passed
						// down to the nested object's own properties.
						string ns = attrs.serializeAs.xmlns ?? xmlNamespace;
						XmlElement newElement = outputXmlDocument.CreateElement(attrs.serializeAs.NodeName, ns);
						XmlNode newNode = node.AppendChild(newElement);
						if (Utils.IsValueType(propValue.GetType()) || propValue is string)
						{
							Utils.XmlNodeText(newNode, toString(propValue));
						}
						else
						{
							serializeObjectIntoNode(propValue, newNode, ns);
						}
					}
				}
			}
		}

		/// <summary>
		/// Returns the first cached property whose SerializeAs, SerializeItemAs or SerializeListAs
		/// node name equals name, checked in that order within each property, and hands back the
		/// matching attribute through attr. Returns null with attr null when nothing matches.
		/// </summary>
		private static PropertyInfo getPropertyWithName(Type objType, string name, out SerializeAttribute attr)
		{
			foreach (PropAttrInfo attrs in GetPropertyInfos(objType))
			{
				if (attrs.serializeAs != null && attrs.serializeAs.NodeName == name)
				{
					attr = attrs.serializeAs;
				}
				else if (attrs.serializeItemAs != null && attrs.serializeItemAs.NodeName == name)
				{
					attr = attrs.serializeItemAs;
				}
				else if (attrs.serializeListAs != null && attrs.serializeListAs.NodeName == name)//Must be after the other list type attributes
				{
					attr = attrs.serializeListAs;
				}
				else	//The wanted attribute was not found in this node attribute list, continue to the next one
				{
					continue;
				}
				return attrs.Property;
			}
			attr = null;
			return null;
		}

		/// <summary>
		/// Finds the property mapped to an XML attribute by exact name, or null when none is.
		/// </summary>
		private static PropertyInfo getPropertyWithSerializeAsXmlAttribute(Type objType, string attributeName)
		{
			foreach (PropAttrInfo attrs in GetPropertyInfos(objType))
			{
				if (attrs.serializeAsXmlAttribute != null && attrs.serializeAsXmlAttribute.NodeName == attributeName)
				{
					return attrs.Property;
				}
			}
			return null;
		}

		/// <summary>
		/// Only the first property marked as inner text is ever used; null when there is none.
		/// </summary>
		private static PropertyInfo getPropertyWithInnerTextAttribute(Type objType)
		{
			foreach (PropAttrInfo attrs in GetPropertyInfos(objType))
			{
				if (attrs.serializeAsInnerText != null)
				{
					return attrs.Property;
				}
			}
			return null;
		}

		/// <summary>
		/// Raises DeserializationException naming the text when Utils.TryParseISO8601 cannot parse
		/// it.
		/// </summary>
		private static object ParseDateTime(string textValue)
		{
			DateTime dt;
			if (!Utils.TryParseISO8601(textValue, out dt))
				throw new DeserializationException("Cannot deserialize DateTime " + textValue);
			return dt;
		}

		/// <summary>
		/// Converts textValue to the property's type and assigns it. A nullable DateTime stays null
		/// for empty text; the number, enum and bool parsers raise their own exceptions on bad
		/// text; Enum.Parse accepts a member name or the numeric form written by toString; any type
		/// not listed raises NotImplementedException.
		/// </summary>
		public static void setObjectProperty(object obj, PropertyInfo property, string textValue)
		{
			object value = null;
			Type type = property.PropertyType;
			if (type == typeof(string))
			{
				value = textValue;
			}
			else if (type == typeof(DateTime?))
			{
				if (!String.IsNullOrEmpty(textValue))
					value = ParseDateTime(textValue);
			}
			else if (type == typeof(DateTime))
			{
				value = ParseDateTime(textValue);
			}
            else if (Utils.IsEnum(type))
            {
                value = Enum.Parse(type, textValue);
            }
            else if (type == typeof(int))
            {
                value = Int32.Parse(textValue);
            }
            else if (type == typeof(Int64))
            {
                value = Int64.Parse(textValue);
            }
			else if (type == typeof(Byte))
			{
				value = Byte.Parse(textValue);
			}
			else if (type == typeof(bool))
			{
				value = Boolean.Parse(textValue);
			}
			else
			{
				throw new NotImplementedException("Cannot deserialize type " + type.FullName);
			}
			property.SetValue(obj, value, null);
		}

		/// <summary>
		/// Deserialization reports skipped or unknown nodes through here instead of throwing.
		/// </summary>
		protected static void log(string message)
		{
			if (messageHandler != null)
			{
				messageHandler(message);
			}
		}

		/// <summary>
		/// Tests and reports in one call: returns whether obj is non-null and logs message when it
		/// is null.
		/// </summary>
		private static bool objectIsNotNull(object obj, string message)
		{
			if (obj == null)
			{
				log(message);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Builds one item from node and adds it to list: strings take the node text, class types
		/// are created with their parameterless constructor and filled recursively, and a null item
		/// type or any other value type raises DeserializationException.
		/// </summary>
		private static void deserializeListItem(IList list, XmlNode node, Type itemType)
		{
			object item;
			if (itemType == typeof(string))
			{
				item = Utils.XmlNodeText(node);
			}
			else if (itemType == null)
			{
				throw new DeserializationException("Deserializing non-generic collections is not supported.");
			}
			else if (Utils.IsClass(itemType))
			{
				item = Activator.CreateInstance(itemType);
				deserializeObjectFromNode(item, node);
			}
			else
			{
				throw new DeserializationException("Deserializing collections of primitive types other than string is not implemented.");
			}
			list.Add(item);
		}

		/// <summary>
		/// Adds an item for each element child of parent, ignoring text, comments and other node
		/// kinds. Each element must match nodeName by qualified or local name; otherwise an
		/// Exception stops the load, and items added before it stay in the list.
		/// </summary>
		private static void deserializeList(IList list, XmlNode parent, Type itemType, string nodeName)
		{
			foreach (XmlNode node in Utils.ChildNodes(parent))
			{
				if (node.NodeType == XmlNodeType.Element)
				{
					if (Utils.XmlNodeName(node) != nodeName && node.LocalName != nodeName)
						throw new Exception("Element " + nodeName + " expected in collection, but "
							+ Utils.XmlNodeName(node) + " found");
					deserializeListItem(list, node, itemType);
				}
			}
		}

		/// <summary>
		/// Fills an existing object from node: text children go to the inner-text property, element
		/// children are matched to properties by name, and attributes are handled last. Names with
		/// no matching property are logged and skipped rather than raising.
		/// </summary>
		protected static void deserializeObjectFromNode(object deserializeObj, XmlNode node)
		{
			if (deserializeObj == null)
				throw new ArgumentException("Cannot deserilize into null object");
			Type objType = deserializeObj.GetType();
			foreach (XmlNode childNode in Utils.ChildNodes(node))
			{
				PropertyInfo property = null;
				if (childNode.NodeType == XmlNodeType.Text)
				{
					property = getPropertyWithInnerTextAttribute(objType);
					if (property != null)
					{
						setObjectProperty(deserializeObj, property, Utils.XmlNodeText(childNode));
					}
					else if (childNode.NextSibling == null && childNode.PreviousSibling == null)
					{
						log(String.Format(
							"Cannot deserialize inner text {0} from {1}, because {2} does not have a property tagged InnerText."
							, Utils.XmlNodeText(childNode), Utils.XmlNodeName(childNode.ParentNode), deserializeObj.ToString()));
					}
				}
				else
				{
                    SerializeAttribute attr;
                    property = getPropertyWithName(objType, Utils.XmlNodeName(childNode), out attr);
                    // A prefixed name such as p:name with no match is tried again by its local
                    // name.
                    if (property == null && Utils.XmlNodeName(childNode).Contains(":"))
                    {
                        property = getPropertyWithName(objType, childNode.LocalName, out attr);
                    }

                    if(objectIsNotNull(property, String.Format(
						"Cannot deserialize node {0}, because {1} does not have such property."
						, Utils.XmlNodeName(childNode), deserializeObj.ToString())))
					{
						object propertyValue = property.GetValue(deserializeObj, null);
						// Lists and nested objects are filled in place through the value the
						// property already holds; the setter is never called for them, and a null
						// nested object raises DeserializationException.
						if (propertyValue is IList)
						{
							Type[]  ga = property.PropertyType.GetGenericArguments();
							Type itemType = null;
							if (ga.Length > 0)
							{
								itemType = ga[0];
							}
							SerializeListAs listAs = attr as SerializeListAs;
							if (listAs != null)
							{
								deserializeList((IList)propertyValue, childNode, itemType, listAs.ItemNodeName);
							}
							else //assume SerializeItemAs, and assume only list item (loss old data)
							{
								deserializeListItem((IList)propertyValue, childNode, itemType);
							}
						}
						else if (Utils.IsClass(property.PropertyType) && property.PropertyType != typeof(string))
						{
							if (propertyValue != null)
							{
								//Get the existing field and deserialize into that
								deserializeObjectFromNode(propertyValue, childNode);
							}
							else
							{
								throw new DeserializationException(property.PropertyType.FullName + " in object " + deserializeObj.GetType().FullName + " should never be null!");
							}
						}
						else
						{
							setObjectProperty(deserializeObj, property, Utils.XmlNodeText(childNode));
						}
					}
				}
			}

			// xmlns and id attributes are skipped silently when no property claims them; other
			// unmatched attributes are logged.
			if (node.Attributes != null)
			{
				foreach (XmlAttribute attr in Utils.Attributes(node))
				{
					string name = Utils.XmlNodeName(attr);
					PropertyInfo attrProperty = getPropertyWithSerializeAsXmlAttribute(objType, name);
					if (attrProperty != null)
					{
						setObjectProperty(deserializeObj, attrProperty, Utils.XmlNodeText(attr));
					}
					else if (name != "xmlns" && name != "id")
						objectIsNotNull(attrProperty, String.Format(
							"Cannot deserialize attribute {0}, because {1} does not have such property."
							, Utils.XmlNodeName(attr), deserializeObj.ToString()));
				}
			}
		}

		/// <summary>
		/// Serializes the given object into an XML document and writes it to the stream
		/// </summary>
		/// <param name="stream">The target stream</param>
		/// <param name="obj">An object to serialize into a XML file</param>
		/// <param name="rootElementName">Name of root element</param>
		/// <param name="xmlns">Xml namespace (empty if none)</param>
		public static void Save(Stream stream, object obj, string rootElementName, string xmlns)
		{
			// A new serializer per call means each save starts from an empty root element.
			ObjectXmlSerializer s = new ObjectXmlSerializer(rootElementName, xmlns);
			XmlDocument doc = s.OutputXmlDocument;
			// The declaration is inserted before the root so that it is written first.
			doc.InsertBefore(doc.CreateXmlDeclaration("1.0", "UTF-8", null), doc.DocumentElement);
			s.serializeObjectIntoNode(obj, doc.DocumentElement, xmlns);
			// Output is UTF-8 to match the declaration; disposing the writer at the end of the
			// using block flushes the document to the stream.
			using (XmlTextWriter writer = new XmlTextWriter(stream, Encoding.UTF8))
			{
				doc.WriteTo(writer);
			}
		}

		/// <summary>
		/// Serializes the given object into an XML document without a namespace and writes it to the stream
		/// </summary>
		/// <param name="stream">The target stream</param>
		/// <param name="obj">An object to serialize into a XML file</param>
		public static void Save(Stream stream, object obj, string rootElementName)
		{
			// With an empty namespace, elements carry no namespace unless a SerializeAs attribute
			// sets one.
			Save(stream, obj, rootElementName, "");
		}

		/// <summary>
		/// Loads <code>obj</code> contents from an XML document read from the stream.
		/// </summary>
		public static void Load(IFileUtils fileUtils, Stream stream, object obj, string rootElement)
		{
			XmlDocument doc = new XmlDocument();
			// With no resolver, the parser does not fetch external DTDs or entities referenced by
			// the document.
			doc.XmlResolver = null;
			doc.Load(stream);
			//Make sure that the top element has the expected name (default or Sync configuration)
			if (Utils.XmlNodeName(doc.DocumentElement) != rootElement
				&& doc.DocumentElement.LocalName != rootElement)
				throw new DeserializationException("Document element is not " + rootElement);
			deserializeObjectFromNode(obj, doc.DocumentElement);
		}
	}

}// end of namespace VelnoZa
