/*
 * Holds one culvert's editable parameters and its link to the drawing, and raises change
 * notifications through the base class's Set and OnPropertyChanged. Public read-write properties
 * are written to XML and read back by the storage code; the derived boolean views marked XmlIgnore
 * are left out of that XML. ToInput copies the parameters into the calculation input, parsing the
 * link layout text only when automatic layout is off.
 */
using System;
using System.Xml.Serialization;

using Kartogram.Civil.Infrastructure;

using Culvert.Core;

namespace Culvert.Acad.Model {
    /// <summary>
    /// Параметры трубы и привязка к чертежу. Хранится в чертеже вместе с её рисунком.
    /// </summary>
    public sealed class CulvertSettings : ObservableObject {
        /// <summary>
        /// Generated as 32 hex digits without hyphens for each new instance. On load, the
        /// serializer overwrites it with the stored value. The service and the store use it as the
        /// dictionary key and as the entity tag.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");

        private string _name = "Труба 1";
        public string Name { get { return _name; } set { Set(ref _name, value); } }

        private int _diameter = 1000;
        /// <summary>
        /// Opening size in millimetres; the service divides it by 1000 for its report, so 1000
        /// prints as 1 m.
        /// </summary>
        public int Diameter { get { return _diameter; } set { Set(ref _diameter, value); } }

        private int _barrels = 1;
        public int Barrels {
            get { return _barrels; }
            set {
                // Set returns true only on an actual change, and only then are the two barrel
                // flags announced, since both are computed from Barrels.
                if (Set(ref _barrels, value)) {
                    OnPropertyChanged(nameof(IsSingle));
                    OnPropertyChanged(nameof(IsDouble));
                }
            }
        }

        private FoundationType _foundation = FoundationType.Type3;
        public FoundationType Foundation { get { return _foundation; } set { Set(ref _foundation, value); } }

        private bool _inletWings = true;
        public bool InletWings { get { return _inletWings; } set { Set(ref _inletWings, value); } }

        private bool _outletWings = true;
        public bool OutletWings { get { return _outletWings; } set { Set(ref _outletWings, value); } }

        // auto — раскладка звеньев рассчитывается; иначе берётся из LinkLayoutText.
        private bool _linkAuto = true;
        public bool LinkAuto { get { return _linkAuto; } set { Set(ref _linkAuto, value); } }

        private string _linkLayout = "";
        /// <summary>
        /// Read only when LinkAuto is false; ToInput passes it to LinkLayout.Parse only in that
        /// case.
        /// </summary>
        public string LinkLayoutText { get { return _linkLayout; } set { Set(ref _linkLayout, value); } }

        // Отметки — в метрах.
        private double _inlet = 100.0;
        public double InletElevation { get { return _inlet; } set { Set(ref _inlet, value); } }

        private double _outlet = 99.9;
        public double OutletElevation { get { return _outlet; } set { Set(ref _outlet, value); } }

        private double _leftEdge = 103.5;
        public double LeftEdgeElevation { get { return _leftEdge; } set { Set(ref _leftEdge, value); } }

        private double _rightEdge = 103.5;
        public double RightEdgeElevation { get { return _rightEdge; } set { Set(ref _rightEdge, value); } }

        private double _leftOffset = 6.0;
        public double LeftEdgeOffset { get { return _leftOffset; } set { Set(ref _leftOffset, value); } }

        private double _rightOffset = 6.0;
        public double RightEdgeOffset { get { return _rightOffset; } set { Set(ref _rightOffset, value); } }

        private double? _axis = null;
        /// <summary>
        /// Null is passed to the calculation input unchanged; no default axis elevation is filled
        /// in here.
        /// </summary>
        public double? AxisElevation { get { return _axis; } set { Set(ref _axis, value); } }

        private double _leftSlope = 1.5;
        public double LeftSlope { get { return _leftSlope; } set { Set(ref _leftSlope, value); } }

        private double _rightSlope = 1.5;
        public double RightSlope { get { return _rightSlope; } set { Set(ref _rightSlope, value); } }

        // Угол пересечения дороги с водотоком (градусы); 90° — без косины.
        private double _skew = 90.0;
        public double SkewAngle { get { return _skew; } set { Set(ref _skew, value); } }

        private SubsoilType _subsoil;
        /// <summary>
        /// Stays at the enum's default value until it is set.
        /// </summary>
        public SubsoilType Subsoil { get { return _subsoil; } set { Set(ref _subsoil, value); } }

