/*
 * Drives the in-game item display and the options for the race, plus a self-test started from the
 * command line. With -raceCheck, Start runs as a coroutine: it checks the generated textures,
 * captures menu frames, runs the other check coroutines, forces a sinking and a recovery, then
 * lets a full race finish and quits with exit code 0 or 1. During play, PowerPanel draws the
 * shared item slot and stacks effect notices through Effect; both read and advance the
 * effectsBottom field. Every item badge comes from one generated atlas, which Icon slices by item
 * value. ApplyOptions pushes prefs to audio, feedback, scenery and a cloned URP asset;
 * HandleOptions edits prefs by gamepad, and LoadOptions and SaveOptions move them through
 * PlayerPrefs as JSON.
 */
using System;
using System.Collections;
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Regatta
{
    public sealed partial class RegattaGame : MonoBehaviour
    {
        /// <summary>
        /// Runs as a coroutine only when the process has the -raceCheck argument; normal launches
        /// leave at the first yield break.
        /// </summary>
        private IEnumerator Start()
        {
            if (System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-raceCheck") < 0)
                yield break;

            // Setting checking stops SaveOptions from writing the test's option changes to
            // PlayerPrefs.
            checking = true;
            // Builds the chart if it does not exist yet, before the checks read compass and
            // display.
            if (chart == null) MakeChart();
            Verify(compass != null && display != null, "chart textures and display type");
            // Every course print must be at least 420 px wide and every mode badge at least 100
            // px; TrueForAll on an empty array passes.
            Verify(System.Array.TrueForAll(coursePrints, t => t != null && t.width >= 420) &&
                   System.Array.TrueForAll(modeBadges, t => t != null && t.width >= 100),
                "all course illustrations and mode badges");
            yield return Frame("Port", 8);
            // testingPanel is raised only for the frame captured here and is cleared right after
            // it.
            testingPanel = true;
            yield return Frame("AlphaLog", 8);
            testingPanel = false;
            help = powerGuide = true; yield return Frame("Guide", 8);
            Debug.Log($"Regatta GUI events: {hudDraws}");
            // The atlas has one 13 px cell per shape string, so a complete build of fifteen shapes
            // is 195 by 13; a missing or extra shape changes the width.
            if (powerAtlas == null) MakePowerAtlas();
            Verify(powerAtlas.width == 195 && powerAtlas.height == 13, "all power badges");
            help = powerGuide = false;
            yield return DiscoveryCheck();
            yield return CareerCheck();
            yield return InputCheck();
            // The -quickCheck and -roomCheck arguments add optional stages on top of -raceCheck.
            if (System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-quickCheck") >= 0)
                yield return QuickJoinCheck();
            if (System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-roomCheck") >= 0)
                yield return RoomCheck();
            // The first race is used for the sinking test, and its clock is reset so sinkStart is
            // read from a fresh race time.
            StartRace();
            race.Time = 0;
            yield return null;
            // With Master at 0, ApplyOptions sets AudioListener.volume to 0; the caption check
            // below needs both captions on and the sound muted.
            prefs.Captions = true; prefs.Master = 0; ApplyOptions();
            // Leaks is set first, then two frames pass before the ship is flooded and Sunk is set
            // to 6.
            Boat.Leaks = 1;
            yield return null;
            yield return null;
            Boat.Water = 1;
            Boat.Sunk = 6f;
            float sinkStart = race.Time;
            // A 0.7 s real-time wait gives the caption time to appear before it is read.
            yield return new WaitForSeconds(0.7f);
            Verify(LiveCaption == "Ship sinking!" && AudioListener.volume == 0,
                "specific sinking caption while muted");
            yield return Frame("Plunge", 1);
            yield return new WaitForSeconds(0.98f);
            yield return Frame("Wash", 1);
            // Waits until 6.04 of race time has passed since the sink, just past the value given
            // to Sunk, with a 12 s real-time cap so a stalled race clock cannot hang the check.
            float deadline = Time.realtimeSinceStartup + 12;
            while (race.Time - sinkStart < 6.04f && Time.realtimeSinceStartup < deadline)
                yield return null;
            // Waiting for the end of the frame lets the respawn settle before the ship state is
            // checked.
            yield return new WaitForEndOfFrame();
            Verify(Boat.Sunk <= 0 && Me.Driving, "recovered after sinking");
            // The respawn must hide the fresh-timber board and show the original gunwale panel on
            // the first plank of hull 0.
            Verify(!fleet.Hull(0).Find("Plank 1/Fresh timber").gameObject.activeSelf &&
                   fleet.Hull(0).Find("Plank 1/Gunwale panel").gameObject.activeSelf,
                "respawn restores original boards without a false repair");
            // Turns captions off and sets Master to 3 for the remaining stages.
            prefs.Captions = false; prefs.Master = 3; ApplyOptions();
            yield return ObserverCheck();
            yield return ModeCheck();
            yield return RouteCheck();
            // The second race, with race.Humans set to 0, is the end-to-end run; it waits 4 of
            // race time before the first capture.
            StartRace();
            race.Humans = 0; race.Time = 0;
            while (race.Time < 4) yield return null;
            yield return Frame("Race", 8);
            while (!race.Done)
            {
                // Thirty race steps per frame fast-forward the race with the shared inputs until
                // race.Done.
                for (int i = 0; i < 30; i++) race.Step(inputs);
                yield return null;
            }
            yield return Frame("Results", 8);
            yield return new WaitForSeconds(0.35f);
            // PASS needs the rendered flag and a positive Finish on every ship; the exit code is 0
            // on pass and 1 on fail.
            bool ok = rendered && Array.TrueForAll(race.Ships, ship => ship.Finish > 0f);
            Debug.Log("Regatta end-to-end " + (ok ? "PASS" : "FAIL"));
            Application.Quit(ok ? 0 : 1);
        }

        /// <summary>
        /// Gives the display name for an item; the Compass reads differently in heist races, and
        /// None or any unlisted value falls through to "Item slot".
        /// </summary>
        private string ItemName(Power p) =>
            p == Power.Hurricane ? "Bottled Hurricane" :
            p == Power.Ghost ? "Ghost Ship" :
            p == Power.Kraken ? "Kraken's Grasp" :
            p == Power.Compass && race.Heist ? "Vault Compass" :
            p == Power.Compass ? "Cursed Compass" :
            p == Power.Fish ? "Flying Fish" : p == Power.Bomb ? "Barrel Bomb" :
            p == Power.Wave ? "Poseidon's Wrath" : p == Power.Timber ? "Magic Timber" :
            p == Power.Sharks ? "Shark Frenzy" : p == Power.Whirlpool ? "Whirlpool" :
            p == Power.Boots ? "Spring Boots" :
            p == Power.Parrot ? "Thieving Parrot" : p == Power.Fog ? "Cursed Fog" :
            p == Power.Anchor ? "Phantom Anchor" : "Item slot";

        /// <summary>
        /// Gives the one-line tip shown under the slot; Timber, Compass and Parrot change with
        /// battle or heist mode, and the fallback is the hint for an empty slot.
        /// </summary>
        private string ItemTip(Power p) =>
            p == Power.Hurricane ? "Speed up with weaker turns" :
            p == Power.Ghost ? "Sail through obstacles" :
            p == Power.Kraken ? "Slow a rival ship" :
            p == Power.Timber ? race.Battle ? "Repair or douse the fuse" :
                                              "Mend hull and sails" :
            p == Power.Compass && race.Heist ? "Reveal next vault for 10s" :
            p == Power.Compass ? "Reverse a rival's wheel" :
            p == Power.Fish ? "Leap over obstacles" : p == Power.Bomb ? "Drop a trap astern" :
            p == Power.Wave ? "Send a wave ahead" : p == Power.Sharks ? "Interrupt a rival crew" :
            p == Power.Whirlpool ? "Leave a swirling trap" : p == Power.Boots ? "Leap where you look" :
            p == Power.Parrot && race.Heist ? "Steal cargo within 18 m" :
            p == Power.Parrot ? "Steal a rival's item" :
            p == Power.Fog ? "Cloud a rival's view" :
            p == Power.Anchor ? "Bring a rival to a crawl" : "Sail into a floating barrel";

        /// <summary>
        /// Groups items into colour families; any value not listed gets Mist.
        /// </summary>
        private static Color ItemColor(Power p) =>
            p == Power.Hurricane ? (Color)new Color32(93, 192, 255, 255) :
            p == Power.Kraken || p == Power.Fog || p == Power.Compass ? (Color)new Color32(204, 151, 255, 255) :
            p == Power.Sharks || p == Power.Parrot || p == Power.Bomb ? Coral :
            p == Power.Timber || p == Power.Boots || p == Power.Fish ? Gold :
            p == Power.Ghost || p == Power.Whirlpool || p == Power.Wave ? Sea : Mist;

        /// <summary>
        /// Parsed as ((!Heist || p != Compass) &amp;&amp; IsCurse(p)) || p == Parrot: curses need a
        /// rival except the Compass in heist mode, and the Parrot always needs one.
        /// </summary>
        private bool NeedsTarget(Power p) =>
            (!race.Heist || p != Power.Compass) && Race.IsCurse(p) || p == Power.Parrot;

        /// <summary>
        /// Returns why the held item cannot be used now, or null when it can. The checks run in
        /// order and the first match wins, so a sunk ship reports "Ship sunk" even if it is also
        /// stunned. It reads itemTarget, which PowerPanel sets before calling it.
        /// </summary>
        private string ItemUnavailable()
        {
            if (Boat.Sunk > 0) return "Ship sunk";
            if (Me.Splash > 0) return "Overboard";
            if (Me.Stun > 0) return "Stunned";
            // Spring Boots can only be used while the pirate stands on solid ground.
            if (Boat.Item == Power.Boots && !Me.Grounded) return "Land first";
            // Timber is refused only when there is nothing to fix: no leaks, no sail damage and no
            // burning fuse.
            if (Boat.Item == Power.Timber && Boat.Leaks == 0 && Boat.SailDamage == 0 &&
                Boat.FuseTicks <= 0) return "Hull and sails intact";
            if (NeedsTarget(Boat.Item) && itemTarget < 0)
                return Boat.Item == Power.Parrot ? "No item within 32 m" :
                       "No rival within 60 m";
            return null;
        }

        /// <summary>
        /// The slot is drawn while an item is held, while a use flash is running, or in item races
        /// with moreInfo on.
        /// </summary>
        private bool HasTreasure => race.RacingItems && moreInfo ||
            Boat.Item != Power.None || Boat.UseFlash > 0;

        private void PowerPanel()
        {
            Ship ship = Boat;
            Power pickup = ship.Item;
            // Right after use the slot is empty, so during UseFlash the panel keeps showing the
            // used item with an "Activated" line.
            bool activated = pickup == Power.None && ship.UseFlash > 0 && ship.Used != Power.None;
            Power current = activated ? ship.Used : pickup;
            // Refreshed on every draw, before ItemUnavailable reads it; -1 means there is no valid
            // target.
            itemTarget = NeedsTarget(pickup) ? race.ItemTarget(Owner) : -1;

            if (HasTreasure)
            {
                // The panel sits lower when moreInfo is on, at y 144 instead of 98.
                float x = 20, y = moreInfo ? 144 : 98;
                // reveal runs from 0 to 1 as ship.Pickup counts down; the first 0.66 of it is the
                // rolling phase unless Calm is set.
                float reveal = 1 - Mathf.Clamp01(ship.Pickup);
                bool rolling = pickup != Power.None && !prefs.Calm && reveal < 0.66f;
                float p2 = Mathf.Clamp01(reveal / 0.66f);
                // cycle eases out from 0 to 12: at p2 = 0.5 it is floor(0.75 * 12) = 9, so the
                // shown badge changes fast at first and slows near the end.
                int cycle = Mathf.FloorToInt((1 - (1 - p2) * (1 - p2)) * 12);
                // The shown item steps by 5 per cycle and wraps into 1..14; for pickup value 3 at
                // cycle 2 that is 1 + 13 % 14 = 14.
                Power shown = rolling ? (Power)(1 + ((int)pickup + cycle * 5) % 14) : current;
                // settle is a sine bump from 0 to 1 and back over the last 0.34 of reveal, which
                // grows the icon by up to 11 px as it lands.
                float settle = pickup != Power.None && !prefs.Calm && !rolling
                    ? Mathf.Sin(Mathf.Clamp01((reveal - 0.66f) / 0.34f) * Mathf.PI) : 0;
                Stamp(pennant, x + 36, y + 3, 263, 78);
                Stamp(doubloon, x, y, 85, 85);
                Icon(shown, x + 42, y + 42, 51 + settle * 11);
                if (rolling)
                {
                    // Draws eight dots 45 degrees apart on a 38 px ring, turned by p2 * 7 radians
                    // and alternating Gold and Paper.
                    for (int i = 0; i < 8; i++)
                    {
                        float angle = i * Mathf.PI / 4 + p2 * 7;
                        Box(x + 40 + 38 * Mathf.Cos(angle), y + 40 + 38 * Mathf.Sin(angle),
                            5, 5, i % 2 == 0 ? Gold : Paper);
                    }
                    Text(x + 93, y + 12, 184, 30, "Rolling...", 19, Paper);
                    // The gold bar over the dark track fills to 164 px as p2 reaches 1.
                    Box(x + 94, y + 51, 164, 5, Ink);
                    Box(x + 94, y + 51, 164 * p2, 5, Gold);
                }
                else
                {
                    // The reason is only looked up when an item is held; an empty slot shows "Find
                    // a barrel" instead.
                    string denied = pickup != Power.None ? ItemUnavailable() : null;
                    Text(x + StickRadius, y + 7, 187, 26, ItemName(current), 17, ItemColor(current));
                    // The prompt names the control for the current input: touch, gamepad or
                    // keyboard.
                    string action = TouchMode ? "Tap" : gamepad ? "RB" : "Q";
                    string state = !activated ? (pickup == Power.None ? "Find a barrel" :
                        denied ?? (itemTarget >= 0 ? action + "   Use on " + Names[itemTarget] :
                        action + "   Use")) : "Activated";
                    Text(x + StickRadius, y + 32, 187, 21, state, 15, denied == null ? Paper : Coral);
                    if (pickup != Power.None)
                        Text(x + StickRadius, y + 52, 187, 21,
                            TouchMode ? "Drop to discard" : gamepad ? "D-pad down   Discard" :
                            "G   Discard", 14, Gold);
                    // The tip plaque shows with moreInfo, or while Pickup is still counting down
                    // after the roll has settled.
                    if (pickup != Power.None && (moreInfo || ship.Pickup > 0))
                    {
                        Stamp(plaque, x + 4, y + 88, 278, 32);
                        Text(x + 6, y + 88, 274, 32, ItemTip(current), 14, Paper, TextAnchor.MiddleCenter);
                    }
                }
            }

            // Effect notices stack downward from 74 px on the right, and each drawn block moves
            // effectsBottom further down.
            effectsBottom = 74;
            // A sunk ship shows no warnings or effects.
            if (ship.Sunk > 0) return;
            if (ship.Warning > 0)
            {
                // The prompt picks counter-boost first, then a dodge hint if Fish or Ghost is
                // held, and otherwise a plain warning.
                string warning = race.CanCounterBoost(Local)
                    ? (TouchMode ? "Brace" : gamepad ? "LB" : "Shift") + " to counter"
                    : pickup == Power.Fish || pickup == Power.Ghost
                        ? (TouchMode ? "Use" : gamepad ? "RB" : "Q") + " to dodge" : "Brace for impact";
                float x = width - 270, y = effectsBottom + 6;
                Stamp(plaque, x, y, 248, 64);
                Icon(ship.Incoming, x + 30, y + 30, 34);
                Text(x + 57, y + 4, 185, 23, ItemName(ship.Incoming), 17, Coral);
                Text(x + 57, y + 26, 185, 22, warning, 15, Paper);
                // The bar is full at Warning 0.9 and shrinks as the warning runs out.
                Box(x + 15, y + 50, 218 * ship.Warning / 0.9f, 4, Gold, 12);
                // Notices drawn after the warning start below its 64 px plaque.
                effectsBottom = y + 64;
            }
            Power threat = race.NearbyThreat(Owner);
            if (threat == Power.Wave) Effect(threat, 1,
                ship.Boost > 0 || ship.Hurricane > 0 ? "Ride the crest!" :
                race.CanCounterBoost(Local) ? "Wave! Brace or turn" : "Wave! Steer clear");
            if (threat == Power.Bomb) Effect(threat, 1, "Bomb! Steer clear");
            if (ship.Parry > 0) Effect(Power.Ghost, ship.Parry, "Countered!");
            if (ship.Compass > 0) Effect(Power.Compass, ship.Compass,
                $"Wheel reversed  {ship.Compass:F1}s");
            Effect(Power.Fish, ship.Flight);
            // Sail damage uses the "!" badge for Power.None at a fixed time of 1, so it stays up
            // while the damage lasts and shows no countdown.
            if (ship.SailDamage > 0) Effect(Power.None, 1,
                ship.SailDamage == 2 ? "Sails ripped • Mast" : "Torn sail • Mast");
            Effect(Power.Anchor, ship.Anchor);
            Effect(Power.Kraken, ship.Kraken);
            Effect(Power.Sharks, ship.Sharks);
            Effect(Power.Fog, ship.Fog);
            Effect(Power.Ghost, ship.Ghost);
            Effect(Power.Hurricane, ship.Hurricane);
            Effect(Power.Boots, Me.Boots);
            Effect(Power.Whirlpool, race.Pools[Owner].Life);
            Effect(Power.Bomb, race.Bombs[Owner].Life);
            Effect(Power.Wave, race.Waves[Owner].Life);
            // inside keeps the longest remaining Life among rival whirlpools within PoolRadius; a
            // phased ship and its own pool are ignored.
            float inside = 0;
            for (int i = 0; i < 4; i++)
            {
                Ship other = race.Ships[i];
                Pool active = race.Pools[i];
                if (i != Owner && !ship.Phased && active.Life > 0 &&
                    (active.P - ship.P).LengthSquared() < Race.PoolRadius * Race.PoolRadius) inside = Mathf.Max(inside, active.Life);
                // A rival whose fresh Parrot use targeted this ship raises a theft notice naming
                // that rival.
                if (other.Target == Owner && other.Used == Power.Parrot && other.UseFlash > 0)
                    Effect(Power.Parrot, other.UseFlash, Names[i] + " stole your item");
            }
            Effect(Power.Whirlpool, inside, "Caught in a whirlpool!");
            // The ship's own fresh Parrot use names the rival it stole from.
            if (ship.UseFlash > 0 && ship.Used == Power.Parrot && ship.Target >= 0)
                Effect(Power.Parrot, ship.UseFlash, "Stolen from " + Names[ship.Target]);
        }

        /// <summary>
        /// Draws one notice below the previous one, or nothing if time is not positive or the 39 px
        /// block would cross the bottom limit; on touch that limit also stays above pillTop. The
        /// width sets the layout: 225 for a text notice, 218 for icon, name and timer, and a
        /// compact 94 with only icon and timer when time is at most 1.5 s and moreInfo is off.
        /// </summary>
        private void Effect(Power power, float time, string notice = null)
        {
            if (time <= 0 || effectsBottom + 39 > (TouchMode
                ? Mathf.Min(height - 136, pillTop - 8) : height - 136)) return;
            float w = notice != null ? 225 : moreInfo || time > 1.5f ? 218 : 94;
            float x = width - w - 22, y = effectsBottom + 6;
            // Each notice takes a 6 px gap plus its 33 px height.
            effectsBottom = y + 33;
            Stamp(plaque, x, y, w, 33);
            if (power == Power.None) Text(x + 6, y, 30, 33, "!", 21, Coral, TextAnchor.MiddleCenter);
            else Icon(power, x + 21, y + 16, 23);
            // The compact 94 px layout leaves out the name.
            if (w > 100) Text(x + 40, y, notice != null ? 180 : 132, 33,
                notice ?? ItemName(power), 14, Paper);
            // Timed notices are tinted Coral for items that need a target and Sea for the rest.
            if (notice == null)
                Text(x + w - 53, y, 42, 33, $"{Mathf.Max(StickDeadZone, time):F1}s", 14,
                    NeedsTarget(power) ? Coral : Sea, TextAnchor.MiddleRight);
        }

        /// <summary>
        /// Draws the centred 968 by 622 item guide; each entry is placed from its item value, so
        /// the enum order sets the grid.
        /// </summary>
        private void PowerGuide()
        {
            float x = width / 2 - 484, y = height / 2 - 311;
            void Entry(Power p, string detail)
            {
                // Two columns 460 px apart and rows 59 px tall: item value 6 gives i = 5, column
                // 1, row 2, at x + 490 and y + 248.
                int i = (int)p - 1;
                float ex = x + 30 + i % 2 * 460, ey = y + 130 + i / 2 * 59;
                Box(ex, ey, 448, 54, Slate, 12);
                Icon(p, ex + 31, ey + 27, 35);
                Text(ex + 58, ey + 1, 383, 25, ItemName(p), 18, ItemColor(p));
                Text(ex + 58, ey + HitSlop, 383, 25, detail, 15, Paper, TextAnchor.MiddleLeft, false);
            }
            Stamp(chart, x, y, 968, 622);
            Heading(x + 31, y + 18, 500, 45, "Item guide", 31, Gold, TextAnchor.MiddleLeft);
            Text(x + 31, y + 62, 910, 25,
                "Sail into a barrel to fill the shared slot. Either pirate can press Q or RB to use the item.",
                18, Paper, TextAnchor.MiddleLeft);
            Text(x + 31, y + 90, 910, 25,
                "Brace during a curse warning (Shift / LB). Drop an item with G / D-pad down.",
                17, Sea, TextAnchor.MiddleLeft, false);
            Entry(Power.Hurricane, "A 3s burst of speed with weaker steering.");
            Entry(Power.Ghost, "Cleanse curses and phase through danger for 4s.");
            Entry(Power.Kraken, "Slow a rival within 60 m for 3s.");
            Entry(Power.Timber, race.Battle ? "Repair damage and extinguish sabotage." :
                "Seal leaks and mend torn sails.");
            Entry(Power.Sharks, "Disrupt a crew within 60 m for 3s.");
            Entry(Power.Whirlpool, "Drop a 7s vortex behind your ship.");
            Entry(Power.Boots, "Launch in the direction you are looking.");
            Entry(Power.Parrot, race.Heist
                ? "Steal cargo within 18 m or an item within 32 m."
                : "Steal an unused item from a rival within 32 m.");
            Entry(Power.Fog, "Cloud a rival's view within 60 m for 4s.");
            Entry(Power.Anchor, "Nearly stop a rival within 60 m for 2s.");
            Entry(Power.Compass, race.Heist ? "Reveal the next vault for ten seconds." :
                "Reverse the nearest wheel within 60 m for 3s.");
            Entry(Power.Fish, "Leap over danger and break free of grabs.");
            Entry(Power.Bomb, "Drop a 9s trap that punctures rival hulls.");
            Entry(Power.Wave, "Tear sails ahead. Brace to ride a rival wave.");
            // The back button clears powerGuide and returns to the controls page.
            if (Button(x + 30, y + 550, 908, "Back to controls", true)) powerGuide = false;
        }

        /// <summary>
        /// Draws item p as a centred square of the given size from atlas cell (int)p; with the 195
        /// px atlas each cell is 1/15 of the width, so value 3 starts at u = 0.2.
        /// </summary>
        private void Icon(Power p, float x, float y, float size)
        {
            // The atlas is built on first use if it does not exist yet.
            if (powerAtlas == null) MakePowerAtlas();
            const int cell = 13;
            float width = (float)cell / powerAtlas.width;
            GUI.DrawTextureWithTexCoords(new Rect(x - size / 2, y - size / 2, size, size),
                powerAtlas, new Rect((int)p * width, 0, width, 1));
        }

        /// <summary>
        /// Builds one strip texture of 13 px cells, one cell per shape string; each string holds 13
        /// rows of 13 characters separated by spaces.
        /// </summary>
        private void MakePowerAtlas()
        {
            const int cell = 13;
            string[] shapes = {
                "............. ...+++++++... ..+#######++. ..+##+++###+. ..+#+###++#+. ..**********. ..#+###++##+. ..#+##++###+. ..#+#######+. ..**********. ..+#++##+##+. ...++++++++.. .............",
                "....+++++.... .....+++..... ....*###*.... .....*.*..... .....*.*..... ....*...*.... ...*.*##.*... ..*.*###*.*.. ..*.##*##.*.. ..*.*..##.*.. ..*..###..*.. ...*******... .............",
                "............. ....#####.... ...#######... ..#########.. ..##oo##oo#.. ..##oo##oo#.. ..#########.. ..####oo###.. ..#########.. ..##########. .####.###.##. .##....#...#. .............",
                ".....###..... ....#####.... ...#######... ...###*###... ...#o###o#... ...*o*#*o*... ...#######... .#.#######.#. .#.#.#.#.#.#. ..##.#.#.##.. ....##.##.... ..###...###.. .............",
                "............. ......*...+.. ..+..***....# ......*...##+ .*......##o#+ ***...####++. .*..####++... ..####++...*. .##o#+....*** .##++...+..*. .++.......... ......+...... .............",
                "............. .........##.. .......###... .....#####... ....######... ...#######... ..########... ..#########.. .###########. ..~~..~~~..~. ~~..~~...~~.. ..~~..~~~..~. .............",
                "............. ....#####.... ..#########.. .###.....###. .#..#####..#. ...###..##... ..###.#..##.. ..##..##.##.. ...#####..#.. .#.......##.. ..#######.... ....###...... .............",
                "............. ...+++++..... ...#####..... ...##o##..... ...#####..... ...##o###.... ...########.. ...+++++++++. .....***..... ....*........ .....***..... ....*........ ...******....",
                "............. .....####.... ....#**###... ...##*o*##++. ...##***#++++ ...######..+. ..~~~###..... ..~~~~##..... ..~~###+..... ..~~###...... .~~.++....... .~........... .............",
                "............. ......###.... .....#####... ..#####*###.. .###*######.. .###########. ............. ..********... ............. ....########. ............. .*******..... .............",
                ".....###..... ....#...#.... ....#...#.... .....###..... ......#...... ...#######... ......#...... .#....#....#. ###...#...### .##...#...##. ..#########.. ....#####.... ......#......",
                ".....+++..... .....+o+..... ...+++++++... ..+......#+.. .+.....##..+. .+....###..+. .+...###...+. .+..***....+. .+..**.....+. ..+*......+.. ...+++++++... ............. .............",
                "............. .....+....... .....++...... ....++++..... #..#####*##.. #########o##. .###~~~###### ###########.. #..#######... .....++...... .....+....... ............. .............",
                "..........*.. .......+.***. ......+...*.. ....+++++.... ...#######... ..+++++++++.. ..##*###*##.. ..###***###.. ..##*###*##.. ..+++++++++.. ...#######... ....+++++.... .............",
                "............. .....*****... ....**###**.. ...**#####**. ..**###...**. ..*###.....*. .*####....... .*####....... **#####....** ######*****## .~~#######~~. ...~~~~~~~... .............",
            };
            int total = cell * shapes.Length;
            var pixels = new Color32[total * cell];
            for (int item = 0; item < shapes.Length; item++)
            {
                // '#' pixels take the item's own colour, so cell n uses the colour of value n and
                // matches ItemColor.
                Color color = ItemColor((Power)item);
                int index = 0;
                foreach (char ch in shapes[item])
                {
                    // Spaces only separate rows and do not advance index.
                    if (ch == ' ') continue;
                    // Rows are flipped because texture row 0 is the bottom, so the first character
                    // lands at the top-left of its cell.
                    int x = item * cell + index % cell, y = cell - 1 - index / cell;
                    // Characters map to colours: '*' Paper, '+' Gold, 'o' Ink and '~' Sea; any
                    // other character, such as '.', is transparent.
                    pixels[y * total + x] = (Color32)(ch == '#' ? color : ch == '*' ? Paper :
                        ch == '+' ? Gold : ch == 'o' ? Ink : ch == '~' ? Sea : Color.clear);
                    index++;
                }
            }
            // Point filtering keeps the 13 px art crisp when scaled, clamping avoids wrapping at
            // the strip ends, and HideAndDontSave keeps the texture out of the scene and out of
            // saves.
            powerAtlas = new Texture2D(total, cell, TextureFormat.RGBA32, false)
            { name = "Regatta power badges",
              filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp,
              hideFlags = HideFlags.HideAndDontSave };
            powerAtlas.SetPixels32(pixels);
            // No mipmaps are built, and the CPU copy is released, so the texture is no longer
            // readable afterwards.
            powerAtlas.Apply(false, true);
        }

        /// <summary>
        /// Clamps the two graphics indices, then does nothing unless they differ from the last
        /// applied pair.
        /// </summary>
        private void ApplyGraphics()
        {
            prefs.Edges = Mathf.Clamp(prefs.Edges, 0, edgeNames.Length - 1);
            prefs.Resolution = Mathf.Clamp(prefs.Resolution, 0, scales.Length - 1);
            if (appliedEdges == prefs.Edges && appliedResolution == prefs.Resolution) return;
            // On the first change, clones the active URP asset so edits never touch the project
            // asset, drops its volume profile and swaps it into QualitySettings, keeping the
            // previous pipeline for RestoreGraphics.
            if (!runtimePipeline)
            {
                var active = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
                // Without a URP asset the applied indices stay unset, so the next call tries
                // again.
                if (active == null) return;
                previousPipeline = QualitySettings.renderPipeline;
                runtimePipeline = Instantiate(active);
                runtimePipeline.volumeProfile = null;
                runtimePipeline.hideFlags = HideFlags.DontSave;
                cameraData = view.GetUniversalAdditionalCameraData();
                QualitySettings.renderPipeline = runtimePipeline;
            }
            appliedEdges = prefs.Edges;
            appliedResolution = prefs.Resolution;
            // The Edges index means 0 for none, 1 for SMAA, 2 for 4x MSAA and 3 for both.
            bool msaa = appliedEdges is 2 or 3;
            view.allowMSAA = msaa;
            runtimePipeline.msaaSampleCount = msaa ? 4 : 1;
            // scales holds percentages, so an entry of 75 would give a renderScale of 0.75.
            runtimePipeline.renderScale = scales[appliedResolution] * 0.01f;
            cameraData.antialiasing = appliedEdges is 1 or 3
                ? AntialiasingMode.SubpixelMorphologicalAntiAliasing : AntialiasingMode.None;
            cameraData.antialiasingQuality = AntialiasingQuality.High;
            // SMAA runs as a URP post-processing pass, so post-processing is on only when SMAA is
            // selected.
            cameraData.renderPostProcessing = cameraData.antialiasing != AntialiasingMode.None;
        }

        /// <summary>
        /// Puts back the saved pipeline only if the clone is still active, then destroys the clone.
        /// </summary>
        private void RestoreGraphics()
        {
            if (!runtimePipeline) return;
            if (QualitySettings.renderPipeline == runtimePipeline)
                QualitySettings.renderPipeline = previousPipeline;
            Destroy(runtimePipeline);
        }

        private static string SettingsLabel => Gamepad.current != null ? "Y   Settings" : "Settings";

        /// <summary>
        /// Reads saved prefs unless -raceCheck is present, so the self-test starts from the
        /// defaults; ApplyOptions runs either way.
        /// </summary>
        private void LoadOptions()
        {
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-raceCheck") < 0)
            {
                string saved = PlayerPrefs.GetString(SettingsKey, "");
                // FromJsonOverwrite keeps fields missing from the JSON at their current values;
                // malformed JSON raises ArgumentException, which is logged.
                if (saved.Length > 0)
                    try { JsonUtility.FromJsonOverwrite(saved, prefs); }
                    catch (ArgumentException) { Debug.LogWarning("Invalid audio settings."); }
            }
            ApplyOptions();
        }

        /// <summary>
        /// Eases the listener to half volume while paused with lan null, at 2.5 per second, so
        /// going from 1 to 0.5 takes 0.2 s; once at the target it stops changing the volume.
        /// </summary>
        private void UpdatePauseMix(float dt)
        {
            float target = paused && lan == null ? 0.5f : 1;
            if (pauseGain == target) return;
            pauseGain = Mathf.MoveTowards(pauseGain, target, 2.5f * dt);
            // Uses the same formula as ApplyOptions, so both agree on the volume.
            AudioListener.volume = prefs.Master * 0.25f * pauseGain;
        }

        private void ApplyOptions()
        {
            // Master is a level scaled by 0.25, so level 4 is full volume; multiplying by
            // pauseGain keeps the pause dip when options change during a pause.
            AudioListener.volume = prefs.Master * 0.25f * pauseGain;
            ApplyGraphics();
            feedback.Music = prefs.Music * 0.25f;
            feedback.Effects = prefs.Effects * 0.25f;
            feedback.Voices = prefs.Voices * 0.25f;
            // The Calm setting goes to both scenery and fleet.
            scenery.Calm = fleet.Calm = prefs.Calm;
        }

        // A volume or feel level runs 0–4: left and right step it, and A steps up, wrapping to 0.
        static void Level(ref int level, int delta, bool toggle) => level = toggle ? (level + 1) % 5 : Mathf.Clamp(level + delta, 0, 4);
        static void Flip(ref bool on, bool toggle) { if (toggle) on = !on; }

        private void OpenOptions()
        {
            options = true;
            optionIndex = 0;
        }

        /// <summary>
        /// Handles gamepad input for the options screen and returns true when it used this frame's
        /// input. While the screen is closed, Y opens it only if no other menu is up and the game
        /// is either paused, or in the lobby with lan null.
        /// </summary>
        private bool HandleOptions(Keyboard kb, Gamepad pad)
        {
            if (!options)
            {
                if (!Tap(pad?.buttonNorth) || choosing || wardrobe || help || lanMenu ||
                    !paused && (!race.Lobby || lan != null)) return false;
                OpenOptions();
                return true;
            }
            // Leaving the menu, a finished race, Escape, Start or B closes the screen and saves.
            if (!Menu || race.Done || Tap(kb?.escapeKey) || Tap(pad?.startButton) || Tap(pad?.buttonEast)) { SaveOptions(); return true; }
            // The 13 rows wrap: pressing up on row 0 gives (0 + 12) % 13 = 12.
            if (Tap(pad?.dpad.up)) optionIndex = (optionIndex + 13 - 1) % 13;
            if (Tap(pad?.dpad.down)) optionIndex = (optionIndex + 1) % 13;
            int delta = Tap(pad?.dpad.left) ? -1 : Tap(pad?.dpad.right) ? 1 : 0;
            bool toggle = Tap(pad?.buttonSouth);
            // Moving between rows alone needs no re-apply.
            if (delta == 0 && !toggle) return true;
            // Left and right change the value and A toggles; rows 5 and 6 only move by delta and
            // clamp, so A does nothing on them.
            switch (optionIndex)
            {
                case 0: Level(ref prefs.Master, delta, toggle); break;
                case 1: Level(ref prefs.Music, delta, toggle); break;
                case 2: Level(ref prefs.Effects, delta, toggle); break;
                case 3: Level(ref prefs.Voices, delta, toggle); break;
                case 4: Flip(ref prefs.Captions, toggle); break;
                case 5: prefs.Edges = Mathf.Clamp(prefs.Edges + delta, 0, edgeNames.Length - 1); break;
                case 6: prefs.Resolution = Mathf.Clamp(prefs.Resolution + delta, 0, scales.Length - 1); break;
                case 7: Level(ref prefs.Sensitivity, delta, toggle); break;
                case 8: Level(ref prefs.Rumble, delta, toggle); break;
                case 9: Flip(ref prefs.Invert, toggle); break;
                case 10: Flip(ref prefs.Calm, toggle); break;
                case 11: Flip(ref prefs.Contrast, toggle); break;
                case 12: Flip(ref prefs.TogglePatch, toggle); break;
            }
            // Each change is applied immediately, so the player hears and sees it while still in
            // the menu.
            ApplyOptions();
            return true;
        }

        /// <summary>
        /// Closes the screen and stores prefs as JSON, except during the self-test when checking is
        /// set.
        /// </summary>
        private void SaveOptions()
        {
            options = false;
            if (checking) return;
            PlayerPrefs.SetString(SettingsKey, JsonUtility.ToJson(prefs));
            PlayerPrefs.Save();
        }
    }
}
