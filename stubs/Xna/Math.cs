// Stand-in for XNA Framework 4.0 (Microsoft.Xna.Framework): the math types that the client and
// the server call, with XNA's conventions (right-handed, row vectors). The work is handed on to
// System.Numerics, which keeps the same conventions.
using System;
using N = System.Numerics;

namespace Microsoft.Xna.Framework
{
    public struct Vector2
    {
        public float X, Y;

        public Vector2(float x, float y) { X = x; Y = y; }
    }

    public struct Vector3
    {
        public float X, Y, Z;

        public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }

        public static Vector3 Zero => new Vector3(0, 0, 0);
        public static Vector3 Up => new Vector3(0, 1, 0);
        public static Vector3 Down => new Vector3(0, -1, 0);
        public static Vector3 Right => new Vector3(1, 0, 0);
        public static Vector3 Left => new Vector3(-1, 0, 0);
        public static Vector3 Forward => new Vector3(0, 0, -1);
        public static Vector3 Backward => new Vector3(0, 0, 1);

        public float Length() => ((N.Vector3)this).Length();
        public float LengthSquared() => ((N.Vector3)this).LengthSquared();
        public void Normalize() => this = Normalize(this);

        public static Vector3 Normalize(Vector3 v) => N.Vector3.Normalize(v);
        public static float Dot(Vector3 a, Vector3 b) => N.Vector3.Dot(a, b);
        public static float Distance(Vector3 a, Vector3 b) => N.Vector3.Distance(a, b);
        public static Vector3 Multiply(Vector3 v, float f) => v * f;
        public static Vector3 Transform(Vector3 v, Matrix m) => N.Vector3.Transform(v, m);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3 operator -(Vector3 v) => new Vector3(-v.X, -v.Y, -v.Z);
        public static Vector3 operator *(Vector3 v, float f) => new Vector3(v.X * f, v.Y * f, v.Z * f);
        public static Vector3 operator *(float f, Vector3 v) => v * f;

