/*
 * Turns each frame's race state into sound, particle bursts and text captions for the local
 * player. Build must run once first. It synthesizes the cue clips from tones and frequency sweeps,
 * creates the audio channels, starts composing the music on a worker task, and makes the
 * cannonball, musket-shot, trail, spark-card and particle objects. Draw is then called every frame
 * with the race and the local seat. It finds events by comparing live pirate and ship values with
 * copies saved on the previous frame, and answers each change with a one-shot sound, a burst and,
 * for the local team, a caption ranked by importance. UpdateSoundscape runs inside Draw: it fades
 * the ambience and music layers and times the creaks and footsteps, and the materials, meshes and
 * clips made here are destroyed together in OnDestroy.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Rendering;
using Vector2 = System.Numerics.Vector2;

namespace Regatta {
/// <summary>
/// Holds no gameplay state of its own. It only mirrors the race passed to Draw, so the fields below
/// are either pooled visuals or last-frame copies used to spot changes.
/// </summary>
public sealed class Feedback : MonoBehaviour {
    AudioClip tagPop, tagKick, beep, go, jump, dive, helm, prize, boost, finish, shot, crunch;
    AudioClip gate, splash, clap;
    ParticleSystem spray;
    /// <summary>
    /// The arrays below are indexed by seat, 0 to 7, and are refreshed at the end of each seat's
    /// pass in Draw. The next frame can then tell a new shot from one still in flight by comparing
    /// TagWait with lastTag.
    /// </summary>
    readonly float[] lastTag = new float[8];
    readonly Transform[] pearls = new Transform[8];
    readonly LineRenderer[] tagTrails = new LineRenderer[8];
    readonly float[] trailUntil = new float[8];
    readonly Vector3[] releaseOffset = new Vector3[8];
    /// <summary>
    /// Each seat has four spark cards. Slot 0 is the landing flash, and slots 1 to 3 orbit a
    /// stunned target.
    /// </summary>
    readonly Transform[,] sparks = new Transform[8, 4];
    readonly float[] flashUntil = new float[8];
    readonly bool[] landed = new bool[8];
    internal LineRenderer TagTrail(int seat) => tagTrails[seat];
    AudioClip found, charm, curse, spring, hammer, rescued, alert, burst, deflect;
    /// <summary>
    /// Snapshot of one ship and its reference pirate from the previous Draw. Cues fire when a live
    /// value rises above, falls below, or changes from the copy here.
    /// </summary>
    struct State {
        public bool driving, grounded; public int gate, health, leaks, tears, station;
        public int holes, hits; public float repair, pickup, flash;
        public float bail, rescue, mantle, parry, blast, flight; public Power threat;
        public int hammerBeat, fuse; public float clap, dive, splash, boost, impact, loot, fireWait, life, stun;
    }
    /// <summary>
    /// One snapshot and one cannonball sphere per ship, indexed 0 to 3.
    /// </summary>
    readonly State[] previous = new State[4];
    readonly Transform[] bubbles = new Transform[4];
    readonly List<UnityEngine.Object> assets = new List<UnityEngine.Object>();
    /// <summary>
    /// Fixed seed, so the noise baked into Sweep clips at build time and the later effect
    /// randomness come from one reproducible sequence.
    /// </summary>
    readonly System.Random dice = new System.Random(349);
    /// <summary>
    /// Indexed by (int)Power. Any slot Build leaves null falls back to the charm clip when an item
    /// is used.
    /// </summary>
    readonly AudioClip[] calls = new AudioClip[15];
    /// <summary>
    /// lastRound starts at -1, so the first Draw always counts as a restart and sets the baselines.
    /// </summary>
    int countdown, lastRound = -1;
    bool wasLobby;
    const int Rate = 22050;
    /// <summary>
    /// Player volume sliders, each clamped to 0 to 1 where it is applied.
    /// </summary>
    public float Music = 0.8f, Voices = 0.85f, Effects = 1f;
    string subtitle;
    int priority;
    /// <summary>
    /// stride counts metres walked since the last footstep. nextCreak and nextVoice are
    /// unscaled-time deadlines.
    /// </summary>
    float captionEnd, nextCreak, nextVoice, stride;
    bool leftFoot, results;
    AudioSource fx, voice, planks, surf, wind;
    readonly AudioSource[] stems = new AudioSource[4];
    readonly float[] levels = new float[4], targets = new float[4];
    AudioClip cheer, groan, laugh, effort, chorus, creak, footstep;
    /// <summary>
    /// Background music composition. It is set to null once UpdateMusic has taken the result.
    /// </summary>
    Task<float[][]> score;
    /// <summary>
    /// DSP clock time at which all music stems started, used to count beats.
    /// </summary>
    double downbeat;
    int previousBeat = -1;
    /// <summary>
    /// Must run once before Draw. BuildSoundscape comes first because it creates fx and the other
    /// channels Draw and UpdateSoundscape use. The first cannonball must exist before the later
    /// loops, since its mesh and material are reused for the pearl rims and the particles.
    /// </summary>
    public void Build() {
        BuildSoundscape();
        beep = Tone("Ready", .16f, 440); go = Tone("Set sail", .4f, 880, 1320);
        jump = Sweep("Hop", .16f, 320, 680, .03f); dive = Sweep("Dive", .28f, 400, 110, .7f);
        helm = Tone("Helm", .16f, 230, 340); prize = Tone("Treasure", .54f, 659, 988, 1319, 1568);
        boost = Sweep("Tailwind", .62f, 88, 290, .83f); finish = Tone("Finish", 1.4f, 392, 523, 659, 784, 659, 784, 1047);
        shot = Clip("Rolling thunder", RegattaSounds.Thunder()); tagKick = Sweep("Deck thump", .32f, 195, 35, .67f);
        tagPop = Sweep("Pop", .22f, 360, 76, .73f); crunch = Sweep("Impact", .29f, 145, 35, .52f);
        gate = Tone("Checkpoint", .4f, 659, 988); splash = Sweep("Splash", .55f, 92, 62, .95f);
        clap = Sweep("Clap", .12f, 560, 170, .54f);
        found = Tone("Salvage", .34f, 740, 988, 1480); charm = Tone("Charm", .45f, 587, 880, 1175, 1760);
        curse = Tone("Curse", .55f, 349, 247, 175, 117); spring = Sweep("Spring", .35f, 130, 1400, .09f);
        hammer = Clip("Oak knock", RegattaSounds.Knock(219, 1)); rescued = Tone("Back aboard", .46f, 440, 554, 659);
        // Hurricane, Timber and Boots reuse the boost, hammer and spring clips rather than baking
        // copies.
        calls[(int)Power.Hurricane] = boost; calls[(int)Power.Ghost] = Tone("Spirit bells", .67f, 1175, 1568, 1760, 2349);
        calls[(int)Power.Kraken] = Sweep("Deep growl", .75f, 130, 36, .19f); calls[(int)Power.Timber] = hammer;
        calls[(int)Power.Sharks] = Tone("Shark fins", .51f, 110, 117, 110, 117); calls[(int)Power.Whirlpool] = Sweep("Swirl", .69f, 480, 52, .71f);
        calls[(int)Power.Boots] = spring; calls[(int)Power.Parrot] = Tone("Squawk", .33f, 1397, 1175, 1568, 784);
        calls[(int)Power.Fog] = Sweep("Foghorn", .85f, 174, 135, .07f); calls[(int)Power.Anchor] = Tone("Heavy chain", .5f, 440, 330, 220, 110);
        calls[(int)Power.Compass] = Tone("Lost bearing", .54f, 880, 622, 880, 415); calls[(int)Power.Fish] = Sweep("Skimming", .56f, 310, 1650, .24f);
        calls[(int)Power.Bomb] = Tone("Barrel drop", .28f, 330, 165, 82); calls[(int)Power.Wave] = Sweep("Breaker", 1.16f, 68, 220, .86f);
        burst = Sweep("Barrel burst", .57f, 148, 28, .82f); alert = Tone("Look out", .33f, 784, 523, 784);
        deflect = Tone("Counter", .38f, 587, 880, 1175);
        // Cannonballs are visual only: colliders are off, and each sphere starts hidden with its
        // own iron material instance.
        for (int i = 0; i < bubbles.Length; i++) {
            GameObject c = GameObject.CreatePrimitive(PrimitiveType.Sphere); c.name = "Cannonball";
            c.GetComponent<Collider>().enabled = false; c.transform.SetParent(transform, false);
            Material iron = new Material(Shader.Find("Universal Render Pipeline/Lit"));
            iron.color = new Color(.16f, .19f, .24f); iron.SetFloat("_Smoothness", .55f); assets.Add(iron);
            c.GetComponent<MeshRenderer>().sharedMaterial = iron; c.SetActive(false);
            bubbles[i] = c.transform;
        }
        Material pearlMat = new Material(Shader.Find("Universal Render Pipeline/Lit"));
        pearlMat.color = new Color(1, .78f, .12f); pearlMat.EnableKeyword("_EMISSION");
        pearlMat.SetColor("_EmissionColor", new Color(1, .56f, .05f));
        Material trailMat = new Material(Shader.Find("Regatta/Signal Colours")); assets.Add(trailMat);
        // A copy of the sphere mesh with its triangle order reversed flips every face's winding.
        // With back faces culled, the far inside of the shell is what renders, so scaled 1.15
        // times around a pearl it shows as a dark rim.
        Mesh ring = UnityEngine.Object.Instantiate(bubbles[0].GetComponent<MeshFilter>().sharedMesh);
        int[] triangles = ring.triangles; Array.Reverse(triangles); ring.triangles = triangles;
        assets.Add(ring); assets.Add(pearlMat);
        for (int i = 0; i < pearls.Length; i++) {
            Transform p = GameObject.CreatePrimitive(PrimitiveType.Sphere).transform;
            p.gameObject.SetActive(false); p.GetComponent<Collider>().enabled = false;
            p.SetParent(transform, false); p.name = "Musket shot";
            p.localScale = Vector3.one * .29f;
            // One trail per seat, in world space so its points can be set directly from simulation
            // positions.
            LineRenderer streak = tagTrails[i] = new GameObject("Musket streak").AddComponent<LineRenderer>();
            streak.transform.SetParent(transform, false); streak.enabled = false; streak.useWorldSpace = true;
            streak.sharedMaterial = trailMat;
            streak.shadowCastingMode = ShadowCastingMode.Off;
            // Nine points tapering to zero width behind the head. Draw rescales startWidth as the
            // trail fades.
            streak.positionCount = 9; streak.startWidth = .27f; streak.endWidth = 0;
            streak.startColor = new Color(1f, .98f, .78f);
            streak.endColor = new Color(1, .46f, .04f);
            Transform dark = new GameObject("Ink rim").transform;
            dark.SetParent(p, false); dark.localScale = Vector3.one * 1.15f;
            dark.gameObject.AddComponent<MeshFilter>().sharedMesh = ring;
            MeshRenderer rim = dark.gameObject.AddComponent<MeshRenderer>();
            rim.sharedMaterial = bubbles[0].GetComponent<MeshRenderer>().sharedMaterial;
            rim.shadowCastingMode = ShadowCastingMode.Off;
            p.GetComponent<MeshRenderer>().sharedMaterial = pearlMat; pearls[i] = p;
        }
        GameObject o = new GameObject("Foam and sparks"); o.transform.SetParent(transform, false);
        // Emission and shape are switched off, so particles only appear through explicit Emit
        // calls. World simulation space keeps emitted particles in place when this object moves.
        spray = o.AddComponent<ParticleSystem>(); spray.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        ParticleSystem.MainModule m = spray.main; m.simulationSpace = ParticleSystemSimulationSpace.World; m.gravityModifier = 1.8f;
        ParticleSystem.SizeOverLifetimeModule so = spray.sizeOverLifetime; so.enabled = true;
        // Each particle shrinks from full size to nothing over its life, easing at both ends.
        so.size = new ParticleSystem.MinMaxCurve(1, AnimationCurve.EaseInOut(0, 1, 1, 0));
        ParticleSystem.EmissionModule e = spray.emission; e.enabled = false;
        ParticleSystem.ShapeModule s = spray.shape; s.enabled = false;
        ParticleSystemRenderer r = o.GetComponent<ParticleSystemRenderer>();
        // Particles are drawn as the cannonball's sphere mesh rather than billboards.
        r.renderMode = ParticleSystemRenderMode.Mesh; r.mesh = bubbles[0].GetComponent<MeshFilter>().sharedMesh;
        r.shadowCastingMode = ShadowCastingMode.Off;
        Material rick = new Material(Shader.Find("Regatta/Signal Colours")); assets.Add(rick);
        r.sharedMaterial = rick; spray.Play();
        BuildTagStars(rick);
    }
    // A handful of reusable lens-facing spark cards makes a hit read even when
    // the pearl itself is small; none of them allocates while racing.
    static Vector3 At(Vector2 v, float y) => new Vector3(v.X, y, v.Y);
    /// <summary>
    /// Vertex 0 and the first index of every triangle stay at their default zero. Each of the 16
    /// triangles therefore fans out from the white centre to two neighbouring rim points.
    /// </summary>
    void BuildTagStars(Material material) {
        Mesh star = new Mesh { name = "Tag sparkle" };
        Vector3[] vertices = new Vector3[17]; Color[] colours = new Color[17];
        int[] triangles = new int[48]; colours[0] = Color.white;
        for (int i = 0; i < 16; i++) {
            float angle = i * Mathf.PI / 8;
            // Rim radius depends on the point. Multiples of 4 (0, 4, 8, 12) reach 1 and other even
            // points reach .63, giving four long and four short rays. Odd points sit in at .24 as
            // notches between them.
            vertices[i + 1] = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0) * (i % 2 == 1 ? .24f : i % 4 == 0 ? 1 : .63f);
            colours[i + 1] = new Color(1, .58f, .035f);
            triangles[i * 3 + 1] = i + 1; triangles[i * 3 + 2] = (i + 1) % 16 + 1;
        }
        star.vertices = vertices; star.colors = colours; star.triangles = triangles;
        star.RecalculateNormals(); assets.Add(star);
        // 32 cards, four per seat, shown and placed only by DrawTagStars and Draw.
        for (int seat = 0; seat < 8; seat++) for (int slot = 0; slot < 4; slot++) {
            GameObject g = new GameObject("Tag star");
            g.transform.SetParent(transform, false);
            g.AddComponent<MeshFilter>().sharedMesh = star;
            MeshRenderer mr = g.AddComponent<MeshRenderer>();
            mr.sharedMaterial = material;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            g.SetActive(false);
            sparks[seat, slot] = g.transform;
        }
    }
    /// <summary>
    /// Slot 0 is positioned by Draw when a shot lands, so here it is only shown, turned and scaled.
    /// Slots 1 to 3 circle the seat's tag centre while it is stunned by a tag and not in the water.
    /// </summary>
    void DrawTagStars(int seat, Pirate p, Transform camera, Fleet fleet) {
        float arrival = flashUntil[seat] - Time.time;
        for (int slot = 0; slot < 4; slot++) {
            Transform star = sparks[seat, slot];
            // SetActive is only called when the state differs, to avoid toggling every frame.
            bool visible = slot == 0 ? arrival > 0 : p.TagReaction > 0 && p.Stun > 0 && p.Splash <= 0;
            if (star.gameObject.activeSelf != visible) star.gameObject.SetActive(visible);
            if (!visible) continue;
            // Slots sit 120 degrees apart on the same circle and spin together over time.
            float angle = Time.time * 8 + slot * Mathf.PI * 2 / 3;
            // Orbit of radius .68 about 1.31 above the tag centre, bobbing by .13 twice per
            // revolution.
            if (slot > 0) star.position = fleet.TagCenter(seat)
                + Vector3.up * (1.31f + .13f * Mathf.Sin(angle * 2))
                + new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)) * .68f;
            // Copying the camera rotation keeps each card facing the lens, then it is rolled
            // around its own axis.
            star.rotation = camera.rotation * Quaternion.Euler(0, 0, angle * 28.65f);
            // The flash lasts .24 s from landing. It stays at full 1.5 scale until .17 s remain,
            // then eases to zero: with .085 s left, SmoothStep of .5 gives .75. Orbiting cards
            // reach full .26 scale once Stun is .2 or more.
            star.localScale = Vector3.one * (slot == 0
                ? 1.5f * Mathf.SmoothStep(0, 1, arrival / .17f)
                : .26f * Mathf.Clamp01(p.Stun * 5));
        }
    }
    /// <summary>
    /// Call once per frame after Build. A restart clears effects and cues, and that frame only
    /// refreshes the saved copies, so values carried over from the last round raise no cues.
    /// </summary>
    public void Draw(Race race, int local, Transform camera, Fleet fleet, MotionFrame motion) {
        // A new round or entering or leaving the lobby counts as a restart.
        bool restart = lastRound != race.Round || wasLobby != race.Lobby;
        if (restart) {
            lastRound = race.Round; wasLobby = race.Lobby; countdown = 4; spray.Clear();
            fx.Stop(); ResetCues();
        }
        UpdateSoundscape(race, local);
        // Race time is negative before the start. At -2.3, CeilToInt(2.3) gives 3 seconds left.
        int left = Mathf.Max(0, Mathf.CeilToInt(-race.Time));
        // countdown resets to 4, so at -3.5 (left 4) nothing plays. Beeps come as left drops to 3,
        // 2 and 1, and the go cue at 0.
        if (!race.Lobby && left < countdown) {
            countdown = left;
            // Once the race is past .5 s nothing is announced, so late joiners hear no stale
            // countdown.
            if (race.Time < .5f) {
                fx.PlayOneShot(left == 0 ? go : beep);
                CaptionFor(left == 0 ? "Set sail!" : "Countdown " + left, 2, .85f);
            }
        }
        Pirate lead = race.Pirates[local];
        // Four ships, eight seats: seat and team share a ship index modulo 4.
        int team = local % 4;
        for (int i = 0; i < 8; i++) {
            Pirate p = race.Pirates[i];
            if (restart) flashUntil[i] = 0;
            Transform orb = pearls[i];
            bool visible = p.TagFlight > 0 && !race.Lobby;
            // A rise in TagWait since last frame marks a fresh shot.
            bool launched = !restart && !race.Lobby && p.TagWait > lastTag[i];
            bool travels = p.TagDistance > 0;
            // Shots with a distance fly at TagSpeed. Others take the fixed TagDuration from height
            // 3.28 on a small arc.
            float travelTime = travels ? p.TagDistance / race.TagSpeed : race.TagDuration;
            float startY = travels ? p.TagStartY : 3.28f;
            Vector3 origin = At(p.TagPoint, startY);
            if (restart) releaseOffset[i] = Vector3.zero;
            if (launched) {
                Vector3 muzzle = fleet.TagRelease(i);
                // Time already flown this frame. Stepping back from TagPoint along TagTravel by it
                // gives where the simulation released the shot.
                float soundTime = (1 - p.TagFlight) * travelTime;
                Vector2 soundPoint = p.TagPoint - p.TagTravel * soundTime;
                Vector3 expectedMuzzle = At(soundPoint, startY);
                // The gap between the ship's visual muzzle and that simulated release point,
                // capped at 3 units. The trail below fades this gap out so the shot appears to
                // leave the barrel.
                releaseOffset[i] = Vector3.ClampMagnitude(muzzle - expectedMuzzle, 3);
                // The shooter's own seat hears .93. Others get .4 fading linearly to silence at 32
                // units, so 16 units gives .2.
                Play(tagKick, i == local ? .93f : .4f * Mathf.Clamp01(1 - Vector2.Distance(lead.P, p.P) / 32));
                Burst(muzzle, Color.white, 6, 1.45f, .23f);
            }
            LineRenderer trail = tagTrails[i];
            if (restart || race.Lobby) trailUntil[i] = 0;
            if (visible) orb.localScale = Vector3.one * race.Shot.Size;
            // The trail is also drawn on the frame the shot lands (orb still active) or launches,
            // so its last segment is finished before it fades.
            if (visible || (!restart && !race.Lobby && (launched || orb.gameObject.activeSelf))) {
                // After the flight ends, a landed shot freezes at the time elapsed since launch,
                // capped at travelTime, and a missed shot is drawn at its full path.
                float elapsed = visible ? (1 - p.TagFlight) * travelTime
                    : p.Tagged >= 0 ? Mathf.Clamp(race.TagDelay - p.TagWait, 0, travelTime)
                    : travelTime;
                for (int point = 0; point < trail.positionCount; point++) {
                    // Points spread back over at most Shot.Trail seconds of flight. Point 0 is the
                    // head and point 8 is the oldest.
                    float age = Mathf.Min(race.Shot.Trail, elapsed) * point / (trail.positionCount - 1);
                    float remaining = elapsed - age;
                    // Travelling shots descend linearly from start to end height. Fixed-time shots
                    // rise .63 at mid-flight.
                    float altitude = travels ? Mathf.Lerp(startY, p.TagEndY, remaining / travelTime)
                        : 3.28f + .63f * Mathf.Sin(Mathf.PI * remaining / travelTime);
                    // The release gap weighs fully at the moment of release and nothing on
                    // arrival. For fixed-time shots it eases out over the first 8 units travelled
                    // instead.
                    Vector3 position = At(p.TagPoint - p.TagTravel * age, altitude)
                        + releaseOffset[i] * (travels
                            ? 1 - remaining / travelTime
                            : Mathf.SmoothStep(1, 0, remaining * race.TagSpeed / 8));
                    trail.SetPosition(point, position);
                    if (point == 0 && visible) orb.position = position;
                }
                // Each fresh draw keeps the trail alive .19 s longer.
                trailUntil[i] = Time.time + .19f;
            }
            trail.enabled = trailUntil[i] > Time.time;
            // Width shrinks linearly as that window runs out: halfway through, .095 s left, it is
            // .135.
            trail.startWidth = .27f * Mathf.Clamp01((trailUntil[i] - Time.time) / .19f);
            orb.gameObject.SetActive(visible);
            // The non-short-circuit | binds tighter than &&, so this fires while tagged when the
            // seat was not tagged last frame or a new shot launched.
            if (!restart && !race.Lobby && p.Tagged >= 0 && !landed[i] | launched) {
                flashUntil[i] = Time.time + .24f;
                // From here origin is the centre of the pirate that was hit, not the shot's start.
                origin = fleet.TagCenter(p.Tagged);
                // Pulled .46 toward the camera so the flash card is not hidden inside the target.
                sparks[i, 0].position = origin - camera.forward * .46f;
                bool involved = i == local || p.Tagged == local;
                Play(tagPop, involved ? .85f : .24f * Mathf.Clamp01(1 - Vector2.Distance(lead.P, p.P) / 28));
                Burst(origin, new Color(1, .57f, .04f), 23, 8, .38f);
                Burst(origin, Color.white, 9, 3, .52f);
                // Only the shooter or the victim gets a caption. The shooter sees "Pirate
                // tagged!".
                if (involved) CaptionFor(i == local ? "Pirate tagged!" : "Tagged!", 3, 1.4f);
            }
            DrawTagStars(i, p, camera, fleet);
            // Saved last so the next frame compares against this frame's values.
            landed[i] = p.Tagged >= 0;
            lastTag[i] = p.TagWait;
        }
        for (int source = 0; source < 4; source++) {
            // The local ship reacts to the local pirate. Other ships use the pirate whose seat
            // number equals the ship index.
            Pirate aft = race.Pirates[source == team ? local : source];
            Ship s = race.Ships[source];
            Bubble b = race.Bubbles[source];
            // A ship's hits combine its two seats, source and source + 4.
            int hits = race.Stats[source].Hits + race.Stats[source + 4].Hits;
            Transform cannonball = bubbles[source]; ref State old = ref previous[source];
            Color tint = Fleet.Tint(source);
            // Cannonballs hide when their life ends or the race is over.
            bool all = b.Life > 0 && !race.Done;
            if (all != cannonball.gameObject.activeSelf) cannonball.gameObject.SetActive(all);
            if (all) {
                var shot = motion.SampleBall(b);
                Vector3 at = At(shot.Item1, shot.Item2);
                // A new ball, a restarted life or a restart snaps into place without a trail.
                if (old.life <= 0 || b.Life > old.life || restart) cannonball.position = at;
                else if (b.Life < old.life) {
                    // One particle per half unit moved, at most 12. A ball that moved 3.2 units
                    // gives CeilToInt(6.4) = 7 puffs along the segment from its old position.
                    const int steps = 12; int n = Mathf.Min(steps,
                        Mathf.CeilToInt(((Vector3)(cannonball.position - at)).magnitude * 2));
                    for (int i = 0; i < n; i++)
                        Burst(Vector3.Lerp(cannonball.position, at, i / (float)n), tint, 1, 1.8f, .23f);
                }
                cannonball.position = at;
                cannonball.localScale = Vector3.one * .72f;
            }
            // Only the local team is warned about nearby threats. Other ships keep Power.None, so
            // their alerts never fire.
            Bomb mine = race.Bombs[source]; Power threat = source == team
                ? race.NearbyThreat(source) : Power.None;
            // Zero while not patching, then one step per 28 ticks: 60 ticks gives 1 + 2 = 3. Each
            // step knocks once below.
            int beat = aft.PatchTicks == 0 ? 0 : 1 + aft.PatchTicks / 28;
            if (!restart && !race.Lobby) {
                float distance = Vector2.Distance(lead.P, s.P);
                // The local ship plays at full volume. Others play at .49, fading to silence at 48
                // units.
                float volume = source == team ? 1f : .49f * Mathf.Clamp01(1 - distance / 48);
                Vector3 crewAt = At(aft.P, 1.65f + aft.Height);
                // A rise in hits shows an impact. Otherwise a ball whose life just ended, outside
                // race end or sinking, splashes at sea level.
                if (hits > old.hits) {
                    Burst(At(b.P, 2.1f), new Color(1, .46f, .09f), 18, 7, .38f);
                    if (source == team) { Play(hammer, .95f); CaptionFor("Hull hit!", 3); }
                } else if (old.life > 0 && b.Life <= 0 && !race.Done && s.Sunk <= 0) {
                    Burst(At(b.P, .08f), new Color(.15f, .79f, 1), 26, 8, .58f);
                    Play(splash, volume * .5f);
                }
                // Fires once per new threat kind, not every frame it persists.
                if (threat != Power.None && threat != old.threat) {
                    Play(alert, 1); CaptionFor(threat == Power.Wave
                        ? "Incoming wave!" : "Barrel bomb nearby!", 4);
                }
                if (s.Parry > old.parry) {
                    Play(deflect, volume); Burst(At(s.P, 3), Color.yellow, 24, 8, .52f);
                    if (source == team) CaptionFor("Countered!", 4);
                }
                if (mine.Blast > old.blast) {
                    // Blast loudness depends only on distance from the local pirate to the mine,
                    // reaching zero at 60 units.
                    Play(burst, Mathf.Clamp01(1 - Vector2.Distance(lead.P, mine.P) / 60));
                    Burst(At(mine.P, 1), new Color(1, .26f, .03f), 52, 11, .83f);
                    Burst(At(mine.P, .3f), Color.cyan, 32, 8, .55f);
                }
                // A ship that was airborne last frame and no longer is, without sinking, has
                // landed.
                if (old.flight > 0 && s.Flight <= 0 && s.Sunk <= 0) {
                    Play(splash, volume); Burst(At(s.P, .3f), Color.cyan, 48, 11, .8f);
                }
                if (s.Pickup > old.pickup) { Play(found, volume); Burst(At(s.P, 3), new Color(.74f, .22f, 1), 35, 9, .5f); }
                // Items aimed at the local team play the curse cue. Everything else plays that
                // item's own call clip.
                if (s.UseFlash > old.flash) {
                    if (s.Target == team) {
                        Play(curse, 1); CaptionFor(s.Used == Power.Parrot
                            ? "Parrot stole your item" : "Rival curse!", 4);
                    } else Play(calls[(int)s.Used] ?? charm, volume);
                    // Timber sparkles over six deck planks instead of one burst above the ship.
                    if (s.Used == Power.Timber) {
                        for (int i = 0; i < 6; i++) Burst(At(s.World(Deck.Plank(i)), 2.4f), Color.green, 11, 4, .45f);
                    } else Burst(At(s.P, 2.75f), Color.cyan, 24, 9, .48f);
                }
                // A rise in FireWait means a broadside was just fired.
                if (s.FireWait > old.fireWait) {
                    Play(shot, volume);
                    // Use the broadside the cannonball is moving away from, with
                    // the muzzle nudged forward along its flight direction.
                    Vector2 side = s.RotateOffset(Vector2.UnitX);
                    // The ship's sideways axis is flipped if it points against the ball's velocity
                    // relative to the ship, so the smoke comes from the side that fired.
                    if (Vector2.Dot(side, b.Velocity - s.Velocity) < 0) side = -side;
                    Vector2 relative = b.Velocity - s.Velocity;
                    // If the relative speed is under .1 (squared length .01), the side axis stands
                    // in as the aim.
                    Vector2 flatAim = relative.LengthSquared() > .01f
                        ? Vector2.Normalize(relative) : side;
                    // The muzzle sits 2.61 out to the side and 1.25 along the aim, lowered as the
                    // ship takes on water.
                    Vector3 muzzle = At(s.P + side * 2.61f + flatAim * 1.25f,
                        2.28f - .55f * s.Water);
                    Burst(muzzle, new Color(1, .45f, .035f), 12, 5, .22f);
                    // Ten grey-to-cream smoke puffs are pushed along the aim with random lift and
                    // sideways spread.
                    for (int i = 0; i < 10; i++) {
                        Vector3 shove = At(flatAim, 0) * (1.3f + Rand() * 3) + new Vector3(Rand() - .5f, 1 + Rand() * 2, Rand() - .5f);
                        spray.Emit(new ParticleSystem.EmitParams {
                            position = muzzle, velocity = shove,
                            startColor = Color.Lerp(new Color(.39f, .39f, .43f), new Color(.94f, .87f, .75f), Rand()),
                            startSize = .28f + Rand() * .48f, startLifetime = .33f + Rand() * .28f
                        }, 1);
                    }
                }
                // The reload ends when FireWait falls to zero. Only the local team hears it, and
                // only while its pirate is at a station.
                if (source == team && aft.Station >= 0 && old.fireWait > 0 && s.FireWait <= 0 && s.Sunk <= 0)
                    Play(hammer, .52f);
                if (s.FuseTicks > 0) {
                    // Work happens on the fuse's first frame or whenever the tick count crosses a
                    // multiple of 12.
                    if (old.fuse == 0 || s.FuseTicks / 12 != old.fuse / 12) {
                        Vector3 fuse = At(s.World(Deck.Mast), 2.45f + s.Altitude - .55f * s.Water);
                        Burst(fuse, new Color(1, .36f, .04f), 7, 2, .15f);
                        if (source == team && old.fuse == 0) Play(curse, 1);
                        // (ticks + 59) / 60 rounds up to whole seconds. Going from 61 to 60 ticks
                        // changes it from 2 to 1 and knocks once per second.
                        if ((s.FuseTicks + 59) / 60 != (old.fuse + 59) / 60) Play(hammer, source == team ? .9f : .55f * volume);
                    }
                }
                if (beat > old.hammerBeat) Play(hammer, .64f * volume);
                // Timber item repairs already got their own sound through the item cue.
                if (s.Repair > old.repair && s.Used != Power.Timber) { Play(hammer, volume); Play(prize, .42f * volume); }
                if (aft.Rescue > old.rescue) Play(rescued, volume);
                if (aft.Bail <= .24f && old.bail > .24f) Play(splash, volume * .7f);
                if (aft.Mantle > old.mantle) Play(helm, volume * .7f);
                // Leaks is a bitmask of holed planks. Bits set now but not last frame are new: old
                // 0101 and new 0111 leave 0010, plank 1.
                int newHoles = s.Leaks & ~old.holes;
                if (newHoles != 0) {
                    Play(crunch, volume); Play(hammer, volume * .85f);
                    for (int i = 0; i < 6; i++)
                        if ((newHoles & 1 << i) != 0) {
                            var plank = Deck.Plank(i);
                            Vector3 w = At(s.World(plank), 1.45f + Deck.Height(plank.Y) - s.Water * .55f);
                            Burst(w, new Color(.72f, .31f, .055f), 19, 6, .36f);
                            Burst(w - Vector3.up * .7f, new Color(.25f, .9f, 1), 24, 7, .66f);
                        }
                } else if (s.Impact > old.impact) {
                    Play(crunch, volume);
                    Burst(At(s.P, 2.2f), new Color(1, .54f, .06f), 12, 8, .37f);
                }
                if (s.Health == 0 && old.health > 0) {
                    Burst(At(s.P, 1), Color.cyan, 90, 13, 1.55f);
                    Play(splash, volume);
                }
                if (s.Loot > old.loot) Burst(At(s.World(Course.Chest), 2.3f), Color.yellow, 24, 6, .6f);
                if (aft.Splash > old.splash) { Burst(At(aft.P, .15f), Color.cyan, 32, 7, .68f); Play(splash, volume); }
                if (aft.Clap > old.clap) { Play(clap, volume); Burst(crewAt + Vector3.up, tint, 16, 7, .28f); }
                if (aft.Stun > old.stun && aft.TagReaction == 0) {
                    Burst(crewAt + Vector3.up, Color.yellow, 12, 4, .33f);
                }
                // Crew captions, voice reactions and movement sounds are for the local team only.
                if (source == team) {
                    CrewCues(s, aft, old);
                    if (aft.Dive > old.dive) Play(dive);
                    else if (old.grounded && aft.Rise > 0 && aft.Stun == 0) Play(jump);
                    if (aft.Driving != old.driving) Play(helm, .6f);
                    // A boost above 1.5 plays the treasure jingle instead of the tailwind sweep.
                    if (s.Boost > old.boost) Play(s.Boost > 1.5f ? prize : boost);
                    if (s.Gate > old.gate) {
                        Play(s.Finish > 0 ? finish : gate);
                        Burst(At(s.P, 3), Color.yellow, s.Finish > 0 ? 100 : 18, 10, .66f);
                    }
                }
            }
            // Replaced every frame, restarts included, so the next comparison always starts from
            // this frame's values.
            old = new State {
                driving = aft.Driving, grounded = aft.Grounded, gate = s.Gate,
                tears = s.SailDamage, station = aft.Station, bail = aft.Bail, rescue = aft.Rescue,
                mantle = aft.Mantle, hammerBeat = beat, fuse = s.FuseTicks,
                pickup = s.Pickup, flash = s.UseFlash, health = s.Health, leaks = s.LeakCount,
                repair = s.Repair, clap = aft.Clap, dive = aft.Dive, splash = aft.Splash,
                boost = s.Boost, impact = s.Impact, loot = s.Loot,
                fireWait = s.FireWait, holes = s.Leaks, hits = hits, life = b.Life, stun = aft.Stun,
                threat = threat, parry = s.Parry, blast = mine.Blast,
                flight = s.Flight
            };
        }
    }
    /// <summary>
    /// Cues quieter than .01, such as distant ships, are skipped entirely.
    /// </summary>
    void Play(AudioClip clip, float volume = 1) {
        if (volume > .01f) fx.PlayOneShot(clip, volume);
    }
    float Rand() => (float)dice.NextDouble();
    /// <summary>
    /// Each particle gets a random horizontal direction with lift of 0 to 1.5, and speed scaled to
    /// 45 to 100 percent. Its colour is blended up to 85 percent toward white. size sets both the
    /// particle size (50 to 100 percent) and lifetime (60 to 100 percent, in seconds).
    /// </summary>
    void Burst(Vector3 origin, Color color, int count, float speed, float size) {
        for (int i = 0; i < count; i++) {
            float a = Rand() * 2 * Mathf.PI;
            Vector3 shove = new Vector3(Mathf.Sin(a), Rand() * 1.5f, Mathf.Cos(a));
            spray.Emit(new ParticleSystem.EmitParams {
                position = origin, velocity = shove * (speed * (.45f + Rand() * .55f)),
                startColor = Color.Lerp(color, Color.white, Rand() * .85f),
                startSize = size * (.5f + Rand() * .5f), startLifetime = size * (.6f + Rand() * .4f)
            }, 1);
        }
    }
    /// <summary>
    /// Mono, uncompressed clips at 22050 Hz, added to assets so OnDestroy releases them.
    /// </summary>
    AudioClip Clip(string label, float[] samples) {
        AudioClip c = AudioClip.Create(label, samples.Length, 1, Rate, false);
        c.SetData(samples, 0); assets.Add(c); return c;
    }
    /// <summary>
    /// The clip is split evenly among the notes, each restarting its own phase and envelope. "Set
    /// sail" at .4 s gives 8820 samples, two notes of 4410 each. Leftover samples past the last
    /// full note replay the last note from its start.
    /// </summary>
    AudioClip Tone(string label, float seconds, params float[] notes) {
        float[] samples = new float[(int)(seconds * Rate)];
        int each = samples.Length / notes.Length;
        for (int i = 0; i < samples.Length; i++) {
            // u is the position within the current note, 0 to 1. The envelope rises to full by u =
            // 1/42, then falls linearly to silence.
            float u = (float)(i % each) / each, f = notes[Mathf.Min(i / each, notes.Length - 1)];
            float p = 2 * Mathf.PI * f * (i % each) / Rate;
            // A little second harmonic plus a fast fade makes these tones
            // read as bells/chime cues rather than as devices' beep tones.
            samples[i] = .23f * (Mathf.Sin(p) + .23f * Mathf.Sin(2 * p))
                * Mathf.Min(1, u * 42) * (1 - u);
        }
        return Clip(label, samples);
    }
    /// <summary>
    /// Frequency glides linearly from start to end. hiss blends from pure sine (0) toward filtered
    /// noise (1).
    /// </summary>
    AudioClip Sweep(string label, float seconds, float start, float end, float hiss) {
        float[] samples = new float[(int)(seconds * Rate)];
        float phase = 0, noise = 0;
        for (int i = 0; i < samples.Length; i++) {
            float u = (float)i / samples.Length;
            // Phase is accumulated rather than computed from the current frequency, so the glide
            // has no clicks.
            phase += 2 * Mathf.PI * Mathf.Lerp(start, end, u)/Rate;
            // Each step moves 29 percent toward a new random value, smoothing the noise into a
            // softer rumble.
            noise = Mathf.Lerp(noise, Rand() * 2 - 1, .29f);
            // Full level by 1/27 of the clip, then a linear fade to zero at the end.
            float decay = Mathf.Min(1, u * 27) * (1 - u);
            samples[i] = .35f * decay * Mathf.Lerp(Mathf.Sin(phase), noise * 2, hiss);
        }
        return Clip(label, samples);
    }
    void OnDestroy() { foreach (UnityEngine.Object asset in assets) UnityEngine.Object.Destroy(asset); }
    /// <summary>
    /// Uses unscaled time, so captions keep expiring while the game is paused or slowed.
    /// </summary>
    public string Caption => Time.unscaledTime < captionEnd ? subtitle : string.Empty;
    /// <summary>
    /// Each channel starts silent. UpdateSoundscape and UpdateMusic raise the volumes each frame.
    /// </summary>
    AudioSource Channel(float pan = 0) {
        AudioSource a = gameObject.AddComponent<AudioSource>();
        a.playOnAwake = false; a.panStereo = pan; a.volume = 0; return a;
    }
    void BuildSoundscape() {
        // Composition runs on the thread pool. UpdateMusic polls it each frame rather than waiting
        // on it.
        score = Task.Run(RegattaSounds.Compose);
        fx = Channel(); voice = Channel(); planks = Channel();
        surf = Channel(-.25f); wind = Channel(.28f);
        surf.clip = Clip("Ground swell", RegattaSounds.Sea(false));
        wind.clip = Clip("Bow spray", RegattaSounds.Sea(true));
        // Both loops start immediately at zero volume and are faded in by UpdateSoundscape.
        surf.loop = wind.loop = true; surf.Play(); wind.Play();
        creak = Clip("Under strain", RegattaSounds.Creak());
        footstep = Clip("Boot on deck", RegattaSounds.Knock(135, 2));
        cheer = Clip("Whoop", RegattaSounds.Vocal(0));
        groan = Clip("Oof", RegattaSounds.Vocal(1));
        effort = Clip("Hup", RegattaSounds.Vocal(2));
        laugh = Clip("Chuckling", RegattaSounds.Vocal(3));
        chorus = Clip("All hands", RegattaSounds.Vocal(4));
    }
    /// <summary>
    /// The four music stems are only created once the composition task has finished. If it failed,
    /// the error is logged and the stems stay null, so no music plays and nothing here runs again.
    /// </summary>
    void UpdateMusic(bool racing, bool finalStretch, float energy) {
        if (score != null) {
            if (!score.IsCompleted) return;
            Task<float[][]> ready = score; score = null;
            if (ready.IsFaulted) { Debug.LogException(ready.Exception); return; }
            string[] names = { "Harbor strings", "Fiddle", "Frame drums", "Whistle and gallop" };
            float[] pans = { -.16f, .12f, 0, .23f };
            for (int i = 0; i < stems.Length; i++) {
                stems[i] = Channel(pans[i]);
                stems[i].clip = Clip(names[i], ready.Result[i]);
                stems[i].loop = true;
            }
            // All stems are scheduled for the same DSP time, .15 s ahead, so they start
            // sample-aligned and stay in step while looping.
            downbeat = AudioSettings.dspTime + .15;
            foreach (AudioSource s in stems) s.PlayScheduled(downbeat);
        }
        if (stems[0] == null) return;
        // Beats are counted from the shared downbeat on the audio clock, .5333 s each.
        int beat = Mathf.Max(0, (int)((AudioSettings.dspTime - downbeat) / .5333333333333333));
        // Targets change only when a new beat starts, so layers enter and leave on the beat.
        if (beat != previousBeat) {
            previousBeat = beat;
            targets[0] = racing ? .38f : .49f; targets[1] = racing ? .39f : .13f;
            // Drums follow energy while racing. The top stem is silent outside a race, scales with
            // energy, and holds at .35 in the final stretch.
            targets[2] = racing ? Mathf.Lerp(.24f, .42f, energy) : .035f;
            targets[3] = !racing ? 0 : finalStretch ? .35f : .26f * energy;
        }
        for (int i = 0; i < stems.Length; i++) {
            // Levels move at most .95 per second, so a rise from .13 to .39 takes about .27 s.
            levels[i] = Mathf.MoveTowards(levels[i], targets[i], Time.unscaledDeltaTime * .95f);
            stems[i].volume = levels[i] * Mathf.Clamp01(Music);
        }
    }
    void UpdateSoundscape(Race race, int local) {
        int team = local % 4;
        Ship boat = race.Ships[team];
        Pirate aft = race.Pirates[local];
        // Capped at .1 s so a frame hitch does not jump fades or footstep distance.
        float elapsed = Mathf.Min(.1f, Time.unscaledDeltaTime);
        bool racing = !race.Lobby && !race.Done && boat.Finish <= 0 && boat.Sunk <= 0;
        float speed = racing ? Mathf.Clamp01(Mathf.Abs(boat.Speed) / 34) : 0;
        float yaw = racing ? Mathf.Clamp01(Mathf.Abs(boat.YawRate)) : 0;
        // Boost or hurricane forces full energy. Otherwise speed .6 with no turning gives 1.08 -
        // .72 = .36.
        float energy = boat.Boost > 0 || boat.Hurricane > 0 ? 1
            : Mathf.Clamp01(speed * 1.8f - .72f + yaw * .28f);
        // Music switches to race layers .2 s before the start. The final stretch starts within two
        // gates of the end or with 20 or fewer remaining.
        UpdateMusic(racing && race.Time > -.2f, boat.Gate >= race.Gates.Length - 2 || race.Remaining <= 20, energy);
        float master = Mathf.Clamp01(Effects);
        fx.volume = .86f * master; voice.volume = .85f * Mathf.Clamp01(Voices); planks.volume = .76f * master;
        // Surf fades toward a level that grows with speed. Wind is silent when still and grows
        // with speed and turning, and the volumes change at most 2 per second.
        surf.volume = Mathf.MoveTowards(surf.volume, (.19f + .1f * speed) * master,
            2f * elapsed);
        wind.volume = Mathf.MoveTowards(wind.volume, speed * (.22f + .08f * yaw) * master,
            2f * elapsed);
        wind.pitch = .78f + .45f * speed;
        // Shown once, on the frame the race ends, unless the local ship already finished.
        if (race.Done && !results && boat.Finish <= 0) CaptionFor("Time's up", 5);
        results = race.Done;
        // Creaks come every 6.5 s on a straight course down to 2.2 s in hard turns, plus up to 3 s
        // random, panned toward the helm side.
        if (Time.unscaledTime >= nextCreak && boat.Sunk <= 0) {
            nextCreak = Time.unscaledTime + Mathf.Lerp(6.5f, 2.2f, yaw) + Rand() * 3;
            planks.panStereo = boat.Helm * .35f;
            planks.pitch = .83f + .35f * Rand();
            planks.PlayOneShot(creak, .35f + .21f * yaw);
        }
        // Footsteps only count while the pirate walks freely on deck, not steering, manning a
        // station or stunned.
        bool walking = racing && aft.Grounded && !aft.Driving && aft.Station < 0 && aft.Stun <= 0;
        stride = walking ? stride + aft.Velocity.Length() * elapsed : 0;
        // One step per 1.8 metres walked, alternating left and right in pan and pitch. Leftover
        // distance carries over.
        if (stride >= 1.8f) {
            stride %= 1.8f; leftFoot = !leftFoot; planks.panStereo = leftFoot ? -.1f : .1f;
            planks.pitch = (leftFoot ? .92f : 1.02f) + Rand() * .06f;
            planks.PlayOneShot(footstep, .35f);
        }
    }
    /// <summary>
    /// The first creak of a new round waits 2 s.
    /// </summary>
    void ResetCues() {
        captionEnd = nextVoice = stride = 0; nextCreak = Time.unscaledTime + 2;
        // Stop any speech or deck cue still playing from the previous round.
        voice.Stop(); planks.Stop();
    }
    /// <summary>
    /// While a caption is showing, only one of equal or higher importance can replace it. Once it
    /// expires, anything can.
    /// </summary>
    void CaptionFor(string text, int importance, float seconds = 1.4f) {
        if (Time.unscaledTime < captionEnd && importance < priority) return;
        priority = importance; subtitle = text; captionEnd = Time.unscaledTime + seconds;
    }
    /// <summary>
    /// Voices keep at least 1.25 s apart. Forced ones interrupt the current voice and then hold the
    /// channel for 2 s.
    /// </summary>
    void React(AudioClip sound, bool force = false) {
        if (!force && Time.unscaledTime < nextVoice) return;
        voice.Stop(); voice.pitch = .94f + Rand() * .13f;
        voice.PlayOneShot(sound); nextVoice = Time.unscaledTime + (force ? 2 : 1.25f);
    }
    /// <summary>
    /// Finishing and sinking outrank everything and return at once. Otherwise later calls may
    /// replace earlier captions, depending on importance.
    /// </summary>
    void CrewCues(Ship s, Pirate p, State old) {
        if (s.Gate > old.gate && s.Finish > 0) {
            CaptionFor("Crew cheers at the finish!", 7, 2.6f); React(chorus, true); return;
        }
        if (s.Health == 0 && old.health > 0) { CaptionFor("Ship sinking!", 7, 2.5f); React(groan, true); return; }
        if (p.Rescue > old.rescue) { CaptionFor("Crew rescued!", 6); React(cheer); }
        if (p.Splash > old.splash) { CaptionFor("Splash! Overboard!", 6); React(groan); }
        // Only the most serious damage captions: a new leak, then a torn sail, then a plain
        // impact.
        if (s.LeakCount > old.leaks) { CaptionFor("Hull cracked! Water coming in", 5); React(groan); }
        else if (s.SailDamage > old.tears) { CaptionFor("Sail torn!", 5); React(groan); }
        else if (s.Impact > old.impact) CaptionFor("Timber impact", 2);
        if (p.Stun > old.stun) { CaptionFor("Crew staggered", 4); React(groan); }
        if (s.Repair > old.repair) { CaptionFor("Repairs complete", 3); React(laugh); }
        if (p.Bail <= .24f && old.bail > .24f) CaptionFor("Water bailed", 2);
        if (s.Pickup > old.pickup) CaptionFor("Barrel collected", 2);
        if (s.UseFlash > old.flash) CaptionFor("Item activated", 2);
        if (s.FireWait > old.fireWait) CaptionFor("Broadside!", 2);
        if (s.Boost > old.boost) { CaptionFor("Wind in the sails!", 2); React(laugh); }
        if (s.Gate > old.gate) { CaptionFor("Checkpoint bell", 2); if (s.Gate % 3 == 0) React(cheer); }
        if (p.Driving != old.driving) CaptionFor(p.Driving ? "At the helm" : "Left the helm", 1);
        if (p.Station >= 0 && p.Station != old.station) CaptionFor("Station ready", 1);
        // Returns so a dive or push frame does not also caption a jump.
        if (p.Dive > old.dive || p.Clap > old.clap) { React(effort); CaptionFor(p.Dive > old.dive ? "Dive" : "Push", 1); return; }
        if (old.grounded && p.Rise > 0 && p.Stun == 0) CaptionFor("Jump", 1);
    }
}}
