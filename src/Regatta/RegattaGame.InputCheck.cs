/*
 * Runs a scripted input session against the live game and asserts the outcome of each step with
 * Verify. It adds virtual keyboard, mouse and gamepad devices, and later a touchscreen. It feeds
 * them button presses, queued device states or touch phases, then yields frames or timed waits so
 * the game's own updates consume the input. Sections run in a fixed order, and most of them
 * shortcut their setup by writing game fields directly, such as race.Time, Me.P, Boat.Leaks, yaw
 * or inputs[...]. At the end it passes the same keyboard and gamepad to DeckWorkCheck and
 * PowerCheck, then removes the devices and restores the focus setting and race.Humans.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using TouchPhase = UnityEngine.InputSystem.TouchPhase;

namespace Regatta
{
    public sealed partial class RegattaGame
    {
        /// <summary>
        /// Runs as a Unity coroutine, so every yield returns control to the engine for at least a
        /// frame, and the game processes the queued input before the next Verify reads its fields.
        /// </summary>
        IEnumerator InputCheck()
        {
            // The previous focus behaviour is kept so the last lines can put it back once the
            // checks finish.
            InputSettings.BackgroundBehavior old = InputSystem.settings.backgroundBehavior;
            // IgnoreFocus lets the Input System process the virtual devices while the player
            // window lacks focus; the diagnostic log in the helm section prints
            // Application.isFocused for this reason.
            InputSystem.settings.backgroundBehavior = InputSettings.BackgroundBehavior
                .IgnoreFocus;
            // These three devices stay attached through every section and are removed together at
            // the end. A queued state event sets the whole device state, so keys or buttons it
            // omits count as released; KeyboardState(Key.E) after (W, LeftShift) lets go of both W
            // and Shift.
            Keyboard keyboard = InputSystem.AddDevice<Keyboard>();
            Mouse mouse = InputSystem.AddDevice<Mouse>();
            Gamepad pad = InputSystem.AddDevice<Gamepad>();

            // A controller opens settings, adjusts volume, toggles captions,
            // walks the anti-aliasing presets and returns to the title.
            yield return pad.Press(GamepadButton.North);
            yield return pad.Press(GamepadButton.DpadLeft);
            // The volume step must not leave the title: race.Lobby has to stay true while
            // prefs.Master changes.
            Verify(options && prefs.Master == 2 && race.Lobby,
                "controller opens settings and adjusts volume");
            yield return pad.Press(GamepadButton.DpadRight);
            // Four downward steps move the selection to the row whose South press, per the next
            // check, toggles captions.
            for (int i = 0; i < 4; i++) yield return pad.Press(GamepadButton.DpadDown);
            yield return pad.Press(GamepadButton.South);
            Verify(options && prefs.Captions &&
                race.Lobby, "controller toggles captions without starting");
            yield return pad.Press(GamepadButton.South);
            yield return pad.Press(GamepadButton.DpadDown);
            yield return pad.Press(GamepadButton.DpadLeft);
            // The SMAA preset is identified by post-processing on with a single MSAA sample;
            // appliedEdges == 1 confirms the settings were applied once.
            Verify(appliedEdges == 1 && cameraData.renderPostProcessing &&
                runtimePipeline.msaaSampleCount == 1, "SMAA without multisampling");
            yield return pad.Press(GamepadButton.DpadLeft);
            // One more step left turns every anti-aliasing path off: no post-processing and no
            // camera MSAA.
            Verify(!cameraData.renderPostProcessing && !view.allowMSAA,
                "anti-aliasing off");
            // Three steps right from off reach the combined preset: post-processing plus 4x MSAA.
            // volumeProfile staying null shows no colour-effect volume is attached along with it.
            for (int i = 0; i < 3; i++) yield return pad.Press(GamepadButton.DpadRight);
            Verify(cameraData.renderPostProcessing && view.allowMSAA &&
                runtimePipeline.msaaSampleCount == 4 &&
                runtimePipeline.volumeProfile == null,
                "combined AA without sample scene colour effects");
            // Left backs off one preset, Down moves to the next row, and Right on that row raises
            // renderScale to 1.25.
            yield return pad.Press(GamepadButton.DpadLeft);
            yield return pad.Press(GamepadButton.DpadDown);
            yield return pad.Press(GamepadButton.DpadRight);
            Verify(Mathf.Approximately(runtimePipeline.renderScale, 1.25f),
                "supersampling");
            // Left on the scale row returns renderScale to 1. The preset still selected is the one
            // just before combined, 4x MSAA with post-processing off.
            yield return pad.Press(GamepadButton.DpadLeft);
            Verify(!cameraData.renderPostProcessing && view.allowMSAA &&
                runtimePipeline.msaaSampleCount == 4 &&
                Mathf.Approximately(runtimePipeline.renderScale, 1f),
                "restore native 4x MSAA");
            // Leaving with East must return to the title with the options panel closed and
            // captions reported off.
            yield return pad.Press(GamepadButton.East);
            Verify(!options && !prefs.Captions && race.Lobby,
                "controller returns to title");

            // Touch layout: a floating wheel follows the thumb while a second
            // finger looks around; the deck shows aim and a pause tab.
            Touchscreen screen = InputSystem.AddDevice<Touchscreen>();
            // touchPreview is raised before StartRace and lowered again after the touch checks.
            touchPreview = true;
            StartRace();
            // race.Time is written directly instead of being waited for, and one frame passes
            // before the first finger lands.
            race.Time = 1;
            yield return null;
            // Alias used for every finger that begins a touch below.
            const TouchPhase Using = TouchPhase.Began;
            Vector2 home = StickHome;
            // Finger 1 lands exactly on StickHome; finger 2 lands on the right-hand side at 62% of
            // the screen width, so the two are tracked as separate roles.
            screen.Set(1, Using, home.x, home.y);
            screen.Set(2, Using, width * 0.62f, 310f);
            yield return null;
            // A freshly landed thumb must give near-zero deflection (magnitude < 0.05) with the
            // origin within 1 unit of the touch point.
            Verify(stickFinger >= 0 && stick.magnitude < 0.05f &&
                Vector2.Distance(stickOrigin, home) < 1, "floating wheel starts where the thumb lands");
            // The yaw is sampled before finger 2 drags 80 units right, so the later check can
            // prove the look finger turned the view.
            float looked = yaw;
            // The thumb drags 140 units while the look finger moves; two frames pass so both moves
            // are applied before checking.
            screen.Set(1, TouchPhase.Moved, home.x, home.y - 140f);
            screen.Set(2, TouchPhase.Moved, width * 0.62f + 80f, 310f);
            yield return null;
            yield return null;
            Verify(stick.y > 0.95f && yaw > looked + 1f,
                "touch wheel and look work simultaneously");
            // The origin must have moved 48 of the thumb's 140 units, leaving it 140 − 48 = 92
            // behind the thumb. The 2-unit tolerance absorbs rounding.
            Verify(Mathf.Abs(stickOrigin.y - (home.y - 48f)) < 2f,
                "wheel follows a thumb that overshoots");
            // Placing the thumb exactly StickRadius past the followed origin on the opposite side
            // must give full reverse deflection (stick.y < −0.95).
            screen.Set(1, TouchPhase.Moved, home.x, home.y - 48f + StickRadius);
            yield return null;
            Verify(stick.y < -0.95f, "reverse from a followed wheel is one radius away");
            // Ending both fingers must zero the stick and set stickFinger negative, meaning no
            // finger owns the wheel.
            screen.Set(1, TouchPhase.Ended, home.x, home.y);
            screen.Set(2, TouchPhase.Ended, width * 0.62f + 80f, 310f);
            yield return null;
            Verify(stick == Vector2.zero && stickFinger < 0,
                "wheel releases with the thumb");
            // The tap lands 58 units off the Use button's centre, so the check depends on the
            // button's hit tolerance still accepting it.
            Vector2 useTap = PadPoint(Pad.Use) + new Vector2(0, 58f);
            screen.Set(3, Using, useTap.x, useTap.y);
            yield return new WaitForSeconds(0.14f);
            Verify(!Me.Driving && stick == Vector2.zero,
                "touch slop releases wheel and leaves helm");
            screen.Set(3, TouchPhase.Ended, useTap.x, useTap.y);
            yield return null;
            // The aim button is tapped, not held; 0.24 s after release, touchAim and DeckFocus
            // must still be set, so aiming latches.
            Vector2 aimTap = PadPoint(Pad.Aim);
            Verify(aimTap.x > 0, "deck layout shows aim");
            screen.Set(4, Using, aimTap.x, aimTap.y);
            yield return null;
            screen.Set(4, TouchPhase.Ended, aimTap.x, aimTap.y);
            yield return new WaitForSeconds(0.24f);
            Verify(DeckFocus && touchAim, "touch aim persists after tap");
            // The pause tab acts on release: one frame after Began, paused is still false, and
            // only the Ended frame opens it.
            Vector2 pauseTap = PadPoint(Pad.Pause);
            screen.Set(5, Using, pauseTap.x, pauseTap.y);
            yield return null;
            Verify(!paused, "pause tab waits for release");
            screen.Set(5, TouchPhase.Ended, pauseTap.x, pauseTap.y);
            yield return null;
            Verify(paused, "pause tab opens on release");
            // Pause is cleared by assignment instead of input, so the next section starts from a
            // running game.
            paused = false;
            yield return null;
            // The touchscreen is detached and finger tracking reset here, so finger ids used above
            // cannot influence the later keyboard, mouse and gamepad sections.
            InputSystem.RemoveDevice(screen);
            touchPreview = false;
            ClearFingers();

            // The practice range applies its own settings and places a target.
            Home();
            OpenRange();
            yield return pad.Press(GamepadButton.Start);
            // Start in the range must open the tuning panel (paused) without mounting the helm.
            Verify(paused && race.Practice != null && !Me.Driving, "range opens tuning without mounting helm");
            // The draft is replaced before Start applies it. Afterwards TagSpeed must equal Speed
            // 32, and Boat.P.X − Ships[1].P.X + 16 ≈ 0 means ship 1 sits 16 units further along X,
            // matching Distance 16.
            draft = new RangeSettings { Speed = 32, Size = 0.4f, Distance = 16,
                Reload = 1.5f };
            yield return Frame("RangePanel", 2);
            yield return pad.Press(GamepadButton.Start);
            Verify(!paused && race.TagSpeed == 32 &&
                Mathf.Abs(Boat.P.X - race.Ships[1].P.X + 16) < 0.01f,
                "range applies settings and places target");
            // Right is held alone for 0.42 s so focus settles; the next state adds left while
            // right stays held.
            InputSystem.QueueStateEvent(mouse, new MouseState().WithButton(MouseButton.Right));
            yield return new WaitForSeconds(0.42f);
            yield return Frame("RangeAim", 1);
            InputSystem.QueueStateEvent(mouse, new MouseState()
                .WithButton(MouseButton.Right).WithButton(MouseButton.Left));
            // Waits at most 12 frames for TagFlight to start. WaitForEndOfFrame then resumes after
            // rendering, so the trail points read below belong to this frame.
            for (int i = 0; i < 12 && Me.TagFlight <= 0; i++) yield return null;
            yield return new WaitForEndOfFrame();
            LineRenderer shot = feedback.TagTrail(Local);
            // The trail's last point must coincide, within 0.01, with TagRelease(Local), the pose
            // the shot left from.
            Verify(Me.TagFlight > 0 && shot.enabled &&
                Vector3.Distance(shot.GetPosition(shot.positionCount - 1),
                    fleet.TagRelease(Local)) < 0.01f,
                "focused trail starts at the release pose");
            yield return Frame("RangeShot", 1);
            // Both buttons are released, and 0.55 s is allowed for the shot to land.
            InputSystem.QueueStateEvent(mouse, new MouseState());
            yield return new WaitForSeconds(0.55f);
            Verify(Me.Tagged == 1 && !race.Pirates[1].Driving,
                "range shot knocks target off helm");
            // The bound is now + 2.5 s (0.95 + 0.55 + 1). The loop ends earlier once pirate 1
            // drives again and TagWait is 0.
            float endTimeout = Time.realtimeSinceStartup + 0.95f + 0.55f + 1;
            while ((!race.Pirates[1].Driving || Me.TagWait > 0) &&
                Time.realtimeSinceStartup < endTimeout) yield return null;
            Verify(Me.Grounded && !Me.Driving && race.Pirates[1].Driving &&
                Me.TagWait == 0, "range resets both pirates");
            // The stern lantern supplies depth for a focused shot.
            Vector3 point = fleet.Hull(1).TransformPoint(
                Shipwright.Edge(-6.1f, -1, 0, 0.16f) + Vector3.up * 1.1f);
            // The ray runs from the camera through the lantern, as a crosshair over it would.
            Ray lampRay = new Ray(view.transform.position,
                point - view.transform.position);
            // CrosshairPoint gives a System.Numerics offset; adding it to At(feet, 0) after a
            // per-component copy yields a world point that must lie within 0.35 of the lantern.
            System.Numerics.Vector3 focus = CrosshairPoint(lampRay);
            Vector3 lamp = At(motion.Poses[Local].Feet, 0) +
                new Vector3(focus.X, focus.Y, focus.Z);
            Verify(Vector3.Distance(lamp, point) < 0.35f,
                "near stern lamp sets crosshair depth");
            // The command is written straight into inputs[Local], bypassing the devices, with Tag
            // and Focus set and the computed FocusPoint.
            inputs[Local] = new Command { Keys = ActionKey.Tag | ActionKey.Focus,
                FocusPoint = focus, Yaw = Me.Yaw };
            inputs[Local].CaptureAction();
            // After 0.62 s the shot must be finished with Tagged negative, and its end must lie
            // within 0.08 of the lamp. This shows the shot was not pulled onto a pirate.
            yield return new WaitForSeconds(0.62f);
            Verify(Me.Tagged < 0 && Me.TagFlight == 0 &&
                Vector3.Distance(At(Me.TagPoint, Me.TagEndY), lamp) < 0.08f,
                "focused shot ends at lantern without snapping to skipper");
            // TagSpeed back at 50 after leaving proves the range's 32 did not carry over.
            yield return pad.Press(GamepadButton.East);
            Verify(race.Lobby && race.Practice == null && race.TagSpeed == 50,
                "practice settings isolated from races");

            // Voyage picker and pause flow by controller.
            yield return pad.Press(GamepadButton.South);
            Verify(choosing && gamepad && race.Lobby, "controller opens voyage picker");
            yield return pad.Press(GamepadButton.DpadDown);
            yield return pad.Press(GamepadButton.DpadRight);
            yield return pad.Press(GamepadButton.DpadRight);
            yield return pad.Press(GamepadButton.West);
            // Down, two Rights and West must produce selection 1, Track 2 and a 5-heat Grand Prix.
            Verify(selection == 1 && race.Track == 2 && prixHeats == 5,
                "voyage mode, course and Grand Prix length");
            yield return Frame("ReefPicker", 2);
            yield return pad.Press(GamepadButton.South);
            Verify(!race.Lobby && race.Party.Mode == Mode.GrandPrix &&
                race.Party.Heats == 5 && race.Track == 2,
                "voyage starts with the chosen rules");
            // The round is recorded so the check can show that West inside pause does not restart
            // a cup heat (CanRetry is false).
            int round = race.Round;
            yield return pad.Press(GamepadButton.Start);
            yield return pad.Press(GamepadButton.West);
            Verify(paused && race.Round == round && !CanRetry, "pause protects cup progress");
            yield return pad.Press(GamepadButton.East);
            Verify(!paused && !race.Lobby && race.Round == round, "back resumes the same heat");
            // Solo rules are restored by assignment: mode 0, 3 heats, track 0.
            Home();
            selection = 0;
            prixHeats = 3;
            race.SelectTrack(0);
            StartRace();
            int soloRound = race.Round;
            yield return pad.Press(GamepadButton.Start);
            // Realtime waits are used so the timing does not depend on the game's time scale while
            // paused.
            yield return new WaitForSecondsRealtime(0.35f);
            // Paused audio is Master × 0.125 and play is Master × 0.25, half the level; with
            // Master 2 that is 0.25 paused against 0.5 after resuming.
            Verify(paused && Mathf.Approximately(AudioListener.volume,
                prefs.Master * 0.125f), "solo pause softens audio");
            yield return pad.Press(GamepadButton.West);
            yield return new WaitForSecondsRealtime(0.35f);
            // A solo restart must advance Round by exactly 1, put race.Time below zero and
            // Boat.Gate at 0.
            Verify(!paused && race.Round == soloRound + 1 && race.Time < 0 &&
                Boat.Gate == 0 && Mathf.Approximately(AudioListener.volume,
                prefs.Master * 0.25f), "solo restart resets race and restores mix");
            race.Time = 0;
            // Humans is used as a bit mask: 15 sets bits 0 to 3, and a later |= 16 adds bit 4 for
            // the crew mate at index 4.
            race.Humans = 15;
            yield return pad.Press(GamepadButton.DpadRight);
            Verify(Me.TauntTime > 0 && Me.Driving && gamepad,
                "controller taunt preserves steering");

            // Helm and deck by keyboard, mouse and gamepad.
            InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.W, Key.LeftShift));
            yield return new WaitForSeconds(0.2f);
            // Printed before the check so a failure shows whether the keyboard was enabled,
            // focused and current, and what command reached inputs[0].
            Debug.Log($"Virtual controls: keyboard enabled {keyboard.enabled}, " +
                $"focused {Application.isFocused}, current {Keyboard.current == keyboard}, " +
                $"W {keyboard.wKey.isPressed}, command {inputs[0].Move}, speed {Boat.Speed}");
            Verify(Boat.Speed > 0 && Boat.Speed < 3 && Boat.Boost == 0,
                "slow start without boost");
            // A left click while at the helm must not start the fire cooldown.
            InputSystem.QueueStateEvent(mouse, new MouseState().WithButton(MouseButton.Left));
            yield return new WaitForSeconds(StickDeadZone);
            Verify(Boat.FireWait == 0, "no firing from helm");
            InputSystem.QueueStateEvent(mouse, new MouseState());
            InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.E));
            yield return new WaitForSeconds(0.12f);
            Verify(!Me.Driving, "keyboard dismount");
            InputSystem.QueueStateEvent(keyboard, new KeyboardState());
            // Stick up and South arrive in one state, testing jump and movement together; the
            // keyboard was cleared first so it cannot mask the gamepad.
            InputSystem.QueueStateEvent(pad, new GamepadState { leftStick = Vector2.up }
                .WithButton(GamepadButton.South));
            yield return new WaitForSeconds(0.14f);
            Verify(!Me.Grounded && Me.Height > 0 && inputs[0].Move.Y > 0,
                "gamepad jump and movement");
            // A state with only East releases the stick and South as it presses dive.
            InputSystem.QueueStateEvent(pad, new GamepadState().WithButton(GamepadButton.East));
            yield return new WaitForSeconds(0.12f);
            Verify(Me.Dive > 0, "gamepad dive");
            InputSystem.QueueStateEvent(pad, new GamepadState().WithButton(GamepadButton.West));
            yield return new WaitForSeconds(0.12f);
            Verify(Me.Driving, "gamepad recall");
            StartRace();
            race.Time = 0;
            yield return Frame("Helm", 8);
            // yaw 105 with recenter 5 sets up the profile view for the frame below; both are
            // zeroed afterwards.
            yaw = 105;
            recenter = 5;
            yield return Frame("Profile", 8);
            yaw = recenter = 0;
            // The gamepad is cleared and E pressed; 0.45 s allows leaving the helm to finish
            // before the deck checks.
            InputSystem.QueueStateEvent(pad, new GamepadState());
            InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.E));
            yield return new WaitForSeconds(0.45f);
            yield return Frame("Deck", 8);
            // The deck yaw is kept so the sprint test later in this section starts from the same
            // facing.
            float deckYaw = yaw;
            Transform prop = fleet.DeckProp(Local);
            // At rest the prop must be more than 0.21 from the right wrist and point downward
            // (forward.y < −0.4).
            Verify(Vector3.Distance(prop.position, fleet.RightWrist(Local)) > 0.21f &&
                prop.forward.y < -0.4f, "resting accessory stays on belt and leaves hand free");
            InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.A, Key.LeftShift));
            // Aim at pirate 1: Course.Angle returns radians, converted to degrees for yaw, while A
            // with Shift strafes sideways.
            yaw = Course.Angle(race.Pirates[1].P - Me.P) * Mathf.Rad2Deg;
            InputSystem.QueueStateEvent(mouse, new MouseState().WithButton(MouseButton.Right));
            yield return new WaitForSeconds(0.32f);
            Verify(DeckFocus && view.fieldOfView < 40 && Me.DiveWait == 0,
                "right click focuses without diving");
            Vector3 wrist = fleet.RightWrist(Local);
            // The grip point lies 0.12 back along the prop's forward and 0.057 down along its up.
            // It must stay within 0.065 of the wrist during the strafe.
            Vector3 grip = prop.position - prop.forward * 0.12f - prop.up * 0.057f;
            Verify(Vector3.Distance(grip, wrist) < 0.065f &&
                Vector3.Distance(prop.position, wrist) < 0.17f,
                "grip stays in the palm during strafe");
            Verify(prop.gameObject.activeInHierarchy && prop.position.y > wrist.y &&
                Vector3.Dot(prop.forward, view.transform.forward) > 0.995f,
                "deck prop raised and facing view during strafe");
            // Focus must cut the sprint to a speed between 1 and 3.
            Verify(Me.Velocity.Length() > 1 && Me.Velocity.Length() < 3,
                "focus slows sprint to a walk");
            InputSystem.QueueStateEvent(keyboard, new KeyboardState());
            // Aim 5 degrees off the rival, presumably so the shot is not fired straight along the
            // line to pirate 1.
            yaw = Course.Angle(race.Pirates[1].P - Me.P) * Mathf.Rad2Deg - 5;
            yield return Frame("DeckFocus", 1);
            yield return Frame("DeckSide", 1, prop);
            InputSystem.QueueStateEvent(mouse, new MouseState()
                .WithButton(MouseButton.Right).WithButton(MouseButton.Left));
            yield return new WaitForSeconds(0.08f);
            // 0.08 s after left click, TagReaction must be negative (recoil), the shot in flight
            // and no shove cooldown started.
            Verify(Me.TagReaction < 0 && Me.TagFlight > 0 && Me.ClapWait == 0,
                "left click kicks back while focused");
            // GameObject.Find returns only active objects, so the musket is caught mid-flight.
            // Transform.Find also finds inactive children under feedback.
            GameObject musket = GameObject.Find("Musket shot");
            Transform iron = feedback.transform.Find("Cannonball");
            // Logged only when a lookup failed, to show flight and wait values at that moment.
            if (!musket || !iron)
                Debug.Log($"Regatta musket diagnostics: musket {(bool)musket}, " +
                    $"iron {(bool)iron}, flight {Me.TagFlight}, wait {Me.TagWait}");
            // The emission keyword marks the bright musket; the cannonball must be dark (largest
            // colour channel < 0.3) and have no trail renderer of its own.
            Verify(musket && iron && feedback.TagTrail(Local).enabled &&
                !iron.GetComponent<LineRenderer>() &&
                musket.GetComponent<MeshRenderer>().sharedMaterial.IsKeywordEnabled("_EMISSION") &&
                iron.GetComponent<MeshRenderer>().sharedMaterial.color.maxColorComponent < 0.3f,
                "bright musket trail stays separate from dark iron cannonball");
            InputSystem.QueueStateEvent(mouse, new MouseState());
            yield return Frame("TagKick", 1);
            yield return Frame("TagTrail", 1);
            // Waits at most 120 frames for the flight to end.
            for (int i = 0; i < 120 && Me.TagFlight > 0; i++) yield return null;
            Verify(Me.Tagged == 1 && !race.Pirates[1].Driving,
                "delayed tag knocks rival off wheel");
            yield return Frame("TagHit", 1);
            // The same musket reference found earlier must now be inactive while the trail stays
            // enabled.
            Verify(musket && !musket.activeSelf && feedback.TagTrail(Local).enabled,
                "musket path lingers through contact");
            yield return new WaitForSeconds(0.18f);
            yield return Frame("TagTumble", 1);
            // A fresh race with Driving forced off puts the player on deck to test F.
            StartRace();
            race.Time = 0;
            Me.Driving = false;
            yield return new WaitForSeconds(0.18f);
            InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.F));
            yield return new WaitForSeconds(0.32f);
            // Releasing focus must bring the field of view back above 60, and F must start the
            // shove cooldown.
            Verify(!DeckFocus && view.fieldOfView > 60 &&
                Me.ClapWait > 0, "release restores view and F shoves");
            yaw = deckYaw;
            // Sprinting right with Shift for 0.85 s must stop on the owner's deck with local X
            // above 2 and below Deck.Width(local.Y) − 0.46.
            InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.D, Key.LeftShift));
            yield return new WaitForSeconds(0.85f);
            System.Numerics.Vector2 local = Boat.Local(Me.P);
            Verify(Me.Deck == Owner && !Me.Driving && local.X > 2 &&
                local.X < Deck.Width(local.Y) - 0.46f,
                "keyboard sprint stops inside starboard rail");
            yield return Frame("Rail", 8);

            // Stations turn by stick and mouse and centre on request.
            InputSystem.QueueStateEvent(keyboard, new KeyboardState());
            // Velocity and height are zeroed and the position moved onto station 1 before E, so
            // boarding starts from a standstill at the station.
            Me.Velocity = default;
            Me.P = Boat.World(Deck.Station(1));
            Me.Height = 0;
            yield return new WaitForSeconds(0.12f);
            InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.E));
            yield return new WaitForSeconds(0.15f);
            Verify(Me.Station == 1, "board starboard station");
            yield return Frame("Station", 8);
            InputSystem.QueueStateEvent(keyboard, new KeyboardState());
            // A diagonal right stick is held 0.28 s, then released; the resulting stationAim is
            // stored to show it holds.
            InputSystem.QueueStateEvent(pad, new GamepadState {
                rightStick = new Vector2(0.85f, 0.52f) });
            yield return new WaitForSeconds(0.28f);
            InputSystem.QueueStateEvent(pad, new GamepadState());
            yield return new WaitForSeconds(0.08f);
            float turned = stationAim;
            Verify(stationLift > 0.12f && Me.Elevation > 0.12f, "stick raises station arc");
            // The avatar's yaw, measured against a quarter turn from Boat.Yaw and wrapped, must
            // also have moved more than 0.15.
            Verify(turned > 0.2f && Course.Wrap(Me.Yaw - Boat.Yaw - Mathf.PI / 2) > 0.15f,
                "stick turns station and avatar");
            yield return Frame("StationTurn", 8);
            yield return Frame("StationSide", 1,
                fleet.GetComponent<DeckArt>().StationPivot(Owner, 1));
            // After the later frames the angle must match the stored value within 0.001.
            Verify(Mathf.Abs(turned - stationAim) < 0.001f,
                "station holds released stick angle");
            InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.C));
            yield return new WaitForSeconds(0.08f);
            Verify(Mathf.Abs(stationAim) < 0.001f, "centre station");
            // A mouse delta that is negative on both axes must drive both lift and aim below
            // −0.05.
            InputSystem.QueueStateEvent(mouse, new MouseState {
                delta = new Vector2(-180f, -110f) });
            yield return new WaitForSeconds(0.08f);
            Verify(stationLift < -0.05f && stationAim < -0.05f, "mouse turns station");
            // The centring happens during the 0.08 s wait, so the check runs right after the
            // release state is queued.
            InputSystem.QueueStateEvent(pad, new GamepadState().WithButton(GamepadButton.RightStick));
            yield return new WaitForSeconds(0.08f);
            InputSystem.QueueStateEvent(pad, new GamepadState());
            Verify(Mathf.Abs(stationLift) < 0.001f && Mathf.Abs(stationAim) < 0.001f,
                "stick click centres station");
            InputSystem.QueueStateEvent(keyboard, new KeyboardState());
            InputSystem.QueueStateEvent(mouse, new MouseState().WithButton(MouseButton.Left));
            yield return new WaitForSeconds(0.35f);
            // A left click at the station must open exactly one leak on ship 1.
            Verify(race.Ships[1].LeakCount == 1 && race.Ships[1].Water > StickDeadZone,
                "leak on neighbouring hull");
            // hitUntil in the future and shotAt under 0.7 s old confirm hit feedback for the local
            // shot.
            Verify(hitUntil > Time.unscaledTime && Boat.FireWait > 0 &&
                Time.unscaledTime - shotAt < 0.7f, "local shot and confirmed hull hit feedback");
            yield return Frame("HullStrike", 1);
            // GameObject.Find only sees active objects, so both effects must be live after the
            // strike.
            Verify(GameObject.Find("Floating timber") && GameObject.Find("Leak jet"),
                "impact sheds timber and starts spray");

            // Repairs.
            InputSystem.QueueStateEvent(mouse, new MouseState());
            InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.E));
            yield return new WaitForSeconds(0.12f);
            InputSystem.QueueStateEvent(keyboard, new KeyboardState());
            // Leaks and water are set directly; the position and pitch 29 frame the leak view.
            Boat.Leaks = 34;
            Boat.Water = 0.5f;
            Me.P = Boat.World(new System.Numerics.Vector2(0, -3));
            pitch = 29;
            yield return Frame("Leak", 8);
            // From the repair spot a single V press must take Leaks from 34 to 32 and start
            // Repair.
            Me.P = Boat.World(new System.Numerics.Vector2(-2.3f, 1.65f));
            yield return new WaitForSeconds(StickDeadZone);
            InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.V));
            yield return new WaitForSeconds(0.12f);
            Verify(Boat.Leaks == 32 && Boat.Repair > 0, "patch one plank");

            // Gamepad focus, tag and shove.
            StartRace();
            race.Time = 0;
            InputSystem.QueueStateEvent(keyboard, new KeyboardState());
            yield return new WaitForSeconds(StickDeadZone);
            InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.E));
            yield return new WaitForSeconds(0.35f);
            InputSystem.QueueStateEvent(keyboard, new KeyboardState());
            // Same 5-degree offset from the rival as the mouse test, here with a gamepad.
            yaw = Course.Angle(race.Pirates[1].P - Me.P) * Mathf.Rad2Deg - 5;
            InputSystem.QueueStateEvent(pad, new GamepadState { leftTrigger = 1 });
            yield return new WaitForSeconds(0.34f);
            Verify(DeckFocus && Me.Focused && gamepad && view.fieldOfView < 40,
                "LT focuses on deck");
            // RT is pressed while LT is still held, so the tag is fired from focus.
            InputSystem.QueueStateEvent(pad, new GamepadState { leftTrigger = 1,
                rightTrigger = 1 });
            yield return new WaitForSeconds(0.12f);
            Verify(Me.TagFlight > 0 && Me.ClapWait == 0, "RT launches a tag");
            InputSystem.QueueStateEvent(pad, new GamepadState());
            // 1.08 s covers the flight and the end of any stun.
            yield return new WaitForSeconds(1.08f);
            Verify(Me.Tagged == 1 && Me.Stun <= 0, "RT tags a rival and recovers");
            StartRace();
            race.Time = 0;
            // Driving is forced off so L3 is tested on deck.
            Me.Driving = false;
            yield return new WaitForSeconds(0.14f);
            InputSystem.QueueStateEvent(pad, new GamepadState().WithButton(GamepadButton.LeftStick));
            yield return new WaitForSeconds(0.12f);
            // The shove must clear focus and hide the prop; the prop transform found earlier is
            // reused here.
            Verify(Me.Clap > 0 && !Me.Focused && !prop.gameObject.activeSelf,
                "L3 shove overrides tag pose");
            InputSystem.QueueStateEvent(pad, new GamepadState());
            // W alone for 0.35 s, then W with Space, so the jump starts from a moving pirate.
            yaw = 0;
            InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.W));
            yield return new WaitForSeconds(0.35f);
            InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.W, Key.Space));
            yield return new WaitForSeconds(0.24f);
            Verify(!Me.Grounded && Me.Height > 0, "keyboard jump");
            yield return Frame("Jump", 8);

            // A second crew member on the same boat.
            InputSystem.QueueStateEvent(keyboard, new KeyboardState());
            // Bit 4 makes pirate 4 human as well; its commands are written straight into
            // inputs[4].
            race.Humans |= 16;
            StartRace();
            race.Time = 0;
            Pirate mate = race.Pirates[4];
            // Command Yaw is given in radians straight from Course.Angle, unlike the camera yaw in
            // degrees.
            inputs[4].Yaw = Course.Angle(race.Pirates[1].P - mate.P);
            inputs[4].Keys = ActionKey.Focus;
            yield return new WaitForSeconds(0.32f);
            Transform mateProp = fleet.DeckProp(4);
            // The mate's prop must be active and level (|forward.y| < 0.05) while focusing.
            Verify(mate.Focused && mateProp.gameObject.activeInHierarchy &&
                Mathf.Abs(mateProp.forward.y) < 0.05f, "observer sees mate focus");
            // Keys is replaced with Tag alone; 0.5 s later the rival must still be driving, so the
            // mate's recoil precedes impact.
            inputs[4].Keys = ActionKey.Tag;
            yield return new WaitForSeconds(StickDeadZone);
            Verify(mate.TagReaction < 0 && mate.TagFlight > 0 && race.Pirates[1].Driving,
                "mate recoils before impact");
            yield return Frame("MateTag", 1);
            // Clearing the command stops the mate from firing again while the flight is awaited.
            inputs[4] = default;
            for (int i = 0; i < 120 && mate.TagFlight > 0; i++) yield return null;
            yield return Frame("MateHit", 1);
            yield return new WaitForSeconds(0.23f);
            yield return Frame("MateTumble", 1);
            Verify(mate.Tagged == 1 && race.Pirates[1].TagReaction > 0,
                "skipper observes rival tumble");
            StartRace();
            race.Time = 0;
            // Use puts the mate on station 1 while the skipper keeps the helm.
            inputs[4].Keys = ActionKey.Use;
            yield return new WaitForSeconds(0.15f);
            Verify(Me.Driving && race.Pirates[4].Station == 1,
                "mate on station alongside skipper");
            yield return Frame("Crew", 8);
            // The mate fires while the skipper accelerates, so both crew inputs are applied in the
            // same frames.
            inputs[4].Keys = ActionKey.Fire;
            InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.W));
            yield return new WaitForSeconds(0.35f);
            Verify(Boat.Speed > 0 && race.Ships[1].Leaks != 0, "simultaneous crew controls");
            // shotAt still negative shows the mate's shot never stamped the skipper's own shot
            // feedback.
            Verify(hitUntil <= Time.unscaledTime && shotAt < 0,
                "mate feedback does not kick the skipper camera");
            InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.E));
            yield return new WaitForSeconds(0.12f);
            InputSystem.QueueStateEvent(keyboard, new KeyboardState());
            Boat.Leaks = 2;
            // E leaves the helm first; two leaks are set and the player is placed at the repair
            // spot.
            Me.P = Boat.World(new System.Numerics.Vector2(-2.3f, 1.65f));
            yield return new WaitForSeconds(0.12f);
            InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.V));
            yield return new WaitForSeconds(0.6f);
            // V is held: at 0.6 s both leaks remain but PatchTicks is counting; after 1.65 s more
            // (2.25 s total) both must be gone.
            Verify(Boat.Leaks == 2 && Me.PatchTicks > 0, "crew repair in progress");
            yield return new WaitForSeconds(1.65f);
            Verify(Boat.Leaks == 0 && Me.PatchTicks == 0, "crew hold completes patch");
            InputSystem.QueueStateEvent(keyboard, new KeyboardState());
            yield return null;

            // Accessibility: repair toggle, captions and reduced motion.
            Boat.Leaks = 2;
            prefs.TogglePatch = true;
            prefs.Captions = prefs.Calm = true;
            // ApplyOptions is called after the prefs change and again after they are reset, so
            // each change takes effect.
            ApplyOptions();
            // With TogglePatch on, V is tapped for 0.15 s and released; 0.25 s later the repair
            // must still be latched and running.
            InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.V));
            yield return new WaitForSeconds(0.15f);
            InputSystem.QueueStateEvent(keyboard, new KeyboardState());
            yield return new WaitForSeconds(0.25f);
            Verify(latched && Me.PatchTicks > 0 && scenery.Calm,
                "accessible repair toggle and reduced motion");
            // A second tap must unlatch and stop the repair; its release is queued just after the
            // check.
            InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.V));
            yield return new WaitForSeconds(0.15f);
            Verify(!latched && Me.PatchTicks == 0, "second tap cancels repair");
            InputSystem.QueueStateEvent(keyboard, new KeyboardState());
            prefs.TogglePatch = prefs.Captions = prefs.Calm = false;
            ApplyOptions();
            // Both follow-on checks reuse the keyboard and gamepad, so they run before the devices
            // are removed.
            yield return DeckWorkCheck(keyboard, pad);
            yield return PowerCheck(keyboard, pad);
            // Devices, focus behaviour and the single-human mask are all restored, so the game is
            // left as it was before the checks.
            InputSystem.RemoveDevice(keyboard);
            InputSystem.RemoveDevice(mouse);
            InputSystem.RemoveDevice(pad);
            InputSystem.settings.backgroundBehavior = old;
            race.Humans = 1;
        }
    }
}
