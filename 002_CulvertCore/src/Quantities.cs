/*
 * Computes the precast block schedule (d.Spec) and the work quantities (d.Works) for a culvert
 * design from its input, heads, middle section, segments and link catalog. Fill first rebuilds
 * Spec, merging rows by mark. It then sums precast concrete from Spec and accumulates volumes and
 * areas in metres from millimetre dimensions, by foundation type, heads, joints, waterproofing and
 * channel strengthening. The local W writes only the rounded, non-zero totals, in a fixed order.
 * SegmentArea and GapArea give the circle geometry used for cushions and the gaps between twin
 * barrels. PrecastByName summarises a Spec that Fill has already filled.
 */
using System.Collections.Generic;
using System.Linq;

namespace Culvert.Core
{
    /// <summary>Расчёт спецификации сборных блоков и объёмов работ по трубе.</summary>
    public static class Quantities
    {
        /// <summary>
        /// Cone and link rows both use this name, so PrecastByName sums them under one title.
        /// </summary>
        public const string LinkName = "Звено";

        public static void Fill(CulvertDesign d)
        {
            // Clearing is required because add merges into existing rows by mark; without it, a
            // second call would double every count.
            d.Spec.Clear();
            d.Works.Clear();
            var inp = d.Input;
            var head = d.Head;
            var mid = d.Middle;
            int n = inp.Barrels;
            // True only when there is a head and it is not PortalOnly; this gates the cones and
            // the 2.64 m portal length.
            bool withPortal = head != null && !head.PortalOnly;

            // Counts of zero or less are ignored. A repeated mark only raises the count and keeps
            // the name, mass and concrete from its first row.
            void add(string mark, string name, int count, double mass, double concrete)
            {
                if (count <= 0) return;
                var e = d.Spec.FirstOrDefault(s => s.Mark == mark);
                if (e != null) e.Count += count;
                else d.Spec.Add(new SpecItem { Mark = mark, Name = name, Count = count, Mass = mass, Concrete = concrete });
            }
            void addBlock(string mark, int count)
            {
                var bk = Catalog.Blocks[mark];
                add(mark, bk.Name, count, bk.Mass, bk.Concrete);
            }
            void W(string name, string material, string unit, double q, int decimals = 1)
            {
                // Rounding comes before the test, so 0.04 at one decimal is dropped. Excavation is
                // passed 0 decimals and is kept only from 0.5 m³.
                double value = System.Math.Round(q, decimals);
                if (value > 0) d.Works.Add(new WorkItem { Name = name, Material = material, Unit = unit, Quantity = value });
            }

            // Sections keep the order of d.Segments; pipeL below relies on the first and last of
            // them.
            var links = d.Segments.Where(s => s.Kind == SegmentKind.Section).ToList();

            if (withPortal)
            {
                add(head.Cone.Mark, LinkName, 2 * n, head.Cone.Mass, head.Cone.Concrete);
            }
            // Links are grouped by length, longest first, one row per length, and each is counted
            // once per barrel.
            foreach (var g in links.SelectMany(s => s.LinkLengths).GroupBy(l => l).OrderByDescending(g => g.Key))
            {
                var sz = d.Link.Sizes[g.Key];
                add(d.Link.MarkFor(g.Key), LinkName, g.Count() * n, sz.Mass, sz.Concrete);
            }
            if (head != null)
            {
                // A PortalOnly head with two barrels uses a fixed four СТК3 blocks; otherwise
                // there are two of head.Portal per barrel.
                if (head.PortalOnly && n == 2) addBlock("СТК3", 4);
                else addBlock(head.Portal, 2 * n);
                // wingEnds counts the ends (0–2) that have wings; each wing mark gets two blocks
                // per such end.
                int wingEnds = (d.Wings(true) ? 1 : 0) + (d.Wings(false) ? 1 : 0);
                foreach (var w in head.Wings) addBlock(w, 2 * wingEnds);
                if (withPortal && mid.Foundation == FoundationType.Type1) addBlock(head.ConeLekal, 2 * n);
            }
            if (mid.Foundation == FoundationType.Type1)
            {
                // Type1 adds lekal blocks, grouped by mark in ascending order, one per section per
                // barrel.
                foreach (var g in links.GroupBy(s => s.Lekal).OrderBy(g => g.Key))
                    addBlock(g.Key, g.Count() * n);
            }

            // Spec is complete here and not touched again, so this is the concrete in every row
            // (count × unit volume).
            double precastConc = d.Spec.Sum(s => s.Count * s.Concrete);

            // ---- расчёт объёмов работ ----
            double rPipe = d.Link.Outer / 2000;
            // Pipe length runs from the first section's X0 to the last section's X1, and is 0
            // without sections.
            double pipeL = links.Count == 0 ? 0 : (links.Last().X1 - links.First().X0) / 1000;
            double portalL = withPortal ? 2.64 : 0;
            double fullPipeL = pipeL + portalL;
            double foundW = mid.Width(n) / 1000, foundH = mid.Depth / 1000;

            double Vkot = 0, qGrav = 0, qSand = 0, qMono = 0, qFill = 0, qAdd = 0;

            switch (mid.Foundation)
            {
                case FoundationType.Cushion:
                    {
                        double kh = mid.CushionHeight / 1000;
                        double kb = d.Link.Wall / 1000;
                        // The cushion section is a (foundW + kh) × kh area minus the circular
                        // segment of depth kb that each barrel sinks into it.
                        double cushionArea = (foundW + kh) * kh
                            - n * SegmentArea(rPipe, kb);
                        qSand += cushionArea * (pipeL + portalL);
                        Vkot += (foundW + 0.4 + foundH) * foundH * (pipeL + portalL);
                        if (n == 2)
                            qSand += GapArea(rPipe, mid.Spacing / 1000, -rPipe + kb, 0) * fullPipeL;
                    }
                    break;
                case FoundationType.Type1:
                    {
                        qGrav += foundW * 0.1 * pipeL;
                        Vkot += (foundW + 0.4) * (foundH + 0.1) * pipeL;
                        qAdd += 0.02 * rPipe * 1.5 * pipeL * n;
                        // Here the gap fill between twin barrels runs from 0.7·r below the axis to
                        // 0.03 m under the top.
                        if (n == 2) qFill += GapArea(rPipe, mid.Spacing / 1000, -rPipe * 0.7, rPipe - 0.03) * fullPipeL;
                    }
                    break;
                case FoundationType.Type3:
                    {
                        double mH = mid.MonolithHeight / 1000;
                        // sk is the depth of pipe inside the monolith: mH = 1.0 gives sk = 0.68,
                        // and negative values count as 0 in SegmentArea.
                        double sk = mH - 0.3 - 0.02;
                        double area = foundW * (mH - 0.18) + (foundW - 0.5) * 0.18
                            - n * SegmentArea(rPipe, System.Math.Max(0, sk));
                        qMono += area * pipeL;
                        if (withPortal) qMono += n * 2 * 1.33 * (head.Cone.OuterBig / 1000 + 0.1) * (mH - 0.1) * 0.75;
                        qGrav += foundW * 0.1 * pipeL;
                        Vkot += (foundW + 0.4) * (foundH + 0.1) * pipeL;
                        qAdd += 0.02 * rPipe * 1.5 * pipeL * n;
                        if (n == 2) qFill += GapArea(rPipe, mid.Spacing / 1000, -rPipe + sk, rPipe - 0.03) * fullPipeL;
                    }
                    break;
            }

            // порталы и общий котлован
            double trayArea = 0, headArea = 0;
            if (head != null)
            {
                double below = head.Below / 1000;
                double pw = head.PortalWidth(n) / 1000;
                // drop is 1.0 m under cushion foundations and 1.7 m under the others.
                double drop = mid.Foundation == FoundationType.Cushion ? 1.0 : 1.7;
                // Spec holds both heads' portal blocks (4 СТК3 or 2n), so pconc is the concrete of
                // one head's portal.
                double pconc = Catalog.Blocks[head.PortalOnly && n == 2 ? "СТК3" : head.Portal].Concrete * (head.PortalOnly && n == 2 ? 2 : n);
                if (withPortal && mid.Foundation == FoundationType.Type1) qAdd += 0.02 * rPipe * 1.5 * 2.64 * n;
                // Runs once per head, left then right, and adds that head's pit, bedding, sand and
                // waterproofed area.
                foreach (bool left in new[] { true, false })
                {
                    double spread = d.HeadSpread(left) / 1000 + 0.4;
                    double hc = (drop + 0.75 * below / 2) * (below + 0.1);
                    Vkot += hc * spread;
                    qGrav += drop * 0.1 * spread;
                    // Sand is the pit volume less 0.6 of the portal concrete, never below zero.
                    qSand += System.Math.Max(0, hc * spread - pconc * 0.6);
                    headArea += pw * (head.PortalTop / 1000 + below) * 1.2;
                    if (d.Wings(left))
                    {
                        double L = head.WingRun / 1000;
                        // The tray is a trapezoid with parallel sides HeadClear and HeadSpread;
                        // the 2000 both converts mm and halves. 2000 and 6000 mm with L = 3 m give
                        // 4 × 3 = 12 m².
                        double trayEnd = (d.HeadClear + d.HeadSpread(left)) / 2000 * L;
                        trayArea += trayEnd;
                        qSand += trayEnd * 0.3;
                        Vkot += trayEnd * 0.5 + 2 * L * 0.5 * below * 0.6;
                        headArea += 2 * head.WingLength / 1000 * (head.WingTop / 1000 / 2 + below);
                    }
                }
            }

            double qTray = trayArea * 0.2;
            // Joints per barrel are the links per barrel plus one with portals, or minus one
            // without. LinkCount 12 with n = 2 gives 6 links per barrel and 7 or 5 joints. Integer
            // division drops any remainder.
            int joints = links.Count == 0 ? 0 : d.LinkCount / n + (withPortal ? 1 : -1);
            // Joint mortar uses the circumference at the diameter Outer − Wall, times 0.03 × 0.02
            // per joint.
            qAdd += joints * n * System.Math.PI * (d.Link.Outer - d.Link.Wall) / 1000 * 0.03 * 0.02;

            // k, the share of each pipe surface coated, is 0.5 for twin barrels on a non-cushion
            // foundation and 0.75 otherwise.
            double k = n == 2 && mid.Foundation != FoundationType.Cushion ? 0.5 : 0.75;
            double S = 2 * System.Math.PI * rPipe * fullPipeL * n * k + headArea;
            if (mid.Foundation != FoundationType.Cushion) S += 0.6 * pipeL;
            double Sstyk = joints * n * System.Math.PI * 2 * rPipe * 0.7 * 0.25;

            // укрепление
            double Vkr = 0, Vpod = 0, Vris = 0, upStan = 0, seamF = 0;
            if (inp.Strengthening)
            {
                double apronWidth = 0;
                // After this loop apronWidth keeps the outlet value from the second tuple, so the
                // riprap below is sized to the outlet width.
                foreach (var end in new[] { (inlet: true, apron: inp.InletApron, slope: inp.LeftSlope, thickness: inp.ApronThickness),
                                       (inlet: false, apron: inp.OutletApron, slope: inp.RightSlope, thickness: inp.OutletApronThickness) })
                {
                    // The apron width is the head spread, or foundW + 1 m without a head, plus 2
                    // m.
                    apronWidth = (head != null ? d.HeadSpread(end.inlet) / 1000 : foundW + 1.0) + 2.0;
                    double apronArea = apronWidth * end.apron;
                    Vkr += apronArea * end.thickness;
                    Vpod += apronArea * inp.ApronBedding;
                    // Without a head there is no portal slope to strengthen.
                    if (head == null) continue;
                    double pw = head.PortalWidth(n) / 1000;
                    double hw = pw + 2.0;
                    if (d.OpenHead(end.inlet))
                    {
                        // For an open head, the portal height above the open fill, times the slope
                        // and d.Skew, gives the strengthened strip; a negative height counts as 0.
                        double hs = head.PortalTop / 1000 - d.OpenFillHeight / 1000;
                        double Br = System.Math.Max(0, hs) * end.slope * d.Skew;
                        Vkr += Br * hw * 0.1;
                        Vpod += Br * hw * inp.ApronBedding;
                    }
                    else
                    {
                        double hp2 = head.PortalTop / 1000 + 0.25;
                        // The slope paving is a trapezoid between hw and apronWidth over the slope
                        // length hp2·√(1 + m²), less the portal face, plus hw × 1.05.
                        double Aps = (hw + apronWidth) / 2 * hp2 * System.Math.Sqrt(1 + end.slope * end.slope)
                            - pw * head.PortalTop / 1000 + hw * 1.05;
                        Vkr += Aps * 0.1;
                        Vpod += Aps * inp.ApronBedding;
                    }
                }
                {
                    // √3.25 = √(1 + 1.5²) turns the riprap depth into the slope length at 1:1.5,
                    // across the outlet apron width.
                    double riprapSlope = inp.RiprapDepth * System.Math.Sqrt(3.25) * apronWidth;
                    Vkr += riprapSlope * inp.OutletApronThickness;
                    Vpod += riprapSlope * inp.ApronBedding;
                    Vris = (inp.RiprapLength + 1.5 * inp.RiprapStone) * inp.RiprapStone * apronWidth;
                    double riprapRun = inp.RiprapLength + 1.5 * inp.RiprapDepth;
                    Vkot += riprapRun * inp.RiprapDepth * apronWidth;
                    foreach (bool inlet in new[] { true, false })
                    {
                        // Each end gets a stop across twice its strengthening half-width, with
                        // seam boards over the apron thickness of that end.
                        double pw = 2 * d.StrengtheningHalfWidth(inlet) / 1000;
                        double stopWidth = Details.StopWidth / 1000.0;
                        upStan += stopWidth * Details.StopDepth / 1000.0 * pw;
                        qGrav += stopWidth * Details.StopBedding / 1000.0 * pw;
                        Vkot += stopWidth * (Details.StopDepth + Details.StopBedding) / 1000.0 * pw;
                        seamF += pw * (inlet ? inp.ApronThickness : inp.OutletApronThickness);
                    }
                }
            }

            // Rows appear in this fixed order, and any whose rounded value is 0 is left out.
            W("Рытьё котлована", "–", "м³", Vkot, 0);
            W("Устройство подготовки", "Щебень или гравий", "м³", qGrav);
            W("Устройство подготовки", "Гравийно-песчаная смесь", "м³", qSand);
            W("Монолитный бетон фундамента", "Бетон B20", "м³", qMono);
            W("Сборный железобетон", "Бетон B30", "м³", precastConc);
            W("Бетон лотка", "Бетон B20", "м³", qTray);
            W("Заполнение швов", "Ц. р. М200", "м³", qAdd);
            W("Заполнение пазух", "Бетон B20", "м³", qFill);
            // The total adds each part already rounded to one decimal, so it equals the sum of the
            // rows shown above.
            W("Итого кладки", "–", "м³",
                System.Math.Round(precastConc, 1) + System.Math.Round(qTray, 1) + System.Math.Round(qAdd, 1)
                + System.Math.Round(qMono, 1) + System.Math.Round(qFill, 1));
            W("Обмазочная гидроизоляция", "Мастика БМ-3", "м²", S, 0);
            W("Оклеечная гидроизоляция стыков", "Мастика, стеклоткань", "м²", Sstyk);
            W("Укрепление русла и откосов насыпи", "Бетон B20", "м³", Vkr);
            W("Подготовка под укрепление", "Щебень или гравий", "м³", Vpod);
            W("Устройство рисбермы", "Камень", "м³", Vris);
            W("Упоры из монолитного бетона", "Бетон B25 F300 W6", "м³", upStan);
            W("Шов у упора: доска 30 мм, обмазанная битумом", "Доска антисепт.", "м²", seamF);
        }

