/*
 * Builds a 2D drawing in model millimetres as a flat list of layer-tagged primitives. Each Sheet
 * method appends polylines, circles, hatches, texts or dimensions to Items in call order, and
 * Layers.All gives every layer its ACI colour, linetype and bold flag. Scale links paper
 * millimetres to model millimetres through Paper. The static helpers turn circles and arcs into
 * point lists that can serve as hatch loops or polylines.
 */
using System;
using System.Collections.Generic;

namespace Culvert.Core.Drawing
{
    /// <summary>2D-координата в миллиметрах (модели). Ось Y — вверх.</summary>
    public struct P
    {
        public double X, Y;
        public P(double x, double y) { X = x; Y = y; }

        /// <summary>
        /// P is a value type, so every operator returns a new point; (b - a).Length is therefore
        /// the distance between two points.
        /// </summary>
        public static P operator +(P a, P b) => new P(a.X + b.X, a.Y + b.Y);
        public static P operator -(P a, P b) => new P(a.X - b.X, a.Y - b.Y);
        public static P operator *(P a, double k) => new P(a.X * k, a.Y * k);
        public double Length => System.Math.Sqrt(X * X + Y * Y);
    }

    /// <summary>Слои чертежа — общие имена для DXF и предварительного просмотра.</summary>
    public static class Layers
    {
        /// <summary>
        /// All lists each of these twelve constants exactly once, with its colour index, linetype
        /// name and bold flag.
        /// </summary>
        public const string Structure = "ТР_Конструкция";
        public const string Hidden = "ТР_Невидимые";
        public const string Axis = "ТР_Оси";
        public const string Hatch = "ТР_Штриховка";
        public const string Fill = "ТР_Насыпь";
        public const string Ground = "ТР_Земля";
        public const string Dims = "ТР_Размеры";
        public const string Text = "ТР_Текст";
        public const string Table = "ТР_Таблицы";
        public const string Apron = "ТР_Укрепление";
        public const string View = "ТР_Вид";
        public const string Slope = "ТР_Откос";

        /// <summary>Слои DXF: имя, цвет индекса ACI, линия, толстая линия.</summary>
        public static readonly (string Name, short Color, string Line, bool Bold)[] All =
        {
            (Structure, 7, null, true),
            (Hidden, 8, "DASHED", false),
            (Axis, 1, "CENTER", false),
            (Hatch, 8, null, false),
            (Fill, 30, null, false),
            (Ground, 34, null, false),
            (Dims, 3, null, false),
            (Text, 7, null, false),
            (Table, 7, null, false),
            (Apron, 5, null, false),
            (View, 7, null, false),
            (Slope, 1, null, false),
        };
    }

    /// <summary>
    /// The base type carries only the layer name; consumers tell the primitives apart by their
    /// concrete subtype.
    /// </summary>
    public abstract class Prim { public string Layer; }

    /// <summary>Ломаная; Closed — замкнутый контур.</summary>
    public sealed class PLine : Prim { public List<P> Pts = new List<P>(); public bool Closed; }
    /// <summary>
    /// Centre C and radius R are in model millimetres, like every other coordinate here.
    /// </summary>
    public sealed class PCircle : Prim { public P C; public double R; }

    /// <summary>Штриховка: циклы точек.</summary>
    public sealed class PHatch : Prim { public HatchKind Kind; public List<List<P>> Loops = new List<List<P>>(); }

    public sealed class PText : Prim
    {
        public P Pos;
        public string Text;
        public double Rotation;
        public TextAlign Align;
        /// <summary>Высота на бумаге в миллиметрах, до применения масштаба.</summary>
        public double PaperHeight = 2.5;
        public bool Middle;
    }

    /// <summary>Размер между точками A и B с размерной линией через Line.</summary>
    public sealed class PDim : Prim
    {
        /// <summary>
        /// A and B are the measured points; Line is a point through which the dimension line
        /// passes.
        /// </summary>
        public P A, B;
        public P Line;
        public DimKind Kind;
        /// <summary>Надпись размера; Custom — задана вручную.</summary>
        public string Text;
        public bool Custom;
    }

    /// <summary>2D-чертёж в координатах модели с размещением по слоям —
    /// общий источник геометрии для экрана и для DXF.</summary>
    public sealed class Sheet
    {
        /// <summary>
        /// Items keeps creation order, since each builder method only appends.
        /// </summary>
        public List<Prim> Items = new List<Prim>();
        /// <summary>
        /// Model millimetres per paper millimetre: with the default 100, Paper(2.5) gives 250 mm in
        /// the model.
        /// </summary>
        public double Scale = 100;

