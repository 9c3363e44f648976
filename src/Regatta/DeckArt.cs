/*
 * Builds and animates each ship's deck dressing: a flood pool, two swivelling gun stations with
 * seat rings, six gunwale boards that can leak, be braced and be replaced, and a shared pool of
 * timber fragments. Build must run once with the hull transforms before Draw, because it caches
 * the camera, creates every mesh and material, and fills the per-ship Dressing records that Draw
 * reads. Draw is then called each frame with the race state. It compares that state with what it
 * stored last frame (LastWait, Broken, Sinking, round) to start recoil, throw timber, or drop in a
 * fresh plank. Every generated mesh and material goes through Own, so OnDestroy can destroy them
 * all together.
 */
using System.Collections.Generic;
using UnityEngine;
using Vector2 = System.Numerics.Vector2;

namespace Regatta
{
    /// <summary>
    /// Dresses each hull: a flood pool, two swivelling gun stations and six gunwale boards.
    /// A leaking board shows its torn end with steps cut into it, a water jet, and a brace
    /// that slides across while it is being patched. Once fixed, a fresh plank drops in.
    /// </summary>
    public sealed class DeckArt : MonoBehaviour
    {
        /// <summary>
        /// Prefab copied for each station. Its root and each direct child need a MeshFilter for the
        /// bounds pass in DressStation, and its first child needs a direct child named
        /// SM_Prop_Cannon_01_Barrel, which Build looks up with Transform.Find.
        /// </summary>
        [SerializeField] private GameObject ornament;
        [SerializeField] private Shader floodShader;
        private DeckArt.Dressing[] ships;
        private Camera eye;
        private Material paint;
        private readonly List<Object> assets = new();
        /// <summary>
        /// Starts at -1 so the first Draw always sees a changed round and runs its reset path.
        /// </summary>
        private int round = -1;
        /// <summary>
        /// Fixed ring of 128 reusable timber pieces, shared by every ship. When more pieces are
        /// thrown than the ring holds, the oldest live ones are reused.
        /// </summary>
        private readonly DeckArt.Fragment[] scraps = new DeckArt.Fragment[128];
        /// <summary>
        /// Next ring index Scatter writes to; it wraps modulo the array length.
        /// </summary>
        private int nextScrap;

        private static readonly int WaterId = Shader.PropertyToID("_Water");
        private static readonly Color Dark = new Color32(43, 24, 32, 255);
        private static readonly Color Oak = new Color32(130, 71, 43, 255);
        private static readonly Color Brass = new Color32(244, 176, 71, 255);

