using System.Globalization;
using System.Linq;

namespace GURU.Core.IO.NetCDF
{
    /// <summary>
    /// One attribute value: text, or numbers widened to double.
    /// </summary>
    public class NcAttribute
    {
        private readonly string text;
        private readonly double[] values;

        internal NcAttribute(string text)
        {
            // Text ends at the first NUL.
            int nul = text.IndexOf('\0');
            this.text = nul >= 0 ? text.Substring(0, nul) : text;
        }

        internal NcAttribute(double[] values)
        {
            this.values = values;
        }

        public string GetString()
        {
            return text ?? string.Join(", ", values.Select(v => v.ToString("R", CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Element <paramref name="index"/> as double. Text counts as one element and is parsed;
        /// fallback when the element is missing or not a number.
        /// </summary>
        public double GetDouble(int index, double fallback)
        {
            if (values != null)
                return index >= 0 && index < values.Length ? values[index] : fallback;
            double x;
            if (index == 0 && double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out x))
                return x;
            return fallback;
        }
    }
}
