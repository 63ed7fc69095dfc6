using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Security;

namespace RalleRio
{

	/// <summary>
	/// Drobne pomozne funkcije.
	/// </summary>
	public static class Utils
	{

		/// <summary>
		/// Preberi stevec visoke locljivosti.
		/// </summary>
		[DllImport("kernel32.dll")]
		public static extern short QueryPerformanceCounter(out long x);

		/// <summary>
		/// Preberi visoke performance frekvence.
		/// </summary>
		[DllImport("kernel32.dll")]
		public static extern short QueryPerformanceFrequency(out long x);

		[DllImport("shell32.dll")]
		private static extern int SHGetKnownFolderPath([In, MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint dwFlags, IntPtr hToken, out IntPtr pszPath);

		/// <summary>
		/// Image type.
		/// </summary>
		public static string ImageType(byte[] data)
		{
			// At least four bytes are needed, because the PNG check reads data[3]. Shorter data,
			// or an unknown signature, gives null.
			if (data.Length > 3) {
				if (data[0] == 0xff && data[1] == 0xd8) return "JPEG";
				if (data[0] == 0x42 && data[1] == 0x4d) return "BMP";
				if (data[0] == 0x47 && data[1] == 0x49 && data[2] == 0x46) return "GIF";
				if (data[0] == 0x89 && data[1] == 0x50 && data[2] == 0x4e && data[3] == 0x47) return "PNG";
			}
			return null;
		}

		/// <summary>
		/// Base64 string image type.
		/// </summary>
		public static string ImageType(string base64)
		{
			// These are the base64 forms of the same signatures checked in the byte overload.
			// Leading whitespace is skipped, and a null string throws.
			base64 = base64.TrimStart();
			if (base64.StartsWith("/9j/"))     return "JPEG";
			if (base64.StartsWith("Qk"))       return "BMP";
			if (base64.StartsWith("R0lG"))     return "GIF";
			if (base64.StartsWith("iVBORw0KGg")) return "PNG";
			return null;
		}

		private static readonly string[] ISO8601Formats = new string[] {
			"yyyyMMdd", "yyyyMMddTHHmmss", "yyyy-MM-ddTHHmmss.FFFFFFF", "yyyy-MM-dd", "yyyy-MM-ddTHHmmss", "yyyyMMddTHHmmss.FFFFFFF",
			"yyyyMMddTHHmm", "yyyy-MM-ddTHHmm", "yyyyMMddTHHmmzz", "yyyyMMddTHHmmsszz", "yyyyMMddTHHmmzzz", "yyyyMMddTHHmmsszzz",
			"yyyy-MM-ddTHHmmzz", "yyyy-MM-ddTHHmmsszz", "yyyy-MM-ddTHHmmzzz", "yyyy-MM-ddTHHmmsszzz"
		};

		/// <summary>
		/// Two hex characters make one byte, and a trailing odd character is ignored. Digits
		/// subtract '0', lowercase subtracts 'W' and uppercase subtracts '7', so 'a' and 'A' both
		/// give 10 and "1f" gives 31.
		/// </summary>
		private static byte[] HexStringToByteArray(string hexString) {
			byte[] data = new byte[hexString.Length / 2];
			int j = 0;
			for (int i = 0; i < data.Length; i++) {
				int u = hexString[j++];
				int l = hexString[j++];
				data[i] = (byte)(
					((u - (u < '@' ? '0' : u > '`' ? 'W' : '7')) << 4) + 
					(l - (l < '@' ? '0' : l > '`' ? 'W' : '7')));
			}
			return data;
		}

		/// <summary>
		/// Poskuse parsati ISO8601 niz.
		/// </summary>
		public static bool TryParseISO8601(string s, out DateTime d) {
			// Colons and spaces are removed so extended forms match the compact patterns. A
			// trailing Z is stripped before parsing because no pattern contains it.
			s = s.Replace(":", "").Replace(" ", "");
			bool zulu = s.EndsWith("Z");
			if (zulu) s = s.Substring(0, s.Length - 1);
			if (!DateTime.TryParseExact(s, ISO8601Formats, DateTimeFormatInfo.InvariantInfo, DateTimeStyles.None, out d)) {
				return false;
			}
			// Z marks the value as UTC. Patterns with an offset yield Local time, which is
			// converted to UTC. Values with neither keep Unspecified kind.
			if (zulu) d = new DateTime(d.Ticks, DateTimeKind.Utc);
			else if (d.Kind == DateTimeKind.Local) d = d.ToUniversalTime();
			return true;
		}

		/// <summary>
		/// Velika zacetnica.
		/// </summary>
		public static string UppercaseWord(string s) {
			if (String.IsNullOrEmpty(s)) return s;
			// "hOME" becomes "Home".
			return Char.ToUpper(s[0]) + s.Substring(1).ToLower();
		}

		/// <summary>
		/// EOL linux -> modern.
		/// </summary>
		public static string FixEOL(string s) {
			if (String.IsNullOrEmpty(s)) return s;
			// Existing CRLF pairs are first collapsed to LF so they are not doubled. On Windows,
			// "a\r\nb\nc" becomes "a\r\nb\r\nc".
			return (s.Replace(Environment.NewLine, "\n").Replace("\n", Environment.NewLine));
		}

		/// <summary>
		/// Odrezi minorno verzijo (3 del),
		/// 1.2.3.4 -> 1.2.3, 1.0.0.0 -> 1
		/// </summary>
		public static string TrimMinorVersion(string ver) {
			int cnt = 0;
			foreach (char c in ver) if (c == '.') cnt++;
			if (cnt > 2) ver = ver.Substring(0, ver.LastIndexOf('.'));
			while (ver.EndsWith(".0")) ver = ver.Substring(0, ver.Length - 2);
			return ver;
		}

		/// <summary>
		/// Performance frekvenca QueryPerformanceFrequency.
		/// </summary>
		private static long PerformanceFrequency = 0;

		/// <summary>
		/// Pomozna metoda za izmerjanje hitrosti izrvajanja.
		/// Vrne TimeSpan od prvega do drugega, ali null, ce se LPFreq ne da ali pa ni na voljo.
		/// </summary>
		public static TimeSpan? PerformanceTimeSpan(long t1, long t2) {
			// The frequency is read once and then cached. It stays zero only if the counter is
			// unavailable.
			if (PerformanceFrequency == 0) QueryPerformanceFrequency(out PerformanceFrequency);
			if (PerformanceFrequency != 0 && t1 != 0 && t2 != 0) {
				// Ticks = 10^7 * (t2 - t1) / frequency, computed in decimal so the product cannot
				// overflow long. At a frequency of 10,000,000, a difference of 5,000,000 gives 0.5
				// s. A zero t1 or t2 gives null.
				return new TimeSpan((long)(10000 * 1000 * (decimal)(t2 - t1) / (decimal)PerformanceFrequency)); // secs to 100 nanosec
			}
			return null;
		}

		/// <summary>
		/// Vrne defaultno kodiranje znakov.
		/// </summary>
		public static Encoding DefaultEncoding() {
			return Encoding.Default;
		}

		public static IEnumerable<XmlNode> ChildNodes(XmlNode node) {
			foreach (XmlNode n in node.ChildNodes) {
				yield return n;
			}
		}

		public static IEnumerable<XmlAttribute> Attributes(XmlNode node) {
			foreach (XmlAttribute n in node.Attributes) {
				yield return n;
			}
		}

		public static string XmlNodeName(XmlNode node) {
			return node.Name;
		}

		public static string XmlNodeText(XmlNode node) {
			return node.InnerText;
		}

		public static string XmlNodeText(XmlAttribute attr) {
			return attr.Value;
		}

		public static void XmlNodeText(XmlNode node, string value) {
			node.InnerText = value;
		}

		public static string XmlAttribute(XmlNode node, string name) {
			return node.Attributes[name].Value;
		}

		/// <summary>
		/// Encodira text v XML vnasanje.
		/// </summary>
		public static string XmlEncode(string s) {
			return SecurityElement.Escape(s);
		}

		/// <summary>
		/// Refleksany method. Doloci, ali je objekt tipa value ali ne.
		/// </summary>
		public static bool IsValueType(Type type) {
			return type.IsValueType;
		}

		/// <summary>
		/// Refleksany method. Doloci, ali je objekt tipa class ali ne.
		/// </summary>
		public static bool IsClass(Type type) {
			return type.IsClass;
		}

		/// <summary>
		/// Refleksany method. Doloci, ali je objekt tipa enum ali ne.
		/// </summary>
		public static bool IsEnum(Type type) {
			return type.IsEnum;
		}

		/// <summary>
		/// Refleksany method. Dobi seznam javnih lastnosti tipa.
		/// </summary>
		public static IEnumerable<PropertyInfo> GetProperties(Type type) {
			return type.GetProperties();
		}

		/// <summary>
		/// Refleksany method. (gets Generic arguments, example ICollection{MyClass} returns { MyClass })
		/// </summary>
		public static Type[] GetGenericArguments(Type type) {
			return type.GetGenericArguments();
		}

		/// <summary>
		/// Ali tece na Win95 oz. Win98 (brez WinMe).
		/// </summary>
		public static bool IsWin98() {
			OperatingSystem osInfo = Environment.OSVersion;
			// Windows 95 and 98 report minor versions 0 and 10, and Me reports 90.
			return osInfo.Platform == PlatformID.Win32Windows && osInfo.Version.Minor < 90;
		}

		/// <summary>
		/// Vrne pot do znane mape.
		/// </summary>
		public static string GetKnownFolderPath(Guid guid) {
			// Any failure gives an empty string. This includes the shell32 entry point being
			// absent on Windows versions older than Vista.
			try {
				IntPtr folderPathPtr;
				int result = SHGetKnownFolderPath(guid, 0, IntPtr.Zero, out folderPathPtr);
				if (result == 0) {
					string path = Marshal.PtrToStringUni(folderPathPtr);
					Marshal.FreeCoTaskMem(folderPathPtr);
					return path;
				}
			}
			catch { }
			return "";
		}

		/// <summary>
		/// Uporabi AES za encryption.
		/// </summary>
		public static string Encrypt(string text, string key, string iv) {
			if (String.IsNullOrEmpty(text)) return text;
			using (SymmetricAlgorithm sa = new RijndaelManaged()) {
				ICryptoTransform engine = sa.CreateEncryptor(HexStringToByteArray(key), HexStringToByteArray(iv));
				MemoryStream ms = new MemoryStream();
				using (CryptoStream cs = new CryptoStream(ms, engine, CryptoStreamMode.Write)) {
					// A 14-character local timestamp is prefixed, so the same text encrypts
					// differently each time. Key and iv are hex: 32, 48 or 64 hex characters give
					// a 16, 24 or 32 byte key, and the iv needs 32 characters.
					byte[] txtByteArray = Encoding.UTF8.GetBytes(DateTime.Now.ToString("HHmmssyyyyMMdd") + text);
					cs.Write(txtByteArray, 0, txtByteArray.Length);
				}
				// The CryptoStream is already disposed at this point, which writes the final
				// padded block. Only then is the buffer complete.
				return Convert.ToBase64String(ms.ToArray());
			}
		}

		/// <summary>
		/// Uporabi AES za dekriptiranje.
		/// </summary>
		public static string Decrypt(string data, string key, string iv) {
			if (String.IsNullOrEmpty(data)) return data;
			using (SymmetricAlgorithm sa = new RijndaelManaged()) {
				ICryptoTransform engine = sa.CreateDecryptor(HexStringToByteArray(key), HexStringToByteArray(iv));
				// Spaces are read back as '+', since base64 text never contains spaces.
				MemoryStream ms = new MemoryStream(Convert.FromBase64String(data.Replace(" ", "+")));
				CryptoStream cs = new CryptoStream(ms, engine, CryptoStreamMode.Read);
				using (StreamReader sr = new StreamReader(cs)) {
					// This skips the 14-character timestamp added by Encrypt.
					sr.Read(new char[14], 0, 14);
					return sr.ReadToEnd();
				}
			}
		}

	}

}