        public void Build(Transform[] hulls)
        {
            // Cached here and used by Draw to billboard the icons, so Build must run before any
            // Draw.
            eye = Camera.main;
            // Shared material for every Piece created without its own material, and for the spray
            // particles.
            paint = Own(new Material(Shader.Find("Regatta/Signal Colours")));
            ships = new Dressing[hulls.Length];
            BuildWreckage();
            // Each slot gets its own infill mesh, because Facing traces the hull edge at that
            // plank's position along the hull.
            var infill = new Mesh[6];
            for (var s = 0; s < infill.Length; s++) infill[s] = Facing(s);
            var brace = new Shape();
            brace.Box(Vector3.zero, new(0.62f, 0.075f, 0.17f), Brass);
            var brace1 = Own(brace.Bake("Repair batten"));
            var surge = new Shape();
            // The jet is one unit long along z, so RepairEffects can stretch it to any reach just
            // by setting localScale.z.
            surge.Box(Vector3.zero, new(0.095f, 0.095f, 1f), new Color32(101, 235, 255, 255));
            surge.Box(new Vector3(0.02f, 0.049f, 0f), new(0.035f, 0.024f, 1f), new Color32(226, 255, 253, 255));
            var valve = Own(surge.Bake("Leak jet"));
            var gunwale = BoardMesh(false, false);
            var gash = BoardMesh(true, false);
            var fresh = BoardMesh(false, true);
            var lift = MakePool();
            var warning = MakeIcon();
            var socket = MakeRing();
            var surf = new DeckArt.Shape();
            // This overload is centre, size, colour and rotation, so the foam droplet is a tilted
            // unit cube.
            surf.Box(Vector3.zero, Vector3.one, new(0.5f, 0.96f, 1f), Quaternion.Euler(34, 45, 12));
            var splash = Own(surf.Bake("Foam"));

            for (var owner = 0; owner < hulls.Length; owner++)
            {
                var hull = hulls[owner];
                var ship = ships[owner] = new();
                // Each ship gets its own material instance, so setting _Water on one ship does not
                // move the water level on the others.
                ship.Water = Own(new Material(floodShader));
                ship.Pool = Piece(hull, lift, ship.Water).GetComponent<MeshRenderer>();
                ship.Pool.enabled = false;
                ship.SailSign = Piece(hull, warning, null);
                ship.SailSign.gameObject.SetActive(false);
                for (var side = 0; side < 2; side++)
                {
                    // Side 0 is placed at negative x and side 1 at positive x; Draw indexes Props,
                    // Rest, Tops and Seats with the same side number.
                    ship.Props[side] = DressStation(hull, side == 0 ? -1 : 1);
                    // Rest keeps the swivel's home position, because Draw rebuilds the position
                    // every frame as Rest plus the recoil offset.
                    ship.Rest[side] = ship.Props[side].localPosition;
                    ship.Tops[side] = ship.Props[side].GetChild(0).Find("SM_Prop_Cannon_01_Barrel");
                    var s = Deck.Station(side);
                    var ring = ship.Seats[side] = Piece(hull, socket, null);
                    ring.localPosition = new(s.X, 0.038f, s.Y);
                }

                for (var slot = 0; slot < 6; slot++)
                {
                    var at = Deck.Plank(slot);
                    var anchor = new GameObject($"Plank {slot + 1}").transform;
                    anchor.SetParent(hull, false);
                    anchor.localPosition = new(at.X, Deck.Height(at.Y), at.Y);
                    var board = ship.Boards[slot] = new();
                    // The infill is parented to the hull, not to the anchor, because Facing
                    // already builds it in hull coordinates.
                    board.Skin = Piece(hull, infill[slot], null);
                    board.Brace = Piece(anchor, brace1, null);
                    board.Brace.gameObject.SetActive(false);
                    board.Jet = Piece(anchor, valve, null);
                    board.Jet.gameObject.SetActive(false);
                    board.Intact = Piece(anchor, gunwale, null);
                    board.Gap = Piece(anchor, gash, null);
                    board.Patch = Piece(anchor, fresh, null);
                    // Deck.Width is a half-width, so its change over one unit along the hull is
                    // the slope of the side. For example, widths of 2.0 and 2.2 around the plank
                    // give atan(0.2), about 11.3 degrees.
                    var turn = Mathf.Atan(Deck.Width(at.Y + 0.5f) - Deck.Width(at.Y - 0.5f));
                    foreach (var piece in new[] { board.Intact, board.Gap, board.Patch })
                    {
                        piece.localRotation = Quaternion.Euler(0, Mathf.Sign(at.X) * turn * Mathf.Rad2Deg, 0);
                        // A negative x scale on boards where at.X is below zero mirrors the one
                        // shared mesh onto the other side.
                        piece.localScale = new(Mathf.Sign(at.X), 1, 1);
                    }
                    board.Icon = Piece(anchor, warning, null);
                    board.Spray = Spray(anchor, Mathf.Sign(at.X), splash);
                    board.Icon.gameObject.SetActive(false);
                    board.Gap.gameObject.SetActive(false);
                    board.Patch.gameObject.SetActive(false);
                }
            }
        }

        /// <summary>The pivot a station's ornament turns from, so the gunner can find it.</summary>
        public Transform StationPivot(int owner, int side) => ships[owner].Props[side];

        /// <summary>A walkable ornament carried by a swiveling pivot. Both ends come from the
        /// asset itself, so the nozzle seats against the tube and the deck clasp against the
        /// carpet for every of the fourteen guns without a per-model offset.</summary>
        private Transform DressStation(Transform hull, float side)
        {
            // The swivel sits 2.61 units out from the centreline, and Draw rotates this transform
            // to aim the gun.
            var pivot = new GameObject("Station swivel").transform;
            pivot.SetParent(hull, false);
            pivot.localPosition = new(side * 2.61f, 0.034f, 0);
            var prop = Object.Instantiate(ornament, pivot).transform;
            // Colliders are switched off, so the copied prop takes no part in physics.
            foreach (var c in prop.GetComponentsInChildren<Collider>()) c.enabled = false;
            // The asset's pivot rests in the seam of its two-part carpet. Bound the mesh
            // instead of the collider, which also wraps the tracks, the tread and a wheel
            // that only exists on two of the fourteen ornaments.
            var bounds = prop.GetComponent<MeshFilter>().sharedMesh.bounds;
            // Each direct child's mesh bounds are shifted by its local position and merged into
            // the root's bounds, giving one box for the whole model.
            foreach (Transform piece in prop)
            {
                var measure = piece.GetComponent<MeshFilter>().sharedMesh.bounds;
                measure.center += piece.localPosition;
                bounds.Encapsulate(measure);
            }
            // The larger horizontal extent is scaled to 2.2 units. For example, bounds 3.0 wide
            // and 4.4 deep give a scale of 0.5, and the 90-degree turn below lays the long side
            // along x. Stations at negative x get an extra 180 degrees, so the two sides mirror
            // each other.
            var scale = 2.2f / Mathf.Max(bounds.size.x, bounds.size.z);
            prop.localRotation = Quaternion.Euler(
                0, (bounds.size.z > bounds.size.x ? 90 : 0) + (side < 0 ? 180 : 0), 0);
            prop.localScale = Vector3.one * scale;
            var low = new Vector3(bounds.center.x, bounds.min.y, bounds.center.z);
            // The bottom-centre point is scaled and rotated like the prop, then its negation
            // becomes the offset, so that point lands exactly on the swivel origin.
            prop.localPosition = -(prop.localRotation * (low * scale));
            var grip = new Shape();
            // The grip bar is offset toward the centreline (-0.72 times side). It has two brass
            // posts with oak caps at ±0.32 along the hull.
            grip.Box(new(-0.72f * side, 0.75f, 0), new(0.12f, 0.11f, 0.82f), Oak);
            foreach (var along in new[] { -0.32f, 0.32f })
            {
                grip.Box(new(-0.72f * side, 0.87f, along), new(0.1f, 0.33f, 0.1f), Brass);
                grip.Box(new(-0.72f * side, 0.91f, along), new(0.115f, 0.17f, 0.115f), Oak);
            }
            Piece(pivot, Own(grip.Bake("Station grips")), null);
            return pivot;
        }

