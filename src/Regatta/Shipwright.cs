/*
 * Generates game meshes in code: each public builder appends raw triangles to a shared vertex list
 * and to one index list per Paint. Finish turns everything gathered so far into a Unity Mesh with
 * one submesh per paint used, and reports which Paint each submesh slot holds so materials can be
 * matched. Each primitive (Triangle, Quad, Box, Rod, Star, Jewel, Fabric) adds its own vertices
 * and shares none with other primitives, so recalculated normals are not smoothed between
 * primitives. Static helpers (Edge, Peak, Yard, Reach, FlagPoint) give the hull, rigging, sails
 * and flags common reference points. Finish clears nothing, so every builder call made on one
 * instance before it ends up in the same mesh.
 */
namespace Regatta
{
    using System.Collections.Generic;
    using UnityEngine;
    using static UnityEngine.Mathf;

    /// <summary>
    /// Accumulates geometry across calls; the extra vertex channels only exist once a builder that
    /// needs them has run, and Finish pads them to the full vertex count.
    /// </summary>
    internal sealed class Shipwright
    {
        /// <summary>
        /// Stays null until Shrouds or Rig creates it; while it is non-null, each rod of radius
        /// .036 or less records each vertex's offset from the rod axis, and Finish writes the list
        /// as UV channel 1.
        /// </summary>
        private List<Vector3> lineOffsets;
        /// <summary>
        /// Created by the first Fabric call that carries coordinates; cloth vertices get z = 1
        /// while padding entries are zero, so the third component tells cloth apart from everything
        /// else in UV channel 0.
        /// </summary>
        private List<Vector3> clothUV;
        /// <summary>
        /// A vertex's index is simply its position here at the moment it was added, which is what
        /// Triangle and Quad write into the index lists.
        /// </summary>
        private readonly List<Vector3> points = new();
        /// <summary>
        /// Each key becomes one submesh in Finish, so the number of distinct paints used sets the
        /// submesh count.
        /// </summary>
        private readonly Dictionary<Paint, List<int>> faces = new();

        /// <summary>
        /// Colour slots only; Finish hands back the Paint for each submesh so the caller can assign
        /// a material per slot.
        /// </summary>
        internal enum Paint
        {
            Keel,
            Walnut,
            Teak,
            Honey,
            Gold,
            Team,
            Ivory,
            Light,
            Scarlet,
            Navy,
            Azure,
            Decking
        }

        /// <summary>
        /// Mast positions along z, used as the z of Peak and hence of everything Rig, Shrouds and
        /// Sail hang from each mast.
        /// </summary>
        internal const float Main = -0.6f, Fore = 5.28f;

