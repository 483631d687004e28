using System;
using System.Globalization;
using System.Windows.Data;

namespace EasyPDF.Helpers
{
    /// <summary>
    /// All three classes here use Configuration.mm2pt, 72 points per inch divided by 25.4 mm per
    /// inch.
    /// </summary>
    internal static class Converters
    {
        /// <summary>
        /// Takes a value in mm and converts it to pt.
        /// </summary>
        /// <param name="mm"></param>
        /// <returns></returns>
        public static float ConvertMMToPt(float mm)
        {
            // Example: 210 mm gives about 595.28 pt.
            return mm * Configuration.mm2pt;
        }

        /// <summary>
        /// Takes a value in pt and converts it to MM.
        /// </summary>
        /// <param name="pt"></param>
        /// <returns></returns>
        public static float ConvertPtToMM(float pt)
        {
            // Example: 595.28 pt gives about 210 mm. Float rounding means a round trip can differ
            // in the last digits.
            return pt / Configuration.mm2pt;
        }
    }

    /// <summary>
    /// Immutable converter
    /// </summary>
    internal class MMToPtConverter : IValueConverter
    {
        #region convert values
        /// <summary>
        /// Only a boxed float is converted; a double, int or string yields 0f rather than an error.
        /// targetType, parameter and culture are ignored.
        /// </summary>
        public object Convert(object value, Type targetType = null, object parameter = null, CultureInfo culture = null)
        {
            // Bad value? Return 0.
            if (!(value is float)) return 0f;

            // All good so far - we're ok.
            return (float)value * Configuration.mm2pt;
        }

        public object ConvertBack(object value, Type targetType = null, object parameter = null, CultureInfo culture = null)
        {
            // Bad value? Return 0.
            if (!(value is float)) return 0f;

            // All good so far - we're ok.
            return (float)value / Configuration.mm2pt;
        }
        #endregion
    }
    
     /// <summary>
    /// Immutable converter.
    /// </summary>
    internal class PtToMMConverter : IValueConverter
    {
        /// <summary>
        /// Converts the value from mm to pt.
        /// </summary>
        /// <returns></returns>
        public object ConvertBack(object value, Type targetType = null, object parameter = null, CultureInfo culture = null)
        {
            // Bad value? Return 0.
            if (!(value is float)) return 0f;

            // All good so far - we're ok.
            return (float)value * Configuration.mm2pt;
        }

        /// <summary>
        /// Converts the value from pt to mm (for internal purposes).
        /// </summary>
        /// <returns></returns>
        public object Convert(object value, Type targetType = null, object parameter = null, CultureInfo culture = null)
        {
            // Bad value? Return 0.
            if (!(value is float)) return 0f;

            // All good so far - we're ok.
            return (float)value / Configuration.mm2pt;
        }
    }
}
