/*
 * Checks MimeUtils' line folding and quoted-printable coding, and Utils' ISO 8601 parsing, image
 * type detection, version trimming and line-end fixing. Each case is checked by its exact expected
 * output.
 */
using System;
using System.Text;
using RalleRio;
using Xunit;

namespace RalleRio.Tests
{
    /// <summary>MimeUtils and Utils, the encodings and parsers under the contact files.</summary>
    public class UtilsTests
    {
        [Fact]
        public void FoldDataBreaksLongLinesAtWhitespaceOrAt76()
        {
            // Exactly 76 characters are left as they are.
            Assert.Equal(new string('a', 76), MimeUtils.FoldData(new string('a', 76)));
            // 100 characters break after 76, with CRLF plus a tab starting the continuation that
            // holds the other 24.
            Assert.Equal(new string('a', 76) + "\r\n\t" + new string('a', 24), MimeUtils.FoldData(new string('a', 100)));
            var words = new string('a', 70) + " " + new string('b', 20);
            // A space at position 70 is chosen as the break; the continuation keeps the space
            // after the tab.
            Assert.Equal(new string('a', 70) + "\r\n\t " + new string('b', 20), MimeUtils.FoldData(words));
        }

        [Fact]
        public void QuotedPrintableEncodesAndDecodesWithSoftBreaks()
        {
            var text = "a=b č\tend " + new string('x', 80);
            var encoded = MimeUtils.QuotedPrintableEncode(Encoding.UTF8.GetBytes(text));
            // '=' becomes =3D, the UTF-8 bytes of č become =C4=8D, and a tab becomes =09.
            Assert.StartsWith("a=3Db =C4=8D=09end x", encoded);
            Assert.Contains("=\r\n", encoded);
            // The 80 x's force soft breaks, and no encoded line is longer than 77 characters.
            Assert.All(encoded.Split(new[] { "\r\n" }, StringSplitOptions.None), line => Assert.True(line.Length <= 77));
            Assert.Equal(text, Encoding.UTF8.GetString(MimeUtils.QuotedPrintableDecode(Encoding.ASCII.GetBytes(encoded))));
            // A soft break "=\r\n" is removed, and a lone "=" at the end is kept as it is.
            Assert.Equal("ab=", Encoding.ASCII.GetString(MimeUtils.QuotedPrintableDecode(Encoding.ASCII.GetBytes("a=\r\nb="))));
            // "=" followed by non-hex characters is passed through unchanged.
            Assert.Equal("a=ZZb", Encoding.ASCII.GetString(MimeUtils.QuotedPrintableDecode(Encoding.ASCII.GetBytes("a=ZZb"))));
            // A space at the end is encoded as =20.
            Assert.Equal("trailing=20", MimeUtils.QuotedPrintableEncode(Encoding.ASCII.GetBytes("trailing ")));
        }

        [Fact]
        public void ParsesIso8601Forms()
        {
            DateTime d;
            // The basic form with a Z suffix gives a UTC value.
            Assert.True(Utils.TryParseISO8601("20240305T140709Z", out d));
            Assert.Equal(new DateTime(2024, 3, 5, 14, 7, 9, DateTimeKind.Utc), d);
            Assert.Equal(DateTimeKind.Utc, d.Kind);
            Assert.True(Utils.TryParseISO8601("2024-03-05", out d));
            Assert.Equal(new DateTime(2024, 3, 5), d);
            // The +02:00 offset is converted, so 14:07 becomes 12:07 UTC.
            Assert.True(Utils.TryParseISO8601("2024-03-05T14:07:09+02:00", out d));
            Assert.Equal(new DateTime(2024, 3, 5, 12, 7, 9), d);
            Assert.Equal(DateTimeKind.Utc, d.Kind);
            Assert.True(Utils.TryParseISO8601("2024-03-05T14:07:09.5", out d));
            // The fraction .5 becomes 500 milliseconds.
            Assert.Equal(500, d.Millisecond);
            Assert.False(Utils.TryParseISO8601("5 March 2024", out d));
        }

        [Fact]
        public void ImageTypesVersionsAndLineEnds()
        {
            Assert.Equal("JPEG", Utils.ImageType(new byte[] { 0xff, 0xd8, 0, 0 }));
            Assert.Equal("PNG", Utils.ImageType(new byte[] { 0x89, 0x50, 0x4e, 0x47 }));
            // A three-byte array gives null even though it starts like the JPEG case.
            Assert.Null(Utils.ImageType(new byte[] { 0xff, 0xd8, 0 }));
            // The string overload is tested too; a leading space is accepted.
            Assert.Equal("GIF", Utils.ImageType(" R0lGODlh"));
            Assert.Equal("BMP", Utils.ImageType("Qk0="));
            Assert.Null(Utils.ImageType("AAAA"));

            Assert.Equal("1.2", Utils.TrimMinorVersion("1.2.0.0"));
            Assert.Equal("1.2.3", Utils.TrimMinorVersion("1.2.3.4"));
            Assert.Equal("2", Utils.TrimMinorVersion("2.0.0"));

            var nl = Environment.NewLine;
            // A bare "\n" is turned into Environment.NewLine, and existing newlines are left as
            // they are.
            Assert.Equal("a" + nl + "b" + nl + "c", Utils.FixEOL("a" + nl + "b\nc"));
            Assert.Null(Utils.FixEOL(null));
        }
    }
}