        private ParticleSystem Spray(Transform anchor, float side, Mesh droplet)
        {
            var nozzle = new GameObject("Sea spray").transform;
            nozzle.SetParent(anchor, false);
            // The nozzle sits on the inboard side of the anchor and tilts up and inward, mirrored
            // by side.
            nozzle.localPosition = new(-side * 0.43f, 0.1f, 0);
            nozzle.localRotation = Quaternion.LookRotation(new(-side * 0.32f, 1, 0));
            var jet = nozzle.gameObject.AddComponent<ParticleSystem>();
            // Rest the default spray until a water leak exists.
            jet.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var burst = jet.main;
            // With playOnAwake off, Draw alone decides when the spray runs.
            burst.playOnAwake = false;
            burst.startLifetime = new ParticleSystem.MinMaxCurve(0.38f, 0.61f);
            burst.startSpeed = new ParticleSystem.MinMaxCurve(5.5f, 7.5f);
            burst.startSize = new ParticleSystem.MinMaxCurve(0.075f, 0.18f);
            // Each particle gets a random colour between white and cyan.
            burst.startColor = new ParticleSystem.MinMaxGradient(Color.white, new Color(0.21f, 0.87f, 1));
            burst.gravityModifier = 1.95f;
            // Each spray holds at most 48 particles; at 62 per second with lifetimes up to 0.61 s,
            // about 38 are alive at once.
            burst.maxParticles = 48;
            var path = jet.shape;
            path.shapeType = ParticleSystemShapeType.Cone;
            path.radius = 0.095f;
            path.angle = 14;
            var flow = jet.emission;
            flow.rateOverTime = 62;
            var render = jet.GetComponent<ParticleSystemRenderer>();
            render.renderMode = ParticleSystemRenderMode.Mesh;
            // Particles render as the foam mesh instead of billboards, tinted by the shared
            // material.
            render.mesh = droplet;
            render.sharedMaterial = paint;
            render.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return jet;
        }

