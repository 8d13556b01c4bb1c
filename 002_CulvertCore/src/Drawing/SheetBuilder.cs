/*
 * Turns a CulvertDesign into a drawing sheet for a round pipe culvert. The sheet holds
 * longitudinal section 1-1 with its profile table, a plan, facades of the inlet and outlet heads,
 * cross section 2-2, a specification and quantity tables, notes and 1:25 detail nodes.
 * SheetBuilder.Build creates the Sheet and runs a one-shot Builder. Each Builder method draws one
 * view straight into the sheet through Poly, Line, Hatch, Dim and Text, and returns an edge
 * coordinate that Build uses to place the next view. Model coordinates are millimetres: x runs
 * along the pipe with 0 on the road axis, and y is height above the lower of the two end inverts,
 * so elevations in metres pass through Y and come back through Unz. Gaps meant to look the same on
 * paper go through Pm, while structure sizes stay in real millimetres.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Culvert.Core.Drawing;

/// <summary>
/// Static entry point; all mutable drawing state lives in a Builder instance created for each call.
/// </summary>
public static class SheetBuilder
{
    /// <summary>
    /// Scale is stored on the sheet before drawing because Pm (through Sheet.Paper), Table and the
    /// detail multiplier K read it; the default 100 gives a 1:100 sheet and makes K equal 100 / 25
    /// = 4.
    /// </summary>
    public static Sheet Build(CulvertDesign design, double scale = 100)
    {
        var sheet = new Sheet { Scale = scale };
        new Builder(design, sheet).Build();
        return sheet;
    }

    /// <summary>
    /// Caches the design, its input, head and middle specs and derived sizes in readonly fields set
    /// by the constructor; only xLeft and xRight change, and Build sets them first because it
    /// places the facades and the notes from them.
    /// </summary>
    private sealed class Builder
    {
        /// <summary>
        /// Russian culture gives a comma decimal separator for numbers in tables, notes and labels;
        /// values written by Mark go through Elev and the invariant culture instead, so they print
        /// with a point.
        /// </summary>
        static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");

        /// <summary>
        /// Heights of the profile-grid rows and width of its header column, in paper millimetres;
        /// ProfileGrid converts them with Pm, so the grid keeps its printed size at any sheet
        /// scale.
        /// </summary>
        private const double GridSlopeRow = 10;
        private const double GridElevRow = 15;
        private const double GridDistRow = 5;
        private const double GridHeader = 35;
        private const double GridHeight = 30;
        /// <summary>
        /// Scale denominator of the detail nodes; K divides the sheet scale by it to enlarge detail
        /// geometry that is given in real millimetres.
        /// </summary>
        private const double DetailScale = 25;

        private readonly CulvertDesign d;
        private readonly CulvertInput inp;
        private readonly Sheet s;
        private readonly HeadSpec head;
        private readonly MiddleSpec mid;
        private readonly bool cone;
        /// <summary>
        /// Number of barrels; lateral barrel offsets are (b − (nb − 1) / 2) × spacing, so with nb =
        /// 2 they sit at ±spacing / 2 about the pipe axis.
        /// </summary>
        private readonly int nb;
        /// <summary>
        /// D is the inner diameter, wall the link wall thickness and R the outer radius taken as
        /// half of Link.Outer; D + wall is the crown height above the invert for a plain link.
        /// </summary>
        private readonly double D, wall, R;
        private readonly double zBase;   // высота чертежа 0 = самый низкий лоток
        /// <summary>
        /// Depth of the head wall behind the front face: 350 mm with a cone head, 300 mm with a
        /// portal-only head, 0 without a head; berms and the fill hatch start this far inside the
        /// pipe end.
        /// </summary>
        private readonly double headThk;
        /// <summary>
        /// Leftmost and rightmost x of the section, including wings, aprons and riprap; set at the
        /// start of Build.
        /// </summary>
        private double xLeft, xRight;

        public Builder(CulvertDesign design, Sheet sheet)
        {
            d = design; s = sheet; inp = d.Input;
            head = d.Head; mid = d.Middle;
            // A cone (flared) head is assumed whenever a head exists and is not portal-only; the
            // section, plan and facade then draw cone segments and DBig circles.
            cone = head is not null && !head.PortalOnly;
            nb = inp.Barrels; D = inp.Diameter; wall = d.Link.Wall; R = d.Link.Outer / 2;
            zBase = Math.Min(inp.InletElevation, inp.OutletElevation);
            headThk = head is null ? 0 : (cone ? 350 : 300);
        }

        // абсолютная отметка, м → высота чертежа, мм
        private double Y(double z) => (z - zBase) * 1000;
        /// <summary>
        /// Invert elevation in metres at x: the inlet or outlet elevation held constant beyond the
        /// pipe ends and d.Invert in between, so heads, aprons and riprap outside the pipe sit
        /// level with the end invert.
        /// </summary>
        private double Inv(double x) => x <= d.XIn ? inp.InletElevation
            : x >= d.XOut ? inp.OutletElevation : d.Invert(x);
        /// <summary>
        /// Point at x whose height is given in millimetres above the local invert; e.g. with zBase
        /// 100.20 m, an inlet invert of 100.50 m and zAboveInvert −1500, y is 300 − 1500 = −1200.
        /// </summary>
        private P Pt(double x, double zAboveInvert) => new(x, Y(Inv(x)) + zAboveInvert);
        /// <summary>
        /// Two decimals with a point, e.g. 100.5 gives "100.50".
        /// </summary>
        private static string Elev(double z) => z.ToString("0.00", CultureInfo.InvariantCulture);
        /// <summary>
        /// Converts a size meant in paper millimetres to drawing units through Sheet.Paper; it is
        /// used for gaps, text offsets and tick lengths that must print the same at any scale.
        /// </summary>
        private double Pm(double mm) => s.Paper(mm);

        /// <summary>
        /// Order matters for layout: each view returns an edge that positions the next, and the
        /// detail nodes go below whichever of the notes and the tables reaches lower.
        /// </summary>
        public void Build()
        {
            // Inlet-side extent: the wing run plus, with strengthening, the inlet apron converted
            // from metres; e.g. XIn −12000, a 2000 mm run and a 3 m apron give −17000.
            xLeft = d.XIn - Run(true) - (inp.Strengthening ? inp.InletApron * 1000 : 0);
            // The outlet side adds the apron and riprap lengths and 3 × the riprap depth, which
            // allows for the two 1:1.5 riprap slopes (1.5 × depth each) beyond the stone bottom.
            xRight = d.XOut + Run(false) + (inp.Strengthening
                ? (inp.OutletApron + inp.RiprapLength + 3 * inp.RiprapDepth) * 1000 : 0);
            Section();
            // Plan sits below the section's dimension rows and returns the y of its lowest
            // dimension line, which the notes are hung from.
            double planTop = Plan();
            // Facades start 45 paper mm right of the section; each Facade call returns its own
            // right edge, inlet first, so the outlet facade follows it, and with no head both
            // calls return fx unchanged.
            double fx = xRight + Pm(45);
            fx = Facade(Facade(fx, true), false);
            // The cross section follows the facades after a 30 paper mm gap; its returned right
            // edge is not used here.
            Cross(fx + Pm(30));
            // Tables start at the right end of the facades, 45 paper mm below the head foundation
            // level, or below 1500 mm when there is no head.
            double tablesTop = Tables(fx, -(head?.Below ?? 1500) - Pm(45));
            var notesBottom = Notes(xLeft, planTop - Pm(20));
            // Detail nodes start at the section's left extent, under the lower of the notes (22
            // paper mm gap) and the tables (18 paper mm gap).
            DetailNodes(xLeft, Math.Min(notesBottom - Pm(22), tablesTop - Pm(18)));
        }

        // --------------------------------------------------------------
        // Продольный разрез (основной чертёж)
        // --------------------------------------------------------------
        private void Section()
        {
            // Section 1-1 draws the embankment outline and hatch, the pipe links with foundations,
            // both heads with pads, backfill, berms, wings and aprons, then the ground line,
            // marks, three dimension rows and the profile grid below them.
            double zIn = inp.InletElevation, zOut = inp.OutletElevation;
            // Section segments carry the links; the head loop below takes cones[0] for the inlet
            // and cones[1] for the outlet, so a cone head needs both cone segments in that order.
            var sections = d.Segments.Where(g => g.Kind == SegmentKind.Section).ToList();
            var cones = d.Segments.Where(g => g.Kind == SegmentKind.Cone).ToList();

            // Berm dereferences head, so it is called only when a head exists; otherwise the
            // tuples stay default and are read only under head checks.
            var berm = head is null ? default : Berm(true);     // откосная стенка
            var bermR = head is null ? default : Berm(false);
            // OpenBerm returns null unless that end has an open head whose berm actually meets the
            // embankment slope.
            var open = OpenBerm(true);                          // берма открытого оголовка
            var openR = OpenBerm(false);

            // контур насыпи (откос 1:n по сторонам, берма между порталом и насыпью)
            var fill = new List<P>();
            // The fill outline runs left to right along the top: the inlet berm (an open berm
            // alone, or the slope-wall berm followed by the toe), the left edge, an optional axis
            // point, the right edge, then the outlet side in reverse order, so the hatch can close
            // it right to left along the pipe crown.
            if (open is not null) { fill.Add(open.Value.p1); fill.Add(open.Value.p2); }
            else
            {
                if (head is not null && !d.OpenHead(true)) { fill.Add(berm.p1); fill.Add(berm.p2); }
                fill.Add(new P(d.XFootL, Y(d.ZFootL)));
            }
            fill.Add(new P(d.XEdgeL, Y(inp.LeftEdgeElevation)));
            // A break point on the road axis is added only when the axis is not level with the
            // higher edge or the two edges differ; with both edges and the axis at one elevation
            // the top stays a single straight segment.
            bool cross = Math.Abs(d.AxisElevation - Math.Max(inp.LeftEdgeElevation, inp.RightEdgeElevation)) > 1e-6
                      || Math.Abs(inp.LeftEdgeElevation - inp.RightEdgeElevation) > 1e-6;
            if (cross) fill.Add(new P(0, Y(d.AxisElevation)));
            fill.Add(new P(d.XEdgeR, Y(inp.RightEdgeElevation)));
            if (openR is not null) { fill.Add(openR.Value.p2); fill.Add(openR.Value.p1); }
            else
            {
                fill.Add(new P(d.XFootR, Y(d.ZFootR)));
                if (head is not null && !d.OpenHead(false)) { fill.Add(bermR.p2); fill.Add(bermR.p1); }
            }
            // The road surface is drawn as its own open polyline over the same edge and axis
            // points.
            var ground = new List<P> { new(d.XEdgeL, Y(inp.LeftEdgeElevation)) };
            if (cross) ground.Add(new P(0, Y(d.AxisElevation)));
            ground.Add(new P(d.XEdgeR, Y(inp.RightEdgeElevation)));
            s.Poly("ТР_Насыпь", ground, false);
            // Slope lines run from each edge down to the pipe-end invert level with horizontal run
            // = height × slope × 1000 × Skew; e.g. 5 m of height at 1:1.5 with Skew 1 gives 7500
            // mm.
            double hl = d.XEdgeL - (inp.LeftEdgeElevation - zIn) * inp.LeftSlope * 1000 * d.Skew;
            double hr = d.XEdgeR + (inp.RightEdgeElevation - zOut) * inp.RightSlope * 1000 * d.Skew;
            s.Line("ТР_Откос", new P(d.XEdgeL, Y(inp.LeftEdgeElevation)), new P(hl, Y(zIn)));
            s.Line("ТР_Откос", new P(d.XEdgeR, Y(inp.RightEdgeElevation)), new P(hr, Y(zOut)));

            // штриховка насыпи до верха трубы
            var hatchContour = new List<P>(fill);
            // With a head the hatch stops at the inner face of each head wall (front ± headThk);
            // without one it runs between the embankment toes.
            double hatchRight = head is not null ? d.XOut - headThk : d.XFootR;
            double hatchLeft = head is not null ? d.XIn + headThk : d.XFootL;
            // Crown heights are taken at the hatch limits and at the cone ends, since the crown is
            // piecewise linear between those x; points outside the limits are dropped, duplicates
            // removed, and descending order walks the contour back right to left under the fill.
            var xs = new List<double> { hatchRight, hatchLeft };
            foreach (var g in cones) { xs.Add(g.X0); xs.Add(g.X1); }
            foreach (double x in xs.Where(x => x >= hatchLeft - 1e-6 && x <= hatchRight + 1e-6).Distinct().OrderByDescending(x => x))
                hatchContour.Add(Pt(x, Crown(x)));
            s.Hatch(HatchKind.Fill, hatchContour);

            foreach (var g in sections)
            {
                foreach (var (x0, x1, n) in Designer.LinkPositions(g))
                {
                    // Each link becomes two bands: the top shell from D to D + wall and the bottom
                    // wall from −wall up to the invert; the bore between them stays unhatched.
                    ShellLink(x0, x1, D, D, D + wall, D + wall);      // наружная оболочка
                    ShellLink(x0, x1, -wall, -wall, 0, 0);            // внутренняя поверхность
                }
                // One foundation is drawn per section segment, not per link.
                FoundationUnder(g.X0, g.X1, false);
            }

            // портал (ст.1 + ст.3 + бетонная стенка), откосная стенка и обратная засыпка
            double bedD = inp.ApronBedding * 1000;
            // Both heads are drawn by one loop; dir is +1 at the inlet and −1 at the outlet, so
            // offsets of xr + dir × … go toward the pipe and xr − dir × … go out into the channel
            // at either end.
            foreach (bool inlet in new[] { true, false })
            {
                // Without a head nothing in this loop applies, so it exits before touching any
                // head member.
                if (head is null) break;
                bool wg = Wg(inlet);
                double run = Run(inlet);
                double xr = inlet ? d.XIn : d.XOut;
                int dir = inlet ? 1 : -1;
                double zInv = inlet ? zIn : zOut, yInv = Y(zInv), under = head.Below;
                // Crown height at the front face, used as the base of the upper portal block: the
                // cone's big diameter, or D + 2 × wall for a plain link.
                double bigD = cone ? head.Cone.DBig : D + 2 * wall;
                double xw = xr - dir * run;                  // обрез крыла
                if (cone)
                {
                    // Cone segments run from X0 to X1 along x, so the big end at the face is X0 at
                    // the inlet and X1 at the outlet.
                    var coneSeg = cones[inlet ? 0 : 1];
                    double xB = inlet ? coneSeg.X0 : coneSeg.X1, xS = inlet ? coneSeg.X1 : coneSeg.X0;
                    // The upper cone shell narrows from DBig at the face to D at the small end
                    // with the wall thickness on top; the second band is the level bottom wall
                    // from −wall to the invert.
                    ConeBand(xB, xS, head.Cone.DBig, D, wall, false);
                    ConeBand(xB, xS, -wall, -wall, wall, true);
                    FoundationUnder(coneSeg.X0, coneSeg.X1, true);
                }
                // Head profile sizes in mm: 300 mm wall depth behind the face, a footing toe at
                // 680 mm for a cone head or 300 mm otherwise, and a 250 mm footing height.
                double pwHalf = 300, xMono = cone ? 680 : 300, monoH = 250;
                // The lower portal block is an L: from the foundation level `under` below the
                // invert out to the toe, up 250 mm, back to the wall line and up to the invert, or
                // to −wall for a plain link where its bottom wall starts.
                var st1 = new[] { Pt(xr, -under), Pt(xr + dir * xMono, -under), Pt(xr + dir * xMono, -under + monoH),
                    Pt(xr + dir * pwHalf, -under + monoH), Pt(xr + dir * pwHalf, cone ? 0 : -wall), Pt(xr, cone ? 0 : -wall) };
                s.Poly("ТР_Конструкция", st1, true); s.Hatch(HatchKind.Precast, st1);
                // ст. 3 — от лотка до верха оголовка (общее ребро со ст. 1)
                var st3 = new[] { Pt(xr, bigD - (cone ? 0 : wall)), Pt(xr + dir * pwHalf, bigD - (cone ? 0 : wall)),
                    Pt(xr + dir * (pwHalf + 50), head.PortalTop - 100), Pt(xr + dir * (pwHalf + 50), head.PortalTop), Pt(xr, head.PortalTop) };
                // The upper block (st3) rises from bigD at the face, less wall for a plain link,
                // to the portal top and steps out 50 mm over its top 100 mm.
                s.Poly("ТР_Конструкция", st3, true); s.Hatch(HatchKind.Precast, st3);
                // подушка под оголовок
                double padHalf = mid.Foundation == FoundationType.Cushion ? 1000 : 1700;
                // The pad under the head is 100 mm thick below the foundation and reaches 1000 mm
                // from the face on a cushion foundation, 1700 mm otherwise; GroundSide repeats
                // these numbers, so both must change together.
                var pad = new[] { Pt(xr, -under - 100), Pt(xr + dir * padHalf, -under - 100), Pt(xr + dir * padHalf, -under), Pt(xr, -under) };
                s.Poly("ТР_Конструкция", pad, true); s.Hatch(HatchKind.Gravel, pad);
                double gnd = BaseDepth;
                // Backfill face rises at 1:0.75 from the pad's outer bottom corner to the base
                // depth; e.g. under 1500, base depth 700 and pad 1700 put its top 1700 + 0.75 ×
                // 900 = 2375 mm from the face, and a base below the pad gives no slope through
                // Max(0, …).
                double xFaceEnd = xr + dir * (padHalf + 0.75 * Math.Max(0, under + 100 - gnd));
                // The backfill polygon fills between the footing toe, the pad and that slope up to
                // base depth, then back along the wall to the footing top.
                var back = new List<P>
                    { Pt(xr + dir * xMono, -under), Pt(xr + dir * padHalf, -under), Pt(xr + dir * padHalf, -under - 100),
                        new P(xFaceEnd, Pt(xr, -gnd).Y), Pt(xr + dir * pwHalf, -gnd), Pt(xr + dir * pwHalf, -under + monoH), Pt(xr + dir * xMono, -under + monoH) };
                s.Hatch(HatchKind.SandGravel, back);
                SlopeText(Pt(xr + dir * padHalf, -under - 100), new P(xFaceEnd, Pt(xr, -gnd).Y), "1:0,75");
                // размер подушки оголовка
                s.Dim(Pt(xr, -under - 100), Pt(xr + dir * padHalf, -under - 100), Pt(xr, -under - 100 - Pm(5)), DimKind.Horizontal);
                var openBerm = OpenBerm(inlet);
                // Open head: the berm lies at portal-top level; with strengthening it gets a 100
                // mm concrete lining over 100 mm of sand-gravel, made by offsetting the berm line
                // down by 100 and 200 mm.
                if (d.OpenHead(inlet))
                {
                    // берма открытого оголовка
                    if (openBerm is not null)
                    {
                        var (rp1, rp2) = openBerm.Value;
                        var brm = new List<P> { rp1, rp2 };
                        if (inp.Strengthening)
                        {
                            var b1 = OffsetDown(brm, 100);
                            var b2 = OffsetDown(brm, 200);
                            // Each layer polygon is its upper line followed by its lower line
                            // reversed, which closes it without self-crossing.
                            var st = new List<P>(brm); st.AddRange(b1.AsEnumerable().Reverse());
                            var bedLayer = new List<P>(b1); bedLayer.AddRange(b2.AsEnumerable().Reverse());
                            s.Poly("ТР_Конструкция", st, true); s.Hatch(HatchKind.Monolith, st);
                            s.Poly("ТР_Земля", bedLayer, true); s.Hatch(HatchKind.SandGravel, bedLayer);
                            // The leader points just under the middle of the berm; its text goes
                            // upstream at the inlet and downstream at the outlet (toRight =
                            // !inlet).
                            Leader2((rp1 + rp2) * .5 + new P(0, -60), new P(rp1.X - dir * Pm(6), rp1.Y + Pm(26)), !inlet,
                                "Мон. бетон B20, F300, W6 толщиной 100 мм", $"на слое «Гравийно-песчаная смесь» толщиной 100 мм");
                        }
                        else s.Poly("ТР_Насыпь", brm, false);
                        // Berm length is measured from the front face, not from p1, so it includes
                        // the head wall depth.
                        s.Dim(new P(xr, rp1.Y), rp2, new P(0, rp1.Y + Pm(4)), DimKind.Horizontal);
                    }
                }
                else
                {
                    // берма за откосной стенкой: верх портала, полка, откос насыпи
                    var slopeBerm = inlet ? berm : bermR;
                    // Berm points closer than 1 mm to the previous one are dropped, so a collapsed
                    // shelf or slope does not hand OffsetDown a zero-length segment.
                    var brm = new List<P> { slopeBerm.p1 };
                    if ((slopeBerm.p2 - slopeBerm.p1).Length > 1) brm.Add(slopeBerm.p2);
                    if ((slopeBerm.p3 - brm[brm.Count - 1]).Length > 1) brm.Add(slopeBerm.p3);
                    // The lining needs at least two points because OffsetDown reads its first
                    // segment; a single point falls through to the plain polyline.
                    if (inp.Strengthening && brm.Count > 1)
                    {
                        var b1 = OffsetDown(brm, 100);
                        var b2 = OffsetDown(brm, 200);
                        var st = new List<P>(brm); st.AddRange(b1.AsEnumerable().Reverse());
                        var bedLayer = new List<P>(b1); bedLayer.AddRange(b2.AsEnumerable().Reverse());
                        s.Poly("ТР_Конструкция", st, true); s.Hatch(HatchKind.Monolith, st);
                        s.Poly("ТР_Земля", bedLayer, true); s.Hatch(HatchKind.SandGravel, bedLayer);
                        Leader2((slopeBerm.p1 + slopeBerm.p2) * .5 + new P(0, -60), new P(slopeBerm.p1.X - dir * Pm(6), slopeBerm.p1.Y + Pm(26)), !inlet,
                            "Мон. бетон B20, F300, W6 толщиной 100 мм", $"на слое «Гравийно-песчаная смесь» толщиной 100 мм");
                    }
                    else s.Poly("ТР_Насыпь", brm, false);
                    s.Dim(slopeBerm.p1, slopeBerm.p2, new P(0, slopeBerm.p1.Y + Pm(4)), DimKind.Horizontal);
                    // Slope height is dimensioned only when the toe is more than 1 mm above the
                    // shelf; Mark then turns the toe's drawing height back into an elevation
                    // through Unz.
                    if (slopeBerm.p3.Y - slopeBerm.p1.Y > 1)
                        s.Dim(new P(slopeBerm.p3.X + dir * Pm(4), slopeBerm.p1.Y), new P(slopeBerm.p3.X + dir * Pm(4), slopeBerm.p3.Y),
                            new P(slopeBerm.p3.X + dir * Pm(6), 0), DimKind.Vertical);   // высота откоса
                    Mark(slopeBerm.p3, Unz(slopeBerm.p3.Y), !inlet);
                }
                // крылья и лоток между ними
                if (wg)
                {
                    // Wing in view: from WingTop at the face, 300 mm level, then sloping down to
                    // 200 mm above the invert at the wing end; its footing outline down to the
                    // foundation level is hidden.
                    s.Poly("ТР_Вид", new[] { Pt(xr, head.WingTop), Pt(xr - dir * 300, head.WingTop), Pt(xw, 200), Pt(xw, 0) }, false);
                    s.Poly("ТР_Невидимые", new[] { Pt(xw, -500), Pt(xw, -under), Pt(xr, -under) }, false);
                    // Between the wings: a 200 mm concrete tray below the invert, then 300 mm of
                    // sand-gravel down to 500 mm below it, the same −500 level that GroundSide
                    // follows.
                    var mono = new[] { Pt(xr, 0), Pt(xw, 0), Pt(xw, -200), Pt(xr, -200) };
                    s.Poly("ТР_Конструкция", mono, true); s.Hatch(HatchKind.Monolith, mono);
                    var wingBack = new[] { Pt(xr, -200), Pt(xw, -200), Pt(xw, -500), Pt(xr, -500) };
                    s.Poly("ТР_Земля", wingBack, true); s.Hatch(HatchKind.SandGravel, wingBack);
                    Leader2(Pt(xr - dir * run * .3, -100), new P(xw - dir * Pm(3), yInv + Pm(16)), !inlet,
                        $"Монолитный бетон толщиной 200 мм", $"на слое «Гравийно-песчаная смесь» толщиной 300 мм");
                }
                // укрепление русла
                if (inp.Strengthening)
                {
                    // Apron thickness and length come from the inlet or outlet input in metres;
                    // the slab runs outward from the wing end, so Min and Max order its ends for
                    // either dir.
                    double aT = (inlet ? inp.ApronThickness : inp.OutletApronThickness) * 1000;
                    double aL = (inlet ? inp.InletApron : inp.OutletApron) * 1000;
                    double x0 = xw - dir * aL;
                    Slab(Math.Min(x0, xw), Math.Max(x0, xw), yInv, aT, bedD);
                    Leader2(new P(xw - dir * aL * .4, yInv - aT / 2), new P(x0 - dir * Pm(3), yInv + Pm(6)), !inlet,
                        $"Монолитный бетон толщиной {aT:0} мм", $"на слое «Гравийно-песчаная смесь» толщиной {bedD:0} мм");
                    // Only the outlet gets riprap, starting at the outer end of its apron.
                    if (!inlet) Riprap(x0, yInv, aT, bedD);
                }
                // отметки лотка и подошвы оголовка
                Mark(Pt(xr, 0), zInv, !inlet); Mark(Pt(xr, -under - 100), zInv - (under + 100) / 1000, !inlet, true);
                // The cut mark for facade Б-Б or В-В stands just outside the wing end (5 paper mm
                // with wings, 18 without) and spans from above the portal to below the tray
                // bedding.
                CutMark(xw - dir * (wg ? Pm(5) : Pm(18)), yInv + head.PortalTop + Pm(14), yInv - 500 - Pm(2), dir, inlet ? "Б" : "В");
                s.Text(new P(xr - dir * run * .4, yInv + head.PortalTop + Pm(37)), inlet ? "Входной оголовок" : "Выходной оголовок",
                    TextAlign.Center, 3.5, 0, false, "ТР_Текст");
            }

            // линия грунта с обеих сторон и штрихи
            var gl = GroundSide(true);
            // GroundSide lists points from each far end toward its head; reversing the outlet half
            // and appending it gives one polyline from the upstream end to the downstream end, and
            // that left-to-right order puts GroundTicks' strokes below the line.
            var gr = GroundSide(false); gr.Reverse();
            gl.AddRange(gr);
            s.Poly("ТР_Конструкция", gl, false);
            GroundTicks(gl);

            // ---- оси и отметки ----
            double axTop = Y(Math.Max(d.AxisElevation, Math.Max(inp.LeftEdgeElevation, inp.RightEdgeElevation)));
            // The road axis runs from 8 paper mm below the foundation depth under the axis to
            // above the highest of the axis and the edges.
            s.Line("ТР_Оси", new P(0, Y(Inv(0)) - mid.Depth - Pm(8)), new P(0, axTop + Pm(10)));
            s.Text(new P(-Pm(1.2), axTop - Pm(22)), "Ось дороги", TextAlign.Left, 2.5, 90, false, "ТР_Текст");
            Mark(new P(d.XEdgeL, Y(inp.LeftEdgeElevation)), inp.LeftEdgeElevation, false);
            Mark(new P(d.XEdgeR, Y(inp.RightEdgeElevation)), inp.RightEdgeElevation, true);
            // The crown width dimension is labelled with LeftEdgeOffset + RightEdgeOffset
            // converted to millimetres rather than the measured distance.
            s.Dim(new P(d.XEdgeL, Y(inp.LeftEdgeElevation)), new P(d.XEdgeR, Y(inp.RightEdgeElevation)),
                new P(0, axTop + Pm(18)), DimKind.Horizontal, Math.Round((inp.LeftEdgeOffset + inp.RightEdgeOffset) * 1000).ToString("0"));
            SlopeLabel(d.XFootL, d.ZFootL, d.XEdgeL, inp.LeftEdgeElevation, inp.LeftSlope);
            SlopeLabel(d.XFootR, d.ZFootR, d.XEdgeR, inp.RightEdgeElevation, inp.RightSlope);
            // Portal-top marks at each face: the end invert plus PortalTop converted from
            // millimetres to metres.
            if (head is not null)
            {
                Mark(new P(d.XIn, Y(zIn + head.PortalTop / 1000)), zIn + head.PortalTop / 1000, false);
                Mark(new P(d.XOut, Y(zOut + head.PortalTop / 1000)), zOut + head.PortalTop / 1000, true);
            }
            else if (inp.Strengthening)
            {
                // Without a head but with strengthening the aprons start directly at the pipe
                // ends; zE is a drawing height here, as Slab and Riprap expect.
                foreach (bool inlet in new[] { true, false })
                {
                    int dir = inlet ? 1 : -1;
                    double zE = Y(inlet ? zIn : zOut);
                    double aT = (inlet ? inp.ApronThickness : inp.OutletApronThickness) * 1000;
                    double xEnd = inlet ? d.XIn : d.XOut;
                    double x0 = xEnd - dir * (inlet ? inp.InletApron : inp.OutletApron) * 1000;
                    Slab(Math.Min(x0, xEnd), Math.Max(x0, xEnd), zE, aT, bedD);
                    Leader2(new P((xEnd + x0) / 2, zE - aT / 2), new P(x0 - dir * Pm(3), zE + Pm(6)), !inlet,
                        $"Монолитный бетон толщиной {aT:0} мм", $"на слое «Гравийно-песчаная смесь» толщиной {bedD:0} мм");
                    if (!inlet) Riprap(x0, zE, aT, bedD);
                }
            }

            // ---- основная размерная цепочка ----
            double r1 = DimY(1), r2 = DimY(2), r3 = DimY(3);
            // Breakpoints of the dimension chain: wing ends, pipe ends, section ends and the small
            // end of each cone; sorting with Distinct removes section ends that coincide with pipe
            // or cone ends.
            var xs2 = new List<double>();
            if (Wg(true)) xs2.Add(d.XIn - head!.WingRun);
            xs2.Add(d.XIn);
            foreach (var g in sections) { xs2.Add(g.X0); xs2.Add(g.X1); }
            foreach (var g in d.Segments.Where(g => g.Kind == SegmentKind.Cone)) xs2.Add(g.Inlet ? g.X1 : g.X0);
            xs2.Add(d.XOut);
            if (Wg(false)) xs2.Add(d.XOut + head!.WingRun);
            xs2 = xs2.Distinct().OrderBy(v => v).ToList();
            // Row 1 holds the chain of consecutive pieces, row 2 the distances from each pipe end
            // to the road axis, row 3 the overall length between the first and last breakpoints.
            for (int i = 0; i + 1 < xs2.Count; i++)
                s.Dim(new P(xs2[i], r1 + Pm(4)), new P(xs2[i + 1], r1 + Pm(4)), new P(0, r1), DimKind.Horizontal);
            s.Dim(new P(d.XIn, r1), new P(0, r1), new P(0, r2), DimKind.Horizontal);
            s.Dim(new P(0, r1), new P(d.XOut, r1), new P(0, r2), DimKind.Horizontal);
            s.Dim(new P(xs2.First(), r2), new P(xs2.Last(), r2), new P(0, r3), DimKind.Horizontal);

            // The profile grid hangs 8 paper mm below row 3 and spans the same overall length.
            ProfileGrid(r3 - Pm(8), xs2.First(), xs2.Last(), sections);

            s.Text(new P(0, axTop + Pm(28)), "1-1", TextAlign.Center, 5, 0, false, "ТР_Текст");
        }

        /// <summary>Линии и графы таблицы: уклон, длина, отметка лотка, расстояние.</summary>
        private void ProfileGrid(double top, double xFrom, double xTo, List<Segment> sections)
        {
            // The header column is GridHeader paper mm wide, left of the chain start; rows from
            // the top are slope and length, invert elevation, and distance.
            double left = xFrom - Pm(GridHeader);
            double y0 = top, y1 = y0 - Pm(GridSlopeRow), y2 = y1 - Pm(GridElevRow), y3 = y2 - Pm(GridDistRow);
            foreach (double y in new[] { y0, y1, y2, y3 })
                s.Line("ТР_Таблицы", new P(left, y), new P(xTo, y));
            // Vertical rules at the table edges and the pipe ends; Distinct avoids doubled lines
            // when there are no wings and the pipe ends are the chain ends.
            foreach (double x in new[] { left, xFrom, d.XIn, d.XOut, xTo }.Distinct())
                s.Line("ТР_Таблицы", new P(x, y0), new P(x, y3));

            // заголовки граф слева
            double hx = left + Pm(2);
            s.Text(new P(hx, y0 - Pm(4)), "Уклон, ‰", TextAlign.Left, 2.5, 0, false, "ТР_Текст");
            s.Text(new P(hx, y1 + Pm(1.5)), "Длина, м", TextAlign.Left, 2.5, 0, false, "ТР_Текст");
            s.Text(new P(hx, (y1 + y2) / 2), "Отметка лотка, м", TextAlign.Left, 2.5, 0, true, "ТР_Текст");
            s.Text(new P(hx, (y2 + y3) / 2), "Расстояние, м", TextAlign.Left, 2.5, 0, true, "ТР_Текст");

            // сечения: торцы труб и стыки звеньев
            var xs = new List<double> { d.XIn, d.XOut };
            // Sections listed are the pipe ends, the road axis if it falls inside the pipe, and
            // link joints at least 5 paper mm from every section already taken, so the vertical
            // elevation texts do not overlap.
            if (d.XIn < 0 && d.XOut > 0) xs.Add(0);
            foreach (double x in sections.Select(g => g.X0).Concat(sections.Select(g => g.X1)).OrderBy(v => v))
                if (xs.All(p => Math.Abs(p - x) >= Pm(5))) xs.Add(x);
            xs.Sort();

            // уклон лотка и длина трубы
            double slope = d.Slope * 1000;
            // Slope is shown in per mille with a comma: zero prints "0", values under 10 keep one
            // decimal (0.005 gives "5,0"), larger ones are rounded to an integer.
            string sl = Math.Abs(slope) < 1e-9 ? "0" : Math.Abs(slope).ToString(Math.Abs(slope) < 10 ? "0.0" : "0", Ru);
            string len = (d.Length / 1000).ToString("0.00", Ru);
            double ty = Pm(1.5);
            // A level pipe gets a horizontal rule through the row with slope above and length
            // below it; otherwise a diagonal runs top-left to bottom-right for a positive slope
            // and the reverse for a negative one, with the texts placed in the two triangles it
            // forms.
            if (Math.Abs(slope) < 1e-9)
            {
                double ym = (y0 + y1) / 2;
                s.Line("ТР_Таблицы", new P(d.XIn, ym), new P(d.XOut, ym));
                s.Text(new P((d.XIn + d.XOut) / 2, ym + ty), sl, TextAlign.Center, 2.5, 0, false, "ТР_Текст");
                s.Text(new P((d.XIn + d.XOut) / 2, ym - ty - Pm(2.5)), len, TextAlign.Center, 2.5, 0, false, "ТР_Текст");
            }
            else
            {
                bool up = slope > 0;
                s.Line("ТР_Таблицы", new P(d.XIn, up ? y0 : y1), new P(d.XOut, up ? y1 : y0));
                s.Text(new P(up ? d.XOut - ty : d.XIn + ty, y0 - ty - Pm(2.5)), sl, up ? TextAlign.Right : TextAlign.Left, 2.5, 0, false, "ТР_Текст");
                s.Text(new P(up ? d.XIn + ty : d.XOut - ty, y1 + ty), len, up ? TextAlign.Left : TextAlign.Right, 2.5, 0, false, "ТР_Текст");
            }

            // Each section gets its invert elevation as vertical text and a tick in the distance
            // row; distances between neighbouring sections are in metres, e.g. 1500 mm apart
            // prints "1,50".
            for (int k = 0; k < xs.Count; k++)
            {
                double x = xs[k];                              // отметка лотка в сечении
                s.Text(new P(x - Pm(0.8), y2 + Pm(2)), Elev(Inv(x)), TextAlign.Left, 2.5, 90, false, "ТР_Текст");
                s.Line("ТР_Таблицы", new P(x, y2), new P(x, y3));
                if (k != 0)                                    // расстояние между сечениями, м
                {
                    double seg = (x - xs[k - 1]) / 1000;
                    s.Text(new P((x + xs[k - 1]) / 2, (y2 + y3) / 2), seg.ToString("0.00", Ru),
                        TextAlign.Center, 2.5, 0, true, "ТР_Текст");
                }
            }
        }

        /// <summary>Высота чертежа, мм → абсолютная отметка, м.</summary>
        private double Unz(double y) => zBase + y / 1000;

        /// <summary>Глубина подошвы основания под лотком, мм.</summary>
        private double BaseDepth => mid.Foundation == FoundationType.Cushion ? wall + 300 : mid.Depth + 100;

        /// <summary>
        /// Berm behind a slope wall: p1 is the top of the portal's back face, p3 the embankment
        /// toe, and p2 lies on p1's level dy short of the toe, so p2–p3 rises 1:1; e.g. p1 at y
        /// 2000 and the toe at y 2800 put p2 800 mm before the toe. A toe not above p1 gives dy 0
        /// and p2 level with p1 at the toe's x.
        /// </summary>
        private (P p1, P p2, P p3) Berm(bool inlet)
        {
            int dir = inlet ? 1 : -1;
            double front = inlet ? d.XIn : d.XOut;                       // лицевая грань ст. 1
            double zLot = inlet ? inp.InletElevation : inp.OutletElevation;
            var p1 = new P(front + dir * headThk, Y(zLot + head!.PortalTop / 1000));
            var p3 = inlet ? new P(d.XFootL, Y(d.ZFootL)) : new P(d.XFootR, Y(d.ZFootR));
            double dy = Math.Max(0, p3.Y - p1.Y);
            var p2 = new P(p3.X - dir * dy, p1.Y);
            // If p2 lands on the head side of p1 the shelf has no length and p2 collapses onto p1.
            if ((p2.X - p1.X) * dir < 0) p2 = p1;                        // откос вырождается
            return (p1, p2, p3);
        }

        /// <summary>Берма открытого оголовка: на уровне верха портала от лицевой грани до откоса насыпи.</summary>
        private (P p1, P p2)? OpenBerm(bool inlet)
        {
            // Null when there is no head or this end is not open.
            if (head is null || !d.OpenHead(inlet)) return null;
            int dir = inlet ? 1 : -1;
            double front = inlet ? d.XIn : d.XOut;
            double zLot = inlet ? inp.InletElevation : inp.OutletElevation;
            // The berm starts behind the head wall at portal-top height; Unz turns that height
            // back into an elevation for comparison with the road edge.
            var p1 = new P(front + dir * headThk, Y(zLot) + head.PortalTop);
            double zBerm = Unz(p1.Y);
            double zEdge = inlet ? inp.LeftEdgeElevation : inp.RightEdgeElevation;
            // No berm when the road edge is not above portal top, since the embankment slope then
            // never reaches berm level.
            if (zEdge <= zBerm) return null;
            // Where the embankment slope crosses berm level, using the same run formula as the
            // slope lines in Section.
            double xEdge = inlet ? d.XEdgeL - (zEdge - zBerm) * inp.LeftSlope * 1000 * d.Skew
                                 : d.XEdgeR + (zEdge - zBerm) * inp.RightSlope * 1000 * d.Skew;
            // No berm when that crossing lies at or before p1 as seen from the pipe end, i.e. the
            // shelf would have zero or negative length.
            if ((xEdge - p1.X) * dir <= 0) return null;
            return (p1, new P(xEdge, p1.Y));
        }

        /// <summary>Высота верха трубы над лотком в сечении x, мм (с учётом раструба).</summary>
        private double Crown(double x)
        {
            // Without a cone the crown is the constant D + wall.
            if (!cone) return D + wall;
            foreach (var g in d.Segments.Where(g => g.Kind == SegmentKind.Cone))
            {
                // `from` is the cone's big end; the crown falls linearly from DBig + wall there to
                // D + wall at the small end, e.g. D 1000, wall 100, DBig 1400 and x a quarter of
                // the way along give 1100 + 400 × 0.75 = 1400.
                double from = g.Inlet ? g.X0 : g.X1, to = g.Inlet ? g.X1 : g.X0;
                double lo = Math.Min(from, to), hi = Math.Max(from, to);
                if (x >= lo - 1e-6 && x <= hi + 1e-6)
                    return D + wall + (head!.Cone.DBig - D) * (1 - Math.Abs(x - from) / (hi - lo));
                // Outward of a cone's big end the crown stays DBig + wall; x on the pipe side of
                // the inlet cone falls through to the outlet cone and then to the plain crown.
                if (g.Inlet && x < lo) return head!.Cone.DBig + wall;
                if (!g.Inlet && x > hi) return head!.Cone.DBig + wall;
            }
            return D + wall;
        }

        /// <summary>Ломаная, смещённая вниз на dist, мм.</summary>
        private static List<P> OffsetDown(List<P> line, double dist)
        {
            // Each segment is shifted along its unit normal turned to point down (n.Y ≤ 0); e.g. a
            // left-to-right horizontal segment gets normal (0, 1), flipped to (0, −1). A
            // zero-length segment would divide by zero, which callers avoid by dropping points
            // under 1 mm apart.
            var segs = new List<(P a, P b)>();
            for (int i = 0; i + 1 < line.Count; i++)
            {
                var v = line[i + 1] - line[i];
                var n = new P(-v.Y, v.X) * (1 / v.Length);
                if (n.Y > 0) n *= -1;
                segs.Add((line[i] + n * dist, line[i + 1] + n * dist));
            }
            var res = new List<P> { segs[0].a };
            // The first point becomes a straight drop under the start, so the layer ends square
            // against the head face; inner corners are intersections of neighbouring offset lines,
            // and the last point is the plain offset end.
            res[0] = new P(line[0].X, line[0].Y - dist);
            for (int i = 0; i + 1 < segs.Count; i++)
                res.Add(Intersect(segs[i].a, segs[i].b, segs[i + 1].a, segs[i + 1].b));
            res.Add(segs[segs.Count - 1].b);
            return res;
        }

        /// <summary>Точка пересечения прямых a1–a2 и b1–b2; при параллельности — a2.</summary>
        private static P Intersect(P a1, P a2, P b1, P b2)
        {
            // Solves a1 + t·da = b1 + s·db with 2D cross products; den is da × db and t places the
            // crossing on the first line, possibly outside the segment. For parallel offset
            // segments returning a2 keeps the corner at their shared end.
            var da = a2 - a1;
            var db = b2 - b1;
            double den = da.X * db.Y - da.Y * db.X;
            if (Math.Abs(den) < 1e-9) return a2;
            double t = ((b1.X - a1.X) * db.Y - (b1.Y - a1.Y) * db.X) / den;
            return a1 + da * t;
        }

        /// <summary>Линия естественного грунта у одного оголовка, от края укрепления до подошвы основания.</summary>
        private List<P> GroundSide(bool inlet)
        {
            // Points run from the far end of the channel toward the head, so Section can join the
            // inlet list with the reversed outlet list.
            int dir = inlet ? 1 : -1;
            double zInv = inlet ? inp.InletElevation : inp.OutletElevation;
            double yInv = Y(zInv);
            double xr = inlet ? d.XIn : d.XOut;
            bool wg = Wg(inlet);
            double xw = xr - dir * Run(inlet);
            double aT = (inlet ? inp.ApronThickness : inp.OutletApronThickness) * 1000;
            double bedD = inp.ApronBedding * 1000;
            double aL = inp.Strengthening ? (inlet ? inp.InletApron : inp.OutletApron) * 1000 : 0;
            double yBed = inp.Strengthening ? yInv - aT - bedD : yInv;
            double xEnd = xw - dir * aL;
            double tail = Pm(20);
            var pts = new List<P>();
            // Strengthened outlet: a tail beyond the riprap end at invert level, then back along
            // the riprap trench (r2, r1, l2, l1) to the bottom of the apron bedding at the apron's
            // outer end.
            if (!inlet && inp.Strengthening)
            {
                var rp = RiprapProfile(xEnd, yInv, aT, bedD);
                pts.Add(new P(rp[3].X + tail, yInv));
                pts.Add(rp[3]);
                pts.Add(rp[2]);
                pts.Add(rp[1]);
                pts.Add(rp[0]);
            }
            else
            {
                // Otherwise a tail starts 20 paper mm outside the apron end (the wing end without
                // strengthening) at invert level and, with strengthening, steps down to the bottom
                // of apron plus bedding.
                pts.Add(new P(xEnd - dir * tail, yInv));
                if (inp.Strengthening)
                {
                    pts.Add(new P(xEnd, yInv));
                    pts.Add(new P(xEnd, yBed));
                }
            }
            // yBase is the foundation base depth below the invert at the pipe end.
            double yBase = Pt(xr, -BaseDepth).Y;
            // Without a head the ground drops at the pipe end straight down to the base depth.
            if (head is null)
            {
                pts.Add(new P(xr, yBed));
                pts.Add(new P(xr, yBase));
                return pts;
            }
            pts.Add(new P(xw, yBed));
            // With wings the ground goes down to the tray bedding bottom, 500 mm below the invert,
            // and runs under the wings to the face.
            if (wg)
            {
                pts.Add(new P(xw, yInv - 500));
                pts.Add(new P(xr, yInv - 500));
            }
            else pts.Add(new P(xr, yBed));
            double under = head.Below;
            double padHalf = mid.Foundation == FoundationType.Cushion ? 1000 : 1700;
            // Then down to the pad bottom, along the pad and up the 1:0.75 backfill slope to base
            // depth, matching xFaceEnd in Section.
            pts.Add(new P(xr, yInv - under - 100));
            pts.Add(new P(xr + dir * padHalf, yInv - under - 100));
            pts.Add(new P(xr + dir * (padHalf + 0.75 * Math.Max(0, under + 100 - BaseDepth)), yBase));
            return pts;
        }

        /// <summary>Штрихи грунта (группы по три) вдоль ломаной.</summary>
        private void GroundTicks(List<P> pts)
        {
            // Groups of three strokes 1.1 paper mm apart repeat every 9 paper mm; segments shorter
            // than 3 paper mm get none.
            double step = Pm(9), gap = Pm(1.1), len = Pm(2.6);
            for (int i = 0; i + 1 < pts.Count; i++)
            {
                var a = pts[i];
                var v = pts[i + 1] - a;
                double length = v.Length;
                if (length < Pm(3)) continue;
                var u = v * (1 / length);
                // The stroke normal is the direction turned clockwise, so strokes fall below a
                // line walked left to right, and each stroke also leans back by 0.6 of its length.
                var n = new P(u.Y, -u.X);
                for (double t = Pm(2); t + 2 * gap < length; t += step)
                    for (int j = 0; j < 3; j++)
                    {
                        var p = a + u * (t + j * gap);
                        s.Line("ТР_Земля", p, p + n * len - u * (len * 0.6));
                    }
            }
        }

        /// <summary>Профиль рисбермы: верх ступени, низ ступени, конец камня, выход в грунт.</summary>
        private P[] RiprapProfile(double x0, double zLot, double tA, double bedT)
        {
            // zLot here is a drawing height in mm. The trench starts under apron and bedding,
            // descends 1:1.5 by the riprap depth, runs flat for the riprap length and rises 1:1.5
            // to invert level; e.g. x0 20000, tm 250, depth 1000, length 3000 and zLot 0 give
            // (20000, −250), (21500, −1250), (24500, −1250), (26375, 0).
            double dep = inp.RiprapDepth * 1000, len = inp.RiprapLength * 1000;
            double tm = tA + bedT;                            // укрепление + подготовка
            var l1 = new P(x0, zLot - tm);
            var l2 = new P(x0 + 1.5 * dep, l1.Y - dep);
            var r1 = new P(l2.X + len, l2.Y);
            var r2 = new P(r1.X + 1.5 * (zLot - r1.Y), zLot);
            return new[] { l1, l2, r1, r2 };
        }

        private void Riprap(double x0, double zLot, double tA, double bedT)
        {
            // The descent is lined with the apron's concrete over its bedding, each keeping its
            // thickness; stone of thickness `stone` covers the flat bottom and runs up the far
            // slope at 1:1.5.
            var p = RiprapProfile(x0, zLot, tA, bedT);
            double tm = tA + bedT;
            double stone = inp.RiprapStone * 1000;
            var mons = new[] { new P(x0, zLot), new P(p[1].X, p[1].Y + tm), new P(p[1].X, p[1].Y + bedT), new P(x0, zLot - tA) };
            s.Poly("ТР_Укрепление", mons, true); s.Hatch(HatchKind.Monolith, mons);
            var gmk = new[] { new P(x0, zLot - tA), new P(p[1].X, p[1].Y + bedT), p[1], p[0] };
            s.Poly("ТР_Земля", gmk, true); s.Hatch(HatchKind.SandGravel, gmk);
            var rish = new List<P> { p[1], p[2], new P(p[2].X + 1.5 * stone, p[2].Y + stone) };
            // Stone thicker than the lining continues up over the lining's top surface by 1.5 ×
            // the excess; otherwise its near edge is vertical at the foot of the descent.
            rish.Add(stone > tm ? new P(p[1].X - 1.5 * (stone - tm), p[1].Y + stone) : new P(p[1].X, p[1].Y + stone));
            rish.Add(new P(p[1].X, p[1].Y + Math.Min(tm, stone)));
            s.Poly("ТР_Укрепление", rish, true); s.Hatch(HatchKind.Stone, rish);
            // Dimensions give the riprap bottom length, the trench depth from bottom to invert
            // beside the rise, and the stone thickness.
            s.Dim(p[1], p[2], new P(p[1].X, p[1].Y - Pm(6)), DimKind.Horizontal);
            s.Dim(new P(p[3].X + Pm(4), p[1].Y), new P(p[3].X + Pm(4), zLot), new P(p[3].X + Pm(8), zLot), DimKind.Vertical);
            s.Dim(new P(p[2].X, p[2].Y), new P(p[2].X, p[2].Y + stone), new P(p[2].X - Pm(3), 0), DimKind.Vertical);
            SlopeText(p[0], p[1], "1:1,5"); SlopeText(p[2], p[3], "1:1,5");
            s.Text(new P((p[1].X + p[2].X) / 2, p[1].Y - Pm(12)), "Рисберма (камень)", TextAlign.Center, 2.5, 0, false, "ТР_Текст");
        }

        /// <summary>Подпись уклона вдоль линии.</summary>
        private void SlopeText(P a, P b, string text = "1:1,5")
        {
            // The local mid hides the middle-spec field here. The angle is folded into −90..90° so
            // text is not upside down, and the offset normal is flipped to the text's upper side,
            // (−sin, cos) of that angle, so the label sits 0.6 paper mm off the line.
            var mid = (a + b) * 0.5;
            double ang = Math.Atan2(b.Y - a.Y, b.X - a.X) * 180 / Math.PI;
            if (ang > 90) ang -= 180;
            if (ang < -90) ang += 180;
            var v = b - a;
            var s1 = new P(-v.Y, v.X) * (1 / Math.Max(1e-9, v.Length));              // нормаль
            double a2 = ang * Math.PI / 180;
            if (s1.X * -Math.Sin(a2) + s1.Y * Math.Cos(a2) < 0) s1 *= -1;
            s.Text(mid + s1 * Pm(0.6), text, TextAlign.Center, 2.5, ang, false, "ТР_Текст");
        }

        /// <summary>Выноска с двумя строками над и под полкой; возвращает x конца полки, мм.</summary>
        private double Leader2(P at, P shelf, bool toRight, string line1, string line2)
        {
            // Shelf length is 1.45 paper mm per character of the longer line plus 2 mm, e.g. 40
            // characters give 60 paper mm; the returned shelf end lets callers place later items
            // to its right.
            double shelfLen = Pm(1.45) * Math.Max(line1.Length, line2.Length) + Pm(2);
            var end = new P(shelf.X + (toRight ? shelfLen : -shelfLen), shelf.Y);
            s.Line("ТР_Размеры", at, shelf, end);
            double xc = (shelf.X + end.X) / 2;
            s.Text(new P(xc, shelf.Y + Pm(0.8)), line1, TextAlign.Center, 2.5, 0, false, "ТР_Текст");
            s.Text(new P(xc, shelf.Y - Pm(3.3)), line2, TextAlign.Center, 2.5, 0, false, "ТР_Текст");
            return end.X;
        }

        /// <summary>Линия разреза с буквами и стрелками направления взгляда.</summary>
        private void CutMark(double x, double yTop, double yBot, int dir, string letter)
        {
            // Two strokes: one rising 7 paper mm to yTop, one falling 7 paper mm from yBot; each
            // ends in a short horizontal arrow along dir, with the letter above the top arrow and
            // below the bottom one.
            foreach (var (a, b, lt) in new[] { (yTop - Pm(7), yTop, Pm(1.5)), (yBot, yBot - Pm(7), -Pm(6.5)) })
            {
                s.Line("ТР_Конструкция", new P(x, a), new P(x, b));
                var h = new P(x + dir * Pm(6), b);
                s.Line("ТР_Конструкция", new P(x, b), h);
                var arr = new[] { h, new P(h.X - dir * Pm(2.5), b + Pm(0.8)), new P(h.X - dir * Pm(2.5), b - Pm(0.8)) };
                s.Poly("ТР_Конструкция", arr, true); s.Hatch(HatchKind.Solid, arr);
                s.Text(new P(x + dir * Pm(3), b + lt), letter, TextAlign.Center, 5, 0, false, "ТР_Текст");
            }
        }

        /// <summary>Высота размерной линии под разрезом по номеру ряда.</summary>
        private double DimY(int row) => -(head?.Below ?? mid.Depth + 300) - 100 - Pm(6 + 8 * row);

        /// <summary>Оболочка звена между двумя кромками (мм).</summary>
        private void ShellLink(double x0, double x1, double a0, double a1, double b0, double b1)
        {
            // a0/a1 are the lower edge heights at x0/x1 and b0/b1 the upper ones, all above the
            // local invert, so the band follows a sloped invert.
            var el = new[] { Pt(x0, a0), Pt(x1, a1), Pt(x1, b1), Pt(x0, b0) };
            s.Poly("ТР_Конструкция", el, true); s.Hatch(HatchKind.Precast, el);
        }

        /// <summary>Коническое звено между большим и малым концом; bottom — днище.</summary>
        private void ConeBand(double xBig, double xSmall, double innerBig, double innerSmall, double thickness, bool bottom = false)
        {
            // Both branches give a band whose upper edge is its lower edge raised by thickness at
            // each end.
            double outerBig = innerBig + thickness, outerSmall = innerSmall + thickness;
            var el = bottom
                ? new[] { Pt(xBig, innerBig), Pt(xSmall, innerSmall), Pt(xSmall, innerSmall + thickness), Pt(xBig, innerBig + thickness) }
                : new[] { Pt(xBig, innerBig), Pt(xSmall, innerSmall), Pt(xSmall, outerSmall), Pt(xBig, outerBig) };
            s.Poly("ТР_Конструкция", el, true); s.Hatch(HatchKind.Precast, el);
        }

        /// <summary>Основание под участком трубы и подготовка под ним.</summary>
        private void FoundationUnder(double x0, double x1, bool underCone)
        {
            // Non-cushion foundations fill from the wall bottom (−wall) down to −Depth with 100 mm
            // of gravel below; e.g. wall 120 and Depth 900 give −120..−900 and −900..−1000,
            // matching BaseDepth = Depth + 100.
            double f1 = -mid.Depth, f0 = -wall;
            var ht = mid.Foundation switch
            {
                FoundationType.Cushion => HatchKind.SandGravel,
                FoundationType.Type1 => HatchKind.Precast,
                _ => HatchKind.Monolith,
            };
            // A cushion is 15 mm wider on each side, reaches 300 mm under the wall and has no
            // extra gravel layer; its bottom, −wall − 300, is the depth BaseDepth uses for
            // cushions.
            if (mid.Foundation == FoundationType.Cushion)
            {
                x0 -= 15; x1 += 15;
                f1 = -wall - 300;
            }
            var el = new[] { Pt(x0, f1), Pt(x1, f1), Pt(x1, f0), Pt(x0, f0) };
            s.Poly(mid.Foundation == FoundationType.Cushion ? "ТР_Земля" : "ТР_Конструкция", el, true);
            s.Hatch(ht, el);
            if (mid.Foundation != FoundationType.Cushion)
            {
                var cush = new[] { Pt(x0, f1 - 100), Pt(x1, f1 - 100), Pt(x1, f1), Pt(x0, f1) };
                s.Poly("ТР_Земля", cush, true); s.Hatch(HatchKind.Gravel, cush);
            }
        }

        private void Slab(double x0, double x1, double y, double t, double bed)
        {
            // Slab top at y with concrete thickness t and a gravel bed below it; all values are
            // drawing millimetres.
            var ap = new[] { new P(x0, y), new P(x1, y), new P(x1, y - t), new P(x0, y - t) };
            s.Poly("ТР_Укрепление", ap, true); s.Hatch(HatchKind.Monolith, ap);
            var bd = new[] { new P(x0, y - t), new P(x1, y - t), new P(x1, y - t - bed), new P(x0, y - t - bed) };
            s.Poly("ТР_Земля", bd, true); s.Hatch(HatchKind.Gravel, bd);
        }

        /// <summary>Знак отметки: выноска с полкой, засечка и значение.</summary>
        private void Mark(P at, double z, bool right, bool down = false)
        {
            // The leader goes up (or down) 7 paper mm and then 13 paper mm right or left to the
            // shelf; two short ticks form the pointer at the marked spot, and the value is centred
            // above the shelf.
            double v = Pm(7) * (down ? -1 : 1), h = Pm(13) * (right ? 1 : -1), lt = Pm(1.5) * (down ? -1 : 1);
            var knee = new P(at.X, at.Y + v);
            s.Line("ТР_Размеры", at, knee, new P(at.X + h, at.Y + v));
            s.Line("ТР_Размеры", new P(at.X - Pm(1), at.Y + lt), at, new P(at.X + Pm(1), at.Y + lt));
            s.Text(new P(at.X + h / 2, at.Y + v + Pm(0.8)), Elev(z), TextAlign.Center, 2.5, 0, false, "ТР_Текст");
        }

        private void SlopeLabel(double xFoot, double zFoot, double xEdge, double zEdge, double m)
        {
            // Slopes under 0.3 m high get no label; the offset normal is turned upward and scaled
            // to 1.5 paper mm, and the ratio prints with a comma, e.g. 1.5 gives "1:1,5".
            if (Math.Abs(zEdge - zFoot) < 0.3) return;
            var a = new P(xFoot, Y(zFoot)); var b = new P(xEdge, Y(zEdge));
            var mid = (a + b) * .5;
            double ang = Math.Atan2(b.Y - a.Y, b.X - a.X) * 180 / Math.PI;
            if (ang > 90) ang -= 180;
            var nrm = new P(-(b.Y - a.Y), b.X - a.X);
            if (nrm.Y < 0) nrm *= -1;
            nrm *= Pm(1.5) / nrm.Length;
            s.Text(mid + nrm, "1:" + m.ToString("0.##", Ru), TextAlign.Center, 2.5, ang, false, "ТР_Текст");
        }

        // --------------------------------------------------------------
        // План трубы: звенья, порталы, насыпь под углом к оси, укрепление, размеры
        // --------------------------------------------------------------
        private double Plan()
        {
            // Plan view: strengthening zones, hidden links, cones and foundation, portals and
            // wings, skewed embankment edges and toes with slope strokes, riprap, link marks and a
            // dimension chain; returns the y of its lowest dimension line.
            double S = mid.Spacing;
            var sections = d.Segments.Where(g => g.Kind == SegmentKind.Section).ToList();
            // halfW is the widest half of anything in the plan (barrels, head spread plus 300 mm,
            // inlet zone or outlet riprap zone) and sets how far down the plan centre line goes.
            double halfW = (nb - 1) * S / 2 + R;
            if (head is not null)
                foreach (bool inlet in new[] { true, false })
                {
                    halfW = Math.Max(halfW, d.HeadSpread(inlet) / 2 + 300);
                    if (inp.Strengthening)
                        halfW = Math.Max(halfW, inlet ? ZoneHalf(true) : RiprapHalf());
                }
            // The plan centre line sits 96 paper mm below section row 3 plus halfW, so the top of
            // the plan clears the section's dimensions.
            double yc = DimY(3) - Pm(48) - Pm(48) - halfW;   // ниже трёх размерных линий
            P Q(double x, double lateral) => new(x, yc + lateral);

            // контур укрепления русла
            var plan = new Dictionary<bool, List<P>>();
            // Zones are stored under the inlet flag because the slope strokes later look them up
            // by side, and the inlet is the left side.
            if (head is not null && inp.Strengthening)
                foreach (bool inlet in new[] { true, false })
                {
                    var ap = PlanZone(inlet, yc);
                    plan[inlet] = ap;
                    var fill = new List<IEnumerable<P>> { ap };
                    fill.AddRange(PlanHeadOutlines(inlet, yc));
                    // Portal and wing outlines are passed as extra contours of the same hatch as
                    // the zone.
                    s.Poly("ТР_Укрепление", ap, true); s.Hatch(HatchKind.Apron, fill.ToArray());
                }

            for (int b = 0; b < nb; b++)
            {
                // Barrel axis offset, e.g. nb 2 and spacing 2000 give −1000 and +1000.
                double y = (b - (nb - 1) / 2d) * S;
                foreach (var seg in sections)
                    foreach (var (x0, x1, _) in Designer.LinkPositions(seg))
                        s.Poly("ТР_Невидимые", new[] { Q(x0, y - R), Q(x1, y - R), Q(x1, y + R), Q(x0, y + R) }, true);
                foreach (var seg in d.Segments.Where(g => g.Kind == SegmentKind.Cone))
                {
                    double x0 = seg.Inlet ? seg.X0 : seg.X1, x1 = seg.Inlet ? seg.X1 : seg.X0;
                    double ro = head!.Cone.OuterBig / 2, ri = head.Cone.OuterSmall / 2;
                    s.Poly("ТР_Невидимые", new[] { Q(x0, y - ro), Q(x1, y - ri), Q(x1, y + ri), Q(x0, y + ro) }, true);
                }
                s.Line("ТР_Оси", Q(d.XIn - Pm(6), y), Q(d.XOut + Pm(6), y));
            }
            if (mid.Foundation != FoundationType.Cushion)
                foreach (var seg in sections)
                {
                    // The foundation outline uses mid.Width for all barrels and is drawn hidden
                    // since it lies under the links.
                    double hw = mid.Width(nb) / 2;
                    s.Poly("ТР_Невидимые", new[] { Q(seg.X0, -hw), Q(seg.X1, -hw), Q(seg.X1, hw), Q(seg.X0, hw) }, true);
                }

            // порталы и крылья
            if (head is not null)
                foreach (bool inlet in new[] { true, false })
                {
                    foreach (var o in PlanHeadOutlines(inlet, yc))
                        s.Poly("ТР_Конструкция", o, true);
                    if (Wg(inlet))
                    {
                        int dir = inlet ? 1 : -1;
                        double front = inlet ? d.XIn : d.XOut;
                        double clear = d.HeadClear / 2, spread = head.WingSpread;
                        double end = front - dir * head.WingRun;                 // обрез крыла
                        // Wing labels are the first wing mark plus л or п; л goes to sgn > 0 at
                        // the inlet and sgn < 0 at the outlet.
                        foreach (int sgn in new[] { +1, -1 })
                            s.Text(Q(end - dir * Pm(2), sgn * (clear + spread + Pm(4))),
                                head.Wings[0] + (sgn > 0 == inlet ? "л" : "п"), inlet ? TextAlign.Right : TextAlign.Left, 2.5, 0, true, "ТР_Текст");
                        // Wing-end line and a stacked dimension: spread, clear opening, spread,
                        // then the total 8 paper mm further out.
                        s.Line("ТР_Земля", Q(end, -clear - spread), Q(end, clear + spread));
                        double xd = end - dir * Pm(14);
                        s.Dim(Q(end, -clear - spread), Q(end, -clear), new P(xd, yc), DimKind.Vertical);
                        s.Dim(Q(end, -clear), Q(end, clear), new P(xd, yc), DimKind.Vertical);
                        s.Dim(Q(end, clear), Q(end, clear + spread), new P(xd, yc), DimKind.Vertical);
                        s.Dim(Q(end, -clear - spread), Q(end, clear + spread), new P(xd - dir * Pm(8), yc), DimKind.Vertical);
                    }
                }

            // бровки и подошвы насыпи под углом к оси трубы
            double th = inp.SkewAngle * Math.PI / 180;
            // skew is the road direction; yMax stretches the road lines until they reach halfW +
            // 12 paper mm across the pipe axis (dividing by |sin|), so at 90° it is just that
            // distance.
            var skew = new P(Math.Cos(th), Math.Sin(th));
            double yMax = (halfW + Pm(12)) / Math.Abs(skew.Y);
            double yBig = yMax * 0.85;
            foreach (bool left in new[] { true, false })
            {
                double xe = left ? d.XEdgeL : d.XEdgeR;
                // The toe line is the embankment foot without a head, otherwise the wing end, or
                // the pipe end when there are no wings.
                double xf = head is null ? (left ? d.XFootL : d.XFootR) : (left ? d.XIn - Run(true) : d.XOut + Run(false));
                s.Line("ТР_Насыпь", Q(xe, 0) - skew * yBig, Q(xe, 0) + skew * yBig);
                s.Line("ТР_Невидимые", Q(xf, 0) - skew * yBig, Q(xf, 0) + skew * yBig);   // подошва насыпи — невидимая
                // Strokes run perpendicular to the road line from edge toward toe; drop is the
                // perpendicular distance between the edge and toe lines, |Δx × sin|.
                var normal = new P(skew.Y, -skew.X);
                if (normal.X * (xf - xe) < 0) normal *= -1;
                double drop = Math.Abs((xf - xe) * skew.Y);
                // штрихи откоса, не заходящие в зону укрепления
                plan.TryGetValue(left, out var apron);
                int di = 0;
                // Full and one-third-length strokes alternate every 2.5 paper mm, each clipped by
                // OutsidePolygon so none enters the apron zone; with no zone stored the strokes
                // stay whole.
                for (double t = -yBig + Pm(1.25); t <= yBig; t += Pm(2.5))
                {
                    var pe = Q(xe, 0) + skew * t;
                    var end = pe + normal * (di % 2 == 0 ? drop : drop / 3);
                    foreach (var (a, b) in OutsidePolygon(pe, end, apron))
                        s.Line("ТР_Вид", a, b);
                    di++;
                }
            }
            s.Text(Q(d.XEdgeL, 0) + skew * yBig + new P(Pm(1.5), 0), "Бровка", TextAlign.Left, 2.5, 0, false, "ТР_Текст");

            if (head is not null && inp.Strengthening)
            {
                PlanRiprap(yc);
                // Inlet apron dimensions at its outer end: the zone width and the apron length up
                // to the wing end.
                double x = d.XIn - Run(true) - inp.InletApron * 1000, hh = ZoneHalf(true);
                Leader(Q(x + Pm(4), -hh + Pm(4)), new P(x - Pm(2), yc - hh - Pm(5)), "Укрепление монолитным бетоном B20");
                s.Dim(Q(x, -hh), Q(x, hh), new P(x - Pm(8), yc), DimKind.Vertical);
                s.Dim(Q(x, hh), Q(d.XIn - Run(true), hh), new P(x, yc + hh + Pm(6)), DimKind.Horizontal);
            }
            s.Line("ТР_Оси", Q(0, 0) - skew * yMax, Q(0, 0) + skew * yMax);
            s.Text(Q(0, 0) + skew * yMax + new P(Pm(1.5), 0), "Ось дороги", TextAlign.Left, 2.5, 0, false, "ТР_Текст");
            // The skew angle is written only when it differs from 90°.
            if (Math.Abs(inp.SkewAngle - 90) > 1e-6)
                s.Text(Q(Pm(3), Pm(3)), inp.SkewAngle.ToString("0.#", Ru) + "°", TextAlign.Left, 2.5, 0, false, "ТР_Текст");

            // марки звеньев
            double edge = (nb - 1) * S / 2 + R;
            // Link marks: the first link gets a leader above, the last one too when first start to
            // last end exceeds 60 paper mm, and each other link length not yet labelled gets one
            // leader below at its first link.
            if (sections.Count > 0)
            {
                var links = sections.SelectMany(Designer.LinkPositions).ToList();
                var first = links[0];
                var last = links[links.Count - 1];
                var drawn = new HashSet<int> { first.Length };
                Leader(Q(first.X0 + 400, edge), new P(first.X0 + 400 + Pm(6), yc + halfW + Pm(8)), d.Link.MarkFor(first.Length));
                if (last.X1 - first.X0 > Pm(60))
                {
                    Leader(Q(last.X1 - 400, edge), new P(last.X1 - 400 - Pm(6), yc + halfW + Pm(8)), d.Link.MarkFor(last.Length));
                    drawn.Add(last.Length);
                }
                foreach (var (x0, x1, n) in links)
                    if (drawn.Add(n))
                    {
                        double xm = (x0 + x1) / 2;
                        Leader(Q(xm, -edge), new P(xm + (xm < 0 ? Pm(6) : -Pm(6)), yc - edge - Pm(8)), d.Link.MarkFor(n));
                    }
            }
            if (head is not null)
                foreach (bool inlet in new[] { true, false })
                {
                    int dir = inlet ? 1 : -1;
                    double front = inlet ? d.XIn : d.XOut;
                    if (cone)
                    {
                        var coneSeg = d.Segments.First(g => g.Kind == SegmentKind.Cone && g.Inlet == inlet);
                        Leader(Q((coneSeg.X0 + coneSeg.X1) / 2, edge), new P((inlet ? coneSeg.X0 : coneSeg.X1) - dir * Pm(4), yc + halfW + Pm(14)), head.Cone.Mark);
                    }
                    // Portal mark; a portal-only twin head is labelled with the left and right
                    // portal marks.
                    Leader(Q(front + dir * 150, head.PortalWidth(nb) / 2), new P(front - dir * Pm(10), yc + halfW + Pm(20)),
                        head.PortalOnly && nb == 2 ? "СТК3л, СТК3п" : head.Portal);
                }

            // размерная цепочка под трубой — стыки звеньев, торцы и оголовки
            double r1 = yc - halfW - Pm(10);
            // Same chain as in the section; its overall dimension goes 8 paper mm lower, and that
            // line's y is returned.
            var xs = new List<double>();
            if (Wg(true)) xs.Add(d.XIn - head!.WingRun);
            xs.Add(d.XIn);
            foreach (var g in sections) { xs.Add(g.X0); xs.Add(g.X1); }
            foreach (var g in d.Segments.Where(g => g.Kind == SegmentKind.Cone)) xs.Add(g.Inlet ? g.X1 : g.X0);
            xs.Add(d.XOut);
            if (Wg(false)) xs.Add(d.XOut + head!.WingRun);
            xs = xs.Distinct().OrderBy(v => v).ToList();
            for (int i = 0; i + 1 < xs.Count; i++)
                s.Dim(new P(xs[i], r1 + Pm(4)), new P(xs[i + 1], r1 + Pm(4)), new P(0, r1), DimKind.Horizontal);
            s.Dim(new P(xs.First(), r1), new P(xs.Last(), r1), new P(0, r1 - Pm(8)), DimKind.Horizontal);

            s.Text(new P(0, yc + halfW + Pm(30)), "План", TextAlign.Center, 5, 0, false, "ТР_Текст");
            return r1 - Pm(8);
        }

        /// <summary>Полуширина зоны укрепления, мм.</summary>
        private double ZoneHalf(bool inlet) => d.StrengtheningHalfWidth(inlet);

        /// <summary>Полуширина зоны рисбермы с откосами, мм.</summary>
        private double RiprapHalf() => ZoneHalf(false) + 1.5 * inp.RiprapDepth * 1000;   // откос 1:1,5

        /// <summary>Контур укрепления у оголовка в плане.</summary>
        private List<P> PlanZone(bool inlet, double yc)
        {
            // b points from the head out into the channel.
            int dir = inlet ? 1 : -1, b = -dir;     // b — направление от оголовка в русло
            double wHalf = head!.PortalWidth(nb) / 2;
            // Zone half widths beside the portal lie 1000 and 1250 mm beyond its half width, the
            // same steps Facade uses as tw2 and tw1.
            double fh = wHalf + 1000, fh1 = wHalf + 1250;
            double hh = ZoneHalf(inlet);
            double front = inlet ? d.XIn : d.XOut;
            double endI = front - dir * Run(inlet);
            // The zone starts at the embankment toe, or at the open berm's end, but no closer than
            // 300 mm behind the head wall.
            double xBerm = inlet ? d.XFootL : d.XFootR;
            var openBerm = OpenBerm(inlet);
            if (openBerm is not null) xBerm = openBerm.Value.p2.X;
            if ((xBerm - (front + dir * headThk)) * dir < 300) xBerm = front + dir * (headThk + 300);
            double aL = (inlet ? inp.InletApron : inp.OutletApron) * 1000;
            double xAp = endI + b * aL;
            // Upper half of the outline: from the berm end to the face, out to the wider step, to
            // the wing end at zone half width, then along the apron.
            var poly = new List<P>
            {
                new(xBerm, yc + fh), new(front, yc + fh), new(front, yc + fh1), new(endI, yc + hh),
            };
            if (inlet)
            {
                poly.Add(new P(xAp, yc + hh));
            }
            else
            {
                // расширение к рисберме и её откос
                double run = 1.5 * inp.RiprapDepth * 1000;
                // Outlet: over the last 1.5 × riprap depth of apron the zone widens one-for-one
                // and then runs out over the riprap slope; e.g. zone half 3000, apron 5000 and
                // depth 1000 start the flare 1500 short of the apron end, reach 4500 there and end
                // 1500 beyond. A shorter apron starts the flare at the wing end.
                double kStart = Math.Abs(xAp - endI) > run ? xAp - b * run : endI;
                if (Math.Abs(kStart - endI) > 1) poly.Add(new P(kStart, yc + hh));
                double wide = hh + Math.Abs(xAp - kStart);
                poly.Add(new P(xAp, yc + wide));
                poly.Add(new P(xAp + b * run, yc + wide));
            }
            var outline = new List<P>(poly);
            // The lower half mirrors the upper points about yc in reverse order, which closes the
            // outline.
            for (int k = poly.Count - 1; k >= 0; k--) outline.Add(new P(poly[k].X, 2 * yc - poly[k].Y));
            return outline;
        }

        /// <summary>Контуры портала и крыльев в плане.</summary>
        private IEnumerable<List<P>> PlanHeadOutlines(bool inlet, double yc)
        {
            // The portal is a rectangle 300 mm deep behind the face, across the portal width.
            int dir = inlet ? 1 : -1;
            double front = inlet ? d.XIn : d.XOut;
            double hw = head!.PortalWidth(nb) / 2;
            yield return new() { new(front, yc - hw), new(front + dir * 300, yc - hw), new(front + dir * 300, yc + hw), new(front, yc + hw) };
            if (!Wg(inlet)) yield break;
            double clear = d.HeadClear / 2, spread = head.WingSpread;
            double end = front - dir * head.WingRun;
            foreach (int sgn in new[] { +1, -1 })
            {
                // Each wing is a 300 mm strip from the clear opening at the face to clear + spread
                // at the wing end, thickened outward because the normal is turned to carry the
                // wing's sign.
                var p1 = new P(front, yc + sgn * clear);
                var p2 = new P(end, yc + sgn * (clear + spread));
                var v = p2 - p1;
                var n = new P(-v.Y, v.X) * (1 / v.Length);
                if (n.Y * sgn < 0) n *= -1;
                yield return new() { p1, p2, p2 + n * 300, p1 + n * 300 };
            }
        }

        /// <summary>Рисберма в плане с откосами и размерами.</summary>
        private void PlanRiprap(double yc)
        {
            // Along x: x0 is the apron end, kh the end of the 1:1.5 descent, camen the end of the
            // stone bottom, and mons the top of the far slope at 1.5 × (depth + tm), the same rise
            // as RiprapProfile.
            double tA = inp.OutletApronThickness * 1000, bedT = inp.ApronBedding * 1000, tm = tA + bedT;
            double dep = inp.RiprapDepth * 1000, len = inp.RiprapLength * 1000, descent = 1.5 * dep;
            // hw is the stone half width; h2 adds the 1:1.5 side slopes.
            double hw = ZoneHalf(false), h2 = RiprapHalf();
            double x0 = d.XOut + Run(false) + inp.OutletApron * 1000;   // конец укрепления за оголовком
            double kh = x0 + descent;
            double camen = kh + len;
            double mons = camen + 1.5 * (dep + tm);
            s.Poly("ТР_Укрепление", new[] { new P(kh, yc - h2), new P(mons, yc - h2), new P(mons, yc + h2), new P(kh, yc + h2) }, false);
            var rish = new[] { new P(kh, yc - hw), new P(camen, yc - hw), new P(camen, yc + hw), new P(kh, yc + hw) };
            s.Poly("ТР_Укрепление", rish, true); s.Hatch(HatchKind.Stone, rish);
            foreach (int sgn in new[] { +1, -1 })
                s.Line("ТР_Вид", new P(camen, yc + sgn * hw), new P(mons, yc + sgn * h2));
            // Side slopes get alternating full and one-third strokes along x; the end slope gets
            // strokes along y whose inner end follows the diagonal corner lines from (camen, ±hw)
            // to (mons, ±h2).
            double step = Pm(2.5);                                      // штрихи откосов
            int k = 0;
            for (double x = kh + step / 2; x < camen; x += step, k++)
                foreach (int sgn in new[] { +1, -1 })
                    s.Line("ТР_Вид", new P(x, yc + sgn * h2), new P(x, yc + sgn * (k % 2 == 0 ? hw : h2 - (h2 - hw) / 3)));
            k = 0;
            for (double z = -h2 + step / 2; z < h2; z += step, k++)
            {
                double az = Math.Abs(z);
                double xs = az <= hw ? camen : camen + (az - hw) / (h2 - hw) * (mons - camen);
                double x1 = k % 2 == 0 ? xs : mons - (mons - xs) / 3;
                if (mons - x1 > 1) s.Line("ТР_Вид", new P(mons, yc + z), new P(x1, yc + z));
            }
            s.Text(new P((kh + camen) / 2, yc + hw + Pm(2)), "Рисберма", TextAlign.Center, 2.5, 0, false, "ТР_Текст");

            // Chain above the riprap: apron, descent, stone bottom and far slope, plus widths at
            // the end and at the descent end.
            double xr = d.XOut + Run(false), ny = yc + h2 + Pm(6);
            s.Dim(new P(xr, yc + hw), new P(x0, yc + hw), new P(xr, ny), DimKind.Horizontal);
            s.Dim(new P(x0, yc + h2), new P(kh, yc + h2), new P(xr, ny), DimKind.Horizontal);
            s.Dim(new P(kh, yc + h2), new P(camen, yc + h2), new P(xr, ny), DimKind.Horizontal);
            s.Dim(new P(camen, yc + h2), new P(mons, yc + h2), new P(xr, ny), DimKind.Horizontal);
            s.Dim(new P(mons, yc - h2), new P(mons, yc + h2), new P(mons + Pm(8), yc), DimKind.Vertical);
            s.Dim(new P(kh + Pm(4), yc - hw), new P(kh + Pm(4), yc + hw), new P(kh + Pm(4), yc), DimKind.Vertical);
        }

        /// <summary>Части отрезка a–b, лежащие вне многоугольника.</summary>
        private static IEnumerable<(P, P)> OutsidePolygon(P a, P b, List<P> poly)
        {
            // A null or degenerate polygon leaves the segment whole; the local d hides the design
            // field here.
            if (poly is null || poly.Count < 3) { yield return (a, b); yield break; }
            // ts collects segment parameters where it crosses polygon edges (t strictly inside, u
            // on the edge), skipping parallel edges; after sorting, each piece is kept when its
            // midpoint is outside.
            var ts = new List<double> { 0, 1 };
            var d = b - a;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            {
                var e = poly[i] - poly[j];
                double den = d.X * e.Y - d.Y * e.X;
                if (Math.Abs(den) < 1e-12) continue;
                double t = ((poly[j].X - a.X) * e.Y - (poly[j].Y - a.Y) * e.X) / den;
                double u = ((poly[j].X - a.X) * d.Y - (poly[j].Y - a.Y) * d.X) / den;
                if (t > 0 && t < 1 && u >= 0 && u <= 1) ts.Add(t);
            }
            ts.Sort();
            for (int i = 0; i + 1 < ts.Count; i++)
            {
                if (ts[i + 1] - ts[i] < 1e-9) continue;
                var m = a + d * ((ts[i] + ts[i + 1]) / 2);
                if (Inside(poly, m)) continue;
                yield return (a + d * ts[i], a + d * ts[i + 1]);
            }
        }

        /// <summary>Попадает ли точка в многоугольник (правило чётности).</summary>
        private static bool Inside(List<P> poly, P p)
        {
            // Even-odd test with a ray toward +x: an edge counts when it straddles p.Y and crosses
            // right of p; the straddle test excludes horizontal edges, so the division cannot hit
            // zero.
            bool res = false;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
                if (poly[i].Y > p.Y != poly[j].Y > p.Y
                    && p.X < (poly[j].X - poly[i].X) * (p.Y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X)
                    res = !res;
            return res;
        }

        /// <summary>
        /// Whether this end has wings, as the design decides.
        /// </summary>
        private bool Wg(bool inlet) => d.Wings(inlet);

        /// <summary>
        /// Wing run counts toward extents only with wings, and head is dereferenced only then.
        /// </summary>
        private double Run(bool inlet) => Wg(inlet) ? head!.WingRun : 0;

        /// <summary>Выноска с однострочной надписью над полкой.</summary>
        private void Leader(P at, P textAt, string text)
        {
            // The shelf is 1.65 paper mm per character plus 2 mm and extends away from the point,
            // leftward when the text anchor is left of it.
            double shelf = Pm(2.2) * text.Length * 0.75 + Pm(2);
            bool toLeft = textAt.X < at.X;
            s.Line("ТР_Размеры", at, textAt, new P(textAt.X + (toLeft ? -shelf : shelf), textAt.Y));
            s.Text(new P(textAt.X + (toLeft ? -shelf : shelf) / 2, textAt.Y + Pm(0.8)), text, TextAlign.Center, 2.5, 0, false, "ТР_Текст");
        }

        // --------------------------------------------------------------
        // Поперечный разрез 2-2: звенья, фундамент, подготовка
        // --------------------------------------------------------------
        private double Cross(double left)
        {
            // Cross section 2-2 has its own frame: x around cx, y 0 at the invert, barrel centres
            // at D / 2, embankment not shown; the method returns its right edge.
            double S = mid.Spacing, hw = mid.Width(nb) / 2;
            double bedW = hw + mid.CushionHeight;
            // Half frame width covers the wider of the bedding and the barrels, plus 22 paper mm.
            double halfW = Math.Max(bedW, (nb - 1) * S / 2 + R) + Pm(22);
            double cx = left + halfW, cy = D / 2;
            var ctrs = Enumerable.Range(0, nb).Select(b => new P(cx + (b - (nb - 1) / 2d) * S, cy)).ToList();

            double f1, f0, fNeg;
            switch (mid.Foundation)
            {
                // Cushion: sand-gravel from −wall − 300 up by CushionHeight, its sides widening by
                // that same height (1:1), with seats cut for the barrels.
                case FoundationType.Cushion:
                    f0 = -wall - 300; fNeg = f0 + mid.CushionHeight; f1 = f0 + mid.Depth;
                    double pl = mid.CushionHeight;
                    var cup = new List<P> { new(cx - hw, f0), new(cx + hw, f0), new(cx + hw + pl, fNeg) };
                    cup.AddRange(TopWithSeats(ctrs, R, fNeg, cx + hw + pl, cx - hw - pl));
                    s.Poly("ТР_Земля", cup, true); s.Hatch(HatchKind.SandGravel, cup);
                    Leader(new P(cx - hw, f0 + pl / 2), new P(cx - hw - pl - Pm(6), f0 - Pm(6)), "Гравийно-песчаная смесь");
                    break;
                case FoundationType.Type1:
                    // Type 1: one precast block per barrel from the catalog entry for this lekal
                    // plus ".201"; its top sits 0.293 × R above the level 20 mm below the wall
                    // bottom, and seats of radius R + 20 leave a 20 mm gap round the link.
                    var bl = Catalog.Blocks[mid.Lekal + ".201"];
                    double fOff = .293 * R;
                    fNeg = -wall - 20 + fOff;
                    f0 = fNeg - bl.B;
                    f1 = f0 + mid.Depth;
                    foreach (var c in ctrs)                        // лекальный блок под каждое очко
                    {
                        var stp = new List<P> { new(c.X - bl.A / 2, f0), new(c.X + bl.A / 2, f0), new(c.X + bl.A / 2, fNeg) };
                        stp.AddRange(TopWithSeats(new() { c }, R + 20, fNeg, c.X + bl.A / 2, c.X - bl.A / 2));
                        s.Poly("ТР_Конструкция", stp, true); s.Hatch(HatchKind.Precast, stp);
                    }
                    // Block marks come from the distinct lekal values of section segments; with
                    // two, the second is shown by its suffix from the first '.', e.g. "A.1" and
                    // "A.2" give "A.1 (.2)", and a third is not shown.
                    var lk = d.Segments.Where(g => g.Kind == SegmentKind.Section)
                        .Select(g => g.Lekal).Distinct().OrderBy(m => m).ToList();
                    string mark = lk.Count == 1 ? lk[0] : lk[0] + " (" + lk[1].Substring(lk[1].IndexOf('.')) + ")";
                    Leader(new P(ctrs[0].X - bl.A / 2 + 100, f0 + bl.B / 3), new P(cx - hw - Pm(8), f0 - Pm(10)), mark);
                    break;
                default:
                    // Default (type 3): monolithic concrete from −wall − 320 up by MonolithHeight,
                    // with 250 × 180 chamfers at the top corners and seats of radius R + 20.
                    double hm = mid.MonolithHeight;
                    f0 = -wall - 20 - 300;
                    fNeg = f0 + hm; f1 = f0 + mid.Depth;
                    var bt = new List<P> { new(cx - hw, f0), new(cx + hw, f0), new(cx + hw, fNeg - 180), new(cx + hw - 250, fNeg) };
                    bt.AddRange(TopWithSeats(ctrs, R + 20, fNeg, cx + hw - 250, cx - hw + 250));
                    bt.Add(new P(cx - hw, fNeg - 180));
                    s.Poly("ТР_Конструкция", bt, true); s.Hatch(HatchKind.Monolith, bt);
                    Leader(new P(cx - hw + 150, f0 + 150), new P(cx - hw - Pm(8), f0 - Pm(10)), "Бетон B20");
                    break;
            }

            // Non-cushion foundations sit on 100 mm of crushed stone or gravel, 100 mm wider on
            // each side.
            if (mid.Foundation != FoundationType.Cushion)
            {
                var prep = new[] { new P(cx - hw - 100, f0 - 100), new P(cx + hw + 100, f0 - 100), new P(cx + hw + 100, f0), new P(cx - hw - 100, f0) };
                s.Poly("ТР_Земля", prep, true); s.Hatch(HatchKind.Gravel, prep);
                Leader(new P(cx + hw, f0 - 50), new P(cx + hw + Pm(8), f0 - Pm(10)), "Подготовка из щебня или гравия");

                // Twin barrels: concrete fills between them from the foundation top to 30 mm below
                // the crowns, bounded by arcs of each outer circle; a1 is where the foundation top
                // meets the circle, clamped so Asin stays defined.
                if (nb == 2)     // бетон в пазухе между очками
                {
                    double a1 = Math.Asin(Math.Max(-1, Math.Min(1, (fNeg - cy) / R)));
                    double a2 = Math.Asin((R - 30) / R);
                    var arc = Sheet.ArcPoints(ctrs[0], R, a1, a2, 24);
                    arc.AddRange(Sheet.ArcPoints(ctrs[1], R, Math.PI - a2, Math.PI - a1, 24));
                    s.Poly("ТР_Конструкция", arc, true); s.Hatch(HatchKind.Monolith, arc);
                }
            }
            foreach (var c in ctrs)
            {
                // Each barrel gets its outer and inner circles with the ring between them hatched,
                // and the inner diameter written at the centre.
                s.Circle("ТР_Конструкция", c, R); s.Circle("ТР_Конструкция", c, D / 2);
                s.Hatch(HatchKind.Precast, Sheet.CirclePoints(c, R, 64), Sheet.CirclePoints(c, D / 2, 64));
                s.Text(c, "Ø" + D.ToString("0"), TextAlign.Center, 2.5, 0, true, "ТР_Текст");
            }

            // The ground line at base level f1 runs on both sides, stopping at the cushion's outer
            // edge or at the foundation width.
            double bsW = mid.Foundation == FoundationType.Cushion ? hw + mid.CushionHeight : hw;
            s.Line("ТР_Земля", new P(cx - halfW + Pm(6), f1), new P(cx - bsW, f1));
            s.Line("ТР_Земля", new P(cx + bsW, f1), new P(cx + halfW - Pm(6), f1));
            Leader(new P(ctrs[nb - 1].X + R * .7, cy + R * .7), new P(cx + (nb - 1) * S / 2 + R + Pm(5), cy + R + Pm(8)), "Обмазочная гидроизоляция");

            // ширина фундамента, расстояние между осями, глубина заложения и наружный диаметр
            s.Dim(new P(cx - hw, f0), new P(cx + hw, f0), new P(cx, f0 - Pm(18)), DimKind.Horizontal);
            if (nb == 2) s.Dim(ctrs[0], ctrs[1], new P(cx, cy + R + Pm(8)), DimKind.Horizontal);
            double xd = cx - bsW - Pm(14);
            s.Dim(new P(cx - hw, f0), new P(cx - hw, f1), new P(xd, 0), DimKind.Vertical);
            // The outer diameter dimension is labelled 2R explicitly.
            s.Dim(new P(ctrs[0].X - R, cy - R), new P(ctrs[0].X - R, cy + R), new P(xd - Pm(8), 0), DimKind.Vertical, (2 * R).ToString("0"));
            s.Text(new P(cx, cy + R + Pm(26)), "2-2", TextAlign.Center, 5, 0, false, "ТР_Текст");
            s.Text(new P(cx, cy + R + Pm(21)), "(насыпь не показана)", TextAlign.Center, 3, 0, false, "ТР_Текст");
            return cx + halfW;
        }

        /// <summary>Верх основания с вырезами под круги звеньев.</summary>
        private static List<P> TopWithSeats(List<P> centers, double r, double y, double xFrom, double xTo)
        {
            // The top line runs from xFrom to xTo, right to left (centres taken by descending x);
            // each circle the line cuts adds an arc from the right crossing down round the bottom
            // to the left crossing.
            var pts = new List<P> { new(xFrom, y) };
            foreach (var c in centers.OrderByDescending(p => p.X))
            {
                double dy = y - c.Y;
                if (Math.Abs(dy) >= r) continue;
                double dx = Math.Sqrt(r * r - dy * dy);
                // a1 is the right crossing and a2 the left; a positive a2 is moved by −2π so the
                // arc sweeps clockwise through the bottom: a line R/2 above the centre gives 30°
                // to −210°, one R/2 below gives −30° to −150°. Circles the line misses are
                // skipped.
                double a1 = Math.Atan2(dy, dx), a2 = Math.Atan2(dy, -dx);
                if (a2 > 0) a2 -= 2 * Math.PI;
                pts.AddRange(Sheet.ArcPoints(c, r, a1, a2, 20));
            }
            pts.Add(new P(xTo, y));
            return pts;
        }

        /// <summary>
        /// Draws the front view of one head centred in a frame 2 × half wide and returns its right
        /// edge plus 14 paper mm; with no head it returns left so the next view starts there.
        /// </summary>
        private double Facade(double left, bool inlet)
        {
            if (head is null) return left;
            bool wings = Wg(inlet), openHead = d.OpenHead(inlet);
            // pw is the portal half width, c2 the half clear opening between the wings (the portal
            // half width without wings), and outer the wing's outside edge including its 300 mm
            // thickness.
            double cH = head.PortalTop, S = mid.Spacing, clear = head.PortalWidth(nb) / 2;
            double pw = clear;                                                // половина ширины портала
            double topY = head.PortalTop, c = head.Below;
            double c2 = wings ? d.HeadClear / 2 : clear;
            double spread = wings ? head.WingSpread : 0;
            double outer = wings ? c2 + spread + 300 : clear;
            double zFront = inlet ? inp.InletElevation : inp.OutletElevation;
            double zEdge = inlet ? inp.LeftEdgeElevation : inp.RightEdgeElevation;
            // Embankment edge height above this face's invert, raised to at least 600 mm over
            // portal top so the fill strokes have room.
            double eh = Math.Max((zEdge - zFront) * 1000, topY + 600);
            bool apron = inp.Strengthening;
            double rise = 250;
            // bw is the lining half width at ground level: an open head slopes 1:1 from portal top
            // down to pw + portal top, a closed one reaches 1000 mm past the wings.
            double bw = openHead ? pw + cH : outer + 1000;
            double tw1 = pw + 1250, tw2 = pw + 1000;
            double hw = apron ? bw : outer;
            double gap = Pm(28), half = hw + gap, xCp = left + half;
            P F(double u, double v) => new(xCp + u, v);
            // Top of whatever the fill strokes must stop at, by distance from the centre: the
            // open-head slope, the stepped lining (250 mm higher within tw2, portal top out to
            // tw1, then falling linearly to 0 at bw), or the portal and sloping wing tops.
            double ObstacleTop(double u)
            {
                double a = Math.Abs(u);
                if (apron && openHead)
                    return a <= pw ? topY : a <= bw ? cH - (a - pw) : 0;
                if (apron)
                    return a <= tw2 ? topY + rise : a <= tw1 ? topY : a <= bw ? topY * (bw - a) / (bw - tw1) : 0;
                return a <= pw ? topY : wings && a <= c2 + 300 ? head.WingTop
                    : wings && a <= outer ? 200 + (head.WingTop - 200) * (outer - a) / (outer - c2 - 300) : 0;
            }
            // Embankment edge line across the frame at height eh.
            s.Line("ТР_Насыпь", F(-half, eh), F(half, eh));

            // штрихи насыпи над оголовком
            double rowPitch = Pm(4);
            // Strokes 4 paper mm apart are centred in the frame; even ones run from 3 paper mm
            // above the obstacle up to the edge line, odd ones are 3 paper mm ticks under it, and
            // any shorter than 1 paper mm is skipped.
            int nRow = (int)Math.Floor(2 * half / rowPitch);
            for (int k = 0; k <= nRow; k++)
            {
                double u = -half + (2 * half - nRow * rowPitch) / 2 + k * rowPitch;
                double v2 = k % 2 == 0 ? Math.Max(ObstacleTop(u), 0) + Pm(3) : eh - Pm(3);
                if (v2 < eh - Pm(1))
                    s.Line("ТР_Насыпь", F(u, eh), F(u, v2));
            }
            // Ground line outside the base on both sides, with tick groups under it.
            s.Line("ТР_Конструкция", F(-half, 0), F(-hw, 0));
            s.Line("ТР_Конструкция", F(hw, 0), F(half, 0));
            foreach (int sgn in new[] { 1, -1 })                        // штрихи грунта по сторонам
                for (double u = hw + Pm(2); u + Pm(4) < half; u += Pm(8))
                    for (int j = 0; j < 3; j++)
                    {
                        double o = sgn * (u + j * Pm(1.2));
                        s.Line("ТР_Земля", F(o + Pm(2), 0), F(o - Pm(1), -Pm(3)));
                    }
            // Base under the whole front: 200 mm of monolith over 150 mm of sand-gravel.
            double baseH = 200, pad = 150;
            var cushion = new[] { F(-hw, 0), F(hw, 0), F(hw, -baseH), F(-hw, -baseH) };
            s.Poly("ТР_Конструкция", cushion, true); s.Hatch(HatchKind.Monolith, cushion);
            var backfill = new[] { F(-hw, -baseH), F(hw, -baseH), F(hw, -baseH - pad), F(-hw, -baseH - pad) };
            s.Poly("ТР_Земля", backfill, true); s.Hatch(HatchKind.SandGravel, backfill);
            if (apron)
            {
                foreach (int sgn in new[] { +1, -1 })
                {
                    var seg = new List<P>();
                    // Lining outline on each side: up from bw at ground to the tw1 step or the
                    // open-head portal top, then down along the wings, or the portal side, to
                    // ground.
                    if (!openHead)
                    {
                        seg.Add(F(sgn * bw, 0)); seg.Add(F(sgn * tw1, topY)); seg.Add(F(sgn * pw, topY));
                    }
                    else
                    {
                        seg.Add(F(sgn * bw, 0)); seg.Add(F(sgn * pw, cH));
                    }
                    if (wings)
                    {
                        seg.Add(F(sgn * pw, head.WingTop));
                        if (c2 + 300 > pw) seg.Add(F(sgn * (c2 + 300), head.WingTop));
                        seg.Add(F(sgn * outer, 200)); seg.Add(F(sgn * outer, 0));
                    }
                    else seg.Add(F(sgn * pw, 0));
                    s.Poly("ТР_Укрепление", seg, true); s.Hatch(HatchKind.Apron, seg);
                }
                if (!openHead)
                {
                    // Closed head: a raised 250 mm cap on the lining between ±tw2, chamfered 50 mm
                    // at the top.
                    var prep = new[] { F(-tw2, topY), F(tw2, topY), F(tw2 - 50, topY + rise), F(-tw2 + 50, topY + rise) };
                    s.Poly("ТР_Укрепление", prep, true); s.Hatch(HatchKind.Apron, prep);
                    s.Dim(F(-tw2 + 50, topY + rise), F(tw2 - 50, topY + rise), F(0, topY + rise + Pm(7)), DimKind.Horizontal);
                }
                else s.Dim(F(-bw, 0), F(bw, 0), F(0, cH + Pm(7)), DimKind.Horizontal);
                foreach (int sgn in new[] { +1, -1 })
                    s.Poly("ТР_Невидимые", new[] { F(sgn * bw, -baseH - pad), F(sgn * bw, -500), F(sgn * outer, -500) }, false);
            }
            double yW = wings ? head.WingTop : 0;
            // The portal rectangle starts at wing top with wings, since the wings cover it below,
            // and at the invert without.
            s.Rect("ТР_Конструкция", xCp - clear, yW, xCp + clear, topY);
            if (wings)
            {
                s.Line("ТР_Конструкция", F(-c2, 0), F(-c2, head.WingTop));
                s.Line("ТР_Конструкция", F(c2, 0), F(c2, head.WingTop));
                s.Line("ТР_Конструкция", F(-clear, topY - 350), F(clear, topY - 350));
                if (nb == 2) s.Line("ТР_Конструкция", F(0, head.WingTop), F(0, topY));       // шов между портальными стенками
            }
            else if (cone)
            {
                s.Line("ТР_Конструкция", F(-clear, topY - 350), F(clear, topY - 350));
                if (nb == 2) s.Line("ТР_Конструкция", F(0, 0), F(0, topY));
            }
            for (int b = 0; b < nb; b++)
            {
                double y = (b - (nb - 1) / 2d) * S;
                // Circles stand on the invert with centre at their radius; a cone head shows the
                // big and inner circles, a plain head the inner one with the link's outer circle
                // hidden, centred at D / 2.
                double ro = cone ? head.Cone.DBig / 2 : D / 2;
                s.Circle("ТР_Конструкция", F(y, ro), ro);
                if (cone) s.Circle("ТР_Конструкция", F(y, D / 2), D / 2);
                else s.Circle("ТР_Невидимые", F(y, D / 2), R);             // наружный контур звена — невидимой линией
                s.Line("ТР_Оси", F(y - ro - Pm(2), ro), F(y + ro + Pm(2), ro));
                s.Line("ТР_Оси", F(y, -Pm(1)), F(y, 2 * ro + Pm(2)));
            }
            if (wings)
                foreach (int sgn in new[] { +1, -1 })
                {
                    // Each wing in front view: top from c2 out 300 mm at WingTop, then sloping to
                    // 200 mm at the outer edge, down to ground and back to the wing foot line at
                    // 200 mm.
                    s.Poly("ТР_Конструкция", new[] {
                        F(sgn * c2, head.WingTop), F(sgn * (c2 + 300), head.WingTop), F(sgn * outer, 200),
                        F(sgn * outer, 0), F(sgn * (c2 + spread), 0), F(sgn * (c2 + spread), 200) }, true);
                    s.Line("ТР_Конструкция", F(sgn * (c2 + spread), 200), F(sgn * outer, 200));
                }
            // Hidden foundations: under each wing down to the head foundation level c, and under
            // the whole width down to c + 100 with the pad.
            double hidden = -baseH - pad, wOut = wings ? c2 + spread : clear;
            if (wings)
                foreach (int sgn in new[] { +1, -1 })
                    s.Poly("ТР_Невидимые", new[] { F(sgn * outer, hidden), F(sgn * outer, -c), F(sgn * c2, -c), F(sgn * c2, hidden) }, false);
            s.Poly("ТР_Невидимые", new[] { F(-wOut, hidden), F(-wOut, -c - 100), F(wOut, -c - 100), F(wOut, hidden) }, false);
            // The portal width dimension goes above the cap when the lining is drawn.
            s.Dim(F(-pw, topY), F(pw, topY), F(0, topY + rise + Pm(apron ? 15 : 7)), DimKind.Horizontal);
            s.Dim(F(-wOut, -c - 100), F(wOut, -c - 100), F(0, -c - 100 - Pm(8)), DimKind.Horizontal);
            double xd = hw + Pm(10);
            s.Dim(F(hw, 0), F(hw, topY), F(xd, 0), DimKind.Vertical);
            s.Dim(F(hw, -c), F(hw, 0), F(xd, 0), DimKind.Vertical);
            Mark(F(half - Pm(16), eh), zEdge, true);
            // The portal-top mark sits at the lining step for a closed lined head, otherwise at
            // the portal edge.
            Mark(F(apron && !openHead ? -tw1 : -pw, topY), zFront + topY / 1000, false);
            if (apron && !openHead)
                Leader(F((bw + tw1) / 2, topY / 2), F(bw + Pm(3), topY / 2 + Pm(9)), "Укрепление бетоном B20");
            if (apron && openHead)
                Leader(F(pw + cH * .35, cH * .3), F(bw + Pm(3), cH * .3 + Pm(9)), "Укрепление бетоном B20");
            s.Text(new P(xCp, eh + Pm(14)), inlet ? "Б-Б. Фасад входного оголовка" : "В-В. Фасад выходного оголовка",
                TextAlign.Center, 5, 0, false, "ТР_Текст");
            return xCp + half + Pm(14);
        }

        // --------------------------------------------------------------
        // Спецификации и ведомости объёмов
        // --------------------------------------------------------------
        private double Tables(double x, double yTop)
        {
            // Three tables stack downward 14 paper mm apart; each Table returns its bottom, and
            // the last one's bottom is returned.
            double y = yTop;
            y = Table(x, y, "Спецификация блоков на трубу", new[] { 28d, 34, 44, 12, 20 },
                new[] { "Марка", "Обозначение", "Наименование", "Кол.", "Масса ед., т" },
                d.Spec.Select(i => new[] { i.Mark, Catalog.Document, i.Name, i.Count.ToString(), Fmt(i.Mass, "0.0") }).ToList());
            // Precast volumes by name, followed by a total row.
            var precast = Quantities.PrecastByName(d);
            var rows = precast.Select(p => new[] { p.Name, Fmt(p.V, "0.00") }).ToList();
            rows.Add(new[] { "Итого бетона", Fmt(precast.Sum(p => p.V), "0.00") });
            y = Table(x, y - Pm(14), "Ведомость объёмов сборных элементов", new[] { 106d, 32 },
                new[] { "Наименование", "Кол., м³" }, rows);
            return Table(x, y - Pm(14), "Ведомость объёмов строительных и монтажных работ", new[] { 70d, 38, 12, 18 },
                new[] { "Наименование работ", "Материал", "Ед. изм.", "Кол." },
                d.Works.Select(w => new[] { w.Name, w.Material, w.Unit, Fmt(w.Quantity, w.Quantity >= 20 && w.Unit == "м²" || w.Name.StartsWith("Рытьё")
                    ? "0" : "0.0") }).ToList());
        }

        private static string Fmt(double v, string f) => v.ToString(f, Ru);

        /// <summary>Таблица: заголовок, шапка и строки.</summary>
        private double Table(double x, double yTop, string title, double[] widths, string[] header, List<string[]> rows)
        {
            // Row and header heights and column widths are paper mm through Pm, while the total
            // width multiplies the width sum by the scale, so the outer frame and the column lines
            // agree when Sheet.Paper scales linearly.
            double lineH = Pm(8), hdr = Pm(12);
            double wTot = widths.Sum() * s.Scale;
            s.Text(new P(x + wTot / 2, yTop + Pm(3)), title, TextAlign.Center, 3.5, 0, false, "ТР_Текст");
            double y = yTop;
            var xs = new List<double> { x };
            foreach (double w in widths) xs.Add(xs.Last() + Pm(w));
            double yBot = yTop - hdr - rows.Count * lineH;
            s.Rect("ТР_Таблицы", x, yBot, x + wTot, yTop);
            for (int c = 1; c < xs.Count - 1; c++) s.Line("ТР_Таблицы", new P(xs[c], yTop), new P(xs[c], yBot));
            for (int c = 0; c < header.Length; c++)
                s.Text(new P((xs[c] + xs[c + 1]) / 2, yTop - hdr / 2), header[c], TextAlign.Center, 2.5, 0, true, "ТР_Таблицы");
            y -= hdr;
            foreach (var r in rows)
            {
                s.Line("ТР_Таблицы", new P(x, y), new P(x + wTot, y));
                for (int c = 0; c < r.Length; c++)
                {
                    // Left-aligned cells: a first column wider than 40 paper mm and any name or
                    // material column; all other cells are centred.
                    bool left = c == 0 && widths[0] > 40 || header[c].StartsWith("Наименование") || header[c] == "Материал";
                    var at = left ? new P(xs[c] + Pm(1.5), y - lineH / 2) : new P((xs[c] + xs[c + 1]) / 2, y - lineH / 2);
                    s.Text(at, r[c], left ? TextAlign.Left : TextAlign.Center, 2.5, 0, true, "ТР_Таблицы");
                }
                y -= lineH;
            }
            return yBot;
        }

        // --------------------------------------------------------------
        // Примечания
        // --------------------------------------------------------------
        private double Notes(double x, double y)
        {
            // Fixed notes 1–5, then note 6 on open heads if any end is open, the camber note
            // numbered 6 or 7 to follow it, and unnumbered warnings.
            var notes = new List<string>
            {
                "1. Труба запроектирована по типовому проекту шифр 1484, выпуск 0-2 «Трубы для автомобильных дорог».",
                "2. Труба отверстием " + (nb == 2 ? "2×" : "") + (D / 1000).ToString("0.##", Ru) + " м, " + FoundationText()
                    + "; высота насыпи " + d.FillHeight.ToString("0.00", Ru) + " м, звенья " + d.LinkMarks + ".",
                "3. Наружные поверхности звеньев, стенок оголовков и фундаментов, соприкасающиеся с грунтом, покрываются обмазочной",
                "    гидроизоляцией БМ-3; стыки звеньев — оклеечной гидроизоляцией. Звенья устанавливаются на цементном растворе М200 толщиной 20 мм.",
                "4. Глубина заложения оголовков принята по альбому для глубины промерзания до 1,25 м; при большей глубине промерзания",
                "    под оголовками устраивается подушка из гравийно-песчаной смеси на 0,25 м ниже глубины промерзания.",
                "5. Объёмы земляных работ, подготовки, гидроизоляции и укрепления подсчитаны по геометрии чертежа и подлежат уточнению по месту.",
            };
            // OpenHead serves as the filter, so the list keeps "входного" and "выходного" in
            // inlet-then-outlet order.
            var opened = new[] { true, false }.Where(d.OpenHead).Select(i => i ? "входного" : "выходного").ToList();
            if (opened.Count > 0)
            {
                notes.Add("6. У " + string.Join(" и ", opened) + " оголовка без откосных стенок портал вынесен к подошве откоса насыпи;");
                notes.Add("    за порталом — берма на уровне верха портала до откоса насыпи,");
                notes.Add("    укреплённая монолитным бетоном B20, F300, W6 толщиной 100 мм на слое гравийно-песчаной смеси толщиной 100 мм.");
            }
            int cpos = opened.Count > 0 ? 7 : 6;
            if (d.Camber > 0)
                notes.Add($"{cpos}. Строительный подъём лотка по оси полотна f = H/{d.CamberRatio} = "
                    + d.FillHeight.ToString("0.00", Ru) + $"/{d.CamberRatio} = " + d.Camber.ToString("0.000", Ru)
                    + " м (" + (inp.Subsoil == SubsoilType.Sand ? "пески, галечник, гравий" : "глины, суглинки, супеси")
                    + "), см. схему.");
            else
                notes.Add($"{cpos}. Строительный подъём не назначается (основание — скала).");
            foreach (string w in d.Warnings) notes.Add("Внимание: " + w);

            s.Text(new P(x, y), "Примечания", TextAlign.Left, 3.5, 0, false, "ТР_Текст");
            // Lines step down 5.5 paper mm from 7 paper mm under the heading; e.g. 9 lines end 7 +
            // 49.5 = 56.5 paper mm below y, the value returned.
            for (int i = 0; i < notes.Count; i++)
                s.Text(new P(x, y - Pm(7 + 5.5 * i)), notes[i], TextAlign.Left, 2.5, 0, false, "ТР_Текст");
            return y - Pm(7 + 5.5 * notes.Count);
        }

        /// <summary>
        /// Foundation wording for note 2, covering the same three foundation branches as the
        /// drawings.
        /// </summary>
        private string FoundationText() => mid.Foundation switch
        {
            FoundationType.Cushion => "бесфундаментная на гравийно-песчаной подушке",
            FoundationType.Type1 => "с фундаментом типа 1 (лекальные блоки)",
            _ => "с фундаментом типа 3 (монолитный бетон B20)",
        };

        // --------------------------------------------------------------
        // Вынесенные узлы: упор и температурный шов укрепления, схема строительного подъёма
        // --------------------------------------------------------------
        private void DetailNodes(double x, double yTop)
        {
            // Details run left to right 30 paper mm apart; the stop and joint nodes appear only
            // with strengthening, and each returns the right end of its leaders.
            double xUpor = x;
            if (inp.Strengthening)
            {
                xUpor = StopNode(xUpor, yTop);
                xUpor = JointNode(xUpor + Pm(30), yTop);
            }
            CamberScheme(xUpor + Pm(30), yTop);
        }

        /// <summary>Множитель для вынесенных узлов, выполненных в масштабе 1:25.</summary>
        private double K => s.Scale / DetailScale;
        /// <summary>
        /// Rounds millimetres to an integer string for dimension text.
        /// </summary>
        private static string Mm(double v) => Math.Round(v).ToString("0");

        /// <summary>Толщина укрепления, мм: при разной толщине на входе — в скобках.</summary>
        private string ApronThicknessText()
        {
            // Outlet thickness, with the inlet one in parentheses only when they differ by 0.5 mm
            // or more, e.g. 0.15 and 0.12 m give "150 (120)".
            double v = inp.OutletApronThickness * 1000, q = inp.ApronThickness * 1000;
            return Math.Abs(v - q) < .5 ? Mm(v) : Mm(v) + " (" + Mm(q) + ")";
        }

        /// <summary>Конструкция упора из монолитного бетона на откосе в конце укрепления.</summary>
        private double StopNode(double left, double yTop)
        {
            // Detail geometry is given in real millimetres and magnified by k; m is the outlet
            // embankment slope and r = √(1 + m²).
            double k = K;
            double m = inp.RightSlope, r = Math.Sqrt(1 + m * m);
            double tA = inp.OutletApronThickness * 1000, bed = inp.ApronBedding * 1000;
            double tMon = Details.SlopeConcrete, plate = Details.StopWidth, tPl = Details.StopDepth, tPad = Details.StopBedding, board = Details.JointBoard;
            // The origin is at the foot of the slope lining, placed so the 1250 mm lining climbing
            // left ends 4 paper mm inside the left edge and its top lies 16 paper mm under the
            // title.
            double ox = left + 1250 * m / r * k + Pm(4), oy = yTop - Pm(16) - 1250 / r * k;
            // nrm runs up the slope to the left as (−m, 1)/r and down is perpendicular to it,
            // pointing downward; S combines them, so S(1250, 0) is 1250 mm up the slope and its
            // second argument measures depth across the slope.
            var nrm = new P(-m / r, 1 / r);                                 // нормаль откоса
            var down = new P(-1 / r, -m / r);                               // вниз по откосу
            P N(double xr, double yr) => new(ox + xr * k, oy + yr * k);
            P NS(P p) => N(p.X, p.Y);
            P S(double along, double depth) => new(nrm.X * along + down.X * depth, nrm.Y * along + down.Y * depth);
            // Vertical depths at the foot for layers measured across the slope are thickness × r /
            // m; e.g. m 1.5 and 100 mm give about 120 mm.
            double y1 = -tMon * r / m, y2 = -(tMon + bed) * r / m;
            var mon = new[] { N(0, 0), NS(S(1250, 0)), NS(S(1250, tMon)), N(0, y1) };
            var gmk = new[] { N(0, y1), NS(S(1250, tMon)), NS(S(1250, tMon + bed)), N(0, y2) };
            s.Poly("ТР_Укрепление", mon, true); s.Hatch(HatchKind.Monolith, mon);
            s.Poly("ТР_Земля", gmk, true); s.Hatch(HatchKind.SandGravel, gmk);
            SlopeText(NS(S(312.5, 0)), NS(S(687.5, 0)), "1:" + m.ToString("0.##", Ru));

            // The stop plate hangs below the foot with a gravel pad under it; beyond it come the
            // joint board and 1100 mm of channel lining on its bedding.
            var pl = new[] { N(0, 0), N(plate, 0), N(plate, -tPl), N(0, -tPl) };    // упор
            s.Poly("ТР_Конструкция", pl, true); s.Hatch(HatchKind.Monolith, pl);
            var padOut = new[] { N(0, -tPl), N(plate, -tPl), N(plate, -tPl - tPad), N(0, -tPl - tPad) };
            s.Poly("ТР_Земля", padOut, true); s.Hatch(HatchKind.Gravel, padOut);

            s.Poly("ТР_Конструкция", new[] { N(plate, 0), N(plate + board, 0), N(plate + board, -tA), N(plate, -tA) }, true);
            double x0 = plate + board;
            double x1 = x0 + 1100;
            var prep = new[] { N(x0, 0), N(x1, 0), N(x1, -tA), N(x0, -tA) };
            s.Poly("ТР_Укрепление", prep, true); s.Hatch(HatchKind.Monolith, prep);
            var padIn = new[] { N(plate, -tA), N(x1, -tA), N(x1, -tA - bed), N(plate, -tA - bed) };
            s.Poly("ТР_Земля", padIn, true); s.Hatch(HatchKind.SandGravel, padIn);
            GroundTicks(new List<P> { N(plate, -tA - bed), N(x1, -tA - bed) });
            GroundTicks(new List<P> { N(0, -tPl - tPad), N(plate, -tPl - tPad) });

            s.Dim(N(0, -tPl - tPad), N(plate, -tPl - tPad), new P(0, N(0, -tPl - tPad).Y - Pm(7)), DimKind.Horizontal, Mm(plate));
            double xd = N(x0, 0).X + Pm(6);
            s.Dim(N(plate, 0), N(plate, -tPl), new P(xd, 0), DimKind.Vertical, Mm(tPl));
            s.Dim(N(plate, -tPl), N(plate, -tPl - tPad), new P(xd, 0), DimKind.Vertical, Mm(tPad));
            s.Dim(N(plate, 0), N(plate + board, 0), new P(0, N(0, 0).Y + Pm(5)), DimKind.Horizontal, Mm(board));
            double xs = N(x1, 0).X + Pm(5);
            s.Dim(N(x1, 0), N(x1, -tA), new P(xs, 0), DimKind.Vertical, ApronThicknessText());

            double yMid = N(0, 0).Y;
            double xLeaders = xs + Pm(10);
            var lMon = NS(S(750, tMon / 2));
            // xLeaders tracks the right end of the three right-going leaders, starting 10 paper mm
            // past the thickness dimension; the two left-going leaders are not counted.
            xLeaders = Math.Max(xLeaders, Leader2(lMon, new P(lMon.X + Pm(6), yMid + Pm(24)), true,
                "Мон. бетон B20, F300, W6 толщиной " + Mm(tMon) + " мм",
                "на слое «Гравийно-песчаная смесь» " + Mm(bed) + " мм"));
            var lAp = N(plate + board / 2, -tA / 3);
            xLeaders = Math.Max(xLeaders, Leader2(lAp, new P(lAp.X + Pm(4), yMid + Pm(12)), true,
                "Антисептированная доска", "обмазанная битумом"));
            var lPrep = N(x0 + 605, -tA / 2);
            xLeaders = Math.Max(xLeaders, Leader2(lPrep, new P(lPrep.X + Pm(6), N(0, -tA - bed).Y - Pm(9)), true,
                "Монолитный бетон B20 (укрепление русла)", "на слое «Гравийно-песчаная смесь» " + Mm(bed) + " мм"));
            var lBed = N(plate * .3, -tPl * .55);
            Leader2(lBed, new P(N(0, 0).X - Pm(10), lBed.Y - Pm(2)), false, "Монолитный бетон", "B25 F300 W6 ГОСТ 26633-2015");
            var lGrav = N(plate * .3, -tPl - tPad / 2);
            Leader2(lGrav, new P(N(0, 0).X - Pm(10), lGrav.Y - Pm(9)), false, "Подготовка", "щебень фр. 5–20");
            s.Text(new P(left, yTop), "Конструкция упора из монолитного бетона М 1:25", TextAlign.Left, 3.5, 0, false, "ТР_Текст");
            // The joint detail starts from the rightmost x reached by the leaders.
            return xLeaders;
        }

        /// <summary>Температурный шов между плитами укрепления.</summary>
        private double JointNode(double left, double yTop)
        {
            double k = K;
            // Two slabs meet at a joint board JointBoard wide set in a half-depth notch, with a
            // line at xa splitting the slab below the board.
            double tA = inp.OutletApronThickness * 1000, inletT = inp.ApronThickness * 1000, bed = inp.ApronBedding * 1000;
            double joint = Details.JointBoard;
            double ox = left + Pm(14), oy = yTop - Pm(30);
            P N(double xr, double yr) => new(ox + xr * k, oy + yr * k);
            double xa = 900, xb = 900 + joint, xEnd = xb + 900;
            var slab = new[] { N(0, 0), N(xa, 0), N(xa, -tA / 2), N(xb, -tA / 2), N(xb, 0), N(xEnd, 0), N(xEnd, -tA), N(0, -tA) };
            s.Poly("ТР_Укрепление", slab, true); s.Hatch(HatchKind.Monolith, slab);
            s.Line("ТР_Укрепление", N(xa, -tA / 2), N(xa, -tA));
            s.Poly("ТР_Конструкция", new[] { N(xa, 0), N(xb, 0), N(xb, -tA / 2), N(xa, -tA / 2) }, true);
            var pad = new[] { N(0, -tA), N(xEnd, -tA), N(xEnd, -tA - bed), N(0, -tA - bed) };
            s.Poly("ТР_Земля", pad, true); s.Hatch(HatchKind.SandGravel, pad);
            GroundTicks(new List<P> { N(0, -tA - bed), N(xEnd, -tA - bed) });
            // The mesh line lies at three quarters of the depth with a tick every 200 mm, matching
            // the 0.2 m cell in its label.
            double ym = -tA * .75;                                          // арматурная сетка
            s.Line("ТР_Конструкция", N(0, ym), N(xEnd, ym));
            for (double xr = 100; xr < xEnd; xr += 200)
                s.Line("ТР_Конструкция", N(xr, ym - 4), N(xr, ym + 4));
            s.Dim(N(xa, 0), N(xb, 0), new P(0, N(0, 0).Y + Pm(5)), DimKind.Horizontal, Mm(joint));
            double xd = N(0, 0).X - Pm(5);
            // The half-thickness dimension shows the inlet value in parentheses when the two
            // thicknesses differ.
            s.Dim(N(0, 0), N(0, -tA / 2), new P(xd, 0), DimKind.Vertical,
                Math.Abs(tA - inletT) < .5 ? Mm(tA / 2) : Mm(tA / 2) + " (" + Mm(inletT / 2) + ")");
            s.Dim(N(0, 0), N(0, -tA), new P(xd - Pm(7), 0), DimKind.Vertical, ApronThicknessText());
            s.Dim(N(xEnd, -tA), N(xEnd, -tA - bed), new P(N(xEnd, 0).X + Pm(5), 0), DimKind.Vertical, Mm(bed));

            double xs2 = N(xEnd, 0).X + Pm(14);
            var lBoard = N(xa + joint / 2, -tA / 4);
            Leader2(lBoard, new P(lBoard.X - Pm(6), N(0, 0).Y + Pm(12)), false, "Антисептированная доска", "обмазанная битумом");
            var lUp = N(xb + 450, -tA / 4);
            // The returned x is the right end of the channel and mesh leaders, at least 14 paper
            // mm past the slab; the board and gravel leaders are not counted.
            double xr2 = Math.Max(xs2, Leader2(lUp, new P(lUp.X + Pm(4), N(0, 0).Y + Pm(12)), true, "Укрепление русла", "монолитный бетон B20"));
            var lRid = N(xEnd - 60, ym);
            double xr3 = Math.Max(xr2, Leader2(lRid, new P(lRid.X + Pm(6), lRid.Y - Pm(8)), true, "Арматурная сетка", "A240 d=6 мм, яч. 0,2×0,2 м ГОСТ 23279-2012"));
            var lGrav = N(360, -tA - bed / 2);
            Leader2(lGrav, new P(lGrav.X + Pm(8), lGrav.Y - Pm(12)), true, "Подготовка", "гравийно-песчаная смесь " + Mm(bed) + " мм");
            s.Text(new P(left, yTop), "Конструкция температурного шва М 1:25", TextAlign.Left, 3.5, 0, false, "ТР_Текст");
            return xr3;
        }

        /// <summary>Схема строительного подъёма лотка с отметками и расчётом.</summary>
        private void CamberScheme(double left, double yTop)
        {
            // Without camber only a text line is drawn; otherwise the invert with and without
            // camber over 110 × 14 paper mm, elevation marks at the ends, the axis and midway
            // between them, distances from the inlet and the formula.
            s.Text(new P(left, yTop), "Схема строительного подъёма", TextAlign.Left, 3.5, 0, false, "ТР_Текст");
            if (d.Camber <= 0)
            {
                s.Text(new P(left, yTop - Pm(10)), "Строительный подъём не назначается (основание — скала).",
                    TextAlign.Left, 2.5, 0, false, "ТР_Текст");
                return;
            }
            // The road axis is clamped into the pipe, so a pipe lying wholly on one side uses its
            // nearer end; marks outside the pipe and duplicates are dropped.
            double x0 = Math.Max(d.XIn, Math.Min(d.XOut, 0));             // ось дороги в пределах трубы
            var marks = new[] { d.XIn, (d.XIn + x0) / 2, x0, (x0 + d.XOut) / 2, d.XOut }
                .Where(v => v >= d.XIn - 1e-6 && v <= d.XOut + 1e-6).Distinct().OrderBy(v => v).ToList();
            double sx = Pm(110) / (d.XOut - d.XIn);                       // длина схемы 110 мм на бумаге
            // Forty-one samples of the cambered invert plus both uncambered ends set the vertical
            // range; sy maps it to 14 paper mm, guarded against a flat range.
            var zv = Enumerable.Range(0, 41).Select(i => d.XIn + (d.XOut - d.XIn) * i / 40)
                .Select(x => d.Invert(x) + d.CamberAt(x)).Concat(new[] { d.Invert(d.XIn), d.Invert(d.XOut) }).ToList();
            double zMin = zv.Min(), zMax = zv.Max();
            double sy = Pm(14) / Math.Max(1e-6, zMax - zMin);             // высота схемы 14 мм на бумаге
            double ox = left + Pm(6), oy = yTop - Pm(36);
            P Pt(double x, double z) => new(ox + (x - d.XIn) * sx, oy + (z - zMin) * sy);
            s.Line("ТР_Конструкция", Pt(d.XIn, d.Invert(d.XIn)), Pt(d.XOut, d.Invert(d.XOut)));  // лоток без подъёма
            var line = Enumerable.Range(0, 41).Select(i => d.XIn + (d.XOut - d.XIn) * i / 40)
                .Select(x => Pt(x, d.Invert(x) + d.CamberAt(x))).ToArray();
            s.Line("ТР_Откос", line);
            double dimY = Pt(d.XIn, zMin).Y - Pm(5);
            foreach (double x in marks)
            {
                var p = Pt(x, d.Invert(x) + d.CamberAt(x));
                // All shelves end at one height, 8 paper mm above the top of the scheme, because
                // up adds the gap between zMax and the point's own elevation.
                double up = Pm(8) + (zMax - (d.Invert(x) + d.CamberAt(x))) * sy;
                var v = new P(p.X, p.Y + up);
                s.Line("ТР_Размеры", p, v, new P(p.X + Pm(11), v.Y));
                s.Line("ТР_Размеры", new P(p.X - Pm(0.8), p.Y + Pm(1.5)), p, new P(p.X + Pm(0.8), p.Y + Pm(1.5)));
                s.Text(new P(p.X + Pm(5.5), v.Y + Pm(0.8)), (d.Invert(x) + d.CamberAt(x)).ToString("0.000", Ru), TextAlign.Center, 2.5, 0, false, "ТР_Текст");
            }
            for (int i = 1; i < marks.Count; i++)                          // расстояния от входа
            {
                // Distances from the first mark step down 5.5 paper mm each so the chain does not
                // overlap; the formula text goes 8 paper mm below the last one.
                double dy1 = dimY - Pm(5.5) * (i - 1);
                s.Dim(new P(Pt(marks[0], 0).X, Pt(marks[0], d.Invert(marks[0]) + d.CamberAt(marks[0])).Y),
                    new P(Pt(marks[i], 0).X, Pt(marks[i], d.Invert(marks[i]) + d.CamberAt(marks[i])).Y),
                    new P(0, dy1), DimKind.Horizontal, Mm(marks[i] - marks[0]));
            }
            double ny = dimY - Pm(5.5) * (marks.Count - 2) - Pm(8);
            s.Text(new P(left, ny), $"f = H/{d.CamberRatio} = " + d.FillHeight.ToString("0.00", Ru) + $"/{d.CamberRatio} = " + d.Camber.ToString("0.000", Ru)
                + " м — подъём под осью дороги; отметки лотка с учётом подъёма", TextAlign.Left, 2.5, 0, false, "ТР_Текст");
        }
    }

}
