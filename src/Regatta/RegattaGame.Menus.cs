/*
 * Draws every on-screen menu and the in-race display with IMGUI from one partial MonoBehaviour,
 * and drives controller rumble. OnGUI scales drawing into the safe area and creates its styles
 * when first needed. It then picks one page from a chain of flags (choosing, options, wardrobe,
 * help, paused, race state), and finally RevealPage lays a fading tint over any page that just
 * changed. The settings panel edits the prefs fields by reference on every pass. PulsePad compares
 * ship values with those it stored on its previous call, so it must be called once per frame with
 * that frame's delta.
 */
using System.Linq;
using UnityEngine.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;

namespace Regatta {
public sealed partial class RegattaGame : MonoBehaviour {
    /// <summary>
    /// The nested conditionals are tested left to right, so earlier flags win: help with powerGuide
    /// gives Powers even while paused, and in the lobby a non-null lan gives Lobby whatever journal
    /// holds.
    /// </summary>
    Page CurrentPage => choosing ? Page.Voyage : options ? Page.Settings : wardrobe ? Page.Outfit : help ? powerGuide ? Page.Powers : Page.Guide : paused ? Page.Pause : race.Done ? Page.Results : race.Lobby ? lan != null ? Page.Lobby : journal ? Page.Journal : lanMenu ? Page.Crew : Page.Title : Page.Sailing;
    void RevealPage() {
        // Only the Repaint pass is used, so the page-change check and the tint happen once per
        // frame rather than once per layout or input event.
        if (Event.current.type != EventType.Repaint) return;
        Page page = CurrentPage;
        if (lastPage != page) {
            // A revealAt of -1 cancels the fade: at any unscaled time t of 0 or more, opacity is 1
            // - (t + 1) / 0.3, which is negative. Entering Sailing once race.Time is past -2.9
            // therefore shows no tint.
            revealAt = page == Page.Sailing && race.Time > -2.9f ? -1f : Time.unscaledTime;
            lastPage = page;
        }
        // Opacity falls from 1 to 0 over 0.3 s and is squared into the alpha. At 0.15 s opacity is
        // 0.5, so alpha is 0.65 * 0.25 = 0.1625.
        float opacity = 1f - (Time.unscaledTime - revealAt) / 0.3f;
        if (opacity <= 0 || prefs.Calm) return;
        Color tint = Ink; tint.a = 0.65f * opacity * opacity;
        Backdrop(tint);
    }

