/*
 * Enumerations for drawings: hatch fill kinds, dimension orientations and text alignment. None set
 * explicit values, so members are numbered from zero in declaration order.
 */
namespace Culvert.Core.Drawing
{
    /// <summary>Тип штриховки (только для чертежей).</summary>
    public enum HatchKind
    {
        Precast,
        Monolith,
        SandGravel,
        Gravel,
        Fill,
        Stone,
        Apron,
        Solid
    }

    public enum DimKind
    {
        Horizontal,
        Vertical,
        Aligned
    }

    public enum TextAlign
    {
        Left,
        Center,
        Right
    }
}
