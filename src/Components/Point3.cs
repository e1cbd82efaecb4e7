/*
 * Three mutable coordinates; as a struct, it is copied on each assignment.
 */
namespace SuperTowerDefense.Components
{
    public struct Point3
    {
        public double X;
        public double Y;
        public double Z;

        public Point3(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }
    }
}