        /// <param name="stationAim">The local gunner's turn, in sixties of a degree's circle: one is sixty degrees.</param>
        /// <param name="focus">Below 0.1 the local player's deck markers show.</param>
        /// <param name="lift">The local gunner's barrel elevation.</param>
        public void Draw(Race race, int local, float time, bool calm,
            float stationAim, float focus, float lift)
        {
            // A new round or the lobby forces a reset. It hides all timber, clears patched boards
            // and recoil, and stops wreck and board-break throws.
            var reset = round != race.Round || race.Lobby;
            round = race.Round;
            // Drift runs before any Scatter below, so pieces thrown this frame stay at their spawn
            // pose until the next frame's update.
            Drift(time, reset);
            for (var owner = 0; owner < ships.Length; owner++)
            {
                var ship = race.Ships[owner];
                var dress = ships[owner];
                // Sinking still holds last frame's value here, so this is true only on the frame a
                // sunk ship comes back afloat.
                var awaitingWreck = dress.Sinking && ship.Sunk <= 0;
                // Wreckage is thrown once, on the frame Sunk first turns positive, with an
                // unscaled outward spread from the hull origin.
                if (ship.Sunk > 0 && !dress.Sinking && !reset)
                    Scatter(dress.Pool.transform.parent, Vector3.zero, time, true, calm);
                dress.Sinking = ship.Sunk > 0;
                // Markers only show for the local player's own ship: pirate indices owner and
                // owner + 4 share it, the pirate must stand on this deck, focus must be below 0.1,
                // and the ship must be afloat.
                var piloting = focus < 0.1f && local >= 0 && local % 4 == owner
                    && race.Pirates[local].Deck == owner && ship.Sunk <= 0;
                dress.Pool.enabled = ship.Water > 0.001f;
                // The shader receives the flood level clamped to 0..1, while the pool stays hidden
                // at 0.001 or below.
                dress.Water.SetFloat(WaterId, Mathf.Clamp01(ship.Water));
                dress.SailSign.gameObject.SetActive(piloting && ship.SailDamage > 0);
                if (piloting && ship.SailDamage > 0)
                {
                    dress.SailSign.localPosition = new(Deck.Mast.X,
                        2.28f + 0.12f * Mathf.Sin(time * 5), Deck.Mast.Y);
                    // The sign bobs ±0.12 over the mast in hull space, is then pushed 0.73 units
                    // toward camera right in world space, and turns to face the camera.
                    dress.SailSign.position += eye.transform.right * 0.73f;
                    dress.SailSign.rotation = eye.transform.rotation;
                }
                // A kick starts only when FireWait rises above last frame's value. The side is
                // chosen by the sign of the dot product between the ship's rotated x axis and the
                // velocity of Bubbles[owner] relative to the ship.
                if (reset || dress.Sinking || ship.FireWait <= 0) dress.KickSide = -1;
                else if (ship.FireWait > dress.LastWait)
                {
                    var bore = ship.RotateOffset(Vector2.UnitX);
                    var wake = race.Bubbles[owner].Velocity - ship.Velocity;
                    dress.KickSide = Vector2.Dot(bore, wake) < 0 ? 0 : 1;
                    dress.KickAt = time;
                }
                dress.LastWait = ship.FireWait;
                for (var side = 0; side < dress.Seats.Length; side++)
                {
                    var pulled = Mathf.Max(0, time - dress.KickAt);
                    // Recoil eases up to 1 over 0.065 s and then eases back out between 0.11 s and
                    // 0.66 s, since SmoothStep clamps its input. For example, at 0.385 s it is 1 ×
                    // (1 − 0.5) = 0.5.
                    var recoil = side == dress.KickSide
                        ? Mathf.SmoothStep(0, 1, pulled / 0.065f)
                            * (1 - Mathf.SmoothStep(0, 1, (pulled - 0.11f) / 0.55f))
                        : 0f;
                    var bearing = 0f;
                    var dip = 0f;
                    // Only pirates owner and owner + 4 can man this ship. The first active one at
                    // this side sets the aim; an empty station rests at bearing 0 and dip 0.
                    for (var p = owner; p < 8; p += 4)
                    {
                        var mate = race.Pirates[p];
                        if (!race.Active(p) || mate.Station != side) continue;
                        // Aim is given in sixths of a circle, so stationAim 1 times π/3 is 60
                        // degrees.
                        if (p == local) { dip = lift; bearing = stationAim * Mathf.PI / 3; }
                        else
                        {
                            dip = mate.Elevation;
                            // A remote gunner's yaw becomes relative to the ship and the station's
                            // base angle, then is wrapped.
                            bearing = Course.Wrap(mate.Yaw - ship.Yaw - Race.StationAngle(side, 0));
                        }
                        break;
                    }
                    // The barrel cradle wears the gunner's elevation while the swivel turns under them.
                    var turn = Quaternion.Euler(0, bearing * Mathf.Rad2Deg, 0);
                    dress.Tops[side].localRotation = Quaternion.Euler(-dip * 14, 0, 0);
                    dress.Props[side].localRotation = turn;
                    // Recoil pushes the swivel along its own turned x axis, toward +x for side 0
                    // and −x for side 1, by up to 0.39, or 0.12 when calm.
                    dress.Props[side].localPosition = dress.Rest[side]
                        + turn * Vector3.right * ((side == 0 ? 1 : -1) * recoil * (calm ? 0.12f : 0.39f));
                    // This index is the other pirate slot on the local player's ship, which
                    // follows from piloting requiring local % 4 == owner.
                    var crewed = local < 4 ? owner + 4 : owner;
                    // A seat ring shows only while the local player is on deck, not driving, not
                    // at a station, and their crewmate is not holding this side.
                    var settled = piloting && !race.Pirates[local].Driving
                        && race.Pirates[local].Station < 0
                        && (!race.Active(crewed) || race.Pirates[crewed].Station != side);
                    dress.Seats[side].gameObject.SetActive(settled);
                    if (settled) dress.Seats[side].localScale
                        = Vector3.one * (1 + 0.045f * Mathf.Sin(time * 5));
                }
                for (var slot = 0; slot < dress.Boards.Length; slot++)
                {
                    var board = dress.Boards[slot];
                    var leaking = ship.Leaking(slot);
                    var spraying = leaking && !dress.Sinking;
                    // Patched is cleared on reset or while sunk, so no fresh plank survives a
                    // round change or a sinking.
                    if (reset || ship.Sunk > 0) board.Patched = false;
                    if (leaking != board.Broken)
                    {
                        board.Broken = leaking;
                        board.Change = time;
                        // A newly leaking board throws 9 small timbers outward on its own side,
                        // except during a reset or while the ship is sinking.
                        if (leaking && !reset && !dress.Sinking)
                        {
                            var side = Mathf.Sign(Deck.Plank(slot).X);
                            Scatter(board.Gap.parent, Vector3.right * side, time, false, calm);
                        }
                        // A board that stops leaking shows the drop-in plank only when the repair
                        // happened in play. A respawn after sinking (awaitingWreck) or a reset
                        // goes straight back to the plain gunwale.
                        if (!leaking) board.Patched = !reset && !awaitingWreck && ship.Sunk <= 0;
                    }
                    if (spraying != board.Spray.isPlaying)
                    {
                        if (spraying)
                        {
                            // When the spray starts, it is pre-simulated by 0.27 s with a restart,
                            // so the jet appears already full instead of growing from nothing.
                            board.Spray.Simulate(0.27f, false, true);
                            board.Spray.Play(false);
                        }
                        else board.Spray.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    }
                    board.Intact.gameObject.SetActive(!leaking && !board.Patched);
                    // The hull infill is hidden while leaking, which leaves an opening under the
                    // broken boards.
                    board.Skin.gameObject.SetActive(!leaking);
                    // RepairEffects must run before the mending check below, because that check
                    // reads the brace's active state that RepairEffects has just set.
                    RepairEffects(board, race, owner, slot, time, spraying, calm);
                    board.Gap.gameObject.SetActive(leaking);
                    board.Patch.gameObject.SetActive(board.Patched && !leaking);
                    // The patch-here icon shows only to the local pilot, and only until someone
                    // starts bracing the board.
                    var mending = leaking && piloting && !board.Brace.gameObject.activeSelf;
                    board.Icon.gameObject.SetActive(mending);
                    if (mending)
                    {
                        var warned = Deck.Plank(slot);
                        board.Icon.localPosition = new(-Mathf.Sign(warned.X) * 0.42f,
                            1.83f + 0.12f * Mathf.Sin(time * 5 + slot), 0);
                        board.Icon.rotation = eye.transform.rotation;
                    }
                    // The new board drops from above until it sits flush again.
                    if (board.Patched && !leaking) board.Patch.localPosition = 0.44f
                        * (1 - Mathf.SmoothStep(0, 1, (time - board.Change) * 5)) * Vector3.up;
                }
            }
        }

