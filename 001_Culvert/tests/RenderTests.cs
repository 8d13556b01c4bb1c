/*
 * Tests that a `SheetRenderer` writes a sheet into a fresh AutoCAD `Database`. The first test
 * builds the sheet from `CulvertService.Calculate` and the default `CulvertSettings`, renders it,
 * and then reopens the database to check layers, linetypes, text and dimension styles, tags, text
 * items and linetype scale. The second test renders one hatch of every `HatchKind` and checks the
 * pattern name and scale each one gets. Both tests read the renderer's `Handles` only after the
 * render transaction has committed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Culvert.Acad.Drawing;
using Culvert.Acad.Model;
using Culvert.Acad.Services;
using Culvert.Acad.Storage;
using Culvert.Core.Drawing;
using Xunit;

namespace Culvert.Acad.Tests
{
    public class RenderTests
    {
        /// <summary>
        /// Renders inside its own transaction and commits before returning, so the entities exist
        /// when callers reopen the database; `Warnings` and `Handles` are still read from the
        /// returned renderer afterwards.
        /// </summary>
        private static SheetRenderer Render(Database db, Sheet sheet, string id, double scale)
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var r = new SheetRenderer(db, tr, id, new Point3d(1000, 2000, 0), 1.0, scale);
                r.Render(sheet);
                tr.Commit();
                return r;
            }
        }

        [Fact]
        public void Render_CalculatedSheet_MakesLayersStylesAndTaggedEntities()
        {
            var s = new CulvertSettings();
            // The assertions below expect the default settings to give a scale of 100, since they
            // look up the dimension style ending in 100 and expect 500-unit text.
            var sheet = SheetBuilder.Build(CulvertService.Calculate(s), s.Scale);
            var db = new Database();
            var r = Render(db, sheet, s.Id, s.Scale);
            Assert.Empty(r.Warnings);

            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                var layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                // Every layer listed in `Layers.All` must exist after a render, even layers that
                // no item of this sheet uses.
                Assert.All(Layers.All, l => Assert.True(layers.Has(l.Name), l.Name));
                var linetypes = (LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead);
                Assert.Equal(linetypes["ТР_Штриховая"], ((LayerTableRecord)tr.GetObject(layers[Layers.Hidden], OpenMode.ForRead)).LinetypeObjectId);
                Assert.Equal(linetypes["ТР_Осевая"], ((LayerTableRecord)tr.GetObject(layers[Layers.Axis], OpenMode.ForRead)).LinetypeObjectId);

                var textStyle = ((TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead))[SheetRenderer.TextStyleName];
                var dimStyle = (DimStyleTableRecord)tr.GetObject(
                    ((DimStyleTable)tr.GetObject(db.DimStyleTableId, OpenMode.ForRead))["ТР_Размеры_100"], OpenMode.ForRead);
                // The dimension style must use the renderer's own text style, and its `Dimscale`
                // must equal the sheet scale.
                Assert.Equal(textStyle, dimStyle.Dimtxsty);
                Assert.Equal(100, dimStyle.Dimscale);

                var space = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                var drawn = space.Cast<ObjectId>().ToList();
                // Model space must hold exactly the renderer's handles, compared without regard to
                // order, so no entity is drawn without being recorded.
                Assert.Equal(drawn.Select(id => id.Handle.ToString()).OrderBy(h => h), r.Handles.OrderBy(h => h));
                foreach (var h in r.Handles)
                    Assert.Equal(s.Id, CulvertStore.GetTag(tr.GetObject(CulvertStore.Resolve(db, h), OpenMode.ForRead)));

                var objects = drawn.Select(id => tr.GetObject(id, OpenMode.ForRead)).ToList();
                var texts = objects.OfType<DBText>().ToList();
                // Each `PText` in the sheet must become exactly one `DBText`.
                Assert.Equal(sheet.Items.OfType<PText>().Count(), texts.Count);
                var title = texts.Single(t => t.TextString == "1-1");
                Assert.Equal(textStyle, title.TextStyleId);
                Assert.Equal(500, title.Height);   // 5 mm on paper at 1:100
                // The title's X equals the X of the origin passed in `Render`, so the "1-1" text
                // sits at the origin's X.
                Assert.Equal(1000, title.Position.X, 6);

                // Polylines on the hidden or axis layer and circles on the hidden layer are the
                // dashed entities whose linetype scale is checked.
                var dashed = objects.OfType<Entity>()
                    .Where(e => e is Polyline && (e.LayerId == layers[Layers.Hidden] || e.LayerId == layers[Layers.Axis])
                        || e is Circle && e.LayerId == layers[Layers.Hidden]).ToList();
                Assert.NotEmpty(dashed);
                Assert.All(dashed, e => Assert.Equal(100, e.LinetypeScale));   // the sheet scale survives SetDatabaseDefaults
            }
        }

        [Fact]
        public void Render_HatchesTakeThePatternOfTheirKind()
        {
            // A 1000 by 1000 square, given in drawing units, that serves as the boundary for every
            // hatch.
            var square = new[] { new P(0, 0), new P(1000, 0), new P(1000, 1000), new P(0, 1000) };
            var sheet = new Sheet();
            var kinds = (HatchKind[])Enum.GetValues(typeof(HatchKind));
            // One hatch per enum value, added in enum order, so the renderer's handles come back
            // in the same order as `kinds`.
            foreach (var k in kinds) sheet.Hatch(k, square);
            var db = new Database();
            var r = Render(db, sheet, "H", 100);

            var expected = new Dictionary<HatchKind, (string, double)>
            {
                [HatchKind.Precast] = ("ANSI31", 50), [HatchKind.Monolith] = ("AR-CONC", 2), [HatchKind.SandGravel] = ("AR-SAND", 2),
                [HatchKind.Gravel] = ("GRAVEL", 12), [HatchKind.Stone] = ("GRAVEL", 30), [HatchKind.Fill] = ("ANSI37", 60),
                [HatchKind.Apron] = ("AR-SAND", 8), [HatchKind.Solid] = ("SOLID", 1),
            };
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                var hatches = r.Handles.Select(h => (Hatch)tr.GetObject(CulvertStore.Resolve(db, h), OpenMode.ForRead)).ToList();
                // Sequence equality requires the renderer to keep handles in insertion order; the
                // scale is rounded to 6 digits to absorb floating-point error.
                Assert.Equal(kinds.Select(k => expected[k]), hatches.Select(h => (h.PatternName, Math.Round(h.PatternScale, 6))));
                // Each hatch is built from the single square boundary, so it must have exactly one
                // loop.
                Assert.All(hatches, h => Assert.Equal(1, h.NumberOfLoops));
            }
        }
    }
}
