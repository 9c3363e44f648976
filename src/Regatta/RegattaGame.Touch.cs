/*
 * Turns touches, and a mouse in preview mode, into on-screen game controls, and draws those
 * controls. PadLayout rebuilds the buttons array from the player's current situation. ReadTouch
 * runs it before hit-testing, so every touch is tested against the buttons that will be drawn.
 * Each finger slot is then bound to a button, the steering stick or the look area. Presses and
 * releases set one-frame action flags and vibration. The fingers, known and seen arrays, together
 * with stickFinger and lookFinger, carry finger ownership from one frame to the next. DrawTouch
 * and PadPoint run the same layout again, so drawing and lookups agree with input.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.EnhancedTouch;
using TouchPhase = UnityEngine.InputSystem.TouchPhase;

namespace Regatta
{
    public sealed partial class RegattaGame : MonoBehaviour
    {
        /// <summary>
        /// DrawPad draws Coin, Disc and Pill in their own styles, while Rect and Tab both use the
        /// default branch: a stamped sprite with a label.
        /// </summary>
        enum Shape { Rect, Coin, Disc, Pill, Tab }

        /// <summary>
        /// One laid-out button: HitButton tests against Bounds, and DrawPad uses every field.
        /// </summary>
        struct PadButton
        {
            public Pad Action;
            public string Label;
            public Rect Bounds;
            public Shape Shape;
            public bool Primary;
            /// <summary>
            /// A value from 0 to 1, and 1 or more counts as ready. Below 1, DrawPad greys coins and
            /// draws a ring of 20 dots with floor(Charge × 20) lit, so 0.5 lights 10.
            /// </summary>
            public float Charge;
        }

        readonly Race race = new Race();
        readonly MotionFrame motion = new MotionFrame();
        readonly Command[] inputs = new Command[8];
        readonly Festival festival = new Festival();
        float pitch = 20;
        int lastStation = -1, seenRound = -1;
        string address = "127.0.0.1";
        readonly Voyage[] best = new Voyage[5];
        /// <summary>
        /// Filled from index 0 up to buttonCount by PadLayout each time it runs, and entries past
        /// buttonCount are stale.
        /// </summary>
        readonly PadButton[] buttons = new PadButton[24];
        /// <summary>
        /// Indexed by finger index. Slot 15 is also used for the mouse preview, and FingerInput
        /// ignores any index of 16 or more.
        /// </summary>
        readonly Pad[] fingers = new Pad[16];
        /// <summary>
        /// known marks a slot that has a bound pad. seen is cleared every ReadTouch and set for
        /// each ongoing touch, so a known slot left unseen is released at the end of the frame.
        /// </summary>
        readonly bool[] known = new bool[16], seen = new bool[16];
        SailingLesson lesson = new SailingLesson();
        int sampleRound = -1;
        int stationRound = -1, stationSeat = -1;
        float shotAt = -10;
        int recorded = -1;
        readonly Texture2D[] coursePrints = new Texture2D[5];
        readonly Texture2D[] modeBadges = new Texture2D[6];
        int guideRound = -1;
        int prixHeats = 3;
        string relayAddress = "";
        string invite = "";
        int preferredShip = -1;
        int returnSeat = -1, lastSeat = -1, watched = -1, sourceSeat = -1;
        bool rendered = true;
        readonly Preferences prefs = new Preferences();
        int appliedEdges = -1, appliedResolution = -1, rumbleRound = -1;
        float pauseGain = 1;
        float revealAt = -1;
        readonly Rect[] occupied = new Rect[16];
        /// <summary>
        /// Owning finger of the stick and of the look area, where -1 means none. At most one finger
        /// holds each.
        /// </summary>
        int stickFinger = -1, lookFinger = -1;
        float pillTop = float.MaxValue;

        static readonly string[] Slots =
            { "Hat", "Outfit", "Hull", "Flag", "Sails", "Figurehead", "Sidekick", "Victory" };

        /// <summary>
        /// Eight rows, one per Slots entry in the same order, each with four options.
        /// </summary>
        static readonly string[,] Choices =
        {
            { "Crew issue", "Cockade", "Admiral", "Sun crown" },
            { "Crew issue", "Scarlet", "Midnight", "Ivory" },
            { "Walnut", "Abyss", "Rosewood", "Pearl" },
            { "Swallowtail", "Storm stripes", "Jolly Roger", "Royal standard" },
            { "Compass", "Twin stripes", "Crescent", "Sunburst" },
            { "Bare", "Dolphin", "Sea serpent", "Golden lion" },
            { "None", "Scarlet macaw", "Lagoon crab", "Snow owl" },
            { "Jump", "Wave", "Deep bow", "Deck dance" }
        };

        static readonly Color Shadow = new Color32(22, 18, 30, 164),
            Bronze = new Color32(175, 105, 35, 255), Marine = new Color32(14, 53, 65, 255),
            Edge = new Color32(214, 165, 85, 255);

        /// <summary>
        /// Clears the list and adds buttons in priority order. The early returns mean that
        /// spectators, drivers, gunners and practice players on foot each get a reduced set.
        /// </summary>
        void PadLayout()
        {
            buttonCount = 0;
            pillTop = float.MaxValue;
            // Slots are fixed offsets from Anchor, so the whole cluster moves together. The slot
            // variables hold different buttons by state: for example, coin holds Item when driving
            // and Jump on foot.
            var righ = Anchor;
            var ghost = righ + new Vector2(-152, 14);
            var coin = righ + new Vector2(-10, -150);
            var cancel = righ + new Vector2(-122, -110);
            var patch = righ + new Vector2(-262, 22);
            var nope = righ + new Vector2(-250, -112);
            var repair = righ + new Vector2(-200, -214);
            // Practice is on when race.Practice is set. It replaces the Pause tab with Tune and
            // Exit, and it hides combat, items and prompts.
            var practice = race.Practice != null;
            if (practice)
            {
                Add(Pad.Tune, "Tune", width - 322, 48, 112, 58, Shape.Tab, false, 1f);
                Add(Pad.Leave, "Exit", width - 198, 48, 112, 58, Shape.Tab, false, 1f);
            }
            else
            {
                // DrawPad never draws this label: for Pad.Pause it draws two bars instead.
                Add(Pad.Pause, "\u0000", width - 214, 48, 70, 58, Shape.Tab, false, 1f);
            }

            // Spectators get only the camera buttons. Prev sits at x 130 at the anchor's height,
            // and the return skips every player button.
            if (Spectating)
            {
                Disc(Pad.Previous, "Prev", new Vector2(130, righ.y), 96, false, 1f);
                Disc(Pad.Next, "Next", righ, 96, false, 1f);
                Disc(Pad.Centre, "Camera", righ + new Vector2(-140, 0), 96, false, 1f);
                return;
            }

            Add(Pad.Centre, "Centre", width - 360, 48, 116, 58, Shape.Tab, false, 1f);
            // Rescue replaces the Recall tab only outside practice. Press turns Recall into
            // ResetRange in practice and into the Recall key otherwise, whatever the label says.
            if (!practice && race.CanRescue(Local))
                Pill(Pad.Recall, "Rescue mate", 3);
            else
                Add(Pad.Recall, practice || Me.Driving ? "Reset" : "Recall", 318, 52, 116, 58, Shape.Tab, false, 1f);
            var hookTarget = race.HookTarget(Local);
            // Grapple and Cut rope share one button, and both send ActionKey.Grapple.
            if (!practice && hookTarget >= 0)
                Add(Pad.Hook, race.Linked(Owner, hookTarget) ? "Cut rope" : "Grapple",
                    width - 322, 130, 130, 60, Shape.Tab, false, 1f);
            // Items are never offered in practice.
            bool has = !practice && Boat.Item != Power.None;
            if (Me.Driving)
            {
                // When Brace is available it takes the anchor coin, and Use shifts to the coin
                // slot as a 96-unit disc. Otherwise Use takes the anchor.
                bool counter = race.CanCounterBoost(Local);
                if (counter) Coin(Pad.Counter, "Brace", righ, true, 1f);
                if (has)
                {
                    if (counter) Disc(Pad.Item, "Use", coin, 96, true, 1f);
                    else Coin(Pad.Item, "Use", righ, true, 1f);
                    Disc(Pad.Discard, "Drop", cancel, 84, false, 1f);
                }

                Disc(Pad.Use, "Leave", ghost, 88, false, 1f);
                return;
            }

            // Manning a cannon station, shown by Station of 0 or more.
            bool afloat = Me.Station >= 0;
            if (!Trial)
            {
                // The wait comes from the ship's FireWait at a station and from the player's own
                // TagWait on foot, with a separate peak for each feeding the ring. A wait of 2.4
                // shows "2.4" on a non-primary coin. "Release" appears while a finger holds Shoot
                // and AimedShot is set, because the shot then fires on lift.
                var wait = afloat ? Boat.FireWait : Me.TagWait;
                var progress = afloat ? Cooldown(wait, ref firePeak) : Cooldown(wait, ref tagPeak);
                string label = wait > 0 ? $"{wait:F1}" : Pressed(Pad.Shoot) && AimedShot ? "Release" : afloat ? "Fire!" : "Fire";
                Coin(Pad.Shoot, label, righ, wait <= 0f, progress);
            }

            if (afloat)
            {
                Disc(Pad.Use, "Leave", ghost, 88, false, 1f);
                if (has)
                {
                    Disc(Pad.Item, "Use", coin, 96, true, 1f);
                    Disc(Pad.Discard, "Drop", cancel, 84, false, 1f);
                }

                return;
            }

            // The aim disc is drawn as primary (gold) while aiming is toggled on.
            if (!Trial) Disc(Pad.Aim, touchAim ? "Lower" : "Aim", ghost, 96, touchAim, 1);
            // In practice, a player on foot gets nothing beyond Fire and Aim.
            if (practice) return;
            // Time trials have no Fire button, so Jump takes the anchor coin.
            if (Trial) Coin(Pad.Jump, "Jump", righ, false, 1);
            else Disc(Pad.Jump, race.Swimming(Me) ? "Climb" : "Jump", coin, 96, false, 1);
            Disc(Pad.Dive, "Dive", cancel, 96, false, 1);
            // Throw and Shove share a button, and both send ActionKey.Clap.
            Disc(Pad.Shove, race.HeldPrize(Local) >= 0 ? "Throw" : "Shove", patch, 88, false, 1);
            if (has)
            {
                Disc(Pad.Item, "Use", nope, 90, true, 1);
                Disc(Pad.Discard, "Drop", repair, 84, false, 1);
            }

            // When the label reads "Hold to repair", the finger on Patch also adds HoldUse every
            // frame it stays down.
            if (race.NearLeak(Local) >= 0 || race.NearSail(Local))
                Pill(Pad.Patch,
                    prefs.TogglePatch || !race.Paired(Owner) ? "Repair" : "Hold to repair", 0);
            // The first matching prompt wins, so this order sets the priority, and null shows no
            // Use pill. The pill slots are Patch 0, Use 1, Bail 2 and Rescue 3.
            string action =
                Me.Grounded && race.Ships[Me.Deck].Pilot == Local ? "Release wheel" :
                race.CanTakeHelm(Local) ? "Take their helm" :
                race.Battle && Me.Deck == Owner && Boat.FuseTicks > 0 ? "Extinguish fuse" :
                race.CanPrime(Local) && race.Ships[Me.Deck].FuseSeat < 0 ? "Light fuse" :
                race.PrizePrompt(Local) is { } prompt ? prompt :
                race.NearWheel(Local) ? "Take helm" :
                race.NearStation(Local) >= 0 ? "Man cannon" :
                race.NearLoot(Local) ? "Open chest" : null;
            if (action != null) Pill(Pad.Use, action, 1);
            if (Boat.Water > 0 && Me.Deck == Owner) Pill(Pad.Bail, "Bail water", 2);
        }

        /// <summary>
        /// Unity's -1 keeps the screen awake, and -2 restores the system timeout. The screen stays
        /// awake while lan is set or no menu is open.
        /// </summary>
        void ReadTouch(Keyboard keyboard)
        {
            int lock_sleep = (lan != null || !Menu) ? -1 : -2;
            if (Screen.sleepTimeout != lock_sleep) Screen.sleepTimeout = lock_sleep;

            // The per-frame outputs are reset before any early return, so a press lasts exactly
            // one frame and is never repeated.
            swipe = default;
            touchKeys = default;
            touchCentre = touchShoot = false;
            touchWatch = 0;
            // Releasing every finger here keeps the stick or a held button from sticking while
            // touch input is ignored.
            if (!TouchMode || Menu || (!Application.isFocused && !checking))
            {
                ClearFingers();
                return;
            }

            // Aim mode is dropped on entering a helm, a station or a splash.
            if (Me.Driving || Me.Station >= 0 || Me.Splash > 0) touchAim = false;
            var rect = SafeRect;
            var scale = UnitScale;
            // Prevents division by zero below.
            if (scale <= 0) return;
            // Layout works in scaled units: a safe rect 2400 wide at scale 2 gives width 1200.
            width = rect.width / scale;
            height = rect.height / scale;
            // Rebuilt before hit tests so touches land on the buttons for this frame's state.
            PadLayout();
            Array.Clear(seen, 0, seen.Length);
            foreach (UnityEngine.InputSystem.EnhancedTouch.Touch touch in UnityEngine.InputSystem.EnhancedTouch.Touch.activeTouches)
            {
                Vector2 at = touch.screenPosition;
                // Screen y runs upward, so the position is flipped to GUI space with its origin at
                // the safe rect's top-left. With yMax 1080, a touch at y 1000 becomes 80/scale.
                // The delta keeps screen direction.
                FingerInput(touch.finger.index, touch.phase,
                    new Vector2(at.x - rect.xMin, rect.yMax - at.y) / scale, touch.delta / scale);
                // Stops handling the remaining touches once Menu turns true during the loop.
                if (Menu) break;
            }

            // The mouse is read only when no real touch exists. With the button up it sends Ended
            // on every frame, which clears slot 15.
            if (touchPreview && !Menu && UnityEngine.InputSystem.Mouse.current is { } mouse &&
                UnityEngine.InputSystem.EnhancedTouch.Touch.activeTouches.Count == 0)
            {
                Vector2 at = mouse.position.ReadValue();
                FingerInput(15, Tap(mouse.leftButton) ? TouchPhase.Began :
                    Held(mouse.leftButton) ? TouchPhase.Moved : TouchPhase.Ended,
                    new Vector2(at.x - rect.xMin, rect.yMax - at.y) / scale,
                    mouse.delta.ReadValue() / scale);
            }

            // Handles fingers that vanished without an Ended phase.
            for (int i = 0; i < fingers.Length; i++)
                if (known[i] && !seen[i]) Release(i);
        }

        /// <summary>
        /// A point inside a button returns the first such button in list order. Otherwise the
        /// nearest button edge within 24 units wins, compared as squared distance against 576: an
        /// offset of 10,10 gives 200 and hits, while 20,20 gives 800 and misses.
        /// </summary>
        Pad HitButton(Vector2 point)
        {
            var best = Pad.None;
            float distance = 24f * 24f;
            for (int i = 0; i < buttonCount; i++)
            {
                var r = buttons[i].Bounds;
                if (r.Contains(point)) return buttons[i].Action;
                float dx = Mathf.Max(r.xMin - point.x, 0, point.x - r.xMax);
                float dy = Mathf.Max(r.yMin - point.y, 0, point.y - r.yMax);
                float d = dx * dx + dy * dy;
                if (d < distance) { distance = d; best = buttons[i].Action; }
            }

            return best;
        }

        /// <summary>
        /// Keeps the stick base in the left 45% and below the top 30%, with room for the full
        /// radius.
        /// </summary>
        Vector2 ClampOrigin(Vector2 p) => new Vector2(
            Mathf.Clamp(p.x, StickRadius + 10, width * 0.45f),
            Mathf.Clamp(p.y, height * 0.3f + StickRadius * 0.5f, height - StickRadius - 6));

        void FingerInput(int index, TouchPhase phase, Vector2 point, Vector2 delta)
        {
            if ((uint)index >= fingers.Length) return;
            if (phase == TouchPhase.Ended || phase == TouchPhase.Canceled)
            {
                var released = fingers[index];
                // Only Ended can trigger, never Canceled. An aimed shot fires wherever the finger
                // lifts. Any other release-triggered pad fires only if the finger lifts over, or
                // within 24 units of, the same button.
                if (phase == TouchPhase.Ended && known[index])
                {
                    if (released == Pad.Shoot && AimedShot) Shot();
                    else if (OnRelease(released) && HitButton(point) == released) Press(released);
                }

                Release(index);
                return;
            }

            seen[index] = true;
            // Binds new touches, and any touch not yet known, such as one that was already down
            // before a clear. Touch use also turns off gamepad mode, so DrawTouch draws again.
            if (phase == TouchPhase.Began || !known[index])
            {
                known[index] = true;
                gamepad = false;
                var pad = HitButton(point);
                // An empty spot in the stick area starts the stick if it is free. Failing that,
                // the first free empty touch becomes look, and any further empty touches bind to
                // Pad.None.
                if (pad == Pad.None && ShowWheel && stickFinger < 0 &&
                    point.x < width * 0.45f && point.y > height * 0.3f)
                {
                    pad = Pad.Move;
                    stickFinger = index;
                    stickOrigin = ClampOrigin(point);
                }
                else if (pad == Pad.None && lookFinger < 0)
                {
                    pad = Pad.Look;
                    lookFinger = index;
                }

                fingers[index] = pad;
                // Release-triggered pads only vibrate on touch-down, while the rest act at once.
                // Press ignores None, Move and Look.
                if (OnRelease(pad) || (pad == Pad.Shoot && AimedShot)) Buzz(0);
                else Press(pad);
            }

            if (fingers[index] == Pad.Patch) touchKeys |= ActionKey.HoldUse;
            if (index == stickFinger)
            {
                // The base trails the finger: with radius 100 and the finger 150 to the right, the
                // base moves 50 right before clamping.
                var away = point - stickOrigin;
                if (away.magnitude > StickRadius)
                    stickOrigin = ClampOrigin(point - away.normalized * StickRadius);
                away = point - stickOrigin;
                var raw = Vector2.ClampMagnitude(away / StickRadius, 1);
                // The dead zone is remapped: with a dead zone of 0.2, a raw 0.6 gives 0.5, and
                // anything at or below 0.2 gives 0.
                var input = Mathf.InverseLerp(StickDeadZone, 1, raw.magnitude);
                // GUI y runs downward, so y is flipped to make up positive.
                stick = new Vector2(raw.x, -raw.y).normalized * input;
                // A softer steering curve: 0.5 becomes about 0.39.
                if (Me.Driving) stick.x = Mathf.Sign(stick.x) * Mathf.Pow(Mathf.Abs(stick.x), 1.35f);
                // The thresholds give hysteresis: sprint starts above 0.94 and holds down to 0.85,
                // so it doesn't flicker near the edge.
                bool sprint = input > (sprinting ? 0.85f : 0.94f) && !Me.Driving && !touchAim;
                if (sprint && !sprinting) Buzz(0);
                sprinting = sprint;
                if (sprint) touchKeys |= ActionKey.Sprint;
            }

            // Dragging the Fire or Aim button also turns the camera, just as the look finger does.
            if (phase == TouchPhase.Moved && (index == lookFinger ||
                fingers[index] == Pad.Shoot || fingers[index] == Pad.Aim))
                swipe += delta;
        }

        /// <summary>
        /// Most pads OR a flag into touchKeys for this frame only. The rest change state directly.
        /// </summary>
        void Press(Pad pad)
        {
            switch (pad)
            {
            case Pad.Pause: paused = true; break;
            case Pad.Tune:
                // The JSON round trip makes draft a separate object, so edits don't reach
                // race.Practice.
                draft = JsonUtility.FromJson<RangeSettings>(JsonUtility.ToJson(race.Practice));
                paused = true;
                break;
            case Pad.Leave: Home(); break;
            case Pad.Recall:
                if (race.Practice != null) ResetRange();
                else touchKeys |= ActionKey.Recall;
                break;
            case Pad.Aim: touchAim = !touchAim; break;
            // Returns because Shot already vibrates, and at strength 1.
            case Pad.Shoot: Shot(); return;
            case Pad.Centre: touchCentre = true; break;
            case Pad.Previous: touchWatch = -1; break;
            case Pad.Next: touchWatch = 1; break;
            case Pad.Hook: touchKeys |= ActionKey.Grapple; break;
            case Pad.Use: touchKeys |= ActionKey.Use; break;
            case Pad.Jump: touchKeys |= ActionKey.Jump; break;
            case Pad.Dive: touchKeys |= ActionKey.Dive; break;
            case Pad.Shove: touchKeys |= ActionKey.Clap; break;
            case Pad.Patch: touchKeys |= ActionKey.Patch; break;
            case Pad.Bail: touchKeys |= ActionKey.Bail; break;
            case Pad.Item: touchKeys |= ActionKey.Item; break;
            case Pad.Discard: touchKeys |= ActionKey.Discard; break;
            case Pad.Counter: touchKeys |= ActionKey.Boost; break;
            }

            // Item and Brace vibrate at strength 1, and the other buttons at 0.
            if (pad != Pad.None && pad != Pad.Move && pad != Pad.Look)
                Buzz(pad == Pad.Counter || pad == Pad.Item ? 1 : 0);
        }

        void Shot()
        {
            touchShoot = true;
            Buzz(1);
        }

        void Release(int index)
        {
            // Losing the stick finger also zeroes the stick and ends the sprint.
            if (index == stickFinger) { stickFinger = -1; stick = default; sprinting = false; }
            if (index == lookFinger) lookFinger = -1;
            fingers[index] = Pad.None;
            known[index] = false;
        }

        /// <summary>
        /// True while any finger is bound to the pad. DrawPad uses it for the pressed look, and
        /// PadLayout uses it for the "Release" label.
        /// </summary>
        bool Pressed(Pad action) => Array.IndexOf(fingers, action) >= 0;

        void DrawTouch()
        {
            // Touch controls are hidden only while gamepad mode is on and a gamepad is connected.
            if (gamepad && Gamepad.current != null) return;
            PadLayout();
            if (ShowWheel) DrawWheel();
            for (int i = 0; i < buttonCount; i++) DrawPad(buttons[i]);
        }

        void DrawWheel()
        {
            bool held = stickFinger >= 0;
            var origin = held ? stickOrigin : StickHome;
            var old = GUI.color;
            // When idle, the wheel sits faded at StickHome.
            GUI.color = new Color(1, 1, 1, held ? 1 : 0.42f);
            Box(origin.x - 114, origin.y - 114, 228, 228, new Color(0.02f, 0.1f, 0.15f, held ? 0.5f : 0.3f), 114);
            var old_matrix = GUI.matrix;
            float tilt = Me.Driving && !prefs.Calm ? stick.x * 85 : 0;
            // Translate, rotate, translate back: this rotates the wheel about its centre by up to
            // 85 degrees while steering, unless Calm is on.
            GUI.matrix = old_matrix *
                Matrix4x4.TRS(origin, Quaternion.Euler(0, 0, tilt), Vector3.one) *
                Matrix4x4.Translate(-origin);
            Stamp(wheel, origin.x - 94, origin.y - 94, 188, 188);
            GUI.matrix = old_matrix;
            // The knob sits up to 86 units from the centre, with y flipped back to GUI direction.
            var knob = origin + new Vector2(stick.x, -stick.y) * 86;
            float size = held ? 86 : 74;
            Stamp(doubloon, knob.x - size / 2, knob.y - size / 2, size, size);
            if (sprinting)
                Text(origin.x - 80, origin.y + 92, 160, 26, "Sprint", 16, Gold, TextAnchor.MiddleCenter, true);
            GUI.color = old;
        }

        void DrawPad(PadButton b)
        {
            var r = b.Bounds;
            bool down = Pressed(b.Action);
            bool ready = b.Charge >= 1;
            // A pressed button shrinks to 92%, and pills pulse by ±2.5% unless Calm is on.
            if (down) r = Shrink(r, 0.92f);
            else if (b.Shape == Shape.Pill && !prefs.Calm)
                r = Shrink(r, 1 + 0.025f * Mathf.Sin(Time.unscaledTime * 5));
            var old = GUI.color;
            switch (b.Shape)
            {
            case Shape.Coin:
                if (!ready) GUI.color = new Color(0.62f, 0.62f, 0.62f, 1);
                Stamp(doubloon, r.x, r.y, r.width, r.height);
                GUI.color = old;
                Box(r.x + r.width * 0.2f, r.center.y - 19, r.width * 0.6f, 38, new Color(1, 0.93f, 0.7f, down ? 0.9f : 0.62f), 19);
                Text(r.x, r.y, r.width, r.height, b.Label, ready ? 25 : 22, Ink, TextAnchor.MiddleCenter, true);
                break;
            case Shape.Disc:
                {
                    float radius = r.width / 2;
                    Box(r.x, r.y + 3, r.width, r.height, Shadow, radius);
                    Box(r.x, r.y, r.width, r.height, down || b.Primary ? Gold : Edge, radius);
                    Box(r.x + 4, r.y + 4, r.width - 8, r.height - 8,
                        down ? Bronze : b.Primary ? new Color(0.45f, 0.27f, 0.06f, 0.94f) : new Color(0.04f, 0.18f, 0.22f, 0.88f), radius - 4);
                    Text(r.x, r.y, r.width, r.height, b.Label, r.width > 84 ? 21 : 18, down ? Ink : Paper, TextAnchor.MiddleCenter, true);
                    break;
                }
            case Shape.Pill:
                Stamp(brass, r.x, r.y, r.width, r.height);
                Text(r.x, r.y, r.width, r.height, b.Label, 21, Ink, TextAnchor.MiddleCenter, true);
                break;
            default:
                Stamp(down ? brass : secondary, r.x, r.y, r.width, r.height);
                if (b.Action == Pad.Pause)
                {
                    var c = r.center;
                    var ink = down ? Ink : Paper;
                    Box(c.x - 11, c.y - 13, 8, 26, ink, 2);
                    Box(c.x + 3, c.y - 13, 8, 26, ink, 2);
                }
                else
                    Text(r.x, r.y, r.width, r.height, b.Label, 18, down ? Ink : Paper, TextAnchor.MiddleCenter, true);
                break;
            }

            if (!ready) Charge(r, b.Charge);
            if (b.Action == Pad.Patch && Me.PatchTicks > 0)
                Box(r.x + 14, r.yMax - 14, (r.width - 28) * Me.PatchTicks / 120, 7, Sea, 3);
        }

        /// <summary>
        /// Draws 20 dots on a circle 7 units outside the button. They start at the top and run
        /// clockwise in GUI space, with the first floor(progress × 20) lit gold.
        /// </summary>
        void Charge(Rect r, float progress)
        {
            float radius = r.width / 2 + 7;
            int lit = Mathf.FloorToInt(progress * 20);
            for (int i = 0; i < 20; i++)
            {
                float angle = i * Mathf.PI * 2 / 20 - Mathf.PI / 2; 
                Vector2 c = r.center + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius;
                Box(c.x - 3.5f, c.y - 3.5f, 7, 7, i < lit ? Gold : new Color(0.05f, 0.12f, 0.16f, 0.7f), 3.5f);
            }
        }

        /// <summary>
        /// Scales about the centre, so the button stays in place.
        /// </summary>
        static Rect Shrink(Rect r, float factor)
        {
            Vector2 size = r.size * factor;
            return new Rect(r.center - size / 2, size);
        }

        /// <summary>
        /// Gives the centre of the first button bound to the action, or (-999, -999) off-screen
        /// when the current layout has no such button.
        /// </summary>
        Vector2 PadPoint(Pad action)
        {
            PadLayout();
            for (int i = 0; i < buttonCount; i++)
                if (buttons[i].Action == action) return buttons[i].Bounds.center;
            return new Vector2(-999, -999);
        }

        static readonly Color Ink = new Color32(13, 29, 44, 248), Paper = new Color32(255, 249, 218, 255),
            Gold = new Color32(255, 203, 66, 255), Sea = new Color32(106, 224, 195, 255),
            Mist = new Color32(211, 207, 176, 255), Slate = new Color32(22, 59, 69, 250),
            Coral = new Color32(255, 127, 96, 255);
        static readonly string[] Names = { "Tide", "Ember", "Sunny", "Violet" };
        static readonly string[] Mates = { "Finn", "Poppy", "Gull", "Indigo" };
        static readonly string[] ModeNames =
            { "Race", "Grand Prix", "Last Ship Afloat", "Treasure Heist", "Time Trial", "Chaos", "Crew Battle" };
        /// <summary>
        /// One entry per ModeNames entry, in the same order.
        /// </summary>
        static readonly string[] Rules =
        {
            "Clear all 10 gates and\nreach the finish first.",
            "Score points across\nthree or five races.",
            "Stay inside the shrinking\nring. Last ship wins.",
            "Raid islands and ships.\nBank gold at the harbour.",
            "Beat your own ghost\non an empty course.",
            "Fast pickups and new\nrules every eight seconds.",
            "1 per hit    /    3 per sabotage    /    Most points wins"
        };
        /// <summary>
        /// Five notes, matching the five coursePrints slots.
        /// </summary>
        static readonly string[] CourseNotes =
            { "Palm islands and open water", "Crystal caves and sea monsters",
              "Narrow channels and shipwrecks", "Lava fountains and falling rocks",
              "Lightning and towering waves" };

        static readonly string[] edgeNames = { "Off", "SMAA", "MSAA 4×", "4× + SMAA" };
        /// <summary>
        /// Four choices on each platform, with the mobile list lower than the desktop one.
        /// </summary>
        static readonly int[] scales = Application.isMobilePlatform
            ? new[] { 65, 75, 85, 100 } : new[] { 85, 100, 125, 150 };
    }
}
