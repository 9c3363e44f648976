/*
 * The five race tracks. Each route lists its ten gates, five reefs, the shortcut passages beside
 * some gates, the timed hazards and the current zones, plus the wind strength. Track 0 is the
 * fixed layout that Course holds. Hazards and currents run on a repeating phase: a hazard warns
 * from phase 0, strikes from 0.3 until End, and then rests until the next period.
 */
using System;
using System.Numerics;

namespace Regatta
{
    /// <summary>A shortcut beside one gate; crossing its width counts as clearing that gate.</summary>
    public sealed class Passage
    {
        public int Gate;
        public Vector2 P;
        public float HalfWidth = 9f;
        /// <summary>Hidden passages are marked only from within RevealRange.</summary>
        public bool Hidden;
        /// <summary>How far the passage sways across X, 0 for a fixed one.</summary>
        public float Drift;
        public const float RevealRange = 35f;

        public Vector2 Center(float time) => Drift == 0f ? P : P + new Vector2(Drift * MathF.Sin(time * .5f + Gate), 0);
        public bool MarkedFrom(Vector2 observer, float time) => !Hidden || Vector2.Distance(observer, Center(time)) < RevealRange;
    }

    /// <summary>A timed danger: a box HalfWidth across and Depth along the course around its centre.</summary>
    public sealed class Hazard
    {
        public HazardKind Kind;
        public Vector2 P;
        public float HalfWidth = 16f, Depth = 7f, Period = 10f, Offset, End = .55f;
        /// <summary>How far a merchant or wave travels across X either side of P.</summary>
        public float Sweep;
        public const float Strike = .3f;

        public float Phase(float time) { float p = (time / Period + Offset) % 1f; return p < 0 ? p + 1 : p; }
        public bool Active(float time) { float p = Phase(time); return p >= Strike && p < End; }
        /// <summary>Moves against the X axis as cos(2π phase), so it heads toward +X while sin(2π phase) is positive.</summary>
        public Vector2 Center(float time) => Sweep == 0f ? P : P - new Vector2(Sweep * MathF.Cos(Phase(time) * 2 * MathF.PI), 0);
    }

    /// <summary>A patch of moving water whose flow fades linearly to zero at Radius.</summary>
    public sealed class CurrentZone
    {
        public Vector2 P;
        public float Radius = 18f, Heading, Speed = 2f;

        public Vector2 Flow(float time) => Course.Forward(Heading + .3f * MathF.Sin(time * .4f)) * Speed;
    }

    public static class Tracks
    {
        public sealed class Route
        {
            public Vector2[] Gates, Reefs;
            public Passage[] Passages;
            public Hazard[] Hazards;
            public CurrentZone[] Currents;
            public float Wind;
        }

        public static readonly string[] Names = { "Sandbar Cays", "Crystal Vault", "Sunset Wrecks", "Ember Isle", "Storm Reach" };

        static Vector2 V(float x, float y) => new Vector2(x, y);

