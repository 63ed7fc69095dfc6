/*
 * Org holds an organisation name and its list of unit names, and reads and writes them as one
 * vCard value. Serialization attributes map the name to a "name" node and each unit to a "unit"
 * item node.
 */
using System;
using System.Collections.Generic;
using VelnoZa;

namespace RalleRio.Contact
{
    public class Org : IEmptyable, IvCardStruct
    {
        [SerializeAs("name")]
        public string Name { get; set; }

        [SerializeItemAs("unit")]
        public List<string> Units { get; set; }

        public Org()
        {
            Units = new List<string>();
        }

        public Org(string name)
            : this()
        {
            Name = name;
        }

        public Org(string name, string unit)
            : this(name)
        {
            Units.Add(unit);
        }

        #region IvCardStruct Members

        /// <summary>
        /// Joins the escaped name and each escaped unit with ";". For example, Name "X" with Units
        /// "Y" and "Z" gives "X;Y;Z", and with no units it gives just "X".
        /// </summary>
        public string vCardValue(vCard vcard)
        {
            var s = vCard.EscapeValue(Name);
            foreach (var unit in Units)
                s += ";" + vCard.EscapeValue(unit);
            return s;
        }

        public void ReadvCardValue(string value, vCard vcard)
        {
            // Reading adds to Units and never clears it. An empty split result leaves both Name
            // and Units untouched.
            var items = vcard.SplitValue(value);
            if (items.Count >= 1)
                Name = items[0];
            // Every split item after the name is a unit, and an identical unit is not added twice
            // when a value is read again.
            for (int i = 1; i < items.Count; i++)
                if (!Units.Contains(items[i]))
                    Units.Add(items[i]);
        }

        #endregion
        #region IEmptyable Members

        /// <summary>
        /// The value counts as empty only when the name is null or "" and there are no units.
        /// </summary>
        public bool IsEmpty()
        {
            return String.IsNullOrEmpty(Name) && Units.Count == 0;
        }

        #endregion
    }
}
