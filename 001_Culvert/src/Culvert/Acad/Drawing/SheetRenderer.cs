using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Culvert.Acad.Storage;
using Culvert.Core.Drawing;
using AcadColors = Autodesk.AutoCAD.Colors;

namespace Culvert.Acad.Drawing
{
    /// <summary>Превращает чертёж из ядра (в миллиметрах) в объекты AutoCAD. Области штрихуются
    /// (HATCH, ГОСТ 2.306).</summary>
    internal sealed class SheetRenderer
    {
        public const string TextStyleName = "ТР_Текст";
        public const string DimStyleName = "ТР_Размеры";

        private readonly Database _db;
        private readonly Transaction _tr;
        private readonly BlockTableRecord _space;
        private readonly string _id;
        private readonly Point3d _origin;
        /// <summary>
        /// Factor from core millimetres to database units: 1 for a millimetre drawing, 0.001 for a
        /// metre drawing. A 2500 mm length becomes 2.5 units in a metre drawing.
        /// </summary>
        private readonly double _unit; // миллиметры ядра -> единицы базы чертежа
        private readonly double _scale;
        private ObjectId _textStyle, _dimStyle;
        private readonly Dictionary<string, ObjectId> _layers = new Dictionary<string, ObjectId>();
        /// <summary>
        /// Handle strings of every entity this renderer created. A hatch that fails is removed
        /// again.
        /// </summary>
        public List<string> Handles { get; } = new List<string>();
        /// <summary>Что не нарисовано (например, штриховка не нашлась) — выводится на панель, не молчком.</summary>
        public List<string> Warnings { get; } = new List<string>();

        /// <param name="unitFactor">сколько единиц базы чертежа в миллиметре (мм — 1, м — 0,001).</param>
        public SheetRenderer(Database db, Transaction tr, string id, Point3d origin, double unitFactor, double scale)
        {
            _db = db; _tr = tr; _id = id; _origin = origin; _unit = unitFactor; _scale = scale;
            // Model space is opened for write once and used for every append.
            _space = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
            CulvertStore.EnsureRegApp(db, tr);
            // The text style must exist before the dimension style, because the dimension style
            // copies its id into Dimtxsty.
            EnsureLayers(); EnsureTextStyle(); EnsureDimStyle();
        }

        // Масштаб типа линии — по шкале и единице базы, с поправкой на LTSCALE документа.
        private double LtScale => _scale * _unit / (_db.Ltscale > 1e-9 ? _db.Ltscale : 1.0);
        /// <summary>
        /// Core point plus sheet origin, with Z always 0. Example: origin X 100, p.X 1200 mm,
        /// unit 1 gives X 1300.
        /// </summary>
        private Point3d Pt(P p) => new Point3d(_origin.X + p.X * _unit, _origin.Y + p.Y * _unit, 0);
        private Point2d Pt2(P p) => new Point2d(_origin.X + p.X * _unit, _origin.Y + p.Y * _unit);

        public void Render(Sheet sheet)
        {
            // Штриховка — первой: текст и линии сажаются сверху, а не прячутся под заливку.
            foreach (var h in sheet.Items.OfType<PHatch>()) AddHatch(h);

            foreach (var item in sheet.Items)
            {
                switch (item)
                {
                    case PLine l:
                        // A polyline with fewer than two points is skipped without a warning.
                        if (l.Pts.Count < 2) break;
                        var pl = new Polyline(l.Pts.Count);
                        for (int i = 0; i < l.Pts.Count; i++) pl.AddVertexAt(i, Pt2(l.Pts[i]), 0, 0, 0);
                        pl.Closed = l.Closed;
                        // The linetype scale is set after Add, because SetDatabaseDefaults resets it.
                        Add(pl, l.Layer);
                        if (l.Layer == "ТР_Невидимые"
                            || l.Layer == "ТР_Оси")
                        {
                            // Штриховые и осевые: тип линии идёт сквозь всю полилинию,
                            // масштаб типа линии — по шкале листа.
                            pl.Plinegen = true;
                            // Example: scale 100, unit 1 and LTSCALE 1 give a linetype scale of
                            // 100.
                            pl.LinetypeScale = LtScale;
                        }
                        break;
                    case PCircle c:
                        var ci = new Circle(Pt(c.C), Vector3d.ZAxis, c.R * _unit);
                        // Невидимый контур окружности — с тем же масштабом типа линии.
                        Add(ci, c.Layer);
                        if (c.Layer == "ТР_Невидимые") ci.LinetypeScale = LtScale;
                        break;
                    case PText t:
                        AddText(t);
                        break;
                    case PDim d:
                        AddDim(d);
                        break;
                }
            }
        }

