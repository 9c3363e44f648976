/*
 * Holds tuning values for a ranged weapon and the fixed course layout, plus the vector helpers the
 * rules share. Angles are measured from +Y toward +X, and Forward, Rotate and Angle all follow
 * that convention. So Rotate((0,1), a) equals Forward(a), and Angle undoes Forward.
 */
using System;
using System.Numerics;

namespace Regatta
{
    // ===================== RULES AND MATH =====================
    [Serializable]
    public sealed class RangeSettings
    {
        public float Speed = 50f, Size = 0.29f, Reload = 3.1f, Kick = 6.7f, Launch = 11f, Trail = 0.13f, CameraKick = 0.27f, Distance = 15f;
    }

    public static class Course
    {
        public const int Count = 4, Seats = 8;
        public static readonly Vector2 Wheel = new Vector2(0f, -3f), Chest = new Vector2(0f, 4f);
        public static readonly Vector2[] Gates = { new Vector2(0f, 119), new Vector2(44, 241), new Vector2(42, 367), new Vector2(-35, 503), new Vector2(-60, 630), new Vector2(0, 757), new Vector2(76, 875), new Vector2(40, 1022), new Vector2(-31, 1168), new Vector2(0, 1323) };
        public static readonly Vector2[] Reefs = { new Vector2(19, 182), new Vector2(-11, 444), new Vector2(-38, 697), new Vector2(46, 962), new Vector2(-23, 1247) };
        public const float HalfGate = 26f, HalfWidth = 3.2f, HalfLength = 6f;
        public static Vector2 Buoy(int i, float time) => Buoy(Reefs, i, time);
        /// <summary>
        /// Even-numbered reefs stay put, and odd ones sway across X by up to 12 units. Reef 1 at
        /// time 0, for example, sits 12·sin(1) ≈ 10.1 to the right of its listed spot.
        /// </summary>
        internal static Vector2 Buoy(Vector2[] reefs, int i, float time) { var p = reefs[i]; return i % 2 == 0 ? p : p + new Vector2(12 * MathF.Sin(time * 1.4f + i), 0); }
        public static Vector2 Forward(float angle) => new Vector2(MathF.Sin(angle), MathF.Cos(angle));
        public static Vector2 Rotate(Vector2 p, float angle) => new Vector2(p.X * MathF.Cos(angle) + p.Y * MathF.Sin(angle), p.Y * MathF.Cos(angle) - p.X * MathF.Sin(angle));
        public static float Angle(Vector2 v) => MathF.Atan2(v.X, v.Y);
        public static float Wrap(float a) => MathF.Atan2(MathF.Sin(a), MathF.Cos(a));
        public static float Lane(int id) => (id - 1.5f) * 10f;
        public static Vector2 Limit(Vector2 v, float cap) => v.LengthSquared() > cap * cap ? Vector2.Normalize(v) * cap : v;
        public static int Next(Vector2 p) => Next(Gates, p);
        /// <summary>
        /// Returns the first gate whose Y is still ahead of p, and stops at the last gate once
        /// every gate is passed. For p.Y = 200 it skips gate 0 (Y 119) and returns 1.
        /// </summary>
        internal static int Next(Vector2[] gates, Vector2 p) { int i = 0; while (i < gates.Length - 1 && p.Y >= gates[i].Y) i++; return i; }
    }

    public sealed class Barrel { public Vector2 P; public float Wait; }
    public sealed class Pool { public Vector2 P; public float Life; }
}
