/*
 * Provides the alpha-test layer of the race loop. SetupAlpha runs once and reads the command line,
 * player prefs and an optional relay.txt. TrackAlpha runs each frame to sample frame times and
 * drive the sailing lesson. LogResult runs once per finished round to write the round report and
 * update the saved profile. StationEvents finds shots, hits and misses by comparing current values
 * with those it stored on its previous call, and the cannon overlays read its timers. FollowBoom
 * shortens the camera boom at once whenever ClearLength finds a padded box in the way, and
 * lengthens it again slowly.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

namespace Regatta
{
    public sealed partial class RegattaGame : MonoBehaviour
    {
        /// <summary>
        /// Player-prefs keys. The report defaults to off (0) and the sailing tips default to on
        /// (1).
        /// </summary>
        const string ReportPref = "alpha.localReport";
        const string LessonPref = "alpha.sailing";
        bool testingPanel, reports, automated, lessonEnabled;
        string buildLabel, reportNotice;
        PlaytestLog report;
        /// <summary>
        /// Per-round frame samples. TrackAlpha resets them when sampleRound changes and adds to
        /// them each focused frame, and SaveRoundReport reads them.
        /// </summary>
        int frames, slowFrames;
        /// <summary>
        /// Counts only error-level log messages that arrive while reports are on, because the
        /// short-circuit in NoteFault skips the increment otherwise.
        /// </summary>
        int faults;
        float seconds;
        /// <summary>
        /// A -raceCheck run returns before the lesson, report, log hook and relay are set up, so
        /// report stays null and lessonEnabled stays false; ReportIO also returns early in that
        /// mode, so the null report is never touched.
        /// </summary>
        void SetupAlpha()
        {
            automated = Array.IndexOf(Environment.GetCommandLineArgs(), "-raceCheck") >= 0;
            // Outside the editor the label carries the first eight characters of the build GUID.
            buildLabel = "Alpha " + Application.version + "  /  " +
                (Application.isEditor ? "Editor" : Application.buildGUID.Substring(0, 8));
            Debug.Log(buildLabel);
            if (automated) return;
            lessonEnabled = PlayerPrefs.GetInt(LessonPref, 1) == 1;
            report = new PlaytestLog(Application.persistentDataPath);
            // EnableReports needs both report and buildLabel, so it must come after both are
            // assigned.
            if (PlayerPrefs.GetInt(ReportPref, 0) == 1) EnableReports(true);
            Application.logMessageReceived += NoteFault;
            // On iPhone a fixed relay is used and online play is turned on, so relay.txt is never
            // read there.
            if (Application.platform == RuntimePlatform.IPhonePlayer)
            {
                relayAddress = "wss://race-relay-staging.example";
                online = true;
                return;
            }
            try
            {
                // relay.txt is looked for in the parent of the data folder. A missing file leaves
                // online false and sets no error.
                var folder = Path.GetDirectoryName(Application.dataPath);
                var file = Path.Combine(folder, "relay.txt");
                if (!File.Exists(file)) return;
                var configured = File.ReadAllText(file).Trim();
                // A rejected endpoint or any read exception only sets error; relayAddress and
                // online stay unchanged.
                if (RelaySession.ValidEndpoint(configured, false))
                {
                    relayAddress = configured;
                    online = true;
                }
                else
                    error = "Invalid relay.txt. LAN play is available.";
            }
            catch (Exception)
            {
                error = "Could not read relay.txt. LAN play is available.";
            }
        }
        /// <summary>
        /// Every report file action goes through here. The first exception turns reporting off and
        /// shows a notice, but the prefs are not written at that point.
        /// </summary>
        void ReportIO(Action action)
        {
            if (automated) return;
            try { action(); }
            catch (Exception)
            {
                reports = false;
                reportNotice = "Local report unavailable. Check disk access.";
            }
        }
        void EnableReports(bool enabled)
        {
            reports = enabled;
            reportNotice = null;
            ReportIO(() => { if (enabled) report.Begin(buildLabel); else report.End(); });
            PlayerPrefs.SetInt(ReportPref, reports ? 1 : 0);
            PlayerPrefs.Save();
        }
        /// <summary>
        /// &amp;&amp; binds tighter than ||, so the test passes only when reports are on, the type
        /// is Exception, Error or Assert, and faults was 0 to 4 before the increment. After five
        /// appended faults, later ones are dropped.
        /// </summary>
        void NoteFault(string message, string trace, LogType type)
        {
            if (!reports || type != LogType.Exception && type != LogType.Error &&
                type != LogType.Assert || faults++ >= 5) return;
            ReportIO(() => report.Append(string.Format("{0} / {1} / {2} / {3}",
                buildLabel, type, CurrentPage, race.Party.Mode)));
        }
        /// <summary>
        /// Writes only when frames were sampled for this same round. Since frames and seconds grow
        /// together, frames above zero also means seconds is above zero before the division.
        /// </summary>
        void SaveRoundReport()
        {
            if (!reports || frames == 0 || sampleRound != race.Round) return;
            var stats = race.Stats[Local];
            // With no LAN session the role is solo; seats 4 and above are mates and lower seats
            // are skippers.
            var role = lan == null ? "solo" : Local >= 4 ? "mate" : "skipper";
            ReportIO(() => report.Append(string.Format("{0} / {1} / {2} / {3} / ",
                    buildLabel, role, race.Party.Mode, Tracks.Names[race.Track]) +
                string.Format("{0:F1}s / rank {1} / gates {2} / repairs {3} / resets {4} / ",
                    race.Time, race.Rank(Owner), stats.Gates, stats.Repairs, stats.Resets) +
                string.Format("{0}x{1} {2}% {3} / ", Screen.width, Screen.height,
                    scales[prefs.Resolution], edgeNames[prefs.Edges]) +
                string.Format("{0:F0} fps / {1} of {2} frames over 33 ms",
                    frames / seconds, slowFrames, frames)));
        }
        /// <summary>
        /// Always replaces the lesson, so turning tips back on restarts them from step 0. In a
        /// -raceCheck run the choice is not saved.
        /// </summary>
        void SetLesson(bool enabled)
        {
            lessonEnabled = enabled;
            lesson = new SailingLesson();
            if (automated) return;
            PlayerPrefs.SetInt(LessonPref, enabled ? 1 : 0);
            PlayerPrefs.Save();
        }
        bool Learning { get { return lessonEnabled && lan == null && race.Party.Mode == Mode.Race; } }
        /// <summary>
        /// Sampling stops while a menu is open, while race time is negative, and while checking.
        /// Unfocused frames are not counted.
        /// </summary>
        void TrackAlpha(Keyboard kb, Gamepad pad)
        {
            if (Menu || race.Time < 0f || checking) return;
            if (reports && Application.isFocused && Time.unscaledDeltaTime > 0f)
            {
                if (sampleRound != race.Round)
                {
                    sampleRound = race.Round;
                    frames = slowFrames = 0;
                    seconds = 0f;
                }
                frames++;
                seconds += Time.unscaledDeltaTime;
                // A frame counts as slow only above 33 ms: a 40 ms frame counts, a 30 ms frame
                // does not.
                if (Time.unscaledDeltaTime > 0.033f) ++slowFrames;
            }
            if (!Learning) return;
            // F1 skips at any time, but D-pad left skips only while driving, since the pad may
            // have other uses otherwise.
            if (Tap(kb?.f1Key) || (Me.Driving && Tap(pad?.dpad.left)))
            {
                SetLesson(false);
                return;
            }
            // The lesson watches input only while the ship is sailing normally: driving, not
            // sinking, no leaks, and at least 0.7 s into the race.
            if (!Me.Driving || Boat.Sunk > 0f || Boat.Leaks != 0 || race.Time < 0.7f) return;
            lesson.Observe(inputs[Local], Boat, race.Stats[Local].Gates);
            // Step 4 means all four prompts are done, so tips switch off and that choice is saved.
            if (lesson.Step == 4) SetLesson(false);
        }
        void LessonPrompt(float y)
        {
            // Step 3 and any higher step fall through to the gate prompt. The counter shows Step +
            // 1 out of 4.
            var prompt = lesson.Step == 0 ? (gamepad ? "Push LS forward to sail" : "Hold W to sail forward") :
                lesson.Step == 1 ? (gamepad ? "Nudge LS sideways, then ease off" : "Tap A or D, then let the ship turn") :
                lesson.Step == 2 ? (gamepad ? "Hold LS forward to build speed" : "Keep holding W to build speed") :
                "Sail between the gold gate posts";
            Stamp(plaque, width / 2 - 290, y, 580, 52);
            Text(width / 2 - 270, y, 65, 52, (lesson.Step + 1) + " / 4", 17, Sea, TextAnchor.MiddleCenter, true);
            Text(width / 2 - 202, y, 388, 52, prompt, 18, Paper, TextAnchor.MiddleCenter, true);
            Text(width / 2 + 180, y, 92, 52, gamepad ? "Left   Skip" : "F1   Skip", 15, Gold, TextAnchor.MiddleCenter, true);
        }
        /// <summary>
        /// Draws a 700 by 456 panel centred on the screen, with every control placed relative to
        /// its top-left corner.
        /// </summary>
        void AlphaPanel()
        {
            var left = width / 2 - 350f;
            var top = height / 2 - 228f;
            Stamp(chart, left, top, 700, 456);
            Stamp(wheel, left + 318, top - 28, 64, 64);
            Heading(left, top + 38, 700, 52, "Playtest log", 34, Gold, TextAnchor.MiddleCenter);
            Text(left, top + 92, 700, 28, buildLabel, 17, Sea, TextAnchor.MiddleCenter, true);
            if (Button(left + 50, top + 136, 290, lessonEnabled ? "Solo tips   On" : "Replay solo tips", lessonEnabled)) SetLesson(!lessonEnabled);
            if (Button(left + 360, top + 136, 290, reports ? "Local report   On" : "Local report   Off", reports)) EnableReports(!reports);
            Text(left, top + 194, 700, 65, "Save results, frame rate, error counts and unexpected exits on this PC.\nNothing is uploaded. Review playtest.txt before sharing it.",
                17, Paper, TextAnchor.MiddleCenter, false);
            if (Button(left + 50, top + 275, 290, "Open report folder", false))
                Application.OpenURL(new Uri(Application.persistentDataPath).AbsoluteUri);
            // Recording is turned off first so End runs before Clear. The erased notice is set
            // only if Clear returns; if it throws, ReportIO's unavailable notice shows instead.
            if (Button(left + 360, top + 275, 290, "Erase report", false))
            {
                EnableReports(false);
                ReportIO(() => { report.Clear(); reportNotice = "Report erased. Recording is off."; });
            }
            // Any pending report notice replaces the default tips hint.
            Text(left, top + 328, 700, 28, reportNotice ??
                "Solo tips appear in Race. Skip with F1 or D-pad left.", 16, Mist, TextAnchor.MiddleCenter, true);
            if (Button(left + 230, top + 371, 240, "Back", false)) testingPanel = false;
        }
        bool stationShot, awaitingImpact;
        float hitUntil, missUntil;
        /// <summary>
        /// Must store the current values at its end on every call, because each event is found as a
        /// change since the previous call. For example, a shot is seen when FireWait rises above
        /// priorWait, which means the reload timer has restarted.
        /// </summary>
        void StationEvents()
        {
            // After a round or seat change, current is false for one call, which clears the timers
            // so stale stored values cannot count as a shot.
            var current = stationRound == race.Round && stationSeat == Local && !race.Lobby;
            stationShot = current && Me.Station >= 0 && Boat.FireWait > priorWait;
            if (!current)
            {
                shotAt = -10f;
                hitUntil = missUntil = 0f;
                awaitingImpact = false;
            }
            if (stationShot)
            {
                shotAt = Time.unscaledTime;
                awaitingImpact = true;
            }
            if (current && race.Stats[Local].Hits > previousHits)
            {
                hitUntil = Time.unscaledTime + 0.62f;
                awaitingImpact = false;
            }
            // A shot still waiting when the owner's bubble expires becomes a miss, but only if the
            // ship is afloat and still reloading. A hit seen in the same call has already cleared
            // awaitingImpact.
            if (awaitingImpact && race.Bubbles[Owner].Life <= 0f)
            {
                if (Boat.Sunk <= 0f && Boat.FireWait > 0f)
                    missUntil = Time.unscaledTime + 0.48f;
                awaitingImpact = false;
            }
            stationRound = race.Round;
            stationSeat = Local;
            previousHits = race.Stats[Local].Hits;
            priorWait = Boat.FireWait;
        }
        /// <summary>
        /// Rises over the first 0.045 s and then decays as a cube, ending at 0.42 s. At age 0.0225
        /// s the value is 0.5 × 0.848, about 0.42. Calm mode always returns 0.
        /// </summary>
        float StationPulse
        {
            get
            {
                float age = Time.unscaledTime - shotAt;
                if (prefs.Calm || age < 0f || age >= 0.42f) return 0f;
                return Mathf.Min(1f, age / 0.045f) * Mathf.Pow(1f - age / 0.42f, 3f);
            }
        }
        int previousHits;
        float stationAim, stationLift, priorWait;
        /// <summary>
        /// Projects the landing point of the aimed arc. Viewport y is flipped for GUI space. If the
        /// point is behind the camera or inside the screen margins, a centre-view prompt is drawn
        /// instead.
        /// </summary>
        void BroadsideHud()
        {
            MotionPose broadside = motion.Poses[Owner];
            var arc = Race.StationPath(broadside.Hull, broadside.Heading, Boat.Velocity, Me.Station, stationAim);
            float duration = Race.ArcDuration(stationLift);
            var target = At(arc.Start + arc.Direction * duration, 0.1f);
            var marker = view.WorldToViewportPoint(target);
            float mx = marker.x * width, my = (1f - marker.y) * height;
            if (marker.z <= 0f || mx < 48f || mx > width - 48f || my < 95f || my > height - 166f)
            {
                Stamp(plaque, width / 2f - 117, height - 210, 234, 34);
                Text(width / 2f - 117, height - 210, 234, 34, TouchMode ? "Tap Centre" :
                    (gamepad ? "R3    Centre view" : "C    Centre view"), 16, Paper, TextAnchor.MiddleCenter, true);
                return;
            }
            // Seven pips sit at 1/8 to 7/8 of the flight time, shrinking from 14 px to 6.5 px. A
            // pip is skipped if it is off-margin or within 48 by 36 px of the marker, so it does
            // not cover the range label.
            for (int i = 0; i < 7; ++i)
            {
                float seconds = duration * (i + 1) / 8f;
                var point = view.WorldToViewportPoint(At(arc.Start + arc.Direction * seconds,
                    Race.ArcHeight(duration, duration - seconds)));
                float px = point.x * width, py = (1f - point.y) * height;
                if (point.z <= 0f || py > height - 115f || py < 95f || px < 32f || px > width - 32f ||
                    Mathf.Abs(py - my) < 36f && Mathf.Abs(px - mx) < 48f) continue;
                float pip = 14f - i * 1.25f;
                Box(px - pip / 2f - 2f, py - 4f, pip + 4, 8, Ink, 3);
                Box(px - pip / 2f, py - 2f, pip, 4, Boat.FireWait > 0f ? Mist : Sea, 2);
            }
            bool hit = hitUntil > Time.unscaledTime;
            Stamp(plaque, mx - 32f, my + 21f, 64, 25);
            // The range shown is the length of arc.Direction times the flight duration, rounded to
            // whole metres.
            Text(mx - 32f, my + 21f, 64, 25, string.Format("{0:F0} m", arc.Direction.Length() * duration),
                15, Paper, TextAnchor.MiddleCenter, true);
            // The crosshair arms sit 16 px from the centre and spread to 32 px at the peak of the
            // shot pulse.
            var pulse = 16f + StationPulse * 16f;
            var ready = hit ? Gold : Boat.FireWait > 0f ? Paper : Sea;
            for (int i = 0; i < 4; ++i)
            {
                // i values 0 and 1 give the left and right arms as 9 by 3 bars; 2 and 3 give the
                // up and down arms as 3 by 9. The local width and height hide the screen fields
                // inside this loop.
                int side = i == 0 ? -1 : i == 1 ? 1 : 0;
                int vertical = i == 2 ? -1 : i == 3 ? 1 : 0;
                float cx = mx + side * pulse, cy = my + vertical * pulse;
                float width = side == 0 ? 3 : 9, height = side == 0 ? 9 : 3;
                Box(cx - width / 2 - 2, cy - height / 2 - 2, width + 4, height + 4, Ink, 1);
                Box(cx - width / 2, cy - height / 2, width, height, ready, 1);
            }
            if (hit || Time.unscaledTime < missUntil)
            {
                Stamp(brass, mx - 58, my - 72, 116, 31);
                Text(mx - 58, my - 72, 116, 31, hit ? "Hull hit" : "Miss", 16, Ink, TextAnchor.MiddleCenter, true);
            }
            if (Boat.FireWait <= 0f) return;
            // Assumes a 2.5 s reload. With FireWait at 1.25, charge is 0.5 and the bar is 33 px;
            // at 2.5 s or more, charge is 0 and the inner bar is skipped.
            float charge = Mathf.Clamp01(1f - Boat.FireWait / 2.5f);
            Box(mx - 35, my + 49, 70, 7, Ink, 2);
            if (charge > 0f) Box(mx - 33, my + 51, 66 * charge, 3, Gold, 1);
        }
        /// <summary>
        /// Draws a centre crosshair when deck focus is on, a tag label over the targeted rival, and
        /// a corner control hint.
        /// </summary>
        void TagHud()
        {
            var target = race.TagRival(Local, yaw * Mathf.Deg2Rad);
            var waiting = Me.TagWait > 0f;
            var fire = gamepad ? "RT" : "LMB";
            if (DeckFocus)
            {
                float cx = width * 0.5f, cy = height * 0.5f;
                var tone = waiting ? Mist : Paper;
                Box(cx - 4, cy - 4, 8, 8, Ink, 4);
                Box(cx - 2, cy - 2, 4, 4, tone, 2);
                for (int side = -1; side <= 1; side += 2)
                {
                    float x = cx + side * 17;
                    Box(x - 2, cy - 8, 4, 16, Ink, 2);
                    Box(x - 1, cy - 7, 2, 14, tone, 1);
                }
            }
            if (TouchMode) return;
            // The floating label needs a valid target, no tag cooldown, no deck focus and no
            // practice session.
            if (target >= 0 && !waiting && !DeckFocus && race.Practice == null)
            {
                var rival = motion.Poses[target];
                Rect label;
                if (Marker(At(rival.Feet, 3.95f + rival.Height + rival.Altitude), 114, 31, out label))
                {
                    Stamp(brass, label.x, label.y, label.width, label.height);
                    Text(label.x, label.y, label.width, label.height, fire + "   Tag", 16, Ink,
                        TextAnchor.MiddleCenter, true);
                }
            }
            if (moreInfo || Me.Bail > 0f) return;
            // The hint moves up to 118 px from the bottom when the player's own ship is taking
            // water and the player is on its deck, or when the dive or clap wait is running.
            float y = height - (Boat.Water > 0f && Me.Deck == Owner ||
                (Me.DiveWait > 0f || Me.ClapWait > 0f) ? 118f : 84f);
            float px = width - 250, h = 34;
            Stamp(plaque, px, y, 226, h);
            Text(px, y, 226, h, waiting ? string.Format("Mini-musket   {0:F1}s", Me.TagWait) :
                DeckFocus ? fire + "   Tag" : gamepad ? "LT   Aim     RT   Tag" : "RMB   Aim     LMB   Tag",
                16, waiting ? Mist : Sea, TextAnchor.MiddleCenter, true);
        }
        /// <summary>
        /// stationAim from -1 to 1 maps to ±108 px on the slider, so 0.5 puts the knob 54 px right
        /// of centre. Beyond 0.99 the knob turns gold, marking the end stop.
        /// </summary>
        void StationStrip(float y)
        {
            float left = width / 2 - 207;
            float x = width / 2f;
            Box(x - 112, y - 13, 224, 6, Ink, 2);
            Box(x - 1, y - 16, 2, 12, Paper, 1);
            Box(x - 111, y - 16, 3, 12, Gold, 1);
            Box(x + 108, y - 16, 3, 12, Gold, 1);
            Box(x + stationAim * 108 - 6, y - 17, 12, 14, Ink, 2);
            Box(x + stationAim * 108 - 4, y - 15, 8, 10,
                Mathf.Abs(stationAim) > 0.99f ? Gold : Sea, 2);
            Stamp(plaque, left, y, 414, 50);
            var aim = gamepad ? "RS   Aim" : "Mouse   Aim";
            Text(left + 14, y, 108, 50, aim, 17, Paper, TextAnchor.MiddleCenter, true);
            Box(left + 126, y + 12, 2, 26, Edge, 0);
            bool ready = Boat.FireWait <= 0f;
            Text(left + 130, y, 156, 50, ready ? gamepad ? "RT    Fire" : "LMB    Fire" :
                string.Format("Reload   {0:F1}s", Boat.FireWait), 17, ready ? Sea : Gold,
                TextAnchor.MiddleCenter, true);
            Box(left + 288, y + 12, 2, 26, Edge, 0);
            Text(left + 292, y, 110, 50, gamepad ? "Y    Leave" : "E    Leave", 16, Mist, TextAnchor.MiddleCenter, true);
        }
        /// <summary>
        /// Returns how far along pivot→desired the camera can go before entering any box padded by
        /// 0.36. The result stops 0.12 short of the box but never drops below 0.85: an entry at 5
        /// gives 4.88, and an entry at 0.9 gives 0.85. A ray that starts inside a box ignores that
        /// box.
        /// </summary>
        float ClearLength(Vector3 pivot, Vector3 desired)
        {
            var delta = desired - pivot;
            float length = delta.magnitude;
            void Probe(Ray ray, Vector3 center, Vector3 size)
            {
                var zone = new Bounds(center, size + Vector3.one * 0.36f);
                if (zone.Contains(ray.origin)) return;
                if (zone.IntersectRay(ray, out float entry) && entry > 0f)
                    length = Mathf.Min(length, Mathf.Max(0.85f, entry - 0.12f));
            }
            if (length < 0.01f) return length;
            var direction = delta / length;
            for (int seat = 0; seat < 4; ++seat)
            {
                // Sinking ships, ships that are out, and seats that are not contestants block
                // nothing.
                if (!race.Contestant(seat) || race.Ships[seat].Sunk > 0f || race.Ships[seat].Out) continue;
                var obstacle = motion.Poses[seat];
                var offset = pivot - At(obstacle.Hull, 1.6f + obstacle.Altitude);
                // A ship whose hull point is farther than the boom length plus 17 cannot block the
                // boom, so it is skipped.
                if (offset.sqrMagnitude > (length + 17) * (length + 17)) continue;
                // Rotating by minus the heading puts the ray in hull-local space, so the boxes
                // below can be fixed relative to the ship.
                var world = Quaternion.Euler(0, -obstacle.Heading * Mathf.Rad2Deg, 0);
                var boat = new Ray(world * offset, world * direction);
                // The hull boxes of the ship the player stands on are skipped, so the camera is
                // not pushed in by its own deck.
                if (Me.Deck != seat)
                {
                    Probe(boat, new Vector3(0, -1, -1.1f), new Vector3(6.35f, 3.35f, 10.4f));
                    Probe(boat, new Vector3(0, -0.9f, 5.48f), new Vector3(4.4f, 3.3f, 3.1f));
                    Probe(boat, new Vector3(0, -0.7f, 7.44f), new Vector3(1.9f, 3.1f, 1.6f));
                }
                if (!Me.Driving || Me.Deck != seat)
                    Probe(boat, new Vector3(0, 1.78f, Course.Wheel.Y + 0.56f), new Vector3(1.4f, 1.72f, 0.44f));
                for (int side = 0; side < 2; ++side)
                {
                    bool starboard = side == 1;
                    var mast = Shipwright.Peak(starboard);
                    // While driving the player's own ship, only its starboard mast and its wheel
                    // box are skipped, so the view stays clear of the helm.
                    if (!Me.Driving || Me.Deck != seat || starboard)
                        Probe(boat, mast * 0.5f, new Vector3(0.46f, mast.y, 0.46f));
                    var reach = Shipwright.Reach(starboard);
                    // The ray is moved to the mast's z and rotated so the yard's reach points
                    // forward. The box then spans from clearance up to height: with height 10 and
                    // clearance 2.45 it covers 2.45 to 10, before padding.
                    var yardSpace = Quaternion.Inverse(Quaternion.LookRotation(reach));
                    var yard = new Ray(yardSpace * (boat.origin - Vector3.forward * mast.z), yardSpace * boat.direction);
                    // When driving the player's own ship and looking aft, the yard box starts at 6
                    // instead of 2.45.
                    float clearance = Me.Driving && Me.Deck == seat && boat.direction.z < 0 ? 6 : 2.45f;
                    float height = Shipwright.Yard(starboard);
                    Probe(yard, new Vector3(0, (height + clearance) * 0.5f, reach.magnitude * 0.46f),
                        new Vector3(0.56f, height - clearance, reach.magnitude * 0.92f));
                }
            }
            // Fort boxes are world-aligned, so the ray from the pivot is used without rotation.
            if (race.Battle)
                for (int seat = 0; seat < 4; ++seat)
                {
                    Probe(new Ray(pivot, direction), At(Race.Bastion(seat), 4), new Vector3(3.3f, 8, 3.3f));
                    Probe(new Ray(pivot, direction), At(Race.Tower(seat), 5), new Vector3(4, 10, 4));
                }
            if (race.Heist)
                for (int seat = 0; seat < 4; ++seat)
                {
                    // Cache boxes are rotated by their dock's angle. There are two side posts and
                    // a back wall, and the wall is deeper for seat 3.
                    var world = Quaternion.Euler(0, -Course.Angle(Race.Dock(seat)) * Mathf.Rad2Deg, 0);
                    var boat = new Ray(world * (pivot - At(Race.Caches[seat], 0)), world * direction);
                    for (int side = -1; side <= 1; side += 2)
                        Probe(boat, new Vector3(8f * side, 4, side * 4f), new Vector3(1.4f, 8, 1.4f));
                    Probe(boat, new Vector3(0, 4, -10), new Vector3(10, 9, seat == 3 ? 5 : 2));
                }
            return length;
        }
        float clearDelay = 0f, boomLength = 0f;
        /// <summary>
        /// The boom shortens at once to the clear length. It lengthens only after 0.11 s with no
        /// blockage, easing at a rate of 7/s; at 60 fps, 1 − e^(−7/60) ≈ 0.11 of the gap is closed
        /// each frame.
        /// </summary>
        Vector3 FollowBoom(Vector3 pivot, Vector3 desired, float dt, bool reset)
        {
            var offset = desired - pivot;
            float full = offset.magnitude;
            if (full < 0.01f) return desired;
            float clear = ClearLength(pivot, desired);
            if (reset || boomLength <= 0f)
            {
                boomLength = clear;
                clearDelay = 0f;
            }
            // The delay is re-armed whenever something blocks the full length and the clear length
            // is not past the current boom, so the camera waits until the path stays open.
            if (clear < full - 0.01f && clear <= boomLength + 0.05f)
                clearDelay = 0.11f;
            else
                clearDelay = Mathf.Max(0, clearDelay - dt);
            if (clear <= boomLength) boomLength = clear;
            else if (clearDelay <= 0f)
                boomLength = Mathf.Lerp(boomLength, clear, 1 - Mathf.Exp(-7f * dt));
            // Scales the desired offset, so the direction is kept and only the boom length
            // changes.
            return pivot + offset * (boomLength / full);
        }

        const string LogbookKey = "island-cup.profile.v1";
        Profile profile = new();
        bool wardrobe, journal;
        int fitting = -1;
        string rewards;
        Texture2D pennant, plaque, doubloon, compass, chart, brass, hourglass, cutter, flotilla, crest;
        Font display;
        Texture2D secondary, portrait, card, focusedCard, hoverCard;
        Texture2D previousCourse, nextCourse, wheel;
        int lastGate;
        float crossed;
        Vector3[] hullVertices;
        int[] hullIndices;
        Texture2D seaChart, shipPin;
        const float ChartRange = 150f;

        /// <summary>
        /// A -raceCheck run ignores the stored profile, and an unreadable one is replaced with a
        /// fresh profile. Style keeps 16 bits, two per slot, and any slot whose chosen option is
        /// not unlocked falls back to option 0.
        /// </summary>
        void LoadProfile()
        {
            profile = new Profile();
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-raceCheck") < 0)
            {
                var raw = PlayerPrefs.GetString(LogbookKey, "");
                if (raw.Length > 0)
                {
                    try { JsonUtility.FromJsonOverwrite(raw, profile); }
                    catch (ArgumentException) { Debug.LogWarning("Unreadable logbook. Starting fresh."); profile = new Profile(); }
                }
            }
            profile.Style &= 0xffff;
            for (int slot = 0; slot < Slots.Length; ++slot)
                if (!profile.Unlocked(slot, profile.Style >> 2 * slot & 3)) profile.Style &= ~(3 << 2 * slot);
            race.Styles[0] = profile.Style;
        }
        /// <summary>
        /// Nothing is written while checking.
        /// </summary>
        void SaveProfile()
        {
            if (checking) return;
            PlayerPrefs.SetString(LogbookKey, JsonUtility.ToJson(profile));
            PlayerPrefs.Save();
        }
        /// <summary>
        /// Runs once per finished round, guarded by recorded. The round report is written before
        /// Record changes the profile.
        /// </summary>
        void LogResult()
        {
            if (!race.Done || recorded == race.Round || !PartyReady) return;
            recorded = race.Round;
            SaveRoundReport();
            // A bitmask of goals already met, used to report only goals newly reached by this
            // round.
            int before = 0;
            for (int i = 0; i < Profile.Goals.Length; ++i)
                if (profile.Progress(i) >= Profile.Goals[i]) before |= 1 << i;
            profile.Record(race, Local);
            rewards = "";
            showTable = race.Draw;
            for (int i = 0; i < Profile.Goals.Length; ++i)
                if ((before & 1 << i) == 0 && profile.Progress(i) >= Profile.Goals[i])
                    rewards += (rewards.Length == 0 ? "Unlocked    " : "  /  ") + Choices[i / 2, 2 + i % 2];
            SaveProfile();
        }
        /// <summary>
        /// Restores the saved style to seat 0, which may have been changed by previewing outfits,
        /// and writes the profile.
        /// </summary>
        void LeaveWardrobe() { wardrobe = journal = false; race.Styles[0] = profile.Style; SaveProfile(); }

        bool choosing;
        int selection;
        RelaySession relay;
        bool online;
        string displayName;
        int attempts;
        float retryAt, deadline;
        byte[] ticket;
        int spectatorCamera;

        string localAddress, pasteMessage;
        Lan rosterConnection;
        float inviteCopied;
        bool modeTab;
        float readyTime;
        int presentPlayers, readyPlayers;
        /// <summary>
        /// checking stops TrackAlpha from sampling and stops SaveProfile from writing.
        /// </summary>
        bool showTable, checking;
        int hudDraws;
        bool powerGuide;
        int itemTarget;
        float effectsBottom;
        Texture2D powerAtlas;
        const int IconSize = 13;

        const string SettingsKey = "island-cup.settings.v1";
        bool options;
        bool latched;
        int optionIndex;
        const int OptionCount = 13;
        UniversalAdditionalCameraData cameraData;
        UniversalRenderPipelineAsset runtimePipeline;
        UnityEngine.Rendering.RenderPipelineAsset previousPipeline;
        int rumbleGate;
        float low, high, impactBefore, boostBefore, splashBefore;
        Gamepad buzzing;
        bool addressFocused;
        GUIStyle label, edit;
        /// <summary>
        /// Screen extents used to lay out every overlay here.
        /// </summary>
        float width, height;
        Page lastPage;
        int markerCount;
        Camera view;
        Scenery scenery;
        Feedback feedback;
        Fleet fleet;
        /// <summary>
        /// A null lan marks solo play: it makes the report role solo and allows the sailing tips.
        /// </summary>
        Lan lan;
        bool paused, gamepad, help, lanMenu, moreInfo;
        float accumulator, sendClock;
        float yaw, recenter = 0.25f, distance = 8.2f;
        float helm;
        float viewChange;
        float speedBaseline;
        Quaternion previousView;
        Vector3 previousOffset;
        string error;
        float focusBlend, focusLift, followTag;

        const string RangeKey = "Regatta.Range.1";
        RangeSettings draft;
        string copyNotice;
        Voyage run;
        int ghostStep;
        float oldBest;
        bool record;

        int buttonCount;
        bool touchAim, touchPreview;
        Vector2 stick, swipe, stickOrigin;
        ActionKey touchKeys;
        bool touchCentre, touchShoot, sprinting;
        int touchWatch = -1;
        float firePeak, tagPeak;
        const float StickRadius = 92, StickDeadZone = 0.1f, HitSlop = 24;
    }
}
