/*
 * Computes the plan layout of a pipe culvert under an embankment and then fills its quantities.
 * Design checks the input, derives the skew factor and the chainages of the roadbed edges, and
 * picks a middle part from Catalog using a first fill estimate. It then runs Layout, recomputes
 * the fill from the invert at chainage 0, and reruns Layout when that fill selects a different
 * middle part. Layout finds the embankment feet and berms, takes the link list from the user or
 * from LinkLayout.Auto, and walks a chainage cursor from the inlet end to add portal, cone,
 * section and portal segments. LinkLayout parses and formats link entries and splits links into
 * 2.0 or 3.0 m foundation sections by dynamic programming, with error text and suggestions when no
 * split exists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Culvert.Core {
    // Plan layout of the culvert. Everything in mm.
    // Chainage runs along the pipe; 0 is the point under the intersection of the roadway axis and the culvert axis.
    public static class Designer {
        public const int LinkJoint = 10;    // between pipe links
        public const int SectionJoint = 30; // between foundation sections
        public const int SmallPortalInset = 150; // portal without cone overlaps the first and last link
        /// <summary>
        /// Layout multiplies this by the skew factor, so the berm measured along the pipe grows for
        /// skewed crossings.
        /// </summary>
        public const double MinBerm = 800;  // minimum berm over the portal
        /// <summary>
        /// Added in metres to the portal top, which is itself converted from mm.
        /// </summary>
        public const double BermRise = 0.25;// embankment foot rises this much above the portal top, m

        public static CulvertDesign Design(CulvertInput inp) {
            Validate(inp);
            var d = new CulvertDesign { Input = inp };
            // The skew factor stretches lengths measured across the roadway into lengths along the
            // pipe. For example, 90° gives 1 and 60° gives about 1.1547. Validate limits the angle
            // to 45..135°, so the factor stays between 1 and about 1.414.
            d.Skew = 1 / Math.Sin(inp.SkewAngle * Math.PI / 180);
            d.AxisElevation =
                inp.AxisElevation ?? Math.Max(inp.LeftEdgeElevation, inp.RightEdgeElevation);
            d.Head = Catalog.Heads[inp.Diameter];

            // Chainage of the edges of the roadbed, stretched by the skew.
            d.XEdgeL = -inp.LeftEdgeOffset * 1000 * d.Skew;
            d.XEdgeR = inp.RightEdgeOffset * 1000 * d.Skew;

            double top = Math.Max(d.AxisElevation, Math.Max(inp.LeftEdgeElevation, inp.RightEdgeElevation));
            // First estimate of the fill from the mean invert, refined after the layout.
            d.FillHeight = top - (inp.InletElevation + inp.OutletElevation) / 2;
            // The value of overLimit from this first call is overwritten by the second selection
            // below, so only the refined fill decides the warning.
            d.Middle = Catalog.SelectMiddle(inp.Diameter, inp.Foundation, d.FillHeight, out bool overLimit);
            Layout(d);
            // Layout has now fixed the invert line, so the fill is taken at chainage 0 rather than
            // from the mean of the inlet and outlet levels.
            d.FillHeight = top - d.Invert(0);
            var middle = Catalog.SelectMiddle(inp.Diameter, inp.Foundation, d.FillHeight, out overLimit);
            // When the refined fill selects a different middle part, the layout is redone once.
            // The warnings are cleared because Layout adds its own warnings on each run.
            if (middle != d.Middle) {
                d.Middle = middle;
                d.Warnings.Clear();
                Layout(d);
                d.FillHeight = top - d.Invert(0);
            }
            // A non-positive CamberRatio gives zero camber and avoids dividing by zero.
            d.Camber = d.CamberRatio > 0 ? d.FillHeight / d.CamberRatio : 0;

            if (overLimit)
                d.Warnings.Add(string.Format("Высота насыпи {0:0.00} м больше предельной {1:0.0} м для отверстия ", d.FillHeight, d.Middle.MaxFill)
                               + string.Format("{0:0.##} м с выбранным основанием — в альбоме решения нет.", inp.Diameter / 1000.0));
            // Cover over the pipe is checked at both roadbed edges, and the smaller one is kept.
            // For example, an edge at 105.0 over an invert at 102.0 with diameter 1000 and wall
            // 100 gives 3.0 - 1.1 = 1.9 m.
            double fill = Math.Min(inp.LeftEdgeElevation - d.Invert(d.XEdgeL), inp.RightEdgeElevation - d.Invert(d.XEdgeR))
                          - (inp.Diameter + d.Link.Wall) / 1000.0;
            // The threshold sits just below 0.5 so that a cover of exactly 0.5 m is not flagged
            // because of rounding.
            if (fill < 0.499999999) d.Warnings.Add(string.Format("Засыпка над трубой у бровки {0:0.00} м — меньше минимальной 0,5 м.", fill));
            if (d.Slope < -1e-9) d.Warnings.Add("Отметка лотка на выходе выше, чем на входе: труба с обратным уклоном.");
            if (Math.Abs(inp.SkewAngle - 90) > 1e-6 && d.Head != null) d.Warnings.Add("Косая труба: оголовки приняты по альбому перпендикулярно оси трубы; откосы и укрепление у оголовков уточните по месту.");

            // Quantities are computed only after the final layout pass.
            Quantities.Fill(d);
            return d;
        }

        static void Validate(CulvertInput i) {
            // The checks compare the left edge with the inlet and the right edge with the outlet,
            // so the inlet end lies on the left side, at negative chainage.
            if (!Catalog.Diameters.Contains(i.Diameter)) throw new ArgumentException("Отверстие должно быть 0,75; 1,0; 1,25; 1,5 или 2,0 м.");
            if (i.Barrels < 1 || i.Barrels > 2) throw new ArgumentException("Число очков — 1 или 2.");
            if (!Catalog.FoundationsFor(i.Diameter).Contains(i.Foundation))
                throw new ArgumentException(string.Format("Для отверстия {0:0.##} м в альбоме нет такого типа основания.", i.Diameter / 1000.0));
            if (i.SkewAngle < 45 || i.SkewAngle > 135) throw new ArgumentException("Угол пересечения — от 45° до 135°.");
            if (i.LeftEdgeOffset <= 0 || i.RightEdgeOffset <= 0) throw new ArgumentException("Расстояния от оси до бровок должны быть больше нуля.");
            if (i.LeftSlope < 0.5 || i.RightSlope < 0.5) throw new ArgumentException("Заложение откосов — не меньше 1:0,5.");
            if (i.LeftEdgeElevation <= i.InletElevation || i.RightEdgeElevation <= i.OutletElevation)
                throw new ArgumentException("Отметки бровок должны быть выше отметок лотка.");
        }

        // Places portals, cones and link sections along the axis between the embankment feet.
        static void Layout(CulvertDesign d) {
            var inp = d.Input;
            var head = d.Head;
            // A cone is used only when a head exists and it is not portal-only. A middle part
            // whose Foundation is the default value is laid without foundation sections.
            bool cone = head != null && !head.PortalOnly;
            bool sections = d.Middle.Foundation != default(FoundationType);
            double portalZone = cone ? HeadSpec.PortalZone : 300;

            // Height of the embankment foot above the invert, m.
            double FootRise(bool inlet) => d.OpenHead(inlet) ? d.OpenFillHeight / 1000.0 : head.PortalTop / 1000.0 + BermRise;
            // Length from the embankment foot to the pipe end along the axis.
            double BermLen(bool inlet) => d.OpenHead(inlet) ? portalZone : MinBerm * d.Skew + portalZone;

            double riseIn = FootRise(true);
            double riseOut = FootRise(false);
            double bermIn = BermLen(true);
            double bermOut = BermLen(false);
            // The foot is capped at the edge elevation. When the embankment is lower than the
            // required rise, the foot lands at the edge and the slope length becomes zero.
            d.ZFootL = Math.Min(inp.InletElevation + riseIn, inp.LeftEdgeElevation);
            d.ZFootR = Math.Min(inp.OutletElevation + riseOut, inp.RightEdgeElevation);
            // The slope run is the height times the slope ratio, converted to mm and stretched by
            // the skew. For example, an edge at 105.0 with the foot at 101.5, slope 1.5 and skew 1
            // puts the foot 5250 mm beyond the edge.
            double footL = d.XEdgeL - (inp.LeftEdgeElevation - d.ZFootL) * inp.LeftSlope * 1000 * d.Skew;
            double footR = d.XEdgeR + (inp.RightEdgeElevation - d.ZFootR) * inp.RightSlope * 1000 * d.Skew;
            // Because && binds tighter than ||, each side is checked only when its own head is not
            // open.
            if (!d.OpenHead(true) && inp.LeftEdgeElevation < inp.InletElevation + riseIn
                || !d.OpenHead(false) && inp.RightEdgeElevation < inp.OutletElevation + riseOut)
                d.Warnings.Add("Насыпь ниже верха оголовка — оголовок выступает над бровкой.");

            // This is the distance between the two pipe ends: the span between the feet plus both
            // berms.
            double span = footR + bermOut - (footL - bermIn);
            // This is a fixed allowance for the heads: 3360 mm with cones, 300 mm with small
            // portals, and 0 without heads.
            double heads = cone ? 3360 : head != null ? 300 : 0;

            var link = d.Link;
            // An empty manual list counts as no entry, and the links are then laid out
            // automatically. A manual list must use catalog lengths and, when there are sections,
            // must group into sections, or an ArgumentException is thrown.
            d.LinkLayoutManual = inp.LinkLayout != null && inp.LinkLayout.Count > 0;
            List<int> links;
            if (d.LinkLayoutManual) {
                links = inp.LinkLayout.ToList();
                LinkLayout.Validate(links, link);
                if (sections && LinkLayout.Group(links) == null)
                    throw new ArgumentException(LinkLayout.GroupError(links));
            } else
                links = LinkLayout.Auto(link, sections, cone, span - heads);
            d.LinkLayout = links;

            // This is half of the surplus of the actual length over the span. A positive value
            // pushes both ends outward equally, and a negative one shortens both berms. For
            // example, heads of 300, a middle of 12030 and a span of 12000 give 165.
            double extra = (heads + LinkLayout.MiddleLength(links, sections, cone) - span) / 2;
            // These warnings apply only to manual layouts. An automatic layout is chosen to cover
            // the need, and a manual one is flagged when it is too long by more than the longest
            // catalog link plus 100 mm.
            if (d.LinkLayoutManual && extra < -1)
                d.Warnings.Add("Компоновка звеньев короче необходимой на " + (-2 * extra / 1000).ToString("0.00", Ru)
                               + " м: берма над оголовками меньше 0,8 м (откос насыпи заходит на оголовок).");
            else if (d.LinkLayoutManual && 2 * extra > link.Lengths.Max() + 100)
                d.Warnings.Add("Компоновка звеньев длиннее необходимой на " + (2 * extra / 1000).ToString("0.00", Ru) + " м.");

            d.XIn = footL - bermIn - extra;
            d.XOut = footR + bermOut + extra;
            d.XFootL = footL;
            d.XFootR = footR;

            // The segment list is cleared because Layout runs twice when the middle part changes.
            d.Segments.Clear();
            double x = d.XIn;
            // The inlet portal is 350 mm long, followed by a 10 mm gap before the cone.
            if (cone) {
                d.Segments.Add(new Segment { Kind = SegmentKind.Portal, X0 = x, X1 = x + 350, Inlet = true });
                x += 360;
                d.Segments.Add(new Segment { Kind = SegmentKind.Cone, X0 = x, X1 = x + ConeSpec.Length, Inlet = true });
                x += ConeSpec.Length;
            } else if (head != null) {
                d.Segments.Add(new Segment { Kind = SegmentKind.Portal, X0 = x, X1 = x + 300, Inlet = true });
                // The small portal is 300 mm long, but the cursor advances only SmallPortalInset,
                // so the first link overlaps the portal.
                x += SmallPortalInset;
            }

            // Without foundation sections, each link forms its own group, and links are separated
            // by LinkJoint instead of SectionJoint.
            var groups = sections ? LinkLayout.Group(links) : links.Select(l => new List<int> { l }).ToList();
            int joint = sections ? SectionJoint : LinkJoint;
            for (int k = 0; k < groups.Count; k++) {
                // A joint comes before the first group only after a cone. This matches the extra
                // 20 or 60 mm that MiddleLength counts for cones.
                if (k > 0 || cone)
                    x += joint;
                int nominal = groups[k].Sum();
                double length = sections ? LinkLayout.SectionLength(nominal) : nominal;
                d.Segments.Add(new Segment {
                    Kind = SegmentKind.Section, X0 = x, X1 = x + length, LinkLengths = groups[k],
                    Lekal = d.Middle.Lekal == null ? null : d.Middle.Lekal + (nominal == 3000 ? ".302" : ".201"),
                });
                x += length;
            }

            if (cone) {
                x += joint;
                d.Segments.Add(new Segment { Kind = SegmentKind.Cone, X0 = x, X1 = x + ConeSpec.Length });
                // The outlet cone is mirrored: a joint, then the cone, then the portal 1330 mm
                // after the cone start. The return skips the small-portal branch.
                x += 1330;
                d.Segments.Add(new Segment { Kind = SegmentKind.Portal, X0 = x, X1 = x + 350 });
                return;
            }
            // The small outlet portal is centred on the end of the last link, mirroring the 150 mm
            // overlap at the inlet.
            if (head != null)
                d.Segments.Add(new Segment { Kind = SegmentKind.Portal, X0 = x - SmallPortalInset, X1 = x + SmallPortalInset });
        }

        // Start, end and length of each link in a section, centred within the section.
        public static IEnumerable<(double X0, double X1, int Length)> LinkPositions(Segment sec) {
            // Links are centred in the section using 10 mm link joints. For example, 2000 + 1000
            // in a 3020 section take 3010, so the links start 5 mm in. When the links are longer
            // than the section, they start at X0.
            double total = sec.LinkLengths.Sum() + (sec.LinkLengths.Count - 1) * LinkJoint;
            double x = sec.X0 + Math.Max(0, (sec.Length - total) / 2);
            foreach (int len in sec.LinkLengths) {
                yield return (x, x + len, len);
                x += len + LinkJoint;
            }
        }

        static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");
    }

    // Layout of pipe links and their grouping into foundation sections.
    public static class LinkLayout {
        // Length of a foundation section for a nominal 2.0 or 3.0 m of links.
        public const int Section2 = 2010, Section3 = 3020;
        /// <summary>
        /// Any nominal other than 2000 is treated as a 3.0 m section.
        /// </summary>
        public static int SectionLength(int nominal) => nominal == 2000 ? Section2 : Section3;

        // List formatting: 2000,2000,2000,2000,1000,1000 -> "2,0×4 + 1,0×2"
        public static string Format(IReadOnlyList<int> links) {
            if (links == null || links.Count == 0)
                return "";
            var items = new List<string>();
            // Only consecutive equal lengths are merged, so 2000,1000,2000 formats as "2,0 + 1,0 +
            // 2,0".
            for (int i = 0; i < links.Count;) {
                int j = i;
                while (j < links.Count && links[j] == links[i]) j++;
                string m = (links[i] / 1000.0).ToString("0.0", Ru);
                items.Add(j - i > 1 ? m + "\u00d7" + (j - i).ToString() : m); // ×
                i = j;
            }
            return string.Join(" + ", items);
        }
        // Parses entries like "2,0×4 + 1,5 + 1,0" into link lengths; null for an empty entry.
        public static List<int> Parse(string text) {
            if (string.IsNullOrWhiteSpace(text))
                return null;
            var result = new List<int>();
            int last = 0;
            foreach (Match i in Item.Matches(text)) {
                // Only whitespace, '+' and ';' may appear between matched items. Anything else is
                // rejected with an example of the expected entry.
                if (text.Substring(last, i.Index - last).Any(c => !char.IsWhiteSpace(c) && c != '+' && c != ';'))
                    throw new ArgumentException("Компоновка звеньев: непонятная запись «" + text.Substring(last, i.Index - last).Trim() + "». Пример: 2,0×4 + 1,5 + 1,0");
                last = i.Index + i.Length;
                double value = double.Parse(i.Groups[1].Value.Replace(',', '.'), CultureInfo.InvariantCulture); // accept a comma
                // The unit is inferred from the size of the value. Values up to 10 are metres, up
                // to 400 are centimetres, and larger values are millimetres, so "1,5", "150" and
                // "1500" all give 1500.
                int length = (int)Math.Round(value <= 10 ? value * 1000 : value <= 400 ? value * 10 : value); // meters, centimeters or millimeters
                int n = i.Groups[2].Success ? int.Parse(i.Groups[2].Value, CultureInfo.InvariantCulture) : 1;
                if (n < 1 || n > 200)
                    throw new ArgumentException("Компоновка звеньев: неверное число звеньев «" + i.Value + "».");
                for (int k = 0; k < n; k++)
                    result.Add(length);
            }
            // Any trailing text after the last item is checked the same way.
            if (text.Substring(last).Any(c => !char.IsWhiteSpace(c) && c != '+' && c != ';')) throw new ArgumentException("Компоновка звеньев: непонятная запись «" + text.Substring(last).Trim() + "». Пример: 2,0×4 + 1,5 + 1,0");
            // Input made only of separators, such as "+ ;", produces no items and returns null.
            if (result.Count == 0)
                return null;
            return result;
        }

        // Every link length must exist in the album for this link.
        public static void Validate(IReadOnlyList<int> links, LinkSpec link) {
            // Each distinct length must be a key of link.Sizes. The error lists the allowed
            // lengths in ascending order.
            foreach (int n in links.Distinct())
                if (!link.Sizes.ContainsKey(n))
                    throw new ArgumentException("Звена " + link.Mark + " длиной " + (n / 1000.0).ToString("0.0##", Ru) + " м в альбоме нет — допустимы " +
                                                string.Join(", ", link.Lengths.OrderBy(x => x).Select(x => (x / 1000.0).ToString("0.0", Ru)))
                                                + " м.");
        }

        // Partitioning the link sequence into foundation sections of 2.0 or 3.0 m. DP: minimum number of sections, then
        // 2.0 m sections closest to the middle. Null if there are no links or no partition exists.
        public static List<List<int>> Group(IReadOnlyList<int> links) {
            int count = links.Count;
            // cost[i] is the best cost for splitting the first i links. cost[0] stays 0 and every
            // other entry starts unreachable. prev[i] records where the last section of that split
            // starts.
            double[] cost = new double[count + 1];
            int[] prev = new int[count + 1];
            for (int len = 1; len <= count; len++) {
                cost[len] = double.PositiveInfinity;
                prev[len] = -1;
            }
            double mid = count / 2.0;
            for (int start = 0; start < count; start++) {
                if (double.IsPositiveInfinity(cost[start]))
                    continue;
                int sum = 0;
                // A section grows from start until its sum reaches 3000. Only exact sums of 2000
                // or 3000 close a section.
                for (int end = start; end < count && sum < 3000; end++) {
                    sum += links[end];
                    if (sum != 2000 && sum != 3000)
                        continue;
                    // Each section adds 1e6, so the number of sections dominates. A 2.0 m section
                    // also adds the distance of its centre from the middle of the sequence. For
                    // links 1000,1000,1000,2000 (mid 2), the split 1000+1000 | 1000+2000 costs
                    // 2e6+1 and beats 1000×3 | 2000 at 2e6+1.5.
                    double value = cost[start] + 1e6
                          + (sum == 2000 ? Math.Abs((start + end + 1) / 2.0 - mid) : 0);
                    // The comparison is strict, so among equal costs the split found first is
                    // kept.
                    if (value < cost[end + 1]) {
                        cost[end + 1] = value;
                        prev[end + 1] = start;
                    }
                }
            }
            if (count == 0 || double.IsPositiveInfinity(cost[count]))
                return null;
            var sections = new List<List<int>>();
            // The sections are rebuilt backwards by following prev from the end.
            for (int i = count; i > 0; i = prev[i])
                sections.Insert(0, links.Skip(prev[i]).Take(i - prev[i]).ToList());
            return sections;
        }

        // Length of the pipe body between the heads (links with joints, or foundation sections with joints).
        public static double MiddleLength(IReadOnlyList<int> links, bool sections, bool cone) {
            // This must match the segment lengths Layout produces. The 20 or 60 mm covers the two
            // joints next to the cones.
            if (!sections)
                return links.Sum() + (links.Count - 1) * Designer.LinkJoint + (cone ? 20 : 0);
            var groups = Group(links) ?? throw new ArgumentException(GroupError(links));
            return groups.Sum(g => SectionLength(g.Sum())) + (groups.Count - 1) * Designer.SectionJoint + (cone ? 60 : 0);
        }

        public static string GroupError(IReadOnlyList<int> links) {
            int n = links.Count;
            // This uses the same transitions as Group but only records which link boundaries can
            // be reached.
            var reach = new bool[n + 1];
            reach[0] = true;
            for (int start = 0; start < n; start++)
                if (reach[start]) {
                    int sum = 0;
                    for (int end = start; end < n && sum < 3000; end++) {
                        sum += links[end];
                        if (sum == 2000 || sum == 3000)
                            reach[end + 1] = true;
                    }
                }

            // at is the furthest reachable boundary before the end, and the error message reports
            // the links left after it.
            int at = Enumerable.Range(0, n).Last(i => reach[i]);
            string where = at == 0 ? "с первого звена" : string.Format("после {0}-го звена остаётся {1}", at, Format(links.Skip(at).ToList()));
            var error = "Решение не найдено: " + where + " — секция фундамента 2,0 или 3,0 м (блоки .201 / .302) не набирается.";
            // 1.5 m links can only form sections in pairs. An odd count gets a specific message;
            // otherwise the allowed section compositions are listed.
            int half = links.Count(l => l == 1500);
            error += half % 2 == 1 ? string.Format(" Звенья 1,5 м ставятся парами (1,5 + 1,5 = 3,0 м), а их {0}.", half)
                    : half > 0 ? " Звенья 1,5 м ставятся парами подряд (1,5 + 1,5 = 3,0 м)."
                        : " Секции: 2,0; 1,0 + 1,0; 2,0 + 1,0; 1,0×3.";
            var suggestion = Suggest(links);
            if (suggestion != null) error += " Например: " + suggestion + ".";
            return error;
        }

        // Suggests corrected entries around the last 1.5 m link. Only suggests options that can be grouped.
        static string Suggest(IReadOnlyList<int> links) {
            var list = links.ToList();
            // Variants are built only around the last 1.5 m link. Without one, no suggestion is
            // made and null is returned.
            int at = list.LastIndexOf(1500);
            var copies = new List<List<int>>();
            if (at >= 0) {
                var replaced = list.ToList();
                replaced[at] = 2000;
                copies.Add(replaced); // replace the 1.5 with 2.0
                var dropped = list.ToList();
                dropped.RemoveAt(at);
                copies.Add(dropped); // drop the 1.5
                var paired = list.ToList();
                paired.Insert(at, 1500);
                copies.Add(paired); // add a second 1.5 to make a pair
            }
            // A variant is kept only if it is non-empty and Group can split it. Variants that
            // format the same way are shown once.
            var ways = copies.Where(x => x.Count > 0 && Group(x) != null).Select(Format)
                .Distinct().ToList();
            return ways.Count > 0 ? string.Join(" или ", ways) : null;
        }

        // Automatic layout: the smallest total length of links that covers the needed length; on a tie, fewer links,
        // fewer distinct lengths, then a longer shortest link. With foundation sections, links come in sets of 2.0 or 3.0 m.
        public static List<int> Auto(LinkSpec link, bool sections, bool cone, double need) {
            var sets = new List<int[]>();
            if (sections) {
                // With sections, the building blocks are the best catalog combination for each of
                // 2.0 and 3.0 m. For example, lengths 1000, 1500 and 2000 give 1000+1000 for 2.0 m
                // and 1500+1500 for 3.0 m, because Better prefers fewer distinct lengths.
                foreach (int target in new[] { 2000, 3000 }) {
                    int[] best = null;
                    foreach (var c in Combos(link.Lengths.ToList(), target))
                        if (best == null || Better(c, best))
                            best = c;
                    if (best != null)
                        sets.Add(best);
                }
            } else
                sets.AddRange(link.Lengths.Select(l => new[] { l }));

            List<int[]> bestSet = null;
            int bestLength = int.MaxValue;
            // This is a bound on how many of each block kind to try. Need 11000 with a smallest
            // block of 2000 gives 8, so two kinds produce 81 count vectors.
            int maxCount = (int)(need / sets.Min(b => b.Sum())) + 3;
            foreach (int[] counts in Options(sets.Count, maxCount)) {
                var set = new List<int[]>();
                for (int i = 0; i < sets.Count; i++)
                    for (int j = 0; j < counts[i]; j++)
                        set.Add(sets[i]);
                if (set.Count == 0)
                    continue;
                var lengths = set.SelectMany(b => b).ToList();
                // MiddleLengthOf mirrors MiddleLength, so the chosen blocks cover the span exactly
                // as Layout will lay them.
                if (MiddleLengthOf(set, sections, cone) < need - 1e-6)
                    continue; // must cover the whole need
                int total = lengths.Sum();
                // The smallest total wins. On an equal total, Better decides on the flattened
                // lengths. bestSet is already set whenever bestLength is finite.
                if (total >= bestLength) {
                    if (total != bestLength || !Better(lengths.ToArray(), bestSet.SelectMany(x => x).ToArray()))
                        continue;
                }
                bestLength = total;
                bestSet = set;
            }
            return Arrange(bestSet).SelectMany(b => b).ToList();
        }
        static double MiddleLengthOf(List<int[]> set, bool sections, bool cone) =>
            !sections ? set.Sum(b => b[0]) + (set.Count - 1) * Designer.LinkJoint + (cone ? 20 : 0)
                : set.Sum(b => SectionLength(b.Sum())) + (set.Count - 1) * Designer.SectionJoint + (cone ? 60 : 0);
        /// <summary>
        /// Better prefers fewer links, then fewer distinct lengths, then a larger shortest link.
        /// </summary>
        static bool Better(int[] a, int[] b) {
            if (a.Length != b.Length)
                return a.Length < b.Length;
            int di1 = a.Distinct().Count(), di2 = b.Distinct().Count();
            if (di1 != di2)
                return di1 < di2;
            return a.Min() > b.Min();
        }
        // Combinations of link lengths that add up to the given total.
        static IEnumerable<int[]> Combos(List<int> lengths, int remaining, int from = 0) {
            if (remaining == 0) {
                yield return new int[0];
                yield break;
            }
            // Recursion continues from i rather than 0, so each multiset of lengths is produced
            // once and never as a permutation.
            for (int i = from; i < lengths.Count; i++)
                if (lengths[i] <= remaining)
                    foreach (var c in Combos(lengths, remaining - lengths[i], i))
                        yield return new[] { lengths[i] }.Concat(c).ToArray();
        }
        // All vectors of counts per kind, each from 0 to max.
        static IEnumerable<int[]> Options(int kinds, int max) {
            var combination = new int[kinds];
            while (true) {
                yield return (int[])combination.Clone();
                int i = 0;
                // Works like an odometer in base max+1. The first vector is all zeros, which Auto
                // skips.
                while (i < kinds && ++combination[i] > max)
                    combination[i++] = 0;
                if (i == kinds)
                    break;
            }
        }
        // Most frequent sets first, placed alternately from both ends so the layout is symmetric.
        static List<int[]> Arrange(List<int[]> set) {
            // Identical blocks are grouped by a string key. The most frequent group comes first,
            // and ties go to the group with the longer largest link.
            var order = set.GroupBy(b => string.Join(",", b)).OrderByDescending(g => g.Count()).ThenByDescending(g => g.First().Max())
                .SelectMany(g => g).ToList();
            var forward = new List<int[]>();
            var backward = new List<int[]>();
            // Blocks alternate between the front and the back. For example, A,A,A,B becomes
            // A,A,B,A.
            for (int i = 0; i < order.Count; i++)
                (i % 2 == 0 ? forward : backward).Add(order[i]);
            backward.Reverse();
            return forward.Concat(backward).ToList();
        }
        static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");
        /// <summary>
        /// Matches a number with an optional comma or dot decimal part, optionally followed by an
        /// x-like or '*' sign and a count.
        /// </summary>
        static readonly Regex Item = new Regex(@"(\d+(?:[.,]\d+)?)\s*(?:[×xXхХ*]\s*(\d+))?", RegexOptions.CultureInvariant);
    }
}