    /// <summary>
    /// Two columns 424 units apart share an 816-wide area centred on the screen, with rows 57 units
    /// apart starting at y + 127. The local functions capture x, y and pad.
    /// </summary>
    void OptionsPanel() {
        float x = width / 2 - 408, y = height / 2 - 329;
        Stamp(chart, x - 34, y, 884, 658);
        Heading(x, y + 21, 816, 53, "Settings", 33, Gold);
        Text(x, y + 81, 392, 35, "SOUND & GRAPHICS", 16, Sea, TextAnchor.MiddleCenter, true);
        Text(x + 424, y + 81, 392, 35, "CONTROLS & ACCESSIBILITY", 16, Sea, TextAnchor.MiddleCenter, true);
        bool pad = Gamepad.current != null;
        // A slider for a 0–100 value in steps of 5, drawn as a label with the percent, a dark
        // track, a gold fill in proportion to the value and a handle.
        void Fader(int index, string name, ref int value, bool right) {
            float stackX = right ? x + 424 : x, stackY = y + 127 + index * 57;
            Text(stackX, stackY, 204, 23, $"{name}    {value * 25}%", 15, Mist, TextAnchor.MiddleLeft);
            Rect bar = new Rect(stackX + 216, stackY + 3, 176, 23);
            GUI.DrawTexture(new Rect(bar.x, bar.y + 8, bar.width, 7), Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0, Ink, 0, 1);
            GUI.DrawTexture(new Rect(bar.x, bar.y + 8, bar.width * value / 4, 7), Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0, Gold, 0, 1);
            GUI.DrawTexture(new Rect(bar.x + bar.width * value / 4 - 6, bar.y, 12, bar.height), Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0, Paper, 0, 6);
            // The value is a level from 0 to 4, shown as a percent. A click maps its position to
            // the nearest level: 88 units into the 176-wide bar gives round(2) = 2, shown as 50%.
            if (bar.Contains(Event.current.mousePosition) && Event.current.type == EventType.MouseDown) value = Mathf.Clamp(Mathf.RoundToInt((Event.current.mousePosition.x - bar.x) / bar.width * 4), 0, 4);
            // Scrolling up (negative delta.y) adds a level and scrolling down takes one, clamped to
            // 0–4. This only happens with no gamepad connected.
            if (!pad && bar.Contains(Event.current.mousePosition) & Event.current.type == EventType.ScrollWheel) value = Mathf.Clamp(value + (Event.current.delta.y < 0 ? 1 : -1), 0, 4);
            // A drag moves the value only while this fader's name is the focused control name.
            if (!pad && Event.current.type == EventType.MouseDrag && GUI.GetNameOfFocusedControl() == name) value = Mathf.Clamp(Mathf.RoundToInt((Event.current.mousePosition.x - bar.x) / bar.width * 4), 0, 4);
            if (!pad && bar.Contains(Event.current.mousePosition) && Event.current.type == EventType.MouseDown) { GUI.FocusControl(name); GUI.changed = true; }
        }
        // A 30-unit square that flips the bool when clicked and shows a tick while it is on.
        void Toggle(int index, string name, ref bool on, bool right) {
            float stackX = right ? x + 424 : x, stackY = y + 127 + index * 57;
            Rect box = new Rect(stackX, stackY + 7, 30, 30);
            GUI.DrawTexture(box, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0, on ? Sea : Ink, 0, 6);
            if (on) Text(box.x + 6, stackY + 12, 22, 20, "✓", 15, Ink, TextAnchor.MiddleCenter, true);
            Text(stackX + 44, stackY, 360, 44, name, 15, Paper, TextAnchor.MiddleLeft);
            if (box.Contains(Event.current.mousePosition) && Event.current.type == EventType.MouseDown) on = !on;
        }
        // Clicking the value text steps through count choices and wraps. With count 3, a value of
        // 2 becomes 0. It always sits in the left column.
        void Pick(int index, string name, ref int value, int count, string shown) {
            float stackX = x, stackY = y + 127 + index * 57;
            Text(stackX, stackY, 216, 44, name, 15, Paper, TextAnchor.MiddleLeft);
            Rect word = new Rect(stackX + 248, stackY + 8, 152, 30);
            Text(word.x, word.y, word.width, word.height, shown, 15, Gold, TextAnchor.MiddleCenter, true);
            if (word.Contains(Event.current.mousePosition) && Event.current.type == EventType.MouseDown) value = (value + 1) % count;
        }
        // The left column holds rows 0–6 and the right column rows 0–5, using the same row
        // spacing.
        Fader(0, "Master", ref prefs.Master, false);
        Fader(1, "Music", ref prefs.Music, false);
        Fader(2, "Effects", ref prefs.Effects, false);
        Fader(3, "Crew voices", ref prefs.Voices, false);
        Toggle(4, "Sound captions", ref prefs.Captions, false);
        // The shown text is read before Pick runs, so a click changes the value but the old name
        // is drawn until the next pass.
        Pick(5, "Anti-aliasing", ref prefs.Edges, edgeNames.Length, edgeNames[prefs.Edges]);
        Pick(6, "Render scale", ref prefs.Resolution, scales.Length, scales[prefs.Resolution] + "%");
        Fader(0, "Look speed", ref prefs.Sensitivity, true);
        Fader(1, "Vibration", ref prefs.Rumble, true);
        Toggle(2, "Invert vertical look", ref prefs.Invert, true);
        Toggle(3, "Reduce motion & flashes", ref prefs.Calm, true);
        Toggle(4, "High contrast text", ref prefs.Contrast, true);
        Toggle(5, "Toggle crew repairs", ref prefs.TogglePatch, true);
        float note = y + 483;
        float noteX = x + 428;
        // && binds tighter than ||. The repairs hint shows when the gamepad selection index is 12,
        // or with no pad when the mouse is over the band near the right column's repairs row (y +
        // 424 to y + 470).
        string hint = pad && optionIndex == 12 || !pad && new Rect(x + 424, y + 424, 392, 46).Contains(Event.current.mousePosition) ? "Tap once to repair. Move or tap again\nto cancel." : "Higher render scales sharpen the scene\nand require more GPU power.";
        Text(noteX, note, 388, 47, hint, 15, Mist, TextAnchor.MiddleLeft, false);
        if (pad) Text(x, y + 537, 816, 32, "D-pad up/down   Select      Left/right   Adjust      A   Toggle      B   Save & close", 16, Sea, TextAnchor.MiddleCenter, true);
        // Called on every OnGUI pass after the controls, whether or not a value changed. Saving
        // happens only through Done.
        ApplyOptions();
        if (Button(x + 224, y + 576, 368, "Done", true)) SaveOptions();
    }
    void StopRumble() {
        // The motors are zeroed only if the remembered pad is still added to the input system. The
        // pad is forgotten and both levels reset either way.
        if (buzzing != null && buzzing.added) buzzing.SetMotorSpeeds(0, 0);
        buzzing = null;
        low = high = 0;
    }
    /// <summary>
    /// Stops rumble when the component is disabled or the app loses focus, so the motors do not
    /// keep running.
    /// </summary>
    void OnDisable() { StopRumble(); }
    void OnApplicationFocus(bool focus) { if (!focus) StopRumble(); }
    /// <summary>
    /// Low and high are motor levels that decay each call, by 3 per second and 5 per second. Rises
    /// in the ship's values since the last call push them back up.
    /// </summary>
    void PulsePad(float dt) {
        Gamepad pad = Gamepad.current;
        bool active = !Menu && gamepad && pad != null && Application.isFocused && prefs.Rumble > 0 && Boat.Finish <= 0f && !checking;
        // Pulses only when the round and the latched pad match the previous call. Otherwise rumble
        // stops and the pad is latched, so the first call after a new round or a pad change only
        // records baselines.
        if (active && rumbleRound == race.Round && pad == buzzing) {
            low = Mathf.MoveTowards(low, 0, dt * 3);
            high = Mathf.MoveTowards(high, 0, dt * 5);
            // A jump in Impact of more than 0.05, or any rise in Splash, sets a strong hit (0.9
            // low, 0.55 high), replacing the decayed levels.
            if (Boat.Impact > impactBefore + 0.05f || Me.Splash > splashBefore) { low = 0.9f; high = 0.55f; }
            // Max keeps a stronger ongoing hit from being lowered while stationShot is set.
            if (stationShot) { low = Mathf.Max(low, 0.76f); high = Mathf.Max(high, 0.38f); }
            // Later lines override earlier ones. A hit and a gate in the same call end with high
            // at 0.6 rather than 0.55.
            if (Boat.Gate > rumbleGate) high = 0.6f;
            if (Boat.Boost > boostBefore) low = 0.65f;
            pad.SetMotorSpeeds(low * prefs.Rumble / 4f, high * prefs.Rumble / 4f);
        } else { StopRumble(); if (active) buzzing = pad; }
        // Baselines are stored on every call, active or not, so the next comparison only sees
        // changes made after this one.
        impactBefore = Boat.Impact; boostBefore = Boat.Boost; splashBefore = Me.Splash;
        rumbleRound = race.Round; rumbleGate = Boat.Gate;
    }
    /// <summary>
    /// Empty when captions are off, which makes the HUD skip the caption plaque.
    /// </summary>
    string LiveCaption => prefs.Captions ? feedback.Caption : "";
    void OnGUI() {
        if (checking) hudDraws++;
        if (chart == null) MakeChart();
        float unit = UnitScale;
        // A scale near zero would make width and height blow up on division, so nothing is drawn.
        if (unit < 0.01f) return;
        Rect safe = SafeRect;
        // The safe rect's y counts from the bottom while GUI counts from the top, hence
        // Screen.height - safe.yMax. Everything after this is drawn in scaled units.
        GUI.matrix = Matrix4x4.TRS(new Vector3(safe.x, Screen.height - safe.yMax, 0), Quaternion.identity, new Vector3(unit, unit, 1));
        // Layout uses virtual units. A 1920-wide safe area at unit 1.5 gives width 1280.
        width = safe.width / unit;
        height = safe.height / unit;
        // GUI.skin is only reachable inside OnGUI, so both styles are built here on the first
        // pass.
        if (label == null)
            label = new GUIStyle(GUI.skin.label) { padding = new RectOffset(), clipping = TextClipping.Clip };
        if (edit == null)
            edit = new GUIStyle(GUI.skin.textField) { fontSize = 20, alignment = TextAnchor.MiddleCenter };
        addressFocused = false;
        // The practice range replaces every menu and skips the reveal tint.
        if (race.Practice != null) {
            RangeHud();
            if (TouchMode && !paused) DrawTouch();
            return;
        }
        if (Returning) { ReconnectPanel(); return; }
        // Leaving help clears powerGuide, so help reopens on the controls page.
        if (!help) powerGuide = false;
        // The dimming is lighter (alpha 0.18) on results than on the other overlays (0.43).
        if (!choosing && (options || help || paused || race.Done || race.Lobby && lan != null))
            Backdrop(new Color(0.01f, 0.06f, 0.12f, race.Done ? 0.18f : 0.43f));
        // The order of this chain decides the page when several flags are set. For example, help
        // opened from pause draws Instructions because help is tested before paused.
        if (choosing) ModePicker();
        else if (options) OptionsPanel();
        else if (wardrobe) OutfitPanel();
        else if (race.Lobby && lan == null && !help) Title();
        else if (help) Instructions();
        else if (race.Lobby || race.Done) Roster();
        else if (paused) PausePanel();
        else {
            HUD();
            if (TouchMode) DrawTouch();
            string line = LiveCaption;
            if (!string.IsNullOrEmpty(line)) {
                Stamp(plaque, width / 2 - 181, height - 158, 362, 36);
                Text(width / 2 - 175, height - 158, 350, 36, line, 16, Paper, TextAnchor.MiddleCenter, true);
            }
        }
        // Drawn last so the fading tint covers whichever page was drawn.
        RevealPage();
    }
    static void Backdrop(Color color) {
        // Switching to the identity matrix makes the fill cover the whole physical screen,
        // including outside the safe area. The scaled matrix is then restored.
        var old = GUI.matrix; GUI.matrix = Matrix4x4.identity;
        GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0, color, 0, 0);
        GUI.matrix = old;
    }
    /// <summary>
    /// A filled rectangle with rounded corners of radius r, made from the white texture tinted with
    /// color.
    /// </summary>
    static void Box(float x, float y, float w, float h, Color color, float r = 12) =>
        GUI.DrawTexture(new Rect(x, y, w, h), Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0, color, 0, r);
    /// <summary>
    /// Reuses one shared label style, setting size, weight and alignment before every draw.
    /// </summary>
    void Text(float x, float y, float w, float h, string value, int size, Color color, TextAnchor align = TextAnchor.MiddleLeft, bool bold = true) {
        label.fontSize = size;
        label.fontStyle = bold ? FontStyle.Bold : FontStyle.Normal;
        label.alignment = align;
        // High contrast draws an Ink copy offset by one unit as a shadow and turns Mist or Paper
        // text white. Ink text gets no shadow.
        if (prefs.Contrast && color != Ink) {
            label.normal.textColor = Ink;
            GUI.Label(new Rect(x + 1, y + 1, w, h), value, label);
            if (color == Mist || color == Paper) color = Color.white;
        }
        label.normal.textColor = color; GUI.Label(new Rect(x, y, w, h), value, label);
    }
    bool Button(float x, float y, float w, string value, bool primary = false) {
        Rect r = new Rect(x, y, w, 46);
        // On mobile, hover needs at least one active touch, so a stale pointer position does not
        // leave a button highlighted.
        bool hover = r.Contains(Event.current.mousePosition) && (!Application.isMobilePlatform || UnityEngine.InputSystem.EnhancedTouch.Touch.activeTouches.Count > 0);
        Stamp(hover || primary ? brass : secondary, x, y, w, 46);
        if (hover && primary) Box(x + w * .17f, y + 35, w * .66f, 2, Bronze, 1);
        Text(x, y, w, 46, value, 18, hover || primary ? Ink : Paper, TextAnchor.MiddleCenter, true);
        // An invisible GUI.Button over the drawn art does the click handling. All buttons are 46
        // units tall.
        return GUI.Button(r, GUIContent.none, GUIStyle.none);
    }
    void Title() {
        // The playtest panel and the multiplayer panel each replace the whole title page.
        if (testingPanel) { AlphaPanel(); return; }
        if (lanMenu) {
            ConnectionPanel(width / 2 - 420, height / 2 - 256);
            return;
        }
        if (Button(width - 276, 22, 250, "Playtest log"))
            testingPanel = true;
        if (Button(width - 276, 119, 250, "Shooting range"))
            OpenRange();
        Stamp(plaque, width - 276, 71, 250, 33);
        Text(width - 276, 71, 250, 33, buildLabel, 15, Paper, TextAnchor.MiddleCenter, true);
        float x = 52, y = height / 2 - 267;
        Stamp(portrait, x, y, 422, 534);
        x += 31;
        Stamp(crest, x + 55, y - 14, 250, 36);
        Stamp(doubloon, x + 133, y - 43, 94, 94);
        Stamp(wheel, x + 147, y - 29, 66, 66);
        Text(x, y + 48, 360, 28, "T H E   I S L A N D   C U P", 15, Mist, TextAnchor.MiddleCenter, true);
        // The bronze heading is drawn 3 units lower first, then the gold one over it, giving a
        // drop shadow.
        Heading(x, y + 72, 360, 88, "PIRATE", 76, Bronze);
        Heading(x, y + 69, 360, 88, "PIRATE", 76, Gold);
        Heading(x, y + 148, 360, 58, "BATTLE RACE", 43, Paper);
        TrackPicker(x, y + 210, 360);
        if (Button(x, y + 266, 360, gamepad ? "A    Solo play" : "Solo play", true))
            choosing = true;
        if (Button(x, y + 324, 360, "Multiplayer"))
            lanMenu = true;
        Stamp(cutter, x + 23, y + 271, 36, 36);
        Stamp(flotilla, x + 18, y + 329, 52, 35);
        if (Button(x, y + 382, 174, "Outfitter"))
            wardrobe = true;
        if (Button(x + 186, y + 382, 174, "How to play"))
            help = true;
        if (Button(x, y + 454, 174, SettingsLabel))
            OpenOptions();
        // Touch mode swaps Quit for a Touch guide button, which opens the same help page.
        if (TouchMode) {
            if (Button(x + 186, y + 454, 174, "Touch guide")) help = true;
        } else if (Button(x + 186, y + 454, 174, "Quit"))
            Application.Quit();
        // Any error message is shown in coral below the portrait.
        if (!string.IsNullOrEmpty(error)) {
            Stamp(plaque, x - 15, y + 538, 390, 48);
            Text(x - 10, y + 538, 380, 48, error, 14, Coral, TextAnchor.MiddleCenter, true);
        }
    }
    void Instructions() {
        if (powerGuide) { PowerGuide(); return; }
        float x = width / 2 - 420, y = height / 2 - 301;
        // Rows are 32 units apart from y + 109, so nine rows end at y + 397, just above the
        // repairs box at y + 408.
        void Row(int i, string key, string action) {
            float yy = y + 109 + 32 * i;
            Text(x, yy, 206, 32, key, 17, Gold, TextAnchor.MiddleLeft, true);
            Text(x + 211, yy, 565, 32, action, 18, Paper, TextAnchor.MiddleLeft, false);
        }
        Stamp(chart, x, y, 840, 602);
        x += 32;
        Heading(x, y + 17, 770, 50, "How to play", 32, Gold, TextAnchor.MiddleLeft);
        Text(x, y + 68, 770, 30, "Race through ten gold gates in order. Skippers and mates can swap jobs.", 19, Sea, TextAnchor.MiddleLeft);
        if (TouchMode) {
            Row(0, "Left wheel", "Drag forward to sail, back to brake, sideways to turn.");
            Row(1, "Swipe", "Drag empty space to look around. Tap Centre to reset.");
            Row(2, "On deck", "Move with the wheel. Push to the edge to sprint.");
            Row(3, "Helm or Cannon", "Tap the station button nearby. Tap Leave to step away.");
            Row(4, "Aim and Fire", "Tap Aim to toggle focus. Swipe to aim, then tap Fire.");
            Row(5, "Jump and Dive", "Jump between ships, dive or shove a rival.");
            Row(6, "Recall", "Return to your ship. Reset returns to the last gate.");
            Row(7, "Use and Drop", "Use your pickup or drop it to make room.");
            Row(8, "Rescue", "Tap Rescue when a crewmate falls overboard.");
            Box(x, y + 408, 776, 97, Slate);
            Text(x + 18, y + 421, 740, 30, "REPAIRS", 19, Gold, TextAnchor.MiddleLeft, true);
            // The repairs wording follows the TogglePatch setting, matching the tap-or-hold
            // behaviour the settings hint describes.
            Text(x + 18, y + 454, 740, 30, prefs.TogglePatch ? "Tap Repair near damage. Tap again to cancel." : "Tap Repair when solo. With a mate, hold Repair. Tap Bail to remove water.", 17, Paper, TextAnchor.MiddleLeft, true);
        } else {
            Row(0, "WASD  /  Left stick", "Walk on deck or steer, accelerate and reverse at the helm.");
            Row(1, "Mouse  /  Right stick", "Look around. Aim with RMB or LT. C or R3 centres.");
            Row(2, "Shift  /  LB", "Sprint on deck or brace during a warning.");
            Row(3, "E  /  Y", "Take or leave the helm, use a cannon or loot a chest.");
            Row(4, "Left click  /  RT", "Tag on deck or land, or fire at a cannon station.");
            Row(5, "Space  /  A", "Jump between ships. Shove rivals with F or L3.");
            Row(6, "Ctrl  /  B", "Dive or extend a jump. Taunt with T or D-pad right.");
            Row(7, "R  /  X", "Return to your ship or reset to the last gate while steering.");
            Row(8, "Q  /  RB", "Use item. G or D-pad down discards it.");
            Box(x, y + 408, 776, 97, Slate);
            Text(x + 18, y + 416, 740, 28, prefs.TogglePatch ? "REPAIRS    /    V or D-pad left to start. Tap again to cancel." : "REPAIRS    /    V or D-pad left. Hold for 2s with a crewmate.", 18, Gold, TextAnchor.MiddleLeft, true);
            Text(x + 18, y + 445, 740, 22, "Patch leaks at the rail. Mend torn sails by the mast. Bail on deck with B or D-pad up.", 17, Paper, TextAnchor.MiddleLeft, false);
            Text(x + 18, y + 468, 740, 22, "Press R or X aboard your ship to rescue an overboard crewmate.", 17, Paper, TextAnchor.MiddleLeft, false);
        }
        if (Button(x, y + 528, 374, "Back", true)) help = false;
        if (Button(x + 386, y + 528, 390, "Item guide")) powerGuide = true;
    }
    void PausePanel() {
        float x = width / 2 - 372, y = height / 2 - 220;
        Stamp(chart, x, y, 744, 440);
        // Both the course picture and its name are indexed by race.Track.
        GUI.DrawTexture(new Rect(x + 28, y + 30, 342, 380), coursePrints[race.Track]);
        Heading(x + 32, y + 304, 334, 40, Tracks.Names[race.Track], 26, Paper);
        Party party = race.Party;
        string mode = ModeNames[(int)party.Mode];
        if (party.Mode == Mode.GrandPrix) mode += $"   /   Heat {party.Heat} of {party.Heats}";
        Text(x + 32, y + 351, 334, 30, mode, 17, Sea, TextAnchor.MiddleCenter, true);
        float rx = x + 398; Stamp(wheel, rx + 131, y - 20, 56, 56);
        Heading(rx, y + 44, 318, 48, lan == null ? "Paused" : "Race still live", 32, Gold);
        // With Restart shown, the column starts 29 units higher. Five buttons then span y + 110 to
        // y + 404, and four span y + 139 to y + 371, so the column stays centred near y + 256.
        rx = x + 398; bool showRetry = CanRetry; float ry = y + (showRetry ? 110 : 139);
        if (Button(rx, ry, 318, gamepad ? "A    Resume" : "Resume", true)) paused = false;
        if (showRetry) { ry += 62; if (Button(rx, ry, 318, gamepad ? "X    Restart" : "Restart   (R)")) StartRace(); }
        if (Button(rx, ry + 62, 318, "How to play")) help = true;
        if (Button(rx, ry + 124, 318, SettingsLabel)) OpenOptions();
        if (Button(rx, ry + 186, 318, "Leave race")) Home(null);
    }

