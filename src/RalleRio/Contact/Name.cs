/*
 * Holds the parts of a person's name plus a nickname and a title, tags each for XML serialization
 * by attribute name, and converts the five structured parts to and from a semicolon-separated
 * vCard value. Nickname and Title are tagged for serialization and vCard but take no part in that
 * five-part value. IsEmpty lets serializers skip a name whose every field is null or empty.
 */
using VelnoZa;
using System;
using System.Collections.Generic;

namespace RalleRio.Contact
{
    public class Name : IEmptyable, IvCardStruct
    {
        public Name() { }

        public Name(String given, String family)
        {
            Given = given;
            Family = family;
        }

        [SerializeAs("family")]
        public string Family { get; set; }

        [SerializeAs("given")]
        public string Given { get; set; }

        [SerializeAs("other")]
        public string Other { get; set; }

        [SerializeAs("prefix")]
        public string Prefix { get; set; }

        [SerializeAs("suffix")]
        public string Suffix { get; set; }

        [SerializeAs("nick")]
        [vCardAttribute("NICKNAME")]
        public string Nickname { get; set; }

		[vCardAttribute("TITLE")]
		[SerializeAs("title")]
		public string Title { get; set; }

        public bool IsEmpty()
        {
            return String.IsNullOrEmpty(Family) &&
                String.IsNullOrEmpty(Given) &&
                String.IsNullOrEmpty(Other) &&
                String.IsNullOrEmpty(Prefix) &&
                String.IsNullOrEmpty(Suffix) &&
                String.IsNullOrEmpty(Nickname) &&
				String.IsNullOrEmpty(Title);
        }

        /// <summary>
        /// Components are always joined in the order family, given, other, prefix, suffix, so the
        /// result always holds exactly four separators.
        /// </summary>
        public string vCardValue(vCard vcard)
        {
            return vCard.EscapeValue(Family) + ';' +
                vCard.EscapeValue(Given) + ';' +
                vCard.EscapeValue(Other) + ';' +
                vCard.EscapeValue(Prefix) + ';' +
                vCard.EscapeValue(Suffix);
        }

        /// <summary>
        /// Fields beyond the number of split parts keep their current values; a value that splits
        /// into two parts sets only Family and Given.
        /// </summary>
        public void ReadvCardValue(string value, vCard vcard)
        {
            IList<string> v = vcard.SplitValue(value);
            if (v.Count >= 1) Family = v[0];
            if (v.Count >= 2) Given = v[1];
            if (v.Count >= 3) Other = v[2];
            if (v.Count >= 4) Prefix = v[3];
            if (v.Count >= 5) Suffix = v[4];
        }
    }
}