        private void Add(Entity e, string layer)
        {
            // Defaults go first. SetDatabaseDefaults resets the layer to the current one, so
            // assigning the layer before it would be lost.
            e.SetDatabaseDefaults(_db);
            // A null or unknown layer falls back to ТР_Конструкция. The indexer throws if
            // EnsureLayers did not create that layer.
            e.LayerId = _layers.TryGetValue(layer ?? "", out var id) ? id : _layers["ТР_Конструкция"];
            _space.AppendEntity(e);
            _tr.AddNewlyCreatedDBObject(e, true);
            CulvertStore.Tag(e, _id);
            // The handle is read only after AppendEntity, because an entity gets its handle when
            // it is added to the database.
            Handles.Add(e.Handle.ToString());
        }

        private void AddText(PText t)
        {
            // Paper height times sheet scale times unit. Example: 2.5 × 100 × 1 gives a height
            // of 250.
            var tx = new DBText
            {
                TextString = t.Text,
                Height = t.PaperHeight * _scale * _unit,
                Rotation = t.Rotation * Math.PI / 180.0,
                TextStyleId = _textStyle
            };
            tx.SetDatabaseDefaults(_db);
            var just = t.Align == TextAlign.Center ? (t.Middle ? AttachmentPoint.MiddleCenter : AttachmentPoint.BaseCenter)
                     : t.Align == TextAlign.Right ? (t.Middle ? AttachmentPoint.MiddleRight : AttachmentPoint.BaseRight)
                     : (t.Middle ? AttachmentPoint.MiddleLeft : AttachmentPoint.BaseLeft);
            tx.Justify = just;
            // Only BaseLeft text is placed by Position. Every other justification is placed by
            // AlignmentPoint, and AdjustAlignment then derives Position.
            if (just == AttachmentPoint.BaseLeft) tx.Position = Pt(t.Pos);
            else tx.AlignmentPoint = Pt(t.Pos);
            Add(tx, t.Layer);
            // Выравнивание DBText работает с рабочей базой; она ставится на время выравнивания
            // и всегда восстанавливается.
            var prevDb = HostApplicationServices.WorkingDatabase;
            try
            {
                HostApplicationServices.WorkingDatabase = _db;
                tx.AdjustAlignment(_db);
            }
            finally { HostApplicationServices.WorkingDatabase = prevDb; }
        }

        private void AddDim(PDim d)
        {
            Dimension dim;
            if (d.Kind == DimKind.Aligned)
                dim = new AlignedDimension(Pt(d.A), Pt(d.B), Pt(d.Line), "", _dimStyle);
            else
                dim = new RotatedDimension(d.Kind == DimKind.Vertical ? Math.PI / 2 : 0.0, Pt(d.A), Pt(d.B), Pt(d.Line), "", _dimStyle);
            // Custom text replaces the measured value. The empty string passed above keeps the
            // measurement.
            if (d.Custom) dim.DimensionText = d.Text;
            Add(dim, d.Layer);
        }