    /// <summary>
    /// A non-empty network name is used when lan exists. Otherwise seats 0–3 read from Names and
    /// higher seats from Mates, so seat 5 gives Mates[1].
    /// </summary>
    string PirateName(int seat) => lan == null || string.IsNullOrEmpty(lan.Name(seat)) ? seat < 4 ? Names[seat] : Mates[seat - 4] : lan.Name(seat);
    void HUD() {
        Ship ship = Boat;
        int rank = race.Rank(Owner), gate = ship.Gate;

        Stamp(pennant, 49, 28, 180, 52);
        Stamp(doubloon, 18, 19, 70, 70);
        // Any rank other than 1, 2 or 3 is shown as "4th".
        string place = rank == 1 ? "1st" : rank == 2 ? "2nd" : rank == 3 ? "3rd" : "4th";
        Heading(22, 18, 62, 70, Trial ? "TT" : place, 22, Gold);
        if (race.Arena) {
            string value = race.Battle ? $"{ship.BattleScore} pts" : race.Party.Mode == Mode.Treasure ? $"{ship.Delivered} gold" : $"{race.AliveCount} afloat";
            Text(98, 37, 110, 32, value, 18, Paper);
        } else {
            Text(98, 34, 110, 23, $"Gate  {gate} / {race.Gates.Length}", 17, Paper);
            for (int i = 0; i < race.Gates.Length; i++)
                Box(99 + 10 * i, 61, 7, 6, i < gate ? Gold : i == gate ? Sea : new Color(.32f, .46f, .48f), 1);
        }
        // Rounding up keeps the display from reaching zero early: 89.2 s remaining shows as 90, or
        // "1:30".
        int seconds = Mathf.CeilToInt(race.Remaining);
        Stamp(plaque, width - 166, HitSlop, 144, 46);
        Stamp(hourglass, width - 155, 32, 28, 29);
        // Time trials show elapsed time to two decimals, with a coral warning once 30 s or fewer
        // remain. Other modes show remaining time as m:ss, turning coral at 30 s.
        if (Trial && race.Time >= 0) {
            Heading(width - 130, 23, 102, 45, $"{Mathf.Max(0, race.Time):F2} s", 21, Paper);
            if (seconds <= 30) Text(width - 156, 71, 146, 28, $"{seconds}s left", 18, Coral, TextAnchor.MiddleCenter, true);
        } else Heading(width - 130, 23, 102, 45, $"{seconds / 60}:{seconds % 60:00}", 24, seconds <= 30 ? Coral : Paper);
        if (moreInfo) {
            Stamp(plaque, HitSlop, 96, 218, 36);
            Text(32, 96, 202, 36, PirateName(Local) + (Local < 4 ? "   /   Skipper" : "   /   Mate"), 16, Paper, TextAnchor.MiddleCenter, true);
        }
        // A finished or eliminated ship gets only the spectator panel or a banner, and the rest of
        // the HUD is skipped.
        if (ship.Finish > 0 || ship.Out) {
            if (Spectating) {
                Ship watching = race.Ships[watched];
                string view = spectatorCamera == 0 ? "Chase" : spectatorCamera == 1 ? "Broadside" : "Aerial";
                // The score line follows the mode: points in battles, delivered gold in Treasure,
                // ships afloat in other arenas, and gates otherwise.
                string score = race.Battle ? $"{watching.BattleScore} pts" : race.Arena ? race.Party.Mode == Mode.Treasure ? $"{watching.Delivered} gold" : $"{race.AliveCount} afloat" : $"{watching.Gate}/{race.Gates.Length} gates";
                Stamp(plaque, width / 2 - 260, height - 108, 520, 87);
                Heading(width / 2 - 250, height - 105, 500, 29, $"<   {Names[watched]}    /    #{race.Rank(watched)}   >", 21, Gold, TextAnchor.MiddleCenter);
                Text(width / 2 - 250, height - 74, 500, 23, $"{score}     •     {watching.Health}% hull     •     {view}", 16, Sea, TextAnchor.MiddleCenter, true);
                Text(width / 2 - 250, height - 50, 500, 23, (ship.Out ? "Eliminated" : $"Finished in {ship.Finish:F2} s") + (TouchMode ? "    /    Prev or Next    /    Camera to change view" : "    /    Arrows or D-pad    /    C or R3 for camera"), 14, Paper, TextAnchor.MiddleCenter, true);
            } else if (ship.Out) Banner("ELIMINATED");
            else Banner($"FINISHED    /    {ship.Finish:F2} s");
            return;
        }
        PowerPanel();
        if (race.Heist) HeistMap();
        int hookTarget = race.HookTarget(Local);
        // The grapple prompt is hidden in touch mode and while deck focus is on. It offers Cut
        // rope when the two ships are already linked.
        if (hookTarget >= 0 && !TouchMode && !DeckFocus) {
            string hook = gamepad ? "View + D-pad right" : "H";
            string action = race.Linked(Owner, hookTarget) ? "Cut rope" : "Grapple";
            Text(width / 2 - 160, height - 132, 320, 32, $"{hook}    {action}    {Names[hookTarget]}", 17, Paper, TextAnchor.MiddleCenter, true);
        }
        // Ticks are turned into seconds at 1/60 each, so 90 ticks shows as "1.5s".
        if (Me.Grounded && race.Ships[Me.Deck].Pilot == Local) Banner($"Captured helm    {race.Ships[Me.Deck].PilotTicks * (1f / 60f):F1}s");
        // The helm countdown shows only when the player is neither stunned nor in the water. In
        // every other case ModeGuide is drawn.
        if (Me.HelmDelay > 0 && Me.Stun <= 0 && Me.Splash <= 0) {
            Box(width / 2 - 94, 20, 188, 30, Ink, 8);
            Text(width / 2 - 94, 20, 188, 30, $"Helm ready in {Me.HelmDelay * (1f / 60f):F1}s", 15, Paper, TextAnchor.MiddleCenter, true);
        } else ModeGuide();
        bool safe = false;
        // Banners go by priority: countdown, sunk, overboard, climbing, then stun. Time -2.3 shows
        // "3", and "GO!" stays until 0.7 s.
        if (race.Time < 0.7f) Banner(race.Time < 0 ? Mathf.CeilToInt(-race.Time).ToString() : "GO!");
        else if (ship.Sunk > 0) Banner($"SUNK    /    {Mathf.CeilToInt(ship.Sunk)}");
        else if (Me.Splash > 0) Banner(race.Heist ? "Chest dropped   /   Drowning" : race.Paired(Owner) ? $"Crew rescue   {Mathf.CeilToInt(Me.Splash)}s" : "OVERBOARD!");
        else if (Me.Mantle > 0) Banner("Climbing aboard");
        else if (Me.Stun > 0) { if (Me.TagReaction == 0 && ship.Sharks <= 0) Banner("Knocked back!"); }
        else {
            // Safe is set only when no banner state applies. Marker, broadside and tag overlays
            // are drawn only then, and markerCount is reset before markers are added.
            safe = true;
            markerCount = 0;
            if (Me.Station >= 0) BroadsideHud();
            if ((Me.Station < 0 && !DeckFocus) || moreInfo) CourseMarkers();
            if (race.CanFocus(Local)) TagHud();
        }
        if (ship.Sunk > 0) return;
        // The water panel shows whenever there is water, a leak, a repair or extra info. It sits
        // higher in touch mode to clear the touch controls.
        if (ship.Water > 0 || ship.Leaks != 0 || ship.Repair > 0 || moreInfo)
            WaterPanel(TouchMode ? height - 368 : height - 89);
        if (TouchMode) return;
        ActionPanel();
        // The prompt is raised when extra info is showing, and is hidden while diving.
        if (safe && Me.Dive <= 0 && (!DeckFocus || race.CanRescue(Local))) Prompt(height - (moreInfo ? 128 : 81));
    }
    void WaterPanel(float y) {
        int leaks = Boat.LeakCount;
        Color gold = Gold;
        // Coral above 70% water, gold while any leak is open, sea blue otherwise.
        Color tone = Boat.Water > .7f ? Coral : leaks > 0 ? gold : Sea;
        Stamp(pennant, 22, y, 234, 64);
        string kind = Boat.Repair > 0 ? "Patched" : leaks == 1 ? "1 leak" : leaks > 1 ? $"{leaks} leaks" : Boat.Water > 0 ? "Draining" : "Dry";
        // The percent shown is damage, 100 - Health.
        Text(38, y + 9, 145, 27, $"{kind}   {100 - Boat.Health}%", 17, tone, TextAnchor.MiddleLeft, true);
        Box(38, y + 41, 143, 7, Slate, 1);
        // The fill is at least 3 units wide, so a little water is still visible.
        if (Boat.Water > 0) Box(38, y + 41, Mathf.Max(3, 143 * Boat.Water), 7, tone, 1);
        for (int i = 0; i < 6; i++) {
            // Six leak lights form two columns of three, each row 14 units higher. Index 4 sits at
            // x 206, 14 units above the bar.
            float ox = i < 3 ? 191 : 206, oy = y + 41 - 14 * (i % 3);
            Box(ox, oy, 12, 10, Boat.Leaking(i) ? Coral : new Color(.29f, .45f, .47f), 2);
        }
    }
}
}