        /// <summary>
        /// Packs the accumulated vertices and index lists into a mesh; paints[n] tells which Paint
        /// submesh n was built from.
        /// </summary>
        internal Mesh Finish(string name, out Paint[] paints)
        {
            // Submesh count equals the number of paints that were actually used, not the size of
            // the enum.
            Mesh mesh = new() { name = name, subMeshCount = faces.Count };
            mesh.SetVertices(points);
            // Only deck vertices receive planar coordinates; every other vertex keeps (0,0). For
            // example x = -4, z = -7 maps to (0,0) and x = 4, z = 9 maps to (1,1), so the deck is
            // spread over one texture tile.
            if (faces.ContainsKey(Paint.Decking))
            {
                Vector2[] uv = new Vector2[points.Count];
                foreach (int i in faces[Paint.Decking])
                    uv[i] = new(.5f + points[i].x / 8, (points[i].z + 7) / 16);
                mesh.uv = uv;
            }
            // Set after mesh.uv, so when both cloth and decking exist the cloth list takes channel
            // 0. Padding covers vertices added after the last Fabric call, such as emblem
            // triangles.
            if (clothUV != null)
            {
                while (clothUV.Count < points.Count) clothUV.Add(Vector3.zero);
                mesh.SetUVs(0, clothUV);
            }
            // Padded the same way so geometry added after the last thin rod still has a matching
            // entry.
            if (lineOffsets != null)
            {
                while (lineOffsets.Count < points.Count) lineOffsets.Add(Vector3.zero);
                mesh.SetUVs(1, lineOffsets);
            }
            // The index n links each submesh slot to its paint in the order the dictionary yields
            // its entries.
            paints = new Paint[faces.Count];
            int n = 0;
            foreach (KeyValuePair<Paint, List<int>> face in faces)
            {
                paints[n] = face.Key;
                // Bounds are not recomputed per submesh; they are recalculated once below after
                // all triangles are set.
                mesh.SetTriangles(face.Value, n++, false);
            }
            // Because vertices are never shared between primitives, normals are computed per
            // primitive and edges stay sharp.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Creates a paint's index list on first use, which is also when that paint gets its place
        /// among the submeshes.
        /// </summary>
        private List<int> Indices(Paint paint) =>
            faces.TryGetValue(paint, out List<int> list) ? list : faces[paint] = new();

        /// <summary>
        /// Adds three fresh vertices; the a-b-c order sets the winding and so which side faces
        /// outward.
        /// </summary>
        private void Triangle(Paint paint, Vector3 a, Vector3 b, Vector3 c)
        {
            int i = points.Count;
            points.Add(a); points.Add(b); points.Add(c);
            List<int> list = Indices(paint);
            list.Add(i); list.Add(i + 1); list.Add(i + 2);
        }

        /// <summary>
        /// Splits the quad into a-b-c and a-c-d, so the four corners must be given in order around
        /// the edge; repeating a corner collapses one half into nothing and leaves a triangle.
        /// </summary>
        private void Quad(Paint paint, Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            int i = points.Count;
            points.Add(a); points.Add(b); points.Add(c); points.Add(d);
            List<int> list = Indices(paint);
            list.Add(i); list.Add(i + 1); list.Add(i + 2); list.Add(i); list.Add(i + 2); list.Add(i + 3);
        }

        /// <summary>
        /// Axis-aligned box centred on p with full sizes x, y, z; o is the minimum corner and each
        /// of the six faces is a separate quad.
        /// </summary>
        private void Box(Paint paint, Vector3 p, float x, float y, float z)
        {
            Vector3 Y = Vector3.up * y, X = Vector3.right * x, Z = Vector3.forward * z,
                o = p - (Y + X + Z) * .5f;
            Vector3 a = o + X, b = a + Z, c = o + Z;
            Quad(paint, o, a, b, c);
            Quad(paint, o + Y, c + Y, b + Y, a + Y);
            Quad(paint, o, o + Y, a + Y, a);
            Quad(paint, a, a + Y, b + Y, b);
            Quad(paint, b, b + Y, c + Y, c);
            Quad(paint, c, c + Y, o + Y, o);
        }

        /// <summary>
        /// Builds an open prism of the given number of sides from a to b, with each side closed by
        /// cap triangles at both ends; thin rods also feed lineOffsets.
        /// </summary>
        private void Rod(Paint paint, Vector3 a, Vector3 b, float radius, int sides = 6)
        {
            // The helper axis switches to forward when the rod is nearly vertical, because a cross
            // product with up would then be close to zero and give no usable perpendicular; x and
            // y span the circle around the axis. If a equals b the axis is zero and all points
            // collapse onto a.
            Vector3 axis = (b - a).normalized, refUp = Abs(axis.y) > .9f ? Vector3.forward : Vector3.up, x = Vector3.Cross(axis, refUp).normalized * radius, y = Vector3.Cross(axis, x),
                p0 = x;
            for (int i = 1; i <= sides; i++)
            {
                // Angles run from one step past zero up to a full turn, so the last p1 lands back
                // on the starting x and closes the prism.
                float angle = i * 2 * PI / sides;
                Vector3 p1 = x * Cos(angle) + y * Sin(angle);
                // Each step adds ten vertices: four for the side quad and three for each cap
                // triangle.
                Quad(paint, a + p0, a + p1, b + p1, b + p0);
                Triangle(paint, a, a + p1, a + p0);
                Triangle(paint, b, b + p0, b + p1);
                // Only rods of radius .036 or less record offsets, and only while a lineOffsets
                // list exists.
                if (lineOffsets != null && radius <= .036f)
                {
                    while (lineOffsets.Count < points.Count - 10) lineOffsets.Add(Vector3.zero);
                    // These ten entries match the vertex order above: side quad p0, p1, p1, p0,
                    // then cap a with zero at the centre followed by p1, p0, then cap b with zero
                    // followed by p0, p1. Each vertex receives its radial displacement from the
                    // axis.
                    lineOffsets.Add(p0); lineOffsets.Add(p1); lineOffsets.Add(p1);
                    lineOffsets.Add(p0); lineOffsets.Add(Vector3.zero); lineOffsets.Add(p1);
                    lineOffsets.Add(p0); lineOffsets.Add(Vector3.zero); lineOffsets.Add(p0);
                    lineOffsets.Add(p1);
                }
                p0 = p1;
            }
        }

        /// <summary>
        /// Flat sixteen-step star in the XY plane around center, drawn with both windings so it
        /// shows from either side.
        /// </summary>
        private void Star(Paint paint, Vector3 center, float radius)
        {
            Vector3 a = Vector3.up * radius;
            for (int i = 1; i <= 16; i++)
            {
                float angle = i * PI / 8;
                Vector3 b = new(Sin(angle), Cos(angle), 0);
                // Odd steps sit at .23 of the radius, multiples of four at the full radius and the
                // rest at .53. For example i = 2 at 45 degrees reaches .53 radius, and i = 4 gives
                // a long point at 90 degrees; i = 16 returns to straight up, which closes the
                // outline.
                b *= (i % 2 == 1 ? .23f : i % 4 == 0 ? 1 : .53f) * radius;
                Triangle(paint, center, center + a, center + b);
                // The reversed copy makes the star two-sided.
                Triangle(paint, center, center + b, center + a);
                a = b;
            }
        }

        /// <summary>
        /// Hull surface point at length z on side -1 or 1, depth units below the deck (negative),
        /// moved inward by inset. Width narrows and the height blends from Deck.Height toward a
        /// cubic keel curve as depth grows.
        /// </summary>
        internal static Vector3 Edge(float z, int side, float depth = 0, float inset = 0)
        {
            // Worked example at z = 0, depth = -1.45: p = .5, inner is about .906, half =
            // Deck.Width(0) times .75 minus inset, below = 0, height = -1.45 + .094 times
            // Deck.Height(0), and the z stays 0. At depth -2.9 both blends reach 1, the width
            // factor drops to .07 and z is pulled in by 17 percent.
            float p = Clamp01(-depth / 2.9f), inner = Clamp01(-depth / 1.6f),
                half = Deck.Width(z) * (1 - .07f * p - .86f * p * p) - inset,
                below = .74f * Pow(Abs(z / 8.35f), 3f),
                height = depth + Lerp(Deck.Height(z), below, inner),
                center = z * (1 - .17f * p * p);
            return new(side * half, height, center);
        }

        /// <summary>
        /// Lays one horizontal strip of hull planking between two depths along every pair of
        /// consecutive Deck.Sections entries, whose X is used as z, on both sides, and closes each
        /// end with a quad across the hull.
        /// </summary>
        private void Band(Paint paint, float lower, float upper, bool removable = false)
        {
            System.Numerics.Vector2[] plan = Deck.Sections;
            for (int side = -1; side <= 1; side += 2)
            {
                void Strip(float start, float end)
                {
                    // Guards against empty or reversed spans left over after cutting plank gaps.
                    if (end <= start) return;
                    // Swapping the ends on the left side mirrors the winding, so both sides face
                    // the same way relative to the hull.
                    if (side < 0) (start, end) = (end, start);
                    Quad(paint, Edge(start, side, lower), Edge(start, side, upper),
                        Edge(end, side, upper), Edge(end, side, lower));
                }
                for (int i = 1; i < plan.Length; i++)
                {
                    float from = plan[i - 1].X, next = plan[i].X;
                    if (removable)
                    {
                        // Removable bands leave a gap 1.1 long centred on each of up to three
                        // Deck.Plank positions. For example, with a section from 0 to 3 and a
                        // plank at 1, the strips cover 0 to .45 and 1.55 to 3.
                        for (int j = 0; j < 3 && from < next; j++)
                        {
                            float edge = Deck.Plank(j).Y;
                            // Planks that do not overlap the remaining span are skipped.
                            if (edge + .55f <= from || edge - .55f >= next) continue;
                            Strip(from, edge - .55f);
                            from = edge + .55f;
                        }
                    }
                    Strip(from, next);
                }
                // The left pass caps the first section and the right pass caps the last, each quad
                // running across from this side to the other.
                float stern = side < 0 ? plan[0].X : plan[^1].X;
                Quad(paint, Edge(stern, side, lower), Edge(stern, side, upper),
                    Edge(stern, -side, upper), Edge(stern, -side, lower));
            }
        }

        /// <summary>
        /// Deck surface between two lengths, raised .022 above the hull edge and painted Decking so
        /// Finish gives it texture coordinates.
        /// </summary>
        private void Boards(float a, float b)
        {
            Vector3 Corner(float z, int side) => Edge(z, side) + Vector3.up * .022f;
            Quad(Paint.Decking, Corner(a, -1), Corner(b, -1), Corner(b, 1), Corner(a, 1));
        }

        /// <summary>
        /// Stacked rods of varying radius form the lamp body from p upward to .9, with decorative
        /// rings at .32 and .106.
        /// </summary>
        private void Lamp(Vector3 p)
        {
            Rod(Paint.Keel, p, p + Vector3.up * .12f, .24f);
            Rod(Paint.Light, p + Vector3.up * .12f, p + Vector3.up * .58f, .19f);
            Rod(Paint.Gold, p + Vector3.up * .58f, p + Vector3.up * .69f, .26f);
            Rod(Paint.Keel, p + Vector3.up * .69f, p + Vector3.up * .80f, .15f);
            Rod(Paint.Gold, p + Vector3.up * .80f, p + Vector3.up * .90f, .065f, 8);
            Rod(Paint.Walnut, p + Vector3.up * .32f, p + Vector3.up * .355f, .215f, 10);
            Rod(Paint.Gold, p + Vector3.up * .106f, p + Vector3.up * .16f, .23f, 10);
            // Five thin posts spaced 72 degrees apart at radius .185 around the lamp body.
            for (int i = 0; i < 5; i++)
            {
                Vector3 a = p + Quaternion.Euler(0, i * 72, 0) * Vector3.right * .185f;
                Rod(Paint.Walnut, a, a + Vector3.up * .59f, .036f);
            }
        }

        /// <summary>
        /// Builds the whole hull: the stacked side bands, the deck, rails and fittings along both
        /// sides, the stern, the helm stand and a round base at Course.Chest.
        /// </summary>
        internal void Hull()
        {
            // Each band's upper depth is the next band's lower one, so together they cover -2.9 up
            // to the deck without gaps.
            Band(Paint.Keel, -2.9f, -1.38f);
            Band(Paint.Walnut, -1.38f, -1.23f);
            Band(Paint.Keel, -1.23f, -1.19f);
            Band(Paint.Walnut, -1.19f, -1.03f);
            Band(Paint.Gold, -1.03f, -.94f);
            Band(Paint.Keel, -.94f, -.81f);
            // Only the three bands between -.81 and -.32 are removable, so the plank gaps appear
            // there alone.
            Band(Paint.Team, -.81f, -.608f, true);
            Band(Paint.Keel, -.608f, -.566f, true);
            Band(Paint.Team, -.566f, -.32f, true);
            Band(Paint.Walnut, -.32f, -.22f);
            Band(Paint.Gold, -.22f, -.14f);
            Band(Paint.Keel, -.14f, 0);
            System.Numerics.Vector2[] plan = Deck.Sections;
            // One deck board per section, matching the sections Band uses.
            for (int i = 1; i < plan.Length; i++) Boards(plan[i - 1].X, plan[i].X);
            foreach (int side in new[] { -1, 1 })
            {
                for (int i = 1; i < plan.Length; i++)
                {
                    float a = plan[i - 1].X, b = plan[i].X;
                    // Rails run .10 inside the hull edge, and a thicker walnut rail sits under a
                    // thin gold one .15 above it.
                    Vector3 a0 = Edge(a, side, 0, .10f), b0 = Edge(b, side, 0, .10f);
                    Rod(Paint.Walnut, a0, b0, .16f, 6);
                    Rod(Paint.Gold, a0 + Vector3.up * .15f, b0 + Vector3.up * .15f, .052f, 6);
                    // The section between the fifth and sixth Deck.Sections entries keeps only the
                    // two lower rails and skips the hubs, posts and upper rails.
                    if (i == 5) continue;
                    Vector3 c = a0 + Vector3.up * .36f;
                    Vector3 hub = new(side, 0, 0);
                    Rod(Paint.Keel, c - hub * .19f, c + hub * .19f, .104f, 8);
                    Rod(Paint.Gold, c - hub * .206f, c + hub * .206f, .067f, 8);
                    // Three posts per section, at both ends and the middle.
                    for (int j = 0; j <= 2; j++)
                    {
                        Vector3 p = Vector3.Lerp(a0, b0, j / 2f);
                        Rod(Paint.Walnut, p, p + Vector3.up * .63f, .084f);
                        Rod(Paint.Keel, p + Vector3.up * .17f, p + Vector3.up * .25f, .112f);
                    }
                    Rod(Paint.Team, a0 + Vector3.up * .37f, b0 + Vector3.up * .37f, .155f, 6);
                    Rod(Paint.Keel, a0 + Vector3.up * .64f, b0 + Vector3.up * .64f, .115f, 6);
                    Rod(Paint.Gold, a0 + Vector3.up * .74f, b0 + Vector3.up * .74f, .052f, 6);
                }
                // Six fittings per side at fixed lengths, .57 below the deck, each built from
                // three stacked discs pointing outward.
                foreach (float at in new[] { -5.35f, -2.44f, -1.22f, 0, 2.92f, 5.55f })
                {
                    Vector3 a = Edge(at, side, -.57f);
                    Vector3 outward = Vector3.right * side;
                    Rod(Paint.Gold, a - outward * .09f, a + outward * .073f, .207f, 10);
                    Rod(Paint.Keel, a, a + outward * .085f, .144f, 10);
                    Rod(Paint.Navy, a + outward * .084f, a + outward * .09f, .112f, 10);
                }
                // One lamp per side near the stern, inset .16 and raised .70 above the deck edge.
                Lamp(Edge(-6.1f, side, 0, .16f) + Vector3.up * .70f);
                // Three layered boxes per side, stepped outward by .53, on the stern face at z =
                // -6.917; each layer sits slightly further back with a walnut cross on top.
                for (int i = 0; i < 3; i++)
                {
                    Vector3 p = new(side * (.79f + .53f * i), .08f, -6.917f);
                    Box(Paint.Walnut, p, .55f, .87f, .19f);
                    Box(Paint.Keel, p + Vector3.back * .09f, .52f, .76f, .062f);
                    Box(Paint.Gold, p + Vector3.back * .10f, .47f, .67f, .08f);
                    Box(Paint.Light, p + Vector3.back * .15f, .35f, .55f, .05f);
                    Box(Paint.Walnut, p + Vector3.back * .182f, .045f, .59f, .044f);
                    Box(Paint.Walnut, p + Vector3.back * .182f, .38f, .045f, .044f);
                }
                Rod(Paint.Gold, new(side * .6f, .70f, -6.99f), new(side * 2.37f, .94f, -6.99f), .085f, 6);
                Rod(Paint.Gold, new(side * .4f, -.62f, -6.92f), new(side * 2.30f, -.28f, -6.92f), .086f, 6);
                Rod(Paint.Walnut, new(side * 2.31f, .90f, -6.90f), new(side * 2.31f, 1.52f, -6.90f), .12f, 6);
                Rod(Paint.Team, new(side * .20f, .89f, -6.87f), new(side * 2.34f, .89f, -6.87f), .15f, 6);
                // Six boxes per side that each rise .1467 and move .233 toward the stern, from
                // about .088 high at z = -1.17 to .82 at z = -2.34, each with a honey top and a
                // teak front edge.
                for (int i = 0; i < 6; i++)
                {
                    Vector3 p = new(side * 1.75f, (i + .6f) * .1467f, -1.170f - i * .233f);
                    Box(Paint.Walnut, p, 1.12f, .115f, .25f);
                    Box(Paint.Honey, p + Vector3.up * .055f, 1.15f, .052f, .26f);
                    Box(Paint.Teak, p + new Vector3(0, .042f, -.13f), 1.15f, .054f, .035f);
                }
            }
            // Crossbar and centre post at the stern, plus a gold disc, a dark disc and a gold star
            // on its back face.
            Rod(Paint.Walnut, new(-2.36f, 1.50f, -6.9f), new(2.36f, 1.50f, -6.9f), .11f);
            Box(Paint.Walnut, new(0, -.8f, -6.99f), .24f, 2.58f, .43f);
            Rod(Paint.Gold, new(0, .12f, -7.12f), new(0, .12f, -7.25f), .679f, 12);
            Rod(Paint.Keel, new(0, .12f, -7.25f), new(0, .12f, -7.29f), .577f, 12);
            Star(Paint.Gold, new(0, .12f, -7.31f), .475f);
            // Course.Wheel.Y is used as a length along z; the post stands on the local deck height
            // there, reaching from footing - .18 to footing + 1.14.
            float helm = Course.Wheel.Y + .83f, footing = Deck.Height(Course.Wheel.Y);
            Box(Paint.Walnut, new(0, footing + .48f, helm), .31f, 1.32f, .31f);
            Box(Paint.Gold, new(0, footing + .03f, helm), .46f, .15f, .46f);
            // Axle stub .34 long at height footing + 1, pointing toward the stern.
            Rod(Paint.Gold, new(0, footing + 1f, helm), new(0, footing + 1, helm - .34f), .112f);
            // Two stacked discs at Course.Chest.Y, resting on the deck plane at y = 0.
            Rod(Paint.Keel, new(0, .035f, Course.Chest.Y), new(0, .08f, Course.Chest.Y), .87f, 12);
            Rod(Paint.Gold, new(0, .08f, Course.Chest.Y), new(0, .12f, Course.Chest.Y), .78f, 12);
        }

        // Eight spokes around a hub, built about its axle; callers place it at the helm.
        internal void Wheel()
        {
            // Spokes lie in the XY plane at 45-degree steps, so the wheel turns about the z axis.
            for (int i = 0; i < 8; i++)
            {
                Vector3 spoke = Quaternion.Euler(0, 0, i * 45) * Vector3.up;
                Rod(Paint.Walnut, Vector3.zero, spoke * .69f, .048f);
                Rod(Paint.Keel, spoke * .615f, spoke * .68f, .068f);
                Rod(Paint.Gold, spoke * .66f, spoke * .74f, .066f);
                // Short gold pins across each spoke at half length.
                Rod(Paint.Gold, spoke * .5f - Vector3.forward * .082f, spoke * .5f + Vector3.forward * .082f, .041f);
                // Joins this spoke's midpoint to the next spoke's, so the eight segments form an
                // octagonal rim at radius .5.
                Rod(Paint.Teak, spoke * .5f, Quaternion.Euler(0, 0, 45) * spoke * .5f, .075f);
            }
            // Nested hub discs along z, each a little longer and thinner than the one before.
            Rod(Paint.Keel, Vector3.back * .103f, Vector3.forward * .103f, .200f, 8);
            Rod(Paint.Gold, Vector3.back * .115f, Vector3.forward * .115f, .168f, 8);
            Rod(Paint.Walnut, Vector3.back * .127f, Vector3.forward * .127f, .109f, 8);
            Rod(Paint.Gold, Vector3.back * .14f, Vector3.forward * .14f, .062f);
        }

        /// <summary>
        /// Offset from the yard pivot to the far end of each yard; Rig and Sail both scale it, so
        /// the sail edge and the yard stay aligned.
        /// </summary>
        internal static Vector3 Reach(bool fore) =>
            new(fore ? 2.65f : -3.22f, 0, fore ? -4.55f : -5.5f);

        /// <summary>
        /// Height on the mast of the yard pivot, shared by Rig and Shrouds.
        /// </summary>
        internal static float Yard(bool fore) => fore ? 7.98f : 9.65f;

        /// <summary>
        /// Masthead position: z comes from Fore or Main, with the fore mast the shorter of the two.
        /// </summary>
        internal static Vector3 Peak(bool fore) =>
            new(0, fore ? 10.68f : 12.27f, fore ? Fore : Main);

        /// <summary>
        /// Two-sided quad that also records cloth coordinates: (u, v) is the lower corner and du,
        /// dv the extent of this cell.
        /// </summary>
        private void Fabric(Paint colour, Vector3 a, Vector3 b, Vector3 c, Vector3 d,
            float u, float v, float du, float dv)
        {
            clothUV ??= new();
            while (clothUV.Count < points.Count) clothUV.Add(Vector3.zero);
            Vector3 start = new(u, v, 1), x = Vector3.right * du, y = Vector3.up * dv;
            // The first four entries match the front quad a, b, c, d and the next four match the
            // reversed quad d, c, b, a.
            clothUV.Add(start); clothUV.Add(start + x); clothUV.Add(start + x + y);
            clothUV.Add(start + y); clothUV.Add(start + y); clothUV.Add(start + x + y);
            clothUV.Add(start + x); clothUV.Add(start);
            Fabric(colour, a, b, c, d);
        }

        /// <summary>
        /// Same quad with both windings so the cloth is visible from both sides; no cloth
        /// coordinates are recorded.
        /// </summary>
        private void Fabric(Paint colour, Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            Quad(colour, a, b, c, d);
            Quad(colour, d, c, b, a);
        }

        /// <summary>
        /// Triangular sail hanging from head, with the foot running from tack to clew; billow
        /// pushes the cloth along x, and its sign picks the side.
        /// </summary>
        private void TriangleSail(Vector3 head, Vector3 tack, Vector3 clew, float billow)
        {
            // v = 0 is the head and v = 1 the foot; the foot arches up by .23 in the middle. The
            // sideways push is largest at the foot centre, billow times .77, since v(1.4 - .63v)
            // keeps rising up to v = 1.
            Vector3 Point(float u, float v)
            {
                Vector3 foot = Vector3.Lerp(tack, clew, u);
                foot.y += .23f * Sin(PI * u);
                return Vector3.Lerp(head, foot, v) + Vector3.right *
                    (billow * Sin(PI * u) * v * (1.4f - .63f * v));
            }

            // A 12 by 12 grid; every cell in the v = 0 row starts at the head, so the top row
            // narrows to a point.
            for (int i = 0; i < 12; i++)
                for (int j = 0; j < 12; j++)
                {
                    float u = i / 12f, v = j / 12f, w = 1 / 12f;
                    // The outer columns and the foot row are Team, with a gold stripe just above
                    // the foot.
                    Paint paint = i == 0 || i == 11 || j == 11 ? Paint.Team :
                        j == 10 ? Paint.Gold : Paint.Ivory;
                    Fabric(paint, Point(u, v), Point(u + w, v), Point(u + w, v + w),
                        Point(u, v + w), u, v, w, w);
                }
        }

        /// <summary>
        /// Standing rigging for one mast: per side three lines from the hull edge to a point .39
        /// below the yard on the mast, fittings near their lower ends and nine rungs between the
        /// two outer lines.
        /// </summary>
        internal void Shrouds(bool fore)
        {
            // Creates the offset list if needed, so all thin lines here are recorded and earlier
            // vertices get zero padding.
            lineOffsets ??= new();
            Vector3 chain = new(0, Yard(fore), Peak(fore).z), spike = chain - Vector3.up * .39f;
            for (int side = -1; side <= 1; side += 2)
            {
                // The two anchor points sit .12 inside the hull edge, at lengths chosen per mast.
                Vector3 deck = Edge(fore ? 4.65f : -1.05f, side, 0, .12f),
                    moulding = Edge(fore ? 5.9f : -2.45f, side, 0, .12f);
                Rod(Paint.Keel, deck, spike, .027f, 6);
                Rod(Paint.Keel, moulding, spike, .027f, 6);
                Rod(Paint.Keel, (deck + moulding) / 2, spike, .019f, 6);
                foreach (Vector3 eye in new[] { deck, moulding })
                {
                    // Fittings sit between 11.2 and 15.1 percent of the way up each outer line; at
                    // radius .062 and .074 they are too thick to record offsets.
                    Vector3 p = Vector3.Lerp(eye, spike, .112f);
                    Rod(Paint.Walnut, p, Vector3.Lerp(eye, spike, .151f), .062f, 6);
                    Rod(Paint.Honey, p, Vector3.Lerp(eye, spike, .126f), .074f, 6);
                }
                for (int i = 1; i < 10; i++)
                {
                    // Rungs span t = .127 to .463 along both outer lines, .042 apart.
                    float t = .085f + i * .042f;
                    Rod(Paint.Walnut, Vector3.Lerp(deck, spike, t), Vector3.Lerp(moulding, spike, t), .022f, 6);
                }
            }
        }

        /// <summary>
        /// Masts, yards and their triangular sails; section -1 builds both masts, 0 only the main,
        /// 1 only the fore, and any section other than 0 also adds the stays and the bowsprit.
        /// </summary>
        internal void Rig(int section = -1)
        {
            lineOffsets ??= new();
            foreach (bool fore in new[] { false, true })
            {
                if (section >= 0 && section != (fore ? 1 : 0))
                    continue;
                // hoop is the mast foot at y = 0, pivot the yard root at Yard height and end the
                // yard tip, using the same Reach times .86 plus 1.08 up that Sail's top edge
                // follows.
                Vector3 peak = Peak(fore), hoop = new(0, 0, peak.z),
                    pivot = hoop + Vector3.up * Yard(fore), end = pivot + Reach(fore) * .86f + Vector3.up * 1.08f;
                Rod(Paint.Walnut, hoop, pivot, .138f, 9);
                Rod(Paint.Walnut, pivot, peak, .090f, 8);
                Rod(Paint.Keel, hoop, hoop + Vector3.up * .53f, .235f);
                // Gold rings .108 tall at fixed heights, the last two tied to the yard height.
                float[] cap = { .50f, .77f, 2.70f, Yard(fore) - .28f, Yard(fore) };
                foreach (float y in cap)
                    Rod(Paint.Gold, hoop + Vector3.up * y, hoop + Vector3.up * (y + .108f), .164f);
                float[] belt = { .68f, 1.23f, 2.48f };
                foreach (float y in belt)
                {
                    Vector3 b = hoop + Vector3.up * y;
                    Rod(Paint.Keel, b, b + Vector3.up * .18f, .164f, 9);
                    Rod(Paint.Honey, b + Vector3.up * .032f, b + Vector3.up * .083f, .178f, 9);
                    Rod(Paint.Honey, b + Vector3.up * .104f, b + Vector3.up * .157f, .178f, 9);
                }
                Rod(Paint.Walnut, pivot, end, .093f);
                Rod(Paint.Keel, peak, end, .026f);
                // Sail corners are nudged in from the peak, pivot and yard tip so the cloth sits
                // clear of the rods; the two masts billow to opposite sides.
                TriangleSail(peak - Vector3.up * .24f, pivot + Vector3.up * .18f, end + Vector3.up * .08f,
                    fore ? .21f : -.24f);
                Rod(Paint.Gold, peak, peak + Vector3.up * .18f, .126f);
            }
            // Main-only builds stop here, before the lines that join both masts.
            if (section == 0)
                return;
            // Stay between the two mastheads, then a thinner extension 1.62 tall above the main
            // peak with a gold cap.
            Rod(Paint.Keel, Peak(false), Peak(true), .026f);
            Rod(Paint.Walnut, Peak(false), Peak(false) + Vector3.up * 1.62f, .074f, 6);
            Rod(Paint.Gold, Peak(false) + Vector3.up * 1.62f, Peak(false) + Vector3.up * 1.80f, .112f);
            Vector3 head = new(0, 1.85f, 11.24f), dolphin = new(0, .63f, 7.02f);
            // The bowsprit with five rings.
            Rod(Paint.Walnut, dolphin, head, .155f);
            // Rings start at 18 percent of the way from dolphin to head and repeat every 18
            // percent up to 90 percent, each 2.5 percent of the bowsprit long.
            for (int i = 1; i <= 5; i++)
            {
                Vector3 ring = Vector3.Lerp(dolphin, head, .18f * i);
                Rod(Paint.Gold, ring, ring + (head - dolphin) * .025f, .168f);
            }
            // Three lines from the bowsprit area; the first reuses Main as a height at z = 8.10.
            Rod(Paint.Keel, head, new(0, Main, 8.10f), .031f);
            Rod(Paint.Keel, head, Peak(true), .030f);
            Rod(Paint.Keel, new(0, 1.33f, 9.50f), Peak(true) - Vector3.up * 2f, .028f);
        }

        /// <summary>
        /// Two triangular sails ahead of the fore mast, billowing to opposite sides.
        /// </summary>
        internal void Jibs()
        {
            TriangleSail(new(0, 10.32f, 5.47f), new(0, 3.35f, 7.25f),
                new(0, 2.04f, 10.93f), -1.18f);
            TriangleSail(new(0, 8.24f, 5.38f), new(0, 2.05f, 5.57f),
                new(0, 1.66f, 9.36f), .98f);
        }

        /// <summary>
        /// Square sail hanging below a yard; pattern 1 adds ivory stripes, pattern 0 a star emblem
        /// and pattern 2 or more a Medallion.
        /// </summary>
        internal void Sail(bool fore, int pattern)
        {
            Vector3 reach = Reach(fore);
            float drop = fore ? 4.38f : 5.52f;
            // Coordinates are relative to the yard pivot: at v = 0 the edge runs along Reach times
            // .86 plus 1.08 up, matching Rig's yard, and at u = 0, v = 1 the point is drop
            // straight below. The belly bulges most at u = .5 and is zero at both side edges.
            Vector3 Cloth(float u, float v)
            {
                Vector3 belly = new(fore ? 1 : -1, 0, .52f);
                float depth = .79f * Sin(PI * u) * (.13f + .87f * Sin(PI * v));
                return reach * (u * (.86f + .14f * v)) + belly * depth +
                    Vector3.up * (u * (1.08f - .44f * v) - v * drop + .28f * v * Sin(PI * u));
            }
            // Sixteen points around the sail centre; odd ones at .053, multiples of four at .265
            // and the rest at .152 of the cloth's u, v range.
            Vector3 Ray(int k)
            {
                float angle = k * PI / 8;
                float length = k % 2 == 1 ? .053f : k % 4 == 0 ? .265f : .152f;
                return Cloth(.5f + Sin(angle) * length, .5f + Cos(angle) * length);
            }

            // A 16 by 14 grid of cells.
            for (int i = 0; i < 16; i++)
                for (int j = 0; j < 14; j++)
                {
                    float u = i / 16f, v = j / 14f, du = 1 / 16f, dv = 1 / 14f;
                    // The top and bottom rows are gold, the side columns and rows 1 and 12 ivory,
                    // and the rest Team.
                    Paint paint = j == 0 || j == 13 ? Paint.Gold :
                        i == 0 || i == 15 || j == 12 || j == 1 ? Paint.Ivory : Paint.Team;
                    // Pattern 1 turns columns 4, 5, 10 and 11 ivory, but only where they would
                    // otherwise be Team.
                    if (pattern == 1 && paint == Paint.Team && (i == 4 || i == 5 || i == 10 || i == 11))
                        paint = Paint.Ivory;
                    Fabric(paint, Cloth(u, v), Cloth(u + du, v), Cloth(u + du, v + dv),
                        Cloth(u, v + dv), u, v, du, dv);
                }
            // Sideways direction of the sail plane, used to lift emblems .046 or .039 off the
            // cloth on each face.
            Vector3 normal = Vector3.Cross(reach, Vector3.up).normalized;
            if (pattern >= 2)
                Medallion(pattern, normal, Cloth);
            // The star is drawn on both faces, each copy also two-sided.
            for (int k = 0; pattern == 0 && k < 16; k++)
                foreach (int side in new[] { -1, 1 })
                {
                    Vector3 offset = normal * (.046f * side);
                    Vector3 centre = Cloth(.5f, .5f) + offset, a = Ray(k) + offset, b = Ray(k + 1) + offset;
                    Triangle(Paint.Ivory, centre, a, b);
                    Triangle(Paint.Ivory, b, a, centre);
                }
            // Walnut rod along the bottom edge, v = 1.
            Rod(Paint.Walnut, Cloth(0, 1), Cloth(1, 1), .075f);
        }

        /// <summary>
        /// Flat ring in the XZ plane with an outer radius of 1 and an inner radius of .91, in 32
        /// one-sided segments.
        /// </summary>
        internal void Ring()
        {
            Vector3 a = Vector3.forward;
            for (int i = 1; i <= 32; i++)
            {
                Vector3 b = Quaternion.Euler(0, i * 360f / 32, 0) * Vector3.forward;
                Quad(Paint.Team, a, b, b * .91f, a * .91f);
                a = b;
            }
        }

        /// <summary>
        /// Thin gold disc along z with a star just outside each face, at .071 against the disc's
        /// .066.
        /// </summary>
        internal void Prize()
        {
            Rod(Paint.Gold, Vector3.back * .066f, Vector3.forward * .066f, .28f, 10);
            Star(Paint.Light, Vector3.back * .071f, .235f);
            Star(Paint.Light, Vector3.forward * .071f, .235f);
        }

        /// <summary>
        /// Ellipsoid with half sizes width, height and depth, n segments around and five bands from
        /// the bottom pole to the top; its quads are one-sided.
        /// </summary>
        private void Jewel(Paint paint, Vector3 center, float width, float height, float depth, int n = 9)
        {
            Vector3 Point(int i, int j)
            {
                // At both poles the ring collapses to a single point, so the first and last bands
                // are really triangles.
                float around = 2 * PI * i / n, rise = PI * (j / 5f - .5f);
                return center + new Vector3(width * Sin(around) * Cos(rise), height * Sin(rise),
                    depth * Cos(around) * Cos(rise));
            }
            for (int i = 0; i < n; i++)
                for (int j = 0; j < 5; j++)
                    Quad(paint, Point(i, j), Point(i + 1, j), Point(i + 1, j + 1), Point(i, j + 1));
        }

        /// <summary>
        /// Hanging flag of 12 by 8 cells shaped by FlagPoint; design 0 and 1 change the fly outline
        /// and colours, and designs 2 and 3 add an emblem on both faces.
        /// </summary>
        internal void Flag(int design)
        {
            Vector3 Point(int a, int s)
            {
                float u = s / 8f;
                // Shortens rows along the fly: design 0 cuts the middle row to .69 of the length
                // and leaves top and bottom whole, while design 1 cuts the top and bottom rows to
                // .83 and leaves the middle whole.
                float taper = design switch
                {
                    0 => .31f * (1 - Abs(u * 2 - 1)),
                    1 => .17f * Abs(u * 2 - 1),
                    _ => 0
                };
                return FlagPoint(a / 12f * (1 - taper), u);
            }
            for (int i = 0; i < 12; i++)
                for (int j = 0; j < 8; j++)
                {
                    // Design 1 gives diagonal bands, two rows ivory and two Team, shifting one row
                    // every three columns; design 2 has a Team hoist column on Keel, and design 3
                    // a gold border on navy.
                    Paint paint = design switch
                    {
                        1 => (j + i / 3) % 4 < 2 ? Paint.Ivory : Paint.Team,
                        2 => i == 0 ? Paint.Team : Paint.Keel,
                        3 => i == 0 || j == 0 || i == 11 || j == 7 ? Paint.Gold : Paint.Navy,
                        _ => Paint.Team
                    };
                    Fabric(paint, Point(i, j), Point(i + 1, j), Point(i + 1, j + 1), Point(i, j + 1));
                }
            if (design < 2)
                return;
            for (int side = -1; side <= 1; side += 2)
            {
                // Emblem centre at mid-flag, .116 off the cloth on each face.
                Vector3 h = FlagPoint(.5f, .5f, side * .116f);
                if (design == 2)
                {
                    // Two crossed rods, each with a knob on both ends.
                    for (int i = -1; i <= 1; i += 2)
                    {
                        Vector3 bone = new(0, .39f, i * .72f);
                        Rod(Paint.Ivory, h - bone, h + bone, .059f);
                        Jewel(Paint.Ivory, h + bone, .08f, .098f, .098f);
                        Jewel(Paint.Ivory, h - bone, .08f, .098f, .098f);
                    }
                    // The centre pieces sit .052 further out than the crossed rods so they show in
                    // front of them.
                    h.x += .052f * side;
                    Jewel(Paint.Ivory, h + Vector3.up * .073f, .08f, .358f, .41f);
                    Box(Paint.Ivory, h - Vector3.up * .24f, .122f, .28f, .41f);
                    for (int k = -1; k <= 1; k += 2)
                        Jewel(Paint.Keel, h + new Vector3(side * .08f, .049f, .154f * k), .028f, .128f, .104f);
                    Box(Paint.Keel, h + new Vector3(.067f * side, -.17f, 0), .034f, .095f, .078f);
                }
                else
                {
                    // Gold band below the centre with three spikes; the middle spike is the
                    // tallest.
                    Box(Paint.Gold, h - Vector3.up * .213f, .086f, .182f, .98f);
                    for (int n = -1; n <= 1; n++)
                    {
                        Vector3 o = h + Vector3.forward * (n * .32f);
                        Vector3 tip = o + new Vector3(0, n == 0 ? .32f : .21f, n * .25f);
                        Vector3 r = Vector3.up * .2f;
                        // Repeating the tip turns the quad into a two-sided triangle.
                        Fabric(Paint.Gold, o - r - Vector3.forward * .162f, tip, tip, o - r + Vector3.forward * .162f);
                        Jewel(Paint.Team, tip, .085f, .085f, .085f);
                    }
                }
            }
        }

        /// <summary>
        /// Emblem on both faces of a sail, placed through the sail's own Cloth function so it
        /// follows the billow; style 2 is a crescent with a small four-pointed star, and other
        /// styles a disc ringed by twelve gold points.
        /// </summary>
        private void Medallion(int style, Vector3 normal, System.Func<float, float, Vector3> cloth)
        {
            foreach (int side in new[] { -1, 1 })
            {
                // x and y are offsets from the sail centre in the cloth's u, v terms.
                Vector3 Point(float x, float y) => cloth(.5f + x, .5f + y) + normal * (side * .039f);
                // Half ellipse swept as t goes from 0 to pi; the inset version is narrowed to .59
                // and shifted .10, so the two curves bound the crescent.
                Vector3 Moon(float t, bool inset)
                {
                    float x = Sin(t - PI / 2) * .243f, y = -Cos(t - PI / 2) * .266f;
                    return Point(x * (inset ? .59f : 1) + (inset ? .10f : 0), y);
                }
                Vector3 P(float t, float r) => Point(Sin(t) * r, Cos(t) * r);
                // Alternates long .094 and short .032 points around (.125, 0); n = 8 returns to n
                // = 0 and closes the shape.
                Vector3 Tip(int n) => Point(.125f + Sin(n * PI / 4) * (n % 2 == 0 ? .094f : .032f),
                    Cos(n * PI / 4) * (n % 2 == 0 ? .094f : .032f));
                for (int i = 0; i < 36; i++)
                {
                    float a = i * PI / 18, b = (i + 1) * PI / 18;
                    // Halving a and b maps the 36 steps onto half a turn, which the crescent
                    // needs.
                    if (style == 2)
                        Fabric(Paint.Ivory, Moon(a / 2, false), Moon(b / 2, false),
                            Moon(b / 2, true), Moon(a / 2, true));
                    else
                    {
                        // Repeating the centre makes each wedge a triangle of the disc.
                        Fabric(Paint.Ivory, Point(0, 0), P(a, .145f), P(b, .145f), Point(0, 0));
                        // Every third step, twelve in all, adds a spike whose tip lies midway
                        // between its two base corners.
                        if (i % 3 == 0) Fabric(Paint.Gold, P(a, .176f), P(b, .287f), P(a + PI / 9, .176f), P(a, .176f));
                    }
                }
                if (style == 2)
                    for (int i = 0; i < 8; i++)
                    {
                        Vector3 notch = Point(.125f, 0);
                        Fabric(Paint.Gold, notch, Tip(i), Tip(i + 1), notch);
                    }
            }
        }

        /// <summary>
        /// Headwear variants: k = 2 adds a domed crown with a brim and a star, k of 2 or less adds
        /// a three-feather plume with a medallion, and k of 3 or more builds a crown with points
        /// instead.
        /// </summary>
        internal void Hat(int k)
        {
            // u counts tenths of a turn, so ten steps go all the way around; v is the height above
            // .115 and r the radius.
            Vector3 Dent(float u, float v, float r) => new(
                r * Sin(u * PI / 5), v + .115f, r * Cos(u * PI / 5));
            if (k == 2)
            {
                Jewel(Paint.Navy, new(0, .245f, 0), .239f, .153f, .217f, 9);
                int side = -1;
                // Rim reads side when it is called, so advancing side in the loop below builds the
                // front and back brims from the same function.
                Vector3 Rim(int i, float depth) =>
                    new(.44f * i / 6, .129f + depth * (.298f - .135f * Abs(i / 6f)),
                        side * (.335f - .23f * i * i / 36 - .018f * depth));
                while (side <= 1)
                {
                    for (int i = -6; i < 6; i++)
                    {
                        Fabric(Paint.Navy, Rim(i, 0), Rim(i + 1, 0), Rim(i + 1, 1), Rim(i, 1));
                        Rod(Paint.Gold, Rim(i, 1), Rim(i + 1, 1), .018f);
                    }
                    side += 2;
                }
                Star(Paint.Gold, new(0, .303f, .344f), .09f);
            }
            // k = 2 falls through to here as well, so it gets both the brim and the plume.
            if (k < 3)
            {
                Vector3 medallion = k == 1 ? new(.157f, .226f, .147f) : new(.197f, .265f, .28f);
                for (int I = -1; I <= 1; I++)
                {
                    Vector3 tip = medallion + new Vector3(.18f + .09f * I, .33f - .035f * I * I,
                        -.17f - .095f * I);
                    Vector3 design = (medallion + tip) / 2 + Vector3.up * .061f;
                    Vector3 half = new(.052f, -.036f, .013f);
                    Fabric(I == 0 ? Paint.Scarlet : I < 0 ? Paint.Ivory : Paint.Team,
                        medallion, design - half, tip, design + half);
                    Rod(Paint.Gold, medallion, design, .008f);
                }
                Jewel(Paint.Gold, medallion, .081f, .081f, .048f, 9);
                Jewel(Paint.Team, medallion + Vector3.forward * .03f, .057f, .057f, .035f, 9);
                return;
            }
            {
                // Scarlet band with ten points; each point's tip alternates between heights .511
                // and .442.
                Rod(Paint.Scarlet, Vector3.up * .19f, Vector3.up * .442f, .216f, 10);
                for (int i = 0; i < 10; i++)
                {
                    for (int t = 0; t < 2; t++)
                    {
                        float radius = .195f + t * .113f;
                        Rod(Paint.Gold, Dent(i, radius, .226f), Dent(i + 1, radius, .226f), .029f);
                    }
                    Vector3 centre = Dent(i, i % 2 == 0 ? .511f : .442f, .276f);
                    Fabric(Paint.Gold, Dent(i - .55f, .313f, .222f), centre, centre,
                        Dent(i + .55f, .313f, .222f));
                    Jewel(Paint.Gold, centre, .031f, .031f, .031f, 9);
                    Jewel(Paint.Team, Dent(i, .251f, .22f), .041f, .048f, .041f, 9);
                }
            }
        }

        /// <summary>
        /// Head pieces chosen by k: k = 2 and k = 3 select their own colours and parts, and every
        /// other value uses the scarlet set.
        /// </summary>
        internal void Sidekick(int k)
        {
            bool forageNet = k == 2, kerchief = k == 3;
            Paint hatte = forageNet ? Paint.Azure : kerchief ? Paint.Ivory : Paint.Scarlet;
            // The k = 2 variant is flatter and skips the upper dome, the gold front piece and the
            // rod at the back.
            Jewel(hatte, new(0, .114f, 0), .123f, forageNet ? .081f : .157f, .106f, 9);
            if (!forageNet)
            {
                Jewel(hatte, new(0, .266f, .04f), .127f, .127f, .122f, 9);
                Jewel(Paint.Gold, new(0, .236f, .157f), .045f, .056f, .05f, 9);
                Rod(kerchief ? Paint.Walnut : Paint.Azure, new(0, .100f, -.05f), new(0, -.102f, -.18f), .055f);
            }
            // Mirrored details on both sides at x = plus or minus .057.
            for (int s = -1; s <= 1; s += 2)
            {
                float cheek = s * .057f;
                Jewel(Paint.Gold, new(cheek, .02f, .018f), .04f, .027f, .065f);
                if (forageNet)
                {
                    Rod(hatte, new(cheek, .12f, 0), new(cheek * 3, .21f, .050f), .033f);
                    Jewel(Paint.Scarlet, new(cheek * 3, .215f, .060f), .055f, .067f, .047f, 9);
                }
                else
                {
                    Jewel(kerchief ? Paint.Walnut : Paint.Azure,
                        new(cheek * 1.93f, .132f, -.026f), .043f, .099f, .080f, 9);
                    if (kerchief)
                        Rod(Paint.Walnut, new(cheek, .314f, 0), new(cheek * 1.7f, .405f, 0), .029f);
                }
                Vector3 chin = new(cheek, forageNet ? .189f : .279f,
                    forageNet ? .067f : .135f);
                Jewel(kerchief ? Paint.Gold : Paint.Ivory, chin, .046f, .046f, .034f, 9);
                Jewel(Paint.Keel, chin + Vector3.forward * .027f, .024f, .029f, .022f, 9);
            }
        }

        /// <summary>
        /// Clothing pieces: k = 0 builds a short cape and returns, and any other k builds a longer
        /// coat whose facing colour depends on k.
        /// </summary>
        internal void Coat(int k)
        {
            // x is linear in u and everything else depends on u squared or an even cosine, so
            // negative s mirrors positive s exactly.
            Vector3 Cape(int s, int y)
            {
                float u = s / 5f, v = y / 6f;
                return new((.271f - .052f * v) * u, -.03f - .32f * v + .105f * v * u * u,
                    -.196f - .069f * v + .091f * u * u + .019f * Cos(PI * 2 * u));
            }
            Vector3 Point(int s, int y)
            {
                float u = s / 6f, v = y / 10f;
                return new((.267f + .102f * v) * u,
                    .010f - (.898f - .128f * u * u) * v,
                    -.182f - .266f * v + .124f * u * u + (.018f + .024f * v) *
                        Cos(PI * 3 * u));
            }
            if (k == 0)
            {
                for (int x = -5; x < 5; x++)
                    for (int y = 0; y < 6; y++)
                    {
                        // The bottom row and the outer columns are Keel, with a gold row above the
                        // bottom.
                        Paint paint = y == 5 || x == -5 || x == 4 ? Paint.Keel :
                            y == 4 ? Paint.Gold : Paint.Team;
                        Fabric(paint, Cape(x, y), Cape(x + 1, y), Cape(x + 1, y + 1), Cape(x, y + 1));
                    }
                foreach (int side in new[] { -1, 1 })
                {
                    Vector3 tab = new(side * .222f, -.053f, 0);
                    Jewel(Paint.Keel, tab, .115f, .078f, .18f, 9);
                    Jewel(Paint.Gold, tab + Vector3.up * .024f, .115f, .069f, .176f, 9);
                    Rod(Paint.Team, tab, new(0, -.151f, .169f), .045f);
                }
                Jewel(Paint.Gold, new(0, -.144f, .196f), .063f, .061f, .029f, 9);
                Star(Paint.Navy, new(0, -.18f, -.252f), .083f);
                return;
            }
            // k = 2 navy, k = 1 scarlet, and ivory for every other nonzero k.
            Paint facing = k == 2 ? Paint.Navy : k == 1 ? Paint.Scarlet : Paint.Ivory;
            for (int x = -6; x < 6; x++)
                for (int y = 0; y < 10; y++)
                {
                    // The gold border covers the top and bottom rows and the outer columns, and
                    // row 8 is Team except for k = 1.
                    Paint paint = y == 9 || y == 0 || x == -6 || x == 5 ? Paint.Gold :
                        y == 8 && k != 1 ? Paint.Team : facing;
                    // Rows 1 and 7 are recoloured after the border is chosen, so they override it
                    // even at the outer columns.
                    if (y == 1 || y == 7) paint = k == 2 ? Paint.Keel : Paint.Navy;
                    Fabric(paint, Point(x, y), Point(x + 1, y), Point(x + 1, y + 1), Point(x, y + 1));
                }
            Star(k == 3 ? Paint.Navy : Paint.Gold, new(0, -.354f, -.339f), .16f);
            foreach (int side in new[] { -1, 1 })
            {
                Vector3 placket = new(side * .249f, -.053f, 0);
                Jewel(Paint.Gold, placket, .144f, .09f, .196f, 9);
                Jewel(facing, placket + Vector3.up * .028f, .134f, .09f, .185f, 9);
                // Five short gold rods per side, with the outer ones set slightly inward.
                for (int i = -2; i <= 2; i++)
                {
                    Vector3 b = placket + new Vector3(side * (.121f - .013f * i * i), -.02f,
                        .066f * i);
                    Rod(Paint.Gold, b, b - Vector3.up * .11f, .022f);
                }
                Rod(facing, placket, new(0, -.138f, .185f), .062f);
            }
            Jewel(Paint.Gold, new(0, -.129f, .217f), .067f, .067f, .032f, 9);
            Jewel(Paint.Team, new(0, -.129f, .246f), .044f, .044f, .022f, 9);
        }

        /// <summary>
        /// Carved figure: two base rods always, then one of three figures for k = 1, 2 or 3; any
        /// other k leaves only the base.
        /// </summary>
        internal void Carve(int k)
        {
            // Fifteen points on a circle of radius .242; s = 14 returns to s = 0, so the rods
            // below close the ring.
            Vector3 Cap(int s) => new(.242f * Sin(s * PI / 7), -.489f + .242f * Cos(s * PI / 7), 1.506f);
            Rod(Paint.Gold, new(0, -.580f, -.24f), new(0, -.410f, .24f), .31f, 6);
            Rod(Paint.Walnut, new(0, -.410f, .24f), new(0, -0.250f, .47f), .274f, 6);
            if (k == 1)
            {
                Jewel(Paint.Azure, new(0, -.120f, .677f), .335f, .397f, .729f, 9);
                Jewel(Paint.Ivory, new(0, -.276f, .767f), .277f, .262f, .602f, 9);
                Jewel(Paint.Azure, new(0, .026f, 1.169f), .304f, .337f, .410f, 9);
                Jewel(Paint.Azure, new(0, -.030f, 1.546f), .172f, .102f, .325f, 9);
                Jewel(Paint.Ivory, new(0, -.117f, 1.553f), .148f, .068f, .313f, 9);
                Fabric(Paint.Azure, new(0, .199f, .210f), new(0, .564f, .340f),
                    new(0, .375f, .620f), new(0, .199f, .804f));
                for (int s = -1; s <= 1; s += 2)
                {
                    Fabric(Paint.Azure, new(s * .255f, -.138f, .532f), new(s * .822f, -.313f, .227f),
                        new(s * .555f, -.154f, .685f), new(s * .277f, -.13f, .914f));
                    Eye(s * .284f, .052f, 1.267f);
                }
            }

            // Eight Team and gold pairs along a rising, slightly wavy curve from y = -.41 to .50.
            if (k == 2)
                for (int r = 0; r < 8; r++)
                {
                    float t = r / 7f;
                    Vector3 wash = new(0, -.41f + .91f * t, .267f + .99f * t +
                        .087f * Sin(t * 2 * PI));
                    Jewel(Paint.Team, wash, .302f, .234f, .271f, 9);
                    Jewel(Paint.Gold, wash + Vector3.down * .121f + Vector3.forward * .107f,
                        .25f, .131f, .219f, 9);
                }
            // The second k = 2 block adds the upper body on top of the curve above.
            if (k == 2)
            {
                Jewel(Paint.Team, new(0, .431f, 1.396f), .413f, .352f, .458f, 9);
                Jewel(Paint.Team, new(0, .359f, 1.798f), .309f, .187f, .346f, 9);
                Jewel(Paint.Ivory, new(0, .211f, 1.772f), .284f, .103f, .337f, 9);
                for (int s = -1; s <= 1; s += 2)
                {
                    Vector3 shoulder = new(s * .254f, .575f, 1.431f), elbow = shoulder +
                        new Vector3(s * .433f, .399f, -.604f);
                    Rod(Paint.Gold, shoulder, (elbow + shoulder) * .5f, .098f, 6);
                    Rod(Paint.Gold, (elbow + shoulder) * .5f, elbow, .068f, 6);
                    for (int h = 0; h < 3; h++)
                    {
                        Vector3 root = new(s * .306f, .417f - h * .149f, 1.325f);
                        Fabric(Paint.Scarlet, root + Vector3.up * .105f,
                            root + new Vector3(s * .487f, .202f - .133f * h, -.332f), root,
                            root - Vector3.up * .136f);
                    }
                    Eye(s * .346f, .486f, 1.611f);
                    Jewel(Paint.Navy, new(s * .149f, .432f, 2.045f), .054f, .056f, .059f, 9);
                }
            }
            if (k == 3)
            {
                Jewel(Paint.Walnut, new(0, -.035f, .573f), .628f, .692f, .521f, 9);
                // Fourteen jewels around an ellipse, alternating honey and teak.
                for (int i = 0; i < 14; i++)
                {
                    float a = i * PI / 7;
                    Jewel(i % 2 == 0 ? Paint.Honey : Paint.Teak, new(.521f * Sin(a),
                        .61f * Cos(a), .749f), .171f, .217f, .296f, 9);
                }
                Jewel(Paint.Gold, new(0, .036f, 1.011f), .509f, .567f, .468f, 9);
                foreach (int s in new[] { -1, 1 })
                {
                    Jewel(Paint.Gold, new(s * .37f, .412f, .967f), .180f, .192f, .171f, 9);
                    Jewel(Paint.Teak, new(s * .378f, .412f, 1.057f), .139f, .147f, .11f, 9);
                    Jewel(Paint.Ivory, new(s * .147f, -.177f, 1.372f), .187f, .181f, .168f, 9);
                    Jewel(Paint.Keel, new(s * .213f, .127f, 1.416f), .061f, .081f, .054f, 9);
                    Rod(Paint.Teak, new(s * .100f, .164f, 1.464f), new(s * .328f, .274f, 1.318f), .047f);
                }
                Jewel(Paint.Keel, new(0, -.066f, 1.524f), .132f, .090f, .083f, 9);
                for (int i = 0; i < 14; i++)
                    Rod(Paint.Gold, Cap(i), Cap(i + 1), .052f);
            }
        }

        /// <summary>
        /// White ellipsoid with a dark pupil pushed forward and toward the outer side given by the
        /// sign of x.
        /// </summary>
        private void Eye(float x, float y, float z)
        {
            Jewel(Paint.Ivory, new(x, y, z), .064f, .097f, .097f, 9);
            // Mathf.Sign returns 1 for zero, so an eye at x = 0 has its pupil pushed toward plus
            // x.
            Jewel(Paint.Keel, new(x + Sign(x) * .031f, y, z + .029f), .053f, .073f, .061f, 9);
        }

        /// <summary>
        /// Flag surface: u runs along the fly toward minus z over 2.54, v runs down over 1.32 with
        /// a slight droop, and x ripples by .11 plus lift, which puts emblems in front of either
        /// face.
        /// </summary>
        internal static Vector3 FlagPoint(float u, float v, float lift = 0) =>
            new(.11f * Sin(u * 6) + lift, -v * 1.32f - .13f * u, -2.54f * u);
    }
}