        private void AddHatch(PHatch h)
        {
            // Узор и его масштаб в бумажных мм; шкала и единица базы учитываются ниже.
            string pattern; double scaleK;
            switch (h.Kind)
            {
                case HatchKind.Precast: pattern = "ANSI31"; scaleK = 0.5; break;     // кладка, ГОСТ 2.306
                case HatchKind.Monolith: pattern = "AR-CONC"; scaleK = 0.02; break; // бетон
                case HatchKind.SandGravel: pattern = "AR-SAND"; scaleK = 0.02; break;     // песчаная подушка (мелкие точки)
                case HatchKind.Gravel: pattern = "GRAVEL"; scaleK = 0.12; break;// щебень
                case HatchKind.Stone: pattern = "GRAVEL"; scaleK = 0.3; break;     // галька (крупнее)
                case HatchKind.Fill: pattern = "ANSI37"; scaleK = 0.6; break;      // уплотнённый грунт
                case HatchKind.Solid: pattern = "SOLID"; scaleK = 1.0; break;       // сплошная заливка
                // Unknown kinds fall back to a fine sand pattern.
                default: pattern = "AR-SAND"; scaleK = 0.08; break;
            }
            var hatch = new Hatch();
            // The hatch is appended before any pattern setup, so a failure below can erase it by
            // its handle.
            Add(hatch, h.Layer);
            try
            {
                hatch.SetHatchPattern(HatchPatternType.PreDefined, pattern);
                // В чертеже с английскими единицами масштаб узора пересчитывается из мм (25.4).
                double mmPerUnit = _db.Measurement == MeasurementValue.English ? 25.4 : 1.0;
                if (pattern != "SOLID")
                {
                    // Example: concrete 0.02 × scale 100 × unit 1 × 1 gives 2. The floor
                    // keeps the scale above zero when the sheet scale is 0.
                    hatch.PatternScale = Math.Max(1e-6, scaleK * _scale * _unit * mmPerUnit);
                    hatch.SetHatchPattern(HatchPatternType.PreDefined, pattern); // переустанавливаем с новым масштабом
                }
                // The boundaries are bare point loops with no boundary objects, so there is
                // nothing to associate with.
                hatch.Associative = false;
                hatch.HatchStyle = HatchStyle.Normal;
                foreach (var loop in h.Loops)
                {
                    // A loop needs at least three points to enclose an area.
                    if (loop.Count < 3) continue;
                    var pts = new Point2dCollection();
                    var bulges = new DoubleCollection();
                    foreach (var p in loop) { pts.Add(Pt2(p)); bulges.Add(0); }
                    pts.Add(pts[0]); bulges.Add(0); // замыкаем контур
                    hatch.AppendLoop(HatchLoopTypes.Default, pts, bulges);
                }
                hatch.EvaluateHatch(true);
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                // Узор не построен — убираем пустой объект и сообщаем.
                Handles.Remove(hatch.Handle.ToString());
                hatch.Erase();
                // One warning per pattern name, however many hatches fail.
                if (!Warnings.Any(w => w.Contains(pattern)))
                    Warnings.Add($"Штриховка «{pattern}» не построена ({ex.ErrorStatus}).");
            }
        }

        private void EnsureLayers()
        {
            // Слои — из одного места, из списка ядра.
            var lt = (LayerTable)_tr.GetObject(_db.LayerTableId, OpenMode.ForRead);
            foreach (var (name, colorIndex, kind, bold) in Culvert.Core.Drawing.Layers.All)
            {
                var ltid = kind != null ? EnsureLinetype(kind) : ObjectId.Null;
                // An existing layer keeps its colour and lineweight. Only a Continuous linetype is
                // replaced, so a linetype the user chose stays.
                if (lt.Has(name)) { _layers[name] = lt[name]; if (!ltid.IsNull)
                    {
                        var layer = (LayerTableRecord)_tr.GetObject(lt[name], OpenMode.ForRead);
                        if (layer.LinetypeObjectId == _db.ContinuousLinetype)
                        { layer.UpgradeOpen(); layer.LinetypeObjectId = ltid; }
                    } continue; }
                if (!lt.IsWriteEnabled) lt.UpgradeOpen();
                var rec = new LayerTableRecord { Name = name, Color = AcadColors.Color.FromColorIndex(AcadColors.ColorMethod.ByAci, colorIndex),
                    LineWeight = bold ? LineWeight.LineWeight050 : LineWeight.LineWeight018 };
                if (!ltid.IsNull) rec.LinetypeObjectId = ltid;
                _layers[name] = lt.Add(rec);
                _tr.AddNewlyCreatedDBObject(rec, true);
            }
        }

