namespace Culvert.Core
{
    /// <summary>Тип устройства основания.</summary>
    public enum FoundationType
    {
        /// <summary>
        /// Cushion is the zero default, so an unset FoundationType reads as Cushion.
        /// </summary>
        Cushion,
        Type1,
        Type3
    }

    /// <summary>Разновидность сегмента сооружения.</summary>
    public enum SegmentKind
    {
        Portal,
        Cone,
        Section
    }

    /// <summary>Тип грунта основания.</summary>
    public enum SubsoilType
    {
        Sand,
        Clay,
        Rock
    }
}