        private bool _strengthening = true;
        public bool Strengthening { get { return _strengthening; } set { Set(ref _strengthening, value); } }

        private double _inletApron = 2.0;
        public double InletApron { get { return _inletApron; } set { Set(ref _inletApron, value); } }

        private double _outletApron = 2.0;
        public double OutletApron { get { return _outletApron; } set { Set(ref _outletApron, value); } }

        private double _riprapLength = 3.0;
        public double RiprapLength { get { return _riprapLength; } set { Set(ref _riprapLength, value); } }

        private double _riprapDepth = 1.0;
        public double RiprapDepth { get { return _riprapDepth; } set { Set(ref _riprapDepth, value); } }

        private double _scale = 100;
        /// <summary>
        /// Denominator of the drawing scale, so the default 100 means 1:100; the service rejects
        /// values below 10 or above 1000 before drawing.
        /// </summary>
        public double Scale { get { return _scale; } set { Set(ref _scale, value); } }

        /// <summary>
        /// False by default, so UnitFactor is 1.0 and one drawing unit is a millimetre. When true,
        /// UnitFactor is 0.001, so a 1000 mm diameter becomes 1.0 drawing unit.
        /// </summary>
        private bool _unitsMeters;
        public bool UnitsMeters {
            get { return _unitsMeters; }
            // A change also announces UnitsMillimeters and UnitsM, which are derived from this
            // flag.
            set { if (Set(ref _unitsMeters, value)) { OnPropertyChanged(nameof(UnitsMillimeters)); OnPropertyChanged(nameof(UnitsM)); } }
        }

        private double _insertX;
        /// <summary>
        /// The service places the rendered sheet at (InsertX, InsertY, 0).
        /// </summary>
        public double InsertX { get { return _insertX; } set { Set(ref _insertX, value); } }

        private double _insertY;
        public double InsertY { get { return _insertY; } set { Set(ref _insertY, value); } }

        private bool _hasDrawing;
        /// <summary>
        /// The service sets it to true after drawing and to false when it erases the drawing but
        /// keeps the definition; it is serialized with the rest.
        /// </summary>
        public bool HasDrawing { get { return _hasDrawing; } set { Set(ref _hasDrawing, value); } }

        /// <summary>
        /// Radio-style pair over Barrels: setting true writes 1 or 2, while setting false is
        /// ignored, so unchecking one option never changes the count. It is kept out of XML because
        /// Barrels already carries the value.
        /// </summary>
        [XmlIgnore]
        public bool IsSingle { get { return Barrels == 1; } set { if (value) { Barrels = 1; } } }

        [XmlIgnore]
        public bool IsDouble { get { return Barrels == 2; } set { if (value) { Barrels = 2; } } }

        /// <summary>
        /// The units flags follow the same pattern: each acts only when set to true, and both
        /// mirror UnitsMeters.
        /// </summary>
        [XmlIgnore]
        public bool UnitsM { get { return UnitsMeters; } set { if (value) { UnitsMeters = true; } } }

        [XmlIgnore]
        public bool UnitsMillimeters { get { return !UnitsMeters; } set { if (value) { UnitsMeters = false; } } }

        /// <summary>Мультипликатор для перевода миллиметров в единицу чертежа.</summary>
        [XmlIgnore]
        public double UnitFactor { get { return UnitsMeters ? 0.001 : 1.0; } }

        /// <summary>
        /// Builds a fresh input from the current values on each call. LinkLayout is null in
        /// automatic mode, so the layout is worked out by the designer; otherwise the text is
        /// parsed.
        /// </summary>
        public CulvertInput ToInput() {
            return new CulvertInput {
                Diameter = Diameter,
                Barrels = Barrels,
                Foundation = Foundation,
                InletWings = InletWings,
                OutletWings = OutletWings,
                InletElevation = InletElevation,
                OutletElevation = OutletElevation,
                LeftEdgeElevation = LeftEdgeElevation,
                RightEdgeElevation = RightEdgeElevation,
                LeftEdgeOffset = LeftEdgeOffset,
                RightEdgeOffset = RightEdgeOffset,
                AxisElevation = AxisElevation,
                LeftSlope = LeftSlope,
                RightSlope = RightSlope,
                SkewAngle = SkewAngle,
                Strengthening = Strengthening,
                InletApron = InletApron,
                OutletApron = OutletApron,
                RiprapLength = RiprapLength,
                RiprapDepth = RiprapDepth,
                LinkLayout = LinkAuto ? null : LinkLayout.Parse(LinkLayoutText),
                Subsoil = Subsoil,
            };
        }
    }
}