        private Transform Piece(Transform root, Mesh mesh, Material surface = null)
        {
            // Each piece is named after its mesh, and pieces without a material fall back to the
            // shared paint.
            var go = new GameObject(mesh.name);
            go.transform.SetParent(root, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = surface ? surface : paint;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return go.transform;
        }

        private Mesh MakePool()
        {
            // Builds a 24 by 55 grid running from z −6.5 to 7.25 in 0.25 steps. Across, it spans
            // ±(half-width − 0.19) at each z and sits at the deck height.
            Vector3 Sample(int x, int z)
            {
                var fore = z * 0.25f - 6.5f;
                return new((x / 12f - 1f)
                    * (Deck.Width(fore) - 0.19f),
                    Deck.Height(fore), fore);
            }
            var paint = new Shape();
            for (var z = 0; z < 55; z++)
                for (var x = 0; x < 24; x++)
                    paint.Quad(Sample(x, z), Sample(x, z + 1), Sample(x + 1, z + 1), Sample(x + 1, z),
                        Color.white);
            // The grid's 5,280 vertices stay within Bake's default 16-bit index range.
            var mesh = paint.Bake("Rising tide");
            // Fixed bounds replace the flat grid's computed ones, so culling tests this 7 by 2 by
            // 16 box instead.
            mesh.bounds = new(Vector3.up * 0.6f, new(7, 2, 16));
            return Own(mesh);
        }

        private Mesh MakeRing()
        {
            Vector3 At(int i) => Quaternion.Euler(0, i * 15f, 0) * Vector3.forward;
            var ring = new Shape();
            // There are 24 segments of 15 degrees, and every third is skipped, leaving 8 dashes of
            // 30 degrees between radius 0.42 and 0.49.
            for (var i = 0; i < 24; i++) if (i % 3 != 2)
                    ring.Quad(At(i) * 0.49f, At(i + 1) * 0.49f, At(i + 1) * 0.42f, At(i) * 0.42f, Brass);
            return Own(ring.Bake("Station"));
        }

        private Mesh MakeIcon()
        {
            var mark = new Shape();
            var turn = Quaternion.Euler(0, 0, 45);
            // The boxes stack toward −z: a dark diamond, a coloured diamond, then a white cross.
            // Draw sets the icon's rotation to the camera's, so the −z side faces the viewer.
            mark.Box(Vector3.zero, new(0.57f, 0.57f, 0.06f), Dark, turn);
            mark.Box(Vector3.back * 0.04f, new(0.49f, 0.49f, 0.04f), new(1, 0.28f, 0.14f), turn);
            mark.Box(Vector3.back * 0.07f, new(0.36f, 0.12f, 0.04f), Color.white);
            mark.Box(Vector3.back * 0.08f, new(0.12f, 0.36f, 0.04f), Color.white);
            return Own(mark.Bake("Patch here"));
        }

        private Mesh BoardMesh(bool gap, bool patch)
        {
            var boards = new Shape();
            // All three variants share the dark top box; the flags choose what is added beneath
            // it.
            boards.Box(new(-0.52f, 0.05f, 0), new(0.69f, 0.05f, 1.37f), Dark);
            if (gap)
            {
                boards.Box(new(-0.13f, -0.56f, 0), new(0.055f, 0.55f, 1.12f), new Color32(23, 19, 28, 255));
                for (var grip = 0; grip < 4; grip++)
                {
                    // The four rows alternate widths of 0.18 and 0.34. Each is set flush against
                    // both board ends (±0.67), with a tilted top piece and an angled wall piece
                    // stepping down by 0.16 per row.
                    var width = 0.18f + 0.16f * (grip % 2);
                    foreach (var side in new[] { -1, 1 })
                    {
                        var along = side * (0.67f - width / 2);
                        boards.Box(new(-0.77f + grip * 0.16f, 0.1f, along), new(0.145f, 0.08f, width),
                            Oak, Quaternion.Euler(-side * 14, 0, 0));
                        var tilt = Quaternion.Euler(0, side * 16, 0);
                        var at = new Vector3(0.08f, -0.81f + grip * 0.16f, along);
                        boards.Box(at, new(0.08f, 0.145f, width), Oak, tilt);
                        boards.Box(at + tilt * new Vector3(0.041f, 0, -side * width * 0.42f),
                            new(0.024f, 0.14f, 0.055f), new Color32(248, 178, 91, 255), tilt);
                        boards.Box(at + tilt * new Vector3(0.049f, 0.024f, -side * width * 0.23f),
                            new(0.012f, 0.025f, width * 0.5f), Brass, tilt);
                    }
                }
            }
            else
            {
                // The fresh plank uses a lighter oak than the normal gunwale; otherwise both
                // meshes have the same planks, trims and brass bands.
                var oak = patch ? new Color32(245, 178, 96, 255) : new Color32(170, 96, 47, 255);
                boards.Box(new(-0.52f, 0.094f, 0), new(0.61f, 0.07f, 1.28f), oak);
                boards.Box(new(0.07f, -0.56f, 0), new(0.076f, 0.59f, 1.29f), oak);
                var rim = new Color32(246, 170, 92, 255);
                boards.Box(new(-0.52f, 0.132f, 0), new(0.033f, 0.012f, 1.27f), Dark);
                boards.Box(new(-0.492f, 0.132f, 0), new(0.019f, 0.012f, 1.27f), rim);
                boards.Box(new(0.11f, -0.56f, 0), new(0.014f, 0.036f, 1.27f), Dark);
                boards.Box(new(0.11f, -0.532f, 0), new(0.014f, 0.017f, 1.27f), rim);
                foreach (var side in new[] { -1, 1 })
                {
                    boards.Box(new(-0.52f, 0.136f, 0.5f * side), new(0.56f, 0.029f, 0.085f), Brass);
                    boards.Box(new(0.118f, -0.56f, 0.5f * side), new(0.032f, 0.56f, 0.085f), Brass);
                }
            }
            return Own(boards.Bake(gap ? "Broken boards" : patch ? "Fresh timber" : "Gunwale panel"));
        }

        private T Own<T>(T asset) where T : Object
        {
            // Everything passed through here is destroyed in OnDestroy, so every generated mesh
            // and material should be registered this way.
            assets.Add(asset);
            return asset;
        }

        private void OnDestroy()
        {
            foreach (var asset in assets) Object.Destroy(asset);
        }

        private Mesh Facing(int slot)
        {
            var infill = new Shape();
            var at = Deck.Plank(slot);
            var side = at.X < 0 ? -1 : 1;
            // The −0.008 argument is passed on to Shipwright.Edge along with the plank's side.
            Vector3 Edge(float z, float y) => Shipwright.Edge(z, side, y, -0.008f);
            for (var step = 0; step < 6; step++)
            {
                // Six 0.2-long quads cover 0.6 either side of the plank, from height −0.83 to
                // −0.3. On negative-x boards they run in decreasing z, which mirrors each quad's
                // winding with the side.
                var from = at.Y + side * (step - 3) * 0.2f;
                var to = from + side * 0.2f;
                infill.Quad(Edge(from, -0.83f), Edge(from, -0.3f), Edge(to, -0.3f), Edge(to, -0.83f), Oak);
            }
            return Own(infill.Bake("Removable hull infill"));
        }

        private void BuildWreckage()
        {
            var timber = new Shape();
            timber.Box(Vector3.zero, new(0.27f, 0.12f, 1.4f), Oak);
            timber.Box(new(0.02f, 0.062f, 0.05f), new(0.11f, 0.012f, 1.12f), new Color32(202, 124, 63, 255));
            timber.Box(new(0f, 0f, -0.36f), new(0.28f, 0.13f, 0.09f), Brass);
            var mesh = Own(timber.Bake("Floating timber"));
            for (var i = 0; i < scraps.Length; i++)
            {
                // The pooled pieces are parented to this component and start hidden; Drift skips
                // inactive ones.
                scraps[i].Wood = Piece(transform, mesh, null);
                scraps[i].Wood.gameObject.SetActive(false);
            }
        }

        private void Scatter(Transform anchor, Vector3 side, float time, bool wreck, bool calm)
        {
            // A sinking ship throws 22 large pieces and a broken board 9 small ones. Both come
            // from the shared ring, overwriting the oldest entries.
            var count = wreck ? 22 : 9;
            for (var i = 0; i < count; i++)
            {
                // The ref is needed because Fragment is a struct; writing to a copy would leave
                // the array unchanged.
                ref var scrap = ref scraps[nextScrap];
                nextScrap = (nextScrap + 1) % scraps.Length;
                var angle = i * 2.4f;
                var outward = wreck ? new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)) : side;
                // Wreck pieces start on an ellipse of 2 by 5 around the hull, one unit up, aimed
                // outward at angles i × 2.4 radians. Board pieces start 0.08 out along the given
                // side.
                var start = wreck ? new Vector3(outward.x * 2, 1, outward.z * 5) : side * 0.08f;
                var push = outward * (2 + i % 4) + Vector3.forward * (1.8f * Mathf.Sin(angle * 3));
                // Every third board piece has its sideways push reversed and cut to 0.6, so some
                // pieces fall back inboard.
                if (!wreck && i % 3 == 2) push.x *= -0.6f;
                scrap.Origin = anchor.TransformPoint(start);
                // The push is turned into world space, gets an upward speed of 4 to 9, and the
                // whole velocity is scaled to 0.53 when calm.
                scrap.Velocity = (anchor.TransformDirection(push) + Vector3.up * (4 + i % 6)) * (calm ? 0.53f : 1f);
                scrap.Start = time;
                scrap.Size = (wreck ? 0.88f : 0.32f) + 0.14f * (i % 5);
                // Life is 5.2 s rising to 7.51 s for a wreck and 1.8 s rising to 3.24 s for a
                // board, by piece index.
                scrap.Life = wreck ? 5.2f + 0.11f * i : 1.8f + 0.18f * i;
                scrap.Spin = (calm ? 66 : 258) * Mathf.Cos(angle + 0.32f);
                scrap.Wood.gameObject.SetActive(true);
                scrap.Wood.SetPositionAndRotation(scrap.Origin, anchor.rotation);
                scrap.Wood.localScale = Vector3.one * scrap.Size;
            }
        }

