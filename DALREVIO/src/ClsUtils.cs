/*
 * Static helpers for parsing numbers that may use either decimal separator, formatting bytes as
 * hex, and taking substrings by start and end index, plus a logger that appends one timestamped
 * line per call to one fixed file.
 */
using System;
using System.Globalization;
using System.IO;

namespace DALREVIO
{
    public class ClsValida
    {
        // A number written with a decimal point or a decimal comma.
        public static bool IsNumeric(object value)
        {
            double number;
            // Commas become points before parsing with the invariant culture, so "3,5" and "3.5"
            // both pass, while "1,234.5" turns into "1.234.5" and fails; null gives false.
            return value != null && double.TryParse(value.ToString().Replace(",", "."), NumberStyles.Float, CultureInfo.InvariantCulture, out number);
        }

        public static int iVal(string value, int defaultValue)
        {
            int number;
            return int.TryParse(value, out number) ? number : defaultValue;
        }

        public static string ByteArrayToHex(byte[] bytes)
        {
            // Uppercase hex with the dashes removed, e.g. {10, 255} gives "0AFF".
            return BitConverter.ToString(bytes).Replace("-", "");
        }
    }

    public class ClsUtils
    {
        // Java's String.substring: end is exclusive.
        public static string javaSubString(string value, int begin, int end)
        {
            // Length is end minus begin, so ("abcdef", 1, 4) gives "bcd"; an end below begin makes
            // a negative length and throws.
            return value.Substring(begin, end - begin);
        }
    }

    public class Logger
    {
        private readonly string filePath;

        public Logger(string filePath)
        {
            this.filePath = filePath;
        }

        public void Log(string message)
        {
            // Each call opens the file, appends and closes it, creating the file if absent; the
            // local time is written in 24-hour form.
            File.AppendAllText(filePath, string.Format("{0:yyyy-MM-dd HH:mm:ss} {1}", DateTime.Now, message) + Environment.NewLine);
        }
    }
}
