/*
 * Interpolates networked ship and pirate poses between race snapshots, runs party voting, heats
 * and points, and keeps lifetime player progress. MotionFrame takes snapshots from Race in Record,
 * and Sample or SampleNetwork blends them into Poses each frame. After a reset or a large jump it
 * snaps to the new pose instead of blending. Party picks mode and track in Begin, numbers heats in
 * StartHeat and adds points in Score. Profile.Record folds a finished round's RoundStats into
 * totals and gold, which Buy spends on ship style values that Unlocked can also grant through
 * achievement progress.
 */
using System;
using System.Linq;
using System.Numerics;

namespace Regatta
{
    /// <summary>
    /// One seat's ship state paired with its pirate's state, so both can be blended together.
    /// </summary>
    public struct MotionPose
    {
        public Vector2 Hull, Feet;
        public float Heading, Height, Facing, Helm, YawRate, Altitude;

        public MotionPose(Ship ship, Pirate pirate)
        { Hull = ship.P; Heading = ship.Yaw; Altitude = ship.Altitude; Helm = ship.Helm; YawRate = ship.YawRate; Feet = pirate.P; Height = pirate.Height; Facing = pirate.Yaw; }

        /// <summary>
        /// Blends toward next by t. If the hull or the feet moved more than 6 units (squared
        /// distance 36), it returns next so teleports are not smeared across the frame. Heading and
        /// facing differences pass through Course.Wrap before scaling.
        /// </summary>
        public MotionPose Blend(MotionPose next, float t)
        {
            if (Vector2.DistanceSquared(Hull, next.Hull) > 36 || Vector2.DistanceSquared(Feet, next.Feet) > 36)
                return next;
            return new MotionPose { Hull = Hull + (next.Hull - Hull) * t, Altitude = Altitude + (next.Altitude - Altitude) * t, Heading = Heading + Course.Wrap(next.Heading - Heading) * t, Helm = Helm + (next.Helm - Helm) * t, YawRate = YawRate + (next.YawRate - YawRate) * t, Feet = Feet + (next.Feet - Feet) * t, Facing = Facing + Course.Wrap(next.Facing - Facing) * t, Height = Height + (next.Height - Height) * t };
        }
    }

    /// <summary>
    /// Holds two snapshots for eight seats and the race times they were taken at. Pirate i is
    /// paired with ship i % 4.
    /// </summary>
    public sealed class MotionFrame
    {
        private readonly MotionPose[] from = new MotionPose[8], to = new MotionPose[8];
        public readonly MotionPose[] Poses = new MotionPose[8];
        private float previous, current, elapsed;
        private int humans, round = -1;
        public float Time { get; private set; }

        public void Record(Race race)
        {
            // A repeated snapshot with the same seats, round and time is ignored, so the blend
            // keeps its progress.
            if (humans == race.Humans && race.Round == round && current == race.Time)
                return;
            // A change of human seats, a new round, time running backwards, or a gap over 0.15 s
            // starts from scratch. Then previous equals current and from equals to, so sampling
            // shows the new pose at once.
            bool restart = humans != race.Humans || race.Round != round || race.Time < current || race.Time - current > .15f;
            humans = race.Humans;
            round = race.Round;
            previous = restart ? race.Time : current;
            current = race.Time;
            elapsed = 0;
            for (int i = 0; i < 8; i++)
            {
                MotionPose pose = new(race.Ships[i % 4], race.Pirates[i]);
                // Normally the old target becomes the new start, so motion continues from where
                // the last blend was heading.
                from[i] = restart ? pose : to[i];
                to[i] = pose;
            }
        }

        /// <summary>
        /// Fraction is clamped to 0..1. Time is placed on the same fraction between the two
        /// snapshot times as the poses.
        /// </summary>
        public void Sample(float fraction)
        {
            float amount = Math.Clamp(fraction, 0, 1);
            Time = previous + (current - previous) * amount;
            for (int i = 0; i < 8; i++)
                Poses[i] = from[i].Blend(to[i], amount);
        }