        /// <summary>
        /// Area of a circular segment of height h: 0 when h ≤ 0, the full circle when h ≥ 2r. r =
        /// 1, h = 1 gives acos(0) = π/2, a half circle.
        /// </summary>
        internal static double SegmentArea(double r, double h)
        {
            if (h <= 0) return 0;
            if (h >= 2 * r) return System.Math.PI * r * r;
            return r * r * System.Math.Acos((r - h) / r) - (r - h) * System.Math.Sqrt(2 * r * h - h * h);
        }

        /// <summary>
        /// Area between two circles of radius r whose centres are s apart horizontally, between
        /// heights y0 and y1 relative to their axes. The width at y is s − 2√(r² − y²), and F is
        /// the antiderivative of √(r² − y²). Limits are clamped to [−r, r], and an empty range
        /// gives 0. r = 1, s = 2, y from 0 to 1 gives 2 − π/2 ≈ 0.43.
        /// </summary>
        internal static double GapArea(double r, double s, double y0, double y1)
        {
            double F(double y) => y / 2 * System.Math.Sqrt(System.Math.Max(0, r * r - y * y))
                + r * r / 2 * System.Math.Asin(System.Math.Max(-1.0, System.Math.Min(1.0, y / r)));
            y0 = System.Math.Max(-r, y0); y1 = System.Math.Min(r, y1);
            if (y1 <= y0) return 0;
            return s * (y1 - y0) - 2 * (F(y1) - F(y0));
        }

        /// <summary>Сводка объёма сборного бетона по наименованиям элементов.</summary>
        public static List<(string Name, double V)> PrecastByName(CulvertDesign d)
        {
            // Only these four names appear, in this order and only if present in Spec. The link
            // name gets a longer title, and each volume is rounded to 2 decimals.
            var order = new[] { LinkName, "Стенка портальная", "Стенка откосная", "Блок лекальный" };
            var titles = new Dictionary<string, string> { [LinkName] = "Звено трубы" };
            return order.Where(n => d.Spec.Any(s => s.Name == n))
                .Select(n => (titles.TryGetValue(n, out var t) ? t : n,
                    System.Math.Round(d.Spec.Where(s => s.Name == n).Sum(s => s.Count * s.Concrete), 2)))
                .ToList();
        }
    }
}
