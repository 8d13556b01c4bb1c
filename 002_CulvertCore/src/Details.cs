namespace Culvert.Core
{
    /// <summary>Постоянные конструктивные размеры (п.9.6.2 спецификации).</summary>
    public static class Details
    {
        /// <summary>Ширина упорной стенки, мм.</summary>
        public const int StopWidth = 400;
        /// <summary>Глубина стенки под подошвой трубы, мм.</summary>
        public const int StopDepth = 500;
        /// <summary>Слой подушки под упорной стенкой, мм.</summary>
        public const int StopBedding = 100;
        /// <summary>Толщина досок оконцевания, мм.</summary>
        public const int JointBoard = 30;
        /// <summary>Толщина бетонной покрывки конусов, мм.</summary>
        public const int SlopeConcrete = 100;
    }
}