        /// <summary>
        /// Moves a ball back by the time the sampled Time trails the latest snapshot. That time is
        /// capped so Life plus it never exceeds Duration. For example, current 10, Time 9.95,
        /// Duration 1 and Life 0.3 give release 0.05, so the ball is drawn at P − Velocity·0.05
        /// with arc height at life 0.35.
        /// </summary>
        public (Vector2 Position, float Height) SampleBall(Bubble ball)
        {
            float release = Math.Clamp(current - Time, 0, Math.Max(0, ball.Duration - ball.Life));
            return (ball.P - ball.Velocity * release, Race.ArcHeight(ball.Duration, ball.Life + release));
        }

        public void SampleNetwork(float dt)
        {
            // Samples before adding dt, so the first call after Record shows the start pose. The
            // 1/60 floor avoids dividing by zero after a restart, when current equals previous.
            Sample(elapsed / Math.Max(1 / 60f, current - previous));
            elapsed += dt;
        }
    }

    /// <summary>
    /// Party state across heats. Points are indexed by ship (4), while votes and ready flags are
    /// indexed by seat (8).
    /// </summary>
    public sealed class Party
    {
        public static readonly int[] Limits = { 90, 120, 150, 180, 420 };
        /// <summary>
        /// Heat points by finishing rank 1 to 4. Score indexes this with rank − 1.
        /// </summary>
        private static readonly int[] Awards = { 10, 6, 3, 1 };
        public readonly int[] Points = new int[4], Votes = new int[8];
        /// <summary>
        /// Scratch counts shared by mode and track voting. It has one slot per mode value 0..6.
        /// </summary>
        private readonly int[] tally = new int[7];
        public int Heats, Heat, Limit;
        public Mode Mode;
        public readonly int[] ModeVotes = new int[8];
        public bool Items, Voting;
        public readonly bool[] Again = new bool[8];
        public bool Complete;
        /// <summary>
        /// Mode may only change before the first heat, in single-heat modes, or after the last
        /// heat.
        /// </summary>
        public bool ChangeAllowed => Heat == 0 || Heats <= 1 || Complete;

        public Party() => Reset();

        /// <summary>
        /// Counts ready flags only for seats whose bit is set in the humans mask.
        /// </summary>
        public int ReadyCount(int humans)
        {
            int count = 0;
            for (int i = 0; i < Again.Length; i++)
                if (Again[i] && (humans & 1 << i) != 0)
                    count++;
            return count;
        }

        /// <summary>
        /// Tallies human mode votes in 0..6, ignoring Treasure. The current mode wins ties because
        /// only a strictly higher count replaces it. A current Treasure mode has zero votes, so any
        /// single vote beats it.
        /// </summary>
        public Mode ResolveMode(Race race)
        {
            if (!Voting || !ChangeAllowed)
                return Mode;
            System.Array.Clear(tally, 0, tally.Length);
            for (int i = 0; i < ModeVotes.Length; i++)
            {
                int vote = ModeVotes[i];
                if ((race.Humans & 1 << i) != 0 && (uint)vote < tally.Length && vote != (int)Mode.Treasure)
                    tally[vote]++;
            }
            int mode = (int)Mode;
            for (int i = 0; i < tally.Length; i++)
                if (tally[i] > tally[mode])
                    mode = i;
            return (Mode)mode;
        }

        /// <summary>
        /// Any value above 6, including negatives through the uint cast, throws. Selecting a mode
        /// always restarts the heat count and clears points.
        /// </summary>
        public void SelectMode(Mode mode)
        {
            if ((uint)mode > 6)
                throw new System.ArgumentOutOfRangeException(nameof(mode));
            Heat = 0;
            Complete = false;
            System.Array.Clear(Points, 0, Points.Length);
            // Entering Treasure sets the 420 limit. Leaving it drops back to 150 only if the limit
            // is still 420, so a limit chosen during Treasure is kept.
            if (mode == Mode.Treasure && Mode != mode)
                Limit = 420;
            if (mode != Mode.Treasure && Mode == Mode.Treasure && Limit == 420)
                Limit = 150;
            Mode = mode;
            Heats = mode == Mode.GrandPrix ? 3 : 1;
        }

