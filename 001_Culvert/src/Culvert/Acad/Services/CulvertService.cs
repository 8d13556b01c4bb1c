/*
 * Runs the culvert actions against an open drawing: licence check, calculation, rendering and
 * storage. Build validates and calculates first. Then, inside one document lock and one
 * transaction, it erases the culvert's previous objects, renders the new sheet, and stores the
 * handle list and the settings before committing. An exception before Commit therefore leaves the
 * database unchanged. Delete and Save use the same lock-and-transaction pattern over the storage
 * helpers.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Windows;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

using Culvert.Acad.Drawing;
using Culvert.Acad.Model;
using Culvert.Acad.Storage;
using Culvert.Core;
using Culvert.Core.Drawing;

using PrilaRel.Shared.Licensing;

using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Culvert.Acad.Services {
    internal static class CulvertService {
        public const string Product = "culvert";

        /// <summary>
        /// The version string is the assembly version cut to three parts, e.g. 2.1.0 from 2.1.0.5.
        /// </summary>
        public static readonly ProductLicense License =
            new ProductLicense("culvert", typeof(CulvertService).Assembly
                .GetName().Version.ToString(3), "в палитре «Водопропускные трубы» (команда TR)");

        public static void EnsureLicense() {
            // A denied licence becomes a UserException carrying the licence's own reason text.
            if (!License.CanUse) throw new UserException(License.DenyReason());
        }

        // Расчёт трубы по параметрам; ошибки входных данных превращаются в UserException.
        public static CulvertDesign Calculate(CulvertSettings s) {
            try {
                // ArgumentException and its subclasses thrown by the designer become UserException
                // with the same message; other exception types pass through unchanged.
                return Designer.Design(s.ToInput());
            } catch (System.ArgumentException e) {
                throw new UserException(e.Message);
            }
        }

        public static CulvertDesign Build(Document doc, CulvertSettings s) {
            EnsureLicense();
            // Checked before calculating or locking the document, so a bad scale leaves the
            // drawing untouched.
            if (s.Scale < 10 || s.Scale > 1000) {
                throw new UserException("Масштаб чертежа — от 1:10 до 1:1000.");
            }
            // Calculation and sheet layout run outside the transaction; the database is touched
            // only after both succeed.
            CulvertDesign d = Calculate(s);
            Sheet sheet = SheetBuilder.Build(d, s.Scale);

            Database db = doc.Database;
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction()) {
                // Old objects are removed first, so a rebuild replaces the previous drawing
                // instead of adding a second copy.
                Erase(db, tr, s.Id);
                SheetRenderer r = new SheetRenderer(db, tr, s.Id, new Point3d(s.InsertX, s.InsertY, 0.0),
                    s.UnitFactor, s.Scale);
                r.Render(sheet);
                // Renderer warnings are added to the design warnings so that both are printed
                // below the summary.
                d.Warnings.AddRange(r.Warnings);

                // Set before Save so that the stored XML records that a drawing exists.
                s.HasDrawing = true;
                CulvertStore.SaveHandles(db, tr, s.Id, r.Handles);
                CulvertStore.Save(db, tr, s);
                tr.Commit();
            }

            // The ru-RU culture prints a decimal comma; with Barrels 2 and Diameter 1500, the
            // opening reads 2×1,5 м.
            CultureInfo ru = CultureInfo.GetCultureInfo("ru-RU");
            doc.Editor.WriteMessage(string.Format(ru,
                "\nТруба «{0}»: отв. {1}{2:0.##} м, длина {3:0.00} м, звенья {4} ({5}) — {6} шт.",
                s.Name, s.Barrels == 2 ? "2×" : "", s.Diameter / 1000.0, d.Length / 1000.0,
                d.LinkMarks, LinkLayout.Format(d.LinkLayout), d.LinkCount));
            foreach (string w in d.Warnings) {
                doc.Editor.WriteMessage("\n  ! " + w);
            }
            return d;
        }

        /// <summary>
        /// Returns the count of erased objects. Each stored handle is resolved and skipped if it is
        /// missing or erased; the object is erased only when its tag still equals this id.
        /// </summary>
        private static int Erase(Database db, Transaction tr, string id) {
            int n = 0;
            foreach (string handle in CulvertStore.LoadHandles(db, tr, id)) {
                ObjectId oid = CulvertStore.Resolve(db, handle);
                if (oid.IsNull) {
                    continue;
                }
                DBObject o = tr.GetObject(oid, OpenMode.ForRead, false, true); // стёртого не берём
                if (CulvertStore.GetTag(o) != id) {
                    continue; // хэндл переиспользован чужим объектом — не трогаем
                }
                // Reopened through the transaction: UpgradeOpen would fail on a locked layer.
                o = tr.GetObject(oid, OpenMode.ForWrite, false, true);
                o.Erase(true);
                ++n;
            }
            // The handle list is emptied even when some handles could not be resolved, so those
            // entries are not tried again on the next build.
            CulvertStore.SaveHandles(db, tr, id, new string[0]);
            return n;
        }

        // Стереть чертёж; определение в словаре удаляется только по явной просьбе.
        public static void Delete(Document doc, CulvertSettings s, bool removeParametersBlock) {
            EnsureLicense();
            Database db = doc.Database;
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction()) {
                Erase(db, tr, s.Id);
                // Either removes the definition and handle records entirely, or keeps the
                // definition and stores it with HasDrawing cleared.
                if (removeParametersBlock) {
                    CulvertStore.Delete(db, tr, s.Id);
                } else {
                    s.HasDrawing = false;
                    CulvertStore.Save(db, tr, s);
                }
                tr.Commit();
            }
        }

        // Сохранить определение без рисования.
        public static void Save(Document doc, CulvertSettings s) {
            Database db = doc.Database;
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction()) {
                // Writes only the settings record; drawn objects and their handle list stay as
                // they are.
                CulvertStore.Save(db, tr, s);
                tr.Commit();
            }
        }
    }
}