        private void Drift(float time, bool reset)
        {
            for (var i = 0; i < scraps.Length; i++)
            {
                ref var scrap = ref scraps[i];
                if (!scrap.Wood.gameObject.activeSelf) continue;
                var age = time - scrap.Start;
                // Pieces are hidden on reset, when their life ends, or when time is earlier than
                // their start by more than 0.05 s.
                if (reset || age >= scrap.Life || age < -0.05f)
                {
                    scrap.Wood.gameObject.SetActive(false);
                    continue;
                }
                age = Mathf.Max(0, age);
                var rise = scrap.Velocity.y;
                // Time until the arc falls back to height zero.
                var flight = (rise + Mathf.Sqrt(rise * rise + 28 * Mathf.Max(0, scrap.Origin.y))) / 14;
                var airborne = Mathf.Min(age, flight);
                var afloat = age - airborne;
                // After landing, horizontal drift eases out over at most another 0.52 s worth of
                // the launch velocity.
                var at = scrap.Origin + scrap.Velocity * (airborne + 0.52f * (1 - Mathf.Exp(-afloat)));
                var surface = Scenery.Surface(at.x, at.z) + 0.055f;
                // The arc is clamped so the piece never sinks below 0.055 above the sea surface.
                at.y = Mathf.Max(surface, scrap.Origin.y + rise * age - 7 * age * age);
                var tumble = scrap.Spin * airborne;
                // Over the first third of a second afloat, the tumble blends into a gentle bob
                // whose phase differs per piece index.
                var settle = Mathf.SmoothStep(0, 1, afloat * 3);
                var flying = Quaternion.Euler(tumble, tumble * 1.4f, tumble * 0.6f);
                var bobbing = Quaternion.Euler(8 * Mathf.Sin(time * 2 + i), tumble * 1.4f + afloat * 9,
                    7 * Mathf.Cos(time * 3 + i));
                scrap.Wood.SetPositionAndRotation(at, Quaternion.Slerp(flying, bobbing, settle));
                // The piece shrinks to nothing over its last 0.5 s of life.
                scrap.Wood.localScale = Vector3.one * (scrap.Size * Mathf.SmoothStep(0, 1, (scrap.Life - age) * 2));
            }
        }

