/*
 * Builds and animates all procedural scenery for a race from a `Race` description, grouped as one
 * sea, one sky, gates and buoys, per-track "charts", and a lazily built arena. `Build` must run
 * first: it creates the camera setup, the sun, the shared materials, the ocean grid, the gates and
 * buoys. It then calls `SelectTrack`, which fills a `Chart`, and `BindShores`, which pushes that
 * chart's shore list to the water material. After that, `RenderCourse` is called every frame; it
 * rebuilds or reactivates the chart when `race.Track` changes, feeds ship wakes and swell to the
 * ocean shader, runs weather, and then either `DrawArena` or `AnimateTrack` plus gate
 * highlighting. Most mesh builders attach their nodes under whatever `sceneryRoot` holds at the
 * time, so each builder sets it before creating nodes and clears it afterwards. Every generated
 * material and mesh is collected in `owned` and destroyed in `OnDestroy`.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Mesh = UnityEngine.Mesh;
using Object = UnityEngine.Object;
using Vector2 = System.Numerics.Vector2;

namespace Regatta
{
    /// Procedural coral/amber/navy island chain, gates and current markers.
    public sealed class Scenery : MonoBehaviour
    {
        /// <summary>
        /// Property IDs cached once. `_Arena` receives the safe circle from `DrawArena` and a zero
        /// vector from `HideArena`, `_Harbour` receives the harbour ring, and `_Caches` receives
        /// the `pickups` array.
        /// </summary>
        static readonly int Arena     = Shader.PropertyToID("_Arena");
        static readonly int Port      = Shader.PropertyToID("_Harbour");
        static readonly int Caches    = Shader.PropertyToID("_Caches");

        /// <summary>
        /// Sixteen lamp instances that `DrawArena` spaces evenly round the safe-boundary circle;
        /// the array length sets the angular step of 2π/16.
        /// </summary>
        readonly Transform[] lights = new Transform[16];
        /// <summary>
        /// One chest transform per cache, indexed like `race.Prizes`; `pickups` below is sized the
        /// same way and uploaded to `_Caches` each arena frame.
        /// </summary>
        readonly Transform[] coffers = new Transform[Race.Caches.Length];
        /// <summary>
        /// The four arena breakwaters, hidden one by one through the bits of `race.Broken`.
        /// </summary>
        readonly Transform[] stockades = new Transform[4];
        /// <summary>
        /// Eight boarding ladders, two per hull: index i hangs on hull i / 2, on the left side for
        /// even i and the right side for odd i.
        /// </summary>
        readonly Transform[] ropes = new Transform[8];
        readonly Vector4[] pickups = new Vector4[Race.Caches.Length];
        /// <summary>
        /// Every material and mesh created here is added to this list so that `OnDestroy` can
        /// release it.
        /// </summary>
        readonly List<Object> owned = new List<Object>();
        /// <summary>
        /// Index of the gate whose materials were last applied. -2 matches neither a real gate nor
        /// -1, so assigning it forces the next non-arena frame to repaint gates, passages and
        /// arrows.
        /// </summary>
        int highlighted = -2;
        /// <summary>
        /// One wake entry per ship slot; `HullWash` writes a zero vector for ships that should
        /// leave no wake.
        /// </summary>
        readonly Vector4[] waterlines = new Vector4[4];
        /// <summary>
        /// Fixed capacity for shore circles sent to the water shader; `BindShores` copies at most
        /// 32 entries from the chart.
        /// </summary>
        readonly Vector4[] shoreData = new Vector4[32];

        Transform basin;
        Transform harbour;
        Transform shores;
        Transform citadel;
        Fleet heistFleet;
        Mesh cottage;
        /// <summary>
        /// Current track index; -1 until the first `SelectTrack`, and compared with `race.Track`
        /// each frame to detect a change.
        /// </summary>
        int track = -1;
        /// <summary>
        /// Charts are cached per track index 0–4, so switching back to a track reactivates its
        /// existing objects instead of rebuilding them.
        /// </summary>
        readonly Chart[] charts = new Chart[5];

        /// <summary>
        /// Prefabs placed by `Landmark`; any left unassigned are skipped there.
        /// </summary>
        [SerializeField] GameObject palm;
        [SerializeField] GameObject tallPalm;
        [SerializeField] GameObject rock;
        [SerializeField] GameObject skull;
        [SerializeField] GameObject hut;
        [SerializeField] GameObject arch;
        [SerializeField] Shader oceanShader;
        [SerializeField] Shader skyShader;
        [SerializeField] Shader propsShader;

        Transform[] bumpers;
        MeshRenderer[] gates;
        /// <summary>
        /// Parent for every node made by `Child`; null means this component's own transform.
        /// Builders set it before creating a group and reset it afterwards.
        /// </summary>
        Transform sceneryRoot;
        Transform courseMarkers;
        Material water;
        Material sky;
        Light sun;
        Transform ocean;
        Transform viewpoint;
        Transform arrows;
        /// <summary>
        /// `active`, `future` and `passed` are props-shader materials that differ only in their
        /// `_Signal` colour; gates and passages swap between them to show the next, later and
        /// cleared checkpoints.
        /// </summary>
        Material active;
        Material future;
        Material passed;
        /// <summary>
        /// Material for the wind-streak mesh; `AnimateWeather` writes `_Breeze` on it.
        /// </summary>
        Material weather;
        /// <summary>
        /// Static so that the static `Surface` can evaluate the same wave function as the shader;
        /// both values are refreshed at the start of each `RenderCourse`.
        /// </summary>
        static float oceanTime;
        static float swell;
        /// <summary>
        /// Contact-shadow mesh built on the first `Cay` call and then shared by every cay, mirrored
        /// per side.
        /// </summary>
        Mesh shoreShade;
        Chart chart;

        /// <summary>
        /// Calls `SetActive` only when the state actually changes, so this can run every frame
        /// without redundant calls.
        /// </summary>
        static void Show(Transform node, bool visible)
        {
            if (node.gameObject.activeSelf != visible) node.gameObject.SetActive(visible);
        }

        // ─── Arena: basin, fortress, treasure islands, ropes ───
        void BuildArena()
        {
            // Called lazily from the first `DrawArena`. The five stacked bands each make a
            // 16-sided frustum given by bottom y and radius and top y and radius; together they
            // form one lamp post.
            sceneryRoot = basin = Child("Harbour basin");
            Facets basin_ = new Facets();
            basin_.Band(0, -0.48f, 0.42f, 0.24f, 0.55f, Navy);
            basin_.Band(0, 0.24f, 0.55f, 0.54f, 0.47f, Ruby);
            basin_.Band(0, 0.54f, 0.47f, 0.77f, 0.28f, Cream);
            basin_.Band(0, 0.77f, 0.28f, 1.13f, 0.28f, Amber);
            basin_.Band(0, 1.13f, 0.32f, 1.31f, 0,     Navy);
            // Shared by the safe-boundary ring, the harbour ring and the bastions.
            var lamp = Finish(basin_, "Boundary lamp");
            // All sixteen are placed at the origin under the basin; `DrawArena` moves them onto
            // the boundary every frame.
            for (var i = 0; i < lights.Length; i++) lights[i] = Set(lamp, Vector3.zero);

            // Uses the `Fleet` component on the same GameObject to supply hull and crew transforms
            // for the ladders and carried chests.
            heistFleet = GetComponent<Fleet>();
            // The delivery anchor is created here but repositioned, rotated and scaled every arena
            // frame in `DrawArena`.
            harbour = Set(Mooring(), At(Race.Harbour), 0f);
            BuildCitadel(lamp);

            sceneryRoot = basin;
            // The treasure-mode group: the port town, the harbour lamp ring and the four cache
            // islands. `DrawArena` shows it only in treasure mode.
            shores = sceneryRoot = Child("The four keys");
            Set(PortTown(), At(Race.Harbour));
            // Twelve lamps at 30° steps (π/6) at radius 15 round the harbour, scaled 1.28. The
            // same radius 15 is sent in `_Harbour` by `DrawArena`.
            for (var i = 0; i < 12; i++)
            {
                var a = i * MathF.PI / 6f;
                Set(lamp, At(Race.Harbour + Course.Forward(a) * 15f), 0f, 1.28f);
            }

            // Sand base for each cache: from a seabed ring of radius 15 at y -2 up to a grassy cap
            // of radius 8 at about y 1.19.
            var sand = new Facets();
            sand.Band(0f, -2f, 15f, 0.055f, 14f, Paint(0xB67949));
            sand.Band(0f, 0.055f, 14f, 1.175f, 10f, Paint(0xFFDD91));
            sand.Band(0f, 1.175f, 10f, 1.175f, 0f, Paint(0xF8CE7C));
            sand.Band(0f, 1.19f, 8f, 1.19f, 0f, Paint(0x8DC85C));
            var cache_ = Finish(sand, "Coral and sand");
            // Each of the four caches gets a sand base, a detail mesh turned to face its dock
            // direction, and a chest whose transform is kept for `DrawArena`.
            for (var k = 0; k < 4; k++)
            {
                var ground = At(Race.Caches[k]);
                // `Course.Angle` returns radians, and `Set` expects degrees.
                var yaw = Course.Angle(Race.Dock(k)) * Mathf.Rad2Deg;
                Set(cache_, ground);
                Set(IslandDetails(k), ground, yaw);
                coffers[k] = Set(Strongbox(k), ground);
            }

            // Cleared so that the ladders are created under this component and then reparented to
            // hulls.
            sceneryRoot = null;
            // Boarding rope ladder: two side rails with eight rungs, hung off
            // both flanks of every hull.
            var rope = new TreasureArt.Form();
            // Two vertical rails at z ±0.55, running from y -2.2 to 0.73.
            for (var side = -1; side <= 1; side += 2)
            {
                rope.Taper(new(0f, -2.2f, 0.55f * side), new(0f, 0.73f, 0.55f * side), 0.06f, 0.06f, Cream);
            }
            // Eight rungs, 0.37 apart, from y 0.55 down to -2.04, each slightly wider than the
            // rails.
            for(var k = 0; k < 8; k++)
                rope.Taper(new(0f, 0.55f - k * 0.37f, -0.68f), new(0f, 0.55f - k * 0.37f, 0.68f), 0.095f, 0.095f, Amber);
            var lifeline = Bake(rope, "Boarding rope");
            // i = 5, for example, goes on hull 2 at x +3.29. `SetParent(..., false)` keeps the
            // local pose, so the local position is set afterwards, relative to the hull.
            for (int i = 0; i < ropes.Length; i++)
            {
                ropes[i] = Set(lifeline, Vector3.zero);
                ropes[i].SetParent(heistFleet.Hull(i / 2), false);
                ropes[i].localPosition = new(i % 2 == 0 ? -3.29f : 3.29f, 0f, -2.2f);
            }
        }

        /// Citadel, signal towers, rope bridges, watch islands and breakwaters
        /// of the battle arena.
        void BuildCitadel(Mesh lamp)
        {
            // `sceneryRoot` is still the basin on entry, so the fort becomes its child;
            // `DrawArena` shows it only in battle mode.
            sceneryRoot = citadel = Child("Crossbones Fort");
            var ash = Paint(0x56627D);
            var red = Paint(0xE8C17C);
            var f = new Facets();
            // Low wave-cut plinth cuts the fortress apart from the coast
            f.Band(0, -2, 14, 0.7f, 13, Navy);
            // Battery wall and roof
            f.Band(0, 0.7f, 13, 4f, 7, ash);
            f.Band(0, 4f, 7, 4f, 0, red);
            // Crenels on the upper battery
            f.Band(0, 4.01f, 5.6f, 4.01f, 0, Paint(0xB97944));
            // The central battery sits at the arena centre; the pieces below are placed once per
            // quarter.
            Set(Finish(f, "Upper battery"), At(Race.ArenaCenter));

            // Watch island, placed in each cove below
            var wf = new Facets();
            wf.Band(0, -2, 8, 1.55f, 7, Paint(0xC98A52));
            wf.Band(0, 1.55f, 7, 1.8f, 6.9f, red);
            wf.Band(0, 1.8f, 6.9f, 1.8f, 0, Paint(0x7ABD67));
            // One shared watch-island mesh, instanced at each of the four coves.
            var lookout = Finish(wf, "Watch island");

            // Signal tower with four dark rings up its shaft
            var tower = new Facets();
            tower.Band(0, -1, 2.1f, 5, 1.64f, ash);
            tower.Band(0, 5, 1.84f, 5.5f, 1.84f, red);
            tower.Band(0, 5.5f, 1.65f, 7, 1.65f, Navy);
            tower.Band(0, 7, 2, 7.4f, 2, red);
            tower.Band(0, 7.4f, 2.25f, 10, 0, Ruby);
            // Four thin dark rings at y 1.8, 2.58, 3.36 and 4.14, with radius narrowing from 1.92
            // to 1.74 so that they stay just proud of the tapering shaft.
            for (var v = 0; v < 4; v++)
            {
                var y = 1.8f + v * 0.78f;
                var r = 1.92f - v * 0.06f;
                tower.Band(0, y, r, y + 0.1f, r, Paint(0x394663));
            }
            var signal = Finish(tower, "Signal tower");

            // Flag-and-lantern set placed on top of each signal tower: a pole from y 9.6 to 13,
            // plus eight yard posts and lantern boxes at 45° steps round the shaft.
            var jack = new TreasureArt.Form();
            jack.Taper(new(0f, 9.6f, 0f), new(0f, 13f, 0f), 0.09f, 0.065f, Amber);
            for(var k = 0; k < 8; k++)
            {
                var dir = Quaternion.Euler(0f, 45f * k, 0f);
                var yard = dir * new Vector3(0f, 5.68f, 1.65f);
                var box = dir * new Vector3(0f, 7.1f, 1.95f);
                jack.Taper(yard, yard + Vector3.up * 1.12f, 0.17f, 0.17f, Amber);
                jack.Taper(box, box + Vector3.up * 0.88f, 0.38f, 0.32f, ash);
            }
            // Masthead banner, double-sided.
            var top = Vector3.up * 12.9f;
            var hoist = top + new Vector3(3, -0.48f, 0.5f);
            var fly = top - Vector3.up * 1.5f;
            var heel = hoist - new Vector3(1, 0.25f, 0);
            // The same quad is added twice with opposite vertex order, so the banner has a front
            // face on both sides.
            jack.Quad(top, hoist, heel, fly, Ruby);
            jack.Quad(fly, heel, hoist, top, Ruby);
            var flags = Bake(jack, "Signal flags and lanterns");

            // Rope bridge of chequered planks with posts every sixth plank.
            var rail = new TreasureArt.Form();
            // Thirty-nine planks 0.48 apart, from z 11 to 29.24, in alternating colours. Posts
            // stand where i % 6 == 0 (i = 0, 6, …, 36), which gives seven per side.
            for (var i = 0; i < 39; i++)
            {
                var lt = new Vector3(0f, 1.61f, 11f + i * 0.48f);
                rail.Taper(lt - Vector3.right * 1.68f, lt + Vector3.right * 1.68f, 0.235f, 0.235f,
                    Paint(i % 2 == 0 ? 0xB9693B : 0x824026));
                if (i % 6 != 0) continue;
                foreach (var side in new[] { -1, 1 })
                {
                    var cleat = lt + Vector3.right * (side * 1.67f);
                    rail.Taper(cleat - Vector3.up * 3f, cleat + Vector3.up * 0.85f, 0.17f, 0.14f, Navy);
                    rail.Taper(cleat + Vector3.up * 0.84f, cleat + Vector3.up * 1.03f, 0.17f, 0.17f, Amber);
                }
            }
            var breeches = new TreasureArt.Form();
            // Eleven stakes at x -2.9…2.9. C# `%` keeps the sign, so odd negative i are 0.24
            // shorter and odd positive i are 0.24 taller: i = -1 reaches 1.76 and i = 1 reaches
            // 2.24.
            for (var i = -5; i <= 5; i++)
            {
                var deck = Vector3.right * i * 0.58f;
                breeches.Taper(deck - Vector3.up, deck + Vector3.up * (2f + (i % 2) * 0.24f), 0.32f, 0.29f,
                    Paint(0x904824));
            }
            breeches.Taper(new(-3f, 1f, -0.31f), new(3f, 1f, -0.31f), 0.19f, 0.19f, Amber);
            var bridge = Bake(rail, "Rope bridge");
            var stockade = Bake(breeches, "Breakwater");
            // Per quarter the spin is 45°, 135°, 225° or 315°. Each bridge radiates from the
            // centre; the bastion copies of flags and towers are shrunk to 0.78, with a lamp on
            // top at 7.85. Breakwaters are rotated i × 90° and kept for `DrawArena`.
            for (var i = 0; i < 4; i++)
            {
                var spin = 45f + 90f * i;
                Set(bridge, At(Race.ArenaCenter), spin);
                Set(lookout, At(Race.Cove(i)));
                Set(signal, At(Race.Tower(i)), spin);
                Set(flags, At(Race.Tower(i)));
                Set(flags, At(Race.Bastion(i)), scale: 0.78f);
                Set(signal, At(Race.Bastion(i)), spin, 0.78f);
                Set(lamp, At(Race.Bastion(i), 7.85f), spin, 1.35f);
                stockades[i] = Set(stockade, At(Race.Barricade(i)), i * 90);
            }
        }

        /// <summary>
        /// Builds the whole harbour backdrop as one mesh in the harbour's local space. `Point`
        /// traces the bunting line y = 15 + 0.03i², which is 15 at the centre and 19.32 at i = ±12.
        /// </summary>
        Mesh PortTown()
        {
            Vector3 Point(int i) => new(i * 2f, 15f + 0.03f * i * i, -41);
            var f = new TreasureArt.Form();
            // Adds an open-bottomed box with four walls and a roof, centred on `at` in x and z,
            // with its base at `at.y`.
            void Block(Vector3 at, float width, float height, float depth, Color colour)
            {
                var across = Vector3.right * width;
                var along = Vector3.forward * depth;
                var lift = Vector3.up * height;
                at -= (across + along) * 0.5f;
                f.Quad(at, at + lift, at + across + lift, at + across, colour);
                f.Quad(at + along, at + across + along, at + across + along + lift, at + along + lift, colour);
                f.Quad(at, at + along, at + along + lift, at + lift, colour);
                f.Quad(at + across, at + across + lift, at + across + along + lift, at + across + along, colour);
                f.Quad(at + lift, at + lift + along, at + lift + across + along, at + lift + across, colour);
            }
            var oak = Paint(0x485271);
            var brance = Paint(0xBC3B29);
            var umber = Paint(0x74371D);
            var gold = Paint(0xFFDFA9);
            // Quay body 137 m long, with a darker capping strip on top.
            Block(new(0f, -3, -51), 137f, 5.4f, 16f, oak);
            Block(new(0f, 2.4f, -51), 137f, 0.62f, 17, umber);
            // Thirty-three bollards, every 4 m from x -64 to 64, each with a pale cap.
            for (var i = -16; i <= 16; i++)
            {
                var stone = new Vector3(i * 4, -2f, -42.35f);
                f.Taper(stone, stone + Vector3.up * 5.6f, 0.46f, 0.4f, umber);
                f.Taper(stone + Vector3.up * 5.2f, stone + Vector3.up * 5.55f, 0.48f, 0.48f, Cream);
            }
            // Houses at 8.6 m spacing, 15 slots minus three. Slot 0 holds the town hall built
            // below, and slots ±3 (x ±25.8) hold the two towers, which leaves twelve houses.
            for (var i = -7; i <= 7; i++)
            {
                if (Mathf.Abs(i) == 3 || i == 0) continue;
                // Cosines of the index vary each house's depth and height; for example, i = 1
                // gives h = 6 + 2cos 9 + 1 ≈ 5.18.
                var at = new Vector3(i * 8.6f, 3f, -51 + Mathf.Cos(i * 7f) * 1.8f);
                var h = 6f + 2f * Mathf.Cos(i * 9f) + Mathf.Abs(i % 3);
                var ochre = i % 3 == 0 ? Mint : (i % 2 == 0 ? gold : Paint(0xF29848));
                Block(at, 7.9f, h, 8f, ochre);
                Block(at + Vector3.up * (h - 0.6f), 8.4f, 0.6f, 8.5f, umber);
                var point = at + Vector3.up * h;
                // Pointed roof, 3.6 m tall on the house's height, tapering from 6.25 to 0.8.
                f.Taper(point, point + Vector3.up * 3.6f, 6.25f, 0.8f, i % 2 == 0 ? brance : Navy);
                // Three windows per house at x offsets -2.3, 0 and 2.3 on the front face (z + 4),
                // each a dark frame with a coloured pane.
                for (var w = -1; w <= 1; w++)
                {
                    var arch = at + new Vector3(w * 2.3f, h * 0.58f, 4);
                    Block(arch, 1.42f, 2f, 0.23f, Navy);
                    Block(arch + new Vector3(0, 0.21f, 0.14f), 1, 1.56f, 0.13f, Amber);
                }
                Block(at + Vector3.forward * 4, 1.85f, 3, 0.36f, umber);
            }
            // Two towers at x ±25.8, built from stacked tapers up to a spire, with a mast and
            // pennant reaching y 28 above the base.
            for (var side = -1; side <= 1; side += 2)
            {
                var pier = new Vector3(25.8f * side, 3, -49);
                f.Taper(pier, pier + Vector3.up * 14, 5, 4, gold);
                f.Taper(pier + Vector3.up * 7, pier + Vector3.up * 11, 4.68f, 4.42f, Ruby);
                f.Taper(pier + Vector3.up * 14, pier + Vector3.up * 15, 5, 5, Navy);
                f.Taper(pier + Vector3.up * 15, pier + Vector3.up * 19, 3.3f, 3.3f, Amber);
                f.Taper(pier + Vector3.up * 19, pier + Vector3.up * 23, 5, 0.35f, brance);
                var jack = pier + Vector3.up * 28;
                f.Taper(pier + Vector3.up * 22, jack, 0.19f, 0.13f, umber);
                f.Fin(jack, jack + new Vector3(7, -1.8f, 0), jack - Vector3.up * 3.8f, Mint);
                // Seven pairs of hill ovals per side, stepping 9 m outward and 2 m back; their
                // heights vary with sin(4i).
                for (var i = 0; i < 7; i++)
                {
                    var lantern = new Vector3(side * (38 + i * 9f), -1f, -68 - i * 2f);
                    f.Oval(lantern, new(15, 14f + 9f * Mathf.Sin(i * 4), 13), oak);
                    f.Oval(lantern + Vector3.up * 6, new(12, 11f + 9f * Mathf.Sin(i * 4), 12), Paint(0x388565));
                }
            }
            // Town hall in the centre slot, with a roof band, a spire and a two-layer round face
            // at y 9.
            Block(new(0f, 3, -51), 16f, 11f, 10, gold);
            Block(new(0f, 13f, -51), 18, 1.2f, 11, Navy);
            f.Taper(new(0f, 14f, -51), new(0f, 20f, -51), 11, 2, brance);
            f.Oval(new(0, 9f, -45.5f), new(4, 4, 0.65f), Navy);
            f.Oval(new(0, 9f, -45), new(3.25f, 3.25f, 0.6f), Amber);
            // Twenty-four bunting segments, each a thin line and a pennant that hangs 1.85 below
            // the segment's midpoint; colours repeat by index.
            for (var i = -12; i < 12; i++)
            {
                var a = Point(i);
                var b = Point(i + 1);
                f.Taper(a, b, 0.075f, 0.075f, Navy);
                f.Fin(a, b, (a + b) * 0.5f - Vector3.up * 1.85f, i % 3 == 0 ? Mint : (i % 2 == 0 ? Amber : Ruby));
            }
            return Bake(f, "Port Marigold");
        }

        /// <summary>
        /// Decoration for cache island k, in that island's local space; `BuildArena` rotates it to
        /// face its dock. k picks the tint and which central feature below is built.
        /// </summary>
        Mesh IslandDetails(int k)
        {
            var f = new TreasureArt.Form();
            var tint = k switch { 0 => Mint, 1 => Cream, 2 => Amber, _ => Ruby };
            var retreat = tint;

            // Striped boardwalk running out from the shore.
            for (var i = 0; i < 16; i++)
            {
                var begin = new Vector3(-1.5f, 1.02f, 10.25f + i * 0.5f);
                var end = begin + Vector3.right * 3f;
                f.Taper(begin, end, 0.235f, 0.235f, Paint(i % 2 == 0 ? 0xAE6038 : 0xC87843));
            }
            // Mooring posts along each side of the boardwalk, plus a palm and
            // stepped rocks on each side of the island.
            foreach (var side in new[] { -1, 1 })
            {
                for (var i = 0; i < 3; i++)
                {
                    var docking = new Vector3(1.5f * side, 0f, 11 + i * 3.35f);
                    f.Taper(docking - Vector3.up, docking + Vector3.up * 1.55f, 0.19f, 0.16f, Navy);
                    f.Taper(docking + Vector3.up * 1.55f, docking + Vector3.up * 1.74f, 0.17f, 0.17f, retreat);
                }
                var stage = new Vector3(8 * side, 1f, 4 * side);
                // The palm leans 1.8 outward and its height is 6 + k + side, so on island 2 the
                // right palm is 9 tall and the left one 7.
                var roof = stage + new Vector3(side * 1.8f, 6 + k + side, 0);
                f.Taper(stage, roof, 0.53f, 0.29f, Paint(0x864529));
                // Nine fronds at 40° steps; each is an upper and a lower triangle sharing a tip,
                // with the two greens alternating.
                for (var i = 0; i < 9; i++)
                {
                    var outward = Quaternion.Euler(0, 40 * i, 0) * Vector3.forward;
                    var across = Vector3.Cross(outward, Vector3.up) * 0.88f;
                    var tip = roof + outward * 2 + Vector3.up * (i % 2 + 0.25f);
                    var eave = roof + outward * (4 + i % 2) - Vector3.up;
                    var thatch = Paint(i % 2 == 0 ? 0x329554 : 0x77C738);
                    f.Fin(roof, tip + across, tip - across, thatch);
                    f.Fin(eave, tip - across, tip + across, thatch);
                }
                // One stepped rock per island number.
                for (var i = 0; i <= k; i++)
                    f.Oval(stage + new Vector3(side * (i * 0.75f), 0, -i), new(1.5f, 1f + i * 0.8f, 1.6f), Paint(0x566278));
            }

            // Ring of shrubs round the island, berries on every third one.
            for (var i = 0; i < 28; i++)
            {
                var a = i * 2f * MathF.PI / 28f;
                var left = new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a));
                var across = Vector3.Cross(left, Vector3.up);
                var tip = left * (7.6f + 0.7f * Mathf.Sin(a * 5f)) + Vector3.up * 1.17f;
                if (Mathf.Abs(tip.x) < 2.4f) continue; // keeps the boardwalk clear
                f.Oval(tip, new(1.35f, 0.16f, 1.2f), Paint(0x8DC85C));
                for (var g = -1; g <= 1; g++)
                    f.Fin(tip - left * 0.28f,
                          tip + Vector3.up * (0.6f + 0.48f * Mathf.Cos(i * 3)) + across * g * 0.62f + left * 0.47f,
                          tip + left * 0.28f,
                          Paint(g == 0 ? 0x259660 : 0x68BD44));
                if (i % 3 == 0)
                    f.Oval(tip + Vector3.up * 0.36f, new(0.23f, 0.28f, 0.23f), i % 2 == 0 ? Ruby : Amber);
            }
            var high = new Vector3(0f, 1f, -10);
            // Island 0: three palms at x -3, 0 and 3, with heights 6, 9 and 6, the outer two
            // leaning outward, each with eight two-layer fronds.
            if (k == 0)
                for (var g = -1; g <= 1; g++)
                {
                    var foot = high + Vector3.right * g * 3;
                    var head = foot + Vector3.up * (9 - Mathf.Abs(g) * 3) + Vector3.right * g * 1.7f;
                    f.Taper(foot, head, 0.44f, 0.26f, Paint(0xA4572A));
                    for (var q = 0; q < 8; q++)
                    {
                        var out_ = Quaternion.Euler(0, 45 * q, 0) * Vector3.forward;
                        var tip = head + out_ * 1.8f + Vector3.up * 0.72f;
                        var along = Vector3.Cross(out_, Vector3.up) * 0.84f;
                        f.Fin(head, tip + along, tip - along, Paint(0x3BBA51));
                        f.Fin(head + out_ * 3.5f - Vector3.up, tip - along, tip + along, Paint(0x259660));
                    }
                }
            // Island 1: seven crystal prisms at 1.36 m spacing, with height 8 − 1.6|g| (8 in the
            // middle, 3.2 at the ends), each with a pointed cap.
            if (k == 1)
                for (var g = -3; g <= 3; g++)
                {
                    var foot = high + Vector3.right * g * 1.36f;
                    var head = foot + Vector3.up * (8 - Mathf.Abs(g) * 1.6f) + Vector3.right * g * 0.7f;
                    f.Taper(foot, head, 1.15f, 0.66f, Paint(g % 2 == 0 ? 0x41BEDF : 0x5969BF));
                    f.Taper(head, head + Vector3.up * 2, 0.66f, 0, Paint(0xB9FAFF));
                }
            // Island 2: two banded pillars at x ±4.5, with a lintel across at y 8.5 and an orb
            // above it.
            if (k == 2)
            {
                for (var side = -1; side <= 1; side += 2)
                {
                    var foot = high + Vector3.right * side * 4.5f;
                    f.Taper(foot, foot + Vector3.up * 8, 1.3f, 0.86f, Paint(0xDB8251));
                    for (var i = 0; i < 3; i++)
                        f.Taper(foot + Vector3.up * (i * 3.5f), foot + Vector3.up * (i * 3.5f + 0.67f), 1.4f, 1.4f, Amber);
                }
                var brow = high + Vector3.up * 8.5f;
                f.Taper(brow - Vector3.right * 6, brow + Vector3.right * 6, 1, 1, Paint(0x964735));
                f.Oval(brow + Vector3.up * 1.4f, Vector3.one * 2.2f, Amber);
            }
            // Island 3: a large skull oval with two eye sockets, a nose and five teeth along the
            // jaw.
            if (k == 3)
            {
                var den = high + Vector3.up * 6 - Vector3.forward * 1.5f;
                f.Oval(den, new(5.5f, 5, 3.3f), Cream);
                foreach (var socket in new[] { -1, 1 })
                    f.Oval(den + new Vector3(socket * 2, 0, 2.75f), new(1.45f, 1.74f, 0.55f), Navy);
                f.Oval(den + new Vector3(0, -1.8f, 2.93f), new(0.63f, 0.85f, 0.42f), Navy);
                for (var i = -2; i <= 2; i++)
                    f.Oval(den + new Vector3(i * 1.2f, -4f, 1.5f), new(0.53f, 1.56f, 0.68f), Cream);
            }

            // Island flag on a tall pole, in the island's tint
            var lantern = new Vector3(-6, 1, -6);
            f.Taper(lantern, lantern + Vector3.up * 11, 0.18f, 0.12f, Navy);
            var flame = lantern + Vector3.up * 11;
            f.Fin(flame, flame + new Vector3(5, -1.55f, 0), flame - Vector3.up * 3, tint);
            f.Oval(flame, Vector3.one * 0.27f, Amber);
            // The mesh takes its name from `Race.Islands[k]`.
            return Bake(f, Race.Islands[k]);
        }

        /// <summary>
        /// Returns early when the arena was never built or is already hidden, so the shader reset
        /// below runs once per exit. Ladders are parented to hulls rather than to the basin, so
        /// they are hidden separately.
        /// </summary>
        void HideArena()
        {
            if (!basin || !basin.gameObject.activeSelf) return;
            Show(basin, false);
            foreach (var rope in ropes) Show(rope, false);
            water.SetVector(Arena, Vector4.zero);
        }

        /// Arena modes: safe-boundary ring and citadel, and in treasure mode the
        /// harbour, the four islands and the caches wherever they are held.
        void DrawArena(Race race, float time)
        {
            // Builds the arena the first time it is needed.
            if (!basin) BuildArena();
            Show(basin, true);
            var heist = race.Party.Mode == Mode.Treasure;
            var center = Race.ArenaCenter;
            var radius = race.SafeRadius;
            // Packs centre x, centre y (world z), radius, and 1 in treasure mode or 0 otherwise
            // into one vector.
            water.SetVector(Arena, new Vector4(center.X, center.Y, radius, heist ? 1 : 0));
            // Lamps sit 0.28 outside the radius, on the sea surface. For example, i = 4 lies at
            // angle π/2, and as `SafeRadius` shrinks the ring follows it.
            for (var i = 0; i < lights.Length; i++)
            {
                var a = i * 2 * MathF.PI / lights.Length;
                var post = center + Course.Forward(a) * (radius + 0.28f);
                lights[i].position = At(post, Surface(post.X, post.Y));
            }
            // Breakwater i stays visible while bit i of `race.Broken` is clear; `Broken = 5` hides
            // breakwaters 0 and 2.
            Show(citadel, race.Battle);
            if (race.Battle)
                for (var i = 0; i < 4; i++) Show(stockades[i], (race.Broken & (1 << i)) == 0);
            Show(harbour, heist);
            Show(shores, heist);
            foreach (var fx in ropes) Show(fx, race.Land);
            if (!heist) return;

            // Each chest is in one of three states, checked in order: stowed on a ship, carried by
            // a pirate, or lying loose.
            for (var k = 0; k < coffers.Length; k++)
            {
                var prize = race.Prizes[k];
                var chest = coffers[k];
                var shown = race.PrizeVisible(k);
                Show(chest, shown);
                // `pickups` always receives the cache's home position with zero z and w, even when
                // the chest is hidden or carried.
                pickups[k] = new(Race.Caches[k].X, Race.Caches[k].Y, 0, 0);
                if (!shown) continue;
                // A ship holding the prize wins over a carrier. The chest goes to its rack slot on
                // deck, converted to world space through the hull, at scale 0.77.
                if (prize.Ship >= 0)
                {
                    var hull = heistFleet.Hull(prize.Ship);
                    var slot = Race.Rack(race.Load(prize.Ship, k));
                    chest.SetPositionAndRotation(hull.TransformPoint(
                        At(slot, Deck.Height(slot.Y))), hull.rotation);
                    chest.localScale = Vector3.one * 0.77f;
                }
                else if (prize.Carrier >= 0)
                {
                    // Carried chests sit 0.52 ahead of the carrier's feet, 1.54 up while swimming
                    // and 0.91 otherwise, at scale 0.44.
                    var feet = heistFleet.CrewFeet(prize.Carrier);
                    chest.SetPositionAndRotation(feet.position + feet.forward * 0.52f +
                        Vector3.up * (race.Swimming(race.Pirates[prize.Carrier]) ? 1.54f : 0.91f), feet.rotation);
                    chest.localScale = Vector3.one * 0.44f;
                }
                else
                {
                    // Loose chests rest 1.625 above the prize height. Below -1.48 they float
                    // instead, 0.07 above the local swell, and are turned 180° from the dock
                    // direction.
                    var up = prize.Height + 1.625f;
                    if (prize.Height < -1.48f) up = Surface(prize.P.X, prize.P.Y) + 0.07f; // rides the swell
                    chest.SetPositionAndRotation(
                        At(prize.P, up),
                        Quaternion.Euler(0f, Course.Angle(Race.Dock(k)) * Mathf.Rad2Deg + 180f, 0f));
                    chest.localScale = Vector3.one * 0.9f;
                }
            }
            // Harbour centre and radius 15 match the lamp ring built in `BuildArena`.
            water.SetVector(Port, new(Race.Harbour.X, Race.Harbour.Y, 15f, 4.75f));
            water.SetVectorArray(Caches, pickups);
            // The anchor hangs 4.2 up and bobs 0.32 at 2 rad/s unless calm. It copies the camera's
            // rotation, so it always faces the viewer.
            var sway = At(Race.Harbour, 4.2f + (Calm ? 0 : 0.32f * Mathf.Sin(time * 2)));
            harbour.SetPositionAndRotation(sway, viewpoint.rotation);
            var gap = (viewpoint.position - sway).magnitude;
            // Fades in with distance: 6 m or closer gives scale 0, 18 m or more gives 1, and 12 m
            // gives InverseLerp 0.5, which smooth-steps to 0.5.
            harbour.localScale = Vector3.one * Mathf.SmoothStep(0, 1, Mathf.InverseLerp(6, 18, gap));
        }

        /// Delivery marker above the harbour: an anchor inside a ring.
        Mesh Mooring()
        {
            // `Point` walks a circle of radius 1.96 in the x-y plane in π/14 steps, so 28 segments
            // close the ring. `Line` draws a dark stroke with a thinner pale stroke 0.15 behind
            // it.
            Vector3 Point(int i) => new(Mathf.Sin(i * MathF.PI/14) * 1.96f, Mathf.Cos(i * MathF.PI/14) * 1.96f);
            var f = new TreasureArt.Form();
            void Line(Vector3 from, Vector3 to)
            {
                f.Taper(from, to, 0.23f, 0.23f, Navy);
                f.Taper(from + Vector3.back * 0.15f, to + Vector3.back * 0.15f, 0.15f, 0.15f, Cream);
            }
            // Every seventh segment (i = 0, 7, 14, 21) takes the accent colour, which gives four
            // marks round the ring.
            for (var i = 0; i < 28; i++)
                f.Taper(Point(i), Point(i + 1), 0.13f, 0.13f, i % 7 == 0 ? Cream : Mint);
            Line(new(0f, -1.22f, 0), new(0f, 1f, 0)); // shank
            Line(new(-0.69f, 0.54f, 0), new(0.69f, 0.54f, 0)); // stock
            f.Oval(new Vector3(0f, 1.07f, 0f), Vector3.one * 0.38f, Amber); // ring
            // Each arm is two bent segments ending in a pale triangular fluke.
            for (var side = -1; side <= 1; side += 2)
            {
                Line(new(0, -1.22f, 0), new(0.76f * side, -0.85f, 0));
                Line(new(0.76f * side, -0.85f, 0), new(1.06f * side, -0.33f, 0));
                f.Fin(new(0.55f * side, -0.45f, -0.28f), new(1.38f * side, -0.62f, -0.28f), new(1.19f * side, 0.06f, -0.28f), Cream);
            }
            return Bake(f, "Delivery anchor");
        }

        /// Treasure chest: dark trunk with Amber hoops, an accent band per
        /// cache, clasps, studs and a lock plate.
        Mesh Strongbox(int k)
        {
            // `Panel` adds all six faces of an axis-aligned box centred on (x, y, z), with outward
            // winding noted per face.
            var f = new TreasureArt.Form();
            void Panel(float x, float y, float z, float sx, float sy, float sz, Color ink)
            {
                // plain coloured box with consistent winding
                var ox = x - sx / 2;
                var oy = y - sy / 2;
                var oz = z - sz / 2;
                var a = new Vector3(ox, oy, oz);
                var i = Vector3.right * sx;
                var up = Vector3.up * sy;
                var back = Vector3.forward * sz;
                f.Quad(a, a + up, a + i + up, a + i, ink); // -z
                f.Quad(a + back, a + back + i, a + back + i + up, a + back + up, ink); // +z
                f.Quad(a, a + back, a + back + up, a + up, ink); // -x
                f.Quad(a + i, a + i + up, a + i + back + up, a + i + back, ink); // +x
                f.Quad(a + up, a + back + up, a + i + back + up, a + i + up, ink); // +y
                f.Quad(a, a + i, a + i + back, a + back, ink); // -y
            }
            var band = Paint(0x8F3224);
            // The accent colour depends on the cache index, so each chest matches its island.
            var accent = k switch { 0 => Paint(0xCC5135), 1 => Cream, 2 => Amber, _ => Paint(0x7A43BC) };
            // Trunk, then three slightly oversized bands at y 0.08, 0.43 and 0.78, so they stand
            // out from the trunk faces.
            Panel(0, 0.41f, 0, 2f, 0.78f, 1.14f, band);       // trunk
            Panel(0, 0.08f, 0, 2.08f, 0.16f, 1.24f, Amber);   // lower/upper hoops
            Panel(0, 0.43f, 0, 2.03f, 0.18f, 1.17f, accent);
            Panel(0, 0.78f, 0, 2.12f, 0.15f, 1.26f, Amber);
            // Rounded lid, clasps and studs
            f.Taper(new(-1, 0.83f, 0), new(1, 0.83f, 0), 0.58f, 0.58f, accent);
            // Clasps at x ±0.77 wrap the lid with a wider cylinder; each has studs front and back
            // at z ±0.64.
            foreach (var side in new[] { -1, 1 })
            {
                var x = 0.77f * side;
                Panel(x, 0.44f, 0, 0.21f, 0.72f, 1.27f, Amber);   // long clasp
                f.Taper(new(x - 0.115f, 0.83f, 0), new(x + 0.115f, 0.83f, 0), 0.65f, 0.65f, Amber);
                foreach (var zz in new[] { -1, 1 })
                    f.Oval(new(x, 0.46f, zz * 0.64f), Vector3.one * 0.065f, Cream); // stud
            }
            // Lock plate on the −z face with two layered ovals on it; `DrawArena` rotates chests
            // so this face points away from the dock.
            Panel(0, 0.76f, -0.64f, 0.5f, 0.54f, 0.14f, Amber); // lock plate
            f.Oval(new(0, 0.77f, -0.73f), new(0.17f, 0.2f, 0.1f), Mint); // shine
            f.Oval(new(0, 0.77f, -0.83f), Vector3.one * 0.073f, Navy);
            return Bake(f, "Treasure cache");
        }

        /// <summary>
        /// Applies one track's palette, so `track` must already be set, as `SelectTrack` does. Fog
        /// starts at 19% of its end distance: 253 gives 48.07. The fog values are also stored in
        /// the public static `Clear*` properties.
        /// </summary>
        void Climate(int fog, int zenith, int clouds, int deep, int shallow, int spray, int light, float end)
        {
            RenderSettings.fogColor = ClearFog = Paint(fog);
            var near = end * 0.19f;
            RenderSettings.fogStartDistance = ClearStart = near;
            RenderSettings.fogEndDistance = ClearEnd = end;
            sky.SetColor("_Horizon", ClearFog.linear);
            sky.SetFloat("_Ash", track == 3 ? 1f : 0f);
            sky.SetFloat("_Vault", track == 1 ? 1f : 0f);
            sky.SetColor("_Zenith", Paint(zenith).linear);
            sky.SetColor("_Cloud", Paint(clouds).linear);
            sky.SetFloat("_Storm", track == 4 ? 1f : (track == 3 ? 0.54f : 0f));
            sky.SetFloat("_Sunset", track == 2 ? 1f : 0f);
            water.SetColor("_DeepSea", Paint(deep).linear);
            water.SetColor("_Shallows", Paint(shallow).linear);
            water.SetColor("_Spray", Paint(spray).linear);
            water.SetColor("_SkyTint", ClearFog.linear);
            water.SetFloat("_Sunset", track == 2 ? 1f : 0f);
            water.SetFloat("_Storm", track == 4 ? 1f : 0f);
            water.SetFloat("_Cavern", track == 1 ? 1f : 0f);
            sun.color = Paint(light);
            // Per-track sun pitch, yaw and strength, plus the ground ambient colour; unknown
            // tracks fall back to the default row.
            var (pitch, yaw, strength, base_) = track switch
            {
                1 => (68f, 312f, 1.03f, 0x318887),
                2 => (15f, 202f, 1.28f, 0x956672),
                3 => (32f, 44f, 1.18f, 0xAA5346),
                4 => (57f, 300f, 0.92f, 0x42769D),
                _ => (48f, 53f, 1.22f, 0x748183),
            };
            sun.transform.rotation = Quaternion.Euler(pitch, yaw, 0f);
            // Stored rather than written to the light, because `AnimateWeather` sets the intensity
            // every frame as this base plus the lightning flash.
            sunlight = strength;
            sun.shadowStrength = track == 4 ? 0.34f : track == 1 ? 0.49f : 0.72f;
            var ambientSky = track switch { 1 => 0x929BEA, 2 => 0xB0B8FD, 3 => 0xB59BD4, 4 => 0xA2C4FB, _ => 0xBADFFF };
            // Sky ambient is 17% fog. Equator ambient blends 25% fog on track 2 and 40% otherwise.
            RenderSettings.ambientSkyColor = Color.Lerp(Paint(ambientSky), ClearFog, 0.17f);
            RenderSettings.ambientEquatorColor = Color.Lerp(new(0.49f, 0.66f, 0.79f), ClearFog, track == 2 ? 0.25f : 0.4f);
            RenderSettings.ambientGroundColor = Paint(base_);
        }

        /// <summary>
        /// Base sun intensity for the current track, set by `Climate`.
        /// </summary>
        float sunlight;

        /// <summary>
        /// Hides the previous chart before switching. `track` is assigned first because `Climate`
        /// and all chart builders branch on it.
        /// </summary>
        void SelectTrack(Race race)
        {
            if (chart != null) chart.Root.gameObject.SetActive(false);
            track = race.Track;
            switch (track)
            {
                case 1: Climate(0x31275E, 0x090928, 0x552F88, 0x171646, 0x07546A, 0x5CFFDF, 0xB2D7FF, 193); break;
                case 2: Climate(0xFFB081, 0x55426F, 0xFF995D, 0x244561, 0x428F98, 0xFFDA9A, 0xFFDAA4, 251); break;
                case 3: Climate(0xD24B31, 0x381433, 0x633039, 0x371C37, 0x7B343A, 0xFF8937, 0xFFBB8D, 210); break;
                case 4: Climate(0x657FA9, 0x141135, 0x3D4B69, 0x071A3C, 0x146284, 0x92E3FF, 0xB1DAFA, 179); break;
                default: Climate(0xB8EEFF, 0x2A90E8, 0xFFFFFF, 0x1889B7, 0x1FCFC9, 0x7BE2F8, 0xFFF2D9, 253); break;
            }

            // Gates are shared by every chart and are only moved, so they are re-placed on each
            // selection.
            for (var g = 0; g < gates.Length; g++) gates[g].transform.position = At(race.Gates[g]);
            // Forces gate and passage materials to be repainted on the next track frame.
            highlighted = -2;
            // A chart built earlier is just reactivated. Its shore list is still present, so
            // `BindShores` afterwards sends it again.
            if ((chart = charts[track]) != null) { chart.Root.gameObject.SetActive(true); return; }
            chart = charts[track] = new() { Root = Child($"Chart {track + 1}") };
            sceneryRoot = chart.Root;
            // Track 0 uses sandbar cays and markets. Fixed cays use seeds 20–23 and 25, while gate
            // islands use index × 2 plus 0 or 1.
            if (track == 0)
            {
                var cove = Beach();
                var bazaar = TradingPost();
                var feast = Merchant(12, Ruby, true);
                Cay(cove, new Vector3(-88f, 0f, 0f), 20, -1);
                Cay(cove, new Vector3(88f, 0f, 0f), 21, 1);
                // `^1` is the last gate; this cay stands 85 m beyond it.
                Cay(cove, At(race.Gates[^1]) + Vector3.forward * 85f, 22, 1);
                Cay(cove, new Vector3(-49f, 0f, -68f), 25, -1);
                Cay(cove, new Vector3(31f, 0f, -86f), 23, 1);
                Landmark(arch, new Vector3(-11f, -2f, -112f), 44f, 173f);
                // Every gate gets an island on each side. The trading post alternates sides, right
                // for even g and left for odd g, 73 m out, with a docked merchant at 0.72 scale 10
                // m nearer the course.
                for (var g = 0; g < gates.Length; g++)
                {
                    Island(cove, g, -1, race);
                    Island(cove, g, 1, race);
                    var side = g % 2 == 0 ? 1 : -1;
                    var anchor = At(race.Gates[g]) + Vector3.right * (side * 73f);
                    Set(bazaar, anchor, side > 0 ? 0f : 180f);
                    Set(feast, anchor - Vector3.right * (side * 10f), 90f * side, 0.72f);
                }
            }
            else DressCoast(race);
            // `BuildSignals` changes `sceneryRoot` to the signals group, so it is cleared here
            // afterwards.
            BuildSignals(race); sceneryRoot = null;
        }

        /// Coastline of cliffs and biome landmarks along both sides of the
        /// course.
        void DressCoast(Race race)
        {
            // Themed landmark per track: a leviathan on 1, a wreck on 2, a volcano on 3, and a
            // beacon otherwise. Only track 4 gets lightning.
            var peak = track switch { 1 => Beast(), 2 => Wreck(), 3 => Volcano(), _ => Beacon() };
            var basalt = Cliffs();
            var bolt = track == 4 ? Lightning() : null;
            // The first landmark stands at (56, 0, -55), yawed -58°. On track 3 it is shrunk to
            // 0.69 and erupts; on track 1 it is registered for the bobbing animation.
            var k0 = Set(peak, new Vector3(56f, 0f, -55), -58f, track == 3 ? 0.69f : 1f);
            if (track == 3) AddEruption(race, k0);
            if (track == 1) chart.Monsters.Add(k0);
            if (bolt) chart.Flashes.Add(Set(bolt, new Vector3(68f, 0f, -25)));
            // g = -1 dresses the start area around the origin, and then each gate in turn.
            for (var g = -1; g < gates.Length; g++)
            {
                var at = g < 0 ? Vector3.zero : At(race.Gates[g]);
                // On track 1 `Cliffs` returns the crystal-vault mesh, which is centred on each
                // gate rather than placed at the sides.
                if (track == 1) Set(basalt, at); // cavern walls and roof around each gate
                for (var side = -1; side <= 1; side += 2)
                {
                    // n is unique per gate side: g = -1 gives 0 and 1, g = 0 gives 2 and 3.
                    var n = 2 * (g + 1) + (side > 0 ? 1 : 0);
                    var cliff = at + Vector3.right * side * (track == 3 ? 118f : 86f);
                    if (track != 1)
                    {
                        // Cliff scale cycles through 0.7, 0.84, 0.98 and 1.12. The shore entry
                        // records x, z, scale and −1 minus the yaw in radians, which is always ≤
                        // −1, whereas cays store a non-negative angle.
                        var rim = 0.7f + 0.14f * (n % 4);
                        Set(basalt, cliff, n * 63, rim);
                        chart.Shores.Add(new(cliff.x, cliff.z, rim, -1f - n * 63 * Mathf.Deg2Rad));
                    }
                    // `&&` binds tighter than `||`. Off tracks 1 and 2, peaks go on the left of
                    // even g and the right of odd g; track 2 puts one on every side, and track 1
                    // none.
                    if ((g % 2 == 0) == (side < 0) && track != 1 || track == 2)
                    {
                        var scale = 0.82f + 0.09f * (n % 4);
                        // Peaks are pulled 8 m toward the course, except on track 3; the scale
                        // cycles through 0.82–1.09 by n.
                        var steep = Set(peak, cliff - Vector3.right * side * (track == 3 ? 0f : 8f),
                            side * 55f, scale);
                        if (track == 3) AddEruption(race, steep);
                        if (track == 2) steep.Rotate(9f, 0f, 17f * side);
                        if (bolt) chart.Flashes.Add(Set(bolt, cliff + Vector3.forward * 22));
                    }
                    // Tracks 2 and 4: a skull landmark 31 m behind the cliff where n % 3 == 0 for
                    // real gates, and a small basalt stack otherwise.
                    if (track == 2 || track == 4)
                    {
                        if (n % 3 == 0 && g >= 0)
                            Landmark(skull, cliff + new Vector3(0, -6, 31), 32f, n * 39);
                        else Set(basalt, cliff + new Vector3(0, -1, 31), n * 39, 0.64f);
                    }
                }
            }
        }

        /// <summary>
        /// Appends one eight-sided stack to `f`. On track 3 it uses the vault palette and ember
        /// seams.
        /// </summary>
        void Basalt(TreasureArt.Form f, Vector3 origin, float height, int seed)
        {
            var vault = track == 3;
            var face = vault ? Paint(0x281427) : Paint(0x182643);
            var ridge = vault ? Paint(0x553144) : Rock;
            var lit = vault ? Paint(0x9F4C41) : Paint(0x677B9D);

            // Angle j·π/4, with radius rippled by ±9.7%. Height is t × height plus a wobble of at
            // most 1.7. The column leans −4t in x and +t in z, so the top ring ends near (−4,
            // height, 1), the apex of the cap fin.
            Vector3 Point(int j, float t, float radius)
            {
                var a = j * MathF.PI / 4f;
                var ripple = 1f + 0.097f * Mathf.Sin(3f * a + seed);
                var rise = t * height + Mathf.Min(height * 0.13f, 1.7f) * Mathf.Cos(2f * a + seed);
                return origin + new Vector3(
                    radius * ripple * Mathf.Sin(a) - 4f * t,
                    rise,
                    radius * ripple * Mathf.Cos(a) + t);
            }
            for (var j = 0; j < 8; j++)
            {
                void Face(float t, float radius, float end, float cap, Color color) => f.Quad(
                    Point(j, t, radius),
                    Point(j + 1, t, radius),
                    Point(j + 1, end, cap),
                    Point(j, end, cap),
                    color);
                Vector3 Seam(float u, float down) => Vector3.Lerp(
                    Vector3.Lerp(Point(j, 0.94f, 5.04f), Point(j + 1, 0.94f, 5.04f), u),
                    Vector3.Lerp(Point(j, 0.61f, 6.37f), Point(j + 1, 0.61f, 6.37f), u), down);

                // Bands stacked by fraction of height with shrinking radii: base 9→7, a ledge, a
                // lit lip, then up to a 4.15 top ring.
                Face(0, 9, 0.44f, 7, face);
                Face(0.44f, 7, 0.51f, 7.5f, ridge);
                Face(0.51f, 7.5f, 0.55f, 6.6f, lit);
                Face(0.55f, 6.6f, 0.61f, 6.25f, face);
                // Every third side (by j + seed) takes the darker face colour.
                Face(0.61f, 6.25f, 0.94f, 4.92f, (j + seed) % 3 == 0 ? (vault ? Ash : Slate) : ridge);
                Face(0.94f, 4.92f, 1f, 4.15f, lit);
                f.Fin(Point(j, 1f, 4.15f), Point(j + 1, 1f, 4.15f),
                    origin + new Vector3(-4f, height, 1f), vault ? Ash : Slate);
                // Seams only on alternate sides of stacks at least 8 tall. From `Cliffs`, i = 3
                // gives height 12 + 10 sin 4.2 ≈ 3.3, so it gets none.
                if ((j + seed) % 2 == 0 && height >= 8)
                {
                    var glow = vault && j % 3 == 0 ? Ember : face;
                    f.Quad(Seam(0.22f, 0), Seam(0.38f, 0), Seam(0.64f, 0.42f), Seam(0.54f, 0.42f), glow);
                    f.Quad(Seam(0.54f, 0.42f), Seam(0.64f, 0.42f), Seam(0.43f, 1), Seam(0.41f, 1), glow);
                }
            }
        }

        /// <summary>
        /// Track 1 builds the crystal vault: a roof oval 61 up and seven columns per side at 16 m
        /// steps in z. Other tracks get nine basalt stacks on an ellipse of 13 × 18.
        /// </summary>
        Mesh Cliffs()
        {
            var f = new TreasureArt.Form();
            if (track == 1)
            {
                f.Oval(new(0, 61, 0), new(183, 24, 116), Ash);
                for (var side = -1; side <= 1; side += 2)
                    for (var k = -3; k <= 3; k++)
                    {
                        var base_ = new Vector3((127f + 9f * Mathf.Cos(k * 3)) * side, -7, k * 16);
                        var ledge = base_ + new Vector3(-side * 14, 12, 2);
                        var summit = base_ + new Vector3(-side * 24, 36, 3);
                        f.Taper(base_, ledge, 27, 20, Paint(0x425477));
                        f.Taper(ledge, summit, 19, 22, k % 2 == 0 ? Rock : Paint(0x443663));
                        f.Taper(summit, base_ + new Vector3(-side * 39, 64, 4), 23, 33, Paint(0x594771));
                        // A stalactite hangs from the roof at y 47 for each column, dropping 18 ±
                        // 5 m.
                        var stalk = new Vector3(k * 19, 47, side * (22f + 8f * Mathf.Sin(k)));
                        var drop = 18f + 5f * Mathf.Cos(k * 2);
                        f.Taper(stalk, stalk - Vector3.up * drop, 9, 0.3f, Rock);
                        // Five terraces per column, each with a crystal spike, a rock oval and a
                        // thin stream running down from near the stalactite.
                        for (var j = 0; j < 5; j++)
                        {
                            var terrace = base_ + new Vector3(-38 * side, 5, j * 3);
                            var sparkle = j % 2 == 0 ? Mint : Paint(0xAD77FF);
                            var wall = terrace + new Vector3(-side * (4 + j), 9 + 8 * Mathf.Cos(k * 2 + j), 3);
                            f.Taper(terrace, wall, 2.6f, 0.13f, sparkle);
                            f.Oval(terrace + Vector3.up * 2, new(4, 2.5f, 3), Slate);
                            var stream = stalk + new Vector3(j * 2 - 5, -6, 3 * Mathf.Sin(j));
                            f.Taper(stream, stream - Vector3.up * (drop - 6f + 3f * Mathf.Sin(k + j)), 1.2f, 0.09f, sparkle);
                        }
                        // Crystal ledge with hanging shards
                        var vault = summit + new Vector3(-18 * side, 0, 1);
                        f.Oval(vault, new(12, 2, 10), Slate);
                        // Six hanging shards under each crystal ledge, of varying length with a
                        // bead at each tip.
                        for (var s = 0; s < 6; s++)
                        {
                            var shard = vault + new Vector3(-side * 10, 0, s * 2 - 6);
                            var stab = shard - Vector3.up * (7 + 6 * Mathf.Sin(3 * k + s));
                            f.Taper(shard, stab, 0.27f, 0.12f, Paint(0x49CACA));
                            f.Oval(stab, new(0.55f, 1, 0.55f), Mint);
                        }
                    }
            }
            else
                for (var i = 0; i < 9; i++)
                {
                    var at = new Vector3(13f * Mathf.Sin(i * 2), -4, 18 * Mathf.Cos(i * 2));
                    var height = 12f + 10f * Mathf.Sin(i * 1.4f);
                    Basalt(f, at, height, i);
                    // Track 2 adds two spars angled up from the foot of each stack.
                    if (track == 2) // broken spars among the stacks
                    {
                        f.Taper(at, at + new Vector3(2, 9, 4), 2, 0.25f, Paint(0xFF6863));
                        f.Taper(at, at + new Vector3(7, 7, 1), 2, 0.25f, Paint(0xFF875C));
                    }
                }
            return Bake(f, track == 1 ? "Crystal vault" : "Basalt stacks");
        }

        /// <summary>
        /// Body oval with a pair of eyes; on each side, three arms bent by `Sweep` with radii
        /// shrinking from 4 to 0.14. Reach is 15/20/25, height 4/12/20 and z −9/−2/5.
        /// </summary>
        Mesh Beast()
        {
            var f = new TreasureArt.Form();
            var scale = Paint(0x7839AF);
            var glow = Paint(0xFF77AF);

            f.Oval(new(0, 6, 0), new(12, 14, 11), scale);
            for (var side = -1; side <= 1; side += 2)
            {
                f.Oval(new(side * 5f, 9f, -9f), new(3.7f, 3.3f, 2.4f), Amber);
                f.Oval(new(side * 5f, 9f, -11f), new(1.1f, 2.5f, 1f), Navy);
                f.Oval(new(side * 5 + 0.6f, 10f, -12f), Vector3.one * 0.56f, Cream);
                for (var k = 0; k < 3; k++)
                {
                    var reach = (15 + k * 5f) * side;
                    var height = 4f + k * 8f;
                    var along = -9f + k * 7f;
                    f.Sweep(new[]
                    {
                        new Vector3(side * 5f, -3, along), new Vector3(reach, 1, along),
                        new Vector3(reach + side * 5, height, along), new Vector3(reach + side * 4, height + 6, along),
                        new Vector3(reach, height + 7, along), new Vector3(reach - side * 2, height + 5, along),
                    }, new[] { 4f, 3.8f, 2.7f, 1.8f, 1f, 0.14f }, Vector3.forward, scale, glow);
                    for (var j = 0; j < 4; j++)
                    {
                        f.Oval(new(reach + side * (4 + j * 0.23f), height - 2 + j * 1.6f, along - 2),
                            Vector3.one * 0.86f, Mint);
                    }
                }
            }
            return Bake(f, "Sleeping leviathan");
        }

        /// <summary>
        /// Hull oval with fifteen ribs from x −18 to 18.4 at 2.6 m steps. Two masts at x −8 and 7
        /// reach 22 and 30, each with seven hanging sail strips.
        /// </summary>
        Mesh Wreck()
        {
            var f = new TreasureArt.Form();
            var hull = Paint(0x693532);
            f.Oval(new(0, 1, 0), new(22, 6, 7), hull);
            for (var i = 0; i < 15; i++)
            {
                var rail = i * 2.6f - 18;
                f.Taper(new(rail, 1, -6), new(rail, 8 + Mathf.Sin(i * 7) * 3, -8), 0.77f, 0.44f, Paint(0xC17B41));
                f.Oval(new(rail, 2, -6.6f), new(1, 1, 0.4f), Navy);
            }
            for (var mast = 0; mast < 2; mast++)
            {
                var deck = -8f + 15f * mast;
                var top = 22 + 8 * mast;
                f.Taper(new(deck, 2, 0), new(deck, top, 0), 0.8f, 0.39f, hull);
                f.Taper(new(deck - 8, top - 4, 0), new(deck + 8, top - 4, 0), 0.41f, 0.41f, hull);
                for (var r = 0; r < 7; r++)
                {
                    var ra = deck - 7 + r * 2;
                    f.Fin(new(ra, top - 4, -0.1f), new(ra + 2, top - 4, -0.1f),
                        new(ra - 2, top - 10 - 4 * Mathf.Sin(r), -2), mast == 0 ? Cream : Ruby);
                }
                f.Fin(new(deck, top, 0), new(deck + 8, top - 2, 0), new(deck, top - 4, 0), Navy);
            }
            return Bake(f, "Torn rigging");
        }

        /// Lava fountain, ash cloud and cinders on a volcano, driven by the
        /// nearest eruption hazard.
        void AddEruption(Race race, Transform cone)
        {
            Transform Piece(Mesh mesh)
            {
                var t = Set(mesh, Vector3.zero);
                t.SetParent(cone, false);
                return t;
            }
            var record = new Eruption();
            var distance = float.MaxValue;
            for (var h = 0; h < race.Hazards.Length; h++)
            {
                var hazard = race.Hazards[h];
                var gap = (cone.position - At(hazard.P)).sqrMagnitude;
                if (hazard.Kind != HazardKind.Eruption || gap >= distance) continue;
                distance = gap;
                record.Vent = h;
            }
            // No eruption hazard was found, so the volcano stays static and is not registered.
            if (distance == float.MaxValue) return;

            var chamber = new TreasureArt.Form();
            // A central cone plus eight jets at 2.4-rad steps. The halo is eight puffs growing
            // from 5 to 12, with the first three darker.
            chamber.Taper(Vector3.zero, new(0f, 27, 0f), 9, 2, Ember);
            var halo = new TreasureArt.Form();
            for (var i = 0; i < 8; i++)
            {
                var dir = new Vector3(Mathf.Cos(i * 2.4f), 0f, Mathf.Sin(i * 2.4f));
                chamber.Taper(dir * 7, dir * 12 + Vector3.up * (12 + i * 2), 3, 0.25f, i % 2 == 0 ? Ember : Amber);
                halo.Oval(dir * (3 + i) + Vector3.up * i * 2f, Vector3.one * (5 + i), i < 3 ? Rock : Ash);
            }
            record.Jet = Piece(Bake(chamber, "Lava fountain"));
            // 36 up in the cone's local space, at the crater lip that `Volcano` builds between 33
            // and 37.
            record.Jet.localPosition = Vector3.up * 36f;
            record.Cloud = Piece(Bake(halo, "Ash cloud"));
            var orb = new TreasureArt.Form();
            orb.Oval(Vector3.zero, Vector3.one, Amber);
            var lava = Bake(orb, "Ejected lava");
            // Nine instances share one orb mesh; `Eruption.Animate` moves and scales each of them.
            for (var i = 0; i < record.Cinders.Length; i++) record.Cinders[i] = Piece(lava);
            // Registered so that `AnimateWeather` animates it and `BuildSignals` can match debris
            // hazards to it.
            chart.Volcanoes.Add(record);
        }

        /// <summary>
        /// Cone from y −6 to 33 (radius 45→12) and a lava lip to 37. Fourteen flows at 0.45-rad
        /// steps cover about 6.3 rad, nearly the full circle.
        /// </summary>
        Mesh Volcano()
        {
            var f = new TreasureArt.Form();
            var slag = Ash;
            var lava = Ember;

            f.Taper(new(0f, -6f, 0f), new(0f, 33f, 0f), 45f, 12f, slag);
            f.Taper(new(0f, 33f, 0f), new(0f, 37f, 0f), 12f, 11f, lava);
            for (var k = 0; k < 14; k++)
            {
                var a = new Vector3(Mathf.Sin(k * 0.45f), 0f, Mathf.Cos(k * 0.45f));
                var crest = a * 11f + Vector3.up * 36f;
                var cascade = a * 28f + Vector3.up * 19f;
                f.Taper(crest, cascade, 1.2f, 2f, Amber);
                f.Taper(cascade, a * 43f, 2f, 1.3f, Ember);
                f.Oval(a * 6f + Vector3.up * 36f, new(5, 1, 5), Amber);
            }
            return Bake(f, "Lava falls");
        }

        // Storm lantern: rock base, striped tower, a ring of caged lamps and
        // the lantern housing on top.
        Mesh Beacon()
        {
            var f = new TreasureArt.Form();
            f.Taper(Vector3.down, Vector3.up * 12, 15, 8, Slate);
            for (var k = 0; k < 6; k++) // striped tower, disc to disc
                f.Taper(Vector3.up * (12 + k * 4f), Vector3.up * (16 + k * 4f),
                    5f - k * 0.33f, 4.67f - k * 0.33f, k % 2 == 0 ? Cream : Ruby);
            for (var k = 0; k < 8; k++)
            {
                // cage posts round the lamp, and a ring of lamps lower down
                var out_ = new Vector3(Mathf.Sin(k * MathF.PI / 4f), 0f, Mathf.Cos(k * MathF.PI / 4f));
                var foot = Vector3.up * 37f + out_ * 3.1f;
                f.Taper(foot, foot + Vector3.up * 4, 0.24f, 0.24f, Navy);
                var step = Vector3.up * 27f + out_ * 3.82f;
                f.Oval(step, new(0.75f, 1.33f, 0.75f), Navy);
                f.Oval(step + out_ * 0.32f, new(0.54f, 0.97f, 0.54f), Amber);
            }
            // lantern gallery, lamp and cap
            f.Taper(new(0f, 35.5f, 0f), new(0f, 36, 0f), 3.2f, 5, Amber);
            f.Taper(new(0f, 36, 0f), new(0f, 37, 0f), 5, 5, Navy);
            f.Taper(new(0f, 37, 0f), new(0f, 41, 0f), 3, 3, Amber);
            f.Taper(new(0f, 41, 0f), new(0f, 46, 0f), 5, 0.1f, Navy);
            return Bake(f, "Storm lantern");
        }

        /// <summary>
        /// The wind mesh is created while `sceneryRoot` is still the chart root. Passages, currents
        /// and hazards go under `Signals`, which `RenderCourse` hides in the arena.
        /// </summary>
        void BuildSignals(Race race)
        {
            chart.Wind = Set(WindLines(), Vector3.zero);
            chart.Wind.GetComponent<MeshRenderer>().sharedMaterial = weather;
            sceneryRoot = chart.Signals = Child("Racing channel");
            chart.Passages = new MeshRenderer[race.Passages.Length];
            for (var i = 0; i < race.Passages.Length; i++)
            {
                var route = race.Passages[i];
                // The renderer is kept for the material swaps and visibility changes in
                // `AnimateTrack`.
                chart.Passages[i] = Set(PassageArch(route), At(route.P)).GetComponent<MeshRenderer>();
                // hidden passages get a cave mouth, drifting ones broken ribs
                if (!route.Hidden && route.Drift == 0f) continue;
                // Extras are parented with world position kept (`true`), so they follow the arch
                // when `AnimateTrack` moves it.
                Set(route.Drift != 0f ? BrokenRibs(route) : CaveMouth(route), At(route.P))
                    .SetParent(chart.Passages[i].transform, true);
            }
            // One shared ripple mesh, instanced at every current zone.
            chart.Currents = new Transform[race.Currents.Length];
            var steam = Ripples();
            for (var i = 0; i < race.Currents.Length; i++)
                chart.Currents[i] = Set(steam, At(race.Currents[i].P));
            // One encounter per hazard: body, warning boundary and spray, with
            // a monster head for the kraken and a volcano source for debris.
            chart.Events = new Encounter[race.Hazards.Length];
            // One spray mesh is shared by every encounter; `Encounter.Draw` stretches it to each
            // hazard's width.
            var splash = Breakers();
            var serpent = track == 1 ? Beast() : null;
            for (var i = 0; i < race.Hazards.Length; i++)
            {
                var hazard = race.Hazards[i];
                chart.Events[i] = new() { Body = Set(Obstacle(hazard), At(hazard.P)),
                    Alert = Set(Warning(hazard), At(hazard.P)), Foam = Set(splash, At(hazard.P)) };
                if (hazard.Kind == HazardKind.Kraken)
                    chart.Events[i].Head = Set(serpent, At(hazard.P));
                // Each debris hazard links to the nearest volcano jet. That volcano's `Projectile`
                // drives the extra burst, and `Source` is the launch point `Draw` lerps from.
                if (hazard.Kind != HazardKind.Debris) continue;
                float distance = float.PositiveInfinity;
                Eruption projectile = null;
                foreach (var eruption in chart.Volcanoes)
                {
                    var gap = (eruption.Jet.position - At(hazard.P)).sqrMagnitude;
                    if (gap >= distance) continue;
                    distance = gap;
                    projectile = eruption;
                }
                projectile.Projectile = i;
                chart.Events[i].Source = projectile.Jet.position;
            }
        }

        // Rock buttresses and a lintel over a hidden passage.
        Mesh CaveMouth(Passage route)
        {
            var f = new TreasureArt.Form(); // buttresses and parapet frame only, the surface water lies open below
            for (var side = -1; side <= 1; side += 2)
            {
                var x = route.HalfWidth * side;
                f.Taper(new Vector3(x + side, -2, 0), new Vector3(x + side * 2, 23, 0), 2.6f, 4, Rock);
                f.Taper(new Vector3(x, 16, 0), new Vector3(0, 22, 0), 3.3f, 4.5f, Slate);
                for (var k = 0; k < 4; k++)
                    f.Oval(new(x + side * 2, 2 + k * 5, -1), new Vector3(3, 4, 4), k % 2 == 0 ? Rock : Slate);
            }
            return Bake(f, "Cave mouth");
        }

        /// <summary>
        /// Open passages get a pillar with a band, an inward-pointing pennant and a base. Hidden
        /// ones get only a small spike. Both get a two-stroke chevron pointing inward at the neck.
        /// </summary>
        Mesh PassageArch(Passage route)
        {
            var f = new TreasureArt.Form(); // Navy pillars with signal bands, pennants and a chevron each side
            var w = route.HalfWidth;
            for (var side = -1; side <= 1; side += 2)
            {
                var x = w * side;
                if (route.Hidden)
                {
                    // only a small marker spike beside a hidden passage
                    f.Taper(new(x, 5, -5), new(x, 9, -5), 0.65f, 0, Mint);
                }
                else
                {
                    f.Taper(new(x, -1, 0), new(x, 14, 0), 0.7f, 0.48f, Navy);
                    f.Taper(new(x, 7, 0), new(x, 12, 0), 0.78f, 0.78f, Signal);
                    f.Fin(new(x, 14, 0), new(x, 10, 0), new(x - side * 6, 12, 0), Mint);
                    f.Oval(new(x, 1, 0), new(2, 1.2f, 2), Mint);
                }
                var neck = new Vector3(x - side * 1.4f, 5, -2);
                for (var s = -1; s <= 1; s += 2)
                    f.Taper(neck + Vector3.up * s * 1.8f, neck - Vector3.right * side * 2, 0.31f, 0.31f, Signal);
            }

            return Bake(f, route.Hidden ? "Smuggler's cave" : "Shortcut beacons");
        }

        /// <summary>
        /// The fixed seed 73 gives the same layout on every build. The first 68 streaks are plain;
        /// beyond that, track 4 adds storm streaks up to 780 and track 3 adds ember and amber
        /// streaks up to 230.
        /// </summary>
        Mesh WindLines()
        {
            var f = new TreasureArt.Form();
            var flow = new List<Vector4>();
            var random = new System.Random(73);
            var diversionTrail = track == 3;
            for (var i = 0; i < (track == 4 ? 780 : diversionTrail ? 230 : 68); i++)
            {
                var storm = track == 4 && i >= 68;
                var net = diversionTrail && i >= 68;
                // x and z lie in −48…48 and y in −11…20, since `Next`'s upper bound is exclusive.
                // The integer part of w records the kind: 0 plain, 1 storm, 2 ember.
                var at = new Vector4(random.Next(-48, 49), random.Next(-11, 21),
                    random.Next(-48, 49), (float)random.NextDouble() + (storm ? 1 : (net ? 2 : 0)));
                var center = new Vector3(at.x, at.y, at.z);
                // Each kind has its own streak direction and length: short and upright for embers,
                // long and slanted for storm rain.
                var spin = storm ? new Vector3(0f, -1.9f, 0.85f) : (net ? new Vector3(0.04f, 0.18f, 0.08f) : new Vector3(0f, 0.08f, 3.4f));
                var breadth = Vector3.right * (storm ? 0.041f : (net ? 0.11f : 0.063f));
                f.Quad(center, center + breadth,
                    center + spin + breadth * 0.55f, center + spin,
                    storm ? Paint(0xABC8F1) : (net && i % 2 == 0 ? Ember : (diversionTrail ? Amber : (track == 1 ? Mint : Cream))));
                // Four copies per streak. `SetUVs` needs one entry per vertex, so this relies on
                // each Form quad contributing four.
                for (var k = 0; k < 4; k++) flow.Add(at);
            }
            var wind = Bake(f, "Wind streaks");
            wind.SetUVs(0, flow);
            // The shader moves the streaks, so the bounds cover their whole travel.
            wind.bounds = new(Vector3.zero, new(105, 84, 142));
            return wind;
        }

        /// <summary>
        /// A 3 × 5 grid of chevrons: columns at x −4, 0 and 4, rows at z 0, ±2.15 and ±4.3. Each
        /// chevron is two quads meeting at its centre.
        /// </summary>
        Mesh Ripples() // chevrons marking a current zone
        {
            var f = new TreasureArt.Form();
            for (var i = -1; i <= 1; i++)
                for (var side = -2; side <= 2; side++)
                {
                    var c = new Vector3(i * 4f, 0f, side * 2.15f);
                    foreach (var half in new[] { -1, 1 })
                    {
                        var p = c + new Vector3(half * 1.53f, 0, -1.23f);
                        f.Quad(p, c, c - Vector3.forward * 0.39f, p - Vector3.forward * 0.09f, Mint);
                    }
                }
            return Bake(f, "Current lines");
        }

        /// <summary>
        /// Outlines the hazard rectangle (half-width by depth) at sea level. Amber teeth every 2.8
        /// m point 1.52 inward from both long edges, and two warning signs stand on the −depth side
        /// at x ±(width − 1).
        /// </summary>
        Mesh Warning(Hazard hazard)
        {
            var f = new TreasureArt.Form();
            var width = hazard.HalfWidth;
            var depth = hazard.Depth;
            for (var f1 = -1; f1 <= 1; f1 += 2)
            {
                f.Taper(new(-width, 0, f1 * depth), new(width, 0, f1 * depth), 0.19f, 0.19f, Ruby); // boundary band at sea level
                f.Taper(new(f1 * width, 0, -depth), new(f1 * width, 0, depth), 0.19f, 0.19f, Ruby);
                for (var f2 = -width + 0.8f; f2 < width; f2 += 2.8f)
                    f.Fin(new(f2 - 0.7f, 0, f1 * depth), new(f2 + 0.7f, 0, f1 * depth),
                        new(f2, 0, f1 * (depth - 1.52f)),
                        Amber);
                var sign = new Vector3((width - 1) * f1, 3.5f, -depth);
                f.Fin(sign + new Vector3(0, 2.15f, 0.23f), sign + new Vector3(-1.83f, -1.04f, 0.23f),
                    sign + new Vector3(1.83f, -1.04f, 0.23f), Navy);
                f.Fin(sign + Vector3.up * 1.7f, sign + new Vector3(-1.4f, -0.8f, 0), sign + new Vector3(1.4f, -0.8f, 0),
                    Ruby);
                // Moves the exclamation bar and dot just in front of the sign triangles.
                sign.z -= 0.2f;
                f.Taper(sign, sign + Vector3.up * 1.04f, 0.12f, 0.21f, Cream);
                f.Oval(sign - Vector3.up * 0.38f, Vector3.one * 0.16f, Cream);
            }
            return Bake(f, "Danger boundary");
        }

        /// <summary>
        /// Most kinds return a dedicated mesh; the merchant stripe depends on which side of x = 0
        /// the hazard lies. Eruption and debris are built into `f` and named after the kind.
        /// </summary>
        Mesh Obstacle(Hazard hazard)
        {
            var f = new TreasureArt.Form();
            var width = hazard.HalfWidth;

            switch (hazard.Kind)
            {
                case HazardKind.Merchant:
                    return Merchant(width, hazard.P.X < 0 ? Ruby : Mint);
                case HazardKind.Kraken:
                    return StrikingArm(width);
                case HazardKind.Wreck:
                    return CapsizingHull(width);
                case HazardKind.Wave:
                    return TidalWall(width);
                case HazardKind.Lightning:
                    return Lightning(true);
                case HazardKind.Eruption:
                    // Twenty-three vents spread across 0.84 of the width, each a jet up to 9 ± 7
                    // with an ash puff and a bright side streak.
                    for (var k = 0; k < 23; k++)
                    {
                        var seed = new Vector3(width * 0.84f * Mathf.Sin(k * 2f), -2f, 3 * Mathf.Cos(k * 6f));
                        var mouth = seed + new Vector3(
                            Mathf.Sin(k), 9 + 7 * Mathf.Sin(k * 7), Mathf.Cos(k));
                        f.Taper(seed, mouth, 2, 0.25f, k % 2 == 0 ? Ember : Amber);
                        f.Oval(mouth + Vector3.up * 2, Vector3.one * 0.74f, Ash);
                        f.Taper(seed - Vector3.forward * 0.86f, mouth - Vector3.forward * 0.18f, 0.87f, 0.11f, k % 3 == 0 ? Cream : Paint(0xFF9821));
                    }
                    break;
                case HazardKind.Debris:
                    // Twelve flaming rocks across 0.8 of the width, each with a flame trail and an
                    // ember above.
                    for (var j = 0; j < 12; j++)
                    {
                        var a = new Vector3(
                            width * 0.8f * Mathf.Sin(j * 2), 1.4f * Mathf.Cos(j * 5), 3 * Mathf.Cos(j * 6));
                        f.Oval(a, new(1.7f, 2.2f, 1.5f), Ash);
                        f.Oval(a, new(1.85f, 0.41f, 1.66f), Amber);
                        f.Taper(a + new Vector3(-0.87f, 1.63f, -0.8f), a + new Vector3(0.14f, 0, -1.55f), 0.16f, 0.24f, Ember);
                        f.Taper(a + new Vector3(0.14f, 0, -1.55f), a + new Vector3(-0.4f, -1.62f, -1.03f), 0.24f, 0.06f, Amber);
                        f.Taper(a + Vector3.up * 1, a + Vector3.up * (7 + 2 * Mathf.Sin(j)), 1.35f, 0.1f, Ember);
                        f.Oval(a + Vector3.up * (9 + 3 * Mathf.Cos(j)), Vector3.one * 0.47f, Amber);
                    }
                    break;
            }
            return Bake(f, hazard.Kind.ToString());
        }

        /// <summary>
        /// Runs before `RenderCourse` updates `highlighted`, so its check sees the previous value
        /// and repaints passages on the same frame as the gates.
        /// </summary>
        void AnimateTrack(Race race, float time, int next, Vector2 observer)
        {
            for (var i = 0; i < chart.Passages.Length; i++)
            {
                var gate = race.Passages[i].Gate;
                chart.Passages[i].transform.position = At(race.Passages[i].Center(time));
                // An arch is drawn only while the passage reports itself marked from the
                // observer's position at this time.
                chart.Passages[i].enabled = race.Passages[i].MarkedFrom(observer, time);
                if (highlighted != next)
                    chart.Passages[i].sharedMaterial = gate == next ? active : gate < next ? passed : future;
            }
            for (var i = 0; i < chart.Currents.Length; i++)
            {
                var zone = race.Currents[i];
                var flow = zone.Flow(time);
                var marker = chart.Currents[i];
                // Marker size follows the zone; a radius of 18 gives scale 2.
                var scale = zone.Radius / 9f;
                // The offset cycles from −1 to 1.15 at the zone's base speed. With speed 2 at t =
                // 1, Repeat(2, 2.15) = 2 gives +1 × scale along the flow.
                var drift = Calm ? 0f : Mathf.Repeat(time * zone.Flow(0f).Length(), 2.15f) - 1f;
                // Held 0.48 above sea level and yawed to the current's direction at this moment.
                marker.position = At(zone.P, 0.48f) + At(Vector2.Normalize(flow)) * drift * scale;
                marker.rotation = Quaternion.Euler(0f, Course.Angle(flow) * Mathf.Rad2Deg, 0f);
                marker.localScale = new Vector3(scale, 1f, scale);
            }
            // Encounter i is drawn from hazard i, the same order `BuildSignals` used.
            for (var i = 0; i < chart.Events.Length; i++)
                chart.Events[i].Draw(race.Hazards[i], time, Calm);
        }

        void AnimateWeather(Race race, float time)
        {
            // Streaks are hidden when calm. Otherwise they are centred on the camera and turned to
            // the wind, and `_Breeze` carries the sea time and the wind speed.
            Show(chart.Wind, !Calm);
            if (!Calm)
            {
                var wind = race.Wind(time);
                chart.Wind.SetPositionAndRotation(viewpoint.position,
                    Quaternion.Euler(0f, Course.Angle(wind) * Mathf.Rad2Deg, 0f));
                weather.SetVector("_Breeze", new Vector4(1f, oceanTime, wind.Length(), 0f));
            }
            // Each monster bobs 1.4 m and rolls 3°. Yaw is −58° when z < 0; otherwise it is 55°
            // with a sign set by index parity.
            for (var i = 0; i < chart.Monsters.Count; i++)
            {
                var monster = chart.Monsters[i];
                var p = monster.position;
                p.y = Calm ? 0f : 1.4f * Mathf.Sin(time * 0.86f + i);
                monster.position = p;
                monster.rotation = Quaternion.Euler(0f, p.z < 0f ? -58 : 55 * (i % 2 == 1 ? 1 : -1),
                    Calm ? 0f : 3f * Mathf.Sin(time + i));
            }
            foreach (var eruption in chart.Volcanoes) eruption.Animate(race, time, Calm);
            var flash = 0f;
            // The track 4 sky flash repeats every 6 s, peaking at 0.76 at 0.22 s and gone after
            // ±0.435 s. At 0.44 s, SmoothStep gives about 0.49, times 0.76 ≈ 0.37.
            if (track == 4)
            {
                var cycle = Mathf.Repeat(time, 6f);
                flash = Calm ? 0f : 0.76f * Mathf.SmoothStep(1f, 0f, Mathf.Abs(cycle - 0.22f) * 2.3f);
                // Active lightning hazards can raise the flash up to 0.85. Nearness is 1 within 25
                // m and 0 beyond 105 m, and strength fades from phase 0.3 to the hazard's end.
                if (!Calm && !race.Arena)
                    foreach (var hazard in race.Hazards)
                    {
                        if (hazard.Kind != HazardKind.Lightning || !hazard.Active(time)) continue;
                        var near = 1f - Mathf.InverseLerp(25f, 105f, Vector3.Distance(viewpoint.position, At(hazard.P)));
                        var fade = Mathf.SmoothStep(1f, 0f, Mathf.InverseLerp(0.3f, hazard.End, hazard.Phase(time)));
                        flash = Mathf.Max(flash, near * fade * 0.85f);
                    }
                // Landscape bolts appear only while the flash exceeds 0.1.
                foreach (var bolt in chart.Flashes) Show(bolt, flash > 0.1f);
            }
            sky.SetFloat("_Flash", flash);
            water.SetFloat("_Flash", flash);
            // Off track 4 the flash is 0, so the sun is reset each frame to that track's base
            // intensity.
            sun.intensity = sunlight + flash * 0.68f;
        }

        /// <summary>
        /// Twenty-four spray blades spanning x −1…0.92, so scaling x by a hazard's half-width
        /// covers its span. Heights are 4 ± 3, alternating colour, each with a foam tip.
        /// </summary>
        Mesh Breakers()
        {
            var f = new TreasureArt.Form();
            for (var i = 0; i < 24; i++)
            {
                var foot = new Vector3(i / 12f - 1f, 0f, Mathf.Sin(i));
                var top = foot + new Vector3(0.04f * Mathf.Cos(i), 4f + 3f * Mathf.Sin(i * 7), -1f);
                f.Fin(foot, foot + Vector3.right * 0.09f, top, i % 2 == 0 ? Mint : Cream);
                f.Oval(top + Vector3.up, new(0.02f, 0.48f, 0.32f), Cream);
            }
            return Bake(f, "Impact spray");
        }

        // One tapering tentacle with a fin ridge and paired suckers.
        Mesh StrikingArm(float w)
        {
            var f = new TreasureArt.Form();
            var blade = Paint(0x9541CD);
            var keen = Paint(0xFF77AF);
            var trace = new Vector3[13];
            var stride = new float[13];
            for (var i = 0; i <= 12; i++)
            {
                var t = i / 12f;
                var r = stride[i] = 4.6f - 4.35f * t;
                var at = trace[i] = new Vector3(w * t * 2f, 2f * Mathf.Sin(t * 7f) + t * t * 3f, 0f);
                if (i == 12) continue;
                if (i % 2 == 1)
                    f.Fin(at + new Vector3(-r * 0.39f, r * 0.87f, 0f), at + new Vector3(r * 0.44f, r * 0.93f, 0f),
                        at + new Vector3(-r * 0.19f, r * 1.46f, 0f), keen);
                for (var side = -1; side <= 1; side += 2)
                {
                    var sucker = at + new Vector3(0f, 0.29f * r, side * r * 0.9f);
                    f.Oval(sucker, new(0.36f * r, 0.36f * r, 0.18f * r), Mint);
                    f.Oval(sucker + Vector3.forward * side * 0.12f * r, new(0.21f * r, 0.21f * r, 0.1f * r), Ash);
                }
            }
            f.Sweep(trace, stride, Vector3.up, blade, keen);
            return Bake(f, "Kraken");
        }

        // Breaking wave wall swept along the hazard's width.
        Mesh TidalWall(float w)
        {
            // Strips 2 m wide from −w to w, five quads each between the six profile steps. When w
            // is not a multiple of 2, the last strip reaches past w.
            var f = new TreasureArt.Form();
            var ul = Paint(0x0863AE);
            var uu = Paint(0x20C6DB);
            for (var u = -w; u < w; u += 2)
                for (var i = 0; i < 5; i++)
                    f.Quad(WaveProfile(u,i), WaveProfile(u,i+1), WaveProfile(u+2,i+1), WaveProfile(u+2,i), i==0||i==4 ? ul : i==1?Paint(0x168AC8) : uu);
            // Foam ovals, drips and droplets on the crest line at profile step 3.
            for (var u = -w; u < w; u += 2) // foam along the crest
            {
                var crest = WaveProfile(u, 3);
                f.Oval(crest, new(2.3f, 1.6f, 2.1f), Cream);
                f.Taper(crest, crest + new Vector3(0.45f, -3 + 2 * Mathf.Sin(u), -0.5f), 1, 0.08f, Mint);
                f.Oval(crest + new Vector3(0.6f, 2 + Mathf.Sin(u), 0.5f), Vector3.one * 0.52f, Cream);
            }
            return Bake(f, "Wave");
        }

        /// <summary>
        /// The crest height is 13 + 1.5 sin(0.41x) + cos 2x, between 10.5 and 15.5. At x = 0 it is
        /// 14, so steps 1–4 sit at y 5.74, 12.18, 14 and 10.22; step 5 and beyond fall to the
        /// default base.
        /// </summary>
        static Vector3 WaveProfile(float x, int step)
        {
            // Cross-section of the wave at x: trough in front, crest, back slope.
            var crest = 13 + 1.5f * Mathf.Sin(x * 0.41f) + Mathf.Cos(x * 2);
            return step switch
            {
                0 => new(x, -2, -3), 1 => new(x, crest * 0.41f, 0.6f),
                2 => new(x, crest * 0.87f, 0), 3 => new(x, crest, -3.5f),
                4 => new(x, crest * 0.73f, 3), _ => new(x, -2, 6),
            };
        }

        /// <summary>
        /// Hull oval of w × 4 × 4. Five strakes at angles j × 0.46 rad round the girth. `Strake`
        /// samples a = i/4 from −1 to 1, scaling by √(1 − a²) so it stays on the hull.
        /// </summary>
        Mesh CapsizingHull(float w)
        {
            var f = new TreasureArt.Form();
            f.Oval(Vector3.zero, new(w, 4f, 4f), Teak);
            for (var j = -2; j <= 2; j++) // straked planking in two tones around the rolled girth
            {
                Vector3 Strake(int i) { var a = i * 0.25f; return new(a * w, -4f * Mathf.Cos(j * 0.46f) *
                    Mathf.Sqrt(1 - a * a), 4 * Mathf.Sin(j * 0.46f) * Mathf.Sqrt(1 - a * a)); }
                for (var i = -4; i < 4; i++)
                    f.Taper(Strake(i), Strake(i + 1), j == 0 ? 0.33f : 0.15f, j == 0 ? 0.33f : 0.15f, j == 0 ? Paint(0xD89051) : Paint(0x562932));
            }
            // Ribs at u = i·w/7 for |i| ≤ 6, so u²/w² ≤ 36/49 and the square root stays real.
            // Every rib that is not a multiple of 3 also gets a crossbar.
            for (var i = -6; i <= 6; i++) // ribs just above the keel
            {
                var u = i * w / 7f;
                var down = -3.75f * Mathf.Sqrt(1 - u * u / (w * w));
                f.Taper(new(u, 0, down), new(u, 5 + 2 * Mathf.Sin(i), down - 0.6f), 0.59f, 0.23f, Paint(0xD89051));
                // portholes
                f.Oval(new(u, 1, down), new(0.73f, 0.73f, 0.48f), Brass);
                f.Oval(new(u, 1, down - 0.24f), new(0.51f, 0.51f, 0.35f), Navy);
                if (i % 3 != 0) f.Taper(
                    new(u - w * 0.066f, 2.42f, down - 0.42f),
                    new(u + w * 0.066f, 2.83f, down - 0.47f), 0.29f, 0.21f, Teak);
            }
            // Masts at ±0.42w, 17 tall on the right and 11 on the left. Each has a yard, pennant,
            // stay and four sail strips.
            for (var side = -1; side <= 1; side += 2)
            {
                var x = w * 0.42f * side;
                var height = 14 + 3 * side;
                f.Taper(new(x, 2, 0), new(x, height, 0), 0.63f, 0.32f, Teak);
                f.Taper(new(x - 4, height - 2, 0), new(x + 4, height - 2, 0), 0.34f, 0.3f, Navy);
                f.Fin(new(x, height, 0), new(x, height - 1.41f, 0), new(x - 3.5f, height - 0.34f, 0.24f), Ruby);
                f.Taper(new(x, height - 1, 0), new(x - side * 4, 2, -2), 0.09f, 0.09f, Navy);
                for (var j = -2; j < 2; j++)
                {
                    f.Fin(new(x + j * 2, height - 2, 0), new(x + j * 2 + 2, height - 2, 0), new(x + j * 2, height - 6 + 2 * Mathf.Sin(j * 4), -1),
                        side > 0 ? Ruby : Cream);
                }
            }
            return Bake(f, "Wreck");
        }

        /// <summary>
        /// A half-sunk hull at each side just outside the passage, half-width + 2, with five ribs
        /// at z −6, −3, 0, 3, 6.
        /// </summary>
        Mesh BrokenRibs(Passage fork)
        {
            var f = new TreasureArt.Form();
            for (var side = -1; side <= 1; side += 2)
            {
                var x = side * (fork.HalfWidth + 2);
                f.Oval(new Vector3(x, 0, 0), new Vector3(3, 3, 9), Teak);
                for (var k = -6; k <= 6; k += 3)
                {
                    f.Taper(new(x, 1, k), new(x + side * 2, 8 + 3 * Mathf.Cos(k), k), 0.8f, 0.36f, Paint(0xD89051));
                }
            }
            return Bake(f, "Drifting ribs");
        }

        /// <summary>
        /// Layered hull with an aft deckhouse and six lit windows, bowsprit, portholes, two masts
        /// and barrels; `docked` changes only the mesh name.
        /// </summary>
        Mesh Merchant(float w, Color stripe, bool docked = false)
        {
            var f = new TreasureArt.Form();
            f.Oval(new(0, 1, 0), new(w, 4, 4.5f), Teak);
            f.Oval(new(0, 2.8f, 0), new(w, 1.5f, 4.3f), Navy);
            f.Oval(new(0, 3.6f, 0), new(w, 1, 4.1f), Brass);
            f.Taper(new(-w * 0.77f, 3, 0), new(-w * 0.77f, 6.5f, 0), 2.54f, 2.95f, Teak);
            f.Taper(new(-w * 0.77f, 6.4f, 0), new(-w * 0.77f, 6.9f, 0), 3.19f, 3.19f, Navy);
            for (var side = -1; side <= 1; side += 2)
            {
                for (var index = -1; index <= 1; index++)
                {
                    var dome = new Vector3(-w * 0.77f + index * 1.32f, 5.42f, side * (2.52f - 0.45f * Mathf.Abs(index)));
                    f.Oval(dome, new(0.61f, 0.85f, 0.41f), Navy);
                    f.Oval(dome + Vector3.forward * (side * 0.18f), new(0.45f, 0.62f, 0.33f), Amber);
                }
                f.Taper(new(w - 3, 3, side * 1.91f), new(w + 2, 6, 0), 0.22f, 0.16f, Brass);
            }
            f.Taper(new(w - 4, 3, 0), new(w + 3, 7, 0), 0.54f, 0.22f, Teak);
            for (var side = -1; side <= 1; side += 2)
            {
                // portholes along each flank
                for (var i = -4; i <= 4; i++)
                {
                    var x = i * w * 0.19f;
                    // Porthole x reaches at most 0.76w, so the root stays real. z follows the hull
                    // ellipse of half-width 4.3.
                    var port = new Vector3(x, 2, side * 4.3f * Mathf.Sqrt(1 - x * x / (w * w)));
                    f.Oval(port, Vector3.one * 0.5f, Brass);
                    f.Oval(port + Vector3.forward * (side * 0.24f), Vector3.one * 0.36f, Navy);
                }
                // one mast fore and one aft, each with a pennant, a yard and a
                // striped sail
                var mast = side * w * 0.42f;
                // The fore mast, at positive x, gets its yard at 20 and the aft one at 16. Each
                // sail is six strips, bellied 2 m out at y 12 and ending at 8.
                var yard = 18f + side * 2;
                f.Taper(new(mast, 3, 0), new(mast, yard + 2, 0), 0.43f, 0.26f, Teak);
                f.Fin(new(mast, yard + 2, 0), new(mast, yard, 0), new(mast - 5, yard + 1, -0.7f), Ruby);
                f.Taper(new(mast - 4, yard, 0), new(mast + 4, yard, 0), 0.21f, 0.21f, Navy);
                for (var i = -3; i < 3; i++)
                {
                    var offset = mast + i * 1.25f;
                    var mint = i % 2 == 0 ? Cream : stripe;
                    f.Quad( new(offset, yard, 0), new(offset + 1.25f, yard, 0),
                            new(offset + 2.25f, 12, -2), new(offset + 1, 12, -2), mint);
                    f.Quad( new(offset + 1, 12, -2), new(offset + 2.25f, 12, -2),
                            new(offset + 1.25f, 8, 0), new(offset, 8, 0), mint);
                }
                f.Taper(new(mast - 3.75f, 8, 0), new(mast + 3.75f, 8, 0), 0.15f, 0.15f, Navy);
                f.Taper(new(mast - 3.75f, 8.16f, -0.08f), new(mast + 3.75f, 8.16f, -0.08f), 0.09f, 0.09f, Brass);
                f.Taper(new(mast, yard, 0), new(side * w, 4, 0), 0.09f, 0.09f, Navy);
            }
            // Seven barrels at 2.4 m spacing across the deck, each with two dark hoops and a brass
            // band.
            for (var index = -3; index <= 3; index++)
            {
                var stone = new Vector3(index * 2.4f, 4, 1);
                f.Taper(stone, stone + Vector3.up * 2.6f, 1.22f, 1.05f, Teak);
                f.Taper(stone + Vector3.up * 0.46f, stone + Vector3.up * 0.73f, 1.24f, 1.24f, Navy);
                f.Taper(stone + Vector3.up * 1.59f, stone + Vector3.up * 2, 1.22f, 1.22f, Navy);
                f.Taper(stone + Vector3.up * 1.7f, stone + Vector3.up * 1.94f, 1.24f, 1.24f, Brass);
            }
            return Bake(f, docked ? "Moored merchant" : "Merchant");
        }

        // Shop front shared by the cottages and the trading post: stucco
        // wall, striped awning, teal doorway, counter and two windows.
        static void Shopfront(TreasureArt.Form f, Vector3 origin, float yaw)
        {
            var heading = Quaternion.Euler(0f, yaw, 0f);
            Vector3 P(float x, float y, float z) => origin + heading * new Vector3(x, y, z);
            void Panel(float x, float y, float w, float j, float depth, Color k) => f.Quad(
                P(x - w / 2, y, depth), P(x - w / 2, y + j, depth),
                P(x + w / 2, y + j, depth), P(x + w / 2, y, depth), k);
            var rust = Paint(0x502738);
            var cream = Paint(0xFFD38A);
            Panel(0, 0, 8, 5, 0, rust); // stucco body
            // Seven awning stripes from y 0.39 to 4.05; every third one, from course 1, is darker.
            for (var course = 0; course < 7; course++) // awning stripes
                Panel(0, 0.39f + course * 0.61f, 7.7f, 0.56f, -0.03f,
                    course % 3 == 1 ? Paint(0xE19B5B) : cream);
            Panel(0, 0, 1.96f, 3.68f, -0.09f, rust); // recessed doorway
            for (var t = -1; t <= 1; t++) Panel(t * 0.51f, 0.08f, 0.47f, 3.33f, -0.14f,
                t == 0 ? Paint(0x207579) : Paint(0x259592)); // teal door panels
            f.Taper(P(-0.73f, 0.67f, -0.2f),            // counter slab
                P(0.73f, 2.8f, -0.2f), 0.1f, 0.1f, rust);
            f.Oval(P(0.48f, 1.66f, -0.28f), Vector3.one * 0.15f, Brass); // brass knob
            for (var side = -1; side <= 1; side += 2)
            {
                var wall = 2.35f * side;
                f.Taper(P(side * 3.86f, 0, 0), P(side * 3.86f, 5, 0), 0.27f, 0.27f, rust); // corner posts
                Panel(wall, 1.1f, 2.23f, 2.54f, -0.1f, rust);  // window frame
                Panel(wall, 1.3f, 1.85f, 2.15f, -0.13f, Navy); // window fill
                for (var t = -1; t <= 1; t += 2) // window panes
                {
                    Panel(wall + t * 0.41f, 1.52f, 0.66f, 0.68f, -0.15f, Amber);
                    Panel(wall + t * 0.41f, 2.37f, 0.66f, 0.78f, -0.15f, Cream);
                }
                f.Taper(P(wall - 1.2f, 1.13f, -0.18f), P(wall + 1.2f, 1.13f, -0.18f), 0.17f, 0.17f, Teak);
                Panel(wall, 0.97f, 2.35f, 0.28f, -0.085f, Paint(0x965037));
                Panel(wall + 0.35f * side, 0.55f, 0.87f, 0.14f, -0.06f, Paint(0xCD8449));
                Panel(wall - 0.36f * side, 3.87f, 0.58f, 0.11f, -0.06f, Paint(0xDA8D4D));
            }
            Panel(0, 4.16f, 8f, 0.6f, -0.12f, Paint(0x945338)); // signboard trim bar
            f.Taper(P(-4, 4.78f, 0), P(4, 4.78f, 0), 0.3f, 0.3f, rust); // signboard awning pole
        }

        // Two-sided cottage: a shop front on each side under a tiled hip roof.
        Mesh HarbourCottage()
        {
            var f = new TreasureArt.Form();
            var blue = Paint(0x492333);
            for (var side = -1; side <= 1; side += 2)
            {
                Shopfront(f, new Vector3(0, 0, side * 3.2f), side < 0 ? 0 : 180);
                f.Fin(new(-4, 4.77f, side * 3.2f), new(4, 4.77f, side * 3.2f), new(0, 8.23f, side * 3.2f), Teak);
                f.Oval(new(0, 6, 3.31f * side), new(0.78f, 0.78f, 0.21f), blue);
                f.Oval(new(0, 6, 3.47f * side), new(0.53f, 0.53f, 0.14f), Brass);
                f.Quad(new(4 * side, 0, -3.2f), new(4 * side, 5, -3.2f), new(4 * side, 5, 3.2f), new(4 * side, 0, 3.2f), Teak);
                for (var s = -1; s <= 1; s++)
                    f.Taper(new(4 * side, 0, s * 2.9f), new(4 * side, 5, s * 2.9f), 0.2f, 0.2f, blue);
                // Each hip side drops 0.83 per metre from the ridge at 8.4: row 5 sits at x ±5, y
                // 4.25. Each row has eight tiles, and the tile colour shifts by (stride + 3t) % 4.
                Vector3 Roof(float row, float z) => new(side * row, 8.4f - row * 0.83f, z);
                f.Quad(Roof(0, -4), Roof(5, -4), Roof(5, 4), Roof(0, 4), blue);
                for (var t = 0; t < 5; t++)
                {
                    var rise = Vector3.up * 0.17f;
                    for (var stride = -4; stride < 4; stride++)
                    {
                        var coping = (stride + t * 3) % 4 == 0 ? Paint(0xF57943) : Paint(0xCC402E);
                        f.Quad(Roof(t, stride), Roof(t, stride + 0.97f),
                            Roof(t + 1, stride + 0.97f) + rise, Roof(t + 1, stride) + rise, coping);
                    }
                    f.Quad(Roof(t + 1, -4), Roof(t + 1, 4), Roof(t + 1, 4) + rise, Roof(t + 1, -4) + rise, Paint(0x822F2E));
                }
                for (var end = -1; end <= 1; end += 2)
                    f.Taper(Roof(0, 4 * end), Roof(5, 4 * end), 0.21f, 0.21f, blue);
            }
            f.Taper(new(0, 8.52f, -4.2f), new(0, 8.52f, 4.2f), 0.3f, 0.3f, Paint(0xFFAB46));
            f.Taper(new(0, 0, 0), new(0, 0.93f, 0), 5.5f, 5.3f, Teak);
            return Bake(f, "Tiled harbour cottage");
        }

        // Market pier: a plank deck with three stalls and a pennant mast.
        Mesh TradingPost()
        {
            var f = new TreasureArt.Form();
            for (var z = -14; z <= 14; z++)
                f.Taper(new(-6, 2, z), new(9, 2, z), 0.59f, 0.59f, z % 3 == 0 ? Paint(0xB85F32) : Teak);
            for (var z = -14; z <= 14; z += 4)
                f.Taper(new(-6, -2, z), new(-6, 4, z), 0.55f, 0.55f, Navy);
            for (var z = -10; z <= 10; z += 10)
            {
                Shopfront(f, new(1, 2.6f, z), 90);
                f.Quad(new(1, 7.3f, z - 4), new(1, 7.3f, z + 4), new(1, 12, z + 4), new(1, 12, z - 4), Teak);
                for (var side = -1; side <= 1; side += 2)
                {
                    var street = z + 4 * side;
                    f.Taper(new(-3, 8.7f, street), new(1, 7.3f, street), 0.24f, 0.24f, Navy);
                    f.Taper(new(1, 2.6f, street), new(1, 12, street), 0.25f, 0.25f, Teak);
                    f.Quad(new(1, 2.6f, street), new(1, 11.96f, street), new(5.9f, 8.9f, street), new(5.9f, 2.6f, street), Paint(0xAE582C));
                    f.Fin(new(1, 11.94f, street), new(1, 8.85f, street), new(-4, 8.85f, street), Teak);
                }
                f.Taper(new(1, 7.5f, z - 4), new(1, 7.5f, z + 4), 0.24f, 0.24f, Navy);
                f.Taper(new(0.75f, 8.3f, z - 3), new(0.75f, 8.3f, z + 3), 0.24f, 0.24f, z == 0 ? Ruby : Brass);
                f.Taper(new(-3, 8.7f, z - 4), new(-3, 8.7f, z + 4), 0.23f, 0.23f, Navy);
                for (var stride = -4; stride < 4; stride++) // striped valance
                    f.Fin(new(-4, 9, z + stride), new(-4, 9, z + stride + 1), new(-4, 8, z + stride + 0.5f),stride % 2 == 0 ? Cream : z == 0 ? Ruby : Mint);
                for (var side = -1; side <= 1; side += 2) // striped stall roof
                {
                    f.Taper(new(-3, 2, z + side * 4), new(-3, 9, z + side * 4), 0.25f, 0.25f, Teak);
                    for (var stride = -4; stride < 4; stride++)
                        f.Quad(new(1, 12, z + stride), new(1, 12, z + stride + 1),
                            new(1 + 5 * side, 9, z + stride + 1), new(1 + 5 * side, 9, z + stride),
                            stride % 2 == 0 ? Cream : z == 0 ? Ruby : Mint);
                }
                var censer = new Vector3(-2.45f, 2.56f, z + (z < 0 ? 2.5f : -2.5f));
                f.Taper(censer, censer + Vector3.up * 1.95f, 0.87f, 0.82f, Teak); // barrel
                f.Taper(censer + Vector3.up * 1.47f, censer + Vector3.up * 1.71f, 0.93f, 0.93f, Brass);
            }
            f.Taper(new(-4, 2, 0), new(-4, 21, 0), 0.46f, 0.32f, Navy); // pennant mast
            for (var t = 0; t < 3; t++)
                f.Fin(new(-4, 21 - 3 * t, 0), new(-4, 18 - 3 * t, 0),
                    new(-5, 19 - 3 * t, 7),t == 1 ? Amber : Ruby);
            return Bake(f, "Harbour stalls");
        }

        /// <summary>
        /// Set by the caller. While true, most motion is removed or damped: bobbing, spray, wind,
        /// cinders and flashes.
        /// </summary>
        public bool Calm { get; set; }

        // Sea grid: 251 x 251 vertices 2 m apart, kept centred on the camera.
        const int oceanSize = 2, oceanGrid = 251;
        /// <summary>
        /// (251 − 1) × 0.5 × 2 = 250, so the grid spans −250…250 around its centre.
        /// </summary>
        const float oceanRange = (oceanGrid - 1) * 0.5f * oceanSize;

        /// Height of the sea at a grid vertex.
        static float VertexHeight(float x, float z) => swell *
            (0.12f * Mathf.Sin(x * 0.28f + z * 0.58f - oceanTime * 1.4f) +
             0.07f * Mathf.Sin(x * 0.73f - z * 0.34f - oceanTime * 1.7f));
        /// Sea height anywhere, interpolated over the same triangles as the grid.
        public static float Surface(float x, float z)
        {
            // Cells are 2 m, and the grid vertices land on even coordinates because the offset 250
            // and every grid move are multiples of 2. `u + w <= 1` picks the same diagonal as the
            // triangles in `Ocean`. For x = 3.2, z = 1.4: u = 0.6 and w = 0.7, so the upper
            // triangle is used with weights 0.3, 0.3 and 0.4.
            var x0 = Mathf.Floor(x * 0.5f) * 2f;
            var z0 = Mathf.Floor(z * 0.5f) * 2f;
            var u = (x - x0) * 0.5f;
            var w = (z - z0) * 0.5f;
            return u + w <= 1
                ? VertexHeight(x0, z0) * (1 - u - w) + VertexHeight(x0 + 2, z0) * u + VertexHeight(x0, z0 + 2) * w
                : VertexHeight(x0 + 2, z0 + 2) * (u + w - 1) + VertexHeight(x0 + 2, z0) * (1 - w) + VertexHeight(x0, z0 + 2) * (1 - u);
        }

        /// <summary>
        /// Must run before `RenderCourse`. The far plane of 400 stays inside the 500 m sea. The
        /// ambient values set here are replaced by `Climate` during the `SelectTrack` call below.
        /// </summary>
        public void Build(Camera camera, Race race)
        {
            viewpoint = camera.transform;
            camera.clearFlags = CameraClearFlags.Skybox;
            camera.farClipPlane = 400f;
            RenderSettings.skybox = sky = Paint(skyShader);
            RenderSettings.ambientMode = AmbientMode.Trilight;
            RenderSettings.ambientSkyColor = new Color(0.78f, 0.87f, 1f);
            RenderSettings.ambientEquatorColor = new Color(0.59f, 0.74f, 0.82f);
            RenderSettings.ambientGroundColor = new Color(0.46f, 0.46f, 0.51f);
            RenderSettings.fog = true;
            RenderSettings.fogMode = FogMode.Linear;
            sun = Child("Afternoon sun").gameObject.AddComponent<Light>();
            sun.type = LightType.Directional;
            sun.transform.rotation = Quaternion.Euler(48f, 53f, 0f);
            sun.color = new Color(1f, 0.95f, 0.85f);
            sun.intensity = 1.22f;
            sun.shadows = LightShadows.Soft;
            sun.shadowStrength = 0.72f;
            RenderSettings.sun = sun;
            active = Paint(propsShader);
            // Only the active material's signal colour has reduced alpha; the other two use the
            // default alpha of 1.
            active.SetColor("_Signal", new Color(1f, 0.73f, 0.04f, 0.16f));
            future = Paint(propsShader);
            future.SetColor("_Signal", new Color(0.07f, 0.83f, 0.94f));
            passed = Paint(propsShader);
            passed.SetColor("_Signal", new Color(0.18f, 0.33f, 0.41f));
            weather = Paint(propsShader);
            ocean = Display(Ocean(), water = Paint(oceanShader), "Trade winds").transform;
            sceneryRoot = courseMarkers = Child("Race buoys and gates");
            bumpers = new Transform[race.Reefs.Length];
            gates = new MeshRenderer[race.Gates.Length];
            // All gates except the last share one bunting mesh; the last gets its own chequered
            // mesh.
            var gate = Gate(false);
            for (var i = 0; i < gates.Length; i++)
            {
                var finish = i == gates.Length - 1;
                gates[i] = Display(finish ? Gate(true) : gate, future, finish ? "Finish" : $"Gate {i + 1}");
            }
            var buoy = Buoy();
            for (var i = 0; i < bumpers.Length; i++)
                bumpers[i] = Display(buoy, future, $"Bumper {i + 1}").transform;
            arrows = Display(Markers(), active, "Current gate").transform;
            sceneryRoot = null;
            // `SelectTrack` fills `chart.Shores`, so `BindShores` has to follow it.
            SelectTrack(race);
            BindShores();
        }

        void BindShores()
        {
            // Surplus shore entries beyond the 32 slots are dropped; the shader receives the count
            // actually copied.
            var count = Mathf.Min(shoreData.Length, chart.Shores.Count);
            chart.Shores.CopyTo(0, shoreData, 0, count);
            water.SetVectorArray("_ShoreData", shoreData);
            water.SetFloat("_ShoreCount", count);
            for (var i = 0; i < 4; i++)
                water.SetColor("_Fleet" + i, Fleet.Tint(i).linear);
        }

        static readonly int Waterlines = Shader.PropertyToID("_Waterlines");
        static readonly int BowWaves = Shader.PropertyToID("_BowWaves");

        /// <summary>
        /// Loops over four ship slots, so `race.Ships` and `poses` need at least four entries.
        /// Ships that are out, sunk, non-contestants or airborne above 0.2 get a zero entry and no
        /// bow wave.
        /// </summary>
        void HullWash(Race race, MotionPose[] poses)
        {
            var bowWave = Vector4.zero;
            for (var i = 0; i < waterlines.Length; i++)
            {
                var ship = race.Ships[i];
                var pose = poses[i];
                if (!race.Contestant(i) || ship.Out || ship.Sunk > 0 || pose.Altitude > 0.2f)
                    waterlines[i] = Vector4.zero;
                else
                {
                    waterlines[i] = new(pose.Hull.X, pose.Hull.Y,
                        Mathf.Sin(pose.Heading), Mathf.Cos(pose.Heading));
                    // Bow wave component i is |speed| / 18 clamped: a speed of 9 gives 0.5, and 18
                    // or more gives 1.
                    bowWave[i] = Mathf.Clamp01(Mathf.Abs(ship.Speed) / 18f);
                }
            }
            water.SetVectorArray(Waterlines, waterlines);
            water.SetVector(BowWaves, bowWave);
        }

        public void RenderCourse(float time, int nextGate, Race race, int observer, MotionPose[] poses)
        {
            // A track change rebuilds or reactivates that chart's scenery and resends its shore
            // data.
            if (track != race.Track)
            {
                SelectTrack(race);
                BindShores();
            }
            HullWash(race, poses);

            // Uses `Time.time`, not the `time` argument, for the shader clock and `Surface`.
            oceanTime = Time.time;
            // Track 4 swells 2.6×, and calm scales everything by 0.43: a calm track 4 gives 1.118.
            swell = (track == 4 ? 2.6f : 1f) * (Calm ? 0.43f : 1f);
            water.SetFloat("_Swell", swell);
            water.SetFloat("_SeaTime", oceanTime);
            water.SetFloat("_Calm", Calm ? 1f : 0f);
            sky.SetFloat("_Calm", Calm ? 1f : 0f);

            // Grid rides the camera in whole spacings so sampling stays fixed in world space.
            var at = viewpoint.position;
            ocean.position = new(Mathf.Round(at.x / oceanSize) * oceanSize, 0,
                Mathf.Round(at.z / oceanSize) * oceanSize);
            AnimateWeather(race, time);
            Show(courseMarkers, !race.Arena);
            // The chart root's active flag equal to `race.Land` means it is out of step with the
            // mode. It is flipped, and the shore list is rewritten only on that change.
            if (chart.Root.gameObject.activeSelf == race.Land)
            {
                Show(chart.Root, !race.Land);
                if (race.Battle)
                    water.SetFloat("_ShoreCount", 0f);
                else if (race.Heist)
                {
                    // Treasure mode swaps in four cache circles of radius 14, with w holding the
                    // cache index.
                    for (var i = 0; i < 4; i++)
                        shoreData[i] = new(Race.Caches[i].X, Race.Caches[i].Y, 14f, i);
                    water.SetVectorArray("_ShoreData", shoreData);
                    water.SetFloat("_ShoreCount", 4);
                }
                else BindShores();
            }
            Show(chart.Signals, !race.Arena);

            if (race.Arena)
            {
                // `highlighted` is reset so that gate materials and arrows are repainted when the
                // race leaves the arena.
                DrawArena(race, time);
                highlighted = -2;
                return;
            }

            HideArena();
            // `AnimateTrack` reads the old `highlighted`; it must run before the update below.
            AnimateTrack(race, time, nextGate, race.Ships[observer].P);
            if (highlighted != nextGate)
            {
                highlighted = nextGate;
                for (var i = 0; i < gates.Length; i++)
                {
                    gates[i].sharedMaterial = i < nextGate ? passed : (i == nextGate ? active : future);
                }
                // After each repaint the arrows are active only when `nextGate` indexes a real
                // gate, which is what the lookup below depends on.
                arrows.gameObject.SetActive(nextGate >= 0 && nextGate < gates.Length);
            }
            // The next-gate marker bobs unless the scene is calm.
            if (arrows.gameObject.activeSelf)
                arrows.position = gates[nextGate].transform.position +
                    Vector3.up * (Calm ? 0f : 0.4f * Mathf.Sin(time * 3f));
            // Bumpers ride the sea height from `Surface`, with a roll of up to 4° phase-shifted
            // per buoy.
            for (var i = 0; i < bumpers.Length; i++)
            {
                var buoy = race.Buoy(i, time);
                var sea = Surface(buoy.X, buoy.Y);
                bumpers[i].position = new Vector3(buoy.X, sea, buoy.Y);
                bumpers[i].rotation = Quaternion.Euler(0f, 0f,
                    Calm ? 0f : 4f * Mathf.Sin(time * 2f + i));
            }
        }

        /// <summary>
        /// Parents the new node under `sceneryRoot` when set, or under this component otherwise,
        /// keeping local values.
        /// </summary>
        Transform Child(string label)
        {
            var node = new GameObject(label).transform;
            node.SetParent(sceneryRoot ? sceneryRoot : transform, false);
            return node;
        }

        /// <summary>
        /// Each material is recorded in `owned` so that `OnDestroy` frees it.
        /// </summary>
        Material Paint(Shader shader)
        {
            var material = new Material(shader);
            owned.Add(material);
            return material;
        }

        /// <summary>
        /// The mesh is assigned as `sharedMesh`, so instances of one mesh share its data. Shadow
        /// casting is turned off on every scenery renderer.
        /// </summary>
        MeshRenderer Display(Mesh mesh, Material material, string label)
        {
            var node = Child(label).gameObject;
            node.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = node.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            return renderer;
        }

        void OnDestroy() { foreach (var owned_ in owned) Destroy(owned_); }

        /// <summary>
        /// 251² = 63,001 vertices, under the 65,535 limit of 16-bit indices. The mesh uses 250² × 6
        /// = 375,000 indices.
        /// </summary>
        Mesh Ocean()
        {
            // Flat grid; the shader moves the vertices.
            var vertex = new Vector3[oceanGrid * oceanGrid];
            var index = new int[(oceanGrid - 1) * (oceanGrid - 1) * 6];
            var cell = 0;
            for (var z = 0; z < oceanGrid; z++)
                for (var x = 0; x < oceanGrid; x++)
                {
                    var at = z * oceanGrid + x;
                    vertex[at] = new Vector3(x * oceanSize - oceanRange, 0, z * oceanSize - oceanRange);
                    // Each vertex after the first row and column closes the cell behind it with
                    // two triangles. They are split along the diagonal from (x, z−1) to (x−1, z),
                    // which `Surface` reproduces.
                    if (x == 0 || z == 0) continue;
                    index[cell++] = at;
                    index[cell++] = at - oceanGrid;
                    index[cell++] = at - 1;
                    index[cell++] = at - 1;
                    index[cell++] = at - oceanGrid;
                    index[cell++] = at - oceanGrid - 1;
                }
            var mesh = new Mesh { name = "Sea grid", vertices = vertex, triangles = index };
            // Bounds cover the whole flat grid so frustum culling never drops it.
            mesh.bounds = new(Vector3.zero, new Vector3(oceanRange * 2, 1, oceanRange * 2));
            // The grid is recorded in `owned` like every other generated mesh.
            owned.Add(mesh);
            return mesh;
        }

        /// <summary>
        /// Pushes an island outward when neighbouring gates swing toward its side. With side = 1,
        /// gate x 10, previous gate 40 and next 0, bulge = max(0, 30, −10) = 30, so the island
        /// stands at 10 + 86 + 7.8 = 103.8.
        /// </summary>
        void Island(Mesh shore, int index, int side, Race race)
        {
            var gate = race.Gates[index];
            var ahead = index == 0 ? 0f : race.Gates[index - 1].X;
            var behind = index == gates.Length - 1 ? gate.X : race.Gates[index + 1].X;
            var bulge = Mathf.Max(new[] { 0f, side * (ahead - gate.X), side * (behind - gate.X) });
            var at = new Vector3(gate.X + side * (86f + bulge * 0.26f), 0f, gate.Y);
            Cay(shore, at, index * 2 + (side > 0 ? 1 : 0), side);
        }

        // Sandbar island with rocks, a landmark or cottage, palms and one
        // shared contact shadow.
        void Cay(Mesh shore, Vector3 origin, int seed, int side)
        {
            var slab = Display(shore, future, "Cay").transform;
            slab.position = origin;
            chart.Shores.Add(new(origin.x, origin.z, 19.7f, seed * 83 * Mathf.Deg2Rad));
            slab.rotation = Quaternion.Euler(0, seed * 83, 0);
            Landmark(rock, origin + new Vector3(19f * side, -5f, -7f), 24 + seed % 4 * 6, seed * 54);
            Landmark(rock, origin + new Vector3(10f * side, -4f, 13f), 20f, 44 + seed * 23);
            // seed % 5 chooses the centrepiece: 0 gives the skull, 2 the arch, and anything else a
            // cottage. Seed 20 gives a skull, 21 a cottage, 22 an arch.
            var focal = (seed % 5) switch { 0 => skull, 2 => arch, _ => hut };
            var anchor = origin + new Vector3(3f * side, 2.4f, 1f);
            if (focal == hut)
            {
                if (!cottage) cottage = HarbourCottage(); // one cottage mesh shared by every cay
                // Cottage yaw is side × (54 + 8 × (seed % 4)) and scale is 1 + 0.06 × (seed % 3).
                Set(cottage, anchor, side * (54 + seed % 4 * 8), 1 + 0.06f * (seed % 3));
            }
            else Landmark(focal, anchor, 17f, 155 + side * 28);
            Landmark(tallPalm, origin + new Vector3(-5f * side, 2.6f, 7f), 15f, seed * 77);
            Landmark(palm, origin + new Vector3(-10f * side, 2.0f, -4f), 10f, seed * 13);
            Landmark(tallPalm, origin + new Vector3(2f * side, 2.0f, -11f), 12f, seed * 41);
            Landmark(palm, origin + new Vector3(-8f * side, 2.0f, 6f), 8f, seed * 23);
            Landmark(palm, origin + new Vector3(4f * side, 2.0f, -10f), 9f, seed * 37);
            Landmark(rock, origin + new Vector3(-12f * side, 0.9f, -8f), 5f, seed * 117);
            Landmark(rock, origin + new Vector3(-12f * side, 0.5f, -11f), 3f, seed * 31);
            // Shadows under the small rocks and the palms, mirrored per side.
            if (shoreShade == null)
            {
                var shade = new TreasureArt.Form();
                var ink = Paint(0x625452);
                shade.Oval(new Vector3(-12f, 0.79f, -8f), new Vector3(2.29f, 0.96f, 1.79f), ink);
                shade.Oval(new Vector3(-12f, 0.48f, -11f), new Vector3(1.46f, 0.82f, 1.12f), ink);
                foreach (var lean in new[] { new Vector3(-5f, 3.0f, 7f), new Vector3(-10f, 2.72f, -4f),
                    new Vector3(2f, 2.68f, -11f), new Vector3(-8f, 2.85f, 6f), new Vector3(4f, 2.75f, -10f) })
                    shade.Oval(lean, new Vector3(1.75f, 0.12f, 1.22f), Paint(0x538332));
                shoreShade = Bake(shade, "Island contact shade");
            }
            Set(shoreShade, origin).localScale = new Vector3(side, 1, 1);
        }

        /// <summary>
        /// Colliders are disabled. The prefab is scaled so that its largest rendered dimension
        /// equals `size`: bounds 12 with size 24 gives factor 2. The bounds are then re-read after
        /// scaling, so the bottom sits at `basePoint.y` with the centre over `basePoint`.
        /// </summary>
        void Landmark(GameObject prefab, Vector3 basePoint, float size, float yaw)
        {
            if (!prefab) return; // prop not assigned
            var instance = Instantiate(prefab, basePoint, Quaternion.Euler(0, yaw, 0), sceneryRoot);
            foreach (var collision in instance.GetComponentsInChildren<Collider>())
                collision.enabled = false;
            var visual = instance.GetComponent<MeshRenderer>();
            var bounds = visual.bounds; // Scale around the model's rendered centre, then root its lowest point at the cay
            var factor = size / Mathf.Max(0.01f, bounds.size.x, bounds.size.y, bounds.size.z);
            instance.transform.localScale *= factor;
            instance.transform.position += basePoint - visual.bounds.center + Vector3.up * visual.bounds.extents.y; // grounded at its actual silhouette base
        }

        /// <summary>
        /// The coast wobbles by roughly ±6% through sin 5a and cos 9a over 32 points. Each shelf
        /// joins two rings; the last one closes at the centre.
        /// </summary>
        Mesh Beach()
        {
            // Round island shelved from wet sand up to a grassy top.
            Vector3 Coast(int k, float r, float y)
            {
                var a = k * 2 * MathF.PI / 32f;
                r *= 0.97f + 0.041f * Mathf.Sin(5 * a) + 0.02f * Mathf.Cos(9 * a);
                return new Vector3(Mathf.Sin(a) * r, y, Mathf.Cos(a) * r);
            }
            var f = new Facets();
            void Shelf(float r, float y, float r2, float y2, int colour)
            {
                var c = Paint(colour);
                for (var k = 0; k < 32; k++)
                    f.Quad(Coast(k, r, y), Coast(k + 1, r, y),
                        Coast(k + 1, r2, y2), Coast(k, r2, y2), c);
            }
            Shelf(20f, -1f, 19.6f, 0.17f, 0x6AD6C6); // outer wet sand
            Shelf(19.6f, 0.17f, 19f, 0.23f, 0xFFF4C9); // dry strand
            Shelf(19f, 0.23f, 17.4f, 0.64f, 0xE6A456); // sand above the tidemark
            Shelf(17.4f, 0.64f, 13f, 1.86f, 0xFFE09A); // dunes
            Shelf(13f, 1.86f, 12.6f, 2.1f, 0x8B5734);
            Shelf(12.6f, 2.1f, 12.9f, 2.36f, 0x246E4D);
            Shelf(12.9f, 2.36f, 9f, 2.96f, 0x7CB748);
            Shelf(9f, 2.96f, 0f, 3f, 0xA7D652); // raised interior

            // Rocky outcrops around the upper shelf.
            for (var i = 0; i < 32; i += 3)
            {
                var foot = Coast(i, 10 + i % 4 * 0.6f, 2.35f);
                for (var mass = -2; mass <= 2; mass++)
                {
                    var a = i * 0.71f + mass * 1.24f;
                    var across = new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a));
                    var tangent = Vector3.Cross(across, Vector3.up) * 0.5f;
                    var crest = foot + across * 0.99f +
                        Vector3.up * (1.36f + 0.38f * Mathf.Sin(i + mass));
                    var tip = crest + across * 1.73f +
                        Vector3.up * (0.52f + 0.81f * Mathf.Sin(i + mass));
                    var lap = crest - Vector3.up * 0.26f;
                    f.Triangle(foot, lap - tangent, crest, Paint(0x11654B));
                    f.Triangle(crest, lap - tangent, tip, Paint(0x1B9366));
                    f.Triangle(foot, crest, lap + tangent, Paint(0x248455));
                    f.Triangle(crest, tip, lap + tangent, mass % 2 == 0 ? Paint(0x8DCE45) : Paint(0x38A556));
                }
            }
            return Finish(f, "Sandbar");
        }

        /// Striped course buoy.
        Mesh Buoy()
        {
            // Stacked 16-sided bands up to a pointed top at y 5, with thin trim bands overlapping
            // the main stripes.
            var f = new Facets();
            f.Band(0, -0.5f, 3, 1, 3, Navy);
            f.Band(0, 1, 3, 1.7f, 2.5f, Ruby);
            f.Band(0, 1.7f, 2.5f, 2.4f, 2, Cream);
            f.Band(0, 2.4f, 2, 3.1f, 1.5f, Ruby);
            f.Band(0, 3.1f, 1.5f, 3.2f, 0.8f, Navy);
            f.Band(0, 3.2f, 0.8f, 4.6f, 0.8f, new Color32(255, 192, 11, 255));
            f.Band(0, 0.56f, 3.11f, 0.79f, 3.11f, Paint(0x586382));     // accent band
            f.Band(0, 0.79f, 3.11f, 0.94f, 3.03f, Cream);               // cream band
            f.Band(0, 3.17f, 0.91f, 3.38f, 0.91f, Navy);                // collar
            f.Band(0, 4.46f, 0.93f, 4.64f, 0.93f, Navy);                // shoulder
            f.Band(0, 4.6f, 0.8f, 5, 0, Ruby); // pointed top
            return Finish(f, "Striped buoy");
        }

        /// <summary>
        /// Shared swatches. `Paint` is static, so it can be used in these initialisers.
        /// </summary>
        static readonly Color Teak = Paint(0x974423);
        static readonly Color Brass = Paint(0xFFCD52);
        static readonly Color Navy = new Color32(28, 40, 71, 255);
        static readonly Color Cream = new Color32(255, 249, 218, 255);
        static readonly Color Ruby = new Color32(255, 59, 62, 255);
        static readonly Color Signal = Color.clear;
        static readonly Color Amber = Paint(0xFFBD32);
        static readonly Color Mint = Paint(0x4400E9);
        static readonly Color Ash = Paint(0x322137);
        static readonly Color Rock = Paint(0x253858);
        static readonly Color Slate = Paint(0x435277);
        static readonly Color Ember = Paint(0xFF4A11);

        /// <summary>
        /// The finish gate uses 13 pole stripes and the others 11, so the pole top is at 21.9 or
        /// 18.9. `Height` sags the line between the poles at x ±26: 2 below the top at x = 0, back
        /// to the top at the poles (2 × 676 / 676 = 2).
        /// </summary>
        Mesh Gate(bool finish)
        {
            // Two striped poles with bunting (or chequered cloth at the finish)
            // hung between them.
            var f = new Facets();
            var count = finish ? 13 : 11;
            var top = 2.4f + count * 1.5f;
            float Height(float x) => top - 2 + 2 * x * x / 676f;
            for (var side = -1; side <= 1; side += 2)
            {
                var x = side * 26f;
                f.Band(x, -1, 2, 1, 2, Navy);
                f.Band(x, 1, 2, 2, 1.6f, Signal);
                f.Band(x, 2, 1.6f, 2.4f, 0.66f, Cream);
                f.Band(x, 1.76f, 1.79f, 1.95f, 1.73f, Navy);
                f.Band(x, 2.36f, 0.94f, 2.63f, 0.94f, Navy);
                for (var k = 0; k < count; k++)
                    f.Band(x, 2.4f + k * 1.5f, 0.74f, 3.9f + k * 1.5f, 0.74f, k % 2 == 0 ? Signal : Navy);
                f.Band(x, top, 1.15f, top + 0.5f, 1.15f, Navy);
                f.Band(x, top + 0.5f, 1.15f, top + 1.6f, 0, Signal);
                // bracket near the top of each pole
                var shroud = new Vector3(x + side * 6.8f, top - 2, 0);
                var stay = new Vector3(x + side * 5.85f, top - 2, 0);
                var head = new Vector3(x, top, 0);
                var nest = new Vector3(x, top - 4, 0);
                // A triangular bracket from the pole head and a point 4 below it, reaching 6.8
                // outward.
                f.Quad(head, shroud, stay, head - Vector3.up * 0.34f, Navy);
                f.Quad(nest, shroud, stay, nest + Vector3.up * 0.34f, Navy);
                f.Triangle(head - Vector3.up * 0.34f, stay, nest + Vector3.up * 0.34f, Signal);
            }
            // Thirty-two segments across the 52 m span. The finish hangs three chequered rows of
            // 1.5 m; other gates hang a strip with a pennant dropping 2.05 from each segment's
            // midpoint.
            for (var k = 0; k < 32; k++)
            {
                var from = -26 + 52 * k / 32f;
                var to = -26 + 52 * (k + 1) / 32f;
                var a = new Vector3(from, Height(from), 0);
                var b = new Vector3(to, Height(to), 0);
                if (finish)
                    for (var y = 0; y < 3; y++) // three rows of chequered cloth
                    {
                        var stepDown = Vector3.down * 1.5f;
                        f.Quad(a + y * stepDown, b + y * stepDown, b + (y + 1) * stepDown, a + (y + 1) * stepDown,
                            (k + y) % 2 == 0 ? Navy : Cream);
                    }
                else
                {
                    f.Quad(a, b, b + Vector3.up * 0.25f, a + Vector3.up * 0.25f, Navy);
                    f.Triangle(a, b, (a + b) * 0.5f + Vector3.down * 2.05f,
                        k % 2 == 0 ? Signal : Cream);
                }
            }

            return Finish(f, finish ? "Chequered arch" : "Bunting");
        }

        /// <summary>
        /// Three chevrons per side at x ±24, ±22 and ±20, pointing toward the centre. Each is drawn
        /// twice: a dark copy offset down and back, and a signal-coloured copy on top.
        /// </summary>
        Mesh Markers() // chevrons pointing in at the next gate
        {
            var f = new Facets();
            for (var side = -1; side <= 1; side += 2)
                for (var i = 0; i < 3; i++)
                {
                    var straight = side * (24 - i * 2f);
                    var origin = new Vector3(straight, 5, 0);
                    var along = origin + side * 1.35f * Vector3.left;
                    var across = Vector3.right * side * 0.91f;
                    for (var band = -1; band <= 1; band += 2)
                    {
                        var elevation = origin + Vector3.up * band * 1.85f;
                        var sag = new Vector3(0.16f * side, -0.26f, 0.08f);
                        f.Quad(elevation + sag, along + sag, along + across + sag, elevation + across + sag, Navy);
                        f.Quad(elevation, along, along + across, elevation + across, Signal);
                    }
                }
            return Finish(f, "Inward chevrons");
        }

        /// <summary>
        /// `Facets` never shares vertices, so `RecalculateNormals` gives every facet flat shading.
        /// </summary>
        Mesh Finish(Facets f, string label)
        {
            var mesh = new Mesh { name = label };
            mesh.SetVertices(f.vertices);
            mesh.SetTriangles(f.indices, 0);
            mesh.SetColors(f.colors);
            mesh.RecalculateNormals();
            owned.Add(mesh);
            return mesh;
        }

        /// <summary>
        /// Converts the Form to a mesh and records it in `owned`.
        /// </summary>
        Mesh Bake(TreasureArt.Form form, string name)
        {
            var mesh = form.Mesh(name);
            owned.Add(mesh);
            return mesh;
        }

        /// <summary>
        /// Sixteen zigzag segments rising 6 m each to y 96, with a fork at k = 1, 4, 7, 10, 13 and
        /// 16. The core colour has components above 1. `strike` adds fourteen spokes to an ellipse
        /// of 10 × 4 at the base.
        /// </summary>
        Mesh Lightning(bool strike = false)
        {
            var f = new TreasureArt.Form();
            var node = Vector3.zero;
            for (var k = 1; k < 17; k++)
            {
                var jag = new Vector3(5 * Mathf.Sin(k * 7) + k * 0.6f, k * 6, 0);
                f.Taper(node, jag, 0.54f, 0.5f, new Color(1.8f, 1.9f, 2));
                if (k % 3 == 1) f.Taper(jag, jag + new Vector3(14, -18, 0), 0.28f, 0.05f, Mint); // fork
                node = jag;
            }
            if (strike)
            {
                for (var i = 0; i < 14; i++)
                {
                    var azimuth = i * Mathf.PI / 7;
                    var rim = new Vector3(10 * Mathf.Cos(azimuth), 0, 4 * Mathf.Sin(azimuth));
                    var hem = rim * 0.55f + Vector3.up * (2 + Mathf.Sin(i));
                    f.Taper(Vector3.up, hem, 0.49f, 0.3f, Cream);
                    f.Taper(hem, rim + Vector3.up, 0.3f, 0.1f, Mint);
                }
            }
            return Bake(f, strike ? "Lightning" : "Fork lightning");
        }

        /// <summary>
        /// Public copies of the last fog settings applied by `Climate`, so other code can read
        /// them.
        /// </summary>
        public static Color ClearFog { get; private set; } = Color.clear;
        public static float ClearStart { get; private set; }
        public static float ClearEnd { get; private set; }
        /// <summary>
        /// Splits 0xRRGGBB into three bytes and returns an opaque colour.
        /// </summary>
        static Color Paint(int rgb) => new Color32((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb, 255);

        /// <summary>
        /// Maps a 2D course point to world space: X to x and Y to z.
        /// </summary>
        static Vector3 At(Vector2 p, float y = 0) => new Vector3(p.X, y, p.Y);

        /// <summary>
        /// Every object placed this way uses the `future` material; `AnimateTrack` later swaps
        /// passage materials.
        /// </summary>
        Transform Set(Mesh mesh, Vector3 p, float yaw = 0f, float scale = 1f)
        {
            var t = Display(mesh, future, mesh.name).transform;
            t.SetPositionAndRotation(p, Quaternion.Euler(0f, yaw, 0f));
            t.localScale = Vector3.one * scale;
            return t;
        }

        /// <summary>
        /// Visuals for one hazard. `Body`, `Alert` and `Foam` always exist; `Head` is set for
        /// krakens, and `Source` for debris.
        /// </summary>
        sealed class Encounter
        {
            public Transform Body;
            public Transform Alert;
            public Transform Foam;
            public Transform Head;
            public Vector3 Source;

            /// <summary>
            /// Driven by the hazard's phase t. `rise` ramps over t 0.19–0.3, and `sink` ramps
            /// around `End`, from End − 0.015 to End + 0.085.
            /// </summary>
            public void Draw(Hazard h, float time, bool calm)
            {
                var at = At(h.Center(time));
                var width = h.HalfWidth;
                var t = h.Phase(time);
                float Ramp(float from, float to) => Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(from, to, t));
                var rise = Ramp(0.19f, 0.3f);
                var sink = Ramp(h.End - 0.015f, h.End + 0.085f);
                var merchant = h.Kind == HazardKind.Merchant;
                // Merchants keep their warning all the time; other hazards show it until `End`.
                Show(Alert, merchant || t < h.End);
                Alert.position = at + Vector3.up *
                    (h.Kind == HazardKind.Wave || h.Kind == HazardKind.Lightning ? 1.15f : 0.76f);
                var visible = h.Kind == HazardKind.Lightning ? h.Active(time) : merchant || t < h.End + 0.09f;
                Show(Body, visible);
                // Impact starts at phase 0.3 and lasts 0.72 s, using `Period` to turn phase into
                // seconds. With Period 10 and t = 0.336, impact is 0.5, so splash peaks at 4 × 0.5
                // × 0.5 = 1.
                var impact = Mathf.Clamp01((t - 0.3f) * h.Period / 0.72f);
                var splash = 4f * impact * (1f - impact);
                if (h.Kind == HazardKind.Wave) splash = Ramp(0.22f, 0.3f) * (1f - sink);
                var foam = !merchant && !calm && splash > 0.01f;
                Show(Foam, foam);
                if (foam)
                {
                    Foam.position = at + new Vector3(0f, 0.75f, -4f);
                    Foam.localScale = new Vector3(width, splash, 1f + impact);
                }
                switch (h.Kind)
                {
                    case HazardKind.Merchant:
                        // The merchant turns 180° while sin(2πt) is below −0.18, with smooth
                        // switches over ±0.18. It floats at the local sea height.
                        var turn = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.18f, -0.18f, Mathf.Sin(t * 2f * Mathf.PI)));
                        Body.SetPositionAndRotation(at + Vector3.up * Surface(at.x, at.z),
                            Quaternion.Euler(0f, turn * 180f, calm ? 0f : 3f * Mathf.Sin(time * 2f)));
                        break;
                    case HazardKind.Kraken:
                        // Over phase 0–0.14 the kraken's head rises from 32 below and its arm from
                        // 36 below, sinking 11 again at the end. The arm's roll drops from 62°
                        // (32° calm) to 0 as `rise` completes.
                        var emerge = Ramp(0f, 0.14f) * (1f - sink);
                        var side = h.P.X < 0f ? -1f : 1f;
                        var root = at + Vector3.right * width * side;
                        Head.SetPositionAndRotation(root + new Vector3(side * 17f, -32f * (1f - emerge), 14f),
                            Quaternion.Euler(0f, side * 47f, calm ? 0f : side * (12f * rise - 6f)));
                        Body.SetPositionAndRotation(root + Vector3.up * (1f - 36f * (1f - Ramp(0f, 0.14f)) - 11f * sink),
                            Quaternion.Euler(0f, side < 0f ? 0 : 180, (calm ? 32 : 62) * (1f - rise)));
                        break;
                    case HazardKind.Wreck:
                        // The wreck rises 20 m over 0–0.12, pitches up to 88° as `rise` completes,
                        // and shakes until then.
                        Body.SetPositionAndRotation(at + Vector3.up * (1f - 20f * (1f - Ramp(0f, 0.12f)) - 13f * sink),
                            Quaternion.Euler(88f * rise, 0f, calm ? 0f : 5f * Mathf.Sin(t * 22f) * (1f - rise)));
                        break;
                    case HazardKind.Debris:
                        // Flight runs from phase 0.035 to 0.3, lerping from the volcano jet to the
                        // hazard. The arc peaks at 30 m (13.75 calm) at mid-flight.
                        var flight = Mathf.Clamp01((t - 0.035f) / 0.265f);
                        Body.position = Vector3.Lerp(Source, at, flight) +
                            Vector3.up * ((calm ? 55 : 120) * flight * (1f - flight) - 12f * sink);
                        break;
                    case HazardKind.Eruption:
                        // The eruption column grows from y scale 0.05 to 1.05 over phase 0.235–0.3
                        // and collapses with `sink`.
                        Body.localScale = new Vector3(1f, 0.05f + Ramp(0.235f, 0.3f) * (1f - sink), 1f);
                        Body.position = at - Vector3.up * (2f * (1f - rise) + 6f * sink);
                        break;
                    case HazardKind.Wave:
                        Body.position = at;
                        Body.localScale = new Vector3(1f, 0.02f + Ramp(0.13f, 0.3f) * (1f - sink) * (calm ? 0.67f : 1f), 1f);
                        break;
                    case HazardKind.Lightning:
                        // The strike ring shrinks from 1.25 to 0.6 between phase 0.3 and `End`,
                        // and stays at 0.8 when calm.
                        var spread = calm ? 0.8f : 1.25f - 0.65f * Ramp(0.3f, h.End);
                        Body.localScale = new Vector3(spread, 1f, spread);
                        break;
                }
            }
        }

        /// <summary>
        /// Every triangle has its own three vertices, each with the colour converted to linear.
        /// </summary>
        internal sealed class Facets
        {
            public readonly List<Vector3> vertices = new List<Vector3>();
            public readonly List<int> indices = new List<int>();
            public readonly List<Color> colors = new List<Color>();

            public void Triangle(Vector3 a, Vector3 b, Vector3 c, Color color)
            {
                var start = vertices.Count;
                indices.Add(start);
                indices.Add(start + 1);
                indices.Add(start + 2);
                vertices.Add(a);
                vertices.Add(b);
                vertices.Add(c);
                color = color.linear;
                colors.Add(color);
                colors.Add(color);
                colors.Add(color);
            }

            public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Color color)
            {
                Triangle(a, b, c, color);
                Triangle(a, c, d, color);
            }

            /// <summary>
            /// A 16-sided frustum around a vertical axis at x, from radius r at y to `radius` at
            /// `top`. When the top radius is 0 it closes as a cone with one triangle per side.
            /// Offset(16) wraps to the same point as Offset(0).
            /// </summary>
            public void Band(float x, float y, float r, float top, float radius, Color color)
            {
                Vector3 Offset(int i)
                {
                    var angle = i * Mathf.PI * 2 / 16;
                    return new Vector3(Mathf.Sin(angle), 0, Mathf.Cos(angle));
                }

                var bottom = new Vector3(x, y, 0);
                var lid = new Vector3(x, top, 0);
                for (var i = 0; i < 16; i++)
                {
                    var left = Offset(i);
                    var right = Offset(i + 1);
                    Triangle(bottom + left * r, bottom + right * r, lid + right * radius, color);
                    if (radius > 0)
                    {
                        Triangle(bottom + left * r, lid + right * radius, lid + left * radius, color);
                    }
                }
            }
        }

        /// <summary>
        /// One track's scenery, kept in `charts` for reuse. Each `Shores` entry holds x, z, a
        /// radius or scale, and an angle value; it is read by `BindShores`.
        /// </summary>
        class Chart
        {
            public Transform Root;
            public Transform Wind;
            public Transform Signals;
            public Transform[] Currents;
            public Encounter[] Events;
            public MeshRenderer[] Passages;
            public readonly List<Vector4> Shores = new List<Vector4>();
            public readonly List<Eruption> Volcanoes = new List<Eruption>();
            public readonly List<Transform> Monsters = new List<Transform>();
            public readonly List<Transform> Flashes = new List<Transform>();
        }

        /// <summary>
        /// `Vent` indexes the eruption hazard that drives this volcano; `Projectile` indexes a
        /// debris hazard launched from it, or −1 if none.
        /// </summary>
        sealed class Eruption
        {
            public int Vent;
            public Transform Jet;
            public Transform Cloud;
            public int Projectile = -1;
            public readonly Transform[] Cinders = new Transform[9];

            public void Animate(Race race, float time, bool calm)
            {
                // `burst` rises over vent phase 0.08–0.3 and falls over 0.38–0.59, so at phase
                // 0.34 it is 1. A linked debris launch adds a short pulse over 0–0.19 of its own
                // phase.
                var phase = race.Hazards[Vent].Phase(time);
                var burst = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.08f, 0.3f, phase)) *
                    Mathf.SmoothStep(1f, 0f, Mathf.InverseLerp(0.38f, 0.59f, phase));
                if (Projectile >= 0)
                {
                    var launch = race.Hazards[Projectile].Phase(time);
                    burst = Mathf.Max(burst, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0f, 0.045f, launch)) *
                        Mathf.SmoothStep(1f, 0f, Mathf.InverseLerp(0.07f, 0.19f, launch)));
                }
                // The jet's height follows `burst`, halved when calm. The cloud rises up to 24 (9
                // calm) and grows from 0.5 to 1.15.
                Jet.localScale = new Vector3(1f, 0.02f + burst * (calm ? 0.45f : 1f), 1f);
                Cloud.localPosition = Vector3.up * (39f + burst * (calm ? 9 : 24));
                Cloud.localScale = Vector3.one * (0.5f + burst * 0.65f);
                for (var i = 0; i < Cinders.Length; i++)
                {
                    // Each cinder starts 0.017 of phase after the previous one and flies for 0.37,
                    // out to 32 at angle i × 2.4 rad. Height is 36 plus an arc minus 15f². Calm
                    // hides them by scaling them to 0.
                    var flight = Mathf.Clamp01((phase - 0.16f - i * 0.017f) / 0.37f);
                    var angle = i * 2.4f;
                    var arc = 4f * flight * (1f - flight);
                    var cinder = Cinders[i];
                    cinder.localScale = Vector3.one * (calm ? 0f : arc * (1.1f + 0.4f * (i % 3)));
                    cinder.localPosition = new Vector3(Mathf.Cos(angle) * 32f * flight,
                        36f + arc * (27 + i * 2) - 15f * flight * flight, Mathf.Sin(angle) * 32f * flight);
                }
            }
        }
    }
}
