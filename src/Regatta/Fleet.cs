/*
 * Builds every in-race visual from code and re-poses it each frame from the race state. That
 * covers four clippers with rigging, wake and wreck spray, eight crew rigs with tools and outfits,
 * twenty floating barrels and each boat's power effects. Build runs first: it makes the deck
 * material and part factories, then BuildWardrobe, BuildGear and BuildPowers fill the per-seat and
 * per-boat arrays the frame methods read. Draw, the per-frame entry, calls Dress, places hulls and
 * sails, fills one shared Whitewater mesh, poses crews, then calls DrawGear and DrawPowers.
 * Meshes, materials and textures made here are kept in runtimeAssets for OnDestroy to destroy.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Regatta
{
    /// The race's boats, wardrobe, barrels and crews, built from code and posed every frame.
    public sealed class Fleet : MonoBehaviour
    {
        /// Same order as the Course decks: SE, SW, NE, NW.
        private readonly BoatView[] boats = new BoatView[4];

        /// Skipper rigs at 0..3, first mates at 4..7; both share a team's deck and tints.
        private readonly PirateView[] people = new PirateView[8];
        /// <summary>
        /// Holds the meshes, materials and textures this class creates at runtime, so OnDestroy can
        /// destroy them together; anything newly created must be added here to be released with the
        /// component.
        /// </summary>
        private readonly List<UnityEngine.Object> runtimeAssets = new List<UnityEngine.Object>();
        /// <summary>
        /// Cache of lit materials keyed by exact colour, filled by Finish, so parts painted alike
        /// share one material. BuildWardrobe depends on this: it finds a hull's paints by comparing
        /// references with Palette's result.
        /// </summary>
        private readonly Dictionary<Color, Material> finishes = new Dictionary<Color, Material>();

        /// <summary>
        /// Built in BuildPowers, drawn from DrawPowers each frame and disposed in OnDestroy.
        /// </summary>
        private readonly TreasureArt treasure = new TreasureArt();
        /// <summary>
        /// casks, halos and signs are indexed like race.Barrels; DrawPowers reads race.Barrels[n]
        /// for all 20 slots, so the race must supply at least 20 barrels.
        /// </summary>
        private readonly Transform[] casks = new Transform[20];
        private readonly Transform[] halos = new Transform[20];
        private readonly Transform[] signs = new Transform[20];
        /// <summary>
        /// One boots trail per seat, parented to that seat's Feet so it follows the crew member.
        /// </summary>
        private readonly TrailRenderer[] springs = new TrailRenderer[8];
        /// <summary>
        /// One per boat, in boat order; holds the hull's swapped ghost materials and its flare,
        /// mist and gust objects.
        /// </summary>
        private readonly SpellView[] spells = new SpellView[4];
        /// <summary>
        /// One per seat. All eight hold outfit pieces, but only the first four hold hull paints,
        /// pennants, carvings and sail cloth, since mates have no hull of their own.
        /// </summary>
        private readonly Trunk[] trunks = new Trunk[8];
        /// A stand-in pirate for posing crews in the outfit preview and the winner shot.
        private readonly Pirate mannequin = new Pirate { Deck = 0 };
        /// <summary>
        /// Vertex colours for the hand-tool meshes built in BuildGear.
        /// </summary>
        private static readonly Color Brass = new Color32(255, 189, 62, 255), Cedar = new Color32(148, 72, 36, 255), Iron = new Color32(47, 60, 81, 255);
        /// <summary>
        /// Team tints, read through Tint, which wraps the index into 0..3 so seat 5 gets the same
        /// colour as seat 1.
        /// </summary>
        private static readonly Color[] Colours =
        {
            new Color32(20, 220, 197, 255), new Color32(255, 94, 84, 255), new Color32(255, 189, 28, 255), new Color32(174, 109, 255, 255)
        };
        /// <summary>
        /// Set on each SpellView's Flash block to tint that boat's power glints.
        /// </summary>
        private static readonly int BurstTint = Shader.PropertyToID("_BurstTint");

        /// <summary>
        /// Base shader for Finish materials and the textured deck.
        /// </summary>
        [SerializeField] private Shader lit;
        /// <summary>
        /// Replaces each cloth part's material in Part, taking over the lit material's colour as
        /// _BaseColor.
        /// </summary>
        [SerializeField] private Shader rigging;
        /// <summary>
        /// Used for the four power materials (_Style 0..3) and for the ghost hull (_Style 1).
        /// </summary>
        [SerializeField] private Shader magic;
        [SerializeField] private Shader eddies;
        // One rig per crew outfit.
        [SerializeField] private GameObject[] crew;
        /// <summary>
        /// Instantiated on each hull at Course.Chest, turned 180 degrees, with its colliders
        /// switched off.
        /// </summary>
        [SerializeField] private GameObject chest;
        /// <summary>
        /// Instantiated once per seat as the held pistol; its mesh bounds give the muzzle depth
        /// stored in Gear.TipZ.
        /// </summary>
        [SerializeField] private GameObject deckAccessory;
        /// <summary>
        /// Handed to every CrewMotion made in Build.
        /// </summary>
        [SerializeField] private AnimationClip idle, run, jump;
        /// <summary>
        /// Fetched from this GameObject in Build and drawn after the hulls are placed each frame.
        /// </summary>
        private DeckArt deckArt;

        /// <summary>
        /// When set, many per-frame motions are damped or dropped: hull shake, bob and flight
        /// pitch, listing, sail flutter, pet sway and power glints, with fewer bow and wreck spray
        /// drops.
        /// </summary>
        public bool Calm;
        /// Keeps the victory shot ticking on for a few seconds instead of freezing the frame the race ended.
        private float resultsTime;

        /// <summary>
        /// Filled by BuildGear, one per seat; indexed like people and race.Pirates.
        /// </summary>
        private readonly Gear[] equipment = new Gear[8];
        /// <summary>
        /// The single spray mesh that every boat's bow wave, wake and wreck writes into each frame.
        /// </summary>
        private Whitewater surf;
        /// <summary>
        /// One block, re-filled before each sail's SetPropertyBlock call in Draw.
        /// </summary>
        private MaterialPropertyBlock trim;
        /// <summary>
        /// The textured deck material, returned by Palette for Shipwright.Paint.Decking; it must
        /// exist before any part factory is invoked.
        /// </summary>
        private Material decking;
        /// <summary>
        /// Starts at -1 so the first Draw counts as a new round and restarts crew focus easing from
        /// zero.
        /// </summary>
        private int resultsRound = -1;
        /// <summary>
        /// Built on the first ShowGhost call and reused after that.
        /// </summary>
        private Transform ghostHull;

        /// The prop at a seat: its pistol.
        internal Transform DeckProp(int seat) => equipment[seat].Sidearm;

        /// <summary>
        /// The muzzle point DrawGear captured on the frame a new tag started.
        /// </summary>
        internal Vector3 TagRelease(int seat) => equipment[seat].Release;

        /// <summary>
        /// TipZ is the muzzle's depth in the pistol's own space, so TransformPoint gives the
        /// world-space tip, including the 0.91 scale and the current pose.
        /// </summary>
        internal Vector3 TagTip(int seat)
        {
            Gear g = equipment[seat];
            return DeckProp(seat).TransformPoint(0, 0, g.TipZ);
        }

        /// <summary>
        /// A point 1.12 m above the seat's feet.
        /// </summary>
        internal Vector3 TagCenter(int seat) => people[seat].Feet.position + Vector3.up * 1.12f;

        /// <summary>
        /// Reflects the rig as last posed; Draw poses every rig before DrawGear reads this.
        /// </summary>
        internal Vector3 RightWrist(int seat) => people[seat].Motion.Hand;

        /// <summary>
        /// Builds each hand-tool mesh once, then gives each of the eight seats its own instances,
        /// rope and spray emitter. All are parented under this transform and posed by DrawGear.
        /// </summary>
        private void BuildGear()
        {
            // A point on a ring of 12 spokes around the y axis; spoke 3 turns forward by 90
            // degrees, giving (radius, y, 0).
            Vector3 Point(int spoke, float y, float radius) =>
                Vector3.up * y + Quaternion.Euler(0, spoke * 360f / 12, 0) * Vector3.forward * radius;

            // A point on a torus of 24 segments around and 8 around its tube, with a 0.61 major
            // radius and a 0.139 tube radius. Lace 2 is a quarter turn round the tube, at (0.61,
            // 0.139, 0) before the spoke turn.
            Vector3 Tube(int spoke, int lace)
            {
                float angle = lace * Mathf.PI * 2 / 8;
                return Quaternion.Euler(0, spoke * 360f / 24, 0) *
                    new Vector3(0.61f + 0.139f * Mathf.Cos(angle), 0.139f * Mathf.Sin(angle), 0);
            }

            // One shared material for every gear mesh and the spray particles; the rope gets a
            // recoloured copy further down.
            Material signal = new Material(Shader.Find("Regatta/Signal Colours"));
            runtimeAssets.Add(signal);

            // The mallet: handle, grip, head, brass band and white striking face
            DeckArt.Shape mallet = new DeckArt.Shape();
            // Handle, grip and head are stacked on y; the brass band and the white face sit on the
            // head's line, with the face pushed furthest out along z.
            mallet.Box(new Vector3(0, 0.22f, 0), new Vector3(0.083f, 0.71f, 0.083f), Cedar);
            mallet.Box(new Vector3(0, 0.02f, 0), new Vector3(0.1f, 0.22f, 0.1f), Iron);
            mallet.Box(new Vector3(0, 0.55f, 0), new Vector3(0.21f, 0.21f, 0.45f), Iron);
            mallet.Box(new Vector3(0, 0.55f, 0), new Vector3(0.22f, 0.22f, 0.08f), Brass);
            mallet.Box(new Vector3(0, 0.55f, 0.215f), new Vector3(0.23f, 0.23f, 0.055f), Color.white);

            // The bailing bucket, tapering to its bottom, with its hoops round it
            DeckArt.Shape pail = new DeckArt.Shape();
            // A band of 12 quads from radius go at height top to radius hz at height bottom; with
            // top equal to bottom it becomes a flat ring.
            void Hoop(float top, float go, float bottom, float hz, Color color)
            {
                for (int spoke = 0; spoke < 12; spoke++)
                    pail.Quad(Point(spoke, top, go), Point(spoke + 1, top, go), Point(spoke + 1, bottom, hz),
                        Point(spoke, bottom, hz), color);
            }

            // Bakes a shape and registers the mesh for destruction.
            Mesh Make(DeckArt.Shape shape, string label)
            {
                Mesh mesh = shape.Bake(label);
                runtimeAssets.Add(mesh);
                return mesh;
            }

            // The water the bucket carries
            DeckArt.Shape water = new DeckArt.Shape();

            // Twelve staves tapering from radius 0.28 at y -0.29 to 0.214 at y -0.7, alternating
            // two wood colours by spoke parity.
            for (int spoke = 0; spoke < 12; spoke++)
                pail.Quad(Point(spoke, -0.29f, 0.28f), Point(spoke + 1, -0.29f, 0.28f), Point(spoke + 1, -0.7f, 0.214f),
                    Point(spoke, -0.7f, 0.214f), spoke % 2 == 0 ? Cedar : (Color)new Color32(201, 121, 57, 255));
            Hoop(-0.32f, 0.29f, -0.38f, 0.282f, Iron);
            Hoop(-0.6f, 0.248f, -0.66f, 0.239f, Brass);
            // Top and bottom heights are equal here, so this is a flat lip from radius 0.29 in to
            // 0.24 at the rim.
            Hoop(-0.29f, 0.29f, -0.29f, 0.24f, Brass);
            // Stepping by two, each quad takes three rim points and the centre, so six quads close
            // the 12-spoke bottom and the water disc. Spoke 10 reaches spoke 12, which has the
            // same angle as spoke 0.
            for (int spoke = 0; spoke < 12; spoke += 2)
            {
                pail.Quad(Point(spoke, -0.7f, 0.214f), Point(spoke + 1, -0.7f, 0.214f),
                    Point(spoke + 2, -0.7f, 0.214f), Vector3.down * 0.7f, Cedar);
                water.Quad(Point(spoke, -0.32f, 0.27f), Point(spoke + 1, -0.32f, 0.27f),
                    Point(spoke + 2, -0.32f, 0.27f), Vector3.down * 0.32f, new Color(0.12f, 0.92f, 1));
            }

            // Iron teeth fanned out round the bucket's bottom
            for (int t = 0; t < 10; t++)
            {
                // Ten teeth from -81 to +81 degrees in 18-degree steps about z, each 0.27 m out
                // from a point 0.28 m below the origin.
                Quaternion direction = Quaternion.Euler(0, 0, -81 + t * 18);
                pail.Box(direction * Vector3.up * 0.27f - Vector3.up * 0.28f, new Vector3(0.098f, 0.038f, 0.035f), Iron, direction);
            }

            // The life ring, a striped torus
            DeckArt.Shape buoy = new DeckArt.Shape();
            // 24 rows by 8 laces is 192 quads. Rows where row % 6 is below 2 (0, 1, 6, 7, 12, 13,
            // 18, 19) are white, giving four stripes two rows wide.
            for (int row = 0; row < 24; row++)
                for (int lace = 0; lace < 8; lace++)
                    buoy.Quad(Tube(row, lace), Tube(row + 1, lace), Tube(row + 1, lace + 1), Tube(row, lace + 1),
                        row % 6 < 2 ? Color.white : (Color)new Color32(255, 73, 25, 255));

            // A tilted cube for each spray particle
            DeckArt.Shape star = new DeckArt.Shape();
            // A unit cube, so the particle start size sets its size directly.
            star.Box(Vector3.zero, Vector3.one, Color.white, Quaternion.Euler(10, 24, 36));

            // The pistol's belt loop with its buckles
            DeckArt.Shape sling = new DeckArt.Shape();
            Color32 strap = new Color32(87, 44, 31, 255);
            // The pieces line up along z, with brass at both ends and a cedar band and brass
            // buckle near the middle.
            sling.Box(new Vector3(0, 0, 0.14f), new Vector3(0.115f, 0.139f, 0.15f), strap);
            sling.Box(new Vector3(0, 0, 0.238f), new Vector3(0.095f, 0.113f, 0.09f), strap);
            sling.Box(new Vector3(0, 0, 0.078f), new Vector3(0.123f, 0.150f, 0.024f), Brass);
            sling.Box(new Vector3(0, 0, 0.272f), new Vector3(0.103f, 0.120f, 0.021f), Brass);
            sling.Box(new Vector3(0, 0, 0.172f), new Vector3(0.128f, 0.150f, 0.045f), Cedar);
            sling.Box(new Vector3(0, 0, 0.170f), new Vector3(0.043f, 0.165f, 0.040f), Brass);

            Mesh beltLoop = Make(sling, "Belt loop");
            Mesh hammer = Make(mallet, "Mallet");
            Mesh paddlePail = Make(pail, "Bucket");
            Mesh scoop = Make(water, "Scoop");
            Mesh ring = Make(buoy, "Life ring");
            Mesh scatter = Make(star, "Water drop");
            // A copy of the shared material with _Signal set, used only by the rescue ropes.
            Material path = new Material(signal);
            runtimeAssets.Add(path);
            path.SetColor("_Signal", new Color(1, 0.75f, 0.24f));

            // Each seat gets its own instances, so tools can be shown and posed per crew member.
            for (int n = 0; n < equipment.Length; n++)
            {
                Gear g = equipment[n] = new Gear();
                g.Sidearm = Instantiate(deckAccessory, transform).transform;
                g.Sidearm.localScale = Vector3.one * 0.91f;
                // Read from the shared mesh's local bounds, before any scaling; TagTip applies the
                // transform later.
                g.TipZ = g.Sidearm.GetComponent<MeshFilter>().sharedMesh.bounds.max.z;
                // The held pistol is only drawn, so its colliders are turned off.
                foreach (Collider collider in g.Sidearm.GetComponentsInChildren<Collider>())
                    collider.enabled = false;
                g.Sling = Decoration(transform, beltLoop, signal, beltLoop.name);
                g.Hammer = Decoration(transform, hammer, signal, hammer.name);
                g.Pail = Decoration(transform, paddlePail, signal, paddlePail.name);
                // Parented under the pail, so it moves with it and DrawGear only has to toggle it.
                g.Fill = Decoration(g.Pail, scoop, signal, scoop.name);
                g.Ring = Decoration(transform, ring, signal, ring.name);
                g.Rope = Child(transform, "Rescue line").gameObject.AddComponent<LineRenderer>();
                g.Rope.sharedMaterial = path;
                g.Rope.startWidth = g.Rope.endWidth = 0.062f;
                g.Rope.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                // DrawGear fills exactly positionCount points, so this sets the rope's 14-point
                // resolution.
                g.Rope.positionCount = 14;

                // Spray for emptied buckets and boardings, emitted by hand
                g.Splash = Child(transform, "Bucket spray").gameObject.AddComponent<ParticleSystem>();
                // The emitter is stopped and cleared before it is configured. Emission and shape
                // are off, so particles come only from Scatter's Emit calls, and Play runs last so
                // emitted particles simulate.
                ParticleSystem spray = g.Splash;
                spray.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                ParticleSystem.MainModule main = spray.main;
                // World space keeps thrown spray where it was thrown while the crew member moves
                // on.
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.gravityModifier = 1.9f;
                // Caps live particles at 48; one water burst of 27 and one boarding burst of 13
                // fit together.
                main.maxParticles = 48;
                main.playOnAwake = false;
                ParticleSystem.EmissionModule emit = spray.emission;
                emit.enabled = false;
                ParticleSystem.ShapeModule shape = spray.shape;
                shape.enabled = false;
                ParticleSystemRenderer bam = spray.GetComponent<ParticleSystemRenderer>();
                bam.renderMode = ParticleSystemRenderMode.Mesh;
                bam.mesh = scatter;
                bam.sharedMaterial = signal;
                bam.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                spray.Play();
            }
        }

        /// <summary>
        /// Emits one burst through the seat's emitter: 27 slower, bigger, longer-lived particles
        /// for water, or 13 faster, short-lived ones for a boarding. Particle n lies at angle n·2.4
        /// rad and height level n % 6, spreading directions round the circle; every third one is
        /// white. For n 3 the offset is (sin 7.2, 1.23, cos 7.2) × 0.075, and for water the
        /// velocity adds that direction × 1.1.
        /// </summary>
        private static void Scatter(Gear g, Vector3 origin, Vector3 drift, bool water, Color tint)
        {
            int count = water ? 27 : 13;
            for (int n = 0; n < count; n++)
            {
                float angle = n * 2.4f;
                Vector3 point = new Vector3(Mathf.Sin(angle), n % 6 * 0.41f, Mathf.Cos(angle));
                g.Splash.Emit(new ParticleSystem.EmitParams
                {
                    position = origin + point * 0.075f, velocity = drift + point * (water ? 1.1f : 2),
                    startLifetime = water ? 0.85f : 0.31f, startSize = water ? 0.1f + 0.035f * (n % 4) : 0.087f,
                    startColor = (Color32)(n % 3 == 0 ? Color.white : tint)
                }, 1);
            }
        }

        /// <summary>
        /// Runs at the end of Draw, after every crew member is placed and posed, so hands, hips and
        /// feet are this frame's. Each Gear keeps last-frame values (bail, deck, tag, swimming) for
        /// edge tests, and these are reset when the round changes.
        /// </summary>
        private void DrawGear(Race race, float time)
        {
            for (int slot = 0; slot < people.Length; slot++)
            {
                PirateView view = people[slot];
                Gear g = equipment[slot];
                Pirate pirate = race.Pirates[slot];
                // bencher is the same team's other seat: seat 1 pairs with 5, and seat 6 with 2.
                int team = slot % 4, bencher = slot < 4 ? slot + 4 : slot - 4;
                bool shown = view.Feet.gameObject.activeSelf;
                // Clears spray and the last-frame values on a round change, a hidden crew member
                // or the lobby, so the bail and boarding tests below cannot fire on stale values.
                // LastDeck takes the current deck, so no boarding splash fires this frame.
                if (g.Round != race.Round || !shown || race.Lobby)
                {
                    g.Splash.Clear();
                    g.Round = race.Round;
                    g.Swimming = g.Saved = false;
                    g.LastDeck = pirate.Deck;
                    g.LastBail = 0;
                }

                // A tool can only be held while standing free: not mantling, driving, at a station
                // or stunned.
                bool carrying = shown && race.CanStand(pirate) && pirate.Mantle <= 0 && !pirate.Driving &&
                    pirate.Station < 0 && pirate.Stun <= 0;
                // Priority is bailing, then mallet work, then the pistol; tagging forces the
                // pistol even when not carrying.
                bool bailing = carrying && pirate.Bail > 0;
                bool whacking = carrying && !bailing && (pirate.PatchTicks > 0 || pirate.Swing > 0);
                bool tagging = shown && pirate.TagReaction < 0 && pirate.Stun > 0 && pirate.Splash <= 0;
                bool aiming = tagging || (carrying && !whacking && !bailing && pirate.Clap <= 0 && pirate.Dive <= 0 &&
                    pirate.TauntTime <= 0 && !race.Done && !race.Lobby && race.Party.Mode != Mode.Trial);
                g.Sidearm.gameObject.SetActive(aiming);
                g.Sling.gameObject.SetActive(aiming);
                if (aiming)
                {
                    CrewMotion motion = view.Motion;
                    // The holster spot, offset from the hips in the body's facing.
                    Vector3 chest = motion.Hips.position + view.Feet.rotation * new Vector3(0.195f, 0.337f, -0.195f);
                    Quaternion top = view.Feet.rotation * Quaternion.Euler(37, -98, -86);
                    float focus = motion.Focus;
                    // focus 0 keeps the holstered angle; focus 1 takes the full look rotation.
                    Quaternion direction = focus > 0
                        ? Quaternion.Slerp(top, motion.Look, focus) // level at the mark, through the sights
                        : top;
                    Vector3 grip = motion.Hand + direction * new Vector3(-0.04f, 0.057f, 0.12f);
                    // Blends from holster to hand by focus, swinging out sideways on the way: 0.17
                    // m out at focus 0.5 and none at either end.
                    Vector3 raised = Vector3.Lerp(chest, grip, focus);
                    raised += view.Feet.right * (0.17f * Mathf.Sin(Mathf.PI * focus));
                    // A new tag shows as TagWait rising above last frame's value.
                    bool fresh = tagging && pirate.TagWait > g.LastTag;
                    // If the pistol was already aimed last frame, the release point is read before
                    // it moves, from where it was aimed. Otherwise it is read after the pose
                    // below.
                    if (fresh && g.Aimed)
                        g.Release = TagTip(slot);
                    g.Sidearm.SetPositionAndRotation(raised, direction);
                    g.Sling.SetPositionAndRotation(chest, top);
                    if (fresh && !g.Aimed)
                        g.Release = TagTip(slot);
                }
                // Counts as aimed only when raised past focus 0.8 and not tagging; the next
                // frame's release test reads it.
                g.Aimed = aiming && !tagging && view.Motion.Focus > 0.8f;
                // Updated every frame, so the next frame's rise test compares against this one.
                g.LastTag = pirate.TagWait;

                g.Pail.gameObject.SetActive(bailing);
                g.Hammer.gameObject.SetActive(whacking);
                // The held tool follows the hand; the water only shows while Bail lies between
                // 0.22 and 0.54.
                if (whacking || bailing)
                {
                    (bailing ? g.Pail : g.Hammer).SetPositionAndRotation(view.Motion.Hand, view.Motion.HeldRotation);
                    // the bucket only shows its water partway through the bail
                    g.Fill.gameObject.SetActive(pirate.Bail is < 0.54f and > 0.22f);
                }

                // the instant a bucket empties, its water flies off along the boat's heading;
                // boarding another deck throws a splash in the team's colour
                if (shown && pirate.Grounded)
                {
                    // The boat's 2D velocity maps X to world x and Y to world z.
                    Ship boat = race.Ships[pirate.Deck];
                    Vector3 lastAlong = new Vector3(boat.Velocity.X, 0, boat.Velocity.Y);
                    // Fires once when Bail crosses 0.215 going down: a last value of 0.23 and a
                    // current 0.20 emits, while a following 0.18 does not.
                    if (g.LastBail > 0.215f && pirate.Bail <= 0.215f && bailing)
                        Scatter(g, g.Pail.position,
                            lastAlong + view.Feet.forward * 7.3f + Vector3.up * 3f, true, Color.cyan);

                    // Fires when last frame had no deck (negative) and the crew member now stands
                    // on a deck other than its own team's.
                    if (g.LastDeck < 0 && pirate.Deck != team)
                        Scatter(g, view.Feet.position + Vector3.up * 0.18f,
                            lastAlong, false, Tint(team));
                }
                // Stored after the tests, so the next frame compares against this frame.
                g.LastDeck = pirate.Deck;
                g.LastBail = pirate.Bail;

                // Saved latches when a rescue is running and the crew member was swimming last
                // frame, since Swimming is only updated afterward; it clears when the rescue ends.
                if (pirate.Rescue <= 0)
                    g.Saved = false;
                else if (g.Swimming)
                    g.Saved = true; // there and back counts
                g.Swimming = shown && pirate.Splash > 0; // in the water, rescuable or not
                // The rope shows only while a latched rescue is still running.
                bool towing = shown && g.Saved && pirate.Rescue > 0;
                g.Ring.gameObject.SetActive(g.Swimming || towing);
                g.Rope.enabled = towing;
                if (g.Swimming)
                {
                    // The ring's last in-water position; Draw reads it on the next frame as the
                    // point the haul starts from.
                    g.Start = view.Feet.position + Vector3.up * 1.27f;
                    g.Ring.SetPositionAndRotation(g.Start, Quaternion.Euler(7 * Mathf.Sin(time * 3), time * 25, 4));
                }

                if (towing)
                {
                    // Rescue 0.9 gives 0, 0.45 gives 0.5, and 0 or below gives 1, lowering the
                    // ring from 1.27 m to 0.91 m above the feet.
                    float lift = Mathf.Clamp01(1 - pirate.Rescue / 0.9f);
                    // The rope runs from the teammate's hand to the ring.
                    Vector3 handed = people[bencher].Motion.Hand;
                    Vector3 ashore = view.Feet.position + Vector3.up * Mathf.Lerp(1.27f, 0.91f, lift);
                    g.Ring.SetPositionAndRotation(ashore, Quaternion.Euler(19 * Mathf.Sin(Mathf.PI * lift * 2), time * 25, 0));
                    for (int i = 0; i < g.Rope.positionCount; i++)
                    {
                        // The rope sags by 0.48 × sin(π·along): none at the ends and 0.48 m at the
                        // middle point.
                        float along = i / (float)(g.Rope.positionCount - 1);
                        g.Rope.SetPosition(i, Vector3.Lerp(handed, ashore, along) -
                            Vector3.up * (0.48f * Mathf.Sin(Mathf.PI * along)));
                    }
                }
            }
        }

        /// The deck's teak: planks with caulked seams, grain streaks, knots and nail heads,
        /// worn patches where crews stand, and a darker edge along the hull's outline.
        private Texture2D DeckFinish()
        {
            // Multiplies RGB by light, capping each at 255, and forces alpha to 255.
            Color32 Shade(Color32 rb, float light) => new Color32(
                (byte)Mathf.Min(255, rb.r * light), (byte)Mathf.Min(255, rb.g * light), (byte)Mathf.Min(255, rb.b * light), 255);

            // 800 columns by 1600 rows at 100 pixels per metre. Row r maps to deck z = r/100 - 7
            // and column c to x = (c - 400)/100; a pixel's index is row·800 + column.
            Color32[] pixels = new Color32[800 * 1600];

            // A worn oval centred on a deck position, in metres from the texture's middle
            void Contact(float sx, float sy, float rx, float rz, float strength)
            {
                // A deck point (sx, sy) in metres maps to column 400 + 100·sx and row 700 +
                // 100·sy; the loops clamp to the texture.
                int cx = Mathf.RoundToInt(400 + sx * 100), cz = Mathf.RoundToInt(700 + sy * 100);
                int halfX = Mathf.CeilToInt(rx * 100), halfZ = Mathf.CeilToInt(rz * 100);
                for (int z = Mathf.Max(0, cz - halfZ); z <= Mathf.Min(1599, cz + halfZ); z++)
                for (int x = Mathf.Max(0, cx - halfX); x <= Mathf.Min(799, cx + halfX); x++)
                {
                    float u = (x - cx) / (float)halfX, v = (z - cz) / (float)halfZ;
                    // press is 1 at the centre and 0 on the ellipse's edge. Brightness becomes 1 -
                    // strength·press², so strength 0.56 leaves 0.44 at the centre.
                    float press = Mathf.Max(0, 1 - u * u - v * v);
                    int index = z * 800 + x;
                    pixels[index] = Shade(pixels[index], 1 - strength * press * press);
                }
            }

            // A fixed seed makes the same deck texture on every run.
            System.Random plank = new System.Random(2417);
            // Twenty strips of 40 columns, each one plank wide, with the planks running along the
            // rows.
            for (int strip = 0; strip < 800; strip += 40)
            {
                // Staggers the butt joints: strip 0 starts at -300 and strip 1 at -300 + 137 =
                // -163. Planks starting above row 0 are clipped.
                int startX = -300 + strip / 40 * 137 % 300;
                while (startX < 1600)
                {
                    // Plank lengths of 265 to 381 rows and a shade shift of -12 to 15 (upper
                    // bounds exclusive).
                    int endX = startX + plank.Next(265, 382), Shrink = plank.Next(-12, 16);
                    Color32 plankColour = new Color32((byte)(200 + Shrink), (byte)(122 + Shrink), (byte)(65 + Shrink / 2), 255);
                    int phase = plank.Next(400);
                    // x here is the row, along the plank; rows outside 0..1599 are skipped.
                    for (int x = Mathf.Max(startX, 0); x < Mathf.Min(endX, 1600); x++)
                    {
                        // Along the plank, rows 0–1 and the last row are dark caulk (0.52), rows
                        // 2–4 are bright (1.16), and the three rows before the last are dim
                        // (0.81).
                        int distance = x - startX, rift = endX - 1 - x;
                        // a thin run of caulk between planks, shadow on one side
                        // and an edge lifted proud on the other
                        float join = distance < 2 || rift == 0 ? 0.52f
                            : distance < 5 ? 1.16f : rift < 4 ? 0.81f : 1;
                        // a gentle serpentine along the run
                        float wander = 1.6f * Mathf.Sin((x + phase) * 0.042f) + 0.7f * Mathf.Sin((x - phase) * 0.085f);
                        // Across the strip, columns 0, 1 and 39 are caulk (0.51), columns 2–3 are
                        // dim and 36–38 bright, matching the end joints.
                        for (int lateral = 0; lateral < 40; lateral++)
                        {
                            float width = lateral < 2 || lateral == 39 ? 0.51f
                                : lateral < 4 ? 0.79f : lateral >= 36 ? 1.17f : 1;
                            Color32 grain = plankColour;
                            // One grain line near column 11, wandering with the sine sum, lowers
                            // the multiplier by 0.055, but only between rows 28 and 94 of the
                            // plank.
                            pixels[x * 800 + strip + lateral] = Shade(grain, width * join +
                                (Mathf.Abs(lateral - 11 - wander) < 1.1f && distance > 28 && distance < 94 ? -0.055f : 0));
                        }
                    }
                    // Seven streaks per plank; boards 0, 3 and 6 lighten by 1.08 and the rest
                    // darken to 0.925.
                    for (int board = 0; board < 7; board++) // dark cracks and light streaks
                    {
                        int lateral = plank.Next(7, 33), length = plank.Next(27, 105);
                        // The start row leaves 14 rows at each end. The shortest plank (265) minus
                        // the longest streak (104) still leaves room, so Next's bounds stay
                        // ordered.
                        int cz = plank.Next(startX + 14, endX - length - 14);
                        float stroke = board % 3 == 0 ? 1.08f : 0.925f;
                        for (int i = 0; i < length; i++)
                        {
                            int z = cz + i;
                            // Skips rows outside the texture, since the first and last planks of a
                            // strip overhang its ends.
                            if ((uint)z >= 1600)
                                continue;
                            float along = i / (float)length;
                            int centre = lateral + Mathf.RoundToInt(1.55f * Mathf.Sin(5 * along + board));
                            // The streak is widest mid-run (the half-width rounds to 1) and
                            // wanders up to 2 columns, so it stays within columns 4..35 of the
                            // strip.
                            int halfWidth = Mathf.RoundToInt(1.45f * Mathf.Sin(Mathf.PI * along));
                            for (int b = centre - halfWidth; b <= centre + halfWidth; b++)
                            {
                                int index = z * 800 + strip + b;
                                pixels[index] = Shade(pixels[index], stroke);
                            }
                        }
                    }

                    // one plank in four has a knot: dark eye, light ring, darker rim
                    if (plank.Next(4) == 0)
                    {
                        // The knot is placed at least 52 rows from each plank end, centred on
                        // column 19. It is an ellipse 13 columns by 43 rows, repainted from the
                        // plank colour over grain and streaks.
                        int knotAt = plank.Next(startX + 52, endX - 52);
                        for (int dz = -21; dz <= 21; dz++)
                        for (int dx = -6; dx <= 6; dx++)
                        {
                            if ((uint)(knotAt + dz) >= 1600)
                                continue;
                            // grain is the ellipse measure, 0 at the centre and 1 on its edge.
                            // Below 0.17 it paints a dark eye (0.73), below 0.62 a light ring
                            // (1.06), then a darker rim (0.89).
                            float grain = dx * dx / 36f + dz * dz / 441f;
                            if (grain < 1)
                                pixels[(knotAt + dz) * 800 + strip + 19 + dx] = Shade(plankColour,
                                    grain < 0.17f ? 0.73f : grain < 0.62f ? 1.06f : 0.89f);
                        }
                    }

                    // a nail head near each end of the plank
                    foreach (int stamp in new[] { startX + 10, endX - 10 })
                        for (int dz = -2; dz <= 2; dz++)
                        for (int dx = -2; dx <= 2; dx++)
                        {
                            // Nails sit 10 rows from each end on column 20. The distance test
                            // drops the four corners of the 5×5 block; the top row is lit (1.14)
                            // and the rest is dark (0.57).
                            if ((uint)(stamp + dz) >= 1600 || dx * dx + dz * dz > 5)
                                continue;
                            pixels[(stamp + dz) * 800 + strip + 20 + dx] = Shade(plankColour,
                                dz == -2 ? 1.14f : 0.57f);
                        }
                    // The next plank butts directly onto this one.
                    startX = endX;
                }
            }

            // wear where the crews stand: the hatch, the bow, the wheel, the chest and the rails
            Contact(0, -0.6f, 0.77f, 0.75f, 0.56f);
            // Each wear patch takes a deck position, half-sizes in metres and a strength; the rail
            // patches inside the loop are mirrored to both sides.
            Contact(0, 5.28f, 0.73f, 0.72f, 0.55f);
            Contact(0, Course.Wheel.Y + 0.83f, 0.72f, 0.59f, 0.56f);
            Contact(0, Course.Chest.Y, 1.42f, 1.38f, 0.53f);
            for (int side = -1; side <= 1; side += 2)
            {
                Contact(side * 2.48f, 0, 1.22f, 0.91f, 0.54f);
                Contact(side * 1.75f, -1.78f, 1.09f, 1.36f, 0.45f);
            }

            // darken the planks along the hull's outline
            for (int sz = 10; sz < 1535; sz++)
            {
                // For rows 10..1534 (deck z -6.9 to 8.34), cut is the half-width in pixels from
                // Deck.Width. From each edge, columns from 2 outside to 56 inside are darkened,
                // stopping before the centre line.
                int cut = Mathf.RoundToInt(100 * Deck.Width(sz * 0.01f - 7f));
                for (int flank = -1; flank <= 1; flank += 2)
                for (int bitsy = -2; bitsy <= 56 && bitsy < cut; bitsy++)
                {
                    // For cut 250 on the left flank, bitsy -2 gives column 148 and bitsy 56 gives
                    // column 206.
                    int index = sz * 800 + 400 + flank * (cut - bitsy);
                    // Brightness is 0.58 up to 7 pixels inside the edge, then rises smoothly to 1
                    // at 56 pixels inside.
                    pixels[index] = Shade(pixels[index], 0.58f +
                        0.42f * Mathf.SmoothStep(0, 1, (bitsy - 7) / 49f));
                }
            }

            // Mipmapped; Apply(true, true) builds the mip chain and releases the CPU copy, so the
            // pixels cannot be read back afterward.
            Texture2D deck = new Texture2D(800, 1600, TextureFormat.RGBA32, true) { name = "Teak, caulk and treenails" };
            // Clamp keeps edge pixels from wrapping onto the opposite side.
            deck.wrapMode = TextureWrapMode.Clamp;
            deck.filterMode = FilterMode.Trilinear;
            deck.anisoLevel = 8;
            deck.SetPixels32(pixels);
            deck.Apply(true, true);
            runtimeAssets.Add(deck);
            return deck;
        }

        public static Color Tint(int index) => Colours[index % 4];

        internal Transform CrewFeet(int seat) => people[seat].Feet;
        internal Transform Hull(int i) => boats[i].Hull;

        /// <summary>
        /// Returns one shared material per colour, so parts painted alike share it and compare
        /// equal by reference.
        /// </summary>
        private Material Finish(Color color)
        {
            if (finishes.TryGetValue(color, out Material shared))
                return shared;

            Material material = new Material(lit) { color = color, enableInstancing = true };
            material.SetFloat("_Smoothness", 0.17f);
            finishes.Add(color, material);
            runtimeAssets.Add(material);
            return material;
        }

        /// <summary>
        /// Decking maps to the one textured deck, and each named paint maps to a cached Finish. Any
        /// other paint takes the tint of team `player`. Light uses channel values above 1.
        /// </summary>
        private Material Palette(Shipwright.Paint paint, int player) => paint switch
        {
            Shipwright.Paint.Decking => decking,
            Shipwright.Paint.Keel => Finish(new Color32(42, 32, 49, 255)),
            Shipwright.Paint.Walnut => Finish(new Color32(100, 47, 34, 255)),
            Shipwright.Paint.Teak => Finish(new Color32(190, 111, 60, 255)),
            Shipwright.Paint.Honey => Finish(new Color32(211, 137, 76, 255)),
            Shipwright.Paint.Gold => Finish(new Color32(255, 178, 44, 255)),
            Shipwright.Paint.Ivory => Finish(new Color32(255, 239, 186, 255)),
            Shipwright.Paint.Light => Finish(new Color(2, 1.7f, 0.84f)),
            Shipwright.Paint.Scarlet => Finish(new Color32(217, 40, 57, 255)),
            Shipwright.Paint.Navy => Finish(new Color32(30, 46, 85, 255)),
            Shipwright.Paint.Azure => Finish(new Color32(50, 147, 193, 255)),
            _ => Finish(Tint(player))
        };

        /// <summary>
        /// Parents without keeping the world pose, so pos is local to the parent.
        /// </summary>
        private static Transform Child(Transform parent, string name, Vector3 pos = default)
        {
            Transform child = new GameObject(name).transform;
            child.SetParent(parent, false);
            child.localPosition = pos;
            return child;
        }

        /// One Shipwright mesh, made once; returns a factory that places it under a parent.
        /// Each submesh gets the paint named for it; cloth takes the rigging shader instead.
        private Func<Transform, int, Transform> Part(string name, Action<Shipwright> make, bool cloth = false)
        {
            // The mesh is built once, when Part is called. Each call of the returned factory adds
            // a new child with that mesh, and id picks the team tint for team-coloured paints.
            // Cloth instances get fresh rigging materials, so no sail material is shared between
            // instances.
            Shipwright shipwright = new Shipwright();
            make(shipwright);
            Mesh mesh = shipwright.Finish(name, out Shipwright.Paint[] palette);
            // Registered once, since the factory reuses the same mesh for every instance.
            runtimeAssets.Add(mesh);
            return (parent, id) =>
            {
                Transform part = Child(parent, name);
                part.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
                MeshRenderer renderer = part.gameObject.AddComponent<MeshRenderer>();
                renderer.sharedMaterials = Array.ConvertAll(palette, paint => Palette(paint, id));
                if (cloth)
                {
                    // Reads back the array just set and copies each colour into a new rigging
                    // material.
                    Material[] paints = renderer.sharedMaterials;
                    for (int p = 0; p < paints.Length; p++)
                    {
                        Material sail = new Material(rigging);
                        sail.SetColor("_BaseColor", paints[p].color);
                        runtimeAssets.Add(sail);
                        paints[p] = sail;
                    }
                    renderer.sharedMaterials = paints;
                }
                return part;
            };
        }

        /// <summary>
        /// Order matters. decking must exist before any factory runs, since Palette returns it.
        /// Hulls and crews must exist before deckArt.Build and BuildWardrobe. BuildPowers runs
        /// last, so the ghost materials cover the wardrobe parts already on each hull.
        /// </summary>
        public void Build()
        {
            decking = new Material(lit) { name = "Bevelled teak", mainTexture = DeckFinish(), enableInstancing = true };
            decking.SetFloat("_Smoothness", 0.14f);
            runtimeAssets.Add(decking);
            trim = new MaterialPropertyBlock();
            // The factories are made once here and shared by all four boats.
            Func<Transform, int, Transform> hull = Part("Clipper", make => make.Hull());
            Func<Transform, int, Transform> wheel = Part("Helm", make => make.Wheel(), true);
            Func<Transform, int, Transform> mainRig = Part("Main rig", make => make.Rig(0), true);
            Func<Transform, int, Transform> foreRig = Part("Fore rig", make => make.Rig(1), true);
            Func<Transform, int, Transform> mainShrouds = Part("Main shrouds", make => make.Shrouds(false), true);
            Func<Transform, int, Transform> foreShrouds = Part("Fore shrouds", make => make.Shrouds(true), true);
            Func<Transform, int, Transform> jibs = Part("Jibs", make => make.Jibs(), true);
            Func<Transform, int, Transform> prize = Part("Doubloon", make => make.Prize());
            Func<Transform, int, Transform> badge = Part("Ripple", make => make.Ring());

            Material mark = new Material(Shader.Find("Regatta/Signal Colours"));
            runtimeAssets.Add(mark);
            // One Whitewater serves all boats, shown as a single decoration at this transform's
            // origin with the mark material.
            surf = new Whitewater();
            runtimeAssets.Add(surf.Mesh);
            Decoration(transform, surf.Mesh, mark, "Whitewater");

            // Boat n is built with id n, so its team-coloured parts take Tint(n).
            for (int n = 0; n < boats.Length; n++)
            {
                BoatView view = boats[n] = new BoatView();
                view.Hull = hull(transform, n);
                // The tether lives under this transform and uses world positions. The fuse below
                // sits under the hull with local points, so it rides the hull.
                view.Tether = Child(transform, "Grapple rope").gameObject.AddComponent<LineRenderer>();
                view.Tether.sharedMaterial = mark;
                view.Tether.positionCount = 13;
                view.Tether.widthMultiplier = 0.105f;
                view.Tether.startColor = view.Tether.endColor = new Color32(183, 119, 53, 255);
                view.Tether.enabled = false;
                view.Fuse = Child(view.Hull, "Burning fuse").gameObject.AddComponent<LineRenderer>();
                view.Fuse.sharedMaterial = mark;
                view.Fuse.useWorldSpace = false;
                view.Fuse.positionCount = 17;
                view.Fuse.widthMultiplier = 0.095f;
                view.Fuse.enabled = false;
                view.Helm = wheel(view.Hull, n);
                // Raised to the deck height at the wheel's z and set 0.56 m ahead of Course.Wheel
                // along z.
                view.Helm.localPosition = new Vector3(0, 1 + Deck.Height(Course.Wheel.Y), Course.Wheel.Y + 0.56f);
                view.Wheel = view.Helm.GetComponent<MeshRenderer>();
                view.Spars[0] = mainRig(view.Hull, n).GetComponent<MeshRenderer>();
                view.Spars[1] = foreRig(view.Hull, n).GetComponent<MeshRenderer>();
                view.Ladders[0] = mainShrouds(view.Hull, n).GetComponent<MeshRenderer>();
                view.Ladders[1] = foreShrouds(view.Hull, n).GetComponent<MeshRenderer>();
                view.Jibs = jibs(view.Hull, n).GetComponent<MeshRenderer>();
                view.Chest = Instantiate(chest, view.Hull).transform;
                view.Chest.localPosition = new Vector3(0, 0.12f, Course.Chest.Y);
                view.Chest.localRotation = Quaternion.Euler(0, 180, 0);
                foreach (Collider collider in view.Chest.GetComponentsInChildren<Collider>())
                    collider.enabled = false; // placed art only
                // The spinning prize above the chest; Draw shows it only while the ship holds no
                // loot.
                view.Prize = prize(view.Hull, n);
            }

            deckArt = GetComponent<DeckArt>();
            // Needs the finished hulls.
            deckArt.Build(Array.ConvertAll(boats, boat => boat.Hull));

            // One shared material and quad for every crew's contact shadow
            Material shade = new Material(Resources.Load<Shader>("CrewContact"));
            // A 1.02 m by 0.72 m quad in the local XZ plane, shared by every crew's contact shade.
            Mesh quad = new Mesh { name = "Boot contact" };
            quad.vertices = new[]
            {
                new Vector3(-0.51f, 0, -0.36f), new Vector3(-0.51f, 0, 0.36f),
                new Vector3(0.51f, 0, 0.36f), new Vector3(0.51f, 0, -0.36f)
            };
            quad.triangles = new[] { 0, 1, 2, 0, 2, 3 };
            runtimeAssets.Add(shade);
            runtimeAssets.Add(quad);
            // Seats 0..3 are skippers and 4..7 mates; n % 4 is the team.
            for (int n = 0; n < people.Length; n++)
            {
                int team = n % 4;
                bool bencher = n >= 4;
                PirateView view = people[n] = new PirateView();
                view.Feet = Child(transform, bencher ? "First mate" : "Skipper");
                // Skippers use rig team % count and mates the rig two further on, so with four
                // rigs team 0's mate uses rig 2.
                view.Motion = new CrewMotion(view.Feet, crew[(team + (bencher ? 2 : 0)) % crew.Length], idle, run, jump);
                // Badge and Pulse are two ripple rings in the team's tint. Draw places the badge
                // at the feet and the pulse for claps, splashes and swimming.
                view.Badge = badge(transform, team);
                view.Badge.localScale = Vector3.one * 0.57f;
                view.Pulse = badge(transform, team);
                view.Contact = Child(view.Feet, "Contact shade");
                view.Contact.gameObject.AddComponent<MeshFilter>().sharedMesh = quad;
                MeshRenderer shadow = view.Contact.gameObject.AddComponent<MeshRenderer>();
                shadow.sharedMaterial = shade;
                shadow.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                shadow.receiveShadows = false;
            }

            // The wardrobe needs the crew bones and hulls; powers read each hull's renderers after
            // the wardrobe parts exist.
            BuildWardrobe();
            BuildGear();
            BuildPowers();
        }

        /// <summary>
        /// poses is indexed by seat, and poses 0..3 also carry each boat's hull position, heading
        /// and helm. local is the local seat, or negative for none.
        /// </summary>
        public void Draw(Race race, MotionPose[] poses, int local, Camera cam, float time, float stationAim = 0,
            float deckFocus = 0, float lift = 0)
        {
            // Dress runs first, so each boat's Sails points at the visible cloth before the sail
            // loop.
            Dress(race, time);
            Ship[] ships = race.Ships;
            Pirate[] pirates = race.Pirates;
            float dt = Time.deltaTime;
            // The results clock runs only while the race is done in the same round as last frame,
            // and it stops at 9 seconds.
            if (!race.Done || race.Round != resultsRound)
                resultsTime = 0;
            // Read before resultsRound is overwritten, so it is true only on the first frame of a
            // round.
            bool newRound = resultsRound != race.Round;
            resultsRound = race.Round;
            if (race.Done)
                resultsTime = Mathf.Min(9, resultsTime + dt);
            // Adding the results clock keeps every time-driven motion moving during the winner
            // shot.
            time += resultsTime;
            // Clears the spray lists and stores the camera before any boat adds spray; Upload
            // after the loop sends it all in one mesh.
            surf.Begin(cam, Calm);

            for (int n = 0; n < boats.Length; n++)
            {
                BoatView view = boats[n];
                Ship ship = ships[n];
                // A boat that is out stays visible for 3 seconds of race time after OutAt, results
                // time included.
                bool shown = race.Contestant(n) && (!ship.Out || race.Time + resultsTime - ship.OutAt < 3);
                boats[n].Hull.gameObject.SetActive(shown);
                if (!shown)
                    continue;

                float heading = poses[n].Heading * Mathf.Rad2Deg;
                float yawRate = Mathf.Clamp(poses[n].YawRate, -1, 1);
                // Clears the smoothed lean, list and sail tears when the round changes.
                if (view.Round != race.Round)
                {
                    view.Round = race.Round;
                    view.List = view.Lean = 0;
                    Array.Clear(view.Tears, 0, 2);
                }
                // Exponential easing at rate 8: at 60 fps each frame moves about 12.5% toward the
                // clamped yaw rate.
                view.Lean = Mathf.Lerp(view.Lean, yawRate, 1 - Mathf.Exp(-8 * dt));

                // sinking: roll over, then plunge, pitching the bow up on the way
                float sinking = ship.Sunk > 0 ? Mathf.Min(3, 6 - ship.Sunk + resultsTime) : 0;
                // sinking is 6 - Sunk plus results time, capped at 3. For sinking 1 the roll is
                // full, the plunge is only starting ((1 - 0.87)/2 = 0.065) and the pitch is about
                // halfway (1/1.84 ≈ 0.54), since SmoothStep clamps.
                float roll = Mathf.SmoothStep(0, 1, sinking * 1.1f);
                float plunge = Mathf.SmoothStep(0, 1, (sinking - 0.87f) / 2);
                float pitch = Mathf.SmoothStep(0, 1, sinking / 1.84f);
                Vector3 position = new Vector3(poses[n].Hull.X, 0, poses[n].Hull.Y);
                float swell = Scenery.Surface(position.x, position.z) * 0.62f + 0.044f * Mathf.Sin(time * 2.6f + n);
                // An oscillation whose size shrinks with Impact, reaching zero when Impact does.
                float shake = Calm ? 0 : ship.Impact * Mathf.Sin(ship.Impact * 26);

                // list toward the side that is leaking
                int leaks = 0;
                // Holes 0..2 count toward one side and 3..5 toward the other. With no leaks, even
                // boats list one way and odd boats the other.
                for (int hole = 0; hole < 6; hole++)
                    if (ship.Leaking(hole))
                        leaks += hole < 3 ? 1 : -1;
                float side = leaks != 0 ? Mathf.Sign(leaks) : n % 2 == 0 ? 1 : -1;
                // Two leaks on the first side with Water 0.5 give 0.5 × 9 = 4.5 degrees; with no
                // leaks the factor is 2.
                float list = side * ship.Water * (leaks == 0 ? 2 : 7 + Mathf.Abs(leaks));
                // Eased at rate 3, and snapped back to 0 once the hull holds no water.
                view.List = ship.Water <= 0 ? 0 : Mathf.Lerp(view.List, list, 1 - Mathf.Exp(-3 * dt));
                float heel = side * (roll * 18 + plunge * 39) + view.List * (Calm ? 0.45f : 1);
                float bob = Calm ? 0 : Mathf.Sin(sinking * 9) * Mathf.Exp(-sinking * 2.2f);
                // One full sine over a flight: 0 at Flight 1.55, -9 degrees at 1.16, 0 again at
                // 0.78 and +9 at 0.39.
                float flight = Calm ? 0 : -9 * Mathf.Sin(2 * Mathf.PI * (1 - ship.Flight / 1.55f));
                // Height is 1.6 plus altitude and swell, lowered 0.55 m per unit of water, 0.98 m
                // by the roll and up to 14 m by the plunge.
                view.Hull.SetPositionAndRotation(
                    position + Vector3.up * (1.6f + poses[n].Altitude + swell - 0.55f * ship.Water - roll * 0.98f - 14 * plunge + 0.5f * bob),
                    Quaternion.Euler(flight + (ship.Boost > 0 ? -2 : 0) + 4 * shake + pitch * 39 - 8 * bob + ship.Water * 2, heading,
                        -4 * view.Lean + ship.Water * 1.8f * Mathf.Sin(time * 1.4f) + shake * 9 + heel + 0.75f * Mathf.Sin(time * 2 + n)));
                // The wheel turns 118 degrees per unit of helm.
                view.Helm.localRotation = Quaternion.Euler(0, 0, -poses[n].Helm * 118);

                // reef the sails out of the way when the local camera sits behind them
                bool ours = local >= 0 && (pirates[local].Deck == n || n == local % 4);
                Vector3 eye = view.Hull.InverseTransformPoint(cam.transform.position);
                // Uses the camera's hull-space z: -0.5 gives 0 and -7 or further gives 1, so at
                // -3.75 reefing is 0.5.
                float reefing = ours ? Mathf.SmoothStep(0, 1, Mathf.InverseLerp(-0.5f, -7, eye.z)) : 0;
                for (int yard = 0; yard < 2; yard++)
                {
                    // Reef targets are 0.56 for the main and 0.43 for the fore, approached at 3
                    // units per second.
                    float target = (yard == 0 ? 0.56f : 0.43f) * reefing;
                    view.Reef[yard] = Mathf.MoveTowards(view.Reef[yard], target, dt * 3);
                    float scale = 1.08f / (0.86f * Shipwright.Reach(yard == 1).z);
                    // Tears head to 1 when SailDamage exceeds the yard index: damage 1 tears the
                    // main, and 2 tears both.
                    view.Tears[yard] = Mathf.MoveTowards(view.Tears[yard], ship.SailDamage > yard ? 1 : 0, dt * 6);
                    trim.SetVector("_Trim", new Vector4(scale, view.Reef[yard], 0.022f * Mathf.Sin(time * 2.3f + n + yard), view.Tears[yard]));
                    trim.SetFloat("_Flutter", Calm ? 0.15f : 1);
                    view.Sails[yard].SetPropertyBlock(trim);
                }

                // Chest and prize show only while the ship holds no loot.
                view.Chest.gameObject.SetActive(ship.Loot <= 0);
                view.Prize.gameObject.SetActive(ship.Loot <= 0);
                view.Prize.localPosition = new Vector3(0, 1.38f + 0.1f * Mathf.Sin(time * 3 + n), Course.Chest.Y);
                view.Prize.localRotation = Quaternion.Euler(0, time * 100, 0);
                // Records this boat's stern in its wake history and adds its spray; sinking is
                // passed as the wreck age, which is at most 3.
                surf.Draw(view.Wake, position, heading, ship, race.Round, time, n, sinking);
            }
            surf.Upload();
            // Drawn after every hull is placed, so the deck art follows this frame's hulls.
            deckArt.Draw(race, local, time, Calm, stationAim, deckFocus, lift);

            for (int n = 0; n < people.Length; n++)
            {
                Pirate pirate = pirates[n];
                // The per-boat lines are drawn inside the crew loop, for seats 0..3.
                if (n < 4)
                {
                    LineRenderer fuse = boats[n].Fuse;
                    fuse.enabled = ships[n].FuseTicks > 0;
                    if (fuse.enabled)
                    {
                        fuse.startColor = new Color(1, 0.16f, 0.02f);
                        fuse.endColor = new Color(1, 0.72f + 0.25f * Mathf.Sin(24 * time), 0.1f);
                        for (int i = 0; i <= 16; i++)
                        {
                            // The fuse spirals upward with a 0.55 m radius around the point at
                            // Deck.Mast.Y. FuseTicks 300 spans along 0..1 and reaches 2.45 m up;
                            // 150 gives half the length.
                            float along = i / 16f * ships[n].FuseTicks / 300f;
                            fuse.SetPosition(i, new Vector3(0.55f * Mathf.Sin(along * Mathf.PI * 3), 0.55f + along * 1.9f,
                                Deck.Mast.Y + 0.55f * Mathf.Cos(along * Mathf.PI * 3)));
                        }
                    }

                    LineRenderer tether = boats[n].Tether;
                    // The index of the boat this one is hooked to, or negative for none.
                    int hooked = ships[n].Hook;
                    tether.enabled = hooked >= 0;
                    if (hooked >= 0)
                    {
                        Vector3 from = boats[n].Hull.position + Vector3.up * 1.2f;
                        Vector3 to = boats[hooked].Hull.position + Vector3.up * 1.2f;
                        for (int i = 0; i <= 12; i++)
                        {
                            float along = i / 12f;
                            // Sags 0.65 m at the midpoint.
                            tether.SetPosition(i, Vector3.Lerp(from, to, along) - Vector3.up * (0.65f * Mathf.Sin(Mathf.PI * along)));
                        }
                    }
                }

                MotionPose pose = poses[n];
                PirateView view = people[n];
                int team = n % 4;
                // A crew member is hidden once its own team's ship has sunk.
                bool shown = race.Active(n) && ships[team].Sunk <= 0;
                view.Feet.gameObject.SetActive(shown);
                view.Badge.gameObject.SetActive(shown && pirate.Grounded);
                view.Contact.gameObject.SetActive(shown && pirate.Grounded && pirate.Splash <= 0);
                bool swimming = race.Swimming(pirate);
                // The pulse ring shows for claps, splashes and swimming.
                bool pulsing = pirate.Clap > 0 || pirate.Splash > 0 || swimming;
                view.Pulse.gameObject.SetActive(pulsing && race.Active(n) && ships[team].Sunk <= 0);
                if (pulsing)
                {
                    bool wet = pirate.Splash > 0 || swimming;
                    // Wet rings sit 0.08 m above the water; clap rings float at 2.32 m plus the
                    // pose height.
                    view.Pulse.position = new Vector3(pose.Feet.X,
                        wet ? Scenery.Surface(pose.Feet.X, pose.Feet.Y) + 0.08f : 2.32f + pose.Height, pose.Feet.Y);
                    // Wet rings grow from 0.97 to about 1.98 over each 0.72 s. Clap rings grow as
                    // Clap falls, from 0.25 at 0.28 to 2.59 at 0.1.
                    view.Pulse.localScale = Vector3.one * (wet
                        ? 0.97f + 1.4f * Mathf.Repeat(swimming ? time + n * 0.21f : -pirate.Splash, 0.72f)
                        : 0.25f + 13 * (0.28f - pirate.Clap));
                }
                if (!shown)
                    continue;

                // In a heist the crew member sinks from -1.12 to -3.32 as Splash falls from 2.5 to
                // 0; otherwise it bobs around -1.04.
                if (pirate.Splash > 0)
                    view.Feet.position = new Vector3(pose.Feet.X, race.Heist
                        ? -1.12f - 2.2f * Mathf.SmoothStep(0, 1, 1 - pirate.Splash / 2.5f)
                        : -1.04f + 0.091f * Mathf.Sin(time * 4), pose.Feet.Y);
                else if (swimming)
                    view.Feet.position = new Vector3(pose.Feet.X, Scenery.Surface(pose.Feet.X, pose.Feet.Y) - 1.12f, pose.Feet.Y);
                else if (pirate.Grounded)
                {
                    // Turns the crew's world position into the carrier's deck frame, then
                    // TransformPoint puts it on the hull as drawn, so the crew member rides the
                    // hull's roll, pitch and bob.
                    MotionPose carrier = poses[pirate.Deck];
                    System.Numerics.Vector2 onDeck = Course.Rotate(pose.Feet - carrier.Hull, -carrier.Heading);
                    Transform hull = boats[pirate.Deck].Hull;
                    view.Feet.position = hull.TransformPoint(onDeck.X, 0.025f + pose.Height, onDeck.Y);

                    // climbing a ladder up out of the water and over the rail
                    if (pirate.LadderSide != 0 && pirate.Mantle > 0)
                    {
                        // Mantle 1.15 gives climb 0, and 0 gives 1. Crossing the rail starts at
                        // climb 0.64, height reaches deck level by climb 0.76, and a 0.96 m arc
                        // lifts the body over the rail.
                        float climb = Mathf.Clamp01(1 - pirate.Mantle / 1.15f);
                        float over = Mathf.SmoothStep(0, 1, (climb - 0.64f) / 0.36f);
                        // The ladder's foot sits 3.89 m out on the side given by LadderSide, and
                        // 2.2 m back along z.
                        Vector3 foot = hull.TransformPoint(pirate.LadderSide * 3.89f, 0, -2.2f);
                        Vector3 at = Vector3.Lerp(foot, view.Feet.position, over);
                        at.y = Mathf.Lerp(Scenery.Surface(foot.x, foot.z) - 1.12f, view.Feet.position.y,
                            Mathf.SmoothStep(0, 1, climb / 0.76f)) + 0.96f * Mathf.Sin(Mathf.PI * over);
                        view.Feet.position = at;
                        view.Badge.gameObject.SetActive(false);
                    }

                    // hauled back aboard on the life ring
                    Gear gear = equipment[n];
                    // Uses Gear state from last frame's DrawGear, which runs after this loop.
                    if ((gear.Swimming || gear.Saved) && pirate.Rescue > 0 && gear.Round == race.Round)
                    {
                        // Rescue 0.9 gives haul 0 and 0.33 gives 1. The body lifts from the ring's
                        // water point in a 2.45 m arc, and the badge shows again once haul reaches
                        // 1.
                        float haul = Mathf.Clamp01((0.9f - pirate.Rescue) / 0.57f);
                        Vector3 water = gear.Start - Vector3.up * 1.27f;
                        view.Feet.position = Vector3.Lerp(water, view.Feet.position, Mathf.SmoothStep(0, 1, haul)) +
                            Vector3.up * (2.45f * Mathf.Sin(Mathf.PI * haul));
                        view.Badge.gameObject.SetActive(haul >= 1);
                    }
                    view.Badge.SetPositionAndRotation(view.Feet.position + hull.up * 0.023f, hull.rotation);
                    // No contact shade while the badge is hidden or the deck's ship is ghosted.
                    view.Contact.gameObject.SetActive(view.Badge.gameObject.activeSelf && ships[pirate.Deck].Ghost <= 0);
                }
                else
                    view.Feet.position = new Vector3(pose.Feet.X, 1.625f + pose.Height, pose.Feet.Y);

                // The local crew at a station faces the boat's heading plus the station's aim
                // angle.
                float facing = pirate.Station >= 0 && n == local
                    ? poses[team].Heading + Race.StationAngle(pirate.Station, stationAim)
                    : pose.Facing;
                // A bailer faces square to the rail on the side it stands, chosen by the sign of
                // its local x.
                if (pirate.Bail > 0 && pirate.Grounded)
                    facing = ships[pirate.Deck].Yaw + Mathf.Sign(ships[pirate.Deck].Local(pirate.P).X) * Mathf.PI * 0.5f;

                Transform station = null;
                // The crew member stands 1.35 m inboard of the station pivot at its current
                // height, facing outward; station 0 faces along -right.
                if (pirate.Station >= 0 && pirate.Grounded)
                {
                    station = deckArt.StationPivot(team, pirate.Station);
                    Vector3 outward = station.right * (pirate.Station == 0 ? -1 : 1);
                    Vector3 stand = station.position - outward * 1.35f;
                    stand.y = view.Feet.position.y;
                    view.Feet.position = stand;
                    view.Badge.position = stand + boats[team].Hull.up * 0.023f;
                    facing = Mathf.Atan2(outward.x, outward.z);
                }

                // Grounded crews use the deck they stand on; others use their own team's ship.
                int on = pirate.Grounded ? pirate.Deck : team;
                Ship aboard = ships[on];
                bool other = n != local;
                // Non-zero only when free to aim. Other seats ease toward 1 or 0 at 6 per second,
                // starting from 0 on a new round, while the local seat takes deckFocus.
                float focus = race.CanStand(pirate) && !pirate.Driving && pirate.Station < 0 && pirate.Stun <= 0 &&
                    pirate.Bail <= 0 && pirate.PatchTicks == 0 && pirate.Swing <= 0 && pirate.Clap <= 0 &&
                    pirate.Dive <= 0 && pirate.TauntTime <= 0
                    ? other
                        ? Mathf.MoveTowards(newRound ? 0 : view.Motion.Focus, pirate.Focused ? 1 : 0, dt * 6)
                        : deckFocus
                    : 0;
                // The local crew member turns toward the camera's yaw as it aims.
                if (!other && focus > 0)
                    facing = Mathf.LerpAngle(facing * Mathf.Rad2Deg, cam.transform.eulerAngles.y, focus) * Mathf.Deg2Rad;

                // The winner flag is set once the team has finished first. Bits 14–15 of the style
                // word are passed through.
                view.Motion.Pose(pirate, facing, boats[team].Helm, dt, time, aboard, race.Round, Calm,
                    ships[team].Finish > 0 && race.Rank(team) == 1, false, focus,
                    other ? Quaternion.Euler(pirate.Elevation * 90, facing * Mathf.Rad2Deg, 0) : cam.transform.rotation,
                    station, race.OnShore(pirate), race.Swimming(pirate), race.HeldPrize(n) >= 0, race.Styles[n] >> 14 & 3);

                // lay the contact shade along the deck's slope
                if (view.Contact.gameObject.activeSelf)
                {
                    Transform hull = boats[on].Hull;
                    // Samples Deck.Height 0.09 m either side of the feet and tilts the quad by
                    // atan2(rise, 0.18).
                    float z = hull.InverseTransformPoint(view.Feet.position).z;
                    float slope = Deck.Height(z + 0.09f) - Deck.Height(z - 0.09f);
                    view.Contact.SetPositionAndRotation(view.Feet.position + hull.up * 0.016f,
                        hull.rotation * Quaternion.Euler(-Mathf.Atan2(slope, 0.18f) * Mathf.Rad2Deg, 0, 0));
                }
            }

            // Gear and powers come after the crew is posed, so they read this frame's hands and
            // feet.
            DrawGear(race, time);
            DrawPowers(race, poses, local, cam, time);
        }

        private void OnDestroy()
        {
            // The null-conditional calls cover views that Build has not created.
            treasure.Dispose();
            foreach (PirateView view in people)
                view?.Motion?.Dispose();
            foreach (UnityEngine.Object asset in runtimeAssets)
                Destroy(asset);
        }

        /// The mystery barrel: striped staves, banded hoops, a jewelled lid with a star on top.
        private Mesh Cask()
        {
            // A point on a 16-segment circle (π/8 per step) at height y.
            Vector3 Point(int s, float y, float radius)
            {
                float angle = s * Mathf.PI / 8;
                return new Vector3(Mathf.Sin(angle) * radius, y, Mathf.Cos(angle) * radius);
            }

            Scenery.Facets facets = new Scenery.Facets();
            Color gold = new Color32(255, 179, 38, 255);
            Color purple = new Color32(94, 39, 145, 255);
            Color edge = new Color32(55, 23, 55, 255);
            Color cream = new Color32(255, 238, 144, 255);
            Color oak = new Color32(195, 95, 41, 255);

            // Each of the 16 staves gives the last 6% of its width to a dark seam, and the staves
            // alternate two oak colours.
            void Wood(float bottom, float bottomRadius, float top, float topRadius)
            {
                for (int s = 0; s < 16; s++)
                {
                    Vector3 a = Point(s, bottom, bottomRadius);
                    Vector3 b = Point(s + 1, bottom, bottomRadius);
                    Vector3 c = Point(s + 1, top, topRadius);
                    Vector3 d = Point(s, top, topRadius);
                    Vector3 seamLow = Vector3.Lerp(a, b, 0.94f);
                    Vector3 seamHigh = Vector3.Lerp(d, c, 0.94f);
                    facets.Quad(a, seamLow, seamHigh, d, s % 2 == 0 ? oak : (Color)new Color32(232, 142, 61, 255));
                    facets.Quad(seamLow, b, c, seamHigh, edge);
                }
            }

            // The two halves meet at y 0 with radius 1 and narrow to 0.83 at y -1 and y 1.
            Wood(-1, 0.83f, 0, 1);
            Wood(0, 1, 1, 0.83f);
            // Each hoop set is placed once below the middle and once above it.
            foreach (float h in new[] { -1f, 1f })
            {
                facets.Band(0, h * 0.22f, 1.02f, h * 0.36f, 0.99f, edge);
                facets.Band(0, h * 0.21f, 1.055f, h * 0.31f, 1.03f, gold);
                facets.Band(0, h * 0.21f, 1.055f, h * 0.235f, 1.06f, cream);
                facets.Band(0, h * 0.72f, 0.94f, h * 0.91f, 0.91f, edge);
                facets.Band(0, h * 0.75f, 0.95f, h * 0.86f, 0.935f, gold);
            }
            facets.Band(0, -0.22f, 1.036f, 0.22f, 1.036f, purple);
            facets.Band(0, 0.94f, 0.9f, 1.06f, 0.91f, edge);
            facets.Band(0, 1.06f, 0.91f, 1.12f, 0.82f, gold);
            facets.Band(0, 1.12f, 0.82f, 1.12f, 0.71f, cream);
            facets.Band(0, 1.12f, 0.71f, 1, 0.65f, edge);
            facets.Band(0, 1, 0.65f, 1, 0, purple);
            facets.Band(0, 1, 0.5f, 1.12f, 0.44f, gold);
            // Eight triangles run from radius 0.45 at y 1.12 to an apex at 1.49, alternating two
            // colours.
            for (int s = 0; s < 16; s += 2)
            {
                Vector3 a = Point(s, 1.12f, 0.45f);
                Vector3 b = Point(s + 2, 1.12f, 0.45f);
                facets.Triangle(a, b, Vector3.up * 1.49f,
                    (Color)(s % 4 == 0 ? new Color32(248, 154, 255, 255) : new Color32(170, 68, 249, 255)));
            }
            // Eight diamonds round the waist at radius 1.05, each spanned by the vertical and the
            // tangent.
            for (int s = 0; s < 16; s += 2)
            {
                Vector3 gem = Point(s, 0, 1.05f);
                Vector3 tall = Vector3.up * 0.18f;
                Vector3 wide = Vector3.Cross(Vector3.up, gem) * 0.13f;
                facets.Quad(gem - tall, gem + wide, gem + tall, gem - wide, cream);
            }

            Mesh mesh = new Mesh { name = "Treasure barrel" };
            mesh.SetVertices(facets.vertices);
            mesh.SetTriangles(facets.indices, 0);
            mesh.SetColors(facets.colors);
            // Normals are derived from the finished triangles.
            mesh.RecalculateNormals();
            runtimeAssets.Add(mesh);
            return mesh;
        }

        /// <summary>
        /// Adds a child with its own renderer using the given shared material, casting no shadows.
        /// </summary>
        private Transform Decoration(Transform parent, Mesh mesh, Material mat, string label)
        {
            Transform decoration = Child(parent, label);
            decoration.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = decoration.gameObject.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = mat;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return decoration;
        }

        /// <summary>
        /// Needs the hulls, crews and wardrobe parts made earlier in Build.
        /// </summary>
        private void BuildPowers()
        {
            treasure.Build(transform);

            // Makes a new magic material for each style value; below, 0 is the beacon, 1 the
            // phantom, 2 the mist and 3 the glint.
            Material Magic(float style)
            {
                Material material = new Material(magic);
                material.SetFloat("_Style", style);
                runtimeAssets.Add(material);
                return material;
            }

            Material beacon = Magic(0), phantom = Magic(1), mist = Magic(2), glint = Magic(3);
            Material white = new Material(Shader.Find("Regatta/Signal Colours"));
            white.SetColor("_Signal", new Color(1, 0.86f, 0.36f, 1));
            runtimeAssets.Add(white);

            // A 2 m by 2 m quad in the XY plane with UVs on its corners, shared by beacons, glints
            // and mist.
            Mesh quad = new Mesh();
            quad.vertices = new[] { new Vector3(-1, -1, 0), new Vector3(1, -1, 0), new Vector3(1, 1, 0), new Vector3(-1, 1, 0) };
            quad.uv = new[] { Vector2.zero, Vector2.right, Vector2.one, Vector2.up };
            quad.triangles = new[] { 0, 2, 1, 0, 3, 2 };
            quad.RecalculateNormals();
            runtimeAssets.Add(quad);

            Mesh barrel = Cask();
            Mesh ring = TreasureArt.Ring(new Color(1, 0.8f, 0.2f), new Color(1, 0.92f, 0.7f));
            runtimeAssets.Add(ring);

            // each mystery barrel carries a beacon above it and a ring on the water
            Transform salvage = Child(transform, "Salvage");
            // Twenty barrels, each with a beacon parented under it and a ring under the salvage
            // root.
            for (int n = 0; n < casks.Length; n++)
            {
                casks[n] = Decoration(salvage, barrel, white, "Mystery barrel");
                signs[n] = Decoration(casks[n], quad, beacon, "Beacon");
                halos[n] = Decoration(salvage, ring, white, "Salvage ring");
            }

            // A copy of the glow material with its own colour, used for the gust lines.
            Material wind = new Material(white);
            wind.SetColor("_Signal", new Color(0.6f, 1.4f, 1.5f));
            runtimeAssets.Add(wind);

            for (int n = 0; n < boats.Length; n++)
            {
                SpellView spell = spells[n] = new SpellView();
                Transform hull = boats[n].Hull;
                // Includes inactive renderers, so hidden outfit parts are swapped too; all three
                // arrays share one index per renderer.
                spell.Surfaces = hull.GetComponentsInChildren<MeshRenderer>(true);
                spell.Original = Array.ConvertAll(spell.Surfaces, renderer => renderer.sharedMaterials);
                // Same shape as Original, with every slot set to the phantom material.
                spell.Phantom = Array.ConvertAll(spell.Original, paints => Array.ConvertAll(paints, paint => phantom));
                for (int side = 0; side < 2; side++)
                {
                    spell.Flares[side] = Decoration(hull, quad, glint, "Spell glints");
                    spell.Lenses[side] = spell.Flares[side].GetComponent<MeshRenderer>();
                }
                for (int c = 0; c < spell.Clouds.Length; c++)
                    spell.Clouds[c] = Decoration(hull, quad, mist, "Sea mist");
                // Fourteen gust lines in hull space on alternating sides, 3.8 m out and 3 to 7 m
                // long by g % 5.
                for (int g = 0; g < spell.Gusts.Length; g++)
                {
                    Transform gust = Child(hull, "Gust");
                    LineRenderer line = gust.gameObject.AddComponent<LineRenderer>();
                    line.sharedMaterial = wind;
                    line.useWorldSpace = false;
                    line.positionCount = 14;
                    // Tapers to nothing at both ends and is widest at 70% along.
                    line.widthCurve = new AnimationCurve(new Keyframe(0, 0), new Keyframe(0.7f, 0.085f), new Keyframe(1, 0));
                    for (int i = 0; i < 14; i++)
                    {
                        float along = i / 13f;
                        line.SetPosition(i, new Vector3((g % 2 == 0 ? 1 : -1) * (3.8f + 0.35f * Mathf.Sin(along * Mathf.PI)),
                            Mathf.Sin(along * Mathf.PI * 2) * 0.46f, -along * (3 + g % 5)));
                    }
                    spell.Gusts[g] = gust;
                }
            }

            for (int n = 0; n < people.Length; n++)
            {
                // One trail on each seat's feet, kept off until DrawPowers turns it on.
                TrailRenderer spring = springs[n] = Child(people[n].Feet, "Spring sparks").gameObject.AddComponent<TrailRenderer>();
                spring.sharedMaterial = white;
                spring.minVertexDistance = 0.08f;
                spring.startWidth = 0.32f;
                spring.endWidth = 0;
                spring.time = 0.32f;
                spring.emitting = false;
            }
        }

        /// <summary>
        /// Called at the end of Draw, after hulls and crews are placed.
        /// </summary>
        private void DrawPowers(Race race, MotionPose[] poses, int local, Camera cam, float time)
        {
            // One global clock for the magic materials.
            Shader.SetGlobalFloat("_MagicClock", time);
            treasure.Draw(race, poses, time);

            // the local team's fog closes the view in
            float cursed = local < 0 || race.Done ? 0 : Mathf.SmoothStep(0, 1, race.Ships[local % 4].Fog * 2);
            // The local team's Fog, doubled and clamped: Fog 0.25 gives half and 0.5 or more gives
            // full.
            Shader.SetGlobalFloat("_CursedMist", cursed);
            // Fog distances and colour blend from the clear settings toward 11–36 m and a fixed
            // fog colour as the curse nears 1.
            RenderSettings.fogStartDistance = Mathf.Lerp(Scenery.ClearStart, 11, cursed);
            RenderSettings.fogEndDistance = Mathf.Lerp(Scenery.ClearEnd, 36, cursed);
            RenderSettings.fogColor = Color.Lerp(Scenery.ClearFog, new Color(0.62f, 0.65f, 0.77f), cursed);

            for (int n = 0; n < casks.Length; n++)
            {
                Barrel barrel = race.Barrels[n];
                Transform cask = casks[n];
                Vector3 place = new Vector3(barrel.P.X, 0, barrel.P.Y);
                // Squared distance, compared with 115², so no square root is needed.
                float distance = (cam.transform.position - place).sqrMagnitude;
                bool near = race.RacingItems && distance < 115 * 115 && !race.Lobby;
                bool alive = barrel.Wait <= 0 && near;
                Transform halo = halos[n];
                // The ring appears when Wait drops to 0.85 and grows as Wait falls: Wait 0.85
                // gives a scale factor of about 0.06, and Wait 0 gives 1.
                bool glow = near && barrel.Wait <= 0.85f;
                // SetActive is called only when the state changes.
                if (halo.gameObject.activeSelf != glow)
                    halo.gameObject.SetActive(glow);
                if (glow)
                {
                    halo.SetPositionAndRotation(place + Vector3.up * 0.22f, Quaternion.Euler(0, time * 48, 0));
                    halo.localScale = Vector3.one * ((2.46f + 0.18f * Mathf.Sin(time * 4 + n)) *
                        Mathf.SmoothStep(0, 1, 1 - barrel.Wait));
                }

                if (cask.gameObject.activeSelf != alive)
                    cask.gameObject.SetActive(alive);
                if (alive)
                {
                    // Each barrel bobs on its own phase, offset by its index.
                    float bob = 2.7f * time + n;
                    place.y = 0.8f + 0.15f * Mathf.Sin(bob);
                    cask.SetPositionAndRotation(place, Quaternion.Euler(
                        7 * Mathf.Sin(bob), time * 23 + n * 19, 9 * Mathf.Cos(bob)));
                    // the beacon faces the camera and grows with distance so it stays readable
                    Transform sign = signs[n];
                    // Faces the camera and grows by 0.00019 per square metre of distance, capped
                    // at 0.98: 50 m adds 0.475, and the cap is reached near 72 m.
                    sign.SetPositionAndRotation(place + Vector3.up * (2.7f + 0.12f * Mathf.Cos(bob)), cam.transform.rotation);
                    sign.localScale = Vector3.one * (1.84f + 0.1f * Mathf.Cos(2 * bob) + Mathf.Min(0.98f, distance * 0.00019f));
                }
            }

            for (int n = 0; n < spells.Length; n++)
            {
                Ship ship = race.Ships[n];
                SpellView spell = spells[n];
                spell.Haunt(ship.Ghost > 0);
                // The strongest of the three flashes. The tint below is the parry's, then the
                // pickup's, depending on which one equals it.
                float flash = Mathf.Max(ship.Pickup, Mathf.Max(ship.UseFlash, ship.Parry));
                // Glints need a flash above 0.16, which keeps age below 1, and a boat still afloat
                // in a running race.
                bool glinting = !Calm && flash > 0.16f && ship.Sunk <= 0 && !race.Done && !race.Lobby;
                for (int side = 0; side < 2; side++)
                {
                    Transform flare = spell.Flares[side];
                    if (flare.gameObject.activeSelf != glinting)
                        flare.gameObject.SetActive(glinting);
                    if (!glinting)
                        continue;

                    // Flash 1 gives age 0 and 0.16 gives 1. Alpha fades in by age 0.125 and fades
                    // out from age 0.5.
                    float age = (1 - flash) / 0.84f;
                    Color tint = flash == ship.Parry ? new Color(0.26f, 1, 0.98f)
                        : flash == ship.Pickup ? new Color(1, 0.58f, 0.09f)
                        : ship.Used switch
                        {
                            Power.Timber => new Color(0.12f, 1, 0.34f),
                            Power.Hurricane or Power.Ghost or Power.Whirlpool or Power.Fish or Power.Wave =>
                                new Color(0.07f, 0.84f, 1),
                            Power.Boots or Power.Parrot => new Color(1, 0.58f, 0.09f),
                            _ => new Color(0.96f, 0.14f, 0.68f)
                        };
                    tint.a = Mathf.SmoothStep(0, 1, age * 8) * Mathf.SmoothStep(0, 1, (1 - age) * 2);
                    spell.Flash.SetColor(BurstTint, tint);
                    spell.Lenses[side].SetPropertyBlock(spell.Flash);
                    float mirror = side == 0 ? -1 : 1;
                    // Mirrored per side, drifting out, up and forward as age grows and rolling up
                    // to 45 degrees.
                    flare.localPosition = new Vector3(mirror * (3.5f + age * 1.6f), 1 + age * 2, -3 + age * 4);
                    flare.rotation = cam.transform.rotation * Quaternion.Euler(0, 0, mirror * age * 45);
                    flare.localScale = Vector3.one * (0.8f + 1.6f * age);
                }

                for (int part = 0; part < spell.Clouds.Length; part++)
                {
                    Transform blob = spell.Clouds[part];
                    bool fog = ship.Fog > 0;
                    if (blob.gameObject.activeSelf != fog)
                        blob.gameObject.SetActive(fog);
                    if (!fog)
                        continue;
                    // Ten puffs 0.2π apart make a full circle, orbiting at 0.5 rad/s on a 6 × 9 m
                    // ellipse.
                    float angle = part * Mathf.PI * 0.2f + time * 0.5f;
                    blob.localPosition = new Vector3(6 * Mathf.Cos(angle),
                        1.9f + Mathf.Sin(time + part) * 1.6f, 9 * Mathf.Sin(angle));
                    blob.rotation = cam.transform.rotation;
                    // Full size at Fog 0.5 and above.
                    blob.localScale = new Vector3(7, 4, 1) * Mathf.SmoothStep(0, 1, ship.Fog * 2);
                }

                for (int g = 0; g < spell.Gusts.Length; g++)
                {
                    Transform gust = spell.Gusts[g];
                    bool blowing = ship.Hurricane > 0;
                    if (gust.gameObject.activeSelf != blowing)
                        gust.gameObject.SetActive(blowing);
                    if (!blowing)
                        continue;
                    // Each gust cycles 1.8 times per second, sweeping from 9 m ahead to 11 m
                    // behind and reaching full length mid-sweep.
                    float beat = Mathf.Repeat(time * 1.8f + g * 0.395f, 1);
                    gust.localPosition = new Vector3(0, 0.4f + g * 0.39f, 9 - beat * 20);
                    gust.localScale = new Vector3(1, 1, Mathf.Sin(beat * Mathf.PI));
                }
            }

            for (int n = 0; n < springs.Length; n++)
            {
                TrailRenderer spring = springs[n];
                // On while boots are active and the crew member is off the deck. The trail is
                // cleared on switching on, so a new trail does not join the old one.
                bool on = race.Active(n) && race.Pirates[n].Boots > 0 && !race.Pirates[n].Grounded;
                if (spring.emitting != on)
                {
                    if (on)
                        spring.Clear();
                    spring.emitting = on;
                }
            }
        }

        /// <summary>
        /// False until the ghost has been built.
        /// </summary>
        internal bool GhostVisible => ghostHull != null && ghostHull.gameObject.activeInHierarchy;

        public void HideGhost()
        {
            if (ghostHull != null && ghostHull.gameObject.activeSelf)
                ghostHull.gameObject.SetActive(false);
        }

        /// A personal best's clipper sailing on the water, all of it in the ghost material.
        public void ShowGhost(Vector3 position, float heading)
        {
            // Built once: a hull, spars and two sails, after which every renderer gets one shared
            // ghost material and casts no shadows.
            if (ghostHull == null)
            {
                ghostHull = Part("Personal best", make => make.Hull())(transform, 0);
                Part("Ghost spars", make => make.Rig(-1))(ghostHull, 0);
                for (int c = 0; c < 2; c++)
                {
                    bool fore = c == 1;
                    // fore is declared inside the loop, so each lambda reads its own value; Part
                    // also runs the lambda at once.
                    Part("Ghost cloth", make => make.Sail(fore, 0))(ghostHull, 0).localPosition =
                        new Vector3(0, Shipwright.Yard(fore), Shipwright.Peak(fore).z);
                }

                Material ghost = new Material(magic);
                ghost.SetFloat("_Style", 1);
                runtimeAssets.Add(ghost);
                foreach (MeshRenderer renderer in ghostHull.GetComponentsInChildren<MeshRenderer>())
                {
                    Material[] paints = renderer.sharedMaterials;
                    for (int p = 0; p < paints.Length; p++)
                        paints[p] = ghost;
                    renderer.sharedMaterials = paints;
                    renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                }
            }
            ghostHull.gameObject.SetActive(true);
            // heading is in degrees here, unlike the radians Draw receives in poses.
            ghostHull.SetPositionAndRotation(position, Quaternion.Euler(0, heading, 0));
        }

        private void BuildWardrobe()
        {
            // Places the piece at a world position, parents it to the bone keeping that pose, then
            // hides it until Dress picks it.
            void Attach(Transform ornament, Transform bone, Vector3 position)
            {
                ornament.position = position;
                ornament.SetParent(bone, true);
                ornament.gameObject.SetActive(false);
            }

            // Each of the eight seats gets a trunk; only the first four copy hull paints.
            for (int n = 0; n < trunks.Length; n++)
            {
                Trunk locker = trunks[n] = new Trunk();
                if (n >= boats.Length)
                    continue; // a first mate's locker has no hull
                MeshRenderer hull = boats[n].Hull.GetComponent<MeshRenderer>();
                Material[] paint = hull.sharedMaterials;

                // own copies of the hull's timber paints, so each boat can be recoloured alone
                int p = 0;
                // Replaces slot p with a private copy and registers it; p is the loop counter
                // below.
                Material Own()
                {
                    paint[p] = new Material(paint[p]);
                    runtimeAssets.Add(paint[p]);
                    return paint[p];
                }
                for (; p < paint.Length; p++)
                {
                    // Matches by reference, which works because Finish returns the cached material
                    // for each colour.
                    if (paint[p] == Palette(Shipwright.Paint.Walnut, n))
                        locker.Timber = Own();
                    else if (paint[p] == Palette(Shipwright.Paint.Keel, n))
                        locker.Trim = Own();
                    else if (paint[p] == Palette(Shipwright.Paint.Teak, n))
                        locker.Deck = Own();
                    else if (paint[p] == Palette(Shipwright.Paint.Honey, n))
                        locker.Boards = Own();
                }
                // Assigned back, so the hull renders with its own copies.
                hull.sharedMaterials = paint;
            }

            // Four styles; style 0 has no figurehead, hat or sidekick.
            for (int style = 0; style < 4; style++)
            {
                // Part runs each lambda at once, so style is read while it still holds this pass's
                // value.
                Func<Transform, int, Transform> pennant = Part("Colours", make => make.Flag(style), true);
                Func<Transform, int, Transform> mainsail = Part("Mainsail", make => make.Sail(false, style), true);
                Func<Transform, int, Transform> foresail = Part("Foresail", make => make.Sail(true, style), true);
                Func<Transform, int, Transform> carving = style == 0 ? null
                    : Part("Figurehead", make => make.Carve(style), false);
                Func<Transform, int, Transform> hats = style == 0 ? null
                    : Part("Headwear", make => make.Hat(style), false);
                Func<Transform, int, Transform> coats = Part(style == 0 ? "Crew sash" : "Mantle",
                    make => make.Coat(style), false);
                Func<Transform, int, Transform> pets = style == 0 ? null
                    : Part("Sidekick", make => make.Sidekick(style), false);
                for (int n = 0; n < trunks.Length; n++)
                {
                    Trunk locker = trunks[n];
                    CrewMotion body = people[n].Motion;
                    // Coats hang from the chest bone, placed 0.125 m below the head.
                    Attach(locker.Coats[style] = coats(transform, n), body.Chest, body.Head.position - Vector3.up * 0.125f);
                    if (style != 0)
                    {
                        Attach(locker.Hats[style] = hats(transform, n), body.Head, body.Head.position);
                        // on the shoulder, beside the head
                        Attach(locker.Pets[style] = pets(transform, n), body.Chest,
                            body.Head.position + new Vector3(-0.34f, -0.096f, 0));
                        // Holds the rest rotation of the last sidekick attached; Dress sways
                        // whichever sidekick is chosen around it.
                        locker.Perch = locker.Pets[style].localRotation;
                    }
                    // Mates have no hull, so the boat parts stop here.
                    if (n >= boats.Length)
                        continue;
                    Transform deck = boats[n].Hull;
                    locker.Pennants[style] = pennant(deck, n);
                    // The pennant sits 1.61 m above the main peak.
                    locker.Pennants[style].localPosition = Shipwright.Peak(false) + Vector3.up * 1.61f;
                    if (carving != null)
                    {
                        locker.Carvings[style] = carving(deck, n);
                        locker.Carvings[style].localPosition = new Vector3(0, 0.14f, 8.18f);
                    }
                    for (int yard = 0; yard < 2; yard++)
                    {
                        Transform cloth = (yard == 0 ? mainsail : foresail)(deck, n);
                        // Each sail sits at its yard height and at its peak's z.
                        cloth.localPosition = new Vector3(0, Shipwright.Yard(yard == 1), Shipwright.Peak(yard == 1).z);
                        locker.Cloth[style, yard] = cloth.GetComponent<MeshRenderer>();
                    }
                }
            }
        }

        /// Shows each crew's chosen outfit pieces and paints its hull, reading two bits per piece from its style word.
        private void Dress(Race race, float time)
        {
            // Splits 0xRRGGBB with shifts, and the byte casts keep the low 8 bits, so 0x102030
            // gives (16, 32, 48).
            Color32 Colour(int hex) => new Color32((byte)(hex >> 16), (byte)(hex >> 8), (byte)hex, 255);

            for (int n = 0; n < trunks.Length; n++)
            {
                Trunk locker = trunks[n];
                // Two bits per piece: bits 0–1 hat, 2–3 coat, 4–5 hull paint, 6–7 pennant, 8–9
                // sails, 10–11 figurehead and 12–13 sidekick, with 14–15 passed on to Pose. For
                // example, hat 2, coat 1, paint 3, sails 2, figurehead 1 and sidekick 3 is 2 + 4 +
                // 48 + 512 + 1024 + 12288 = 13878.
                int style = race.Styles[n];
                int pet = style >> 12 & 3;
                // Sidekick sway and pennant flutter run every frame, before the unchanged-style
                // early return.
                if (pet != 0)
                    locker.Pets[pet].localRotation = locker.Perch * Quaternion.Euler(
                        Calm ? 0 : Mathf.Sin(time * 4 + n) * 6, Calm ? 12 : 12 + 19 * Mathf.Sin(time * 2 + n), 0);
                int colours = style >> 6 & 3;
                if (n < boats.Length)
                    locker.Pennants[colours].localRotation = Quaternion.Euler(
                        2 * Mathf.Sin(time * 2.6f + n), 20 + 8 * Mathf.Sin(time * 3 + n), 0);
                // Pieces and paints are redone only when the style word changes; Style starts at
                // -1, so the first call applies them.
                if (style == locker.Style)
                    continue;

                locker.Style = style;
                int sails = style >> 8 & 3;
                for (int k = 0; k < 4; k++)
                {
                    locker.Coats[k].gameObject.SetActive(k == (style >> 2 & 3));
                    // Style 0 has no hat or sidekick, so slot 0 is skipped.
                    if (k != 0)
                    {
                        locker.Hats[k].gameObject.SetActive(k == (style & 3));
                        locker.Pets[k].gameObject.SetActive(k == pet);
                    }
                    if (n < boats.Length)
                    {
                        locker.Pennants[k].gameObject.SetActive(k == colours);
                        if (k != 0)
                            locker.Carvings[k].gameObject.SetActive(k == (style >> 10 & 3));
                        for (int yard = 0; yard < 2; yard++)
                        {
                            locker.Cloth[k, yard].gameObject.SetActive(k == sails);
                            // Draw's sail property block then goes to the cloth that is showing.
                            if (k == sails)
                                boats[n].Sails[yard] = locker.Cloth[k, yard];
                        }
                    }
                }

                // Paint sets are picked by bits 4–5, with value 0 taking the default set.
                if (n < boats.Length)
                {
                    (int timber, int edging, int planks, int boards) = (style >> 4 & 3) switch
                    {
                        1 => (2374490, 1185067, 6056320, 7898266),
                        2 => (11283759, 6034984, 11555126, 13595463),
                        3 => (16773308, 14344167, 14525808, 16238997),
                        _ => (6565666, 2760753, 12480316, 13863244)
                    };
                    // Changes this boat's own copies from BuildWardrobe, leaving the other hulls
                    // alone.
                    locker.Timber.color = Colour(timber);
                    locker.Trim.color = Colour(edging);
                    locker.Deck.color = Colour(planks);
                    locker.Boards.color = Colour(boards);
                }
            }
        }

        /// Frames the winning skipper celebrating at the helm, beside the results panel.
        public void ShowWinner(Camera cam, Race race, bool online)
        {
            int winner = 0;
            // A finished multi-heat series ranks by the party; otherwise ranking comes from this
            // race.
            bool series = race.Party.Heats > 1 && race.Party.Complete;
            // Picks the first of the four teams ranked first.
            while (winner < 4 && (series ? race.Party.Rank(race, winner) : race.Rank(winner)) != 1)
                winner++;
            // Returns when there is no winner, or when in a single race the winner has not
            // finished.
            if (winner == 4 || !series && race.Ships[winner].Finish <= 0)
                return;

            PirateView view = people[winner];
            Transform hull = boats[winner].Hull;
            if (!hull.gameObject.activeSelf || race.Ships[winner].Sunk > 0)
                return;

            view.Feet.gameObject.SetActive(true);
            view.Contact.gameObject.SetActive(true);
            view.Contact.localPosition = Vector3.up * 0.012f;
            view.Contact.localRotation = Quaternion.identity;
            view.Badge.gameObject.SetActive(false);
            view.Pulse.gameObject.SetActive(false);
            equipment[winner].Hammer.gameObject.SetActive(false);
            equipment[winner].Pail.gameObject.SetActive(false);
            view.Motion.Pose(mannequin, 0, boats[winner].Helm, 0, Time.unscaledTime, race.Ships[winner], race.Round, Calm,
                true, true, 0, default, null, false, false, false, race.Styles[winner] >> 14 & 3);
            // Placed at the helm spot, turned 175 degrees from the hull's heading.
            view.Feet.SetPositionAndRotation(hull.TransformPoint(-1.37f, 0.914f, -5.17f),
                hull.rotation * Quaternion.Euler(0, 175, 0));

            // keep the skipper in the part of the screen the results panel leaves free
            float panel = online ? 1028 : 678;
            // Panel widths are in pixels of a reference screen 720 high and at least 1280 wide.
            if (race.Party.Mode == Mode.Trial)
                panel = 612;
            // Half the screen fraction the panel leaves free. At 16:9, 720 × 1.78 = 1280, and
            // panel 678 leaves 602/1280 = 0.47, so margin is 0.235.
            float margin = 0.5f * (1 - panel / Mathf.Max(1280, 720 * cam.aspect));
            // The vertical extent framed at the subject, in metres. At 16:9 with margin 0.235 it
            // is 1.98 / 0.418 = 4.74, above the 4.1 floor.
            float width = Mathf.Max(4.1f, 1.98f / (margin * cam.aspect));
            cam.fieldOfView = 43;
            // fieldOfView is vertical, so 4.74 m needs 4.74 / (2 tan 21.5°) ≈ 6 m of distance.
            float distance = width / (2 * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad));
            Vector3 target = view.Feet.position + Vector3.up * 1.15f;
            Quaternion rotation = Quaternion.Euler(7, hull.eulerAngles.y, 0);
            // Shifts the camera sideways by width × aspect × (0.5 - margin/2), about 3.2 m in the
            // example, so the skipper sits off-centre.
            cam.transform.SetPositionAndRotation(
                target + rotation * new Vector3(width * cam.aspect * (0.5f - margin * 0.5f), 0, -distance), rotation);
        }

        /// Frames the outfit store's preview: the crew for wearables, the boat for its parts.
        public void Preview(Camera cam, int slot, int style)
        {
            // Slots 2..5 frame parts of boat 0; the rest pose seat 0's rig, with slot 6 a shoulder
            // close-up.
            Transform hull = boats[0].Hull;
            Vector3 target;
            Vector3 look;
            float time = Time.unscaledTime;
            cam.fieldOfView = 41;

            if (slot >= 2 && slot < 6)
            {
                // offset is a point in hull space; aim is the world-space offset from that point
                // to the camera.
                var (offset, aim) = slot switch
                {
                    2 => (new Vector3(0, 1.26f, -1), new Vector3(-17, 8, -14)),
                    3 => (new Vector3(-0.5f, 13.12f, -1.8f), new Vector3(-5f,
                        1.4f, 1.4f)),
                    4 => (new Vector3(-1, 7.24f, -1.75f), new Vector3(-12f, 1, 6)),
                    _ => (new Vector3(0, 0.16f, 8.95f), new Vector3(-3.31f, 1.1f, 2.87f))
                };
                target = hull.TransformPoint(offset);
                // Swings the aim ±8 degrees around the vertical.
                look = Quaternion.Euler(0, Mathf.Sin(time * 0.52f) * 8, 0) * aim;
            }
            else
            {
                PirateView scene = people[0];
                scene.Badge.gameObject.SetActive(false);
                scene.Contact.gameObject.SetActive(true);
                scene.Contact.localPosition = Vector3.up * 0.012f;
                scene.Contact.localRotation = Quaternion.identity;
                // Posed with no ship and round -1; slot 7 sets the same flag Draw sets for a
                // first-place finisher.
                scene.Motion.Pose(mannequin, 0, boats[0].Helm, 0, time, null, -1, false,
                    slot == 7, true, 0, default, null, false, false, false, style >> 14 & 3);
                // Slot 7 holds 15 degrees, slot 0 sways around 20, and other slots turn at 39
                // degrees per second.
                scene.Feet.SetPositionAndRotation(hull.TransformPoint(-1.2f, 0.907f, -4.76f),
                    hull.rotation * Quaternion.Euler(0, slot == 7 ? 15 : slot == 0
                        ? 20 + 40f * Mathf.Sin(time) : time * 39, 0));
                target = scene.Feet.position + Vector3.up * (slot == 0 ? 1.7f : 1.14f);
                look = new Vector3(0, 0.2f, slot == 0 ? 1.91f : 3.68f);
                // a close-up of the shoulder for the sidekick, swaying gently
                if (slot == 6)
                {
                    scene.Feet.rotation = hull.rotation *
                                          Quaternion.Euler(0, -15 + 24 * Mathf.Sin(time), 0);
                    // Targets a point just beside the head, where the sidekick is attached.
                    target = scene.Motion.Head.position + new Vector3(-0.14f, -0.025f, 0);
                    look = new Vector3(-0.47f, 0.18f, 1.8f);
                }
            }

            // The camera sits at target + look and looks back along -look.
            Quaternion rotation = Quaternion.LookRotation(-look);
            // turn so the subject sits off-centre, clear of the store's panel
            float pull = Mathf.Atan(0.4f * cam.aspect *
                Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad)) * Mathf.Rad2Deg;
            // pull is the horizontal angle to a point 40% of the half-width from the centre.
            // Turning left by it moves the subject right by that amount; at 16:9 and 41 degrees it
            // is about 15 degrees.
            cam.transform.SetPositionAndRotation(
                target + look, rotation * Quaternion.Euler(0, -pull, 0));
        }

        /// <summary>
        /// Per-seat tool state; the Last* fields hold last frame's values for the edge tests.
        /// </summary>
        private sealed class Gear
        {
            public Transform Hammer, Pail, Fill, Ring, Sidearm, Sling;
            /// <summary>
            /// LastTag is last frame's TagWait; TipZ is the pistol muzzle's local depth.
            /// </summary>
            public float LastTag, TipZ;
            public bool Aimed;
            /// <summary>
            /// The muzzle position captured when a tag starts.
            /// </summary>
            public Vector3 Release;
            public LineRenderer Rope;
            public ParticleSystem Splash;
            /// <summary>
            /// Swimming is last frame's in-water flag; Saved latches once a rescue starts from the
            /// water.
            /// </summary>
            public bool Swimming, Saved;
            public Vector3 Start;
            public float LastBail;
            public int Round;
            /// <summary>
            /// Starts at -1, which counts as off-deck until DrawGear first resets it.
            /// </summary>
            public int LastDeck = -1;
        }

        private sealed class BoatView
        {
            public Transform Hull, Helm, Prize, Chest;
            public LineRenderer Tether, Fuse;
            public MeshRenderer Wheel, Jibs;
            public float Lean, List;
            public readonly MeshRenderer[] Ladders = new MeshRenderer[2];
            public readonly MeshRenderer[] Spars = new MeshRenderer[2];
            /// <summary>
            /// Set by Dress to the visible style's cloth.
            /// </summary>
            public readonly MeshRenderer[] Sails = new MeshRenderer[2];
            /// <summary>
            /// One value per yard, each 0..1, eased in Draw.
            /// </summary>
            public readonly float[] Reef = new float[2];
            public readonly float[] Tears = new float[2];
            public readonly WakePath Wake = new WakePath();
            /// <summary>
            /// -1, so the first Draw clears lean, list and tears.
            /// </summary>
            public int Round = -1;
        }

        private sealed class PirateView
        {
            public Transform Feet, Badge, Pulse, Contact;
            public CrewMotion Motion;
        }

        /// The recent stern positions a boat's wake trails behind it.
        private sealed class WakePath
        {
            /// <summary>
            /// A stern point, a vector to its right, its time and its wake power.
            /// </summary>
            public struct Mark { public Vector3 Stern, Right; public float At, Strength; }
            /// <summary>
            /// Newest first; with samples at least 0.033 s apart, the 30 slots span about a second
            /// or more.
            /// </summary>
            public readonly Mark[] Samples = new Mark[30];
            public int Count;
            public int Round;

            public void Record(Vector3 stern, Vector3 right, float power, float time, int round)
            {
                // Restarts on a new round, on time going backwards, or on a stern jump over 8 m
                // (64 = 8²) from the newest sample.
                if (Round != round || time < Samples[0].At || (stern - Samples[0].Stern).sqrMagnitude > 64f)
                    Count = 0; // new round, or a teleport
                Round = round;
                Mark here = new Mark { Stern = stern, Right = right, Strength = power, At = time };
                // Takes at most one sample per 0.033 s; frames in between are skipped rather than
                // replacing the newest sample.
                if (Count == 0 || time - Samples[0].At >= 0.033f)
                {
                    Count = Mathf.Min(Count + 1, Samples.Length);
                    // Shifts the samples one slot older; when the array is full the oldest falls
                    // off the end.
                    Array.Copy(Samples, 0, Samples, 1, Count - 1);
                    Samples[0] = here;
                }
            }
        }

        /// One mesh for every boat's bow wave, wake and wreck spray, re-laid and uploaded once a
        /// frame so the whole sea costs one draw call.
        private sealed class Whitewater
        {
            /// <summary>
            /// Marked dynamic and rebuilt every frame from the lists below.
            /// </summary>
            public readonly Mesh Mesh = new Mesh { name = "Spray" };
            private readonly List<Vector3> points = new List<Vector3>(8192);
            private readonly List<Vector3> normals = new List<Vector3>(8192);
            private readonly List<Color> paint = new List<Color>(8192);
            private readonly List<int> faces = new List<int>(12288);
            /// <summary>
            /// Channel values above 1 for the spray colours.
            /// </summary>
            private static readonly Color White = new Color(0.9f, 1.25f, 1.38f), Blue = new Color(0.14f, 0.82f, 0.97f);
            private Vector3 eye, up, right;
            private bool calm;

            public Whitewater() => Mesh.MarkDynamic();

            /// <summary>
            /// Must run before any boat's Draw each frame, since it clears last frame's spray.
            /// </summary>
            public void Begin(Camera camera, bool quiet)
            {
                eye = camera.transform.position;
                up = camera.transform.up;
                right = camera.transform.right;
                calm = quiet;
                points.Clear();
                normals.Clear();
                paint.Clear();
                faces.Clear();
            }

            public void Upload()
            {
                // Cleared first, so a frame with no spray leaves the mesh empty. Vertices are set
                // before triangles so the indices are in range.
                Mesh.Clear();
                if (points.Count == 0)
                    return;
                Mesh.SetVertices(points);
                Mesh.SetNormals(normals);
                Mesh.SetColors(paint);
                Mesh.SetTriangles(faces, 0);
            }

            private void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Color color)
            {
                // Two triangles, (a, b, c) and (a, c, d), with every normal pointing up.
                int at = points.Count;
                points.Add(a); points.Add(b); points.Add(c); points.Add(d);
                for (int p = 0; p < 4; p++)
                {
                    paint.Add(color);
                    normals.Add(Vector3.up);
                }
                faces.Add(at); faces.Add(at + 1); faces.Add(at + 2);
                faces.Add(at); faces.Add(at + 2); faces.Add(at + 3);
            }

            private static Vector3 Wet(Vector3 p, float lift = 0.046f)
            {
                // Snaps a point to the water surface plus a small lift.
                p.y = Scenery.Surface(p.x, p.z) + lift;
                return p;
            }

            /// A camera-facing diamond of spray.
            private void Drop(Vector3 p, float radius, Color color)
            {
                // Skips drops too small to see; the top point sits 1.45 times further out than the
                // others.
                if (radius < 0.012f)
                    return;
                Vector3 a = right * radius, b = up * radius;
                Quad(p - b, p - a, p + b * 1.45f, p + a, color);
            }

            /// <summary>
            /// Records the wake every frame, then builds bow, trail and wreck spray unless the boat
            /// is over 180 m from the camera.
            /// </summary>
            public void Draw(WakePath path, Vector3 origin, float yaw, Ship ship, int round,
                float time, int id, float age)
            {
                Vector3 forward = Quaternion.Euler(0, yaw, 0) * Vector3.forward;
                // The heading's right side: forward (0, 0, 1) gives (1, 0, 0).
                Vector3 across = new Vector3(forward.z, 0, -forward.x);
                Vector3 stern = origin - forward * 2.74f;
                // Zero when sunk or flying above 0.2. Otherwise speed 1..21 maps to 0..1, so 11
                // gives 0.5, scaled by 1.6 in a hurricane or 1.37 with a boost.
                float power = ship.Sunk > 0 || ship.Altitude > 0.2f ? 0
                    : Mathf.InverseLerp(1, 21, ship.Speed) * (ship.Hurricane > 0 ? 1.6f
                      : ship.Boost > 0 ? 1.37f : 1);
                // Recorded before the distance cull, so a boat coming back into view already has a
                // history.
                path.Record(stern, across, power, time, round);
                if ((origin - eye).sqrMagnitude > 180 * 180)
                    return;
                // Each side builds its own bow wave and trail.
                foreach (int side in new[] { -1, 1 })
                {
                    Vector3 outward = across * side;
                    float phase = time + id * 2.7f + side * 0.31f;
                    // No bow wave at zero power, but the trail below still draws its fading older
                    // samples.
                    if (power > 0)
                        Bow(origin, forward, outward, power, phase);
                    Trail(path, stern, outward, side, power, time);
                }
                if (ship.Sunk > 0)
                    Wreck(origin, forward, across, age);
            }

            /// <summary>
            /// Walks from the live stern (rev -1) through the samples newest to oldest, stitching
            /// each point to the last into a blue inner band and a white outer band.
            /// </summary>
            private void Trail(WakePath path, Vector3 stern, Vector3 outward, int side, float power, float time)
            {
                Vector3 aft = default, lee = default, away = default;
                bool strand = false;
                for (int rev = -1; rev < path.Count; rev++)
                {
                    WakePath.Mark mark = path.Samples[Mathf.Max(rev, 0)];
                    float about = rev < 0 ? 0 : time - mark.At;
                    float sizzle = rev < 0 ? power : mark.Strength;
                    // Lifetime is 0.66 + 0.24 × strength seconds. Samples are ordered by age, so
                    // the first faded one ends the walk.
                    float fade = 1 - about / (0.66f + 0.24f * sizzle);
                    if (fade <= 0)
                        break; // the rest of the trail has faded out
                    // A near-zero sample breaks the strand, so no quad bridges a gap in the wake.
                    if (sizzle < 0.02f)
                    {
                        strand = false;
                        continue;
                    }

                    Vector3 yard = rev < 0 ? outward : mark.Right * side;
                    Vector3 helm = rev < 0 ? stern : mark.Stern;
                    float half = sizzle * fade;
                    float licks = Mathf.Sin((time - about) * 31 + side * 2);
                    // The crest sits 3.15 m out from the stern line and spreads at 3.4 + strength
                    // metres per second of age. At age 0.5 and strength 1 it is 5.35 m out, with
                    // ±0.12 m of flicker.
                    Vector3 tooth = Wet(helm + yard *
                        (3.15f + about * (3.4f + sizzle) + 0.12f * licks));
                    Vector3 fresh = tooth - yard * (half * (0.69f + 0.22f * licks));
                    Vector3 rim = tooth + Vector3.up * (0.13f * half);
                    Vector3 ridge = tooth + yard * (half * (0.27f + 0.11f * Mathf.Sin(time * 8 + about * 17)));
                    if (strand)
                    {
                        Quad(aft, lee, rim, fresh, Blue);
                        Quad(lee, away, ridge, rim, White);
                        Drop(ridge + yard * (0.26f + 0.24f * licks), half * 0.044f, White);
                        // Adds an extra blue drop on every other sample.
                        if (rev % 2 == 0)
                            Drop(fresh - yard * (1.73f + 0.69f * licks), half * 0.075f, Blue);
                    }
                    aft = fresh; lee = rim; away = ridge;
                    strand = true;
                }
            }

            /// <summary>
            /// Builds a 23-section wave along the hull, from 7.95 m ahead back to 2.74 m behind. It
            /// hugs Deck.Width at 72% to 97% and is highest mid-hull.
            /// </summary>
            private void Bow(Vector3 origin, Vector3 forward, Vector3 outward, float power, float clock)
            {
                Vector3 a = default, b = default, c = default;
                for (int s = 0; s <= 22; s++)
                {
                    float t = s / 22f;
                    float along = Mathf.Lerp(7.95f, -2.74f, t);
                    float arch = Mathf.Sin(Mathf.PI * t);
                    float chop = Mathf.Sin(clock * 10 - t * 23);
                    float inboard = Deck.Width(along) * Mathf.Lerp(0.72f, 0.97f, t);
                    Vector3 water = Wet(origin + forward * along + outward * inboard);
                    // At power 1 the peak ranges from 0.18 to 0.42 m high as the chop moves.
                    float height = power * arch * (0.3f + 0.12f * chop);
                    Vector3 tooth = water + outward * (arch * 0.63f * power) + Vector3.up * height;
                    Vector3 rim = tooth + outward * (power * (0.27f + 0.17f * arch)) - Vector3.up * (height * 0.68f);
                    if (s > 0)
                    {
                        Quad(a, b, tooth, water, Blue);
                        Quad(b, c, rim, tooth, White);
                    }
                    a = water; b = tooth; c = rim;
                }

                // Fewer thrown drops in calm mode.
                int drops = calm ? 6 : 22;
                for (int n = 0; n < drops; n++)
                {
                    // Each drop cycles 1.95 times per second, offset 0.618 of a cycle from the
                    // previous drop.
                    float phase = Mathf.Repeat(clock * 1.95f + n * 0.618f, 1);
                    float height = 5.65f - n % 6 * 0.76f - phase * 4.1f;
                    // arch is 1 at mid-cycle and 0 at both ends.
                    float arch = phase * (1 - phase) * 4; // up off the rail, settling back down
                    float scatter = arch * power * (0.64f + 0.37f * Mathf.Sin(n * 34f));
                    // height here is a distance along the heading. It moves back 4.1 m through
                    // each cycle from a start 5.65 m ahead, stepped back 0.76 m per n % 6.
                    Vector3 island = origin + forward * height + outward *
                        (Deck.Width(height) * 0.85f + power * (0.24f + 1.27f * phase));
                    Drop(Wet(island, scatter), (0.05f + 0.023f * (n % 4)) * arch * power,
                        n % 3 == 1 ? Blue : White);
                }
            }

            /// Three spreading rings of spray where a boat went down, and its planks floating in the water.
            private void Wreck(Vector3 origin, Vector3 forward, Vector3 across, float age)
            {
                // Three bursts start 0.88 s apart and each lasts 1.66 s; the later two are centred
                // 4 m ahead and 2 m behind.
                for (int burst = 0; burst < 3; burst++)
                {
                    float t = (age - burst * 0.88f) / 1.66f;
                    if (t is < 0 or > 1)
                        continue;
                    int along = 0;
                    switch (burst)
                    {
                        case 1: along = 4; break;
                        case 2: along = -2; break;
                    }
                    Vector3 centre = origin + forward * along;

                    Vector3 groovePrev = default, facePrev = default, lipPrev = default;
                    // 65 vertices close a 64-segment ring over the full circle.
                    for (int v = 0; v <= 64; v++)
                    {
                        float angle = v * Mathf.PI / 32f;
                        Vector3 ring = across * Mathf.Cos(angle) + forward * Mathf.Sin(angle);
                        float wobble = Mathf.Sin(angle * 11 + t * 8) * 0.21f + Mathf.Cos(angle * 7 - t * 11) * 0.34f;
                        // The ring spreads from 1.7 m to 10.7 m, plus up to ±0.55 m of wobble.
                        float radius = 1.7f + 9f * t + wobble;
                        Vector3 rim = Wet(centre + ring * radius + forward * (Mathf.Sin(angle) * (1 - t) * 3));
                        // The standing wall falls off as (1 - t)² and is lower in calm mode.
                        float throat = (calm ? 0.48f : 1.24f) * (1 - t) * (1 - t) * (0.76f + wobble);
                        Vector3 groove = rim - ring * (1 - t) * 1.26f;
                        Vector3 face = rim + Vector3.up * throat;
                        Vector3 lip = rim + ring * ((1 - t) * 0.64f);
                        if (v > 0)
                        {
                            Quad(groovePrev, facePrev, face, groove, Blue);
                            Quad(facePrev, lipPrev, lip, face, White);
                        }
                        groovePrev = groove; facePrev = face; lipPrev = lip;
                        // Plumes fire roughly while t is below 0.45; calm mode keeps every third.
                        float spout = t * 2.2f + wobble * 0.26f;
                        if (spout is > 0 and < 1 && (!calm || v % 3 == 0))
                        {
                            float arch = spout * (1 - spout) * 4;
                            Vector3 plume = face + Vector3.up * (arch * (1.67f + 2f * wobble)) + ring * spout;
                            Drop(plume, 0.17f * arch, White);
                            Drop(plume - ring * 0.34f - Vector3.up * 0.39f, 0.11f * arch, Blue);
                        }
                    }
                }

                // 38 pieces: 28 drops and 10 floating planks (n divisible by 4).
                for (int n = 0; n < 38; n++)
                {
                    float fan = n * 2.4f + age * 0.56f;
                    float phase = Mathf.Repeat(age * 1.51f + n * 0.251f, 1);
                    float arch = Mathf.Sin(phase * Mathf.PI);
                    Vector3 map = across * Mathf.Sin(fan) + forward * Mathf.Cos(fan);
                    Vector3 from = Wet(origin + map * (1 + n % 7 + phase));
                    // Fades in over the first third of a second and out over the last third before
                    // age 3, where Draw caps the age.
                    float fade = Mathf.Clamp01(age * 3) * Mathf.Clamp01((3 - age) * 3);
                    if (n % 4 != 0)
                    {
                        Drop(from + Vector3.up * (arch * 0.39f), fade * arch * 0.19f, White);
                        continue;
                    }

                    Vector3 length = map * (0.51f * fade);
                    Vector3 breadth = Vector3.Cross(map, Vector3.up) * (0.11f * fade);
                    // Adds a lift peaking near age 1.02, up to 1.1 + sin(n) metres.
                    from.y += Mathf.Max(0, 1 - Mathf.Abs(age * 0.92f - 0.94f) * 2) * (1.1f + Mathf.Sin(n));
                    length.y += 0.23f * Mathf.Sin(n + age * 6) * fade;
                    // Each plank gets a top face and one darker side face.
                    Quad(from - length - breadth, from + length - breadth,
                        from + length + breadth, from - length + breadth, new Color(0.5f, 0.206f, 0.071f));
                    Quad(from - length - breadth, from + length - breadth,
                        from + length - breadth - Vector3.up * 0.12f, from - length - breadth - Vector3.up * 0.12f,
                        new Color(0.22f, 0.071f, 0.031f));
                }
            }
        }

        /// A boat's power effects: its ghost materials, glints, sea mist and gusts.
        private sealed class SpellView
        {
            public MeshRenderer[] Surfaces;
            public Material[][] Original;
            public Material[][] Phantom;
            /// <summary>
            /// Records which set is on; Haunt swaps only when this changes.
            /// </summary>
            public bool Haunted;
            /// <summary>
            /// Ten mist puffs and fourteen gusts per boat.
            /// </summary>
            public Transform[] Clouds = new Transform[10];
            public Transform[] Gusts = new Transform[14];
            public readonly Transform[] Flares = new Transform[2];
            public readonly MeshRenderer[] Lenses = new MeshRenderer[2];
            public readonly MaterialPropertyBlock Flash = new MaterialPropertyBlock();

            /// <summary>
            /// Swaps every hull renderer between its original and phantom materials, but only when
            /// the state changes.
            /// </summary>
            public void Haunt(bool visible)
            {
                if (visible == Haunted)
                    return;
                Haunted = visible;
                Material[][] paints = visible ? Phantom : Original;
                for (int n = 0; n < Surfaces.Length; n++)
                    Surfaces[n].sharedMaterials = paints[n];
            }
        }

        /// A crew's outfit pieces, one per style, and its boat's recolourable paints.
        private sealed class Trunk
        {
            /// <summary>
            /// -1, so the first Dress always applies the style.
            /// </summary>
            public int Style = -1;
            public readonly Transform[] Hats = new Transform[4], Coats = new Transform[4], Pennants = new Transform[4], Carvings = new Transform[4], Pets = new Transform[4];
            /// <summary>
            /// Indexed [style, yard].
            /// </summary>
            public readonly MeshRenderer[,] Cloth = new MeshRenderer[4, 2];
            /// <summary>
            /// This boat's own material copies, left null for mates.
            /// </summary>
            public Material Timber, Trim, Deck, Boards;
            public Quaternion Perch;
        }
    }
}
