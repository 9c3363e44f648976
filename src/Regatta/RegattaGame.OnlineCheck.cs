/*
 * Runs a scripted online self-check as a coroutine: the game hosts a relay room, then a second
 * in-process RelaySession joins as a guest, polling and sending once per frame to mirror the host
 * into its own Race copy. The host forces race states directly (finish flags, clock, remaining
 * time) and calls Verify after each stage to record whether the guest saw the expected spectating,
 * standings, profile credit and rematch result. Each wait is bounded by a realtime deadline, so a
 * stalled stage fails its check instead of hanging. The enums and struct below describe on-screen
 * pad buttons and menu pages.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Regatta
{
    public sealed partial class RegattaGame : MonoBehaviour
    {
        private IEnumerator RoomCheck()
        {
            Home();
            online = true;
            // Without the -cloudCheck argument it targets a local relay; with it, the address is
            // read from relay.txt in the folder above Application.dataPath.
            relayAddress = Array.IndexOf(Environment.GetCommandLineArgs(), "-cloudCheck") < 0 ?
                                               "dev://127.0.0.1:47642" :
                                               File.ReadAllText(Path.Combine(Path.GetDirectoryName(
                                                                                                                         Application.dataPath),
                                                                                                            "relay.txt")).
                                                    Trim();
            Connect(true);
            // Realtime is used so the deadline still runs out if timeScale is changed; the loop
            // also ends early if relay is dropped.
            float deadline = Time.realtimeSinceStartup + 8;
            while (relay != null && !PartyReady && Time.realtimeSinceStartup < deadline)
                yield return null;
            Verify(relay != null && PartyReady, "relay room " + error);
            // Later steps need relay.Code for the guest to join, so the check stops here after
            // returning home.
            if (relay == null || !PartyReady)
            {
                Home();
                yield break;
            }
            using (RelaySession mate = new RelaySession())
            {
                var remote = new Race();
                var commands = new Command[8];
                // This style value is checked against race.Styles[4] below to confirm the guest's
                // settings reached the host.
                mate.Game.Style = 1365;
                mate.Join(relayAddress, relay.Code, true);
                deadline = Time.realtimeSinceStartup + 10;
                race.Party.Heats = 3;
                while (relay != null && Time.realtimeSinceStartup < deadline && race.Party.Votes[4]
                       != 2)
                {
                    mate.Poll(remote, commands);
                    if (mate.Ready) mate.Game.Vote = 2;
                    mate.Send(remote);
                    yield return null;
                }
                // The guest is expected to occupy slot 4, the same slot whose vote the loop above
                // waited on.
                Verify(mate.Ready && mate.Game.Local == 4 && race.Styles[4] == 1365 &&
                        race.Party.Votes[4] == 2, "invited mate vote " + mate.Error);
                StartRace();
                race.Time = 1;
                // Marking the local boat finished past the last gate forces the spectator logic to
                // pick another ship.
                Boat.Finish = 1;
                Boat.Gate = race.Gates.Length;
                yield return Frame("Spectator", 2);
                Verify(Spectating && watched != Owner, "automatically spectate a racing ship");
                int watchedShip = watched;
                // Finishing the watched ship should make spectating move to a different ship
                // within one frame.
                race.Ships[watchedShip].Finish = 2;
                yield return null;
                Verify(Spectating && watched != watchedShip, "switch after watched ship finishes");
                // One Step with almost no time left ends this heat, and StartRace then begins the
                // next heat in the same frame.
                race.Remaining = 0.01f;
                race.Step(inputs);
                LogResult();
                StartRace();
                deadline = Time.realtimeSinceStartup + 5;
                while (!remote.Done && Time.realtimeSinceStartup < deadline)
                {
                    mate.Poll(remote, commands);
                    mate.Send(remote);
                    yield return null;
                }
                // Points[0] of 10 is what the host's standings hold after the first heat, per the
                // host-side check below.
                Verify(remote.Done && remote.Track == 2 && remote.Party.Points[0] == 10 &&
                        remote.Party.Heats == 3, "remote standings");
                var profile = new Profile();
                profile.Record(remote, mate.Game.Local);
                // This loop shares the earlier 5-second deadline, so both waits together must fit
                // in that budget.
                while (remote.Done && Time.realtimeSinceStartup < deadline)
                {
                    mate.Poll(remote, commands);
                    mate.Send(remote);
                    yield return null;
                }
                Verify(profile.Games == 1 && remote.Party.Heat == 2 && !remote.Done,
                        "same-frame rematch preserves guest credit");
                Verify(race.Track == 3 && race.Party.Heat == 2 && race.Party.Points[0] == 10,
                        "next heat");
                // Heat 3 of 3 is the last heat, so this Step ends the party and opens rematch
                // voting.
                race.Party.Heat = 3;
                race.Time = 10;
                race.Remaining = 0.01f;
                race.Step(inputs);
                race.Party.Again[Local] = true;
                deadline = Time.realtimeSinceStartup + 12;
                while (!remote.Battle && Time.realtimeSinceStartup < deadline && mate.Error == null)
                {
                    mate.Poll(remote, commands);
                    // The guest votes only once it sees the party end, with mode 6 and course 1,
                    // which the check then expects to win.
                    if (remote.Done)
                    {
                        mate.Game.Again = true;
                        mate.Game.ModeVote = 6;
                        mate.Game.Vote = 1;
                    }
                    mate.Send(remote);
                    yield return null;
                }
                Verify(race.Battle && remote.Battle && remote.Track == 1 && mate.Game.Local == 4
                        && !remote.Done,
                       "majority rematch honours remote mode and course votes");
                // Restores the home screen, the first track and offline play for whatever runs
                // next.
                Home();
                race.SelectTrack(0);
                online = false;
            }
        }

        private enum Pad
        {
            /// <summary>
            /// None is the zero value, so a default PadButton has no action.
            /// </summary>
            None,
            Move,
            Look,
            Pause,
            Centre,
            Use,
            Jump,
            Dive,
            Shove,
            Patch,
            Bail,
            Recall,
            Item,
            Discard,
            Hook,
            Counter,
            Aim,
            Shoot,
            Tune,
            Leave,
            Previous,
            Next,
        }

#if REPEATED_IN_TOUCH // RegattaGame.Touch.cs declares PadButton and Shape (with Shape.Rect); only that copy is built.
        private struct PadButton
        {
            public Rect Bounds;
            public string Label;
            public Pad Action;
            public bool Primary;
            public Shape Shape;
            public float Charge;
        }

#endif
        private enum Page
        {
            Title,
            Voyage,
            Crew,
            Lobby,
            Outfit,
            Settings,
            Guide,
            Powers,
            Pause,
            Sailing,
            Results,
            Journal,
        }

#if REPEATED_IN_TOUCH
        /// <summary>
        /// Each value is assigned to a PadButton through its Shape field.
        /// </summary>
        private enum Shape
        {
            Coin,
            Disc,
            Pill,
            Tab,
        }
#endif
    }
}