        private static void RepairEffects(Board board, Race race, int id, int slot, float time,
            bool spraying, bool calm)
        {
            // Repair progress is the highest PatchTicks / 120 among active crew patching this
            // slot, so 120 ticks means fully braced. It stays at 0 when the board is not spraying.
            var progress = 0f;
            if (spraying)
            {
                for (var p = id; p < 8; p += 4)
                {
                    var mate = race.Pirates[p];
                    if (mate.PatchSlot == slot && race.Active(p))
                        progress = Mathf.Max(progress, mate.PatchTicks / 120f);
                }
            }
            board.Brace.gameObject.SetActive(progress > 0);
            board.Jet.gameObject.SetActive(spraying);
            if (!spraying) return;
            var side = Mathf.Sign(Deck.Plank(slot).X);
            // The brace slides from z −0.5 to 0.5 and straightens from a 31-degree tilt as
            // progress goes from 0 to 1.
            board.Brace.localPosition = new(-side * 0.5f, 0.2f, Mathf.Lerp(-0.5f, 0.5f, progress));
            board.Brace.localRotation = Quaternion.Euler(0, 0, side * (1 - progress) * 31);
            var root = new Vector3(-side * 0.42f, 0.1f, 0);
            var aim = new Vector3(-side * 0.36f, 1, calm ? 0 : 0.09f * Mathf.Sin(time * 8));
            // The jet's reach shrinks to 22% at full progress. For example, calm at progress 0.5
            // gives 0.64 × 0.61 = 0.39.
            var reach = (calm ? 0.64f : 0.91f + 0.14f * Mathf.Sin(13 * time + slot)) * (1 - 0.78f * progress);
            // Placing the jet's centre half its reach along the aim keeps its base on the root
            // point.
            board.Jet.localPosition = root + aim.normalized * (reach * 0.5f);
            board.Jet.localRotation = Quaternion.LookRotation(aim);
            board.Jet.localScale = new(1, 1, reach);
            var burst = board.Spray.main;
            // Particle speed follows the jet's reach, so the spray shortens as the brace closes
            // the gap.
            burst.startSpeed = new ParticleSystem.MinMaxCurve(4.9f * reach, 7.6f * reach);
        }

