/*
 * A modification that wraps a non-null Item and reports that item's luid as its own.
 */
using System;

namespace VelnoZa
{
    public class ModificationUpdated : Modification
    {
        private Item _item;

        public Item Item
        {
            get
            {
                return _item;
            }
            // Rejecting null here keeps Item non-null after any assignment, so GetLuid can read
            // Item.Luid without a check.
            set
            {
                if (value == null)
                {
                    throw new ArgumentException("Cannot create updated modification with no inner item.");
                }
                _item = value;
            }
        }

        public ModificationUpdated(Item item)
        {
            // Going through the setter means a null item fails at construction with
            // ArgumentException.
            Item = item;
        }

        public override string Type
        {
            get
            {
                return "updated";
            }
        }
        /// <summary>
        /// ModificationCreated inherits this, so created and updated modifications both take their
        /// luid from the wrapped item.
        /// </summary>
        public override string GetLuid()
        {
            return Item.Luid;
        }
    }
}