        public void Reset()
        {
            SelectMode(Mode.Race);
            // Set after SelectMode so the limit is 150 whatever mode came before.
            Limit = 150;
            Items = Voting = true;
            System.Array.Fill(Votes, -1);
            System.Array.Fill(ModeVotes, -1);
            System.Array.Clear(Again, 0, Again.Length);
        }

        /// <summary>
        /// True between heats of a multi-heat series. The race is done, at least one heat has been
        /// run, heats remain, and the series isn't complete.
        /// </summary>
        private bool Continuing(Race race) => race.Done && Heat > 0 && Heat < Heats && !Complete;

        public int ResolveTrack(Race race)
        {
            // Between heats the default rotates to the next of five tracks. Otherwise it stays on
            // the current track. Votes then override this default only with a strictly higher
            // count.
            int leader = Continuing(race) ? (race.Track + 1) % 5 : race.Track;
            if (!Voting)
                return leader;
            System.Array.Clear(tally, 0, tally.Length);
            for (int i = 0; i < Votes.Length; i++)
                if ((race.Humans & 1 << i) != 0 && (uint)Votes[i] < 5)
                    tally[Votes[i]]++;
            for (int i = 0; i < tally.Length; i++)
                if (tally[i] > tally[leader])
                    leader = i;
            return leader;
        }

        /// <summary>
        /// Mode is resolved first because SelectMode resets Heat, which changes Continuing and so
        /// the default track.
        /// </summary>
        public void Begin(Race race)
        {
            Mode mode = ResolveMode(race);
            if (mode != Mode)
                SelectMode(mode);
            race.SelectTrack(ResolveTrack(race));
            race.Start(false);
        }

        internal void StartHeat(Race race)
        {
            // Grand Prix keeps a five-heat series if set, otherwise three. Modes other than Race
            // and Grand Prix always run one heat.
            if (Mode == Mode.GrandPrix && Heats != 5)
                Heats = 3;
            if (Mode != Mode.Race && Mode != Mode.GrandPrix)
                Heats = 1;
            // A fresh series restarts at heat 1 with zero points. Between heats the points carry
            // over.
            if (!Continuing(race))
            {
                Heat = 0;
                System.Array.Clear(Points, 0, Points.Length);
            }
            Heat++;
            Complete = false;
            System.Array.Fill(Votes, -1);
            System.Array.Fill(ModeVotes, -1);
            System.Array.Clear(Again, 0, Again.Length);
        }

        internal void Score(Race race)
        {
            for (int i = 0; i < Points.Length; i++)
                if (!race.Draw && race.Contestant(i))
                    Points[i] += Awards[race.Rank(i) - 1];
            Complete = Heat == Heats;
        }

        /// <summary>
        /// One plus the number of ships ahead on points, with ties broken by race rank. For
        /// example, ships 0 and 1 both have 16 points, and ship 1 placed first, so ship 0 is ranked
        /// 2.
        /// </summary>
        public int Rank(Race race, int id)
        {
            int rank = 1;
            for (int i = 0; i < Points.Length; i++)
                if (Points[i] > Points[id] || Points[i] == Points[id] && race.Rank(i) < race.Rank(id))
                    rank++;
            return rank;
        }
    }

    public sealed class SailingLesson
    {
        public int Step { get; private set; }

        /// <summary>
        /// Advances at most one step per call, in order: throttle above 0.4 at speed over 2, then
        /// steering beyond 0.25, then speed 13, then any gate. It stops at step 4.
        /// </summary>
        public void Observe(Command input, Ship ship, int gates)
        {
            if (Step == 0 && input.Move.Y > .4f && ship.Speed > 2)
                Step++;
            else if (Step == 1 && Math.Abs(input.Move.X) > .25f)
                Step++;
            else if (Step == 2 && ship.Speed >= 13)
                Step++;
            else if (Step == 3 && gates > 0)
                Step++;
        }
    }

