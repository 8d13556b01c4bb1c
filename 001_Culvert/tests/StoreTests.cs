/*
 * Exercises CulvertStore against an in-memory Database. Definitions saved into a named dictionary
 * must come back field for field, sorted by name. Handle lists are saved, read and deleted along
 * with their pipe. Foreign records in the dictionary are skipped, and handle strings resolve only
 * to objects that are not erased.
 */
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Culvert.Acad.Model;
using Culvert.Acad.Storage;
using Culvert.Core;
using Xunit;

namespace Culvert.Acad.Tests
{
    public class StoreTests
    {
        [Fact]
        public void SaveThenLoadAll_GivesBackEveryField_SortedByName()
        {
            var db = new Database();
            // Nearly every property is set, so the property-by-property comparison below covers
            // them.
            var b = new CulvertSettings
            {
                Name = "Труба Б", Diameter = 1500, Barrels = 2, Foundation = FoundationType.Type1,
                InletWings = false, LinkAuto = false, LinkLayoutText = "2,0×4 + 1,5×2",
                InletElevation = 120.15, OutletElevation = 119.8, LeftEdgeElevation = 126.4, RightEdgeElevation = 126.1,
                LeftEdgeOffset = 7.5, RightEdgeOffset = 6.25, AxisElevation = 126.6, LeftSlope = 2, RightSlope = 1.75,
                SkewAngle = 75, Subsoil = SubsoilType.Clay, Strengthening = false, InletApron = 1.5, OutletApron = 3,
                RiprapLength = 4, RiprapDepth = 1.2, Scale = 200, UnitsMeters = true, InsertX = 1500.5, InsertY = -320,
                HasDrawing = true,
            };
            var a = new CulvertSettings { Name = "Труба А" };
            using (var tr = db.TransactionManager.StartTransaction())
            {
                CulvertStore.Save(db, tr, b);
                // a is saved after b yet is expected first, so LoadAll must sort rather than keep
                // the save order.
                CulvertStore.Save(db, tr, a);
                CulvertStore.SaveHandles(db, tr, b.Id, new[] { "2A", "FF" });
                tr.Commit();

                // The definition is longer than one 250-character chunk.
                var dict = (DBDictionary)tr.GetObject(((DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead))
                    .GetAt(CulvertStore.DictName), OpenMode.ForRead);
                // More than one value shows the definition was split into chunks. GetAt(b.Id)
                // shows records are keyed by the pipe's Id.
                Assert.True(((Xrecord)tr.GetObject(dict.GetAt(b.Id), OpenMode.ForRead)).Data.AsArray().Length > 1);
            }

            // The handle record is skipped: two pipes, the later saved first by name.
            var all = CulvertStore.LoadAll(db);
            Assert.Equal(new[] { "Труба А", "Труба Б" }, all.Select(s => s.Name));
            // Reflection compares every public property with object.Equals and names the failing
            // property.
            foreach (var p in typeof(CulvertSettings).GetProperties())
                Assert.True(Equals(p.GetValue(b), p.GetValue(all[1])), p.Name);

            using (var tr = db.TransactionManager.StartTransaction())
            {
                Assert.Equal(new[] { "2A", "FF" }, CulvertStore.LoadHandles(db, tr, b.Id));
                // Deleting the pipe also removes its handle list, as the next transaction shows.
                CulvertStore.Delete(db, tr, b.Id);
                tr.Commit();
            }
            using (var tr = db.TransactionManager.StartTransaction())
                Assert.Empty(CulvertStore.LoadHandles(db, tr, b.Id));
            Assert.Equal(a.Id, Assert.Single(CulvertStore.LoadAll(db)).Id);
        }

        [Fact]
        public void LoadAll_SkipsRecordsThatAreNoDefinition()
        {
            var db = new Database();
            // A new database has no store dictionary yet, and LoadAll gives an empty list instead
            // of failing.
            Assert.Empty(CulvertStore.LoadAll(db));
            using (var tr = db.TransactionManager.StartTransaction())
            {
                CulvertStore.Save(db, tr, new CulvertSettings());
                var dict = (DBDictionary)tr.GetObject(((DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead))
                    .GetAt(CulvertStore.DictName), OpenMode.ForWrite);
                // A text value that doesn't parse as a definition must be skipped, not make
                // LoadAll fail.
                dict.SetAt("BROKEN", new Xrecord { Data = new ResultBuffer(new TypedValue((int)DxfCode.Text, "<nope")) });
                tr.Commit();
            }
            Assert.Single(CulvertStore.LoadAll(db));
        }

        [Fact]
        public void Resolve_FindsLiveHandlesOnly()
        {
            var db = new Database();
            ObjectId id;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var dict = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite);
                id = dict.SetAt("X", new Xrecord());
                tr.Commit();
            }
            Assert.Equal(id, CulvertStore.Resolve(db, id.Handle.ToString()));
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // Erase(true) marks the object erased while its handle still exists. Resolve must
                // then give a null id.
                tr.GetObject(id, OpenMode.ForWrite).Erase(true);
                tr.Commit();
            }
            Assert.True(CulvertStore.Resolve(db, id.Handle.ToString()).IsNull);
            // A string that names no object also gives a null id rather than throwing.
            Assert.True(CulvertStore.Resolve(db, "zz").IsNull);
        }
    }
}
