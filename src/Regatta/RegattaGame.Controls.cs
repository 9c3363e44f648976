/*
 * Turns keyboard, mouse, gamepad and touch state into each frame's Command, then places the camera
 * after the simulation and hosts the shooting range, time-trial ghosts and touch-button layout.
 * Sample updates the shared yaw, pitch, station aim and lift fields, and writes movement, facing
 * and action bits. LateUpdate reads those same fields to orbit the camera around the local player
 * or boat, then draws the course, fleet, ghost and feedback. The range code keeps an editable
 * draft of settings, stored in PlayerPrefs, which restarts the range when applied. RecordTrial and
 * DrawTrial do nothing until BeginTrial has opened a run in trial mode.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Text;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.InputSystem;
using Planar = System.Numerics.Vector2;

namespace Regatta {
public sealed partial class RegattaGame {
    /// <summary>
    /// Builds one frame of input into c. Look input also turns the camera state that LateUpdate
    /// reads, so its scaling decides both aim and view.
    /// </summary>
    private void Sample(ref Command c, float dt) {
        Keyboard kb = Keyboard.current;
        Mouse mouse = TouchMode ? null : Mouse.current;
        Gamepad pad = Gamepad.current;

        Vector2 left = pad != null ? pad.leftStick.ReadValue() : Vector2.zero;
        // The touch stick and the left stick add together, and the sum is clamped to -1..1 further
        // down.
        Vector2 move = stick + left;
        Vector2 right = pad != null ? pad.rightStick.ReadValue() : Vector2.zero;
        Vector2 look = mouse?.delta.ReadValue() ?? Vector2.zero;

        // Read the gamepad's own cluster by physical place and the shipped meaning.
        if (left.sqrMagnitude + right.sqrMagnitude > StickDeadZone * StickDeadZone ||
            Tap(pad?.buttonNorth) || Tap(pad?.buttonSouth) || Tap(pad?.rightShoulder) ||
            Tap(pad?.dpad.down) || Tap(pad?.dpad.up) || Tap(pad?.buttonWest) ||
            Tap(pad?.rightTrigger) || Held(pad?.leftTrigger) ||
            Tap(pad?.leftStickButton))
            gamepad = true;
        // Any keyboard or mouse activity switches the prompts back to keyboard text, so the
        // gamepad flag tracks whichever device was used last.
        if (Held(kb?.anyKey) || look.sqrMagnitude > StickDeadZone || Tap(mouse?.leftButton) || Held(mouse?.rightButton))
            gamepad = false;

        // The stick is scaled by dt but the mouse delta and touch swipe are not, because those
        // already measure motion per frame. At 60 fps a full stick gives 175/60 ≈ 2.9 degrees a
        // frame.
        right = right * 175f * dt + look * 0.115f + swipe * 0.18f;
        // Sensitivity maps linearly to a multiplier: 0 gives 0.5, 2 gives 1.0 and 4 gives 1.5.
        right *= 0.5f + prefs.Sensitivity * 0.25f;
        bool focusing = DeckFocus;
        // Aiming while focused is slowed to 0.312 of normal for finer control.
        if (focusing)
            right *= 0.39f / 1.25f;
        if (prefs.Invert)
            right.y = -right.y;

        // At a gun station, look input steers the normalised aim and lift in -1..1 instead of the
        // free orbit.
        if (Me.Station >= 0) {
            stationAim = Mathf.Clamp(stationAim + right.x * 0.72f / 60f, -1f, 1f);
            stationLift = Mathf.Clamp(stationLift + right.y * 0.024f, -1f, 1f);
        } else {
            yaw += right.x;
            // Pitch may drop to -18 only while focusing or while the focus view is still blending
            // out. Once it is off, pitch left below 5 eases back up at 160 degrees a second rather
            // than snapping.
            pitch = Mathf.Clamp(pitch - right.y, focusing || focusBlend > 0f ? -18f : 5f, 65f);
            if (!focusing && pitch < 5f)
                pitch = Mathf.MoveTowards(pitch, 5f, dt * 160f);
        }
        // This counts down from 1.35 s after the last look input. LateUpdate lets the helm camera
        // swing back behind the boat only once it reaches zero.
        recenter -= dt;
        if (right.sqrMagnitude > 0.001f) recenter = 1.35f;

        // The recentre request clears the timer and station offsets, then faces the boat heading
        // turned -90 degrees for station 0 and +90 for other stations. On foot it faces the boat
        // when driving, else the player.
        if (touchCentre || Tap(pad?.rightStickButton) || Tap(kb?.cKey)) {
            recenter = 0f;
            stationAim = stationLift = 0f;
            yaw = Me.Station >= 0 ? Boat.Yaw * Mathf.Rad2Deg + (Me.Station == 0 ? -90f : 90f) :
                (Me.Driving ? Boat.Yaw : Me.Yaw) * Mathf.Rad2Deg;
            pitch = Me.Station >= 0 ? 13f : 20f;
        }

        if (kb != null) {
            move.x += (Held(kb.dKey) ? 1f : 0f) - (Held(kb.aKey) ? 1f : 0f);
            move.y += (Held(kb.wKey) ? 1f : 0f) - (Held(kb.sKey) ? 1f : 0f);
        }
        // At a station, movement keys also nudge aim and lift at 1.1 units a second, and the
        // command carries the absolute aim rather than the stick.
        if (Me.Station >= 0) {
            stationAim = Mathf.Clamp(stationAim + move.x * dt * 1.1f, -1f, 1f);
            stationLift = Mathf.Clamp(stationLift + move.y * dt * 1.1f, -1f, 1f);
            c.Move = new Planar(stationAim, stationLift);
        } else {
            c.Move = new Planar(Mathf.Clamp(move.x, -1f, 1f), Mathf.Clamp(move.y, -1f, 1f));
        }
        c.Yaw = yaw * Mathf.Deg2Rad;
        // The held bits are cleared and rebuilt from this frame's input, then the touch buttons'
        // bits are merged in. Taps stay until a tick has taken them (ClearEdges).
        c.Keys &= ~ActionKey.Continuous;
        c.Keys |= touchKeys;
        if (focusing) {
            c.Keys |= ActionKey.Focus;
            // Example: pitch 30 with focusLift 10 gives LookPitch 20/90 ≈ 0.22.
            c.LookPitch = Mathf.Clamp((pitch - focusLift) / 90f, -1f, 1f);
        }

        // Patch fires on a tap of V or d-pad left, or from the touch key. HoldUse follows the held
        // key unless the toggle below replaces it.
        bool holdPatch = Tap(kb?.vKey) || Tap(pad?.dpad.left) || (touchKeys & ActionKey.Patch) != 0;
        if (Tap(pad?.dpad.left)) gamepad = true;
        if (holdPatch) c.Keys |= ActionKey.Patch;
        if (Held(kb?.vKey) || Held(pad?.dpad.left)) c.Keys |= ActionKey.HoldUse;
        if ((Held(kb?.leftShiftKey) || Held(pad?.leftShoulder)) && !focusing)
                    c.Keys |= ActionKey.Sprint;
        if (Tap(kb?.leftShiftKey) || Tap(pad?.leftShoulder))
            c.Keys |= ActionKey.Boost;
        if (Tap(kb?.spaceKey) || Tap(pad?.buttonSouth))
            c.Keys |= ActionKey.Jump;
        if (Tap(kb?.leftCtrlKey) || Tap(pad?.buttonEast))
            c.Keys |= ActionKey.Dive;
        if (Tap(kb?.eKey) || Tap(pad?.buttonNorth))
            c.Keys |= ActionKey.Use;

        // With the toggle preference on, a Patch tap flips a latch that stands in for holding the
        // key. Moving, driving, manning a station, or being near neither a leak nor a sail drops
        // the latch.
        if (prefs.TogglePatch && race.Paired(Owner)) {
            if (c.Move.LengthSquared() > 0.01f || Me.Driving || Me.Station >= 0 ||
                race.NearLeak(Local) < 0 && !race.NearSail(Local)) latched = false;
            else if (holdPatch) {
                latched = !latched;
                if (!latched) c.Keys &= ~ActionKey.HoldUse;
            }
            // HoldUse ends up set only by the latch, so holding the key has no effect in toggle
            // mode.
            c.Keys &= ~ActionKey.HoldUse;
            if (latched) c.Keys |= ActionKey.HoldUse;
        } else latched = false;

        if (Tap(pad?.dpad.right)) gamepad = true;
        if (!Me.Driving && Me.Station < 0) {
            if (Tap(kb?.fKey) || Tap(pad?.leftStickButton))
                c.Keys |= ActionKey.Clap;
            // Tagging is for a player on foot away from stations. When focused, the shot also
            // carries the point under the screen-centre ray.
            if (touchShoot || Tap(mouse?.leftButton) || Tap(pad?.rightTrigger)) {
                c.Keys |= ActionKey.Tag;
                if (focusing)
                    c.FocusPoint = CrosshairPoint(view.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f)));
            }
        }

        // && binds tighter than ||, so H alone grapples while d-pad right grapples only with
        // Select held. Without Select, d-pad right taunts, as T does.
        if (Tap(kb?.hKey) || Tap(pad?.dpad.right) && Held(pad?.selectButton))
                        c.Keys |= ActionKey.Grapple;
        else if (Tap(kb?.tKey) || Tap(pad?.dpad.right))
            c.Keys |= ActionKey.Taunt;
        if (Tap(kb?.bKey) || Tap(pad?.dpad.up))
            c.Keys |= ActionKey.Bail;
        if (Tap(kb?.qKey) || Tap(pad?.rightShoulder)) c.Keys |= ActionKey.Item;
        if (Tap(kb?.gKey) || Tap(pad?.dpad.down)) c.Keys |= ActionKey.Discard;
        if (Tap(kb?.rKey) || Tap(pad?.buttonWest)) c.Keys |= ActionKey.Recall;

        // At a station, the same shoot inputs that tag on foot fire the gun instead.
        if (Me.Station >= 0 && (touchShoot || Tap(mouse?.leftButton) || Tap(pad?.rightTrigger)))
            c.Keys |= ActionKey.Fire;
        c.CaptureAction();
    }

    /// <summary>
    /// Maps a course point (X, Y) onto the world XZ plane at height h.
    /// </summary>
    private static Vector3 At(Planar p, float h) {
        return new Vector3(p.X, h, p.Y);
    }

    /// <summary>
    /// Frames a sinking boat from a camera that drifts as the boat goes down.
    /// </summary>
    private void WatchSinking() {
        MotionPose boat = motion.Poses[Local];
        // The weight is 0 at Sunk 6 and reaches 1 at Sunk 3 or less; Sunk 4.5 gives 0.5. Calm play
        // fixes it at 0.5. A higher weight tilts down more (18 to 27 degrees), swings further
        // round (36 to 70 degrees off the heading), drops lower and pulls back from 18 to 22 m.
        float calm = prefs.Calm ? 0.5f : Mathf.SmoothStep(0f, 1f, (6f - Boat.Sunk) / 3f);
        Quaternion rotation = Quaternion.Euler(18f + calm * 9f, boat.Heading * Mathf.Rad2Deg + 36f + calm * 34f, 0f);
        view.transform.SetPositionAndRotation(At(boat.Hull, 3f - calm * 2f) +
            rotation * new Vector3(0f, 0f, -18f - calm * 4f), rotation);
        view.fieldOfView = 60f;
    }

    /// <summary>
    /// Runs after the simulation step: interpolates poses, updates camera state, then draws with
    /// the finished camera.
    /// </summary>
    private void LateUpdate() {
        float frame = Time.unscaledDeltaTime;
        motion.Record(race);
        // The authority interpolates by how far the accumulator is through a 1/60 s step, e.g.
        // 0.008 s gives 0.48. A finished race uses the latest pose. Clients smooth the network
        // poses instead.
        if (Authority) motion.Sample(race.Done ? 1f :
            accumulator / (1f / 60f));
        else motion.SampleNetwork(frame);

        MotionPose boat = motion.Poses[Local];
        bool newRound = seenRound != race.Round;
        // Exponential smoothing at rate 2 keeps it independent of frame rate. A new round snaps it
        // to the current speed.
        speedBaseline = newRound ? Boat.Speed : Mathf.Lerp(speedBaseline,
            Boat.Speed, 1f - Mathf.Exp(-2f * frame));
        // A new round resets every camera field so nothing carries over from the previous round's
        // framing.
        if (newRound) {
            seenRound = race.Round;
            yaw = race.Practice != null ? RangeYaw : Boat.Yaw * Mathf.Rad2Deg;
            pitch = 20f;
            recenter = 0f;
            helm = Me.Driving ? 1f : 0f;
            lastStation = -1;
            viewChange = 0f;
            stationAim = stationLift = 0f;
        }
        // The tag follow weight is cleared when no tag wait is running or the player is busy. It
        // jumps to 0.78 when the focus view is mostly in for a negative reaction, otherwise decays
        // at 3 a second once the flight ends and the tagged pirate's stun is low.
        if (newRound || Me.Driving || Me.Station >= 0 || Me.Splash > 0f || Me.TagWait <= 0f) followTag = 0f;
        else if (Me.TagReaction < 0 && focusBlend > 0.6f) followTag = 0.78f;
        else if (Me.TagFlight <= 0f && (Me.Tagged < 0 || race.Pirates[Me.Tagged].Stun < 1.25f))
            followTag = Mathf.MoveTowards(followTag, 0f, frame * 3f);
        // The pitch is captured on the first frame of focus, before the blend moves, so the focus
        // view lowers by it. Pitch 20 gives a lift of 19.
        if (DeckFocus && focusBlend == 0f)
            focusLift = Mathf.Clamp(pitch - 1f, 0f, 19f);
        // Full blend takes about 1/6 s. Stations, driving and a new round cut it to zero at once.
        focusBlend = newRound || Me.Station >= 0 || Me.Driving ? 0f :
            Mathf.MoveTowards(focusBlend, DeckFocus ? 1f : 0f, frame * 6f);
        float guard = Mathf.Max(focusBlend, followTag);

        // Lobby camera sways ±2 m sideways around a fixed spot beside the first ship.
        if (race.Lobby) {
            Vector3 ship = At(race.Ships[0].P, 6.4f);
            view.transform.position = ship +
                new Vector3(-17f + Mathf.Sin(Time.time * 0.18f) * 2f, 5f, 14f);
            view.transform.LookAt(ship + new Vector3(4.6f, 0f, 5.6f));
            view.fieldOfView = 53f;
        } else if (Spectating) WatchShip();
        else if (Boat.Sunk > 0f) WatchSinking();
        else { float desiredYaw = boat.Heading * Mathf.Rad2Deg;
            if (Me.Station >= 0) desiredYaw += Me.Station == 0 ? -90f : 90f;
            // On entering or leaving a station, the old rotation and offset from the feet are kept
            // so the view can blend out from them over 0.2 s. There is no blend on a new round, in
            // calm mode or while stunned.
            if (Me.Station != lastStation) {
                stationAim = stationLift = 0f;
                lastStation = Me.Station;
                previousView = view.transform.rotation;
                previousOffset = view.transform.position - At(boat.Feet, boat.Altitude);
                viewChange = !newRound && !prefs.Calm && Me.Stun <= 0f ? 1f : 0f;
                if (Me.Stun <= 0f) {
                    yaw = desiredYaw;
                    pitch = Me.Station >= 0 ? 13f : 20f;
                }
                recenter = 0f;
            }
            if (Me.Station >= 0) {
                // Full aim of ±1 turns the view ±60° × 0.94 ≈ ±56° from the side heading. Lift of
                // ±1 sets pitch from 14 down to 4.
                yaw = desiredYaw + stationAim * (Mathf.PI / 3f) * Mathf.Rad2Deg * 0.94f;
                pitch = 9f - stationLift * 5f;
            } else if (Me.Driving && recenter <= 0f) {
                // 1 - exp(-9 dt) gives the same catch-up rate at any frame rate.
                yaw = Mathf.LerpAngle(yaw, desiredYaw, 1f - Mathf.Exp(-9f * frame));
            }
            // The helm blend takes about 0.37 s. It is frozen while stunned on the ground and not
            // driving.
            if (Me.Stun <= 0f || !Me.Grounded || Me.Driving)
                helm = Mathf.MoveTowards(helm, Me.Driving ? 1f : 0f, frame * 2.7f);
            float seat = Mathf.SmoothStep(0f, 1f, helm);
            float standHeight = Me.Grounded ? motion.Poses[Me.Deck].Altitude : 0f;
            // Blends from a point near the player's feet, raised by the deck they stand on, to a
            // point above the hull for the helm view.
            Vector3 target = Vector3.Lerp(At(boat.Feet,
                2.95f + standHeight + Mathf.Max(-0.5f, boat.Height)),
                At(boat.Hull, 4.1f + boat.Altitude), seat);
            if (race.Swimming(Me)) target.y = 1.14f;
            // While climbing a ladder the target starts at the rail beside the deck. It reaches
            // the normal target as Mantle falls from 1.15 to 0.
            if (Me.LadderSide != 0 && Me.Grounded) {
                MotionPose ledge = motion.Poses[Me.Deck];
                Planar rail = ledge.Hull + Course.Rotate(new Planar(
                    Me.LadderSide * 3.89f, -2.2f), ledge.Heading);
                float clamber = 1f - Me.Mantle / 1.15f;
                target = Vector3.Lerp(At(rail, 1.14f), target, Mathf.SmoothStep(0f, 1f, clamber));
            }
            // Water on the deck lowers the view by 0.55 per unit.
            if (Me.Grounded) target.y -= race.Ships[Me.Deck].Water * 0.55f;
            float stationPulse = Me.Station >= 0 ? StationPulse : 0f;
            if (Me.Station >= 0) {
                target.y += 0.46f;
                Planar ergonomic = Course.Rotate(new Planar(Me.Station == 0 ? -2.61f : 2.61f, 0f), boat.Heading) -
                    Course.Forward(boat.Heading + Race.StationAngle(Me.Station, stationAim)) * 1.35f;
                target += At(boat.Hull + ergonomic - boat.Feet, 0f);
            }
            // On foot, focus shortens the boom from 5.6 to 2.3 m at full guard. The helm view
            // lerps out to 18.8 m.
            distance = Me.Station >= 0 ? 3.25f + stationPulse * 0.46f :
                Mathf.Lerp(5.6f - guard * 3.3f, 18.8f, seat);
            // The hit pulse rises and falls as a half sine over the first 0.38 s of recovery,
            // measured as 0.62 or 1.5 minus the remaining stun. Negative reactions are scaled by
            // the shot's camera kick setting.
            if (!prefs.Calm && Me.TagReaction != 0) {
                float hurt = (Me.TagReaction < 0 ? 0.62f : 1.5f) - Me.Stun;
                stationPulse = Mathf.Sin(Mathf.PI * Mathf.Clamp01(hurt / 0.38f));
                if (Me.TagReaction < 0) stationPulse *= race.Shot.CameraKick;
                distance += stationPulse * 1.15f;
            }
            target.y += 0.09f * focusBlend;
            Quaternion orbit = Quaternion.Euler(pitch - focusLift * guard - stationPulse * 2.3f, yaw, 0f);
            float buffet = prefs.Calm ? 0f : Boat.Impact * 0.16f * Mathf.Sin(89f * Time.time);
            // Station 0 shifts the camera +1.18 sideways and other stations -1.18. On foot the
            // offset widens with guard and toward the helm's 1.4.
            float shoulder = Me.Station >= 0 ? Me.Station == 0 ? 1.18f : -1.18f :
                Mathf.Lerp(0.65f + guard * 0.245f, 1.4f, seat);
            if (Me.TagReaction < 0 && !prefs.Calm)
                shoulder += 0.4f * Mathf.Sin(Mathf.PI * Mathf.Clamp01((0.62f - Me.Stun) / 0.48f));
            Vector3 placement = target + orbit * new Vector3(shoulder + buffet, 0f, -distance);
            // Decays at 5 a second, easing from the stored pre-change view to the new one.
            if (viewChange > 0f) {
                viewChange = Mathf.Max(0f, viewChange - frame * 5f);
                float a = Mathf.SmoothStep(0f, 1f, viewChange);
                placement = Vector3.Lerp(placement, At(boat.Feet, boat.Altitude) + previousOffset, a);
                orbit = Quaternion.Slerp(orbit, previousView, a);
            }
            // The collision-following boom runs only on foot with no focus or tag framing.
            // Otherwise its length is synced to the actual distance so it resumes from there.
            if(Me.Station < 0 && guard <= 0f) {
                placement = FollowBoom(target, placement, frame, newRound);
                // In water, as the boom shortens from 4.5 to 0.9 m, the camera rises up to 2.45 m
                // and turns to look at a point just ahead and below the swimmer.
                if (race.Swimming(Me)) {
                    float surface = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(4.5f, 0.9f, boomLength));
                    placement.y += 2.45f * surface;
                    Vector3 gaze = target + Quaternion.Euler(0f, yaw, 0f) * Vector3.forward * 0.95f - Vector3.up * 0.52f;
                    orbit = Quaternion.Slerp(orbit, Quaternion.LookRotation(gaze - placement), surface);
                }
            }
            else { boomLength = (placement - target).magnitude; clearDelay = 0f; }
            view.transform.SetPositionAndRotation(placement, orbit);
            // The base field of view is 65, 77 in a hurricane and 72 while boosting, with calm
            // mode fixed at 65. Guard narrows it toward 36, smoothed at rate 15.
            view.fieldOfView = Mathf.Lerp(view.fieldOfView, Mathf.Lerp(
                prefs.Calm ? 65f : Boat.Hurricane > 0f ? 77f : Boat.Boost > 0f ? 72f : 65f, 36f, guard),
                1f - Mathf.Exp(-15f * frame)); }

        // The lobby has no running simulation clock, so scenery phases off real time there.
        float phaseClock = race.Lobby ? Time.time : motion.Time;
        scenery.RenderCourse(phaseClock, Spectating ? race.Ships[watched].Gate : Boat.Gate, race,
            Spectating ? watched : Owner, motion.Poses);
        festival.Draw(race, Owner, phaseClock);
        fleet.Draw(race, motion.Poses, race.Lobby || Spectating ? -1 : Local, view, phaseClock,
            stationAim, focusBlend, stationLift);
        DrawTrial();
        if (wardrobe) fleet.Preview(view, fitting, race.Styles[0]);
        if (race.Done && !race.Draw) fleet.ShowWinner(view, race, lan != null);
        feedback.Draw(race, Local, view.transform, fleet, motion);
    }

    /// <summary>
    /// Starting yaw on the range. Distance 9 gives 90 - atan2(0.89, 11.3) ≈ 85.5 degrees, a small
    /// angle off 90 that shrinks as the target moves away.
    /// </summary>
    private float RangeYaw {
        get {
            return 90f - Mathf.Atan2(0.89f, race.Practice.Distance + 2.3f) * Mathf.Rad2Deg;
        }
    }

    /// <summary>
    /// Opens the range only offline from the lobby. Stored JSON that cannot be parsed falls back to
    /// default settings.
    /// </summary>
    private void OpenRange() {
        if (lan != null || !race.Lobby) return;
        string stored = PlayerPrefs.GetString(RangeKey, "");
        draft = new RangeSettings();
        if (stored.Length > 0) {
            try { JsonUtility.FromJsonOverwrite(stored, draft); } catch (ArgumentException) { draft = new RangeSettings(); }
        }
        ResetRange();
    }

    /// <summary>
    /// Clears inputs, timers and menu state before restarting the range with the draft and
    /// re-aiming at the target.
    /// </summary>
    private void ResetRange() {
        Array.Clear(inputs, 0, inputs.Length);
        accumulator = focusBlend = followTag = 0f;
        paused = latched = choosing = false;
        copyNotice = null;
        race.StartRange(draft);
        yaw = RangeYaw;
        pitch = 20f;
    }

    /// <summary>
    /// Saves the draft except in check runs, then restarts with it.
    /// </summary>
    private void ApplyRange() {
        if (!checking) {
            PlayerPrefs.SetString(RangeKey, JsonUtility.ToJson(draft));
            PlayerPrefs.Save();
        }
        ResetRange();
    }

    /// <summary>
    /// Tab or Start toggles the tuning panel. Opening it copies the live settings through JSON so
    /// edits stay separate until applied, and closing it applies them. Reset works only while
    /// unpaused.
    /// </summary>
    private void RangeKeys(Keyboard kb, Gamepad pad) {
        if (Tap(kb?.escapeKey) || Tap(pad?.buttonEast)) Home(null);
        else if (Tap(kb?.tabKey) || Tap(pad?.startButton)) {
            if (paused) ApplyRange();
            else { draft = JsonUtility.FromJson<RangeSettings>(JsonUtility.ToJson(race.Practice)); paused = true; }
        } else if (!paused && (Tap(kb?.rKey) || Tap(pad?.buttonWest))) ResetRange();
    }

    /// <summary>
    /// Unpaused, it shows the range plaques with the shooting HUD, and touch shows only the HUD.
    /// Paused, it shows the settings panel.
    /// </summary>
    private void RangeHud() {
        if (!paused) {
            if (TouchMode) { TagHud(); return; }
            Stamp(plaque, HitSlop, 20f, 332f, 46f);
            Text(HitSlop, 20f, 332f, 46f, string.Format(CultureInfo.InvariantCulture, "SHOOTING RANGE    /    {0:F0} m",
                race.Practice.Distance), 17, Gold, TextAnchor.MiddleCenter, true);
            Stamp(plaque, HitSlop, height - 72f, 526f, 46f);
            Text(HitSlop, height - 72f, 526f, 46f, gamepad ? "Start   Tune     X   Reset     B   Leave" :
                "Tab   Tune shot      R   Reset      Esc   Leave range", 17, Paper, TextAnchor.MiddleCenter, true);
            TagHud();
            return;
        }
        // The panel is 420 × 660, placed 24 px from the right edge and centred vertically.
        float x = width - 444f, y = (height - 660f) / 2f;
        Stamp(portrait, x, y, 420f, 660f);
        x += 30f;
        Heading(x, y + 16f, 360f, 46f, "Shooting range", 31, Gold, TextAnchor.MiddleCenter);
        Text(x, y + 61f, 360f, 25f, "Saved here only. Race rules stay the same.", 15, Mist, TextAnchor.MiddleCenter, true);
        Origin at = new Origin { x = x, y = y };
        Slider(0, "Shot speed", ref draft.Speed, 20f, 90f, 1f, " m/s", ref at);
        Slider(1, "Visible diameter", ref draft.Size, 0.2f, 0.8f, 0.01f, " m", ref at);
        Slider(2, "Trail length", ref draft.Trail, 0.02f, 0.4f, 0.01f, " s", ref at);
        Slider(3, "Cooldown on hit", ref draft.Reload, 1.2f, 5f, StickDeadZone, " s", ref at);
        Slider(4, "Shooter kick", ref draft.Kick, 0f, 12f, StickDeadZone, " m/s", ref at);
        Slider(5, "Camera kick", ref draft.CameraKick, 0f, 1f, 0.01f, "", ref at);
        Slider(6, "Target knockback", ref draft.Launch, 2f, 22f, 0.5f, " m/s", ref at);
        Slider(7, "Target distance", ref draft.Distance, 9f, 21f, 1f, " m", ref at);
        if (Button(x, y + 520f, 174f, "Defaults")) { draft = new RangeSettings(); copyNotice = null; }
        if (Button(x + 186f, y + 520f, 174f, "Copy settings")) {
            // Writes each value in invariant culture with at most two decimals, so the text reads
            // the same in any locale.
            string text = FormattableString.Invariant(
                $"{{\"Speed\":{draft.Speed:0.##},\"Size\":{draft.Size:0.##},\"Reload\":{draft.Reload:0.##},\"Kick\":{draft.Kick:0.##},\"Launch\":{draft.Launch:0.##},\"Trail\":{draft.Trail:0.##},\"CameraKick\":{draft.CameraKick:0.##},\"Distance\":{draft.Distance:0.##}}}");
            bool copied = false, saved = false;
            try {
                File.WriteAllText(Path.Combine(Application.persistentDataPath, "RangeSettings.json"), text);
                saved = true;
            } catch (IOException) {
            } catch (UnauthorizedAccessException) { }
            try {
                GUIUtility.systemCopyBuffer = text;
                // Reading the buffer back is the only check that the copy took. The four notices
                // cover each mix of copied and saved.
                copied = GUIUtility.systemCopyBuffer == text;
            } catch (UnityException) { }
            copyNotice = copied ? (saved ? "Copied and saved to RangeSettings.json" : "Copied to clipboard") :
                (saved ? "Copy failed. Saved RangeSettings.json" : "Copy failed. Try again.");
        }
        if (Button(x, y + 574f, 360f, TouchMode ? "Apply & try" : "Apply & try   (Tab)", true))
            ApplyRange();
        Text(x, y + 624f, 360f, 22f, copyNotice ?? (TouchMode ? "Tap Apply to return to the deck" : "Esc   Leave range"), 14, Mist,
            TextAnchor.MiddleCenter, true);
    }

    private bool Trial { get { return race.Party.Mode == Mode.Trial; } }
    /// <summary>
    /// Each track has its own key, so bests are kept per track.
    /// </summary>
    private static string GhostKey(int track) { return "island-cup.trial.v2." + track; }

    /// <summary>
    /// Loads stored bests, skipped when launched with -raceCheck. Entries that fail to parse or
    /// fail Valid are ignored.
    /// </summary>
    private void ReadBests() {
        if (Array.IndexOf(Environment.GetCommandLineArgs(), "-raceCheck") >= 0) return;
        for (int track = 0; track < best.Length; track++) {
            string stored = PlayerPrefs.GetString(GhostKey(track), "");
            if (stored.Length == 0) continue;
            try {
                Voyage ghost = JsonUtility.FromJson<Voyage>(stored);
                if (ghost != null && ghost.Valid()) best[track] = ghost;
            } catch (ArgumentException) { Debug.LogWarning("Ignoring incomplete time trial."); }
        }
    }

    /// <summary>
    /// A run is opened only in trial mode. oldBest of 0 means the track has no best yet, and the
    /// first sample is taken at once.
    /// </summary>
    private void BeginTrial() {
        run = Trial ? new Voyage() : null;
        record = false;
        oldBest = best[race.Track] != null ? best[race.Track].Finish : 0f;
        ghostStep = 0;
        RecordTrial();
    }

    /// <summary>
    /// Adds a sample when the path is empty, when time reaches run.Finish plus 0.099 s, and on
    /// every call once the boat has finished. When the race ends, the run becomes the new best if
    /// it finished, beats oldBest or there was none, and is valid.
    /// </summary>
    private void RecordTrial() {
        if (run == null) return;
        float time = Mathf.Max(0f, race.Time);
        if (run.Path.Count == 0 || time >= run.Finish + 0.099f || Boat.Finish > 0f)
            run.Path.Add(new SamplePoint { Time = time, X = Boat.P.X, Z = Boat.P.Y, Yaw = Boat.Yaw });
        if (!race.Done) return;
        if (Boat.Finish > 0f && (oldBest == 0f || Boat.Finish < oldBest) && run.Valid()) {
            record = true;
            best[race.Track] = run;
            if (!checking) {
                PlayerPrefs.SetString(GhostKey(race.Track), JsonUtility.ToJson(run));
                PlayerPrefs.Save();
            }
        }
        run = null;
    }

    /// <summary>
    /// The ghost is hidden outside a live trial run or after the stored best's finish time.
    /// </summary>
    private void DrawTrial() {
        Voyage ghost = best[race.Track];
        if (run == null || ghost == null || race.Lobby || race.Done || race.Time >= ghost.Finish) {
            fleet.HideGhost();
            return;
        }
        // ghostStep only moves forward and stops at Count - 2, so path[ghostStep + 1] exists.
        float clock = Mathf.Max(0f, motion.Time);
        List<SamplePoint> path = ghost.Path;
        while (ghostStep < path.Count - 2 && path[ghostStep + 1].Time <= clock) ghostStep++;
        SamplePoint previous = path[ghostStep], next = path[ghostStep + 1];
        float amount = Mathf.InverseLerp(previous.Time, next.Time, clock);
        // Points more than 6 m apart are treated as a jump, and the ghost holds the earlier point
        // instead of sliding between them.
        if (Planar.DistanceSquared(previous.Position, next.Position) > 36f) amount = 0f;
        Planar position = Planar.Lerp(previous.Position, next.Position, amount);
        // Within about 3.5 m of the player's boat the ghost is hidden.
        if (Planar.DistanceSquared(Boat.P, position) < 12f) { fleet.HideGhost(); return; }
        fleet.ShowGhost(At(position, 1.6f),
            Mathf.LerpAngle(previous.Yaw * Mathf.Rad2Deg, next.Yaw * Mathf.Rad2Deg, amount));
    }

    private bool TouchMode { get { return Application.isMobilePlatform || touchPreview; } }

    // Layout follows the application safe rectangle.
    private Rect SafeRect {
        get { return TouchMode ? Screen.safeArea : new Rect(0f, 0f, Screen.width, Screen.height); }
    }

    /// <summary>
    /// Scale against a 1280 × 720 layout, limited by the tighter axis. 2400 × 1080 gives min(1.875,
    /// 1.5) = 1.5.
    /// </summary>
    private float UnitScale { get { return Mathf.Min(SafeRect.width / 1280f, SafeRect.height / 720f); } }

    private Vector2 StickHome {
        get { return new Vector2(164f, height - 160f); }
    }

    private Vector2 Anchor {
        get { return new Vector2(width - 118f, height - 112f); }
    }

    // Minigames with their own controls do not share the deck cluster.
    private bool ShowWheel { get { return race.Practice == null && !Spectating; } }
    private bool AimedShot { get { return touchAim || Me.Station >= 0; } }

    /// <summary>
    /// Returns true for the Pause, Tune and Leave pads.
    /// </summary>
    private static bool OnRelease(Pad pad) { return pad == Pad.Pause || pad == Pad.Tune || pad == Pad.Leave; }

    private static void RegattaHaptic(int style) { }

    private void Buzz(int style) { if (prefs.Rumble > 0 && !checking && Application.isMobilePlatform) RegattaHaptic(style); }

    // A backgrounded app cannot keep a finger down. Release every edge so a return is clean.
    private void ClearFingers() {
        Array.Clear(fingers, 0, fingers.Length);
        Array.Clear(known, 0, known.Length);
        stickFinger = lookFinger = -1;
        swipe = stick = Vector2.zero;
        touchKeys = ActionKey.None;
        touchShoot = touchAim = touchCentre = sprinting = false;
        touchWatch = 0;
    }

    private void OnApplicationPause(bool suspended) {
        if (!suspended) return;
        ClearFingers();
        if (!Menu && lan == null && !checking) paused = true;
    }

    // Labels are fixed everywhere. Dim a readiness ring instead of moving buttons under a thumb.
    private void Add(Pad action, string label, float x, float y, float w, float h, Shape shape,
        bool primary = false, float charge = 1f) {
        // Buttons past the array's capacity are dropped. Bounds are centred on (x, y).
        if (buttonCount >= buttons.Length) return;
        buttons[buttonCount++] = new PadButton { Action = action, Label = label, Shape = shape,
            Bounds = new Rect(x - w / 2f, y - h / 2f, w, h), Primary = primary, Charge = charge };
    }

    private void Coin(Pad action, string label, Vector2 at, bool primary = true, float charge = 1f) {
        Add(action, label, at.x, at.y, 132f, 132f, Shape.Coin, primary, charge);
    }

    private void Disc(Pad action, string label, Vector2 at, float size = 96f, bool primary = false,
        float charge = 1f) {
        Add(action, label, at.x, at.y, size, size, Shape.Disc, primary, charge);
    }

    /// <summary>
    /// Slot 0 sits 236 px above Anchor, and each later slot is 76 px higher. pillTop keeps the top
    /// edge of the highest pill, half the 66 px height above its centre.
    /// </summary>
    private void Pill(Pad action, string label, int slot) {
        float y = Anchor.y - 236f - 76f * slot;
        pillTop = Mathf.Min(pillTop, y - 33f);
        Add(action, label, width - 120f, y, 196f, 66f, Shape.Pill, true);
    }

    /// <summary>
    /// Readiness from 0 to 1. peak holds the largest wait seen, so a wait of 3 gives 0 and a later
    /// 1.5 gives 0.5. Zero wait returns 1 and clears peak for the next cooldown.
    /// </summary>
    private float Cooldown(float wait, ref float peak) {
        if (wait <= 0f) { peak = 0f; return 1f; }
        if (wait > peak) peak = wait;
        return 1f - wait / peak;
    }
}

}