        private sealed class Dressing
        {
            /// <summary>
            /// LastWait is last frame's FireWait; Draw starts a kick only when the new value
            /// exceeds it.
            /// </summary>
            public float LastWait;
            public float KickAt;
            public MeshRenderer Pool;
            public Transform SailSign;
            public Material Water;
            /// <summary>
            /// Sinking is last frame's sunk state, used to detect the start and end of sinking.
            /// </summary>
            public bool Sinking;
            public readonly DeckArt.Board[] Boards = new DeckArt.Board[6];
            public readonly Transform[] Seats = new Transform[2];
            public readonly Transform[] Tops = new Transform[2];
            public readonly Transform[] Props = new Transform[2];
            public readonly Vector3[] Rest = new Vector3[2];
            /// <summary>
            /// KickSide is the station side that is recoiling, or −1 for none.
            /// </summary>
            public int KickSide = -1;
        }

        private sealed class Board
        {
            public Transform Intact;
            public Transform Gap;
            public Transform Patch;
            public Transform Icon;
            public Transform Skin;
            public Transform Brace;
            public Transform Jet;
            public ParticleSystem Spray;
            /// <summary>
            /// Patched shows the fresh plank; it is set when a leak ends during play.
            /// </summary>
            public bool Patched;
            /// <summary>
            /// Broken is the leak state seen last frame; Draw compares it with the current state to
            /// detect breaks and repairs.
            /// </summary>
            public bool Broken;
            /// <summary>
            /// Change is the time of the last leak-state change, which drives the plank's drop-in.
            /// </summary>
            public float Change;
        }

        private struct Fragment
        {
            public Transform Wood;
            public Vector3 Origin;
            public Vector3 Velocity;
            public float Start;
            public float Life;
            public float Spin;
            public float Size;
        }

        internal sealed class Shape
        {
            private readonly List<Vector3> vertices = new();
            private readonly List<Color> colors = new();
            private readonly List<int> triangles = new();

            public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Color color)
            {
                var offset = vertices.Count;
                vertices.Add(a); vertices.Add(b); vertices.Add(c); vertices.Add(d);
                // Colours are stored in linear space. Each quad has its own four vertices, so the
                // normals recalculated in Bake come out flat per face.
                for (var i = 0; i < 4; i++) colors.Add(color.linear);
                // The quad becomes two triangles, a-b-c and a-c-d, so the winding follows the
                // order the corners are given in.
                triangles.Add(offset); triangles.Add(offset + 1); triangles.Add(offset + 2);
                triangles.Add(offset); triangles.Add(offset + 2); triangles.Add(offset + 3);
            }

            public void Box(Vector3 center, Vector3 size, Color color) => Box(center, size, color, Quaternion.identity);

            public void Box(Vector3 center, Vector3 size, Color color, Quaternion rotation)
            {
                var x = rotation * Vector3.right * size.x;
                var y = rotation * Vector3.up * size.y;
                var z = rotation * Vector3.forward * size.z;
                // Corner a is the centre minus half of each rotated edge; the six quads are built
                // from a and the three edge vectors.
                var a = center - (x + y + z) * 0.5f;
                var b = a + x;
                var c = b + z;
                var d = a + z;
                Quad(a, b, c, d, color);
                Quad(a + y, d + y, c + y, b + y, color);
                Quad(a, a + y, b + y, b, color);
                Quad(b, b + y, c + y, c, color);
                Quad(c, c + y, d + y, d, color);
                Quad(d, d + y, a + y, a, color);
            }

            public Mesh Bake(string name)
            {
                // The baked mesh has no UVs and uses the default 16-bit index format, so a Shape
                // must stay under 65,536 vertices.
                var mesh = new Mesh { name = name };
                mesh.SetVertices(vertices);
                mesh.SetColors(colors);
                mesh.SetTriangles(triangles, 0);
                mesh.RecalculateNormals();
                return mesh;
            }
        }
    }
}
