/*
 * An immutable 3D vector for throw-path maths, with three float components and Euclidean length.
 * It offers a horizontal distance that reads only X and Z, a full distance, and component-wise
 * add, subtract and scale. ThrowArcView converts Unity vectors to and from it on each side of the
 * path rules.
 */
using System;
using System.Globalization;
using GunPowdered.Core;

namespace GunPowdered.Features.Grenades.Domain
{
    /// A point or direction of the throw path, free of the engine so it can be tested.
    internal readonly struct ArcVector
    {
        internal ArcVector(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        internal float X { get; }
        internal float Y { get; }
        internal float Z { get; }

        /// <summary>
        /// Square root of the sum of squared components, so (3,0,4) has length 5.
        /// </summary>
        internal float Length => (float)Math.Sqrt(X * X + Y * Y + Z * Z);

        /// The distance to the other point, ignoring the height.
        internal float FlatDistanceTo(ArcVector other)
        {
            if (RuleLog.Due("ArcVector.FlatDistanceTo", 2))
            {
                RuleLog.Every("ArcVector.FlatDistanceTo", 2, "ArcVector.FlatDistanceTo(other=" + RuleLog.Shown(other) + ")");
            }
            // Y is dropped, so height never counts: from (0,0,0) to (3,10,4) this gives 5, while
            // DistanceTo gives about 11.18.
            float dx = other.X - X;
            float dz = other.Z - Z;
            float distance = (float)Math.Sqrt(dx * dx + dz * dz);
            if (RuleLog.Due("ArcVector.FlatDistanceTo:23", 2))
            {
                RuleLog.Every("ArcVector.FlatDistanceTo:23", 2, $"ArcVector.FlatDistanceTo: returns {distance} (line 23)");
            }
            return distance;
        }

        internal float DistanceTo(ArcVector other)
        {
            // Built on the subtraction operator and Length, so it measures all three axes.
            return (other - this).Length;
        }

        public static ArcVector operator +(ArcVector a, ArcVector b) => new ArcVector(a.X + b.X, a.Y + b.Y, a.Z + b.Z);

        public static ArcVector operator -(ArcVector a, ArcVector b) => new ArcVector(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

        /// <summary>
        /// Scales each component by f: a negative f reverses the direction and zero gives the
        /// origin.
        /// </summary>
        public static ArcVector operator *(ArcVector a, float f) => new ArcVector(a.X * f, a.Y * f, a.Z * f);

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "({0:0.00}, {1:0.00}, {2:0.00})", X, Y, Z);
        }
    }
}
