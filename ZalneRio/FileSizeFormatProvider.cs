/*
 * Formats an int or long given the fs format as a size in bytes, KB, MB, GB or TB; any other
 * format or value goes to its own ToString.
 */
using System;

namespace GarraNor
{
    /// <summary>
    /// The "fs" format of a byte count: "512 bytes", "1.5 KB", "2.3 GB".
    /// </summary>
    public class FileSizeFormatProvider : IFormatProvider, ICustomFormatter
    {
        private static readonly string[] units = { "bytes", "KB", "MB", "GB", "TB" };

        public object GetFormat(Type formatType)
        {
            return formatType == typeof(ICustomFormatter) ? this : null;
        }

        public string Format(string format, object arg, IFormatProvider formatProvider)
        {
            if (format != "fs" || !(arg is long || arg is int))
                return arg is IFormattable ? ((IFormattable)arg).ToString(format, null) : Convert.ToString(arg);
            double size = Convert.ToDouble(arg);
            int unit = 0;
            // Divides by 1024 until the value is below 1024 or the unit is TB; 1536 becomes 1.5
            // and prints as 1.5 KB, while 512 keeps its exact value as 512 bytes.
            while (size >= 1024 && unit < units.Length - 1)
            {
                size /= 1024;
                unit++;
            }
            return unit == 0 ? size + " " + units[0] : size.ToString("0.#") + " " + units[unit];
        }
    }
}
