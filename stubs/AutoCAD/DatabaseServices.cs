// Stand-in for AutoCAD (not the real API): a plain in-memory drawing with the members that the
// plug-in calls. Objects get hex handles when they join the database; a transaction hands out the
// objects themselves and closes them when it ends. There is no undo: a transaction that is not
// committed keeps what it changed. No graphics are computed and no DWG file is read or written.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using AcException = Autodesk.AutoCAD.Runtime.Exception;
using ErrorStatus = Autodesk.AutoCAD.Runtime.ErrorStatus;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode { ForRead, ForWrite, ForNotify }
    public enum DxfCode { Text = 1, ExtendedDataRegAppName = 1001 }
    public enum LineWeight { LineWeight018 = 18, LineWeight050 = 50 }
    public enum MeasurementValue { English, Metric }
    public enum AttachmentPoint { BaseLeft, BaseCenter, BaseRight, MiddleLeft, MiddleCenter, MiddleRight }
    public enum HatchPatternType { UserDefined, PreDefined, CustomDefined }
    public enum HatchLoopTypes { Default = 0 }
    public enum HatchStyle { Normal, Outer, Ignore }

    public struct Handle
    {
        public Handle(long value) { Value = value; }
        public long Value { get; }
        public override string ToString() => Value.ToString("X");
    }

    public struct ObjectId : IEquatable<ObjectId>
    {
        internal ObjectId(DBObject o) { Object = o; }
        internal DBObject Object { get; }
        public static ObjectId Null => default;
        public bool IsNull => Object == null;
        public bool IsErased => Object != null && Object.IsErased;
        public Handle Handle => Object?.Handle ?? default;
        public bool Equals(ObjectId other) => ReferenceEquals(Object, other.Object);
        public override bool Equals(object obj) => obj is ObjectId id && Equals(id);
        public override int GetHashCode() => Object?.GetHashCode() ?? 0;
        public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);
        public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);
    }

    public struct TypedValue
    {
        public TypedValue(int typeCode, object value) { TypeCode = (short)typeCode; Value = value; }
        public short TypeCode { get; }
        public object Value { get; }
    }

    public sealed class ResultBuffer : IEnumerable<TypedValue>, IDisposable
    {
        private readonly List<TypedValue> _values;
        public ResultBuffer() { _values = new List<TypedValue>(); }
        public ResultBuffer(params TypedValue[] values) { _values = values.ToList(); }
        public void Add(TypedValue value) => _values.Add(value);
        public TypedValue[] AsArray() => _values.ToArray();
        public IEnumerator<TypedValue> GetEnumerator() => _values.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        /// <summary>
        /// Disposing does nothing here, while AutoCAD's ResultBuffer frees the native chain it
        /// wraps.
        /// </summary>
        public void Dispose() { }
    }

    public struct DBDictionaryEntry
    {
        public DBDictionaryEntry(string key, ObjectId value) { Key = key; Value = value; }
        public string Key { get; }
        public ObjectId Value { get; }
    }

    public abstract class DBObject
    {
        // XData by application name, each group starting with its 1001 value.
        private readonly Dictionary<string, List<TypedValue>> _xdata = new Dictionary<string, List<TypedValue>>(StringComparer.OrdinalIgnoreCase);

        public Database Database { get; internal set; }
        public ObjectId ObjectId => Database == null ? ObjectId.Null : new ObjectId(this);
        public Handle Handle { get; internal set; }
        public bool IsErased { get; private set; }
        /// <summary>A new object is open for write until its transaction ends.</summary>
        public bool IsWriteEnabled { get; internal set; } = true;

        public void UpgradeOpen()
        {
            if (IsWriteEnabled) throw new AcException(ErrorStatus.WasOpenForWrite);
            IsWriteEnabled = true;
        }

        public void Erase() => Erase(true);

        public void Erase(bool erasing)
        {
            RequireWrite();
            IsErased = erasing;
        }

        /// <summary>Setting XData replaces the groups of the applications it names; each must be registered.</summary>
        public ResultBuffer XData
        {
            get => _xdata.Count == 0 ? null : new ResultBuffer(_xdata.Values.SelectMany(g => g).ToArray());
            // Unlike AutoCAD, which needs the object open for write before XData can be set, this
            // setter makes no write check.
            set
            {
                List<TypedValue> group = null;
                foreach (var tv in value ?? new ResultBuffer())
                {
                    if (tv.TypeCode == (short)DxfCode.ExtendedDataRegAppName)
                    {
                        var app = (string)tv.Value;
                        if (Database != null && !((RegAppTable)Database.RegAppTableId.Object).Has(app))
                            throw new AcException(ErrorStatus.InvalidInput);
                        _xdata[app] = group = new List<TypedValue>();
                    }
                    else if (group == null) throw new AcException(ErrorStatus.InvalidInput);
                    group.Add(tv);
                }
            }
        }

        public ResultBuffer GetXDataForApplication(string application) =>
            _xdata.TryGetValue(application, out var g) ? new ResultBuffer(g.ToArray()) : null;

        internal void RequireWrite()
        {
            if (!IsWriteEnabled) throw new AcException(ErrorStatus.NotOpenForWrite);
        }
    }

    /// <summary>
    /// AutoCAD needs the Xrecord open for write before Data can be set, but this property makes no
    /// such check.
    /// </summary>
    public sealed class Xrecord : DBObject
    {
        public ResultBuffer Data { get; set; }
    }

    public sealed class DBDictionary : DBObject, IEnumerable<DBDictionaryEntry>
    {
        private readonly SortedDictionary<string, DBObject> _entries = new SortedDictionary<string, DBObject>(StringComparer.OrdinalIgnoreCase);

        public bool Contains(string key) => _entries.ContainsKey(key);

        public ObjectId GetAt(string key) =>
            _entries.TryGetValue(key, out var o) ? o.ObjectId : throw new AcException(ErrorStatus.KeyNotFound);

        public ObjectId SetAt(string key, DBObject value)
        {
            RequireWrite();
            _entries[key] = value;
            return Database.Join(value);
        }

        /// <summary>
        /// Returns nothing here, while AutoCAD's Remove returns the ObjectId of the entry it took
        /// out.
        /// </summary>
        public void Remove(string key)
        {
            RequireWrite();
            if (!_entries.Remove(key)) throw new AcException(ErrorStatus.KeyNotFound);
        }

        public IEnumerator<DBDictionaryEntry> GetEnumerator() =>
            _entries.Select(e => new DBDictionaryEntry(e.Key, e.Value.ObjectId)).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class SymbolTable : DBObject
    {
        private readonly Dictionary<string, SymbolTableRecord> _records = new Dictionary<string, SymbolTableRecord>(StringComparer.OrdinalIgnoreCase);

        public bool Has(string name) => _records.TryGetValue(name, out var r) && !r.IsErased;

        public ObjectId this[string name] => Has(name) ? _records[name].ObjectId : throw new AcException(ErrorStatus.KeyNotFound);

        public ObjectId Add(SymbolTableRecord record)
        {
            RequireWrite();
            if (Has(record.Name)) throw new AcException(ErrorStatus.DuplicateRecordName);
            _records[record.Name] = record;
            return Database.Join(record);
        }
    }

    public sealed class BlockTable : SymbolTable { }
    public sealed class LayerTable : SymbolTable { }
    public sealed class LinetypeTable : SymbolTable { }
    public sealed class TextStyleTable : SymbolTable { }
    public sealed class DimStyleTable : SymbolTable { }
    public sealed class RegAppTable : SymbolTable { }

    public abstract class SymbolTableRecord : DBObject
    {
        public string Name { get; set; }
    }

    public sealed class RegAppTableRecord : SymbolTableRecord { }

    public sealed class LayerTableRecord : SymbolTableRecord
    {
        public Colors.Color Color { get; set; }
        public LineWeight LineWeight { get; set; }
        public ObjectId LinetypeObjectId { get; set; }
    }

    public sealed class LinetypeTableRecord : SymbolTableRecord
    {
        private double[] _dashes = new double[0];
        public string AsciiDescription { get; set; }
        public int NumDashes { get => _dashes.Length; set => Array.Resize(ref _dashes, value); }
        public void SetDashLengthAt(int index, double value) => _dashes[index] = value;
        public double PatternLength { get; set; }
    }

    public sealed class TextStyleTableRecord : SymbolTableRecord
    {
        public double ObliquingAngle { get; set; }
        public FontDescriptor Font { get; set; }
    }

    public sealed class DimStyleTableRecord : SymbolTableRecord
    {
        public double Dimscale { get; set; } = 1;
        public double Dimlfac { get; set; } = 1;
        public double Dimtxt { get; set; }
        public ObjectId Dimtxsty { get; set; }
        public double Dimtsz { get; set; }
        public double Dimexe { get; set; }
        public double Dimexo { get; set; }
        public double Dimdle { get; set; }
        public double Dimgap { get; set; }
        public int Dimtad { get; set; }
        public bool Dimtih { get; set; }
        public bool Dimtoh { get; set; }
        public int Dimdec { get; set; }
        public int Dimzin { get; set; }
        public int Dimtmove { get; set; }
    }

    public sealed class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>
    {
        private readonly List<Entity> _entities = new List<Entity>();

        public ObjectId AppendEntity(Entity entity)
        {
            RequireWrite();
            _entities.Add(entity);
            return Database.Join(entity);
        }

        public IEnumerator<ObjectId> GetEnumerator() => _entities.Select(e => e.ObjectId).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class Entity : DBObject
    {
        public ObjectId LayerId { get; set; }
        public double LinetypeScale { get; set; } = 1;

        /// <summary>
        /// AutoCAD also copies the current colour, linetype, lineweight and other settings from the
        /// database, and it takes the linetype scale from the current value there; this stub sets
        /// only the layer and a linetype scale of 1.
        /// </summary>
        public void SetDatabaseDefaults(Database db)
        {
            LayerId = db.Clayer;
            LinetypeScale = 1;
        }
    }

    public sealed class Polyline : Entity
    {
        private readonly List<Point2d> _vertices;
        public Polyline(int vertices) { _vertices = new List<Point2d>(vertices); }
        /// <summary>
        /// Only the point is kept and the bulge and both widths are dropped, while AutoCAD stores
        /// all three with the vertex.
        /// </summary>
        public void AddVertexAt(int index, Point2d point, double bulge, double startWidth, double endWidth) => _vertices.Insert(index, point);
        public int NumberOfVertices => _vertices.Count;
        public Point2d GetPoint2dAt(int index) => _vertices[index];
        public bool Closed { get; set; }
        public bool Plinegen { get; set; }
    }

    public sealed class Circle : Entity
    {
        public Circle(Point3d center, Vector3d normal, double radius) { Center = center; Normal = normal; Radius = radius; }
        public Point3d Center { get; set; }
        public Vector3d Normal { get; set; }
        public double Radius { get; set; }
    }

    public sealed class DBText : Entity
    {
        public string TextString { get; set; }
        public double Height { get; set; }
        public double Rotation { get; set; }
        public ObjectId TextStyleId { get; set; }
        public AttachmentPoint Justify { get; set; }
        public Point3d Position { get; set; }
        public Point3d AlignmentPoint { get; set; }

        /// <summary>Without font metrics the stand-in puts the position at the alignment point.</summary>
        public void AdjustAlignment(Database db)
        {
            if (Justify != AttachmentPoint.BaseLeft) Position = AlignmentPoint;
        }
    }

    public abstract class Dimension : Entity
    {
        protected Dimension(Point3d xLine1Point, Point3d xLine2Point, Point3d dimLinePoint, string dimensionText, ObjectId dimensionStyle)
        {
            XLine1Point = xLine1Point; XLine2Point = xLine2Point; DimLinePoint = dimLinePoint;
            DimensionText = dimensionText; DimensionStyle = dimensionStyle;
        }
        public Point3d XLine1Point { get; set; }
        public Point3d XLine2Point { get; set; }
        public Point3d DimLinePoint { get; set; }
        public string DimensionText { get; set; }
        public ObjectId DimensionStyle { get; set; }
    }

    public sealed class AlignedDimension : Dimension
    {
        public AlignedDimension(Point3d xLine1Point, Point3d xLine2Point, Point3d dimLinePoint, string dimensionText, ObjectId dimensionStyle)
            : base(xLine1Point, xLine2Point, dimLinePoint, dimensionText, dimensionStyle) { }
    }

    public sealed class RotatedDimension : Dimension
    {
        public RotatedDimension(double rotation, Point3d xLine1Point, Point3d xLine2Point, Point3d dimLinePoint, string dimensionText, ObjectId dimensionStyle)
            : base(xLine1Point, xLine2Point, dimLinePoint, dimensionText, dimensionStyle) { Rotation = rotation; }
        public double Rotation { get; set; }
    }

    public sealed class Hatch : Entity
    {
        private readonly List<Point2d[]> _loops = new List<Point2d[]>();
        public HatchPatternType PatternType { get; private set; }
        public string PatternName { get; private set; }
        public double PatternScale { get; set; } = 1;
        public bool Associative { get; set; }
        public HatchStyle HatchStyle { get; set; }
        public int NumberOfLoops => _loops.Count;

        /// <summary>
        /// Any name that is not blank is accepted here, while AutoCAD looks a predefined name up
        /// among its hatch patterns.
        /// </summary>
        public void SetHatchPattern(HatchPatternType patternType, string patternName)
        {
            if (string.IsNullOrWhiteSpace(patternName)) throw new AcException(ErrorStatus.InvalidInput);
            PatternType = patternType; PatternName = patternName;
        }

        /// <summary>
        /// Only the points are kept. The bulges are checked for count and then dropped, and the
        /// loop type is ignored, while AutoCAD uses the bulges for arc segments and the type to
        /// class the loop.
        /// </summary>
        public void AppendLoop(HatchLoopTypes loopType, Point2dCollection vertices, DoubleCollection bulges)
        {
            if (vertices.Count != bulges.Count) throw new AcException(ErrorStatus.InvalidInput);
            _loops.Add(vertices.ToArray());
        }

        /// <summary>The stand-in draws nothing, so there are no hatch lines to compute.</summary>
        public void EvaluateHatch(bool underEstimateNumLines) { }
    }

    public class Transaction : IDisposable
    {
        private readonly List<DBObject> _opened = new List<DBObject>();

        public DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false, false);

        /// <summary>
        /// A null id throws InvalidInput here, while AutoCAD throws a null-object-id error.
        /// ForNotify behaves like ForRead, and forceOpenOnLockedLayer is ignored.
        /// </summary>
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased, bool forceOpenOnLockedLayer)
        {
            var o = id.Object ?? throw new AcException(ErrorStatus.InvalidInput);
            if (o.IsErased && !openErased) throw new AcException(ErrorStatus.WasErased);
            if (mode == OpenMode.ForWrite) o.IsWriteEnabled = true;
            _opened.Add(o);
            return o;
        }

        /// <summary>
        /// The add flag is ignored here, while AutoCAD takes the object back out of the transaction
        /// when it is false.
        /// </summary>
        public void AddNewlyCreatedDBObject(DBObject obj, bool add) => _opened.Add(obj);

        public void Commit() { }

        /// <summary>Closes every object the transaction handed out or took in.</summary>
        public void Dispose()
        {
            foreach (var o in _opened) o.IsWriteEnabled = false;
            _opened.Clear();
        }
    }

    public sealed class OpenCloseTransaction : Transaction { }

    public sealed class TransactionManager
    {
        public Transaction StartTransaction() => new Transaction();
        public OpenCloseTransaction StartOpenCloseTransaction() => new OpenCloseTransaction();
    }

    public sealed class Database
    {
        private readonly Dictionary<long, DBObject> _objects = new Dictionary<long, DBObject>();
        private long _nextHandle = 1;

        public Database()
        {
            NamedObjectsDictionaryId = Join(new DBDictionary());
            BlockTableId = Join(new BlockTable());
            LayerTableId = Join(new LayerTable());
            LinetypeTableId = Join(new LinetypeTable());
            TextStyleTableId = Join(new TextStyleTable());
            DimStyleTableId = Join(new DimStyleTable());
            RegAppTableId = Join(new RegAppTable());
            ModelSpaceId = ((SymbolTable)BlockTableId.Object).Add(new BlockTableRecord { Name = "*Model_Space" });
            Clayer = ((SymbolTable)LayerTableId.Object).Add(new LayerTableRecord { Name = "0" });
            ContinuousLinetype = ((SymbolTable)LinetypeTableId.Object).Add(new LinetypeTableRecord { Name = "Continuous" });
            ((SymbolTable)TextStyleTableId.Object).Add(new TextStyleTableRecord { Name = "Standard" });
            ((SymbolTable)DimStyleTableId.Object).Add(new DimStyleTableRecord { Name = "Standard" });
            ((SymbolTable)RegAppTableId.Object).Add(new RegAppTableRecord { Name = "ACAD" });
            foreach (var o in _objects.Values) o.IsWriteEnabled = false;
        }

        public ObjectId NamedObjectsDictionaryId { get; }
        public ObjectId BlockTableId { get; }
        public ObjectId LayerTableId { get; }
        public ObjectId LinetypeTableId { get; }
        public ObjectId TextStyleTableId { get; }
        public ObjectId DimStyleTableId { get; }
        public ObjectId RegAppTableId { get; }
        public ObjectId ContinuousLinetype { get; }
        public ObjectId Clayer { get; }
        internal ObjectId ModelSpaceId { get; }
        public double Ltscale { get; set; } = 1;
        public MeasurementValue Measurement { get; set; } = MeasurementValue.Metric;
        public TransactionManager TransactionManager { get; } = new TransactionManager();

        public bool TryGetObjectId(Handle handle, out ObjectId id)
        {
            id = _objects.TryGetValue(handle.Value, out var o) ? o.ObjectId : ObjectId.Null;
            return !id.IsNull;
        }

        /// <summary>Gives an object that joins the drawing its handle; one already in it keeps its own.</summary>
        internal ObjectId Join(DBObject o)
        {
            if (o.Database == null)
            {
                o.Database = this;
                o.Handle = new Handle(_nextHandle++);
                _objects[o.Handle.Value] = o;
            }
            return o.ObjectId;
        }
    }

    public static class SymbolUtilityServices
    {
        public static ObjectId GetBlockModelSpaceId(Database db) => db.ModelSpaceId;
    }

    public static class HostApplicationServices
    {
        public static Database WorkingDatabase { get; set; }
    }
}
