/*
 * Units for shown and written lengths. Unit() follows the regional settings; the others follow
 * WireGauge.UseMetric: millimetres when it is set, inches otherwise.
 */
using System.Globalization;

namespace Licensing
{
    internal static class UnitHelper
    {
        private const string Inch = "in";

        /// <summary>The unit of the regional settings; Strings.adf() where they are metric.
        /// It must not read WireGauge.UseMetric, which calls it.</summary>
        public static string Unit()
        {
            return RegionInfo.CurrentRegion.IsMetric ? Strings.adf() : Inch;
        }

        /// <summary>Factor from millimetres to the unit in use.</summary>
        public static double ScaleFactor()
        {
            return WireGauge.UseMetric ? 1.0 : 1.0 / 25.4;
        }

        public static int FractionDigits()
        {
            return WireGauge.UseMetric ? 2 : 4;
        }

        /// <summary>A length in millimetres, shown in the unit in use.</summary>
        public static string FormatValue(double mm)
        {
            return (mm * ScaleFactor()).ToString("F" + FractionDigits(), CultureInfo.InvariantCulture);
        }

        public static string UnitLabel()
        {
            return WireGauge.UseMetric ? Strings.adf() : Inch;
        }
    }
}