    /// <summary>
    /// A short session log plus a marker file that exists only while a session runs.
    /// </summary>
    public sealed class PlaytestLog
    {
        private readonly string report, marker;

        public PlaytestLog(string folder)
        {
            report = System.IO.Path.Combine(folder, "playtest.txt");
            marker = System.IO.Path.Combine(folder, "playtest.running");
        }

        public string Read() => System.IO.File.Exists(report) ? System.IO.File.ReadAllText(report) : "";

        /// <summary>
        /// Reads all lines before the StreamWriter truncates the file. It keeps the last 19 old
        /// lines plus the new one, so the report never grows past 20 lines.
        /// </summary>
        public void Append(string line)
        {
            string[] old = System.IO.File.Exists(report) ? System.IO.File.ReadAllLines(report) : System.Array.Empty<string>();
            using var output = new System.IO.StreamWriter(report);
            for (int i = Math.Max(0, old.Length - 19); i < old.Length; i++)
                output.WriteLine(old[i]);
            output.WriteLine(line);
        }

        /// <summary>
        /// A marker left over means End was not reached last session. Its stored build text is
        /// logged before the marker is replaced.
        /// </summary>
        public void Begin(string build)
        {
            if (System.IO.File.Exists(marker))
                Append("Previous session ended unexpectedly / " + System.IO.File.ReadAllText(marker));
            System.IO.File.WriteAllText(marker, build);
        }

        /// <summary>
        /// File.Delete raises no error when the marker file is absent, so this can run more than
        /// once.
        /// </summary>
        public void End() => System.IO.File.Delete(marker);

        public void Clear()
        {
            End();
            System.IO.File.Delete(report);
        }
    }

    public sealed class Bomb
    {
        public Vector2 P;
        public float Life, Blast;
        /// <summary>
        /// Armed only while Life lies in (0, 8.45].
        /// </summary>
        public bool Armed => Life > 0 && Life <= 8.45f;
    }
    public sealed class Wave
    {
        public Vector2 P; public float Life, Yaw; public int Hits;

        /// <summary>
        /// Converts a world point into the wave's frame: it is offset from P, then rotated by −Yaw.
        /// </summary>
        public Vector2 Local(Vector2 p) => Course.Rotate(p - P, -Yaw);
    }
    [Serializable] public class RoundStats
    {
        public int Gates, Hits, Repairs, Bails, Rescues, Boards, Loot, Pushes, Powers, Shortcuts, Overboards, Resets;
        /// <summary>
        /// Award index 2 counts hits and pushes together. Indexes outside 0..5 score 0.
        /// </summary>
        public int Value(int award) => award switch { 0 => Overboards, 1 => Repairs, 2 => Hits + Pushes, 3 => Resets, 4 => Boards, 5 => Rescues, _ => 0 };
    }

    [Serializable]
    public sealed class Profile : RoundStats
    {
        /// <summary>
        /// Style packs two bits per slot for 8 slots into the low 16 bits.
        /// </summary>
        public const int StyleMask = (1 << 16) - 1;
        public static readonly string[] Achievements = { "Maiden Voyage", "Hat Trick", "Shipshape", "Bucket Brigade", "First Across", "Five Seas", "On Course", "Champion", "Barrel Magic", "Hidden Ways", "All Aboard", "Treasure Hunter" };
        public static readonly string[] Descriptions = { "Finish a race", "Win three races", "Complete three repairs", "Bail water five times", "Win a race", "Win on all five courses", "Clear twenty gates", "Win a championship", "Use five power-ups", "Take five shortcuts", "Board a rival ship", "Steal three rival chests" };
        /// <summary>
        /// Achievements, Descriptions and Goals share one index. Index 2·slot + value − 2 links
        /// slots 0..5 and values 2..3 to them.
        /// </summary>
        public static readonly int[] Goals = { 1, 3, 3, 5, 1, 5, 20, 1, 5, 5, 1, 3 };
        public int Style, Gold, Purchases;
        [NonSerialized] public int LastGold;
        public int Games, Finishes, Wins, Crowns, TracksWon;
        /// <summary>
        /// Records the Ships[0] instance and round already counted, so one round is never added
        /// twice.
        /// </summary>
        [NonSerialized] private Ship recordedFleet;
        [NonSerialized] private int recordedRound;

