namespace LightboxCore.Model
{
    /// <summary>
    /// An axis-aligned box, from its lowest to its highest corner
    /// </summary>
    public class BoundingBox
    {
        public Point Min { get; set; }
        public Point Max { get; set; }

        public BoundingBox(Point min, Point max)
        {
            Min = min;
            Max = max;
        }

        /// <summary>
        /// A point in model space
        /// </summary>
        public class Point
        {
            public double X { get; set; }
            public double Y { get; set; }
            public double Z { get; set; }

            public Point(double x, double y, double z)
            {
                X = x;
                Y = y;
                Z = z;
            }
        }
    }
}