        public static implicit operator N.Vector3(Vector3 v) => new N.Vector3(v.X, v.Y, v.Z);
        public static implicit operator Vector3(N.Vector3 v) => new Vector3(v.X, v.Y, v.Z);
    }

    public struct Vector4
    {
        public float X, Y, Z, W;

        public Vector4(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
    }

    public struct Quaternion
    {
        public float X, Y, Z, W;

        public Quaternion(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
    }

    public struct Matrix
    {
        public float M11, M12, M13, M14, M21, M22, M23, M24, M31, M32, M33, M34, M41, M42, M43, M44;

        public static Matrix Identity => N.Matrix4x4.Identity;

        /// <summary>The negated third row, as in XNA.</summary>
        public Vector3 Forward => new Vector3(-M31, -M32, -M33);

        public static Matrix CreateRotationX(float radians) => N.Matrix4x4.CreateRotationX(radians);
        public static Matrix CreateRotationY(float radians) => N.Matrix4x4.CreateRotationY(radians);
        public static Matrix CreateRotationZ(float radians) => N.Matrix4x4.CreateRotationZ(radians);
        public static Matrix CreateScale(float scale) => N.Matrix4x4.CreateScale(scale);
        public static Matrix CreateScale(Vector3 scale) => N.Matrix4x4.CreateScale(scale);
        public static Matrix CreateTranslation(Vector3 position) => N.Matrix4x4.CreateTranslation(position);
        public static Matrix CreateWorld(Vector3 position, Vector3 forward, Vector3 up) => N.Matrix4x4.CreateWorld(position, forward, up);
        public static Matrix CreateLookAt(Vector3 cameraPosition, Vector3 target, Vector3 up) => N.Matrix4x4.CreateLookAt(cameraPosition, target, up);
        public static Matrix CreatePerspectiveFieldOfView(float fieldOfView, float aspectRatio, float near, float far) =>
            N.Matrix4x4.CreatePerspectiveFieldOfView(fieldOfView, aspectRatio, near, far);
        public static Matrix CreateFromQuaternion(Quaternion q) => N.Matrix4x4.CreateFromQuaternion(new N.Quaternion(q.X, q.Y, q.Z, q.W));

        public static Matrix Invert(Matrix m)
        {
            N.Matrix4x4 result;
            N.Matrix4x4.Invert(m, out result);
            return result;
        }

        public bool Decompose(out Vector3 scale, out Quaternion rotation, out Vector3 translation)
        {
            N.Vector3 s, t;
            N.Quaternion r;
            bool done = N.Matrix4x4.Decompose(this, out s, out r, out t);
            scale = s;
            rotation = new Quaternion(r.X, r.Y, r.Z, r.W);
            translation = t;
            return done;
        }

        public static Matrix operator *(Matrix a, Matrix b) => N.Matrix4x4.Multiply(a, b);

        public static implicit operator N.Matrix4x4(Matrix m) => new N.Matrix4x4(
            m.M11, m.M12, m.M13, m.M14, m.M21, m.M22, m.M23, m.M24, m.M31, m.M32, m.M33, m.M34, m.M41, m.M42, m.M43, m.M44);

        public static implicit operator Matrix(N.Matrix4x4 m) => new Matrix
        {
            M11 = m.M11, M12 = m.M12, M13 = m.M13, M14 = m.M14,
            M21 = m.M21, M22 = m.M22, M23 = m.M23, M24 = m.M24,
            M31 = m.M31, M32 = m.M32, M33 = m.M33, M34 = m.M34,
            M41 = m.M41, M42 = m.M42, M43 = m.M43, M44 = m.M44,
        };
    }

    public struct Plane
    {
        public Vector3 Normal;
        public float D;

        public Plane(Vector3 normal, float d) { Normal = normal; D = d; }

        /// <summary>
        /// XNA makes DotCoordinate public; in this stub it is internal.
        /// </summary>
        internal float DotCoordinate(Vector3 point) => Vector3.Dot(Normal, point) + D;
    }

    public struct Ray
    {
        public Vector3 Position, Direction;

        public Ray(Vector3 position, Vector3 direction) { Position = position; Direction = direction; }

        /// <summary>Distance along the ray to the plane, or null when the plane is parallel or behind.</summary>
        public float? Intersects(Plane plane)
        {
            float along = Vector3.Dot(plane.Normal, Direction);
            if (Math.Abs(along) < 1e-6f)
                return null;
            float distance = -plane.DotCoordinate(Position) / along;
            if (distance < 0)
                return null;
            return distance;
        }
    }

    public enum ContainmentType { Disjoint, Contains, Intersects }

    public struct BoundingBox
    {
        public Vector3 Min, Max;

        public BoundingBox(Vector3 min, Vector3 max) { Min = min; Max = max; }

        /// <summary>Distance along the ray to where it enters the box (0 from inside), or null on a miss.</summary>
        public float? Intersects(Ray ray)
        {
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            float[] from = { ray.Position.X, ray.Position.Y, ray.Position.Z };
            float[] dir = { ray.Direction.X, ray.Direction.Y, ray.Direction.Z };
            float[] min = { Min.X, Min.Y, Min.Z };
            float[] max = { Max.X, Max.Y, Max.Z };
            for (int axis = 0; axis < 3; axis++)
            {
                if (Math.Abs(dir[axis]) < 1e-9f)
                {
                    if (from[axis] < min[axis] || from[axis] > max[axis])
                        return null;
                    continue;
                }
                float t1 = (min[axis] - from[axis]) / dir[axis];
                float t2 = (max[axis] - from[axis]) / dir[axis];
                near = Math.Max(near, Math.Min(t1, t2));
                far = Math.Min(far, Math.Max(t1, t2));
            }
            if (near > far || far < 0)
                return null;
            return Math.Max(near, 0f);
        }
    }

    public class BoundingFrustum
    {
        private readonly Plane[] planes = new Plane[6];
        private Matrix matrix;

        public BoundingFrustum(Matrix value) { Matrix = value; }

        /// <summary>The view-projection matrix; its six clip planes are taken from it, normals inward.</summary>
        public Matrix Matrix
        {
            get { return matrix; }
            set
            {
                matrix = value;
                Matrix m = value;
                planes[0] = Side(m.M14 + m.M11, m.M24 + m.M21, m.M34 + m.M31, m.M44 + m.M41);
                planes[1] = Side(m.M14 - m.M11, m.M24 - m.M21, m.M34 - m.M31, m.M44 - m.M41);
                planes[2] = Side(m.M14 + m.M12, m.M24 + m.M22, m.M34 + m.M32, m.M44 + m.M42);
                planes[3] = Side(m.M14 - m.M12, m.M24 - m.M22, m.M34 - m.M32, m.M44 - m.M42);
                planes[4] = Side(m.M13, m.M23, m.M33, m.M43);
                planes[5] = Side(m.M14 - m.M13, m.M24 - m.M23, m.M34 - m.M33, m.M44 - m.M43);
            }
        }

        private static Plane Side(float x, float y, float z, float d)
        {
            float length = new Vector3(x, y, z).Length();
            return new Plane(new Vector3(x / length, y / length, z / length), d / length);
        }

        public ContainmentType Contains(BoundingBox box)
        {
            ContainmentType result = ContainmentType.Contains;
            foreach (Plane plane in planes)
            {
                Vector3 inner = new Vector3(plane.Normal.X >= 0 ? box.Max.X : box.Min.X,
                    plane.Normal.Y >= 0 ? box.Max.Y : box.Min.Y, plane.Normal.Z >= 0 ? box.Max.Z : box.Min.Z);
                Vector3 outer = new Vector3(plane.Normal.X >= 0 ? box.Min.X : box.Max.X,
                    plane.Normal.Y >= 0 ? box.Min.Y : box.Max.Y, plane.Normal.Z >= 0 ? box.Min.Z : box.Max.Z);
                if (plane.DotCoordinate(inner) < 0)
                    return ContainmentType.Disjoint;
                if (plane.DotCoordinate(outer) < 0)
                    result = ContainmentType.Intersects;
            }
            return result;
        }
    }

    public static class MathHelper
    {
        public const float Pi = (float)Math.PI;

        public static float ToDegrees(float radians) => radians * 180f / Pi;
        public static float ToRadians(float degrees) => degrees * Pi / 180f;
    }

    public struct Color
    {
        public byte R, G, B, A;

        public Color(float r, float g, float b, float a)
        {
            R = ToByte(r); G = ToByte(g); B = ToByte(b); A = ToByte(a);
        }

        private Color(System.Drawing.Color named)
        {
            R = named.R; G = named.G; B = named.B; A = named.A;
        }

        private static byte ToByte(float value) => (byte)Math.Round(Math.Min(Math.Max(value, 0f), 1f) * 255f);

        /// <summary>Packed as XNA packs it: R in the low byte, then G, B and A.</summary>
        internal int PackedValue => R | G << 8 | B << 16 | A << 24;

        public static Color Black => new Color(System.Drawing.Color.Black);
        public static Color White => new Color(System.Drawing.Color.White);
        public static Color DarkBlue => new Color(System.Drawing.Color.DarkBlue);
        public static Color DarkCyan => new Color(System.Drawing.Color.DarkCyan);
        public static Color DarkGoldenrod => new Color(System.Drawing.Color.DarkGoldenrod);
        public static Color DarkGreen => new Color(System.Drawing.Color.DarkGreen);
        public static Color DarkMagenta => new Color(System.Drawing.Color.DarkMagenta);
        public static Color DarkRed => new Color(System.Drawing.Color.DarkRed);
        public static Color DimGray => new Color(System.Drawing.Color.DimGray);
        public static Color LightGray => new Color(System.Drawing.Color.LightGray);

        public static Color Lerp(Color from, Color to, float amount)
        {
            Vector4 a = from.ToVector4(), b = to.ToVector4();
            return new Color(a.X + (b.X - a.X) * amount, a.Y + (b.Y - a.Y) * amount,
                a.Z + (b.Z - a.Z) * amount, a.W + (b.W - a.W) * amount);
        }

        public Vector4 ToVector4() => new Vector4(R / 255f, G / 255f, B / 255f, A / 255f);
    }

    public struct Rectangle
    {
        public int X, Y, Width, Height;

        public Rectangle(int x, int y, int width, int height) { X = x; Y = y; Width = width; Height = height; }
    }
}
