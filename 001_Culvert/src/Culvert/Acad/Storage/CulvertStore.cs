/*
 * Keeps each culvert's settings and drawn-object handles in a named dictionary placed under the
 * drawing's named objects dictionary. Settings are serialized to XML and split into text chunks
 * inside an Xrecord keyed by the culvert id. Handles go into a second Xrecord keyed by the id plus
 * the _ENT suffix. Drawn entities carry the id in XData under a registered application name, which
 * lets a resolved handle be checked against its culvert. Callers supply the transaction, except
 * for LoadAll, which opens its own.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

using Culvert.Acad.Model;

namespace Culvert.Acad.Storage {
    /// <summary>
    /// Хранилище коллекции труб в чертеже. В словаре PRILAREL_CULVERT лежит XML-определение
    /// каждой трубы и отдельная запись со списком хэндлов её нарисованных объектов.
    /// </summary>
    internal static class CulvertStore {
        public const string DictName = "PRILAREL_CULVERT";

        /// <summary>
        /// Application name for the XData tag. AutoCAD requires this name to be in the RegApp
        /// table, which EnsureRegApp ensures, before XData under it can be attached.
        /// </summary>
        public const string RegApp = "PRILAREL_CULVERT";

        private const string EntSuffix = "_ENT";
        /// <summary>
        /// Maximum characters per stored text value; e.g. 600 characters of XML become 250, 250 and
        /// 100, and Deserialize joins them back in that order.
        /// </summary>
        private const int Chunk = 250;

        /// <summary>
        /// Built once and reused by every save and load.
        /// </summary>
        private static readonly XmlSerializer Serializer =
            new XmlSerializer(typeof(CulvertSettings));

        public static List<CulvertSettings> LoadAll(Database db) {
            List<CulvertSettings> list = new List<CulvertSettings>();
            // Opens its own open-close transaction, so no outer transaction is needed; nothing is
            // modified in it.
            using (OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction()) {
                DBDictionary dict = GetDict(db, tr, false);
                if (dict != null) {
                    foreach (DBDictionaryEntry de in dict) {
                        // Handle-list records share the dictionary and are skipped by their
                        // suffix.
                        if (de.Key.EndsWith(EntSuffix, StringComparison.Ordinal)) {
                            continue;
                        }
                        Xrecord xr = tr.GetObject(de.Value, OpenMode.ForRead) as Xrecord;
                        // Entries that are not Xrecords, or whose XML cannot be read, yield null
                        // and are left out.
                        CulvertSettings s = Deserialize(xr == null ? null : xr.Data);
                        if (s != null) {
                            list.Add(s);
                        }
                    }
                }
                tr.Commit();
            }
            // Sorted by name using the current culture's ordering.
            list.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCulture));
            return list;
        }

        public static void Save(Database db, Transaction tr, CulvertSettings s) {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            using (StringWriter sw = new StringWriter(sb)) {
                Serializer.Serialize(sw, s);
            }
            string xml = sb.ToString();
            ResultBuffer rb = new ResultBuffer();
            for (int i = 0; i < xml.Length; i += Chunk) {
                rb.Add(new TypedValue((int)DxfCode.Text, xml.Substring(i, Math.Min(Chunk, xml.Length - i))));
            }
            // Creates the dictionary on the first save and overwrites any existing record for this
            // id.
            SetData(GetDict(db, tr, true), tr, s.Id, rb);
        }

        public static void Delete(Database db, Transaction tr, string id) {
            DBDictionary dict = GetDict(db, tr, false);
            if (dict == null) {
                return;
            }
            // Removes both the definition and the handle list; keys that are absent are skipped.
            foreach (string key in new[] { id, id + EntSuffix }) {
                if (!dict.Contains(key)) {
                    continue;
                }
                // Upgraded only once, on the first key actually found.
                if (!dict.IsWriteEnabled) {
                    dict.UpgradeOpen();
                }
                ObjectId oid = dict.GetAt(key);
                dict.Remove(key);
                // Removing the key does not erase the Xrecord itself, so the Xrecord is erased
                // explicitly.
                tr.GetObject(oid, OpenMode.ForWrite).Erase(true);
            }
        }

        public static List<string> LoadHandles(Database db, Transaction tr, string id) {
            List<string> list = new List<string>();
            DBDictionary dict = GetDict(db, tr, false);
            // With no dictionary or no handle record, there is nothing to erase, so an empty list
            // is returned.
            if (dict == null || !dict.Contains(id + EntSuffix)) {
                return list;
            }
            Xrecord xr = (Xrecord)tr.GetObject(dict.GetAt(id + EntSuffix), OpenMode.ForRead);
            if (xr.Data != null) {
                foreach (TypedValue tv in xr.Data) {
                    list.Add((string)tv.Value);
                }
            }
            return list;
        }

        public static void SaveHandles(Database db, Transaction tr, string id, IEnumerable<string> handles) {
            ResultBuffer rb = new ResultBuffer();
            foreach (string h in handles) {
                rb.Add(new TypedValue((int)DxfCode.Text, h));
            }
            // An empty sequence still writes the record, with an empty buffer; Erase relies on
            // this to clear the list.
            SetData(GetDict(db, tr, true), tr, id + EntSuffix, rb);
        }

        public static void EnsureRegApp(Database db, Transaction tr) {
            RegAppTable rat = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
            // The name is added at most once per drawing.
            if (rat.Has(RegApp)) {
                return;
            }
            rat.UpgradeOpen();
            RegAppTableRecord rec = new RegAppTableRecord();
            rec.Name = RegApp;
            rat.Add(rec);
            tr.AddNewlyCreatedDBObject(rec, true);
        }

        public static void Tag(Entity e, string id) {
            // XData begins with the 1001 application name, followed by the id as a 1000 string;
            // GetTag reads the id back by position.
            e.XData = new ResultBuffer(
                new TypedValue(1001, RegApp),
                new TypedValue(1000, id));
        }

        public static string GetTag(DBObject o) {
            using (ResultBuffer rb = o.GetXDataForApplication(RegApp)) {
                if (rb == null) {
                    return null;
                }
                TypedValue[] tvs = rb.AsArray();
                // Index 0 is the application name and index 1 the id; a shorter buffer or a
                // non-string value yields null.
                return tvs.Length > 1 ? tvs[1].Value as string : null;
            }
        }

        public static ObjectId Resolve(Database db, string handle) {
            try {
                ObjectId id;
                // Handles are stored as hex text, e.g. "2A3F" parses to 10815. Unknown handles,
                // erased objects and non-hex text all return ObjectId.Null.
                if (db.TryGetObjectId(new Handle(
                        Convert.ToInt64(handle, 16)), out id) && !id.IsErased) {
                    return id;
                }
            } catch (FormatException) {
            }
            return ObjectId.Null;
        }

        private static DBDictionary GetDict(Database db, Transaction tr, bool create) {
            DBDictionary gdict = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
            // Returned open for reading; callers upgrade it when they need to write.
            if (gdict.Contains(DictName)) {
                return (DBDictionary)tr.GetObject(gdict.GetAt(DictName), OpenMode.ForRead);
            }
            if (!create) {
                return null;
            }
            // The named objects dictionary is upgraded only when the culvert dictionary has to be
            // created.
            gdict.UpgradeOpen();
            DBDictionary dict = new DBDictionary();
            gdict.SetAt(DictName, dict);
            tr.AddNewlyCreatedDBObject(dict, true);
            return dict;
        }

        private static void SetData(DBDictionary dict, Transaction tr, string key, ResultBuffer rb) {
            if (dict.Contains(key)) {
                // An existing record has its data replaced in place and keeps its object id.
                Xrecord rec = (Xrecord)tr.GetObject(dict.GetAt(key), OpenMode.ForWrite);
                rec.Data = rb;
                return;
            }
            if (!dict.IsWriteEnabled) {
                dict.UpgradeOpen();
            }
            Xrecord xr = new Xrecord();
            xr.Data = rb;
            dict.SetAt(key, xr);
            tr.AddNewlyCreatedDBObject(xr, true);
        }

        private static CulvertSettings Deserialize(ResultBuffer rb) {
            if (rb == null) {
                return null;
            }
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (TypedValue tv in rb) {
                // Non-string values append nothing, so the text is the chunks joined in their
                // stored order.
                sb.Append(tv.Value as string);
            }
            try {
                using (StringReader sr = new StringReader(sb.ToString())) {
                    return (CulvertSettings)Serializer.Deserialize(sr);
                }
            } catch (InvalidOperationException) {
                return null;
            }
        }
    }
}
