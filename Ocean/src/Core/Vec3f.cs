using System;
using System.Drawing;

namespace Ocean.Core
{
    /// <summary>
    /// Three-float vector used for positions, directions and rgb colours. ToString gives "x y z"
    /// with the invariant culture, which Utility.parseVector reads back.
    /// </summary>
    public class Vec3f
    {
        public float x;
        public float y;
        public float z;

        public Vec3f() { }

        public Vec3f(float value) : this(value, value, value) { }

        public Vec3f(double value) : this((float)value) { }

        public Vec3f(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public Vec3f(double x, double y, double z) : this((float)x, (float)y, (float)z) { }

        public float Length => (float)Math.Sqrt(x * x + y * y + z * z);

        public Vec3f Normalized => this * (1.0f / Length);

        public float[] FloatBuffer => new[] { x, y, z };

        public static Vec3f operator +(Vec3f left, Vec3f right) => new Vec3f(left.x + right.x, left.y + right.y, left.z + right.z);
        public static Vec3f operator -(Vec3f left, Vec3f right) => new Vec3f(left.x - right.x, left.y - right.y, left.z - right.z);
        public static Vec3f operator -(Vec3f vector) => new Vec3f(-vector.x, -vector.y, -vector.z);
        public static Vec3f operator *(Vec3f vector, float factor) => new Vec3f(vector.x * factor, vector.y * factor, vector.z * factor);
        public static Vec3f operator *(float factor, Vec3f vector) => vector * factor;

        /// <summary>
        /// Cross product: up ^ forward gives left.
        /// </summary>
        public static Vec3f operator ^(Vec3f left, Vec3f right) => new Vec3f(
            left.y * right.z - left.z * right.y,
            left.z * right.x - left.x * right.z,
            left.x * right.y - left.y * right.x);

        /// <summary>
        /// Raises each component to the given power, as a gamma does.
        /// </summary>
        public static Vec3f operator ^(Vec3f vector, float power) => new Vec3f(
            Math.Pow(vector.x, power), Math.Pow(vector.y, power), Math.Pow(vector.z, power));

        /// <summary>
        /// Colour channels 0 to 255 become 0 to 1.
        /// </summary>
        public static implicit operator Vec3f(Color color) => new Vec3f(color.R / 255.0f, color.G / 255.0f, color.B / 255.0f);

        public override string ToString() => FormattableString.Invariant($"{x} {y} {z}");
    }
}