        private ObjectId EnsureLinetype(string kind)
        {
            string name, ascii; double[] dashes;
            // Any kind other than CENTER gets the dashed linetype. Negative entries are gaps. The
            // pattern lengths are 12+3+2+3 = 20 and 4+2 = 6.
            if (kind == "CENTER") { name = "ТР_Осевая"; ascii = "Осевая ____ _ ____ _"; dashes = new double[] { 12, -3, 2, -3 }; }
            else { name = "ТР_Штриховая"; ascii = "Штриховая __ __ __"; dashes = new double[] { 4, -2 }; }
            var lt = (LinetypeTable)_tr.GetObject(_db.LinetypeTableId, OpenMode.ForRead);
            // An existing linetype is reused as is, and its dashes are not checked.
            if (lt.Has(name)) return lt[name];
            if (!lt.IsWriteEnabled) lt.UpgradeOpen();
            var rec = new LinetypeTableRecord { Name = name, AsciiDescription = ascii, NumDashes = dashes.Length };
            double len = 0;
            for (int i = 0; i < dashes.Length; i++) { rec.SetDashLengthAt(i, dashes[i]); len += Math.Abs(dashes[i]); }
            rec.PatternLength = len;
            var id = lt.Add(rec); _tr.AddNewlyCreatedDBObject(rec, true);
            return id;
        }

        private void EnsureTextStyle()
        {
            var ts = (TextStyleTable)_tr.GetObject(_db.TextStyleTableId, OpenMode.ForRead);
            // An existing style is reused, and its font is not changed.
            if (ts.Has(TextStyleName)) { _textStyle = ts[TextStyleName]; return; }
            ts.UpgradeOpen();
            var fonts = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
            // Fonts are tried in order ISOCPEUR, then GOST type A, then Arial. Only the system
            // Fonts folder is checked.
            string typeface = File.Exists(Path.Combine(fonts, "isocpeur.ttf")) ? "ISOCPEUR"
                            : (File.Exists(Path.Combine(fonts, "GOST_A.TTF")) || File.Exists(Path.Combine(fonts, "GOST type A.ttf"))) ? "GOST type A" : "Arial";
            var rec = new TextStyleTableRecord { Name = TextStyleName, ObliquingAngle = 15 * Math.PI / 180 };
            rec.Font = new Autodesk.AutoCAD.GraphicsInterface.FontDescriptor(typeface, false, false, 0, 0);
            _textStyle = ts.Add(rec); _tr.AddNewlyCreatedDBObject(rec, true);
        }

        private void EnsureDimStyle()
        {
            var dt = (DimStyleTable)_tr.GetObject(_db.DimStyleTableId, OpenMode.ForRead);
            // One style per rounded scale and unit, for example ТР_Размеры_100. The _м suffix is
            // added only when _unit is below 1.
            var name = "ТР_Размеры_" + _scale.ToString("0") + (_unit < 1 ? "_м" : "");
            DimStyleTableRecord rec;
            if (dt.Has(name)) { _dimStyle = dt[name]; rec = (DimStyleTableRecord)_tr.GetObject(_dimStyle, OpenMode.ForWrite); }
            else
            {
                dt.UpgradeOpen();
                rec = new DimStyleTableRecord { Name = name };
                _dimStyle = dt.Add(rec); _tr.AddNewlyCreatedDBObject(rec, true);
            }
            // The settings are rewritten even for an existing style, so it always matches the
            // current scale and unit.
            var f = _scale * _unit; // все размеры — в единицах базы, коэффициент на единицу базы
            // Paper sizes below are multiplied by Dimscale. Dimlfac divides by _unit, so measured
            // lengths read in millimetres.
            rec.Dimscale = f; rec.Dimlfac = 1.0 / _unit;
            rec.Dimtxt = 2.5; rec.Dimtxsty = _textStyle;
            // A non-zero Dimtsz draws oblique ticks instead of arrowheads.
            rec.Dimtsz = 1.2; rec.Dimexe = 1.5; rec.Dimexo = 1.0; rec.Dimdle = 1.5; rec.Dimgap = 0.8;
            // Text sits above the dimension line and is aligned with it, both inside and outside
            // the extension lines.
            rec.Dimtad = 1; rec.Dimtih = false; rec.Dimtoh = false;
            rec.Dimdec = 0;
            rec.Dimzin = 8; // подавлять конечные нули
            rec.Dimtmove = 1; // при сдвиге текста добавлять выноску
        }
    }
}
