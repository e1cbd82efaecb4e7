/*
 * Builds and applies 4x4 matrices in the row-vector form used by WPF's Matrix3D, where a point
 * (x,y,z,1) is multiplied on the left and OffsetX/Y/Z form the fourth row. The rotation, scale and
 * projection builders feed ApplyMatrixToMatrix to combine transforms. ApplyMatrixToVector or
 * TransformTo2D then carry a point through, with a perspective divide by w and, for TransformTo2D,
 * a map to screen pixels.
 */
using System;
using System.Windows;
using System.Windows.Media.Media3D;

namespace SuperTowerDefense.Components
{
    public static class MatrixUtility
    {
        public static Matrix3D CreateIdentity()
        {
            // The same values as Matrix3D.Identity, with every field set explicitly.
            return new Matrix3D()
            {
                M11 = 1,
                M12 = 0,
                M13 = 0,
                M14 = 0,
                M21 = 0,
                M22 = 1,
                M23 = 0,
                M24 = 0,
                M31 = 0,
                M32 = 0,
                M33 = 1,
                M34 = 0,
                OffsetX = 0,
                OffsetY = 0,
                OffsetZ = 0,
                M44 = 1
            };
        }
        /// <summary>
        /// With row vectors, 90 degrees maps (0,1,0) to (0,0,1): y' = Y*cos = 0 and z' = Y*sin = 1.
        /// </summary>
        public static Matrix3D CreateRotationX(double radians)
        {
            double sin = Math.Sin(radians);
            double cos = Math.Cos(radians);

            return new Matrix3D()
            {
                M11 = 1,
                M12 = 0,
                M13 = 0,
                M14 = 0,
                M21 = 0,
                M22 = cos,
                M23 = sin,
                M24 = 0,
                M31 = 0,
                M32 = -sin,
                M33 = cos,
                M34 = 0,
                OffsetX = 0,
                OffsetY = 0,
                OffsetZ = 0,
                M44 = 1
            };
        }

        /// <summary>
        /// With row vectors, 90 degrees maps (1,0,0) to (0,0,-1) through M13 = -sin.
        /// </summary>
        public static Matrix3D CreateRotationY(double radians)
        {
            double sin = Math.Sin(radians);
            double cos = Math.Cos(radians);

            return new Matrix3D()
            {
                M11 = cos,
                M12 = 0,
                M13 = -sin,
                M14 = 0,
                M21 = 0,
                M22 = 1,
                M23 = 0,
                M24 = 0,
                M31 = sin,
                M32 = 0,
                M33 = cos,
                M34 = 0,
                OffsetX = 0,
                OffsetY = 0,
                OffsetZ = 0,
                M44 = 1
            };
        }

        /// <summary>
        /// With row vectors, 90 degrees maps (1,0,0) to (0,1,0) through M12 = sin.
        /// </summary>
        public static Matrix3D CreateRotationZ(double radians)
        {
            double sin = Math.Sin(radians);
            double cos = Math.Cos(radians);
            
            return new Matrix3D()
            {
                M11 = cos,
                M12 = sin,
                M13 = 0,
                M14 = 0,
                M21 = -sin,
                M22 = cos,
                M23 = 0,
                M24 = 0,
                M31 = 0,
                M32 = 0,
                M33 = 1,
                M34 = 0,
                OffsetX = 0,
                OffsetY = 0,
                OffsetZ = 0,
                M44 = 1
            };
        }

        /// <summary>
        /// Scales each axis on the diagonal. A factor of 0 on any axis collapses points onto a
        /// plane.
        /// </summary>
        public static Matrix3D CreateScale(float x, float y, float z)
        {
            return new Matrix3D()
            {
                M11 = x,
                M12 = 0,
                M13 = 0,
                M14 = 0,
                M21 = 0,
                M22 = y,
                M23 = 0,
                M24 = 0,
                M31 = 0,
                M32 = 0,
                M33 = z,
                M34 = 0,
                OffsetX = 0,
                OffsetY = 0,
                OffsetZ = 0,
                M44 = 1
            };
        }

        /// <summary>
        /// combine matrices
        /// </summary>
        /// <param name="a">matrix a</param>
        /// <param name="b">matrix b</param>
        /// <returns></returns>
        public static Matrix3D ApplyMatrixToMatrix(Matrix3D a, Matrix3D b)
        {
            // Computes the full product a*b over all 16 fields. In row-vector form, a point
            // multiplied by the result is transformed by a first and then by b, so the order of
            // the arguments matters.
            Matrix3D m = new Matrix3D();
            m.M11 = a.M11 * b.M11 + a.M12 * b.M21 + a.M13 * b.M31 + a.M14 * b.OffsetX;
            m.M12 = a.M11 * b.M12 + a.M12 * b.M22 + a.M13 * b.M32 + a.M14 * b.OffsetY;
            m.M13 = a.M11 * b.M13 + a.M12 * b.M23 + a.M13 * b.M33 + a.M14 * b.OffsetZ;
            m.M14 = a.M11 * b.M14 + a.M12 * b.M24 + a.M13 * b.M34 + a.M14 * b.M44;

            m.M21 = a.M21 * b.M11 + a.M22 * b.M21 + a.M23 * b.M31 + a.M24 * b.OffsetX;
            m.M22 = a.M21 * b.M12 + a.M22 * b.M22 + a.M23 * b.M32 + a.M24 * b.OffsetY;
            m.M23 = a.M21 * b.M13 + a.M22 * b.M23 + a.M23 * b.M33 + a.M24 * b.OffsetZ;
            m.M24 = a.M21 * b.M14 + a.M22 * b.M24 + a.M23 * b.M34 + a.M24 * b.M44;

            m.M31 = a.M31 * b.M11 + a.M32 * b.M21 + a.M33 * b.M31 + a.M34 * b.OffsetX;
            m.M32 = a.M31 * b.M12 + a.M32 * b.M22 + a.M33 * b.M32 + a.M34 * b.OffsetY;
            m.M33 = a.M31 * b.M13 + a.M32 * b.M23 + a.M33 * b.M33 + a.M34 * b.OffsetZ;
            m.M34 = a.M31 * b.M14 + a.M32 * b.M24 + a.M33 * b.M34 + a.M34 * b.M44;

            m.OffsetX = a.OffsetX * b.M11 + a.OffsetY * b.M21 + a.OffsetZ * b.M31 + a.M44 * b.OffsetX;
            m.OffsetY = a.OffsetX * b.M12 + a.OffsetY * b.M22 + a.OffsetZ * b.M32 + a.M44 * b.OffsetY;
            m.OffsetZ = a.OffsetX * b.M13 + a.OffsetY * b.M23 + a.OffsetZ * b.M33 + a.M44 * b.OffsetZ;
            m.M44 = a.OffsetX * b.M14 + a.OffsetY * b.M24 + a.OffsetZ * b.M34 + a.M44 * b.M44;
            return m;
        }

