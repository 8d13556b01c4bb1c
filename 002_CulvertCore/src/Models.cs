/*
 * Input parameters and the computed design for a culvert. CulvertDesign holds the rows picked from
 * Catalog (Middle, optional Head) and positions along the pipe axis in millimetres. Its derived
 * members recompute on every access from Input, Middle and Head. Elevations are in metres and
 * positions in millimetres, hence the divisions by 1000. The Segments, Spec, Works and Warnings
 * lists start empty and are filled by callers.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Culvert.Core
{
    public sealed class CulvertInput
    {
        /// <summary>
        /// Nullable, so leaving it unset is distinguishable from 0.
        /// </summary>
        public double? AxisElevation { get; set; }
        /// <summary>
        /// Null unless set; no default layout.
        /// </summary>
        public List<int> LinkLayout { get; set; }
        public SubsoilType Subsoil { get; set; }
        public int Diameter { get; set; } = 1000;
        /// <summary>
        /// Any value other than 1 selects the multi-barrel widths.
        /// </summary>
        public int Barrels { get; set; } = 1;
        public FoundationType Foundation { get; set; } = FoundationType.Type1;
        /// <summary>Откосные стенки у оголовков входа и выхода.</summary>
        public bool InletWings { get; set; } = true;
        public bool OutletWings { get; set; } = true;

        /// <summary>Отметка лотка на входе, м.</summary>
        public double InletElevation { get; set; } = 100.0;
        /// <summary>Отметка лотка на выходе, м.</summary>
        public double OutletElevation { get; set; } = 99.9;
        /// <summary>Отметки бровок насыпи слева и справа, м.</summary>
        public double LeftEdgeElevation { get; set; } = 103.5;
        public double RightEdgeElevation { get; set; } = 103.5;
        public double LeftEdgeOffset { get; set; } = 6;
        public double RightEdgeOffset { get; set; } = 6;
        public double LeftSlope { get; set; } = 1.5;
        public double RightSlope { get; set; } = 1.5;
        /// <summary>
        /// Degrees; 90 is the default.
        /// </summary>
        public double SkewAngle { get; set; } = 90.0;

        /// <summary>Тело насыпи под трубой укрепляется.</summary>
        public bool Strengthening { get; set; } = true;
        /// <summary>Длина укрепления русла у входа и у выхода, м.</summary>
        public double InletApron { get; set; } = 2;
        public double OutletApron { get; set; } = 2;
        public double ApronThickness { get; set; } = 0.08;
        /// <summary>Толщина облицовки русла за оголовком выхода, м.</summary>
        public double OutletApronThickness { get; set; } = 0.12;
        public double ApronBedding { get; set; } = 0.10;
        /// <summary>Рваный камень за оголовком выхода:
        /// длина по оси русла, глубина, толщина слоя.</summary>
        public double RiprapLength { get; set; } = 3.0;
        public double RiprapDepth { get; set; } = 1.0;
        public double RiprapStone { get; set; } = 0.50;
    }

    /// <summary>
    /// Stretch of the pipe between X0 and X1, in millimetres.
    /// </summary>
    public sealed class Segment
    {
        public SegmentKind Kind;
        public double X0, X1;
        /// <summary>
        /// Negative if X1 &lt; X0.
        /// </summary>
        public double Length => X1 - X0;
        public int Links => LinkLengths.Count;
        /// <summary>
        /// Starts empty, so Links is 0 rather than throwing.
        /// </summary>
        public List<int> LinkLengths = new List<int>();
        public string Lekal;
        public bool Inlet;
    }

    public sealed class SpecItem
    {
        public string Mark, Name;
        public int Count;
        public double Mass, Concrete;
    }

    public sealed class WorkItem
    {
        public string Name, Material, Unit;
        public double Quantity;
    }

    // ---------- рассчитанный проект -------------------------------------------------

    public sealed class CulvertDesign
    {
        public CulvertInput Input;
        /// <summary>
        /// Link and most derived members dereference it, so it must be set before use.
        /// </summary>
        public MiddleSpec Middle;
        public LinkSpec Link => Middle.Link;
        /// <summary>
        /// May be null; every member using Head checks for that.
        /// </summary>
        public HeadSpec Head;
        public double Skew;

        /// <summary>
        /// Millimetres along the axis.
        /// </summary>
        public double XIn, XOut;          // ось трубы, мм
        public double XEdgeL, XEdgeR;     // сечение заданного участка дороги
        public double XFootL, XFootR;
        public double ZFootL, ZFootR;
        public double FillHeight;
        public double AxisElevation;

        public double Length => XOut - XIn;
        /// <summary>
        /// Metre drop over metre length. For 100.0 to 99.9 with XIn = −10000 and XOut = 10000, the
        /// length is 20 m and the slope is 0.005. Requires XOut ≠ XIn.
        /// </summary>
        public double Slope => (Input.InletElevation - Input.OutletElevation) / (Length / 1000.0);
        /// <summary>
        /// With the numbers above, x = 0 gives 100.0 − 0.005·10 = 99.95.
        /// </summary>
        public double Invert(double x) => Input.InletElevation - Slope * (x - XIn) / 1000.0;

        /// <summary>
        /// Sums links over Section segments, then multiplies by Barrels.
        /// </summary>
        public int LinkCount => Segments.Where(s => s.Kind == SegmentKind.Section).Sum(s => s.Links) * Input.Barrels;
        /// <summary>Фактические длины звеньев одного отверстия, начиная с длинных.</summary>
        public List<int> LinkLayout = new List<int>();
        public bool LinkLayoutManual;
        /// <summary>
        /// Distinct lengths, longest first: [2000, 2000, 1000] on ЗК3 gives "ЗК3.200, ЗК3.100".
        /// </summary>
        public string LinkMarks => string.Join(", ", LinkLayout.Distinct().OrderByDescending(x => x).Select(Link.MarkFor));

        public bool Wings(bool inlet) => Head != null && !Head.PortalOnly && (inlet ? Input.InletWings : Input.OutletWings);
        /// <summary>
        /// A cone head whose wings are switched off.
        /// </summary>
        public bool OpenHead(bool inlet) => Head != null && !Head.PortalOnly && !Wings(inlet);
        public double HeadSpread(bool inlet) => Head == null ? 0 :
            Wings(inlet) ? HeadClear + 2 * Head.WingSpread : Head.PortalWidth(Input.Barrels);
        /// <summary>
        /// For D 1000 with 2 barrels: 1260 + 1440 = 2700.
        /// </summary>
        public double HeadClear => Head == null || Head.PortalOnly ? 0 : Head.Clear1 + (Input.Barrels - 1) * Middle.Spacing;

        /// <summary>
        /// Hypotenuse of the side gap and PortalZone.
        /// </summary>
        public double OpenFillHeight
        {
            get
            {
                // Also 0 for the 750 head, which has no cone.
                if (Head == null || Head.Cone == null) return 0;
                // For D 1000 with 1 barrel: 710 − 700 − 0 = 10, and sqrt(10² + 350²) ≈ 350.14.
                // With 2 barrels the gap is also 10.
                var gap = Math.Max(0.0, Head.PortalWidth(Input.Barrels) / 2.0 - Head.Cone.OuterBig / 2.0
                          - (Input.Barrels - 1) * Middle.Spacing / 2.0);
                double zone = HeadSpec.PortalZone;
                return Math.Sqrt(gap * gap + zone * zone);
            }
        }
        /// <summary>Коэффициент строительного подъёма по грунту основания.</summary>
        public int CamberRatio => Input.Subsoil == SubsoilType.Sand ? 80 : Input.Subsoil == SubsoilType.Clay ? 50 : 0;
        /// <summary>Строительный подъём в точке: наибольший в вершине, к концам
        /// трубы убывает по параболе до нуля.</summary>
        public double CamberAt(double x)
        {
            // Puts the crest at x = 0, clamped into the pipe span.
            var crest = Math.Max(XIn, Math.Min(XOut, 0));
            var edge = x < crest ? XIn : XOut;
            // The crest sits on an end, so the full camber is returned and division by zero is
            // avoided.
            if (Math.Abs(edge - crest) < 1e-9) return Camber;
            var t = (x - crest) / (edge - crest);
            // With Camber 30, crest 0, edge 10000 and x = 5000: t = 0.5, giving 22.5. For |t| > 1
            // the result clamps to 0.
            return Camber * Math.Max(0, 1 - t * t);
        }

        /// <summary>
        /// A plain field; CamberAt scales it along the pipe.
        /// </summary>
        public double Camber;
        /// <summary>
        /// For D 1000, 1 barrel, with wings: 630 + 620 + 300 + 1000 = 2550.
        /// </summary>
        public double StrengtheningHalfWidth(bool inlet) => Head == null
            ? Middle.Width(Input.Barrels) / 2.0 + 1000
            : Wings(inlet) ? HeadClear / 2 + Head.WingSpread + 300 + 1000
            : OpenHead(inlet) ? Head.PortalWidth(Input.Barrels) / 2.0 + Head.PortalTop
            : Head.PortalWidth(Input.Barrels) / 2.0 + 1000;

        /// <summary>
        /// Uses Input.Diameter, not Middle.D. The 750 head gives 750 + 80 = 830.
        /// </summary>
        public double PortalCrown => Head?.Cone != null ? Head.Cone.DBig + Head.Cone.Wall : Input.Diameter + Middle.Link.Wall;

        public List<Segment> Segments = new List<Segment>();
        public List<SpecItem> Spec = new List<SpecItem>();
        public List<WorkItem> Works = new List<WorkItem>();
        public List<string> Warnings = new List<string>();
    }

    public static class HeadSpecExtensions
    {
        /// <summary>
        /// Any barrel count other than 1 gets PortalWidth2.
        /// </summary>
        public static double PortalWidth(this HeadSpec h, int barrels) => barrels == 1 ? h.PortalWidth1 : h.PortalWidth2;
    }

}
