using System;
using System.Collections.Generic;
using VelnoZa;

namespace RalleRio.Contact
{
	/// <summary>
	/// Adresni zapis za en kontakt.
	/// </summary>
	public class Address : TypePref, IEmptyable
	{

		/// <summary>
		/// PO Box
		/// </summary>
		[SerializeAs("pobox")]
		public string Pobox { get; set; }

		/// <summary>
		/// Dop. ulica
		/// </summary>
		[SerializeAs("extended")]
		public string Extended { get; set; }

		/// <summary>
		/// Ulica
		/// </summary>
		[SerializeAs("street")]
		public string Street { get; set; }

		/// <summary>
		/// Mesto
		/// </summary>
		[SerializeAs("city")]
		public string City { get; set; }

		/// <summary>
		/// Regija
		/// </summary>
		[SerializeAs("region")]
		public string Region { get; set; }

		/// <summary>
		/// Postna stevilka
		/// </summary>
		[SerializeAs("code")]
		public string Code { get; set; }

		/// <summary>
		/// Drzava
		/// </summary>
		[SerializeAs("country")]
		public string Country { get; set; }

		/// <summary>
		/// vCard vrednost.
		/// </summary>
		public override string vCardValue(vCard vcard) {
			// Fields follow the vCard ADR order: PO box;extended;street;city;region;code;country.
			// There are always seven fields, so an address with only City "Paris" gives
			// ";;;Paris;;;".
			return
				vCard.EscapeValue(Pobox) + ";" +
				vCard.EscapeValue(Extended) + ";" +
				vCard.EscapeValue(Street) + ";" +
				vCard.EscapeValue(City) + ";" +
				vCard.EscapeValue(Region) + ";" +
				vCard.EscapeValue(Code) + ";" +
				vCard.EscapeValue(Country);
		}

		/// <summary>
		/// Preberi podatke iz vCard vrednosti.
		/// </summary>
		public override void ReadvCardValue(string value, vCard vcard) {
			// Missing trailing fields leave the matching properties unchanged, not cleared. Extra
			// fields past the seventh are ignored.
			IList<string> values = vcard.SplitValue(value);
			if (values.Count > 0) Pobox = values[0];
			if (values.Count > 1) Extended = values[1];
			if (values.Count > 2) Street = values[2];
			if (values.Count > 3) City = values[3];
			if (values.Count > 4) Region = values[4];
			if (values.Count > 5) Code = values[5];
			if (values.Count > 6) Country = values[6];
		}

		/// <summary>
		/// Se lahko zapis skrije, ker je prazen oz. ne vsebuje vsebinskih podatkov?
		/// </summary>
		public bool IsEmpty() {
			// Type counts as content, so an address with only a type is not empty. Preferred and
			// MoreTypes are not checked.
			return String.IsNullOrEmpty(Type) && 
				String.IsNullOrEmpty(Pobox) && String.IsNullOrEmpty(Extended) && String.IsNullOrEmpty(Street) &&
				String.IsNullOrEmpty(City) && String.IsNullOrEmpty(Region) && 
				String.IsNullOrEmpty(Code) && String.IsNullOrEmpty(Country);
		}

	}

}