        /// <summary>
        /// transform 3d point into 2d point
        /// </summary>
        /// <param name="v">point</param>
        /// <param name="m">matrix</param>
        /// <param name="screen">size</param>
        public static Point3 TransformTo2D(Point3 v, Matrix3D m, Size screen)
        {
            Point3 v2d = new Point3();
            // Multiplies the point as a row vector (x,y,z,1) by m; w is the value used for the
            // perspective divide.
            double x = ((m.M11 * v.X) + (m.M21 * v.Y)) + (m.M31 * v.Z) + m.OffsetX;
            // Z is not projected separately. Only x, y and w are needed for the screen position.
            double y = ((m.M12 * v.X) + (m.M22 * v.Y)) + (m.M32 * v.Z) + m.OffsetY;
            double w = ((m.M14 * v.X) + (m.M24 * v.Y)) + (m.M34 * v.Z) + m.M44;

            // If w is 0 these stay 0, so the point lands at the screen centre.
            double tempX = 0;
            double tempY = 0;
            if (w != 0.0)
            {
                tempX = x / w;
                tempY = y / w;
            }

            // Maps normalized x and y from -1..1 to pixels with y flipped, e.g. tempX 0.5 on width
            // 640 gives 480, and tempY 0.5 on height 400 gives 100.
            v2d.X = (1 + tempX) * (screen.Width * 0.5);
            v2d.Y = (1 - tempY) * (screen.Height * 0.5);
            // Keeps the undivided w as Z, for use as a depth value.
            v2d.Z = w;

            return v2d;
        }

        /// <summary>
        /// XNA replacement for CreatePerspectiveFieldOfView
        /// </summary>
        /// <param name="fov">field of view</param>
        /// <param name="aspect">aspect ratio</param>
        /// <param name="nearPlane">near plane</param>
        /// <param name="farPlane">far plane</param>
        public static Matrix3D CreateProjection(double fov, double aspect, double nearPlane, double farPlane)
        {
            // cot(fov/2) sets the scale; xScale is divided by aspect.
            double xScale = (Math.Cos(fov * .5) / Math.Sin(fov * .5)) / aspect;
            double yScale = (Math.Cos(fov * .5) / Math.Sin(fov * .5));
            // Maps view depth near..far to 0..1 after the divide, e.g. near 1 and far 100 give
            // 100/99 ≈ 1.0101, so z=1 gives (1.0101-1.0101)/1 = 0 and z=100 gives
            // (101.01-1.0101)/100 = 1.
            double farClipMatrix = farPlane / (farPlane - nearPlane);

            Matrix3D m = CreateIdentity();
            m.M11 = xScale;
            m.M22 = yScale;
            m.M33 = farClipMatrix;
            // M34 = 1 with M44 = 0 copies the input z into w, which gives the perspective divide
            // by depth.
            m.M34 = 1;
            m.OffsetZ = -farClipMatrix * nearPlane;
            m.M44 = 0;
            return m;
        }

        /// <summary>
        /// apply a matrix to a vector
        /// </summary>
        /// <param name="v">point</param>
        /// <param name="m">matrix</param>
        public static Point3 ApplyMatrixToVector(Point3 v, Matrix3D m)
        {
            double w;
            // Keeps the input components, because v.X is overwritten before the Y, Z and w rows
            // still need the original X.
            Point3 original = new Point3(v.X, v.Y, v.Z);
            v.X = ((original.X * m.M11) + (original.Y * m.M21) + (original.Z * m.M31)) + m.OffsetX;
            v.Y = ((original.X * m.M12) + (original.Y * m.M22) + (original.Z * m.M32)) + m.OffsetY;
            v.Z = ((original.X * m.M13) + (original.Y * m.M23) + (original.Z * m.M33)) + m.OffsetZ;
            w = ((original.X * m.M14) + (original.Y * m.M24) + (original.Z * m.M34)) + m.M44;
            // When w is 0 no divide happens, and the undivided components are returned.
            if (w != 0.0)
            {
                v.X /= w;
                v.Y /= w;
                v.Z /= w;
            }
            return v;
        }

        /// <summary>
        /// E.g. 180 degrees gives π.
        /// </summary>
        public static double DegToRad(double deg)
        {
            return ((deg) * (Math.PI / 180.0));
        }

        public static double RadToDeg(double rad)
        {
            return (rad * (180.0 / Math.PI));
        }
    }
}
