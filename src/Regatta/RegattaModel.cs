/*
 * Holds the per-tick state of commands, ships, pirates, bubbles and prizes, plus deck geometry in
 * a ship's local frame, where X runs across the beam and Y runs from stern to bow. Ship.World and
 * Ship.Local convert between that frame and the course. Deck builds an inset rail outline from the
 * hull sections once. Constrain then keeps feet inside that outline, and AvoidProps slides them
 * around the Mast, Fore, WheelPost and chest pillars.
 */
using System;
using System.Numerics;

namespace Regatta
{
    public struct Command
    {
        public Vector3 FocusPoint; public Vector2 Move; public float Yaw; public float LookPitch; public ActionKey Keys;
        private bool captured; private Vector2 edgeMove; private Vector3 edgePoint; private float edgeYaw;
        public bool Has(ActionKey key) => (Keys & key) != 0;
        public Vector3 ActionPoint => captured ? edgePoint : FocusPoint;
        public Vector2 ActionMove => captured ? edgeMove : Move;
        public float ActionYaw => captured ? edgeYaw : Yaw;
        /// <summary>
        /// Takes a snapshot of move, focus point and yaw on the first tick that a Fire or Tag bit
        /// is set. The Action properties return that snapshot until ClearEdges runs, so later input
        /// does not change them.
        /// </summary>
        public void CaptureAction()
        {
            if (captured || !Has(ActionKey.Fire | ActionKey.Tag)) return;
            captured = true; edgeMove = Move; edgePoint = FocusPoint; edgeYaw = Yaw;
        }
        public void ClearEdges()
        {
            // Keeps only the bits in Continuous and drops the snapshot, so that the next press is
            // captured afresh.
            Keys &= ActionKey.Continuous;
            captured = false;
            FocusPoint = default;
        }
    }

    public sealed class Bubble
    {
        public Vector2 P, Velocity; public float Life, Duration = 1; internal int Operator = -1;
        public float Height => Race.ArcHeight(Duration, Life);
    }

    public sealed class Ship
    {
        public Vector2 P, Velocity; public float Yaw, Helm, YawRate, Boost, Cooldown, Impact, Loot, Finish, Stalled, Warning, Parry, Hurricane, Ghost, Kraken, Sharks, Fog, Anchor, Compass, Flight, Pickup, UseFlash;
        public int Leaks, SailDamage; internal int LastDriver; public float Water, Sunk, Repair, FireWait;
        public bool Cargo; public int Delivered, Gate;
        public Power Item, Used, Incoming;
        public float OutAt; public bool Out => OutAt > 0;

        public bool Phased => Ghost > 0 || Flight > 0;
        /// <summary>
        /// This is a parabola over the flight: with t = Flight / 1.55 it gives 20·t·(1 − t). It is
        /// zero at 0 and at 1.55 and peaks at 5 when Flight is 0.775.
        /// </summary>
        public float Altitude => 20 * (Flight / 1.55f) * (1 - (Flight / 1.55f));
        /// <summary>
        /// Water 0 gives 100, and Water 0.355 gives ceil(64.5) = 65.
        /// </summary>
        public int Health => (int)MathF.Ceiling((1 - Water) * 100);
        public bool Leaking(int slot) => (Leaks & (1 << slot)) != 0;
        public int LeakCount { get { int count = 0; for (int s = 0; s < 6; s++) if (Leaking(s)) count++; return count; } }
        public Vector2 World(Vector2 local) => P + RotateOffset(local);
        public Vector2 RotateOffset(Vector2 local) => Course.Rotate(local, Yaw);
        public Vector2 Local(Vector2 world) => Course.Rotate(world - P, -Yaw);
        public float Speed => Vector2.Dot(Velocity, Course.Forward(Yaw));
        public int Scout, HookTicks, HookWait, PilotTicks, PilotWait, BattleScore, FuseTicks, PrimeTicks, Target = -1, Hook = -1, Pilot = -1, FuseSeat = -1;
    }

