using System.Globalization;

namespace ExtensionMethods
{
    public static class StringExtensions
    {
        /// <summary>
        /// Reads a number written with a dot as its decimal separator, whatever the culture.
        /// </summary>
        public static double ToDouble(this string value)
        {
            return double.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
        }
    }
}
