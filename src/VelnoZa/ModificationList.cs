/*
 * A plain List of Modification objects that adds no behaviour of its own.
 */
using System.Collections.Generic;

namespace VelnoZa
{
	public class ModificationList : List<Modification>
	{
		public ModificationList() : base()
		{
		}
	}
}