        public double Paper(double mm) => mm * Scale;

        /// <summary>
        /// Unlike Poly, Line leaves Closed false, so the result is an open polyline; the primitive
        /// is returned so the caller can still adjust it.
        /// </summary>
        public PLine Line(string layer, params P[] pts)
        {
            var l = new PLine { Layer = layer };
            l.Pts.AddRange(pts);
            Items.Add(l);
            return l;
        }

        public PLine Poly(string layer, IEnumerable<P> pts, bool closed = true)
        {
            var l = new PLine { Layer = layer, Closed = closed };
            l.Pts.AddRange(pts);
            Items.Add(l);
            return l;
        }

        /// <summary>
        /// With x0 &lt; x1 and y0 &lt; y1 the four corners run counter-clockwise from the lower
        /// left, and Poly closes the contour.
        /// </summary>
        public void Rect(string layer, double x0, double y0, double x1, double y1) =>
            Poly(layer, new[] { new P(x0, y0), new P(x1, y0), new P(x1, y1), new P(x0, y1) });

        public void Circle(string layer, P c, double r) =>
            Items.Add(new PCircle { Layer = layer, C = c, R = r });

        /// <summary>Штриховка из замкнутых циклов (внешний и вырезы).</summary>
        public void Hatch(HatchKind kind, params IEnumerable<P>[] loops)
        {
            // Hatches always go on the hatch layer, and each loop is copied into its own list, so
            // each sequence is enumerated only once, here.
            var h = new PHatch { Layer = Layers.Hatch, Kind = kind };
            foreach (var l in loops) h.Loops.Add(new List<P>(l));
            Items.Add(h);
        }

        public PText Text(P pos, string text, TextAlign align = TextAlign.Left,
            double paperHeight = 2.5, double rotation = 0, bool middle = false,
            string layer = Layers.Text)
        {
            var t = new PText { Layer = layer, Pos = pos, Text = text,
                Align = align, PaperHeight = paperHeight, Rotation = rotation, Middle = middle };
            Items.Add(t);
            return t;
        }

        /// <summary>
        /// The measured span depends on Kind: Vertical uses |Δy|, Horizontal |Δx|, anything else
        /// the straight distance. A span under 1e-6 adds nothing. Default text is the rounded span:
        /// a=(0,0), b=(1499.6,300), Horizontal gives "1500". Custom is set only when text is
        /// passed.
        /// </summary>
        public void Dim(P a, P b, P line, DimKind kind = DimKind.Horizontal, string text = null)
        {
            double span = kind == DimKind.Vertical ? System.Math.Abs(b.Y - a.Y)
                : kind == DimKind.Horizontal ? System.Math.Abs(b.X - a.X) : (b - a).Length;
            if (span < 1e-6) return;
            Items.Add(new PDim
            {
                Layer = Layers.Dims, A = a, B = b, Line = line, Kind = kind,
                Text = text ?? System.Math.Round(span).ToString("0"), Custom = text != null
            });
        }

        /// <summary>Точки окружности, n сегментов (полигонизация для штриховки).</summary>
        public static List<P> CirclePoints(P c, double r, int n = 64)
        {
            // Returns n points without repeating the first, starting at angle 0 and going
            // counter-clockwise; n = 4 gives (r,0), (0,r), (-r,0), (0,-r). n = 0 gives an empty
            // list, and a negative n makes the List constructor throw.
            var pts = new List<P>(n);
            for (int k = 0; k < n; k++)
            {
                double a = 2 * System.Math.PI * k / n;
                pts.Add(new P(c.X + r * System.Math.Cos(a), c.Y + r * System.Math.Sin(a)));
            }
            return pts;
        }

        /// <summary>Точки дуги от a0 к a1 (радианы, против часовой).</summary>
        public static List<P> ArcPoints(P c, double r, double a0, double a1, int n = 24)
        {
            // Returns n + 1 points including both ends. If a1 < a0 the points run clockwise.
            var pts = new List<P>(n + 1);
            for (int k = 0; k <= n; k++)
            {
                double a = a0 + (a1 - a0) * k / n;
                pts.Add(new P(c.X + r * System.Math.Cos(a), c.Y + r * System.Math.Sin(a)));
            }
            return pts;
        }
    }
}
