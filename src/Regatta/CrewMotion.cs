/*
 * Spawns a humanoid crew model and poses it once per call to Pose. A manually stepped playable
 * graph blends idle, run and jump clips, and then bones are rotated by hand on top of that freshly
 * evaluated pose. Pose keeps ship snapshots between calls so that new leaks, impacts and gate
 * passes start timed stagger and cheer reactions. It then tilts, scales and shifts the whole model
 * and picks exactly one arm pose from an ordered chain of early-returning branches. Arm provides
 * direct aiming and two-bone IK, and Fingers curls the right hand and restores it on the next
 * Pose.
 */
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace Regatta
{
    /// <summary>
    /// Owns a prefab instance and a PlayableGraph. Call Dispose to destroy the graph.
    /// </summary>
    internal sealed class CrewMotion
    {
        /// <summary>
        /// The mixer has three inputs: 0 is idle, 1 is stride (run) and 2 is leap (jump). The idle
        /// clip playable is reached only through input 0.
        /// </summary>
        private readonly PlayableGraph graph;
        private readonly AnimationMixerPlayable mixer;
        private readonly AnimationClipPlayable stride, leap;
        private readonly Transform model, spine;
        /// <summary>
        /// Index 0 is the left leg and index 1 is the right, matching the side loops in Pose.
        /// </summary>
        private readonly Transform[] thigh = new Transform[2], shin = new Transform[2];
        private readonly Arm left, right;
        /// <summary>
        /// The prefab's original local scale. Squash and stretch is applied to this base each
        /// frame, so scaling never compounds.
        /// </summary>
        private Vector3 bindScale;
        /// <summary>
        /// Length of the jump clip in seconds. The leap clip is scrubbed to a fraction of it.
        /// </summary>
        private readonly float duration;
        /// <summary>
        /// running and airborne are 0..1 blend weights eased toward targets, pitch is the forward
        /// lean in degrees, yaw is the smoothed heading in degrees, landing counts down from 0.24
        /// s, strokeAngle grows without bound in radians, and swimDrive is 0..1 swim effort.
        /// </summary>
        private float running, airborne, pitch, yaw, landing, strokeAngle, swimDrive;
        /// <summary>
        /// Both start at -1, so the first Pose with a ship takes the reset path. leaks holds the
        /// last seen leak bitmask and gate the last seen gate count.
        /// </summary>
        private int previousRound = -1, previousDeck = -1, leaks, gate;
        /// <summary>
        /// stagger counts down from 0.63 s and cheer from 0.83 s. shock scales the lurch and
        /// direction (±1) picks its side.
        /// </summary>
        private float lastImpact, stagger, shock, bank, cheer, direction;
        /// <summary>
        /// While initialized is false, yaw snaps to the heading and no landing is detected.
        /// grounded stores last call's p.Grounded for edge detection.
        /// </summary>
        private bool initialized, grounded;

        /// <summary>
        /// World position of the right hand bone as posed by the latest Pose.
        /// </summary>
        public Vector3 Hand => right.Hand;
        /// <summary>
        /// Focus and Look are reset from the arguments at the start of each Pose and may be
        /// overridden by the overboard branch.
        /// </summary>
        public float Focus { get; private set; }
        public Quaternion Look { get; private set; }
        public Transform Hips { get; }
        public Transform Head { get; }
        /// <summary>
        /// Falls back to the spine bone when the rig has no chest bone.
        /// </summary>
        public Transform Chest { get; }
        /// <summary>
        /// Written only by the bailing, swinging and patching branch. It keeps its last value
        /// otherwise.
        /// </summary>
        public Quaternion HeldRotation { get; private set; }

        /// <summary>
        /// The instance is parented and zeroed locally so that all later offsets are relative to
        /// the parent.
        /// </summary>
        public CrewMotion(Transform parent, GameObject prefab, AnimationClip idle, AnimationClip run, AnimationClip jump)
        {
            GameObject instance = Object.Instantiate(prefab, parent);
            model = instance.transform;
            bindScale = model.localScale;
            model.localPosition = Vector3.zero;
            model.localRotation = Quaternion.identity;
            Animator animator = instance.GetComponent<Animator>();
            animator.enabled = true;
            animator.applyRootMotion = false;
            // AlwaysAnimate keeps bones evaluated even when off screen, since Pose reads and
            // writes them every call.
            animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            spine = animator.GetBoneTransform(HumanBodyBones.Spine);
            Hips = animator.GetBoneTransform(HumanBodyBones.Hips);
            Head = animator.GetBoneTransform(HumanBodyBones.Head);
            Chest = animator.GetBoneTransform(HumanBodyBones.Chest) ?? spine;
            thigh[0] = animator.GetBoneTransform(HumanBodyBones.LeftUpperLeg);
            thigh[1] = animator.GetBoneTransform(HumanBodyBones.RightUpperLeg);
            shin[0] = animator.GetBoneTransform(HumanBodyBones.LeftLowerLeg);
            shin[1] = animator.GetBoneTransform(HumanBodyBones.RightLowerLeg);
            left = new Arm(animator, true);
            right = new Arm(animator, false);
            graph = PlayableGraph.Create("Pirate");
            // In manual mode the clips advance only when Pose calls Evaluate(dt).
            graph.SetTimeUpdateMode(DirectorUpdateMode.Manual);
            mixer = AnimationMixerPlayable.Create(graph, 3);
            AnimationPlayableOutput.Create(graph, "Pose", animator).SetSourcePlayable(mixer);
            AnimationClipPlayable rest = AnimationClipPlayable.Create(graph, idle);
            stride = AnimationClipPlayable.Create(graph, run);
            leap = AnimationClipPlayable.Create(graph, jump);
            // Speed zero freezes the jump clip so Pose can scrub it by vertical speed through
            // SetTime.
            leap.SetSpeed(0);
            duration = jump.length;
            graph.Connect(rest, 0, mixer, 0);
            graph.Connect(stride, 0, mixer, 1);
            graph.Connect(leap, 0, mixer, 2);
            graph.Play();
        }

        /// <summary>
        /// The IsValid check makes repeated calls harmless.
        /// </summary>
        public void Dispose()
        {
            if (graph.IsValid()) graph.Destroy();
        }

        /// <summary>
        /// Call once per frame. The order is ship events, then timers and blend weights, then
        /// graph.Evaluate, then bone overrides. Overrides multiply onto the pose the evaluation
        /// just wrote, so they do not build up across frames.
        /// </summary>
        public void Pose(Pirate p, float heading, Transform wheel, float dt, float time, Ship ship = null,
            int round = -1, bool calm = false, bool victory = false, bool staged = false, float focus = 0,
            Quaternion look = default, Transform station = null, bool shore = false, bool swimming = false,
            bool carrying = false, int celebration = 0)
        {
            Focus = focus;
            Look = look;

            if (ship != null)
            {
                // A new round fully resets motion state and clears initialized, so yaw snaps next
                // frame.
                if (previousRound != round)
                {
                    previousRound = round;
                    initialized = false;
                    stagger = shock = bank = cheer = landing = airborne = running = pitch = 0;
                    leaks = ship.Leaks;
                    gate = ship.Gate;
                    lastImpact = ship.Impact;
                }

                // On a deck change, snapshots are resynced without staggering, so leaks or impacts
                // that happened meanwhile are not replayed.
                if (previousDeck != p.Deck)
                {
                    previousDeck = p.Deck;
                    leaks = ship.Leaks;
                    gate = ship.Gate;
                    lastImpact = ship.Impact;
                    stagger = cheer = 0;
                }

                // opened holds the leak bits set now but not in the snapshot. For example, a
                // snapshot of 0b0010 and a current value of 0b1010 give 0b1000.
                int opened = ship.Leaks & ~leaks;
                if (p.Grounded && (opened != 0 || ship.Impact > lastImpact + 0.025f))
                {
                    // An impact with no new leak takes its side from the yaw rate sign. Otherwise
                    // any newly opened bit among the low three gives -1, else +1, so 0b1000 gives
                    // +1.
                    direction = opened == 0 ? (ship.YawRate < 0 ? -1 : 1) : (opened & 7) != 0 ? -1 : 1;
                    // An impact alone must exceed the previous value by more than 0.025, and it
                    // gives a weaker shock (0.58) than a new leak (1).
                    shock = opened == 0 ? 0.58f : 1;
                    stagger = 0.63f;
                }

                if (ship.Gate > gate && !victory) cheer = 0.83f;
                // Snapshots are refreshed every call, so each event fires once.
                leaks = ship.Leaks; gate = ship.Gate; lastImpact = ship.Impact;
            }

            // A staged pose clears all motion state and marks the player grounded, so no landing
            // or lurch plays and yaw snaps.
            if (staged)
            {
                airborne = running = pitch = bank = landing = stagger = cheer = 0;
                grounded = true;
                initialized = false;
            }

            stagger = Mathf.Max(0, stagger - dt);
            cheer = Mathf.Max(0, cheer - dt);
            float reaction = 0.63f - stagger;
            // reaction is the time since the stagger began. The lurch oscillates as sin(13t) and
            // fades with (stagger/0.63)^1.35. At t=0.12 the sine is about 1 and the fade about
            // 0.75, giving roughly 0.75·shock. Calm scales the result by 0.35.
            float lurch = shock * Mathf.Sin(reaction * 13) * Mathf.Pow(stagger / 0.63f, 1.35f) * (calm ? 0.35f : 1);
            // True while patching, swinging or bailing. These poses suppress running, staggering
            // and gestures.
            bool micro = p.PatchTicks > 0 || p.Swing > 0 || p.Bail > 0;
            // Speed counts only on the ground or shore and never while steering or busy, so those
            // cases play idle.
            float speed = (p.Grounded || shore) && !p.Driving && !micro ? p.Velocity.Length() : 0;
            // Landing starts only on a not-grounded to grounded edge, after the first call and
            // outside a rescue.
            if (initialized && !grounded && p.Grounded && p.Rescue <= 0) landing = 0.24f;
            grounded = p.Grounded;
            landing = Mathf.Max(0, landing - dt);
            // As landing falls from 0.24 to 0, jolt rises from 0 to 1 at 0.12 s and back to 0.
            float jolt = Mathf.Sin(landing * Mathf.PI / 0.24f);
            swimDrive = swimming ? Mathf.MoveTowards(swimDrive, Mathf.Clamp01(speed / 4), dt * 4) : 0;
            // The stroke rate runs from 3.6 rad/s when idle to 7.4 rad/s at full drive.
            strokeAngle += dt * (3.6f + swimDrive * 3.8f);
            // The run weight saturates near speed 3.85 (3.85·0.26 ≈ 1) and can move fully in 0.1
            // s.
            running = swimming ? 0 : Mathf.MoveTowards(running, Mathf.Clamp01(speed * 0.26f), dt * 10);
            // The jump weight targets 0 on the ground, on shore or while splashing, and moves
            // fully in about 0.07 s.
            airborne = Mathf.MoveTowards(airborne, shore || p.Grounded || p.Splash > 0 ? 0 : 1, dt * 14);
            // Run playback is speed/5.7, clamped. Speed 5.7 plays at 1×, and speed 2 is held at
            // the 0.85 floor.
            stride.SetSpeed(Mathf.Clamp(speed / 5.7f, 0.85f, 1.65f));
            // Rise 9 shows 27% of the jump clip, Rise -9 shows 73%, and Rise 0 shows the midpoint.
            // InverseLerp clamps beyond ±9.
            leap.SetTime(duration * Mathf.Lerp(0.27f, 0.73f, Mathf.InverseLerp(9, -9, p.Rise)));
            // The three weights always sum to 1. For example, running 0.5 and airborne 0.2 give
            // 0.4, 0.4 and 0.2.
            mixer.SetInputWeight(0, (1 - running) * (1 - airborne));
            mixer.SetInputWeight(1, running * (1 - airborne));
            mixer.SetInputWeight(2, airborne);
            // Finger curls from the last call are undone before evaluation, so Curl always starts
            // from the unposed fingers.
            right.Release();
            graph.Evaluate(dt);
            // wave is a half sine over the last 0.28 of Clap. It is 0 at Clap ≥ 0.28, peaks at
            // 0.14 and returns to 0 at 0.
            float wave = Mathf.Sin(Mathf.PI * Mathf.Clamp01(p.Clap / 0.28f));
            // The lean target is chosen by priority: stun, then dive, then clap, then steering.
            float diveLean = p.Stun > 0 ? 0 : p.Dive > 0 ? 82 : p.Clap > 0 ? 11 * wave : p.Driving ? 6 : 0;
            pitch = Mathf.MoveTowards(pitch, diveLean, dt * 780);
            float degrees = heading * Mathf.Rad2Deg;
            // curve is the yaw lag as a fraction of 36°, clamped to ±1. An 18° lag gives 0.5.
            float curve = initialized ? Mathf.Clamp(Mathf.DeltaAngle(yaw, degrees) / 36, -1, 1) : 0;
            float turn = p.Grounded && ship != null ? Mathf.Clamp(ship.YawRate * 1.4f, -1, 1) : 0;
            // The factor 1 - e^(-10·dt) makes the smoothing independent of frame rate.
            bank = Mathf.Lerp(bank, turn + curve * running, 1 - Mathf.Exp(-10 * dt));
            // Steering or the first call snaps yaw to the heading, with no easing.
            yaw = initialized && !p.Driving ? Mathf.LerpAngle(yaw, degrees, 1 - Mathf.Exp(-25 * dt)) : degrees;
            initialized = true;
            // Yaw is written to the parent's world rotation, and pitch goes on the model itself.
            model.parent.rotation = Quaternion.Euler(0, yaw, 0);
            model.localRotation = Quaternion.Euler(pitch, 0, 0);
            // Rising stretches the body and landing squashes it. Airborne 1 with Rise 8 gives
            // 0.055, so y scales to 1.055 and x and z to 0.978. A full jolt gives -0.11, so y
            // becomes 0.89.
            float jumpScale = airborne * 0.055f * Mathf.Clamp(p.Rise / 8, -0.6f, 1) - jolt * 0.11f;
            jumpScale *= calm ? 0.25f : 1;
            model.localScale = Vector3.Scale(bindScale, new Vector3(1 - jumpScale * 0.4f, 1 + jumpScale, 1 - jumpScale * 0.4f));
            bool overboard = p.TagReaction < 0 && p.Stun > 0;
            // The plunge ramps in as Stun falls from 0.62 to 0.48 and out as Stun falls from 0.23
            // to 0. The product of the two ramps is 1 between those spans.
            float plunge = overboard ? Mathf.SmoothStep(0, 1, (0.62f - p.Stun) / 0.14f) * Mathf.SmoothStep(0, 1, p.Stun / 0.23f) : 0;
            if (overboard)
                model.localRotation = Quaternion.Euler(-74 * plunge, 0, 0);
            if (p.TagReaction > 0 && p.Stun > 0 && p.Splash <= 0)
            {
                // One full backward turn happens as Stun falls from 1.5 to 0.86, with a side roll
                // that peaks halfway.
                float somersault = Mathf.Clamp01((1.5f - p.Stun) / 0.64f);
                model.localRotation = Quaternion.Euler(-360 * somersault, 0f, 28 * Mathf.Sin(somersault * Mathf.PI));
            }
            // The mantle drop applies only when LadderSide is 0, and it fades in as Mantle rises
            // toward 0.33.
            float climb = p.LadderSide == 0 ? 0.82f : 0;
            // Subtracting the rotated up vector pivots the model about a point 0.86 above its
            // origin rather than about its feet. The landing and climb offsets then lower it.
            model.localPosition = Vector3.up * 0.86f - model.localRotation * Vector3.up * 0.86f
                - Vector3.up * (0.11f * jolt + climb * Mathf.Clamp01(p.Mantle / 0.33f));
            if (overboard) model.localPosition -= Vector3.up * (0.38f * plunge);
            if (overboard) Bend(46 * plunge);
            if (jolt > 0) Bend(13 * jolt);
            // Blends a relaxed reach and a pulling stroke by swimDrive. cos and sin of the phase
            // trace the hand around a loop.
            void Paddle(Arm arm, float side, float phase)
            {
                Transform parent = model.parent;
                float pull = Mathf.Cos(phase);
                float lift = -Mathf.Sin(phase);
                Vector3 recovery = parent.forward * (0.24f + 0.21f * pull) + parent.right * (side * 0.45f) - Vector3.up * 0.17f;
                Vector3 drive = parent.forward * (0.65f * pull) + parent.right * (side * 0.23f) + Vector3.up * (0.42f * lift - 0.18f);
                arm.Extend(Vector3.Lerp(recovery, drive, swimDrive));
            }
            // Deck-only sway: lean from running and lurch, roll from bank and lurch, head turn
            // into the curve, and a dip on each lurch.
            if (ship != null && p.Grounded && p.Stun <= 0)
            {
                Bend(running * 10 - lurch * 27);
                float spin = -bank * (calm ? 4 : 11) + direction * lurch * 31;
                spine.rotation = Quaternion.AngleAxis(spin, model.forward) * spine.rotation;
                Head.rotation = Quaternion.AngleAxis(15 * bank + curve * 18, model.up) * Head.rotation;
                model.localPosition += Vector3.down * (0.15f * Mathf.Abs(lurch));
            }

            // Swimming replaces the earlier tilt and offset with a forward pitch about a hinge 1.3
            // up. Carrying swims flatter.
            if (swimming && p.Stun <= 0)
            {
                Vector3 binormal = model.parent.right;
                float crawl = (carrying ? 23 : 58) * swimDrive;
                float roll = Mathf.Sin(strokeAngle);
                Vector3 hinge = Vector3.up * 1.3f;
                model.localRotation = Quaternion.Euler(crawl, 0, roll * (carrying ? 3 : 9));
                model.localPosition = hinge - model.localRotation * hinge
                    + Vector3.up * (0.06f * Mathf.Sin(strokeAngle * 2) + 0.09f * swimDrive);
                Head.rotation = Quaternion.AngleAxis(-crawl * 0.83f, binormal) * Head.rotation;
                for (int i = 0; i < 2; i++)
                {
                    // An offset of i·π puts the legs in opposite phase for a flutter kick at twice
                    // the stroke rate.
                    float stroke = Mathf.Sin(strokeAngle * 2 + i * Mathf.PI);
                    thigh[i].rotation = Quaternion.AngleAxis(stroke * 19 - 12, binormal) * thigh[i].rotation;
                    shin[i].rotation = Quaternion.AngleAxis(22 + 17 * stroke, binormal) * shin[i].rotation;
                }
            }

            // From here exactly one arm pose applies: each branch returns, so the first match wins
            // and the order is the priority.
            if (p.Splash > 0)
            {
                float kicking = Mathf.Sin(time * 9);
                right.Extend(model.up + model.right * (0.4f + kicking * 0.52f));
                left.Extend(-model.right + model.forward * 0.34f);
                return;
            }

            // Overboard forces Focus and a downward Look, and the right hand holds along that view
            // with fingers curled.
            if (overboard)
            {
                Focus = 1;
                Look = model.parent.rotation * Quaternion.Euler(-78 * plunge, 0, 0);
                right.Reach(right.Origin + Look * Vector3.forward * 0.48f + model.right * 0.21f, model.right - Vector3.up);
                right.Hold(Look, 1);
                left.Extend(-model.right + model.up * 0.4f);
                return;
            }
            if (p.TagReaction > 0 && p.Stun > 0)
            {
                left.Extend(-model.right + model.up * 0.5f);
                right.Extend(model.right + model.up * 0.5f);
                return;
            }
            // Both envelopes are 1 when progress is between 0.22 and 0.35. For example, a grounded
            // Stun of 0.325 gives progress 0.5 and a play of about 0.87.
            if (p.Stun > 0)
            {
                float duration = p.Grounded ? 0.65f : 0.55f;
                float progress = 1 - Mathf.Clamp01(p.Stun / duration);
                float play = Mathf.SmoothStep(0, 1, progress / 0.22f) * Mathf.SmoothStep(0, 1, (1 - progress) / 0.65f);
                if (spine)
                    spine.rotation = Quaternion.AngleAxis(-16 * play, model.right)
                        * Quaternion.AngleAxis(8 * play, model.forward) * spine.rotation;
                left.Brace(model, -1, play);
                right.Brace(model, 1, play);
                return;
            }
            if (p.Mantle > 0 && p.LadderSide != 0)
            {
                // Legs alternate up the ladder, then both palms push the body up.
                float progress = 1 - p.Mantle / 1.15f;
                // The palm push starts after 64% of the 1.15 s climb. Before that, cycle swings
                // through 2.5 sine periods.
                float push = Mathf.SmoothStep(0, 1, (progress - 0.64f) / 0.36f);
                float cycle = Mathf.Sin(Mathf.PI * 5 * progress) * (1 - push);
                Bend(12 + 26 * Mathf.Sin(Mathf.PI * push));
                for (int i = 0; i < 2; i++)
                {
                    // The leg weights are 0.5 ∓ 0.5·cycle, so one knee lifts while the other
                    // drops, and both fade out during the push.
                    float weight = (0.5f + (i == 0 ? -0.5f : 0.5f) * cycle) * (1 - push);
                    thigh[i].rotation = Quaternion.AngleAxis(-52 * weight, model.parent.right) * thigh[i].rotation;
                    shin[i].rotation = Quaternion.AngleAxis(63 * weight, model.parent.right) * shin[i].rotation;
                }
                Vector3 pushAt = model.parent.forward * 0.43f + Vector3.up * (0.34f - push * 0.89f);
                left.Extend(pushAt - model.right * 0.19f + Vector3.up * (cycle * 0.33f));
                right.Extend(pushAt + model.right * 0.19f - Vector3.up * (cycle * 0.33f));
                return;
            }
            if (p.Mantle > 0)
            {
                // Arms transfer the body over the guard/rail before the boots reach the deck.
                float remaining = Mathf.Clamp01(p.Mantle / 0.33f);
                Bend(32 * (1 - remaining));
                Vector3 grip = model.forward * 0.4f + Vector3.up * (remaining - 0.93f);
                left.Extend(grip - model.right * 0.15f);
                right.Extend(grip + model.right * 0.15f);
                return;
            }
            if (carrying)
            {
                // Swimming carries ahead at shoulder height. On deck, the load is held low in
                // front of the tilted body.
                Vector3 carry = swimming ? model.parent.forward * 0.48f + Vector3.up * 0.32f : model.forward * 0.52f - model.up * 0.24f;
                left.Extend(carry - model.right * 0.18f);
                right.Extend(carry + model.right * 0.18f);
                return;
            }
            if (swimming)
            {
                Paddle(left, -1, strokeAngle);
                Paddle(right, 1, strokeAngle + Mathf.PI);
                return;
            }
            // Both hands take the rail at a point fixed in station space, with the side set by
            // whether p.Station is 0. A taunt overrides this.
            if (station != null && p.TauntTime <= 0)
            {
                Bend(14);
                float fwd = p.Station == 0 ? -1 : 1;
                Vector3 rail = station.TransformPoint(-0.72f * fwd, 0.91f, 0);
                Vector3 hip = -station.forward * (0.32f * fwd);
                left.Reach(rail - hip, -model.right - model.up);
                right.Reach(rail + hip, model.right - model.up);
                left.Palm(model.forward + model.right * 0.5f, 1);
                right.Palm(model.forward - model.right * 0.5f, 1);
                return;
            }
            // Both hands blend from their current positions by focus, so a partial focus gives a
            // partial raise. Look is nudged by a small fixed offset.
            if (focus > 0)
            {
                Focus = focus;
                Vector3 view = look * Vector3.forward;
                Look = look * Quaternion.Euler(1.7f, 3.6f, 0);
                Vector3 sideView = look * Vector3.right, downView = look * Vector3.up;
                spine.rotation = Quaternion.AngleAxis(-18 * focus, Vector3.up) * spine.rotation;
                Vector3 binocular = right.Origin + view * 0.56f + sideView * 0.17f + downView * 0.084f;
                right.Reach(Vector3.Lerp(right.Hand, binocular, focus), sideView * 0.55f - Vector3.up);
                right.Hold(look, focus);
                left.Reach(Vector3.Lerp(left.Hand, left.Origin - Vector3.up * 0.48f - sideView * 0.14f + view * 0.16f, focus),
                    -sideView - view);
                return;
            }
            // Staggered arms brace with amount clamp01(stagger·3)·shock, so a stagger of 0.2 gives
            // 0.6·shock.
            if (p.Grounded && stagger > 0.08f && !micro)
            {
                float amount = Mathf.Clamp01(stagger * 3) * shock;
                left.Brace(model, -1, amount);
                right.Brace(model, 1, amount);
                return;
            }
            if (p.Grounded && !micro && (victory || p.TauntTime > 0 || cheer > 0) && p.Clap <= 0)
            {
                // Unscaled time keeps gestures moving when the time scale is 0.
                float throb = Mathf.Sin(Time.unscaledTime * 8);
                // Celebrations 1 to 3 are distinct victory moves. Any other value uses the default
                // two-arm cheer.
                if (victory && celebration == 1)
                {
                    right.Extend(model.up + model.right * (0.35f + 0.75f * throb));
                    left.Extend(-model.up - model.right * 0.35f);
                }
                else if (victory && celebration == 2)
                {
                    Bend(30 + 26 * Mathf.Sin(Time.unscaledTime * 3));
                    right.Extend(model.forward - model.right * 0.6f);
                    left.Extend(-model.up - model.forward * 0.6f);
                }
                else if (victory && celebration == 3)
                {
                    if (!calm)
                        model.localPosition += model.right * (0.14f * throb);
                    spine.rotation = Quaternion.AngleAxis(25 * throb, model.forward) * spine.rotation;
                    right.Extend(model.right + model.up * throb);
                    left.Extend(-model.right - model.up * throb);
                }
                else if (victory)
                {
                    float cheerAmount = Mathf.Max(0, throb);
                    model.localPosition += Vector3.up * (calm ? 0 : 0.22f * cheerAmount);
                    Bend(-9 + throb * 6);
                    right.Extend(model.up + model.right * (0.58f + throb * 0.26f));
                    left.Extend(model.up - model.right * (0.58f + throb * 0.26f));
                }
                else if (p.TauntTime > 0)
                {
                    float beckon = Mathf.Sin(14 * p.TauntTime);
                    spine.rotation = Quaternion.AngleAxis(43, model.up) * spine.rotation;
                    Head.rotation = Quaternion.AngleAxis(38, model.up) * Head.rotation;
                    right.Extend(model.up * 0.84f + model.right * (0.55f + 0.65f * beckon) - model.forward * 0.36f);
                    // While steering, the left hand stays on the wheel during a taunt or cheer.
                    if (p.Driving) left.Grip(wheel, -1);
                }
                else
                {
                    right.Extend(model.up + model.right * 0.29f + model.forward * (0.28f + 0.4f * throb));
                    if (p.Driving) left.Grip(wheel, -1);
                }
                return;
            }
            if (p.Driving)
            {
                left.Grip(wheel, -1); right.Grip(wheel, 1);
                return;
            }
            if (p.Dive > 0)
            {
                left.Extend(model.up - model.right * 0.25f);
                right.Extend(model.up + model.right * 0.25f);
                return;
            }
            if (p.Clap > 0)
            {
                Bend(13 * wave);
                Vector3 over = model.forward * (0.28f + 1.1f * wave);
                float spread = 1.1f * (1 - wave);
                left.Extend(over - model.right * spread);
                right.Extend(over + model.right * spread);
                return;
            }
            if (micro)
            {
                // normalized is 0..1 progress: bailing over 0.8 s, swinging over 0.5 s, or
                // patching repeating every 30 ticks. For example, PatchTicks 45 gives 0.5.
                float normalized = p.Bail > 0 ? Mathf.Clamp01(1 - p.Bail / 0.8f) : p.Swing > 0 ? Mathf.Clamp01(1 - p.Swing / 0.5f) : (p.PatchTicks % 30) / 30f;
                bool hurled = p.Bail > 0;
                // Bailing pulls in a half sine over the first 72%. Other work uses a squared
                // raised cosine that is 1 at both ends and 0 mid-cycle.
                float pull = hurled ? Mathf.Sin(Mathf.PI * Mathf.Clamp01(normalized / 0.72f)) : Mathf.Pow(0.5f + 0.5f * Mathf.Cos(normalized * Mathf.PI * 2), 2);
                // Only a bail adds a toss from 55% to 85% of progress, which lifts the throwing
                // hand and tool.
                float jump = hurled ? Mathf.SmoothStep(0, 1, (normalized - 0.55f) / 0.3f) : 0;
                // PatchSlot 6 uses a smaller lean and a different hand height range.
                float lean = hurled ? 50 * pull : (p.PatchSlot == 6 ? 14 : 45) * pull;
                Bend(lean - 10 * jump);
                if (!hurled)
                {
                    spine.rotation = Quaternion.AngleAxis(18 - 34 * pull, model.up) * spine.rotation;
                    model.localPosition -= Vector3.up * (0.14f * pull);
                }
                Vector3 grip = model.forward * 0.58f + model.right * 0.38f;
                float release = hurled ? -0.65f - 0.47f * pull + jump : p.PatchSlot == 6 ? 1.15f - 0.97f * pull : 0.87f - 1.94f * pull;
                right.Extend(grip + Vector3.up * release);
                left.Extend(model.forward * 0.5f - model.right * 0.7f + Vector3.up * (pull - 0.72f));
                // The held tool rotation follows the toss for a bail and the pull otherwise.
                HeldRotation = model.parent.rotation * Quaternion.Euler(hurled ? 135 * jump : 125 * pull - 23, 0, 0);
                return;
            }
            if (p.Rescue > 0)
            {
                Bend(-14);
                right.Extend(model.forward + model.right * 0.15f);
                left.Extend(model.forward - model.right * 0.15f);
                return;
            }
            // Reached only with no station Transform, or during a taunt, while p.Station is
            // non-negative.
            if (p.Station >= 0)
            {
                Vector3 pump = model.forward - 0.42f * model.up;
                left.Extend(pump - model.right * 0.25f);
                right.Extend(pump + model.right * 0.25f);
                return;
            }
            // Rise 7 keeps the arms high and Rise -4 lowers them fully. On the ground, the clip's
            // arm pose stays.
            if (!p.Grounded && !shore)
            {
                float reach = Mathf.InverseLerp(7, -4, p.Rise);
                left.Extend(-model.right + model.up * (0.22f - reach * 0.54f));
                right.Extend(model.right + model.up * (0.42f - reach * 0.64f));
            }
        }

        /// <summary>
        /// Rotates the spine about the model's right axis and does nothing when the rig has no
        /// spine bone.
        /// </summary>
        private void Bend(float degrees)
        {
            if (spine)
                spine.rotation = Quaternion.AngleAxis(degrees, model.right) * spine.rotation;
        }

        /// <summary>
        /// Holds up to eight joints: slots 0 to 2 are the Finger_01 chain, 3 to 5 the
        /// IndexFinger_01 chain, and 6 to 7 the thumb.
        /// </summary>
        private sealed class Fingers
        {
            private readonly Transform[] joints = new Transform[8];
            private readonly Quaternion[] before = new Quaternion[8];
            private bool posed;

            public Fingers(Transform hand)
            {
                foreach (Transform child in hand)
                {
                    // Only direct children of the hand are matched by name prefix. A later match
                    // for the same prefix overwrites the slots.
                    int start = child.name.StartsWith("IndexFinger_01") ? 3
                        : child.name.StartsWith("Finger_01") ? 0 : child.name.StartsWith("Thumb_01") ? 6 : -1;
                    if (start < 0) continue;
                    Transform joint = child;
                    for (int index = 0; index < (start == 6 ? 2 : 3); index++)
                    {
                        joints[start + index] = joint;
                        // A chain stops early when a joint has no child, leaving the remaining
                        // slots null.
                        if (joint.childCount == 0) break;
                        joint = joint.GetChild(0);
                    }
                }
            }

            public void Restore()
            {
                // Restore acts only after a Curl, so it never writes stale rotations.
                if (!posed) return;
                for (int index = 0; index < joints.Length; index++)
                    if (joints[index]) joints[index].localRotation = before[index];
                posed = false;
            }

            /// <summary>
            /// Each Curl saves the current rotations, so Restore undoes only the latest Curl.
            /// </summary>
            public void Curl(float amount)
            {
                posed = true;
                for (int index = 0; index < joints.Length; index++)
                {
                    if (!joints[index]) continue;
                    before[index] = joints[index].localRotation;
                    Quaternion curled = index switch
                    {
                        0 => Quaternion.Euler(0, 0, 51), 1 => Quaternion.Euler(0, 0, 67), 2 => Quaternion.Euler(0, 0, 39),
                        3 => Quaternion.Euler(0, 0, 33), 4 => Quaternion.Euler(0, 0, 59), 5 => Quaternion.Euler(0, 0, 42),
                        6 => Quaternion.Euler(-18, 15, 36), _ => Quaternion.Euler(5, -37, 5),
                    };
                    // Slerps each joint from its current local rotation toward a fixed curled
                    // rotation by amount.
                    joints[index].localRotation = Quaternion.Slerp(before[index], curled, amount);
                }
            }
        }

        /// <summary>
        /// A readonly struct of bone references. Copies share the same transforms and Fingers
        /// object.
        /// </summary>
        private readonly struct Arm
        {
            private readonly Transform shoulder, elbow, hand;
            private readonly Vector3 palmAxis;
            private readonly Fingers fingers;
            public Vector3 Hand => hand.position;
            public Vector3 Origin => shoulder.position;

            public Arm(Animator animator, bool left)
            {
                shoulder = animator.GetBoneTransform(left ? HumanBodyBones.LeftUpperArm : HumanBodyBones.RightUpperArm);
                elbow = animator.GetBoneTransform(left ? HumanBodyBones.LeftLowerArm : HumanBodyBones.RightLowerArm);
                hand = animator.GetBoneTransform(left ? HumanBodyBones.LeftHand : HumanBodyBones.RightHand);
                // Only the right arm gets Fingers, so Hold is used only on the right arm.
                fingers = left ? null : new Fingers(hand);
                Transform middle = animator.GetBoneTransform(left ? HumanBodyBones.LeftMiddleProximal : HumanBodyBones.RightMiddleProximal);
                // palmAxis is the hand-to-middle-finger direction in hand space. It falls back to
                // the forearm direction when there is no middle bone.
                palmAxis = hand.InverseTransformDirection(middle ? middle.position - hand.position : hand.position - elbow.position).normalized;
            }

            public void Release() => fingers?.Restore();

            public void Hold(Quaternion look, float amount)
            {
                // The target hand rotation has forward pointing down and up pointing left, taken
                // in the look frame.
                Quaternion wanted = look * Quaternion.LookRotation(Vector3.down, Vector3.left);
                hand.rotation = Quaternion.Slerp(hand.rotation, wanted, amount);
                fingers.Curl(amount);
            }

            public void Palm(Vector3 direction, float amount)
            {
                // Rotates the hand so its palm axis points along direction. Amount 0 leaves it
                // unchanged.
                Quaternion turn = Quaternion.FromToRotation(hand.TransformDirection(palmAxis), direction);
                hand.rotation = Quaternion.Slerp(Quaternion.identity, turn, amount) * hand.rotation;
            }

            /// <summary>
            /// Turns the bone so its child end lies along direction, and the child moves with it.
            /// </summary>
            private static void Point(Transform bone, Transform end, Vector3 direction)
                => bone.rotation = Quaternion.FromToRotation(end.position - bone.position, direction) * bone.rotation;

            public void Extend(Vector3 dir)
            {
                // The shoulder turns first, so the elbow aims from its updated position and the
                // arm ends straight along dir.
                Point(shoulder, elbow, dir);
                Point(elbow, hand, dir);
            }

            public void Brace(Transform root, float side, float amount)
            {
                Vector3 outward = root.right * side;
                Vector3 wristDirection = root.forward * 0.42f + outward - root.up * 0.25f;
                Vector3 elbowDirection = root.forward + root.up * 0.7f + outward * 0.3f;
                // Each segment slerps from its current direction toward a fixed brace direction,
                // so amount 0 keeps the evaluated pose.
                Point(shoulder, elbow, Vector3.Slerp(elbow.position - shoulder.position, wristDirection, amount));
                Point(elbow, hand, Vector3.Slerp(hand.position - elbow.position, elbowDirection, amount));
            }

            public void Grip(Transform wheel, float side)
            {
                // The grip angle follows 26% of the wheel's roll, offset ±72° per side. A level
                // wheel puts the left hand at +72° and the right at -72°.
                float angle = Mathf.DeltaAngle(0, wheel.localEulerAngles.z) * 0.26f - side * 72;
                // The hand target sits 0.49 from the hub, slightly behind the wheel plane.
                Vector3 rope = Quaternion.AngleAxis(angle, wheel.forward) * wheel.parent.up * 0.49f;
                Vector3 target = wheel.position + rope - wheel.forward * 0.08f;
                Reach(target, wheel.parent.right * side * 0.5f - wheel.parent.up);
            }

            public void Reach(Vector3 target, Vector3 pole)
            {
                // Two-bone IK by the law of cosines, with the elbow bent toward pole. The distance
                // is clamped just inside the reachable range, so sqrt and the division stay valid.
                Vector3 direction = (target - shoulder.position).normalized;
                float upper = Vector3.Distance(shoulder.position, elbow.position);
                float fore = Vector3.Distance(elbow.position, hand.position);
                float length = Mathf.Clamp(Vector3.Distance(shoulder.position, target), Mathf.Abs(upper - fore) + 0.001f, upper + fore - 0.001f);
                // along is the elbow's distance along the shoulder-target line. With upper 0.3,
                // fore 0.25 and length 0.4, along is about 0.234 and across about 0.187.
                float along = (upper * upper + length * length - fore * fore) / (2 * length);
                float across = Mathf.Sqrt(Mathf.Max(0, upper * upper - along * along));
                Point(shoulder, elbow, direction * along + Vector3.ProjectOnPlane(pole, direction).normalized * across);
                Point(elbow, hand, target - elbow.position);
            }
        }
    }
}