        public static readonly Route[] Routes =
        {
            new Route
            {
                Gates = Course.Gates, Reefs = Course.Reefs, Wind = 3f,
                Passages = new[] { new Passage { Gate = 3, P = V(-82, 503), Hidden = true }, new Passage { Gate = 7, P = V(90, 1022) } },
                Hazards = new[]
                {
                    new Hazard { Kind = HazardKind.Merchant, P = V(-10, 305), HalfWidth = 14, Depth = 6, Period = 12, Sweep = 30 },
                    new Hazard { Kind = HazardKind.Merchant, P = V(30, 1095), HalfWidth = 14, Depth = 6, Period = 11, Offset = .5f, Sweep = 28 },
                },
                Currents = new[] { new CurrentZone { P = V(-48, 570), Radius = 18, Heading = 1.57f }, new CurrentZone { P = V(58, 920), Radius = 22, Heading = -1.2f, Speed = 2.5f } },
            },
            new Route
            {
                Gates = new[] { V(0, 121), V(-40, 245), V(-18, 372), V(36, 498), V(58, 626), V(10, 752), V(-52, 880), V(-30, 1010), V(28, 1160), V(0, 1320) },
                Reefs = new[] { V(-22, 184), V(12, 436), V(44, 688), V(-44, 945), V(10, 1240) },
                Wind = 4f,
                Passages = new[] { new Passage { Gate = 5, P = V(-40, 752) } },
                Hazards = new[]
                {
                    new Hazard { Kind = HazardKind.Kraken, P = V(-20, 310), HalfWidth = 16, Depth = 8, Period = 10 },
                    new Hazard { Kind = HazardKind.Kraken, P = V(30, 815), HalfWidth = 16, Depth = 8, Period = 10, Offset = .4f },
                },
                Currents = new[] { new CurrentZone { P = V(40, 560), Radius = 18, Heading = -1.57f } },
            },
            new Route
            {
                Gates = new[] { V(0, 118), V(50, 240), V(70, 366), V(20, 500), V(-46, 628), V(-64, 756), V(-10, 880), V(54, 1018), V(30, 1166), V(0, 1322) },
                Reefs = new[] { V(26, 180), V(46, 433), V(-20, 565), V(-36, 818), V(42, 1092) },
                Wind = 5f,
                Passages = new[] { new Passage { Gate = 4, P = V(-4, 628), Drift = 6 }, new Passage { Gate = 8, P = V(-20, 1166), Drift = 5 } },
                Hazards = new[]
                {
                    new Hazard { Kind = HazardKind.Wreck, P = V(45, 430), HalfWidth = 15, Depth = 7, Period = 9 },
                    new Hazard { Kind = HazardKind.Wreck, P = V(-30, 945), HalfWidth = 15, Depth = 7, Period = 9, Offset = .5f },
                },
                Currents = new[] { new CurrentZone { P = V(-60, 690), Radius = 20, Heading = .8f }, new CurrentZone { P = V(40, 1240), Radius = 18, Heading = -2.4f } },
            },
            new Route
            {
                Gates = new[] { V(0, 120), V(-30, 244), V(20, 370), V(60, 500), V(30, 630), V(-30, 756), V(-60, 884), V(-10, 1014), V(40, 1164), V(0, 1321) },
                Reefs = new[] { V(-16, 182), V(40, 435), V(0, 693), V(-34, 949), V(20, 1243) },
                Wind = 4f,
                Passages = new[] { new Passage { Gate = 6, P = V(-14, 884) } },
                Hazards = new[]
                {
                    new Hazard { Kind = HazardKind.Eruption, P = V(10, 60), HalfWidth = 18, Depth = 8, Period = 8, Offset = .25f },
                    new Hazard { Kind = HazardKind.Debris, P = V(45, 565), HalfWidth = 14, Depth = 7, Period = 11 },
                    new Hazard { Kind = HazardKind.Eruption, P = V(-45, 820), HalfWidth = 18, Depth = 8, Period = 9, Offset = .6f },
                },
                Currents = new[] { new CurrentZone { P = V(-40, 300), Radius = 18, Heading = 1.2f } },
            },
            new Route
            {
                Gates = new[] { V(0, 119), V(36, 243), V(-20, 369), V(-60, 502), V(-20, 630), V(40, 758), V(70, 878), V(20, 1020), V(-36, 1167), V(0, 1323) },
                Reefs = new[] { V(18, 181), V(-40, 436), V(10, 694), V(46, 949), V(-18, 1245) },
                Wind = 6f,
                Passages = new[] { new Passage { Gate = 2, P = V(-56, 369) } },
                Hazards = new[]
                {
                    new Hazard { Kind = HazardKind.Lightning, P = V(-40, 566), HalfWidth = 12, Depth = 12, Period = 7, End = .45f },
                    new Hazard { Kind = HazardKind.Wave, P = V(45, 818), HalfWidth = 16, Depth = 5, Period = 12, Sweep = 20 },
                    new Hazard { Kind = HazardKind.Lightning, P = V(-10, 1094), HalfWidth = 12, Depth = 12, Period = 8, Offset = .5f, End = .45f },
                },
                Currents = new[] { new CurrentZone { P = V(20, 300), Radius = 20, Heading = -1f, Speed = 3f } },
            },
        };
    }
}