    public sealed class Pirate
    {
        public int LadderSide, Station = -1, PatchSlot = -1, HelmDelay, TagReaction, PatchTicks, Deck;
        internal int JumpFrom = -1;
        public float Yaw, Height, Rise, Dive, DiveWait, Stun, Shield, Splash, Clap, ClapWait, TauntTime, Boots, Swing, Bail, Rescue, Mantle, Elevation, TagWait, TagFlight, TagDistance, TagStartY, TagEndY;
        internal float BufferedJump;
        public bool Grounded => this.Deck >= 0;
        public Vector2 P, Velocity, TagPoint, TagTravel;
        public bool Focused;
        public int Tagged = -1; public bool Driving;
    }

    public static class Deck
    {
        public const int Planks = 6;
        public static Vector2 Station(int side) => new Vector2(side == 0 ? -1.5f : 1.5f, 0);
        public static Vector2 Plank(int slot)
        {
            // Slots 0–2 sit on the left rail and slots 3–5 on the right, each trio at the same
            // three Y stations. Slot 4, for example, becomes (Width(1.65) ≈ 3.316, 1.65).
            float z = (slot % 3) switch { 0 => -3.8f, 1 => 1.65f, _ => 4.25f };
            return new Vector2(slot < 3 ? -Width(z) : Width(z), z);
        }
        internal const float RailInset = 0.48f;
        /// <summary>
        /// Each entry is (Y along the deck, half-width at that Y), listed from stern to bow.
        /// </summary>
        public static readonly Vector2[] Sections = {
            new(-6.9f, 2.35f), new(-6.1f, 2.81f), new(-4.6f, 3.04f), new(-2.45f, 3.21f), new(-1.05f, 3.29f),
            new(1.6f, 3.32f), new(3.7f, 3.14f), new(4.65f, 2.91f), new(5.9f, 2.36f), new(7.1f, 1.39f), new(8.35f, 0.04f)
        };
        private static readonly Vector2[] RightRail = BuildRail();
        private static Vector2[] BuildRail()
        {
            var rail = new Vector2[Sections.Length];
            var inboardNormal = Vector2.UnitY;
            for (int i = 1; i < Sections.Length; i++)
            {
                var a = Sections[i - 1]; var edge = Sections[i] - a;
                var normal = Vector2.Normalize(new Vector2(-edge.X, edge.Y));
                // Each point is swapped to (half-width, Y) and moved inboard along the bisector of
                // its two edge normals. Dividing by 1 + n1·n2 keeps it RailInset away from both
                // edges. The first corner takes the stern edge's normal as +Y.
                rail[i - 1] = new Vector2(a.Y, a.X) + RailInset * (inboardNormal + normal) / (1 + Vector2.Dot(inboardNormal, normal));
                inboardNormal = normal;
            }
            var last = rail[rail.Length - 2];
            // The bow corner becomes the point where the last inset edge meets the centreline X =
            // 0.
            rail[rail.Length - 1] = new Vector2(0, last.Y + last.X * inboardNormal.X / inboardNormal.Y);
            return rail;
        }
        internal static Vector2 AvoidProps(Vector2 foot, Vector2 step, bool chest, float height = 0f)
        {
            // The pillars are resolved in turn, each starting from the foot the previous one left.
            // The wheel is skipped from height 2.55 upward, and the chest is checked only when
            // asked for and below height 1.
            foot = Slide(foot, step, Mast, 0.55f); foot = Slide(foot, step, Fore, 0.49f);
            if (height < 2.55f) foot = Slide(foot, step, WheelPost, 0.67f);
            if (chest && height < 1) foot = Slide(foot, step, Course.Chest, 0.78f);
            return foot;
        }
        // One pillar in the deck's local coordinates. A foot already inside pushes out.
        private static Vector2 Slide(Vector2 foot, Vector2 step, Vector2 post, float radius)
        {
            var d = foot - post; if (d.LengthSquared() >= radius * radius) return foot;
            // hit is where the foot was before the step. If that was the pillar's centre there is
            // no direction to push along, so the foot goes to the circle's +X side.
            var hit = d - step; if (hit.LengthSquared() < 1e-5f) return post + Vector2.UnitX * radius;
            var radial = Vector2.Normalize(hit); var tangent = new Vector2(-radial.Y, radial.X);
            float side = Vector2.Dot(step, tangent), actual = radius - d.Length();
            // The foot ends on the circle, moved along the tangent by the sideways part of the
            // step plus the depth it went in, capped at the step length. For a post at the origin
            // with radius 0.55, a foot stepping (−0.1, 0.05) from (0.6, 0) gets u = 0.0975 and
            // lands near (0.542, 0.096).
            float u = MathF.Min(step.Length(), MathF.Abs(side) + actual); if (side < -0.001f) u = -u;
            return post + Vector2.Normalize(radial * radius + tangent * u) * radius;
        }
        internal static Vector2 Constrain(Vector2 point)
        {
            float side = point.X < 0 ? -1 : 1; point.X *= side;
            var best = RightRail[0]; var bestPoint = new Vector2(MathF.Min(point.X, best.X), best.Y);
            float bestDistance = Vector2.DistanceSquared(point, bestPoint);
            bool outside = point.Y < best.Y;
            for (int i = 1; i < RightRail.Length; i++)
            {
                var next = RightRail[i]; var edge = next - best; var relative = point - best;
                // A point is outside if it lies outboard of any rail segment or behind the first
                // rail point. Inside points come back unchanged. Outside points move to the
                // nearest rail point, with the stern edge clamped in X, and are then mirrored
                // back; X = 0 counts as the right side.
                if (relative.X * edge.Y > relative.Y * edge.X) outside = true;
                float u = Math.Clamp(Vector2.Dot(relative, edge) / edge.LengthSquared(), 0f, 1f);
                var candidate = best + u * edge; float candidateDistance = Vector2.DistanceSquared(point, candidate);
                if (candidateDistance < bestDistance) { bestDistance = candidateDistance; bestPoint = candidate; }
                best = next;
            }
            var constrained = outside ? bestPoint : point;
            return new Vector2(side * constrained.X, constrained.Y);
        }
        public static readonly Vector2 Mast = new Vector2(0, -0.6f);
        internal static readonly Vector2 Fore = new Vector2(0, 5.28f), WheelPost = Course.Wheel + new Vector2(0, 0.7f);
        /// <summary>
        /// Gives a raised stern and bow. The value is 0.88 for Y ≤ −2.45 and ramps down to 0 by
        /// −1.05. It stays 0 up to 4.65, then rises to 0.44 at 7.1, so Y = −1.75 gives 0.44.
        /// </summary>
        public static float Height(float z) =>
            0.88f * Math.Clamp((-1.05f - z) / 1.4f, 0f, 1f) + 0.44f * Math.Clamp((z - 4.65f) / 2.45f, 0f, 1f);
        public static float Width(float z)
        {
            for (int i = 1; i < Sections.Length; i++)
            {
                var a = Sections[i - 1]; var b = Sections[i];
                // The width is linear between neighbouring sections. It holds 2.35 before the
                // first section and is 0 past 8.35, and Y = 0 gives about 3.302.
                if (z <= b.X) return a.Y + (b.Y - a.Y) * Math.Clamp((z - a.X) / (b.X - a.X), 0f, 1f);
            }
            return 0;
        }
        public static bool Contains(Vector2 local) => local.Y >= Sections[0].X && local.Y < 8.2f && Math.Abs(local.X) <= Width(local.Y) - 0.065f;
    }

    public sealed class Prize
    {
        public Vector2 P, Velocity; public int Carrier = -1, Ship = -1; public float Height, Rise, Idle;
    }
}
