/*
 * Finds the gauge number for a sheet thickness and material, and remembers whether metric units
 * are in use. FindGaugeNumber picks one of four inch tables from words in the lowercased material
 * name, converts the thickness to inches and returns the gauge of the nearest entry, or 0 when
 * nothing is close enough. UseMetric reads the settings once through DetectMetric and keeps the
 * answer until it is assigned.
 */
using System;

namespace Licensing
{
    /// <summary>
    /// 板厚规格号（gauge）对照表及单位设置。
    /// </summary>
    internal static class WireGauge
    {
        private const int FirstStandardSteelGauge = 3;
        private const int FirstGalvanizedSteelGauge = 8;
        private const int FirstStainlessSteelGauge = 3;
        private const int FirstAluminumGauge = 3;

        /// <summary>
        /// Null means not yet determined; the first read of UseMetric fills it.
        /// </summary>
        private static bool? cachedUseMetric;

        /// <summary>
        /// 是否使用公制。首次读取时由设置推断，结果被缓存；赋值时直接更新缓存。
        /// </summary>
        public static bool UseMetric
        {
            get
            {
                if (!cachedUseMetric.HasValue)
                {
                    // A failure while loading settings is swallowed, leaving Strings.se() as the
                    // text passed to DetectMetric.
                    string setting = Strings.se();
                    try
                    {
                        setting = AppSettings.Load().SecondaryFlag;
                    }
                    catch
                    {
                    }
                    cachedUseMetric = DetectMetric(setting);
                }
                return cachedUseMetric.Value;
            }
            set
            {
                cachedUseMetric = value;
            }
        }

        /// <summary>按设置文本判定是否为公制，无法判定时按当前单位决定。</summary>
        public static bool DetectMetric(string setting)
        {
            // Two exact setting texts decide the answer with a case-sensitive comparison. Any
            // other text defers to whether UnitHelper.Unit() equals Strings.adf().
            if (setting == Strings.ade())
            {
                return true;
            }
            if (setting == Strings.vm())
            {
                return false;
            }
            return UnitHelper.Unit() == Strings.adf();
        }

        private static void SelectGaugeTable(string material, out double[] table, out int firstGauge)
        {
            // Matching is by substring on the lowercased name and checks the groups in a fixed
            // order. The first group that matches wins, so a name with words from both the
            // galvanized and stainless groups uses the galvanized table. A name matching no group
            // gets the standard steel table.
            string name = (material ?? Strings.se()).ToLowerInvariant();
            if (name.Contains(Strings.adg())
                || name.Contains(Strings.adh())
                || name.Contains(Strings.adi())
                || name.Contains(Strings.adj()))
            {
                table = GalvanizedSteelGauges;
                // firstGauge is the gauge number of table[0]; for this table index 0 is gauge 8.
                firstGauge = FirstGalvanizedSteelGauge;
                return;
            }
            if (name.Contains(Strings.adk())
                || name.Contains(Strings.adl())
                || name.Contains(Strings.adm())
                || name.Contains(Strings.adn())
                || name.Contains(Strings.ado())
                || name.Contains(Strings.adp())
                || name.Contains(Strings.adq())
                || name.Contains(Strings.adr()))
            {
                table = StainlessSteelGauges;
                firstGauge = FirstStainlessSteelGauge;
                return;
            }
            if (name.Contains(Strings.ads())
                || name.Contains(Strings.adt())
                || name.Contains(Strings.adu())
                || name.Contains(Strings.adv())
                || name.Contains(Strings.adw())
                || name.Contains(Strings.adx())
                || name.Contains(Strings.ady())
                || name.Contains(Strings.adz())
                || name.Contains(Strings.aea())
                || name.Contains(Strings.aeb())
                || name.Contains(Strings.aec())
                || name.Contains(Strings.aed())
                || name.Contains(Strings.aee())
                || name.Contains(Strings.aef())
                || name.Contains(Strings.aeg()))
            {
                table = AluminumGauges;
                firstGauge = FirstAluminumGauge;
                return;
            }
            table = StandardSteelGauges;
            firstGauge = FirstStandardSteelGauge;
        }

