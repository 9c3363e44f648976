/*
 * Draws the immediate-mode menu screens for connecting, the crew lobby and the results, and steers
 * the spectator camera once the local ship has finished or sunk. Roster chooses the screen: a
 * waiting card until the party is ready, a time card or standings after a race, and otherwise the
 * lobby. The lobby and results screens both reuse Ballot for mode and course votes, while Seat and
 * Rule turn clicks into seat swaps and rule changes that only the authority can make. Seats 0–3
 * are ship skippers and seats 4–7 are their mates, so seat s + 4 crews ship s. Fields such as
 * sourceSeat, watched, readyTime and inviteCopied carry state from one call to the next.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Regatta
{
    public sealed partial class RegattaGame : MonoBehaviour
    {
        void ConnectionPanel(float x, float y)
        {
            Backdrop(new Color(0.01f, 0.06f, 0.12f, 0.35f));
            bool full = online && (relayAddress.Trim().StartsWith("wss://", StringComparison.OrdinalIgnoreCase) ||
                relayAddress.Trim().StartsWith("ws://", StringComparison.OrdinalIgnoreCase));
            if (full) y -= 40;
            Stamp(chart, x, y, 840, full ? 592 : 512);
            Stamp(wheel, x + 386, y - 32, 68, 68);
            Heading(x, y + 34, 840, 52, "Gather your crew", 36, Gold);
            // Switching between LAN and Online clears any message left by a previous paste, so a
            // stale result doesn't sit under the other mode's fields.
            if (Button(x + 48, y + 100, 168, "LAN", !online)) { online = false; pasteMessage = null; }
            if (Button(x + 228, y + 100, 168, "Online", online)) { online = true; pasteMessage = null; }
            if (Button(x + 617, y + 100, 175, "Paste invite", false)) PasteInvite();
            // The crew name is read from PlayerPrefs only the first time, while displayName is
            // still null. After that, the text field owns the value and the name is capped at 12
            // characters.
            if (displayName == null) displayName = PlayerPrefs.GetString("CrewName", "");
            GUI.SetNextControlName("CrewName");
            displayName = GUI.TextField(new Rect(x + 408, y + 104, 196, 39), displayName, 12, edit);
            // Placeholder text only shows when the name is empty and the field doesn't have focus,
            // so it disappears as soon as the player clicks into it.
            if (displayName.Length == 0 && GUI.GetNameOfFocusedControl() != "CrewName")
                Text(x + 420, y + 105, 170, 38, "Pirate name", 16, Mist, TextAnchor.MiddleLeft, true);
            if (full)
            {
                // Connect starts the join, and returning at once skips drawing the rest of a panel
                // that is being left.
                if (Button(x + 48, y + 163, 220, "Quick Join", true)) { Connect(false, false, true); return; }
                Text(x + 289, y + 159, 503, 54, "Join the busiest public lobby or host a new one.\nJoin mid-match when a seat opens up.", 16, Paper);
                Box(x + 48, y + 227, 744, 2, Edge, 0);
                y += 80;
            }
            Text(x + 48, y + 163, 358, 24, online ? "RELAY HOSTNAME  /  OPTIONAL PORT" : "HOST IPv4 ADDRESS TO JOIN",
                14, Mist, TextAnchor.MiddleLeft, true);
            GUI.SetNextControlName("HostAddress");
            Rect address = new Rect(x + 48, y + 191, 348, 40);
            // The relay field allows 255 characters for a hostname and optional port. The LAN
            // field allows 15, the length of the longest dotted IPv4 address.
            if (online) relayAddress = GUI.TextField(address, relayAddress, 255, edit);
            else this.address = GUI.TextField(address, this.address, 15, edit);

            if (online)
            {
                Text(x + 444, y + 163, 348, 24, "ROOM CODE TO JOIN", 14, Mist, TextAnchor.MiddleLeft, true);
                GUI.SetNextControlName("Invite");
                invite = GUI.TextField(new Rect(x + 444, y + 191, 348, 40), invite, 24, edit);
            }
            else Text(x + 444, y + 172, 348, 64, "Sail on the same local network.\nHosting? Leave the address as it is.", 17, Paper);
            string focused = GUI.GetNameOfFocusedControl();
            // True when any of the three named text fields has focus. It is the negated form of
            // focused being one of HostAddress, Invite or CrewName.
            addressFocused = !(focused != "HostAddress" && focused != "Invite" && focused != "CrewName");
            Box(x + 48, y + 253, 744, 2, Edge, 0);
            Box(x + 419, y + 276, 2, 123, Edge, 0);
            Heading(x + 48, y + 268, 348, 38, "Captain a room", 25, Gold);
            Text(x + 48, y + 306, 348, 28, "Share your invite from the lobby.", 16, Mist, TextAnchor.MiddleCenter);
            // The host button is highlighted only when Quick Join isn't offered, since Quick Join
            // is then the primary action.
            if (Button(x + 48, y + 351, 348, online ? "Host private room" : "Host LAN", !full)) { Connect(true, false, false); return; }
            // Steps backwards through the ship choices -1..3 with wrap-around, where -1 means any
            // ship. For example, -1 gives (4 % 5) - 1 = 3, and 0 gives (5 % 5) - 1 = -1.
            if (Button(x + 444, y + 280, 52, "<", false)) preferredShip = (preferredShip + 5) % 5 - 1;
            // Steps forwards with wrap-around. For example, -1 gives (1 % 5) - 1 = 0, and 3 gives
            // (5 % 5) - 1 = -1.
            if (Button(x + 740, y + 280, 52, ">", false)) preferredShip = (preferredShip + 2) % 5 - 1;
            Heading(x + 496, y + 279, 244, 46, preferredShip >= 0 ? Names[preferredShip] : "Any ship", 24,
                preferredShip >= 0 ? Fleet.Tint(preferredShip) : Paper);
            if (Button(x + 444, y + 351, 169, "Join as skipper", false)) { Connect(false, false, false); return; }
            if (Button(x + 623, y + 351, 169, "Join as mate", false)) { Connect(false, true, false); return; }
            // Leaving the panel clears both the error and the paste message, so neither shows
            // again on return.
            if (Button(x + 48, y + 428, 158, "Back", false)) { error = pasteMessage = null; lanMenu = false; }
            Text(x + 222, y + 428, 570, 44, pasteMessage ?? "A mate joins a ship that already has a skipper.",
                16, Sea, TextAnchor.MiddleRight);
        }
        void UpdateSpectator(Keyboard kb, Gamepad pad)
        {
            // Spectating is off in the lobby and after the race ends. While racing, it starts only
            // once the local boat has finished, or 2.2 s after it went out. && binds tighter than
            // ||, so the timing test applies only mid-race.
            if (race.Lobby || race.Done || Boat.Finish <= 0f && (!Boat.Out || race.Time - Boat.OutAt < 2.2f))
            {
                watched = -1; return;
            }

            // The camera cycles through the three presets used by WatchShip. It is frozen while
            // paused.
            if (!paused && (touchCentre || Tap(kb?.cKey) || Tap(pad?.rightStickButton)))
                spectatorCamera = (spectatorCamera + 1) % 3;
            // A touch direction takes priority over keys. Left gives -1, right gives +1, and 0
            // means no request.
            int direction = touchWatch != 0 ? touchWatch :
                Tap(kb?.leftArrowKey) || Tap(pad?.dpad.left) ? -1 :
                Tap(kb?.rightArrowKey) || Tap(pad?.dpad.right) ? 1 : 0;
            // A ship that can still be watched is kept unless the player asks to switch. A ship
            // that can no longer be watched, or no current ship at all, falls through to a new
            // search.
            if (watched >= 0 && CanWatch(watched) && (paused || direction == 0)) return;
            // The search starts from the watched ship, or from the local owner's ship when none is
            // watched.
            int point = watched < 0 ? Owner : watched;
            watched = -1;
            for (int i = 0; i < 4; i++)
            {
                // Adding 4 keeps the modulo non-negative. For example, point 0 stepping by -1
                // gives (0 + 4 - 1) % 4 = 3. A direction of 0 steps forwards. The fourth step
                // lands back on the start ship, so it is tried last. If none pass CanWatch,
                // watched stays -1.
                point = (point + 4 + (direction < 0 ? -1 : 1)) % 4;
                if (CanWatch(point)) { watched = point; return; }
            }
        }
        void WatchShip()
        {
            // Indexes Poses by watched, so it needs a valid ship index.
            var pose = motion.Poses[watched];
            // Preset 1 orbits 72° to the side, preset 2 is a high overhead view, and the default
            // is a low chase view behind the hull.
            var (pitch, yaw, distance) = spectatorCamera switch
            {
                1 => (13f, 72f, 24f),
                2 => (66f, 0f, 42f),
                _ => (23f, 0f, 22f),
            };
            // pose.Heading is in radians; 57.29578 is 180/π, converting it to degrees for
            // Quaternion.Euler.
            Quaternion rotation = Quaternion.Euler(pitch, pose.Heading * 57.29578f + yaw, 0f);
            // The camera sits distance units behind a point 4 units above the hull's altitude,
            // along the rotated back axis, and looks along the same rotation.
            view.transform.SetPositionAndRotation(At(pose.Hull, 4f + pose.Altitude) + rotation * new Vector3(0f, 0f, -distance), rotation);
            view.fieldOfView = spectatorCamera == 1 ? 51 : 65;
        }
        void Roster()
        {
            // A new connection object, or being outside the lobby, clears the pending seat move
            // and the copy confirmation, so they can't carry over into another room or round.
            if (!ReferenceEquals(rosterConnection, lan) || !race.Lobby)
            {
                rosterConnection = lan;
                sourceSeat = -1;
                inviteCopied = 0;
            }
            if (!PartyReady)
            {
                float x = width / 2 - 245, y = height / 2 - 124;
                Stamp(chart, x, y, 490, 248);
                Stamp(compass, x + 212, y - 18, 66, 66);
                // The waiting card shows a matchmaking search, the authority opening a room, or a
                // guest waiting for a seat, in that order of priority.
                Heading(x, y + 50, 490, 52, relay?.Matching == true ? "Finding a crew" : Authority ? "Opening room" : "Joining crew", 31, Gold);
                Text(x, y + 106, 490, 28, relay?.Matching == true ? "Looking for an open public lobby..." : Authority ? "Requesting an invite code…" : "Waiting for a seat on board…",
                    17, Paper, TextAnchor.MiddleCenter, true);
                if (Button(x + 132, y + 162, 226, "Cancel", false)) Home(null);
                return;
            }
            // A finished solo time trial gets its own card instead of the standings.
            if (race.Done && Trial)
            {
                TimeCard();
                return;
            }
            if (race.Done) { Standings(); return; }
            CrewLobby();
        }
        void CrewLobby()
        {
            float x = width / 2 - 480, y = height / 2 - 308;
            Stamp(chart, x - 34, y, 1028, 616);
            Stamp(compass, x, y + 18, 68, 68);
            Heading(x + 80, y + 19, 395, 46, relay?.PublicRoom == true ? "Quick Join  /  Public" : "Assemble the crews", 32, Gold, TextAnchor.MiddleLeft);
            int people = 0;
            // Counts human-occupied seats out of all 8 skipper and mate seats.
            for (int pirate = 0; pirate < 8; pirate++) if (lan.Human(pirate)) people++;
            Text(x + 82, y + 60, 432, 23, $"{people} / {8} pirates     •     " +
                $"You’re #{lan.PlayerNumber(Local)}   /   " + (Local < 4 ? "Skipper" : "Mate"), 16, Paper, TextAnchor.MiddleLeft, true);
            // The shareable link is the relay room code when a relay is in use. On LAN, the host
            // shows its own local address and a guest shows the address it typed.
            string link = relay != null ? relay.Code : Authority ? localAddress : address;
            if (!string.IsNullOrEmpty(link))
            {
                Text(x + 495, y + 35, 116, 36, relay != null ? "ROOM CODE" : "LAN ADDRESS", 14, Mist, TextAnchor.MiddleRight, true);
                Heading(x + 620, y + 27, 216, 48, link, 21, Sea);
                if (Button(x + 844, y + 29, 116, Time.unscaledTime < inviteCopied ? "Copied" : "Copy", false))
                {
                    // On a relay, the copied text is the relay address and the code separated by a
                    // space, so one paste carries both.
                    GUIUtility.systemCopyBuffer = relay == null ? link : relayAddress.Trim() + " " + link;
                    // The button reads "Copied" for 1.6 s of unscaled time, which still counts
                    // while the game is paused.
                    inviteCopied = Time.unscaledTime + 1.6f;
                }
            }
            else
            {
                Text(x + 520, y + 26, 440, 27, relay == null ? "LOCAL NETWORK" : "PRIVATE ROOM", 15, Sea, TextAnchor.MiddleRight, true);
                Text(x + 520, y + 53, 440, 26, relay == null && Authority ? "Friends join with your IPv4 address." : "The host starts the race.", 16, Mist, TextAnchor.MiddleRight);
            }
            Box(x, y + 95, 960, 2, Edge, 0);
            // Drops a pending move if the selected guest has left, since that seat is no longer
            // human.
            if (sourceSeat >= 0 && !lan.Human(sourceSeat)) sourceSeat = -1;
            Text(x + 14, y + 113, 92, 26, "SHIP", 15, Mist, TextAnchor.MiddleLeft, true);
            Text(x + 127, y + 113, 180, 26, "SKIPPER", 15, Mist, TextAnchor.MiddleLeft, true);
            Text(x + 351, y + 113, 156, 26, "MATE", 15, Mist, TextAnchor.MiddleLeft, true);
            for (int ship = 0; ship < 4; ship++)
            {
                float row = y + 145 + ship * 57;
                Box(x, row, 555, 50, Slate, 7);
                Box(x, row + 6, 6, 38, Fleet.Tint(ship), 3);
                Text(x + 16, row, 90, 50, Names[ship], 18, Fleet.Tint(ship), TextAnchor.MiddleLeft, true);
                // Each ship row holds its skipper seat (ship) and its mate seat (ship + 4).
                Seat(x + 110, row + 4, ship);
                Seat(x + 334, row + 4, ship + 4);
            }
            // Crew management is only offered when this instance is the authority and the host
            // sits in seat 0.
            if (Authority && lan.HostSeat == 0)
            {
                string note = people == 1 ? "Bots sail until your friends join." :
                    sourceSeat < 0 ? "Select a guest to move." : $"Select a seat for {PirateName(sourceSeat)}.";
                Text(x + 3, y + 377, 365, 45, note, 17, sourceSeat < 0 ? Mist : Gold, TextAnchor.MiddleLeft);
                if (people > 1 && sourceSeat < 0 && Button(x + 273, y + 377, 132, "Balance", false)) lan.Balance(race);
                // With no selection, this button shuffles crews. With a selection, it only
                // cancels. Either way the selection is cleared.
                if (people > 1 && Button(x + 416, y + 377, 139, sourceSeat < 0 ? "Shuffle" : "Cancel", false))
            { if (sourceSeat < 0) lan.Shuffle(race); sourceSeat = -1; }
            }
            else Text(x + 3, y + 377, 552, 45, "The host assigns crews. Bots sail unclaimed ships.", 16, Mist);
            Box(x + 577, y + 116, 1, 302, Edge, 0);
            Ballot(x + 600, y + 110);
            Party party = race.Party;
            string rule = party.Mode switch
            {
                Mode.GrandPrix => $"Prix ×{party.Heats}",
                Mode.Treasure => "Heist",
                Mode.Battle => "Crew Battle",
                Mode.Afloat => "Afloat",
                Mode.Chaos => "Chaos",
                _ => "Race",
            };
            // Rule returns true only for the authority, so guests see these values but can't
            // change them.
            if (Rule(x, y + 437, "Mode", rule)) { RotateRules(); }
            // Limit is in seconds, so 150 shows as 2:30. Each click moves to the next entry of
            // Party.Limits with wrap-around. A value not in the list gives an IndexOf of -1 and
            // restarts at the first entry.
            if (Rule(x + 243, y + 437, "Timer", $"{party.Limit / 60}:{party.Limit % 60:00}"))
                party.Limit = Party.Limits[(Array.IndexOf(Party.Limits, party.Limit) + 1) % Party.Limits.Length];
            if (Rule(x + 486, y + 437, "Items", party.Items ? "On" : "Off")) party.Items = !party.Items;
            if (Rule(x + 729, y + 437, "Voting", party.Voting ? "On" : "Off"))
            {
                // Turning voting on or off wipes every mode vote and course vote to -1.
                party.Voting = !party.Voting; Array.Fill(party.ModeVotes, -1); Array.Fill(party.Votes, -1);
            }
            Box(x, y + 511, 960, 2, Edge, 0);
            Text(x, y + 531, 405, 46, NextRound(), 17, Sea, TextAnchor.MiddleLeft, true);
            // Only the authority can start the match; guests see just the Leave button here.
            if (Authority && Button(x + 425, y + 531, 324, "Start match", true)) StartRace();
            if (Button(x + 763, y + 531, 197, "Leave", false)) Home(null);
        }
        void Seat(float x, float y, int seat)
        {
            bool human = lan.Human(seat), selected = sourceSeat == seat;
            // A seat is clickable for the authority when host is seat 0 and the seat isn't the
            // host's own. It qualifies when it is the current selection, when nothing is selected
            // and it holds a human, or when a selection exists and CanSwap allows moving there.
            bool movable = Authority && seat != lan.HostSeat && lan.HostSeat == 0 &&
                (selected || (sourceSeat < 0 ? human : lan.CanSwap(race, sourceSeat, seat)));
            var area = new Rect(x, y, 213, 42);
            bool hover = movable && area.Contains(Event.current.mousePosition);
            if (selected || hover) Box(x, y, 213, 42, selected ? Gold : Sea, 6);
            else if (movable) Box(x, y, 213, 42, Ink, 6);
            string tag = seat == Local ? "You" : seat == lan.HostSeat ? "Host" : human ? "Ready" : "";
            string body = human ? $"#{lan.PlayerNumber(seat)}  {PirateName(seat)}" :
                seat < 4 ? "Bot" : "Open";
            Color color = selected || hover ? Ink : human ? Paper : Mist;
            Text(x + 12, y, 128, 42, body, 17, color, TextAnchor.MiddleLeft, human);
            if (tag.Length > 0) Text(x + 130, y, 69, 42, tag, 15, selected || hover ? Ink : seat == Local ? Sea : Mist, TextAnchor.MiddleRight, true);
            // An invisible button over the seat area captures the click without drawing anything
            // itself.
            if (movable && GUI.Button(area, GUIContent.none, GUIStyle.none))
            {
                // The first click picks the source seat. The second click swaps with another seat,
                // or cancels when it lands on the same seat, and both clear the selection.
                if (sourceSeat < 0) sourceSeat = seat;
                else { if (!selected) lan.Swap(race, sourceSeat, seat); sourceSeat = -1; }
            }
        }
        bool Rule(float x, float y, string title, string value)
        {
            var area = new Rect(x, y, 231, 56);
            bool hover = Authority && area.Contains(Event.current.mousePosition);
            Box(x, y, 231, 56, hover ? Gold : Ink, 7);
            Text(x + 18, y, 90, 56, title, 17, hover ? Ink : Mist, TextAnchor.MiddleLeft, true);
            Text(x + 91, y, 99, 56, value, 17, hover ? Ink : Paper, TextAnchor.MiddleRight, true);
            if (Authority) Text(x + 194, y, 30, 56, ">", 17, hover ? Ink : Gold, TextAnchor.MiddleCenter, true);
            // Returns a click only for the authority. Other players see the card without the arrow
            // or hover highlight.
            return Authority && GUI.Button(area, GUIContent.none, GUIStyle.none);
        }
        void Rematch(float dt)
        {
            // Both counts reset at every call, so they stay 0 when not on a finished race screen
            // with a ready party.
            presentPlayers = readyPlayers = 0;
            if (lan != null && PartyReady && race.Done && !race.Lobby)
            {
                for (int seat = 0; seat < 8; seat++) if (lan.Human(seat)) presentPlayers++;
                readyPlayers = race.Party.ReadyCount(race.Humans);
            }
            // Needs at least 2 humans and a strict majority ready. With 4 present, 2 ready gives 4
            // <= 4 and resets the countdown, while 3 ready gives 6 > 4 and lets it run.
            if (presentPlayers < 2 || readyPlayers * 2 <= presentPlayers) { readyTime = 0; return; }
            // readyTime also advances for guests so they can show the countdown, but only the
            // authority starts the race once it reaches 3 s.
            if ((readyTime += dt) >= 3f && Authority) { readyTime = 0; StartRace(); }
        }
        /// <summary>
        /// Shows the mode and course the current votes and settings resolve to, joined with a
        /// slash.
        /// </summary>
        string NextRound() => ModeNames[(int)race.Party.ResolveMode(race)] + "  /  " + Tracks.Names[race.Party.ResolveTrack(race)];
        void Ballot(float x, float y)
        {
            Party party = race.Party;
            for (int tab = 0; tab < 2; tab++)
            {
                // modeTab is true for the Game mode tab and false for the Course tab.
                bool selected = modeTab == (tab == 0);
                var area = new Rect(x + tab * 181, y, 179, 33);
                Box(area.x, y, 179, 33, selected ? Gold : Ink, 5);
                Text(area.x, y, 179, 33, tab == 0 ? "Game mode" : "Course", 16, selected ? Ink : Paper, TextAnchor.MiddleCenter, true);
                if (GUI.Button(area, GUIContent.none, GUIStyle.none)) modeTab = tab == 0;
            }
            // Course votes are open whenever voting is on. Mode votes also need ChangeAllowed.
            bool voting = party.Voting && (!modeTab || party.ChangeAllowed);
            int[] picks = modeTab ? party.ModeVotes : party.Votes;
            // The authority reads its own vote from the shared arrays. A guest reads its locally
            // held vote, which it writes itself below.
            int mine = Authority ? picks[Local] : modeTab ? lan.ModeVote : lan.Vote;
            int current = modeTab ? (int)party.ResolveMode(race) : party.ResolveTrack(race);
            // The mode list shows one fewer entry than ModeNames because one index is skipped
            // below. The course list always has 5 rows.
            int count = modeTab ? ModeNames.Length - 1 : 5;
            // Rows share 222 px in the lobby and 198 px after a race. For example, 5 courses in
            // the lobby get 44.4 px each.
            float height = (race.Done ? 198 : 222) / (float)count;
            for (int row = 0; row < count; row++)
            {
                // On the mode tab, rows from 4 onwards map to row + 1, so mode index 4 is never
                // offered.
                int option = modeTab && row >= 4 ? row + 1 : row;
                var area = new Rect(x, y + 37 + height * row, 360, height - 2);
                bool selected = voting && option == mine, hover = voting && area.Contains(Event.current.mousePosition);
                Box(x, area.y, 360, area.height, selected ? Sea : hover ? Gold : Slate, 5);
                Color text = selected || hover ? Ink : Paper;
                // A gold bar marks the option the party currently resolves to, whether or not
                // voting is on.
                if (option == current) Box(x, area.y + 4, 4, area.height - 8, Gold, 2);
                Text(x + 12, area.y, 230, area.height, modeTab ? ModeNames[option] : Tracks.Names[option], 16, text, TextAnchor.MiddleLeft, true);
                int votes = 0;
                // The local seat is counted with mine so a guest's own pick shows right away, even
                // before it appears in the shared array.
                for (int seat = 0; seat < 8; seat++) if (lan.Human(seat) && (seat == Local ? mine : picks[seat]) == option) votes++;
                Text(x + 244, area.y, 102, area.height, voting ? (selected ? "Voted   " : "Vote   ") + votes : option == current ? "Locked" : "",
                    15, text, TextAnchor.MiddleRight, true);
                if (voting && GUI.Button(area, GUIContent.none, GUIStyle.none))
                {
                    // Clicking the option already voted for withdraws the vote by setting it to
                    // -1.
                    int pick = selected ? -1 : option;
                    if (Authority) picks[Local] = pick;
                    else if (modeTab) lan.ModeVote = pick;
                    else lan.Vote = pick;
                }
            }
            // In the lobby the track picker is drawn under the ballot. After a race, the resolved
            // next round is shown instead.
            if (!race.Done) { TrackPicker(x, y + 263, 360); return; }
            Text(x, y + 237, 360, 34, NextRound(), 16, Sea, TextAnchor.MiddleLeft, true);
        }
        void Podium(float x, float y, float span)
        {
            float Column = span / 3;
            for (int ship = 0; ship < 4; ship++)
            {
                int place = race.Party.Rank(race, ship);
                if (place > 3) continue;
                // First place takes the middle column, second the left and third the right. Each
                // lower place starts 35 px further down towards a shared base at y + 254. For
                // example, place 2 gives top = y + 121 and a box 133 px tall.
                float column = x + (place == 1 ? 1 : place == 2 ? 0 : 2) * Column, top = y + 86 + 35 * (place - 1);
                Color gold = place == 1 ? Gold : place == 2 ? Mist : new Color32(219, 147, 91, 255);
                Box(column + 3, top, Column - 6, y + 254 - top, Slate, 7);
                Box(column + 3, top, Column - 6, 5, gold, 2);
                Stamp(doubloon, column + Column / 2 - 32, top - 72, 64, 64);
                Heading(column, top - 72, Column, 64, place.ToString(), 27, gold);
                Heading(column, top + 9, Column, 38, Names[ship], 21, Fleet.Tint(ship));
                // Compares ship with Local, so "You" only appears when the local seat is that
                // ship's skipper seat.
                string pilot = ship == Local ? "You" : lan != null && lan.Human(ship) ? PirateName(ship) : "Bot";
                Text(column, top + 43, Column, 24, pilot, 16, Paper, TextAnchor.MiddleCenter, true);
                // The mate's name is shown only when seat ship + 4 is active.
                if (race.Active(ship + 4))
                    Text(column, top + 66, Column, 24, PirateName(ship + 4), 15, Mist, TextAnchor.MiddleCenter, true);
            }
        }
        void Standings()
        {
            Party party = race.Party;
            // solo means there is no network connection, and cup means a multi-heat Grand Prix.
            bool solo = lan == null, cup = party.Heats > 1, final = party.Complete;
            // Multiplayer uses a 960 px panel whose left 555 px hold the results, which leaves
            // room on the right for the ballot.
            float span = solo ? 610 : 960, x = (width - span) / 2, y = height / 2 - 308, boxSpan = solo ? span : 555;
            Stamp(chart, x - 34, y, span + 68, 616);
            Stamp(doubloon, x, y + 20, 70, 70);
            // In a cup, the badge shows the overall cup rank rather than this heat's finish. Any
            // rank past 3 reads "4th".
            int point = cup ? party.Rank(race, Owner) : race.Rank(Owner);
            Heading(x, y + 20, 70, 70, race.Draw ? "–" : point switch { 1 => "1st", 2 => "2nd", 3 => "3rd", _ => "4th" }, 22, Gold);
            // The title is chosen in order: draw, arena modes by mode name, single race, finished
            // cup, and otherwise the heat counter.
            string title = race.Draw ? "Draw" : race.Arena ? ModeNames[(int)party.Mode] : !cup ? "Race results" : final ? "Cup results" : $"Heat {party.Heat} of {party.Heats}";
            Heading(x + 84, y + 18, boxSpan - 240, 46, title, 28, Gold, TextAnchor.MiddleLeft);
            Text(x + 86, y + 60, boxSpan - 240, 26, Tracks.Names[race.Track] + (race.Draw ? "    /    No survivors" :
                race.Battle ? "    /    Highest crew score wins" : race.Arena ?
                party.Mode == Mode.Afloat ? "    /    Last ship standing" : "    /    Most banked gold wins" :
                cup ? $"    /    Your crew earned {party.Points[Owner]} points" : $"    /    {Boat.Gate} gates cleared"), 16, Paper, TextAnchor.MiddleLeft, true);
            if (!solo) Text(x + 585, y + 24, 375, 57, (Local < 4 ? "Skipper   /   " : "Mate   /   ") + PirateName(Local),
                18, Sea, TextAnchor.MiddleRight, true);
            Box(x, y + 102, span, 2, Edge, 0);
            // A draw hides the Podium/Scores toggle and always shows the score table.
            if (!race.Draw && Button(x + boxSpan - 151, y + 16, 151, showTable ? "Podium" : "Scores", false)) showTable = !showTable;
            if (!showTable && !race.Draw) Podium(x, y + 117, boxSpan);
            else ScoreTable(x, y, boxSpan, party, cup);
            Text(x + boxSpan - 152, y + 60, 152, 26, $"+{profile.LastGold} gold", 16, Gold, TextAnchor.MiddleRight, true);
            ResultsActions(x, y, span, solo, party, cup, final);
        }
        void ScoreTable(float x, float y, float span, Party party, bool cup)
        {
            Text(x + 15, y + 122, 58, 24, cup ? "CUP" : "#", 14, Mist, TextAnchor.MiddleLeft, true);
            Text(x + 76, y + 122, 176, 24, "CREW", 14, Mist, TextAnchor.MiddleLeft, true);
            Text(x + span - 264, y + 122, 148, 24, race.Arena ? "STATUS" : cup ? "HEAT FINISH" : "FINISH", 14, Mist, TextAnchor.MiddleRight, true);
            Text(x + span - 103, y + 122, 85, 24, race.Battle ? "SCORE" : race.Arena ? party.Mode == Mode.Afloat ? "TIME" : "GOLD" :
                cup ? "POINTS" : "GATES", 14, Mist, TextAnchor.MiddleRight, true);
            for (int ship = 0; ship < 4; ship++)
            {
                int finish = race.Rank(ship), point = cup ? party.Rank(race, ship) : finish;
                // Rows are placed by rank rather than ship index, 55 px apart. In a cup, rank 3
                // gives row = y + 266.
                float row = y + 156 + (point - 1) * 55;
                Ship boat = race.Ships[ship];
                Box(x, row, span, 48, Slate, 6);
                Box(x, row + 5, 6, 38, Fleet.Tint(ship), 3);
                if (race.Draw) Text(x + 13, row, 40, 48, "–", 18, Mist, TextAnchor.MiddleCenter, true);
                else if (point == 1) { Stamp(doubloon, x + 13, row + 4, 40, 40); Heading(x + 13, row + 4, 40, 40, "1", 19, Gold); }
                else Text(x + 13, row, 40, 48, point.ToString(), 18, Mist, TextAnchor.MiddleCenter, true);
                string pilot = Names[ship] + (race.Active(ship + 4) ? "  +  " + Mates[ship] : "");
                Text(x + 76, row, 166, 48, pilot, 18, Fleet.Tint(ship), TextAnchor.MiddleLeft, true);
                if (Owner == ship) Text(x + 243, row, 48, 48, "You", 14, Sea, TextAnchor.MiddleLeft, true);
                // A boat with no positive finish time shows DNF.
                string time = boat.Finish > 0 ? $"{boat.Finish:F2} s" : "DNF";
                // In arena modes the status is chosen in order: the non-draw winner, then sunk,
                // loaded with cargo, or afloat. Cup rows show this heat's finish place next to the
                // time.
                Text(x + span - 264, row, 148, 48, race.Arena ? finish == 1 && !race.Draw ? "Winner" : boat.Out ? "Sunk" : boat.Cargo ? "Loaded" : "Afloat" :
                    cup ? $"#{finish}    {time}" : time, 17, Paper, TextAnchor.MiddleRight, true);
                // The last column depends on the mode. Battle shows the crew score, and Afloat
                // shows survival time, which is OutAt for a sunk boat and the race time otherwise.
                // Other arena modes show deliveries, a cup shows points, and a plain race shows
                // gates cleared out of the total.
                Text(x + span - 103, row, 85, 48, race.Battle ? boat.BattleScore.ToString() : race.Arena ?
                    party.Mode == Mode.Afloat ? $"{(boat.Out ? boat.OutAt : race.Time):F1}s" : boat.Delivered.ToString() :
                    cup ? party.Points[ship].ToString() : $"{boat.Gate}/{race.Gates.Length}",
                    18, cup ? Gold : Paper, TextAnchor.MiddleRight, true);
            }
        }
        void ResultsActions(float x, float y, float w, bool solo, Party party, bool cup, bool final)
        {
            if (!solo)
            {
                Box(x + 577, y + 118, 1, 266, Edge, 0);
                Ballot(x + 600, y + 114);
            }
            ShowAwards(x, y + 391, w);
            Box(x, y + 501, w, 2, Edge, 0);
            if (!solo)
            {
                // The authority's rematch flag lives in the shared Again array, while a guest
                // keeps its own on the connection.
                bool again = Authority ? party.Again[Local] : lan.Again;
                // Once Rematch has started counting, the label shows the whole seconds left. For
                // example, readyTime 0.4 gives CeilToInt(2.6) = 3.
                string rematch = readyTime > 0 ? $"Starting in {Mathf.CeilToInt(3 - readyTime)}" :
                    (again ? "Ready" : "Rematch") + $"   {readyPlayers}/{presentPlayers}";
                if (Button(x, y + 528, 258, rematch, again)) { if (Authority) party.Again[Local] = !again; else lan.Again = !again; }
                // Start now skips the majority countdown, and only the authority gets it.
                if (Authority && Button(x + 270, y + 528, w * .61f - 276, "Start now", true)) StartRace();
                if (!Authority) Text(x + 274, y + 528, 300, 46, "Majority starts the next round", 16, Mist, TextAnchor.MiddleLeft, true);
            }
            else if (Button(x, y + 528, w * .61f - 6, cup && !final ? "Next heat" : "Play again", true)) StartRace();
            // The exit button fills the right 39% of the row, matching the 61% given to the
            // primary buttons on its left.
            if (Button(x + w * .61f + 6, y + 528, w * .39f - 6, solo ? "Main menu" : "Leave", false)) Home(null);
        }
    }
}
