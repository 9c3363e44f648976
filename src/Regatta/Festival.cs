/*
 * Draws celebration effects as one dynamic mesh rebuilt every frame. Boats fire confetti and
 * ribbons as they pass a gate, and the finish line shows spark fountains and fireworks. Build must
 * run first to create the mesh, renderer and material. Draw then records each ship's latest gate
 * crossing and regenerates every piece from the current age and hashed seeds, keeping no
 * per-particle state. Stroke and Spark turn lines and points into camera-facing quads appended
 * through Quad, and Dispose destroys what Build created.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Regatta
{
    /// <summary>Quad-drawn confetti and paper streamers for victory/loss.</summary>
    internal sealed class Festival
    {
        /// <summary>
        /// Colours converted to linear and boosted above 1, shared by all pieces.
        /// </summary>
        static readonly Color Gold = new Color(1, .74f, .08f).linear * 1.4f;
        static readonly Color Cream = new Color(1, .95f, .72f).linear * 1.4f;
        /// <summary>
        /// One accent per track, indexed by race.Track, so the track index must stay below five.
        /// </summary>
        static readonly Color[] accents =
        {
            new Color32(255, 111, 47, 255), new Color32(255, 77, 146, 255),
            new Color32(62, 222, 246, 255), new Color32(153, 119, 255, 255),
            new Color32(119, 240, 172, 255)
        };

        /// <summary>
        /// Latest recorded gate crossing of one ship: which gate, when, and the frame used to aim
        /// its confetti.
        /// </summary>
        struct Crossing
        {
            public int Gate;
            public float Start;
            public Vector3 Origin, Forward, Right;
        }

        /// <summary>
        /// One entry per ship; the code assumes exactly four ships.
        /// </summary>
        readonly Crossing[] events = new Crossing[4];
        readonly List<Vector3> vertices = new List<Vector3>(16384);
        readonly List<Color> colors = new List<Color>(16384);
        readonly List<int> indices = new List<int>(24576);
        readonly Color[] team = new Color[4];
        /// <summary>
        /// -1 makes the first Draw count as fresh and reset events.
        /// </summary>
        int round = -1, track = -1;
        /// <summary>
        /// Seconds added from unscaled frame time while the race is done.
        /// </summary>
        float overtime;
        Mesh mesh;
        MeshRenderer renderer;
        Material material;
        Camera camera;
        /// <summary>
        /// Camera axes captured in Draw and used to face quads toward the camera.
        /// </summary>
        Vector3 right, up, sight;
        Color accent;

        /// <summary>
        /// Creates the child object, dynamic mesh and material; must run once before Draw, which
        /// uses camera and renderer. The renderer starts disabled until a Draw produces geometry.
        /// </summary>
        public void Build(Transform parent)
        {
            camera = Camera.main;
            for (int id = 0; id < team.Length; id++)
                team[id] = Fleet.Tint(id).linear * 1.35f;
            GameObject source = new GameObject("Regatta festival");
            source.transform.SetParent(parent, false);
            mesh = new Mesh { name = "Victory streamers" };
            mesh.MarkDynamic();
            source.AddComponent<MeshFilter>().sharedMesh = mesh;
            renderer = source.AddComponent<MeshRenderer>();
            material = new Material(Shader.Find("Regatta/Signal Colours"));
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.enabled = false;
        }

        public void Draw(Race race, int owner, float time)
        {
            // A lobby, a new round or a new track counts as fresh.
            bool fresh = race.Lobby || race.Round != round || track != race.Track;
            round = race.Round; track = race.Track;
            accent = accents[track].linear * 1.32f;
            // While race.Done holds, age keeps growing by unscaled frame time on top of time; any
            // fresh or unfinished frame resets the extra to zero.
            overtime = !fresh && race.Done ? overtime + Time.unscaledDeltaTime : 0;
            float age = time + overtime;
            if (fresh)
                for (int id = 0; id < events.Length; id++)
                    events[id] = new Crossing { Gate = race.Ships[id].Gate, Start = -100 };

            // Hidden by default; enabled again only once geometry has been built below.
            renderer.enabled = false;
            if (race.Lobby || race.Arena || owner < 0) return;
            // Maps owner onto the four ship slots.
            owner %= 4;
            right = camera.transform.right;
            up = camera.transform.up;
            sight = camera.transform.forward;
            vertices.Clear(); colors.Clear(); indices.Clear();
            for (int id = 0; id < events.Length; id++)
            {
                Ship ship = race.Ships[id];
                // A higher gate than recorded is a new crossing; passing several gates between
                // frames still records one.
                if (ship.Gate > events[id].Gate)
                {
                    System.Numerics.Vector2 heading = Course.Forward(ship.Yaw);
                    // Right, (Y, 0, -X), is the heading turned a quarter turn on the ground plane.
                    events[id] = new Crossing
                    {
                        Gate = ship.Gate, Start = age, Origin = At(ship.P),
                        Forward = At(heading), Right = new Vector3(heading.Y, 0, -heading.X)
                    };
                }
                float since = age - events[id].Start;
                // Plays for two seconds after the crossing, and only while the ship is within 150
                // units of the camera (150² = 22500).
                if (since >= 0 && since < 2 && (At(ship.P) - camera.transform.position).sqrMagnitude < 22500f)
                    Salute(events[id], id, since, ship.Finish > 0, id == owner);
            }
            var gates = race.Gates;
            // The last gate is the finish line; the finale shows while the camera is within 135
            // units of it.
            Vector3 line = At(gates[gates.Length - 1]);
            if ((camera.transform.position - line).sqrMagnitude < 135f * 135f)
                Finale(race, owner, line, age);
            // With nothing to draw, the renderer stays off and the mesh keeps its old contents.
            if (vertices.Count == 0) return;
            mesh.Clear();
            mesh.SetVertices(vertices);
            mesh.SetColors(colors);
            mesh.SetTriangles(indices, 0);
            mesh.RecalculateNormals();
            renderer.enabled = true;
        }

        /// <summary>
        /// Maps a course point (X, Y) onto the ground plane as (X, 0, Y).
        /// </summary>
        static Vector3 At(System.Numerics.Vector2 p) => new Vector3(p.X, 0, p.Y);

        /// <summary>
        /// Hashes an integer to a repeatable value in [0, 1], so each piece keeps the same random
        /// traits from frame to frame.
        /// </summary>
        static float Noise(int id)
        {
            uint x = (uint)id * 0x9e3779b9;
            x = (x ^ (x >> 16)) * 0x85ebca77;
            return ((x ^ (x >> 13)) & 0xffff) / 65535f;
        }

        /// <summary>
        /// Cycles paper colour by piece index: cream, gold, the track accent, then two in the
        /// ship's team colour.
        /// </summary>
        Color Paper(int i, int id) => (i % 5) switch
        {
            0 => Cream, 1 => Gold, 2 => accent, _ => team[id]
        };

        /// <summary>
        /// Fires confetti and ribbons from cannons on both sides of the ship. age is seconds since
        /// the crossing, and every position is a closed formula of it. A finish fires 76 pieces per
        /// side, the local player 38, and others 15.
        /// </summary>
        void Salute(Crossing e, int id, float age, bool finish, bool local)
        {
            int count = finish ? 76 : local ? 38 : 15;
            for (int cannon = -1; cannon <= 1; cannon += 2)
            {
                Vector3 outward = e.Right * cannon;
                Vector3 mouth = e.Origin + e.Forward * (finish ? 2f : 5.4f)
                    + outward * 3.45f + Vector3.up * 1.3f;
                for (int i = 0; i < count; i++)
                {
                    // The seed mixes gate, ship, piece and cannon, so pieces differ between gates,
                    // ships and sides.
                    int seed = 127 * (e.Gate + 17 * id) + i + cannon * 211;
                    // Each piece launches up to .22 s late and lives .78 to 1.64 s.
                    float delay = age - Noise(seed + 510) * .22f;
                    float life = .78f + Noise(seed + 754) * .86f;
                    if (delay < 0 || delay > life) continue;
                    float fly = 1 - Mathf.Exp(-2.05f * delay);
                    // Rises at 8 to 15 units per second and falls back under a constant pull; e.g.
                    // speed 8 peaks near delay .49.
                    float arc = delay * (8 + 7 * Noise(seed) - 8.2f * delay);
                    float flutter = 2 * Mathf.PI * Noise(seed + 414) + delay * 11;
                    float reach = finish ? 3.5f : 13;
                    Vector3 center = mouth
                        + outward * (fly * (1 + 7 * Noise(seed + 21)) + .33f * Mathf.Sin(flutter))
                        + e.Forward * (fly * reach * (.4f + Noise(seed + 72)))
                        + Vector3.up * arc;
                    // Shrinks to nothing over the last quarter second of life.
                    float size = (.12f + .13f * Noise(seed + 39))
                               * Mathf.Clamp01((life - delay) * 4);
                    // across and along span a thin rectangle in the camera plane, spun by flutter,
                    // so each piece faces the viewer as it tumbles.
                    Vector3 across = (right * Mathf.Cos(flutter) + up * Mathf.Sin(flutter)) * size;
                    Vector3 along = (right * Mathf.Sin(flutter) - up * Mathf.Cos(flutter))
                                  * (size * (.28f + .18f * Mathf.Sin(flutter * 1.8f)));
                    Quad(center - along - across, center + along - across, center + along + across,
                        center - along + across, Paper(i, id));
                }
                // Three streamers for the local player, one otherwise.
                int cheers = local ? 3 : 1;
                for (int c = 0; c < cheers; c++)
                {
                    Vector3 head = mouth;
                    // Draws only the last .31 s of path up to age, and the head stops at 1.14 s so
                    // the ribbon then shrinks away.
                    float start = Mathf.Max(0, age - .31f);
                    float end = Mathf.Min(age, 1.14f);
                    if (start >= end) continue;
                    // Samples 13 points along the path and joins them with 12 segments.
                    for (int s = 0; s <= 12; s++)
                    {
                        float amount = Mathf.Lerp(start, end, s / 12f);
                        float wave = 18 * amount + c * 1.5f;
                        Vector3 foot = mouth + outward * (amount * (4 + c * 2.6f)
                             + .35f * Mathf.Sin(wave))
                             + Vector3.up * (amount * (14 - c - 10 * amount))
                             + e.Forward * ((finish ? 3 : 15) * amount + .34f * Mathf.Cos(wave));
                        // Width follows a sine across the segments: thin at both ends, .09 in the
                        // middle.
                        if (s > 0) Stroke(head, foot,
                            .09f * Mathf.Sin((s - .5f) * Mathf.PI / 12), c == 1 ? Gold : team[id]);
                        head = foot;
                    }
                }
            }
        }

        /// <summary>
        /// Finish-line show driven by t: two spark fountains beside the line, three repeating
        /// bursts once a winner exists, and two bursts by the local player's boat after it
        /// finishes.
        /// </summary>
        void Finale(Race race, int owner, Vector3 line, float t)
        {
            int winner = -1;
            // The winner is a finished ship ranked first; if several match, the highest id wins.
            for (int id = 0; id < 4; id++)
                if (race.Ships[id].Finish > 0 && race.Rank(id) == 1) winner = id;
            for (int side = -1; side <= 1; side += 2)
            for (int i = 0; i < 28; i++)
            {
                // Each spark loops every 1/.82 ≈ 1.22 s from a hashed phase, rising on a parabola;
                // its size is a sine that starts and ends at zero.
                float age = Mathf.Repeat(t * .82f + Noise(i + side * 91), 1);
                Vector3 p = line + new Vector3(side * (27 + age * (2 + 7 * Noise(i))),
                    1.65f + age * (31 + 13 * Noise(i + 122) - 33 * age), 3 * Mathf.Sin(i * 12.1f) * age);
                float size = .24f * Mathf.Sin(age * Mathf.PI);
                // Gold when there is no winner; otherwise every third spark is gold and the rest
                // take the winner's colour.
                Spark(p, size, i % 3 == 0 || winner < 0 ? Gold : team[winner]);
            }
            if (winner < 0) return;
            for (int burst = 0; burst < 3; burst++)
            {
                // Bursts repeat every 3.2 s counted from the winner's finish time, staggered by
                // 1.07 s.
                float age = Mathf.Repeat(t - race.Ships[winner].Finish + burst * 1.07f, 3.2f);
                Vector3 center = line + new Vector3((burst - 1) * 22, 16 + burst * 4, 34 + burst * 5);
                Burst(center, age, burst == 1 ? Gold : team[winner], 8.6f, burst + track * 8);
            }
            // The local player's bursts start only after their own finish.
            if (race.Ships[owner].Finish <= 0) return;
            Ship mine = race.Ships[owner];
            Vector3 forward = At(Course.Forward(mine.Yaw));
            // star points to the side of the boat's heading.
            Vector3 star = Vector3.Cross(Vector3.up, forward);
            for (int burst = -1; burst <= 1; burst += 2)
            {
                // Two bursts on either side, repeating every 2.7 s, the second .48 s behind the
                // first.
                float age = Mathf.Repeat(t - mine.Finish - (burst < 0 ? 0 : .48f), 2.7f);
                Vector3 center = At(mine.P) + forward * 14 + star * (burst * 14)
                               + Vector3.up * (burst < 0 ? 10 : 8);
                Burst(center, age, team[owner], 6.6f, owner * 2 + burst);
            }
        }

        /// <summary>
        /// Draws one firework at age seconds: a central flash that shrinks to nothing by about .43
        /// s, and 60 rays that stop at 1.85 s and fade over the last .59 s.
        /// </summary>
        void Burst(Vector3 center, float age, Color tint, float scale, int seed)
        {
            if (age < 0 || age >= 1.85f) return;
            float fade = Mathf.Clamp01((1.85f - age) * 1.7f);
            Spark(center, 1.58f * Mathf.Max(0, 1 - 2.3f * age), Cream);
            for (int i = 0; i < 60; i++)
            {
                // Height steps evenly from about .98 down to -.98 while yaw turns by a fixed step,
                // spreading the 60 rays over the whole sphere.
                float yaw = i * 2.399963f + seed * 4.72f;
                float height = 1 - (i + .5f) / 30f;
                float ring = Mathf.Sqrt(1 - height * height);
                Vector3 dir = new Vector3(ring * Mathf.Cos(yaw), height, ring * Mathf.Sin(yaw));
                // Every fourth ray is about half as long and gold.
                float length = scale * (.81f + .25f * Noise(seed + i)) * (i % 4 == 0 ? .51f : 1);
                // Point on a ray at time u: outward travel eases toward length, and gravity pulls
                // it down by 2.8 u².
                Vector3 P(float u) => center + dir * (length * (1 - Mathf.Exp(-3.8f * u)))
                                    - Vector3.up * (2.8f * u * u);
                // Rays start up to .08 s late; a ray before its start is skipped.
                float head = age - Noise(seed * 211 + i) * .08f;
                if (head <= 0) continue;
                // The tail trails .13 to .27 s behind the head, clamped at launch; the stroke
                // nearer the tail is thinner.
                float tail = Mathf.Max(0, head - (.13f + .14f * Noise(i)));
                Vector3 a = P(head), middle = P((head + tail) / 2), b = P(tail);
                Color color = i % 4 == 0 ? Gold : tint;
                Stroke(b, middle, .036f * fade, color);
                Stroke(middle, a, .081f * fade, color);
                float spark = .55f + .45f * Mathf.Sin(i * 2.3f + head * 17);
                Spark(a, (.12f + .18f * spark) * fade, i % 3 == 0 ? Cream : color);
            }
        }

        void Stroke(Vector3 a, Vector3 b, float width, Color color)
        {
            // side is perpendicular to both the view direction and the segment, so the quad faces
            // the camera at any angle.
            Vector3 side = Vector3.Cross(sight, b - a).normalized * width;
            Quad(a - side, a + side, b + side, b - side, color);
        }

        /// <summary>
        /// Four-point star made of two thin crossed diamonds in the camera plane; skipped when size
        /// is not positive.
        /// </summary>
        void Spark(Vector3 p, float size, Color color)
        {
            if (size <= 0) return;
            Vector3 length = up * size, across = right * size;
            Quad(p - length, p - across * .22f, p + length, p + across * .22f, color);
            Quad(p - across, p + length * .22f, p + across, p - length * .22f, color);
        }

        /// <summary>
        /// Appends one quad as the triangles (a, b, c) and (a, c, d); colour alpha is forced to 1.
        /// </summary>
        void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Color color)
        {
            int first = vertices.Count;
            vertices.Add(a); vertices.Add(b); vertices.Add(c); vertices.Add(d);
            color.a = 1; colors.Add(color); colors.Add(color);
            colors.Add(color); colors.Add(color);
            indices.Add(first); indices.Add(first + 1); indices.Add(first + 2);
            indices.Add(first); indices.Add(first + 2); indices.Add(first + 3);
        }

        /// <summary>
        /// Destroys the child object with its components, plus the material and mesh, which
        /// destroying the object does not free.
        /// </summary>
        public void Dispose()
        {
            if (renderer) Object.Destroy(renderer.gameObject);
            if (material) Object.Destroy(material);
            if (mesh) Object.Destroy(mesh);
        }
    }
}