        public static int FindGaugeNumber(double thickness, string material)
        {
            // Zero or negative thickness returns 0, the same result as finding no gauge.
            if (thickness <= 0)
            {
                return 0;
            }
            SelectGaugeTable(material, out double[] table, out int firstGauge);
            // Thickness is taken in millimetres and the tables are in inches. Example: 1.5 mm is
            // 0.05906 in. The nearest standard steel entry is 0.0598 at index 13, which is gauge
            // 16, with a difference of 0.00074. That is inside max(0.0015, 0.02 × 0.0598), so 16
            // is returned.
            double inches = thickness / 25.4;
            int gauge = 0;
            double bestDiff = double.MaxValue;
            for (int i = 0; i < table.Length; i++)
            {
                // Only a strictly smaller difference replaces the best. Because the tables
                // descend, a thickness exactly between two entries gets the thicker one with the
                // lower gauge number.
                double diff = Math.Abs(table[i] - inches);
                if (diff < bestDiff)
                {
                    bestDiff = diff;
                    gauge = firstGauge + i;
                }
            }
            double nominal = table[gauge - firstGauge];
            // The tolerance is 2 % of the matched entry but never less than 0.0015 in. Thin gauges
            // therefore get the fixed floor: an entry of 0.006 in allows 0.0015 instead of
            // 0.00012.
            return bestDiff <= Math.Max(0.0015, 0.02 * nominal) ? gauge : 0;
        }


        /// <summary>
        /// Entries run from the thickest gauge downward, one per gauge number, so index i is gauge
        /// firstGauge + i. Inserting or removing an entry shifts every later gauge in that table.
        /// </summary>
        private static readonly double[] StandardSteelGauges = new double[]
        {
            0.2391, 0.2242, 0.2092, 0.1943, 0.1793, 0.1644, 0.1495, 0.1345,
            0.1196, 0.1046, 0.0897, 0.0747, 0.0673, 0.0598, 0.0538, 0.0478,
            0.0418, 0.0359, 0.0329, 0.0299, 0.0269, 0.0239, 0.0209, 0.0179,
            0.0164, 0.0149, 0.0135, 0.012, 0.0105, 0.0097, 0.009, 0.0082,
            0.0075, 0.0067, 0.0064, 0.006
        };

        private static readonly double[] GalvanizedSteelGauges = new double[]
        {
            0.1681, 0.1532, 0.1382, 0.1233, 0.1084, 0.0934, 0.0785, 0.071,
            0.0635, 0.0575, 0.0516, 0.0456, 0.0396, 0.0366, 0.0336, 0.0306,
            0.0276, 0.0247, 0.0217, 0.0202, 0.0187, 0.0172, 0.0157, 0.0142,
            0.0134
        };

        private static readonly double[] StainlessSteelGauges = new double[]
        {
            0.25, 0.23438, 0.21875, 0.20313, 0.1875, 0.17188, 0.15625, 0.14063,
            0.125, 0.10938, 0.09375, 0.07813, 0.07031, 0.0625, 0.05625, 0.05,
            0.04375, 0.0375, 0.03438, 0.03125, 0.02813, 0.025, 0.02188, 0.01875,
            0.01719, 0.01563, 0.01406, 0.0125, 0.01094, 0.01016, 0.00938, 0.00859,
            0.00781, 0.00703, 0.00664, 0.00625
        };

        private static readonly double[] AluminumGauges = new double[]
        {
            0.22942, 0.20431, 0.18194, 0.16202, 0.14428, 0.12849, 0.11443, 0.10189,
            0.09074, 0.08081, 0.07196, 0.06408, 0.05707, 0.05082, 0.04526, 0.0403,
            0.03589, 0.03196, 0.02846, 0.02535, 0.02257, 0.0201, 0.0179, 0.01594,
            0.0142, 0.01264, 0.01126, 0.01003, 0.00893, 0.00795, 0.00708, 0.0063,
            0.00561, 0.005, 0.00445, 0.00397
        };
    }
}
