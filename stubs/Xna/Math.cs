// Stand-in for XNA 3.1's math types: XNA's conventions (row vectors, right-handed), with the
// work handed to System.Numerics.
using N = System.Numerics;

namespace Microsoft.Xna.Framework
{
    public struct Vector2
    {
        public float X;
        public float Y;

        public Vector2(float x, float y)
        {
            X = x;
            Y = y;
        }
    }

    public struct Vector3
    {
        public float X;
        public float Y;
        public float Z;

        public Vector3(float value) : this(value, value, value) { }

        public Vector3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static Vector3 Zero { get { return new Vector3(); } }
        public static Vector3 Up { get { return new Vector3(0, 1, 0); } }

        public void Normalize()
        {
            this = From(N.Vector3.Normalize(ToNumerics()));
        }

        public static Vector3 Transform(Vector3 position, Matrix matrix)
        {
            return From(N.Vector3.Transform(position.ToNumerics(), matrix.Value));
        }

        public static Vector3 Cross(Vector3 vector1, Vector3 vector2)
        {
            return From(N.Vector3.Cross(vector1.ToNumerics(), vector2.ToNumerics()));
        }

        public static Vector3 operator +(Vector3 value1, Vector3 value2)
        {
            return From(value1.ToNumerics() + value2.ToNumerics());
        }

        public static Vector3 operator -(Vector3 value1, Vector3 value2)
        {
            return From(value1.ToNumerics() - value2.ToNumerics());
        }

        public static Vector3 operator -(Vector3 value)
        {
            return new Vector3(-value.X, -value.Y, -value.Z);
        }

        internal N.Vector3 ToNumerics()
        {
            return new N.Vector3(X, Y, Z);
        }

        static Vector3 From(N.Vector3 value)
        {
            return new Vector3(value.X, value.Y, value.Z);
        }
    }

    public struct Vector4
    {
        public float X;
        public float Y;
        public float Z;
        public float W;

        public Vector4(Vector3 value, float w)
        {
            X = value.X;
            Y = value.Y;
            Z = value.Z;
            W = w;
        }

        public static Vector4 Transform(Vector4 vector, Matrix matrix)
        {
            N.Vector4 result = N.Vector4.Transform(new N.Vector4(vector.X, vector.Y, vector.Z, vector.W), matrix.Value);
            return new Vector4(new Vector3(result.X, result.Y, result.Z), result.W);
        }
    }

    public struct Matrix
    {
        /// <summary>
        /// Only the wrapped System.Numerics matrix is held, so the public M11 to M44 fields of
        /// XNA's Matrix are absent in this stub.
        /// </summary>
        internal N.Matrix4x4 Value;

        Matrix(N.Matrix4x4 value)
        {
            Value = value;
        }

        public static Matrix Identity { get { return new Matrix(N.Matrix4x4.Identity); } }

        public static Matrix CreateScale(float scale)
        {
            return new Matrix(N.Matrix4x4.CreateScale(scale));
        }

        public static Matrix CreateRotationX(float radians)
        {
            return new Matrix(N.Matrix4x4.CreateRotationX(radians));
        }

        public static Matrix CreateRotationY(float radians)
        {
            return new Matrix(N.Matrix4x4.CreateRotationY(radians));
        }

        public static Matrix CreateRotationZ(float radians)
        {
            return new Matrix(N.Matrix4x4.CreateRotationZ(radians));
        }

        public static Matrix CreateTranslation(float xPosition, float yPosition, float zPosition)
        {
            return new Matrix(N.Matrix4x4.CreateTranslation(xPosition, yPosition, zPosition));
        }

        public static Matrix CreateTranslation(Vector3 position)
        {
            return new Matrix(N.Matrix4x4.CreateTranslation(position.ToNumerics()));
        }

        public static Matrix CreateLookAt(Vector3 cameraPosition, Vector3 cameraTarget, Vector3 cameraUpVector)
        {
            return new Matrix(N.Matrix4x4.CreateLookAt(cameraPosition.ToNumerics(), cameraTarget.ToNumerics(), cameraUpVector.ToNumerics()));
        }

        public static Matrix CreatePerspectiveFieldOfView(float fieldOfView, float aspectRatio, float nearPlaneDistance, float farPlaneDistance)
        {
            return new Matrix(N.Matrix4x4.CreatePerspectiveFieldOfView(fieldOfView, aspectRatio, nearPlaneDistance, farPlaneDistance));
        }

        public static Matrix CreateOrthographic(float width, float height, float zNearPlane, float zFarPlane)
        {
            return new Matrix(N.Matrix4x4.CreateOrthographic(width, height, zNearPlane, zFarPlane));
        }

        public static Matrix Invert(Matrix matrix)
        {
            N.Matrix4x4 result;
            N.Matrix4x4.Invert(matrix.Value, out result);
            return new Matrix(result);
        }

        public static Matrix Transpose(Matrix matrix)
        {
            return new Matrix(N.Matrix4x4.Transpose(matrix.Value));
        }

        public static Matrix operator *(Matrix matrix1, Matrix matrix2)
        {
            return new Matrix(matrix1.Value * matrix2.Value);
        }
    }

    public struct Plane
    {
        public Vector3 Normal;
        public float D;

        public Plane(Vector4 value)
        {
            Normal = new Vector3(value.X, value.Y, value.Z);
            D = value.W;
        }
    }

    public struct Rectangle
    {
        public int X;
        public int Y;
        public int Width;
        public int Height;

        public Rectangle(int x, int y, int width, int height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }
    }

    public static class MathHelper
    {
        public const float Pi = (float)System.Math.PI;
        public const float PiOver2 = Pi / 2;

        public static float ToRadians(float degrees)
        {
            return degrees * Pi / 180;
        }

        public static float Clamp(float value, float min, float max)
        {
            return System.Math.Min(System.Math.Max(value, min), max);
        }
    }
}
