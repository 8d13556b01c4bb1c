/*
 * Static reference tables of precast culvert elements, with lookups over them. The tables are pipe
 * links keyed by mark, cone links keyed by diameter, blocks keyed by mark, foundation rows, and
 * heads keyed by diameter. Static fields initialise in source order. Links and Cones come before
 * Middles and Heads, which read them through Links[link] and Cones[d]. If those declarations were
 * moved below their users, type initialisation would fail on a null dictionary. SelectMiddle
 * filters Middles by diameter and foundation, then picks the first fill band that covers the
 * requested height.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Culvert.Core
{
    /// <summary>Звено круглой трубы (ЗК).</summary>
    public sealed class LinkSpec
    {
        /// <summary>
        /// Base mark only; MarkFor appends the length code to it.
        /// </summary>
        public string Mark;
        /// <summary>
        /// Compared with the requested diameter when rows are filtered.
        /// </summary>
        public int D;
        /// <summary>
        /// Catalog millimetre values stored as double; Wall feeds CulvertDesign.PortalCrown.
        /// </summary>
        public double Outer, Wall;
        /// <summary>Длина звена, объём (м³), масса (т).</summary>
        public IReadOnlyDictionary<int, (double Concrete, double Mass)> Sizes;

        /// <summary>
        /// Keys sorted longest first: ЗК3 gives 2000, 1500, 1000, and ЗК2 gives 3000, 1000.
        /// </summary>
        public IEnumerable<int> Lengths => Sizes.Keys.OrderByDescending(x => x);
        /// <summary>
        /// Integer division by 10 gives the length code, so ЗК3 at 1500 becomes "ЗК3.150" and ЗК2
        /// at 3000 becomes "ЗК2.300".
        /// </summary>
        public string MarkFor(int length) => Mark + "." + (length / 10);
    }

    /// <summary>
    /// One cone link per diameter from 1000 upward, stored in Catalog.Cones; the 750 head has none.
    /// </summary>
    public sealed class ConeSpec
    {
        public string Mark;
        public int D;
        /// <summary>
        /// Added to Wall in CulvertDesign.PortalCrown: 1200 + 100 = 1300 for the 1000 cone.
        /// </summary>
        public double DBig;
        /// <summary>
        /// OuterBig is the value CulvertDesign.OpenFillHeight subtracts, halved, from the portal
        /// half-width.
        /// </summary>
        public double OuterSmall, OuterBig, Wall;
        /// <summary>
        /// Shared by every cone; the ".132" suffix of each cone mark follows the same length / 10
        /// rule as MarkFor.
        /// </summary>
        public const int Length = 1320;
        public double Concrete, Mass;
    }

    /// <summary>Блоки портальных стенок, откосных стенок и лекальные блоки.</summary>
    public sealed class BlockSpec
    {
        public string Mark, Name;
        /// <summary>
        /// In BuildBlocks, C receives 1320 for БЛ9–БЛ12, and 2010 or 3020 for the suffixed marks.
        /// </summary>
        public int A, B, C;
        public double Concrete, Mass;
    }

    /// <summary>Строка выбора по левой части таблицы 3: диаметр, основание,
    /// высота насыпи до верха трубы и состав труб по длинам.</summary>
    public sealed class MiddleSpec
    {
        public int D;
        public FoundationType Foundation;
        /// <summary>
        /// Upper bound of the fill band; SelectMiddle takes the smallest bound that is not below
        /// the requested height.
        /// </summary>
        public double MaxFill;
        /// <summary>
        /// The same LinkSpec instance held in Catalog.Links, not a copy.
        /// </summary>
        public LinkSpec Link;
        /// <summary>Шаг труб по центрам, мм.</summary>
        public double Spacing;
        public double Width1, Width2;
        public double Depth;
        /// <summary>Возвышение верха основания над отметкой обреза фундамента, мм.</summary>
        public double CushionRise, CushionHeight, MonolithHeight;
        /// <summary>
        /// Base mark such as "БЛ1", or null outside Type1 rows; Blocks keys carry ".201" or ".302",
        /// so a lookup needs the suffix appended.
        /// </summary>
        public string Lekal;
        /// <summary>
        /// Any count other than 1, including 0, gets Width2.
        /// </summary>
        public double Width(int barrels) => barrels == 1 ? Width1 : Width2;
    }

    /// <summary>
    /// Оголовок: портал СТК и откосные стенки СТК, при необходимости с конусным звеном.
    /// </summary>
    public sealed class HeadSpec
    {
        public int D;
        /// <summary>
        /// Null only for the 750 head, which makes PortalOnly true.
        /// </summary>
        public ConeSpec Cone;                 // сужение под марку звена
        /// <summary>
        /// Key into Catalog.Blocks.
        /// </summary>
        public string Portal;
        /// <summary>
        /// Empty for 750, two marks for 2000.
        /// </summary>
        public string[] Wings;                // симметрично влево и вправо
        /// <summary>Ширина портала для одной и для нескольких труб, мм.</summary>
        public double PortalWidth1, PortalWidth2, WingRun, WingLength;
        public double WingSpread, Clear1, WingTop, PortalTop, Below;
        /// <summary>Лекальный блок под конусным звеном.</summary>
        public string ConeLekal;
        public bool PortalOnly => Cone == null;

        /// <summary>Зона под экраном портала, мм.</summary>
        public const int PortalZone = 350;
    }

    public static class Catalog
    {
        /// <summary>Обозначение альбома типовых решений.</summary>
        public const string Document = "1484.0-2-12";

        /// <summary>
        /// Same values as the keys of Heads; Cones has no entry for 750.
        /// </summary>
        public static readonly int[] Diameters = { 750, 1000, 1250, 1500, 2000 };

        // Звенья: объём и масса по длинам звена.
        public static readonly IReadOnlyDictionary<string, LinkSpec> Links = new[]
        {
            L13("ЗК2", 750, 910, 80,   0.21, 0.50,  0.63, 1.60),
            L ("ЗК3", 1000, 1200, 100, 0.35, 0.90,  0.52, 1.30, 0.70, 1.80),
            L ("ЗК4", 1000, 1240, 120, 0.42, 1.10,  0.63, 1.60, 0.84, 2.10),
            L ("ЗК5", 1250, 1490, 120, 0.52, 1.30,  0.78, 2.00, 1.04, 2.60),
            L ("ЗК6", 1250, 1530, 140, 0.61, 1.50,  0.91, 2.30, 1.22, 3.00),
            L ("ЗК7", 1250, 1610, 180, 0.81, 2.00,  1.21, 3.00, 1.62, 4.10),
            L ("ЗК8", 1500, 1780, 140, 0.72, 1.80,  1.08, 2.70, 1.44, 3.60),
            L ("ЗК9", 1500, 1820, 160, 0.83, 2.10,  1.25, 3.10, 1.66, 4.20),
            L ("ЗК10",1500, 1940, 220, 1.19, 3.00,  1.79, 4.50, 2.38, 6.00),
            L ("ЗК11",2000, 2320, 160, 1.09, 2.70,  1.64, 4.10, 2.18, 5.50),
            L ("ЗК12",2000, 2400, 200, 1.38, 3.50,  2.07, 5.20, 2.76, 6.90),
            L ("ЗК13",2000, 2480, 240, 1.69, 4.20,  2.54, 6.40, 3.38, 8.50),
        }.ToDictionary(x => x.Mark);

        /// <summary>
        /// ToDictionary throws on a duplicate diameter, which here would surface as a
        /// type-initialisation failure.
        /// </summary>
        public static readonly IReadOnlyDictionary<int, ConeSpec> Cones = new[]
        {
            new ConeSpec { Mark = "ЗК14.132", D = 1000, DBig = 1200, OuterSmall = 1200, OuterBig = 1400, Wall = 100, Concrete = 0.50, Mass = 1.30 },
            new ConeSpec { Mark = "ЗК15.132", D = 1250, DBig = 1500, OuterSmall = 1490, OuterBig = 1740, Wall = 120, Concrete = 0.74, Mass = 1.90 },
            new ConeSpec { Mark = "ЗК16.132", D = 1500, DBig = 1800, OuterSmall = 1780, OuterBig = 2080, Wall = 140, Concrete = 1.03, Mass = 2.60 },
            new ConeSpec { Mark = "ЗК17.132", D = 2000, DBig = 2400, OuterSmall = 2320, OuterBig = 2720, Wall = 160, Concrete = 1.55, Mass = 3.90 },
        }.ToDictionary(x => x.D);

        /// <summary>
        /// Arguments go in pairs of concrete and mass for lengths 1000, 1500 and 2000.
        /// </summary>
        private static LinkSpec L(string mark, int d, int outer, int wall,
            double c100, double m100, double c150, double m150, double c200, double m200) =>
            new LinkSpec { Mark = mark, D = d, Outer = outer, Wall = wall,
                Sizes = new Dictionary<int, (double, double)> { [1000] = (c100, m100), [1500] = (c150, m150), [2000] = (c200, m200) } };

        // Звенья длиной 1 и 3 м.
        private static LinkSpec L13(string mark, int d, int outer, int wall,
            double c100, double m100, double c300, double m300) =>
            new LinkSpec { Mark = mark, D = d, Outer = outer, Wall = wall,
                Sizes = new Dictionary<int, (double, double)> { [1000] = (c100, m100), [3000] = (c300, m300) } };

        /// <summary>
        /// Positional helper that keeps the block table rows short.
        /// </summary>
        private static BlockSpec B(string mark, string name, int a, int b, int c,
            double concrete, double mass) =>
            new BlockSpec { Mark = mark, Name = name, A = a, B = b, C = c, Concrete = concrete, Mass = mass };

        /// <summary>
        /// Builds the fixed rows, then expands each suffix-free lekal row into two length variants.
        /// </summary>
        private static Dictionary<string, BlockSpec> BuildBlocks()
        {
            const string Portal = "Стенка портальная";
            const string Wing = "Стенка откосная";
            const string LekalName = "Блок лекальный";
            // Fixed rows are stored under marks used as given, with no suffix added.
            var list = new List<BlockSpec>
            {
                B("СТК2", Portal, 2260, 2350,  300, 1.23, 3.1),
                B("СТК3", Portal, 1680, 2350,  300, 0.91, 2.3),
                B("СТК6", Portal, 1420, 2930,  680, 1.20, 3.0),
                B("СТК7", Portal, 1760, 3250,  680, 1.57, 4.0),
                B("СТК8", Portal, 2100, 3570,  680, 1.97, 4.9),
                B("СТК9", Portal, 2740, 4200,  680, 2.73, 6.8),
                B("СТК11",Wing,   2200, 2470,  300, 1.24, 3.1),
                B("СТК12",Wing,   2700, 2790,  300, 1.67, 4.2),
                B("СТК13",Wing,   3220, 3110,  300, 2.16, 5.4),
                B("СТК14",Wing,   2900, 3740,  300, 2.48, 6.2),
                B("СТК15",Wing,   1430, 2300,  300, 0.78, 2.0),
                B("БЛ9", LekalName, 1300, 460, 1320, 0.58, 1.5),
                B("БЛ10",LekalName, 1540, 510, 1320, 0.80, 2.0),
                B("БЛ11",LekalName, 1780, 560, 1320, 0.87, 2.2),
                B("БЛ12",LekalName, 2240, 660, 1320, 1.20, 3.0),
            };
            // Лекальные блоки длиной 2,01 и 3,02 м.
            foreach (var (mark, a, b, c1, m1, c3, m3) in new (string Mark, int A, int B, double C1, double M1, double C3, double M3)[]
            {
                ("БЛ1", 1190, 430, 0.76, 1.90, 1.14, 2.90),
                ("БЛ2", 1390, 480, 0.96, 2.40, 1.44, 3.60),
                ("БЛ3", 1450, 490, 1.00, 2.50, 1.50, 3.80),
                ("БЛ4", 1600, 520, 1.15, 2.90, 1.73, 4.30),
                ("БЛ5", 1680, 540, 1.24, 3.10, 1.86, 4.70),
                ("БЛ6", 1950, 590, 1.48, 3.70, 2.22, 5.60),
                ("БЛ7", 2010, 610, 1.58, 3.90, 2.37, 5.90),
                ("БЛ8", 2070, 620, 1.62, 4.00, 2.43, 6.10),
            })
            {
                // The suffix is the length divided by 10: ("БЛ1", …) yields "БЛ1.201" with 0.76 m³
                // and 1.90 t.
                list.Add(B(mark + ".201", LekalName, a, b, 2010, c1, m1));
                // The same row yields "БЛ1.302" with 1.14 m³ and 2.90 t; A and B are shared by
                // both variants.
                list.Add(B(mark + ".302", LekalName, a, b, 3020, c3, m3));
            }
            // Throws on a duplicate mark, so every mark appears once.
            return list.ToDictionary(x => x.Mark);
        }

        /// <summary>
        /// Built once during type initialisation.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, BlockSpec> Blocks = BuildBlocks();

        /// <summary>
        /// Links[link] throws KeyNotFoundException for an unknown mark; fields left unspecified
        /// stay 0 or null.
        /// </summary>
        private static MiddleSpec M(int d, FoundationType f, double maxFill, string link,
            int spacing, int w1, int w2, int depth, int rise = 0, int cushionH = 0, int monolithH = 0,
            string lekal = null) =>
            new MiddleSpec { D = d, Foundation = f, MaxFill = maxFill, Link = Links[link],
                Spacing = spacing, Width1 = w1, Width2 = w2, Depth = depth,
                CushionRise = rise, CushionHeight = cushionH, MonolithHeight = monolithH, Lekal = lekal };

        /// <summary>Виды оснований, доступные для диаметра трубы.</summary>
        public static IEnumerable<FoundationType> FoundationsFor(int d) =>
            Middles.Where(m => m.D == d).Select(m => m.Foundation).Distinct();

        /// <summary>Решение для основания труб по таблице 3: первая строка
        /// с наибольшей высотой насыпи не меньше заданной. Если высота насыпи
        /// превышает наибольшее значение субтаблицы, возвращается решение с этим
        /// наибольшим значением и <paramref name="exceeded"/> = true. Исключение
        /// бросается только когда строки для запрошенного диаметра и фундамента
        /// в таблице отсутствуют вовсе.</summary>
        public static MiddleSpec SelectMiddle(int d, FoundationType f, double fillHeight,
            out bool exceeded)
        {
            // Sorting by MaxFill keeps the bands ascending whatever the table order.
            var rows = Middles.Where(m => m.D == d && m.Foundation == f)
                              .OrderBy(m => m.MaxFill).ToList();
            // For example, 750 with Type1 has no rows and throws here.
            if (rows.Count == 0)
                throw new ArgumentException($"В альбоме нет решения для отверстия {d / 1000.0:0.##} м с таким основанием.");
            // The out parameter must be assigned before the early return inside the loop.
            exceeded = false;
            foreach (var m in rows)
            {
                // The 1e-9 tolerance lets a height equal to a bound, such as 4.0, select that row.
                // For 1250/Type1, fill 6.5 skips 4.0 and returns the 8.0 row (ЗК6).
                if (fillHeight <= m.MaxFill + 1e-9) return m;
            }
            // Reached only when the height is above every bound. Fill 25 on 1250/Type1 returns the
            // 20.0 row, with exceeded set to true.
            exceeded = true;
            return rows[rows.Count - 1];
        }

        /// <summary>
        /// FoundationsFor preserves first appearance, so 1000 yields Cushion, Type1, Type3, and 750
        /// yields only Cushion.
        /// </summary>
        public static readonly IReadOnlyList<MiddleSpec> Middles = new[]
        {
            // 1. Песчаная подушка.
            M(750, FoundationType.Cushion, 2.3, "ЗК2", spacing: 1120, w1: 750, w2: 1870,
                depth: 270, rise: 110, cushionH: 380),
            M(1000,FoundationType.Cushion, 4.0, "ЗК3", spacing: 1440, w1: 980, w2: 2420,
                depth: 240, rise: 160, cushionH: 400),
            M(1000,FoundationType.Cushion, 7.0, "ЗК4", spacing: 1440, w1: 1020,w2: 2460,
                depth: 280, rise: 140, cushionH: 420),
            M(1250,FoundationType.Cushion, 4.0, "ЗК5", spacing: 1780, w1: 1220,w2: 3000,
                depth: 220, rise: 200, cushionH: 420),
            M(1250,FoundationType.Cushion, 8.0, "ЗК6", spacing: 1780, w1: 1250,w2: 3030,
                depth: 250, rise: 190, cushionH: 440),
            M(1500,FoundationType.Cushion, 4.5, "ЗК8", spacing: 2120, w1: 1460,w2: 3580,
                depth: 200, rise: 240, cushionH: 440),
            M(1500,FoundationType.Cushion, 8.0, "ЗК9", spacing: 2120, w1: 1490,w2: 3610,
                depth: 230, rise: 230, cushionH: 460),
            M(2000,FoundationType.Cushion, 5.0, "ЗК11",spacing: 2760, w1: 1900,w2: 4660,
                depth: 130, rise: 330, cushionH: 460),
            M(2000,FoundationType.Cushion, 8.0, "ЗК12",spacing: 2760, w1: 1970,w2: 4730,
                depth: 190, rise: 310, cushionH: 500),
            // 2. Фундамент с лекальными блоками.
            M(1000,FoundationType.Type1,   4.0, "ЗК3", 1440, 1190,2630, depth: 370,lekal:"БЛ1"),
            M(1000,FoundationType.Type1,   7.0, "ЗК4", 1440, 1190,2630, depth: 390,lekal:"БЛ1"),
            M(1250,FoundationType.Type1,   4.0, "ЗК5", 1780, 1390,3170, depth: 390,lekal:"БЛ2"),
            M(1250,FoundationType.Type1,   8.0, "ЗК6", 1780, 1390,3170, depth: 410,lekal:"БЛ2"),
            M(1250,FoundationType.Type1,  20.0, "ЗК7", 1780, 1450,3230, depth: 450,lekal:"БЛ3"),
            M(1500,FoundationType.Type1,   4.5, "ЗК8", 2120, 1600,3720, depth: 410,lekal:"БЛ4"),
            M(1500,FoundationType.Type1,   9.0, "ЗК9", 2120, 1600,3720, depth: 430,lekal:"БЛ4"),
            M(1500,FoundationType.Type1,  20.0, "ЗК10",2120, 1680,3800, depth: 490,lekal:"БЛ5"),
            M(2000,FoundationType.Type1,   5.0, "ЗК11",2760, 1950,4710, depth: 430,lekal:"БЛ6"),
            M(2000,FoundationType.Type1,   9.0, "ЗК12",2760, 2010,4770, depth: 470,lekal:"БЛ7"),
            M(2000,FoundationType.Type1,  20.0, "ЗК13",2760, 2070,4830, depth: 510,lekal:"БЛ8"),
            // 3. Монолитная плита; высота плиты — последний параметр.
            M(1000,FoundationType.Type3,   4.0, "ЗК3", 1440, 1480,2920, depth: 420, monolithH: 560),
            M(1000,FoundationType.Type3,   7.0, "ЗК4", 1440, 1520,2960, depth: 440, monolithH: 560),
            M(1250,FoundationType.Type3,   4.0, "ЗК5", 1780, 1720,3500, depth: 440, monolithH: 620),
            M(1250,FoundationType.Type3,   8.0, "ЗК6", 1780, 1750,3530, depth: 460, monolithH: 630),
            M(1250,FoundationType.Type3,  20.0, "ЗК7", 1780, 1820,3600, depth: 500, monolithH: 640),
            M(1500,FoundationType.Type3,   4.5, "ЗК8", 2120, 1960,4080, depth: 460, monolithH: 680),
            M(1500,FoundationType.Type3,   9.0, "ЗК9", 2120, 1990,4110, depth: 480, monolithH: 690),
            M(1500,FoundationType.Type3,  20.0, "ЗК10",2120, 2090,4210, depth: 540, monolithH: 710),
            M(2000,FoundationType.Type3,   5.0, "ЗК11",2760, 2400,5160, depth: 480, monolithH: 800),
            M(2000,FoundationType.Type3,   9.0, "ЗК12",2760, 2460,5220, depth: 520, monolithH: 810),
            M(2000,FoundationType.Type3,  20.0, "ЗК13",2760, 2530,5290, depth: 560, monolithH: 830),
        };

        // Оголовки по диаметрам; для D = 0,75 м — только портал, без конусного звена.
        public static readonly IReadOnlyDictionary<int, HeadSpec> Heads = new[]
        {
            new HeadSpec { D = 750,  Portal = "СТК2", Wings = new string[0],
                PortalWidth1 = 2260, PortalWidth2 = 3380, PortalTop = 1100, Below = 1250 },
            new HeadSpec { D = 1000, Cone = Cones[1000], Portal = "СТК6", Wings = new[] { "СТК11" },
                PortalWidth1 = 1420, PortalWidth2 = 2860,
                WingRun = 1780, WingLength = 2200, WingSpread = 620,
                Clear1 = 1260, WingTop = 1260, PortalTop = 1710, Below = 1220,
                ConeLekal = "БЛ9" },
            new HeadSpec { D = 1250, Cone = Cones[1250], Portal = "СТК7", Wings = new[] { "СТК12" },
                PortalWidth1 = 1760, PortalWidth2 = 3540,
                WingRun = 2260, WingLength = 2700, WingSpread = 800,
                Clear1 = 1600, WingTop = 1580, PortalTop = 2030, Below = 1220,
                ConeLekal = "БЛ10" },
            new HeadSpec { D = 1500, Cone = Cones[1500], Portal = "СТК8", Wings = new[] { "СТК13" },
                PortalWidth1 = 2100, PortalWidth2 = 4220,
                WingRun = 2740, WingLength = 3220, WingSpread = 970,
                Clear1 = 1940, WingTop = 1900, PortalTop = 2350, Below = 1220,
                ConeLekal = "БЛ11" },
            new HeadSpec { D = 2000, Cone = Cones[2000], Portal = "СТК9", Wings = new[] { "СТК14", "СТК15" },
                PortalWidth1 = 2740, PortalWidth2 = 5500,
                WingRun = 3660, WingLength = 4190, WingSpread = 1300,
                Clear1 = 2580, WingTop = 2510, PortalTop = 2960, Below = 1240,
                ConeLekal = "БЛ12" },
        }.ToDictionary(x => x.D);
    }
}
