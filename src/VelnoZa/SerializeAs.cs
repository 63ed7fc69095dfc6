/*
 * These attributes on properties give the XML node name that each property maps to.
 * SerializeListAs names the collection node by adding "Collection", so "phone" gives a
 * "phoneCollection" node with "phone" items. SerializeAsInnerText takes no name and derives
 * directly from Attribute.
 */
using System;
using System.Xml.Serialization;

using RalleRio;

namespace VelnoZa
{
    [AttributeUsage(AttributeTargets.Property)]
    public class SerializeAs : SerializeAttribute
    {
        /// <summary>
        /// xmlns is a public field set on the attribute; nothing in this code reads it.
        /// </summary>
        public string xmlns;
        public SerializeAs(string nodeName) : base(nodeName) { }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class SerializeItemAs : SerializeAttribute
    {
        /// <summary>
        /// In this program it is placed on List properties, such as units and files, naming each
        /// item's node.
        /// </summary>
        public SerializeItemAs(string nodeName) : base(nodeName) { }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class SerializeListAs : SerializeAttribute
    {
        public SerializeListAs(string nodeName)
            : base(nodeName + "Collection")
        {
            ItemNodeName = nodeName;
        }

        public string ItemNodeName { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class SerializeAsXmlAttribute : SerializeAttribute
    {
        public SerializeAsXmlAttribute(string attributeName) : base(attributeName) { }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class SerializeAsInnerText : Attribute
    {
        public SerializeAsInnerText()
        {
        }
    }
}
