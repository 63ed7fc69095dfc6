using System;
using System.Linq;
using System.Text;
using System.IO;

/// <summary>
/// A collection of MIME type manipulation functions and types.
/// </summary>
public class MimeUtils
{
    /// <summary>
    /// Folds a MIME data string according to RFC2425, section 5.8.1
    /// </summary>
    /// <param name="data">MIME data</param>
    /// <returns>Data with carriage return and a horizontal tab inserted as needed.</returns>
    public static string FoldData(string data)
    {
        // Strings of 76 characters or fewer are returned unchanged. Longer ones break at the last
        // space or tab seen, or at 76 when there is none, and the whitespace starts the next row
        // after the inserted CRLF and tab. For 100 characters without whitespace the result is 76
        // characters, CRLF, tab, then the last 24.
        if (data != null && data.Length > 76)
        {
            // The maximum number of characters that can be added on a single row is 75
            const int maxLength = 76;
            int rowLength = 0;
            // The index where to add line break. -1 for unknown position.
            int breakIndex = -1;
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < data.Length; i++)
            {
                char c = data[i];
                if (c == ' ' || c == '\t') breakIndex = i;

                // The final character never triggers a fold; the rest of the data is appended as
                // is.
                if (i == data.Length - 1) // Break row, if at end of data
                {
                    sb.Append(data.Substring(rowLength));
                }
                else
                {
                    if (i - rowLength >= maxLength)
                    {
                        // "i" is at the maximum row length already
                        if (breakIndex == -1) breakIndex = i;
                        sb.Append(data.Substring(rowLength, breakIndex - rowLength) + "\r\n\t");
                        i = breakIndex;
                        breakIndex = -1;
                        rowLength = i;
                    }
                }
            }
            return sb.ToString();
        }
        return data;
    }

    /// <summary>
    /// lineLength is how many characters the current line already holds. A soft break "=\r\n" is
    /// added before a byte once more than 75 have been written. Control bytes (including tab, CR
    /// and LF), a space only when it is the last byte, bytes 0x7F and up, and '=' become =XX, so
    /// "a=b" gives "a=3Db".
    /// </summary>
    public static string QuotedPrintableEncode(byte[] data, int lineLength = 0)
    {
        int lastIndex = data.Length - 1;
        StringBuilder str = new StringBuilder(data.Length + 50);
        int i = 0;
        foreach (byte b in data)
        {
            if (lineLength > 75)
            {
                str.Append("=\r\n");
                lineLength = 0;
            }
            const string digits = "0123456789ABCDEF";
            if ((b <= 0x20 && (b != 0x20 || i == lastIndex)) // no spaces at end of line
                || b >= 0x7F || b == 0x3D) // 0x3D = '='
            {
                str.Append('=');
                str.Append(digits[(b >> 4)]);
                str.Append(digits[(b & 0x0F)]);
                lineLength += 3;
            }
            else
            {
                str.Append(Convert.ToChar(b));
                lineLength++;
            }
            i++;
        }
        return str.ToString();
    }

    /// <summary>
    /// Returns 0xFF for any non-hex byte. Both letter cases are accepted.
    /// </summary>
    public static byte FromHexDigit(byte b)
    {
        if (b <= '9' && b >= '0') return (byte)(b - '0');
        if (b <= 'F' && b >= 'A') return (byte)(b - 'A' + 10);
        if (b <= 'f' && b >= 'a') return (byte)(b - 'a' + 10);
        return 0xFF;
    }

    public static byte[] QuotedPrintableDecode(byte[] data)
    {
        int dataLength = data.Length;
        MemoryStream stream = new MemoryStream(dataLength);
        for (int i = 0; i < dataLength; ++i)
        {
            byte character = data[i];
            // An '=' in the last two positions is copied literally. "=\r\n" is dropped as a soft
            // break. Other invalid escapes keep the '=', and the following bytes are read
            // normally.
            if (character == '=' && i+2 < dataLength)
            {
                byte a = FromHexDigit(data[i + 1]);
                byte b = FromHexDigit(data[i + 2]);
                if (a == 0xFF || b == 0xFF)
                {
                    // Syntax error or coded line break, skip it
                    if (data[i + 1] == '\r' && data[i + 2] == '\n')
                    {
                        i += 2;
                    }
                    else
                    {
                        stream.WriteByte((byte)'=');
                    }
                }
                else
                {
                    stream.WriteByte((byte)((a << 4) | b));
                    i += 2;
                }
            }
            else
            {
                stream.WriteByte(character);
            }
        }
        return stream.ToArray();
    }
}
