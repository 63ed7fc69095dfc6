/*
 * GetString ignores its key and returns the given English text.
 */
using System.Windows.Forms;
using System.Resources;

namespace RalleRio
{
    public class Lang
    {
        public static string GetString(string key, string en) {
            return en;
        }
    }
}
