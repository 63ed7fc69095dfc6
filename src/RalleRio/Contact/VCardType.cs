using System;
using System.Collections.Generic;
using System.IO;
using VelnoZa;

namespace RalleRio.Contact
{
	/// <summary>
	/// Podatek, ki ima znacilnosti vCard tipa.
	/// </summary>
	public class VCardType : IvCardStruct
	{

		/// <summary>
		/// Seznam dodatnih tipov, ki jih vCard velikokrat dovoli.
		/// </summary>
		public List<string> MoreTypes = new List<string>();

		/// <summary>
		/// Glavni tip.
		/// </summary>
		protected string type;

		/// <summary>
		/// Glavni tip.
		/// </summary>
		[SerializeAsXml("type")]
		public virtual string Type
		{
			get { return type; }
			set {
				// A null value throws here. Types are stored in uppercase so they match
				// KnownTypes, which is searched case-sensitively.
				string v = value.ToUpper();
				// preverimo, ce npr. pridemo na glavni tip FAX:
				// TYPE=VOICE,FAX ali TYPE=FAX
				if (v != "VOICE" && String.IsNullOrEmpty(type)) {
					type = v;
				}
				else {
					if (v == "FAX") {
						v = type;
						type = "FAX";
					}
					if (!String.IsNullOrEmpty(v)) MoreTypes.Add(v);
				}
			}
		}

		/// <summary>
		/// Dodatno znane tipove v vcard.
		/// </summary>
		public static string[] KnownTypes = {
			// v 3.0 (TYPE)
			"HOME", "WORK", "PREF", "CELL", "VOICE", "INTERNET", "DOM", "INTL", "POSTAL", "PARCEL", "FAX", "MSG", "PAGER", "MODEM", "CAR", "ISDN", "VIDEO", 
			// v 2.1 (TYPE), lahko pa so tudi brez "TYPE="
			"JPEG", "GIF", "BMP", "WMF"
		};

		/// <summary>
		/// Vpise parametre za vCard.
		/// </summary>
		public virtual void WritevCardParameters(vCard vcard) {
			TextWriter s = vcard.outStream;
			if (vcard.Version >= 3) {

				// When there is no main type, added starts true, so no comma goes before the first
				// extra type. Type HOME with [VOICE] gives ";TYPE=HOME,VOICE", and an empty type
				// with [VOICE,PREF] gives ";TYPE=VOICE,PREF". If both are empty, nothing is
				// written.
				bool added = String.IsNullOrEmpty(Type);
				if (!added || MoreTypes.Count > 0) {
					s.Write(";TYPE=");
					if (!added) s.Write(Type);
					foreach (String type in MoreTypes) {
						if (!added) s.Write(',');
						added = false;
						s.Write(type);
					}
				}
			}
			else {
				// Version 2.1 writes each type as its own parameter. Known types are written bare
				// and others get "TYPE=", for example ";HOME;TYPE=X-FOO".
				WriteType(Type, s);
				foreach (String type in MoreTypes) {
					WriteType(type, s);
				}
			}
		}

		/// <summary>
		/// Vpise tip vcard brez TYPE= predispozicije.
		/// </summary>
		private static void WriteType(String typ, TextWriter tw) {
			if (!String.IsNullOrEmpty(typ)) {
				tw.Write(';');
				if (Array.IndexOf(KnownTypes, typ) < 0) tw.Write("TYPE=");
				tw.Write(typ);
			}
		}

		/// <summary>
		/// Preberi parametre za vCard.
		/// </summary>
		public virtual void ReadvCardParameters(IList<VCardParameter> parameters) {
			foreach (VCardParameter pv in parameters) {
				// Only TYPE parameters are read, and the name match is case-sensitive. Each
				// comma-separated value goes through the Type setter in order.
				if (pv.ParamName == "TYPE") {
					foreach (string s in pv.ParamValue.Split(',')) {
						Type = s;
					}
				}
			}
		}

		/// <summary>
		/// Iz VCardStruct dela
		/// </summary>
		public virtual string vCardValue(vCard vcard) {
			return null;
		}

		/// <summary>
		/// Iz VCardStruct dela
		/// </summary>
		public virtual void ReadvCardValue(String value, vCard vcard) {
		}

	}

}