        public static int Price(int value) => value == 3 ? 150 : 90;

        /// <summary>
        /// Only values 2 and 3 in slots 0..7 are for sale, and not when already unlocked. For slot
        /// 2 value 3, this costs 150, sets purchase bit 5, and writes 3 into style bits 4–5.
        /// </summary>
        public bool Buy(int slot, int value)
        {
            if ((uint)slot > 7 || value < 2 || value > 3 || Unlocked(slot, value) || Gold < Price(value))
                return false;
            Gold -= Price(value);
            Purchases |= 1 << slot * 2 + value - 2;
            Style = Style & ~(3 << slot * 2) | value << slot * 2;
            return true;
        }

        public void Record(Race race, int seat)
        {
            if (!race.Done || race.Lobby || !race.Active(seat) || ReferenceEquals(recordedFleet, race.Ships[0]) && recordedRound == race.Round)
                return;
            recordedFleet = race.Ships[0];
            recordedRound = race.Round;
            int ship = seat % 4;
            Games++;
            if (race.Ships[ship].Finish > 0)
            {
                Finishes++;
                if (race.Party.Mode != Mode.Trial && race.Rank(ship) == 1)
                {
                    Wins++;
                    if (!race.Arena) TracksWon |= 1 << race.Track;
                }
            }
            if (race.Party.Complete && race.Party.Heats > 1 && race.Party.Rank(race, ship) == 1) Crowns++;
            RoundStats s = race.Stats[seat];
            // Trial rounds and rounds under one second pay nothing. Otherwise the award is 20,
            // plus 10 per place above last, plus up to 10 for repairs, rescues and boards. For
            // example, first place with 3 repairs and 2 rescues gives 20 + 30 + 5 = 55.
            LastGold = race.Party.Mode == Mode.Trial || race.Time < 1 ? 0 : 20 + 10 * (4 - race.Rank(ship)) + Math.Min(10, s.Repairs + s.Rescues + s.Boards);
            Gold += LastGold;
            Gates += s.Gates; Hits += s.Hits; Repairs += s.Repairs; Bails += s.Bails; Rescues += s.Rescues; Boards += s.Boards; Loot += s.Loot; Pushes += s.Pushes; Powers += s.Powers; Shortcuts += s.Shortcuts; Overboards += s.Overboards; Resets += s.Resets;
        }

        private int CoursesWon()
        {
            int count = 0;
            // Counts bits 0..4, one per course won outside arenas.
            for (int i = 0; i < 5; i++) if ((TracksWon & 1 << i) != 0) count++;
            return count;
        }

        /// <summary>
        /// Maps an achievement index to its lifetime counter. Hat Trick and First Across both use
        /// Wins, with goals 3 and 1.
        /// </summary>
        public int Progress(int k) => k switch { 0 => Finishes, 1 or 4 => Wins, 2 => Repairs, 3 => Bails, 5 => CoursesWon(), 6 => Gates, 7 => Crowns, 8 => Powers, 9 => Shortcuts, 10 => Boards, 11 => Loot, _ => 0 };

        /// <summary>
        /// Slot 6 unlocks every value 0..3. Values 0 and 1 are free in other slots. Values 2 and 3
        /// need a purchase or, except in slot 7, a met achievement goal.
        /// </summary>
        public bool Unlocked(int slot, int value) => (uint)value < 4 && (slot == 6 || (uint)slot < 8 && (value < 2 || (Purchases & 1 << 2 * slot + value - 2) != 0 || slot != 7 && Progress(2 * slot + value - 2) >= Goals[2 * slot + value - 2]));

        /// <summary>
        /// Slots 6 and 7 have no achievement text, so they return an empty string.
        /// </summary>
        public string Requirement(int slot, int value) => (uint)slot < 6 && value is 2 or 3 ? Descriptions[2 * slot + value - 2] : "";
    }
}
