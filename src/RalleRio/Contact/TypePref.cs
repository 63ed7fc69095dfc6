using System;
using System.Collections.Generic;
using VelnoZa;

namespace RalleRio.Contact
{
	/// <summary>
	/// Podatek, ki ima znacilnosti tipa in prednosti.
	/// </summary>
	public class TypePref : VCardType
	{

		private bool preferred;

		/// <summary>
		/// Prednostni zapis.
		/// </summary>
		[SerializeAsXml("pref")]
		public bool Preferred
		{
			get { return preferred; }
			set { preferred = value; }
		}

		/// <summary>
		/// Glavni tip.
		/// Prepregleduje Type za "PREF", ki se uposteva za prednost.
		/// </summary>
		[SerializeAsXml("type")]
		public override string Type
		{
			get { return type; }
			set {
				// "PREF" in any casing is the preference marker, not a type.
				if (String.Equals(value, "PREF", StringComparison.OrdinalIgnoreCase)) Preferred = true;
				else base.Type = value;
			}
		}

		/// <summary>
		/// Vpise parametre za vCard.
		/// </summary>
		public override void WritevCardParameters(vCard vcard) {
			// PREF is added only for the write, so it comes out last among the types. It is
			// removed afterwards so repeated writes do not pile it up. This relies on the base
			// call leaving MoreTypes unchanged.
			if (Preferred) MoreTypes.Add("PREF");
			base.WritevCardParameters(vcard);
			if (Preferred) MoreTypes.RemoveAt(MoreTypes.Count - 1);
		}

		/// <summary>
		/// Preberi parametre za vCard.
		/// </summary>
		public override void ReadvCardParameters(IList<VCardParameter> param) {
			// This resets first, so Preferred reflects only the parameters now being read.
			Preferred = false;
			base.ReadvCardParameters(param);
		}

	}

}
