/*
 * Runs one heat of the party game as a fixed 60-per-second step over four ships and eight crew
 * seats, where seats s and s + 4 crew ship s. Start rebuilds ships, pirates, prizes, barrels and
 * hazard timers for the current Party mode. Step then advances timers, powers, prizes, boarding,
 * each crew's commands, sailing, hazards, tags, contacts and gun shots in a fixed order, checks
 * whether the heat is over and hands it to Party.Score. Human seats take their Command from the
 * input array; Bot, ArenaBot and ShoreBot build commands for seats the Humans bitmask leaves
 * empty. Round state lives in arrays indexed by ship (0 to 3) or seat (0 to 7). Racing heats
 * follow the gates of the selected track, while Afloat, Treasure and Battle play in a round arena
 * with their own scores, read by Progress and Rank.
 */
using System;
using System.Numerics;

namespace Regatta
{
    /// Fixed-tick multiplayer simulation. Each ship has two pirates:
    /// Pirates[id] and Pirates[id + 4] crew it.
    public sealed class Race
    {
        /// <summary>
        /// Gold each prize pays when banked, indexed by prize number, so prize 3 pays the most.
        /// NearbyPrize scans from the top index down, so the richest reachable prize is offered
        /// first.
        /// </summary>
        public static readonly int[] Values = { 100, 250, 500, 1000 };
        /// <summary>
        /// One prize per cache. A prize is carried by a seat (Carrier at least 0), racked aboard a
        /// ship (Ship at least 0) or loose at P; pickup, stowing, landing, banking and ReleasePrize
        /// each set one of these and clear the others.
        /// </summary>
        public readonly Prize[] Prizes = new Prize[4];
        /// <summary>
        /// Consecutive ticks each ship has spent laden inside the harbour. HeistPort banks the
        /// cargo once this reaches BankDuration; leaving, unloading or any change of cargo resets
        /// it to zero.
        /// </summary>
        public readonly int[] BankTicks = new int[4];
        /// <summary>
        /// Seconds until each cache's banked prize comes back at its vault. While positive the
        /// prize is hidden, and TickPrizes counts it down and respawns the prize when it runs out.
        /// </summary>
        public readonly float[] CacheWait = new float[4];
        /// <summary>
        /// Both values are in ticks: RopeTime is six seconds at Tick and CaptureTime seven.
        /// BoardAction copies them into a ship's HookTicks and PilotTicks, which BoardingStep
        /// lowers by one each tick.
        /// </summary>
        public const int RopeTime = 360, CaptureTime = 420;
        /// <summary>
        /// FortRadius bounds ships in Battle. MissDelay replaces the reload after a tag that hit no
        /// one. KickTime is the shooter's recoil stun, and FortContact also uses it as the share of
        /// speed a ship keeps after smashing a barricade.
        /// </summary>
        public const float FortRadius = 66, MissDelay = 0.42f, KickTime = 0.62f, TumbleTime = 0.95f;
        /// <summary>
        /// Bitmask of barricades smashed this heat: when bit i is set, Barricade(i) no longer
        /// blocks ships. Start clears it.
        /// </summary>
        public int Broken;
        public readonly Bomb[] Bombs = new Bomb[4];
        public readonly Wave[] Waves = new Wave[4];
        /// <summary>
        /// Fixed pool of item barrels. RefreshBarrels places them, and ResetPowers parks the ones a
        /// mode does not use.
        /// </summary>
        public readonly Barrel[] Barrels = new Barrel[BarrelCount];
        /// <summary>
        /// One whirlpool per ship, laid by the Whirlpool item or by the Vortex frenzy. TickPowers
        /// pulls every other ship toward a live pool.
        /// </summary>
        public readonly Pool[] Pools = new Pool[4];
        /// <summary>
        /// Seconds each bot ship has held its current item. Collect and a successful use reset it;
        /// TickPowers discards the item once it reaches eight.
        /// </summary>
        private readonly float[] botHeld = new float[4];
        /// <summary>
        /// Frenzy seen on the previous tick, so that TickFrenzy applies a frenzy's one-off effect
        /// only on the tick it begins.
        /// </summary>
        private Frenzy previousFrenzy;
        public const float BasinRadius = 136, Beach = 14;
        public static readonly string[] Islands = { "Palm Cay", "Silver Shoals", "Gold Bluff", "Skull Isle" };
        /// <summary>
        /// BankDuration is two seconds of ticks spent in the harbour. CrossingTicks is the
        /// sixteen-second wait, after the open cache's prize is lifted, before TickPrizes looks for
        /// the next stocked cache.
        /// </summary>
        public const int BankDuration = 120, CrossingTicks = 960;
        /// <summary>
        /// OpenVault is the one cache whose resting prize is visible. VaultDelay counts ticks down
        /// to zero before that choice may move on.
        /// </summary>
        public int OpenVault, VaultDelay;
        /// <summary>
        /// LadderDuration is the mantle time Climb sets. DrownDuration is the Splash time Drown
        /// gives a swimmer who loses a prize.
        /// </summary>
        public const float LadderDuration = 1.15f, DrownDuration = 2.5f;
        public const int CacheCount = 4;
        public const float ArenaRadius = 38, HarbourRadius = 15, CacheRadius = 4.75f;
        public static readonly Vector2 ArenaCenter = new Vector2(0, 12);
        public static readonly Vector2 Harbour = new Vector2(0, -90);
        /// <summary>
        /// Island cache centres. Vault, Dock, Shore and ClearShore all measure from these, and
        /// TreasureTarget and the bots steer by them.
        /// </summary>
        public static readonly Vector2[] Caches = { new Vector2(-23, 92), new Vector2(86, 53), new Vector2(-90, 47), new Vector2(38, 109) };

        /// <summary>
        /// Number of ring positions for barrels in non-Heist arenas, so RefreshBarrels spaces them
        /// 45 degrees apart around the centre.
        /// </summary>
        private const int ArenaBarrels = 8;
        /// Ticks a deckhand works a charge before it is lit.
        public const int PrimeDuration = 45;
        /// Ticks from lighting an armed ship to its ignition.
        public const int FuseDuration = 300;
        /// <summary>
        /// Reward odds by race place: row place - 1 holds fourteen ticket counts, and each row sums
        /// to 100. RollReward returns Power value column + 1 for the column where a roll of 0 to 99
        /// runs out.
        /// </summary>
        private static readonly int[,] tickets = {
            { 3, 6, 4, 11, 6, 13, 7, 8, 7, 5, 8, 6, 13, 3 },
            { 6, 7, 6, 9, 7, 9, 7, 8, 7, 6, 7, 7, 9, 5 },
            { 9, 9, 8, 7, 7, 6, 6, 6, 6, 7, 7, 9, 5, 8 },
            { 14, 11, 9, 6, 6, 3, 5, 5, 5, 8, 6, 10, 2, 10 },
        };
        /// <summary>
        /// Land modes draw uniformly from these slots, so a power listed twice, such as Parrot or
        /// Compass, is twice as likely as one listed once.
        /// </summary>
        private static readonly Power[] RaidPool = { Power.Hurricane, Power.Ghost, Power.Boots, Power.Parrot,
            Power.Parrot, Power.Compass, Power.Compass, Power.Anchor, Power.Fog, Power.Timber };
        private static readonly Power[] BattlePool = { Power.Timber, Power.Timber, Power.Boots, Power.Boots, Power.Bomb,
            Power.Sharks, Power.Wave, Power.Kraken, Power.Anchor, Power.Ghost };
        public const float WarningTime = 0.9f, FlightTime = 1.55f, BombTime = 9, BombRadius = 5;
        public const float WaveTime = 3, WaveWidth = 17, WaveSpeed = 46;
        /// <summary>
        /// Bytes per ship written by WritePowerState and read by ReadPowerState: twelve floats and
        /// two ints, 56 bytes in all. It has to stay in step with the field order in both methods.
        /// </summary>
        internal const int PowerStateSize = 12 * sizeof(float) + 2 * sizeof(int);
        public const int BarrelCount = 20;
        public const float PoolRadius = 12, ItemRange = 60, ParrotRange = 32;
        public readonly int[] Styles = new int[8];

        /// <summary>
        /// Per-seat tallies for the heat, renewed in Start. Award reads them to pick each award's
        /// winner.
        /// </summary>
        public readonly RoundStats[] Stats = new RoundStats[8];
        public readonly Party Party = new Party();

        public const int PatchDuration = 120;
        public const float BailDuration = 0.8f, RescueWindow = 4;
        public const float Tick = 1f / 60, Duration = 150, BoostDelay = 5;
        public const int HelmRecoveryTicks = 240;
        public const float RespawnDelay = 6, HitRecovery = 0.55f, StationSweep = MathF.PI / 3;
        /// <summary>
        /// Time starts at -3, so the first three seconds are a countdown in which Step only
        /// advances Time. Remaining counts down from Party.Limit and ends the heat at zero.
        /// </summary>
        public float Time, Remaining;
        /// <summary>
        /// Lobby freezes Step entirely. Done turns true once the heat has ended and also stops
        /// Step, so scoring happens once.
        /// </summary>
        public bool Lobby, Done;
        public int Round;

        /// <summary>
        /// One gun shot per ship, reused for every shot. LaunchBubble overwrites it, so a new shot
        /// replaces any shot still in flight.
        /// </summary>
        public Bubble[] Bubbles = new Bubble[4];
        public Ship[] Ships = new Ship[4];
        public Pirate[] Pirates = new Pirate[8];

        /// <summary>
        /// rewards supplies item rolls whenever any human plays. botRewards is reseeded with a
        /// fixed seed at each Start, so all-bot heats roll the same items in the same order.
        /// </summary>
        private readonly Random rewards;
        private Random botRewards;

        public Race() : this(new Random()) { }

        /// <summary>
        /// Takes the item random source, then builds a lobby state with Start(true), in which Step
        /// does nothing until a real heat begins.
        /// </summary>
        internal Race(Random random)
        {
            rewards = random;
            Start(true);
        }

        /// <summary>
        /// Rebuilds every per-heat field. For a real heat Party.StartHeat runs first, so that
        /// Party.Limit and Mode are current before Remaining, barrels and berths read them;
        /// ResetTrack and ResetPowers run before the ships are placed. Each ship is placed at its
        /// berth facing its first goal. Seat s is set driving when its ship races, and seat s + 4
        /// stands at gun station 1. When only seat s + 4 of a contestant ship is active, that
        /// pirate is sent to the wheel and takes the helm, because Driver ignores the inactive seat
        /// s.
        /// </summary>
        public void Start(bool lobby = false)
        {
            Practice = null;
            if (!lobby) Party.StartHeat(this);
            Round++;
            Done = false;
            Lobby = lobby;
            Time = -3;
            Remaining = Party.Limit;
            previousFrenzy = Frenzy.Calm;
            Broken = OpenVault = VaultDelay = 0;
            Array.Clear(BankTicks, 0, 4);
            Array.Clear(CacheWait, 0, CacheWait.Length);
            for (int p = 0; p < 4; p++) SpawnPrize(p);
            ResetTrack();
            ResetPowers();
            for (int i = 0; i < 8; i++) Stats[i] = new RoundStats();
            for (int s = 0; s < 4; s++)
            {
                Bubbles[s] = new Bubble();
                // Arena modes use Berth. Racing puts each ship at x = Course.Lane(s) on the line y
                // 0, except the lone Trial ship, which starts at x 0.
                Vector2 berth = Arena ? Berth(s) : new Vector2(Party.Mode == Mode.Trial && s == 0 ? 0 : Course.Lane(s), 0);
                // In Battle, ships 0 and 1 face yaw 0 and ships 2 and 3 face yaw π, so the two
                // pairs face opposite ways across the fort. Other arenas aim at the first cache in
                // Heist or at the centre, and racing ships face yaw 0.
                Ships[s] = new Ship
                {
                    P = berth,
                    Yaw = Battle ? s < 2 ? 0 : MathF.PI : Arena
                        ? Course.Angle((Heist ? Caches[0] : ArenaCenter) - berth) : 0,
                    LastDriver = s,
                };
                Ship ship = Ships[s];
                Pirates[s] = new Pirate
                {
                    P = ship.World(Course.Wheel), Yaw = ship.Yaw, Deck = s, Height = Deck.Height(Course.Wheel.Y), Driving = Contestant(s),
                };
                Pirates[s + 4] = new Pirate { P = ship.World(Deck.Station(1)), Yaw = ship.Yaw, Deck = s };
                if (Contestant(s) && !Active(s)) ReturnToWheel(s + 4);
                // botStation -1 means the bot is not heading for a gun; botHelmRecovery 0 means it
                // has no pending return to the helm.
                botStation[s] = -1;
                botHelmRecovery[s] = 0;
            }
        }

        /// Occupied-seat bits. Bit s = human in seat s.
        public int Humans = 1;

        /// <summary>
        /// Tests bit seat of the Humans mask. A ship counts as a bot ship only when neither of its
        /// two seats is human.
        /// </summary>
        private bool Human(int seat) => (Humans & (1 << seat)) != 0;
        private bool BotShip(int id) => !Human(id) && !Human(id + 4);

        /// <summary>
        /// In Trial only seat 0 plays. Otherwise a seat is active if a human holds it, or if it is
        /// a ship's first seat and that ship has no human. So a bot ship is sailed by one bot at
        /// seat id, and seat id + 4 stays idle. Example: Humans = 0b10001 (seats 0 and 4) makes
        /// seats 0, 1, 2, 3 and 4 active and seats 5 to 7 idle.
        /// </summary>
        public bool Active(int seat) => Party.Mode == Mode.Trial
            ? seat == 0
            : seat >= 0 && seat < 8 && (Human(seat) || seat < 4 && BotShip(seat));

        /// <summary>
        /// Replaces the human roster. left holds the seats that were human and are missing from the
        /// new roster; seats that join need no work here, and the lobby skips it entirely.
        /// </summary>
        internal void UpdateCrew(int roster)
        {
            int left = Humans & ~roster;
            Humans = roster;
            if (Lobby || left == 0) return;
            // Seats a human just left give up their posts; a ship now run by bots gets its helmsman back.
            for (int seat = 0; seat < 8; seat++)
            {
                if ((left & (1 << seat)) == 0) continue;
                Pirates[seat].Driving = false;
                Pirates[seat].Station = -1;
                // BotShip is read after Humans has changed, so a ship with no humans left now
                // belongs to its bot at seat seat % 4, which is pulled back to the wheel.
                if (BotShip(seat % 4)) ReturnToWheel(seat % 4);
            }
        }

        /// <summary>
        /// The bot's posts are cleared before the roster changes, because once a human sits on that
        /// ship the bot's seat stops being active and would otherwise keep Driving set. The joining
        /// seat is then put aboard its own ship unless that ship is out, sinking or finished.
        /// </summary>
        internal void Rejoin(int roster, int seat)
        {
            int ship = seat % 4;
            if (BotShip(ship))
            {
                Pirates[ship].Driving = false;
                Pirates[ship].Station = -1;
            }
            UpdateCrew(roster);
            if (!Ships[ship].Out && Ships[ship].Sunk <= 0 && Ships[ship].Finish <= 0) ReturnToWheel(seat);
        }

        /// <summary>
        /// Seat steering ship id, or -1. The first seat is preferred, and a seat counts only while
        /// it is active and has Driving set. Out ships and non-contestants have no driver.
        /// </summary>
        public int Driver(int id)
        {
            if (Ships[id].Out || !Contestant(id)) return -1;
            if (Active(id) && Pirates[id].Driving) return id;
            if (Active(id + 4) && Pirates[id + 4].Driving) return id + 4;
            return -1;
        }

        /// <summary>
        /// Racing ships score gates passed plus the share of the current leg covered, capped at
        /// 0.999, so they stay below anyone past the next gate. Finished ships score above every
        /// racer, and earlier finishers score higher. Example: at gate 2, with the previous gate at
        /// y 100 and the next at y 200, y 150 scores 2.5. With a Limit of 150, a finish at 60
        /// scores Gates.Length + 1.6. Non-contestants score -1.
        /// </summary>
        public float Progress(int i)
        {
            if (!Contestant(i)) return -1;
            if (Arena) return ArenaProgress(i);
            Ship s = Ships[i];
            if (s.Finish > 0) return Gates.Length + 1 + (Party.Limit - s.Finish) / Party.Limit;
            float from = s.Gate == 0 ? 0 : Gates[s.Gate - 1].Y;
            return s.Gate + Math.Clamp((s.P.Y - from) / (Gates[s.Gate].Y - from), 0, .999f);
        }

        /// <summary>
        /// Rank is one plus the number of ships with more progress. Equal progress goes to the
        /// lower index, unless the mode is Afloat and the leak counts differ, in which case fewer
        /// leaks rank ahead. Comparing i with itself adds nothing, because ahead is false and the
        /// progress is equal.
        /// </summary>
        public int Rank(int i)
        {
            int rank = 1;
            float mine = Progress(i);
            for (int o = 0; o < 4; o++)
            {
                float other = Progress(o);
                bool ahead = o < i;
                // Afloat ties go to the ship with fewer leaks.
                if (Party.Mode == Mode.Afloat && Ships[i].LeakCount != Ships[o].LeakCount)
                    ahead = Ships[o].LeakCount < Ships[i].LeakCount;
                if (other > mine || other == mine && ahead) rank++;
            }
            return rank;
        }

        /// <summary>
        /// Advances one tick. During the countdown only Time moves, and practice hands off to
        /// RangeStep. Per ship, seat commands are handled before sailing, so a seat that takes or
        /// leaves the helm this tick already steers, or stops steering, this tick. Hazards, tags,
        /// ship contacts and gun shots resolve after all ships have sailed; pickups, arena bounds,
        /// gate crossing and pirate movement run last.
        /// </summary>
        public void Step(Command[] input)
        {
            if (Lobby || Done) return;
            Time += Tick;
            if (Practice != null) { RangeStep(input); return; }
            if (Time < 0) return;
            Remaining = MathF.Max(0, Remaining - Tick);
            if (RacingItems || Party.Mode == Mode.Chaos) TickPowers(input);
            if (Party.Mode == Mode.Chaos) TickFrenzy();
            if (Heist) TickPrizes();
            BoardingStep(input);
            for (int s = 0; s < 4; s++)
            {
                Ship ship = Ships[s];
                if (!Contestant(s) || ship.Finish > 0) continue;
                // An out ship keeps a tiny positive Sunk, so the respawn below never fires and it
                // stays out of play.
                if (ship.Out) { ship.Sunk = MathF.Max(0.001f, Decay(ship.Sunk)); continue; }
                // A sunk ship waits out Sunk, then on the tick it reaches zero it comes back dry
                // and sound at its restart spot.
                if (ship.Sunk > 0)
                {
                    ship.Sunk = Decay(ship.Sunk);
                    if (ship.Sunk == 0)
                    {
                        ship.Water = ship.Repair = 0;
                        ship.Leaks = ship.SailDamage = 0;
                        ResetShip(s);
                    }
                    continue;
                }
                ship.Repair = Decay(ship.Repair);
                ship.FireWait = Decay(ship.FireWait);
                Command helm = default;
                // Each active seat of this ship: a human reads its input, and a bot seat builds
                // its command with Bot(s). At a gun station Fire swaps Move for ActionMove, whose
                // Y becomes elevation and X aim; Move is then cleared so the gunner does not walk.
                for (int seat = s; seat < 8; seat += 4)
                {
                    if (!Active(seat)) continue;
                    Command c = Human(seat) ? input[seat] : Bot(s);
                    Pirate p = Pirates[seat];
                    int station = p.Station;
                    if (station >= 0 && c.Has(ActionKey.Fire)) c.Move = c.ActionMove;
                    p.Elevation = station >= 0 ? Math.Clamp(c.Move.Y, -1, 1) : 0;
                    float aim = station >= 0 ? Math.Clamp(c.Move.X, -1, 1) : 0;
                    if (station >= 0) c.Move = Vector2.Zero;
                    // Focus is checked before and after Handle, since Handle may leave the pirate
                    // stunned, on a post or boarding, any of which rules out aiming.
                    p.Focused = c.Has(ActionKey.Focus) && CanFocus(seat);
                    Handle(seat, c);
                    p.Focused &= CanFocus(seat);
                    if (p.Focused)
                    {
                        p.Yaw = c.Yaw;
                        p.Elevation = Math.Clamp(c.LookPitch, -1, 1);
                    }
                    // The last driving seat's command steers. A gunner who is not stunned turns
                    // with the hull plus its aim and fires on Fire.
                    if (p.Driving) helm = c;
                    else if (p.Station >= 0 && p.Stun <= 0)
                    {
                        p.Yaw = Course.Wrap(ship.Yaw + StationAngle(p.Station, aim));
                        if (c.Has(ActionKey.Fire)) LaunchBubble(seat, aim);
                    }
                }
                // Splash counts the seconds a pirate spends in the water; when it reaches zero the
                // pirate is put back aboard its own ship.
                for (int seat = s; seat < 8; seat += 4)
                {
                    Pirate p = Pirates[seat];
                    if (p.Splash <= 0 || !Active(seat)) continue;
                    p.Splash = Decay(p.Splash);
                    if (p.Splash <= 0) ReturnToWheel(seat);
                }
                // A boarder holding the helm steers while the ship has no driver of its own.
                Sail(s, ship.Pilot >= 0 && Driver(s) < 0 ? input[ship.Pilot] : helm);
                // WaterRate is per second, so it is scaled by Tick. A negative rate drains the
                // hull, and Flood keeps the water between 0 and 1.
                Flood(s, WaterRate(ship) * Tick);
            }
            if (RacingItems) TickHazardPowers(input);
            ResolveTags(input);
            ResolveContacts();
            MoveBubbles();
            // Second pass: only afloat, unfinished contestants collect barrels, keep to the arena
            // or cross gates, and move their crew. A ship that finishes this tick skips its pirate
            // moves, and finished counts the ships that are done.
            int finished = 0;
            for (int s = 0; s < 4; s++)
            {
                Ship ship = Ships[s];
                if (!Contestant(s)) continue;
                if (ship.Finish == 0 && ship.Sunk <= 0)
                {
                    if (RacingItems) Collect(s);
                    if (Arena) ArenaStep(s);
                    else Advance(s);
                    if (ship.Finish == 0)
                        for (int seat = s; seat < 8; seat += 4)
                            if (Active(seat)) MovePirate(seat);
                }
                if (ship.Finish > 0) finished++;
            }
            if (Battle) TickFuses();
            // Arena heats end through ArenaFinished. Races end when every ship, or the one Trial
            // ship, has finished, or when time runs out. Party.Score runs once, on the tick Done
            // turns true, since Step returns early from then on.
            Done = Arena ? ArenaFinished() : finished == (Party.Mode == Mode.Trial ? 1 : 4) || Remaining <= 0;
            if (Done) Party.Score(this);
        }

        /// <summary>
        /// Shooting-range settings, null in normal heats, where Shot falls back to a default
        /// RangeSettings. TagSpeed, TagDelay, Kick and Launch all come from Shot.
        /// </summary>
        public RangeSettings Practice { get; private set; }
        public RangeSettings Shot => Practice ?? Defaults;
        public bool Land => Heist || Battle;
        public float TagSpeed => Shot.Speed;
        public float TagDelay => Shot.Reload;
        /// Time the aim ray stays on its fired heading.
        public float TagDuration => 24 / TagSpeed;

        /// <summary>
        /// Builds a practice heat. Seats 0 and 1 are made human: seat 0 shoots and seat 1 is the
        /// target. Ship 1 is moved sideways from ship 0 by settings.Distance, and ships 2 and 3 are
        /// parked 95 units away. Time starts at 1 to skip the countdown, and the target starts
        /// unshielded so the first shot can land.
        /// </summary>
        public void StartRange(RangeSettings settings)
        {
            Party.Reset();
            Humans = 3;
            Start();
            Practice = settings;
            Time = 1;
            Ships[1].P = Ships[0].P + Vector2.UnitX * settings.Distance;
            for (int i = 2; i < 4; i++) Ships[i].P += Vector2.UnitY * 95;
            for (int i = 0; i < 4; i++) ReturnToWheel(i);
            PlaceShooter();
            Pirates[1].Shield = 0;
        }

        private static readonly RangeSettings Defaults = new RangeSettings();

        /// <summary>
        /// Puts the shooter back at ship 0's wheel without driving it and turns it to face the
        /// target.
        /// </summary>
        private void PlaceShooter()
        {
            Pirate me = Pirates[0];
            ReturnToWheel(0);
            me.Driving = false;
            me.P = Ships[0].World(Course.Wheel);
            me.Yaw = Course.Angle(Pirates[1].P - me.P);
        }

        /// <summary>
        /// Runs only the tag game. The shooter may aim and tag, the target gets an empty command,
        /// and a shooter who was knocked down is put back in place once its stun ends.
        /// </summary>
        private void RangeStep(Command[] input)
        {
            Pirate shooter = Pirates[0], target = Pirates[1];
            Command c = input[0];
            // The practice deck only knows aiming and firing.
            c.Keys &= ActionKey.Tag | ActionKey.Focus;
            c.Move = Vector2.Zero;
            bool wasFallen = shooter.Stun > 0;
            Handle(0, c);
            Handle(1, default);
            if (wasFallen && shooter.Stun <= 0) PlaceShooter();
            // Once the dummy has recovered it goes back to its post, unshielded.
            if (!target.Driving && target.Stun <= 0)
            {
                ReturnToWheel(1);
                target.Shield = 0;
            }
            shooter.Focused = c.Has(ActionKey.Focus) && CanFocus(0);
            if (shooter.Stun <= 0) shooter.Yaw = c.Yaw;
            ResolveTags(input);
            if (!shooter.Grounded) MovePirate(0);
            if (!target.Grounded && target.Splash <= 0) MovePirate(1);
        }

        /// Whether this seat may aim a Tag at others.
        public bool CanFocus(int seat)
        {
            // Adds to CanTag that the seat is not mid clap, repair swing, taunt or rescue.
            Pirate p = Pirates[seat];
            return CanTag(seat) && p.Clap <= 0 && p.Swing <= 0 && p.TauntTime <= 0 && p.Rescue <= 0;
        }

        /// Whether this seat is free to fire a Tag.
        public bool CanTag(int seat)
        {
            // A carrier, a driver, a gunner, a boarder holding a rival's helm, and any pirate who
            // is stunned, diving, mantling, patching, bailing or in the water cannot tag. No one
            // can tag before the countdown ends, after the heat, or in Trial.
            Pirate p = Pirates[seat];
            return HeldPrize(seat) < 0 && Active(seat) && !Lobby && !Done && Time >= 0 && Party.Mode != Mode.Trial
                && Ships[seat % 4].Sunk <= 0 && Ships[seat % 4].Finish <= 0
                && CanStand(p) && !(p.Grounded && Ships[p.Deck].Pilot == seat) && !p.Driving && p.Station < 0
                && p.Dive <= 0 && p.Stun <= 0 && p.Mantle <= 0 && p.PatchTicks == 0 && p.Bail <= 0 && p.Splash <= 0;
        }

        /// <summary>
        /// Pirate i can be hit by seat's tag only if it is active, on another ship's crew,
        /// standing, unshielded and not stunned, with its own ship afloat, unphased and still
        /// racing.
        /// </summary>
        private bool Eligible(int seat, int i)
        {
            Pirate target = Pirates[i];
            Ship ship = Ships[i % 4];
            return Active(i) && i % 4 != seat % 4 && CanStand(target)
                && target.Shield <= 0 && target.Stun <= 0 && !ship.Phased && ship.Sunk <= 0 && ship.Finish <= 0;
        }

        /// The rival inside the ray's cone with the smallest angular-ish error.
        public int TagRival(int seat, float yaw)
        {
            // Only rivals between 0.1 and 21 units away count. The score is alignment minus 0.001
            // per unit of distance, so at equal alignment the nearer rival wins. Returns -1 when
            // no rival fits or the seat cannot focus.
            if (!CanFocus(seat)) return -1;
            Pirate me = Pirates[seat];
            int best = -1;
            float score = 0;
            for (int i = 0; i < 8; i++)
            {
                Pirate p = Pirates[i];
                if (!Eligible(seat, i)) continue;
                Vector2 to = p.P - me.P;
                float distance = to.Length();
                if (distance < 0.1f || distance > 21) continue;
                // Cone half-angle is about 9 degrees; distance breaks near-ties.
                float alignment = Vector2.Dot(Course.Forward(yaw), to / distance);
                if (alignment < 0.988f) continue;
                float value = alignment - 0.001f * distance;
                if (value > score) { score = value; best = i; }
            }
            return best;
        }

        /// <summary>
        /// Recoil uses Shot.Kick, a rise of 4.6 and KickTime of stun; a hit uses Shot.Launch, a
        /// rise of 8 and 1.5 s of stun. The lift is not voluntary, so JumpFrom is cleared and
        /// landing on a rival deck afterwards is not counted as boarding.
        /// </summary>
        private void LaunchPirate(Pirate p, Vector2 direction, bool recoil)
        {
            p.Velocity = direction * (recoil ? Shot.Kick : Shot.Launch);
            Lift(p, recoil ? 4.6f : 8, false);
            p.Stun = recoil ? KickTime : 1.5f;
            // +1 marks a pushed pirate, -1 the shooter's own recoil.
            p.TagReaction = recoil ? -1 : 1;
            p.Focused = false;
            p.Dive = p.TauntTime = p.Clap = 0;
        }

        /// Fires new tags and moves those in flight, knocking back whoever they hit.
        private void ResolveTags(Command[] inputs)
        {
            // Only human seats fire, one tag at a time, and only after TagWait has run out. The
            // shooter recoils opposite the firing direction.
            for (int i = 0; i < 8; i++)
            {
                Pirate p = Pirates[i];
                if (!Human(i) || !inputs[i].Has(ActionKey.Tag) || p.TagWait > 0 || p.TagFlight > 0 || !CanFocus(i)) continue;
                // An aimed point fixes both heading and range.
                float yaw = inputs[i].ActionYaw;
                Vector3 point = inputs[i].ActionPoint;
                Vector2 plan = new Vector2(point.X, point.Z);
                // An aim point with a horizontal length over 0.01 sets both heading and length.
                // Otherwise the heading is ActionYaw, or points straight at a rival when one is in
                // the cone.
                float planDistance = plan.Length();
                bool fixedRange = planDistance > 0.01f;
                // The nearest visible rival only identifies the firing heading.
                // Once that is known, minimum distance no longer decides eligibility.
                int forward = fixedRange ? -1 : TagRival(i, yaw);
                // An aimed range is capped at 24 units.
                Vector2 direction = fixedRange ? plan / planDistance : forward < 0 ? Course.Forward(yaw) : Vector2.Normalize(Pirates[forward].P - p.P);
                Ship tagShip = p.Grounded ? Ships[p.Deck] : null;
                // TagDistance 0 means an open shot, which flies for TagDuration. The rope starts
                // 2.95 above the pirate's feet plus deck altitude. For a fixed range its end
                // height follows the line through the aim point, cut off at 24 units.
                p.TagDistance = fixedRange ? MathF.Min(planDistance, 24) : 0;
                p.TagStartY = 2.95f + p.Height + (tagShip?.Altitude ?? 0);
                p.TagEndY = fixedRange ? p.TagStartY + (point.Y - p.TagStartY) * p.TagDistance / planDistance : p.TagStartY;
                // Outside practice, the tag inherits the shooter's deck motion: hull velocity plus
                // current.
                Vector2 hull = Practice == null && tagShip != null ? tagShip.Velocity + Current(tagShip.P, Time) : Vector2.Zero;
                // Lead the computed target, not where the cone first spotted them.
                if (forward >= 0 && Practice == null)
                {
                    Pirate target = Pirates[forward];
                    Ship targetShip = target.Grounded ? Ships[target.Deck] : null;
                    Vector2 targetHull = targetShip == null ? Vector2.Zero : targetShip.Velocity + Current(targetShip.P, Time);
                    // The part of the target's motion relative to the shooter that runs across the
                    // line of fire, divided by TagSpeed and capped at 0.45, tilts the unit
                    // direction toward it while keeping its length 1. Example: 6 units/s across at
                    // a TagSpeed of 30 gives a lead of 0.2, so the direction becomes 0.98 along
                    // plus 0.2 across.
                    Vector2 drift = targetHull - hull;
                    Vector2 across = drift - direction * Vector2.Dot(drift, direction);
                    float lead = MathF.Min(0.45f, across.Length() / TagSpeed);
                    if (lead > 0.001f) direction = direction * MathF.Sqrt(1 - lead * lead) + Vector2.Normalize(across) * lead;
                }
                p.TagPoint = p.P;
                p.TagTravel = direction * TagSpeed + hull;
                p.TagFlight = 1;
                p.Tagged = -1;
                p.TagWait = TagDelay;
                p.Yaw = Course.Angle(direction);
                // TagFlight starts at 1 and counts down to 0, and TagWait starts at TagDelay. The
                // shooter faces the shot and is knocked back against it.
                LaunchPirate(p, -direction, true);
            }
            // Advance each tag in flight and resolve its hit.
            for (int i = 0; i < 8; i++)
            {
                Pirate caster = Pirates[i];
                if (caster.TagFlight <= 0) continue;
                // TagFlight falls from 1 to 0 over duration seconds. arc is this tick's flight
                // time, shortened on the final tick, and ray is the segment the tag covers this
                // tick.
                float duration = caster.TagDistance > 0 ? caster.TagDistance / TagSpeed : TagDuration;
                float before = caster.TagFlight;
                float arc = MathF.Min(Tick, before * duration);
                caster.TagFlight = MathF.Max(0, before - Tick / duration);
                Vector2 ray = caster.TagTravel * arc;
                int best = -1;
                float bestScore = float.MaxValue;
                // Picks the eligible rival nearest the tag's position at the start of this tick,
                // among those close to the segment. An open shot allows 1.08 units sideways. A
                // fixed-range shot allows 0.56 sideways, and the rope height at that point must
                // lie between just below the target's torso and 2.35 above it.
                for (int t = 0; t < 8; t++)
                {
                    if (!Eligible(i, t)) continue;
                    Pirate target = Pirates[t];
                    Vector2 to = target.P - caster.TagPoint;
                    float clamped = Math.Clamp(Vector2.Dot(to, ray) / MathF.Max(1e-5f, ray.LengthSquared()), 0, 1);
                    if (caster.TagDistance > 0)
                    {
                        // ropeY interpolates between start and end height by how far along the
                        // whole flight the closest point lies: 1 - before is the flight already
                        // done, and clamped * (before - TagFlight) adds the part covered this
                        // tick.
                        float ropeY = caster.TagStartY + (caster.TagEndY - caster.TagStartY) * (1 - before + clamped * (before - caster.TagFlight));
                        float torso = 1.625f + target.Height + (target.Grounded ? Ships[target.Deck].Altitude : 0);
                        if (ropeY < torso - 0.1f || ropeY > torso + 2.35f || (to - ray * clamped).LengthSquared() > 0.3136f) continue;
                    }
                    else if ((to - ray * clamped).LengthSquared() > 1.1664f) continue;
                    if (to.LengthSquared() >= bestScore) continue;
                    best = t;
                    bestScore = to.LengthSquared();
                }
                caster.TagPoint += ray;
                if (best >= 0)
                {
                    // A hit ends the flight and records the victim, who gets 2 s of shield. A
                    // victim who was driving loses the helm for HelmRecoveryTicks (four seconds),
                    // and on a bot ship the bot spends up to nine seconds getting back to the
                    // wheel. A tag that runs its full flight without a hit swaps the reload for
                    // MissDelay.
                    caster.TagFlight = 0;
                    caster.Tagged = best;
                    Pirate victim = Pirates[best];
                    victim.Shield = 2;
                    if (victim.Driving && Practice == null)
                    {
                        victim.HelmDelay = HelmRecoveryTicks;
                        if (BotShip(best % 4)) botHelmRecovery[best % 4] = Time + 9;
                    }
                    // The knock-back direction is the tag's velocity relative to the victim's
                    // deck; when that is nearly zero, the shooter's facing is used instead.
                    Vector2 radial = caster.TagTravel;
                    if (victim.Grounded)
                    {
                        Ship s = Ships[victim.Deck];
                        radial -= s.Velocity + Current(s.P, Time);
                    }
                    if (Battle) Ships[i % 4].BattleScore++;
                    LaunchPirate(victim, radial.LengthSquared() < 0.01f ? Course.Forward(caster.Yaw) : Vector2.Normalize(radial), false);
                    Stats[i].Pushes++;
                }
                else if (caster.TagFlight == 0) caster.TagWait = MissDelay;
            }
        }

        /// <summary>
        /// A prize is hidden while its cache refills. Otherwise it shows when carried, racked
        /// aboard, lying away from its vault, or resting at the open vault once the crossing delay
        /// is over. Resting prizes at the other vaults stay hidden until their turn.
        /// </summary>
        public bool PrizeVisible(int k)
        {
            Prize prize = Prizes[k];
            return CacheWait[k] <= 0 && (prize.Carrier >= 0 || prize.Ship >= 0 || prize.P != Vault(k) || (k == OpenVault && VaultDelay == 0));
        }

        /// Push a low point clear of every hull afloat: onto the rail if it is
        /// over or against a deck.
        private Vector2 OutsideHulls(Vector2 point)
        {
            // Two passes over the four hulls, so that a point pushed off one hull onto a neighbour
            // is checked again. Hulls that are sunk, higher than altitude 2, or more than about
            // 10.5 units away are skipped.
            for (int pass = 0; pass < 2; pass++) for (int i = 0; i < 4; i++)
            {
                Ship ship = Ships[i];
                if (ship.Sunk > 0 || ship.Altitude > 2 || Vector2.DistanceSquared(point, ship.P) > 110) continue;
                // Works in deck space mirrored to the positive X side, reading Deck.Sections with
                // its two components swapped. The nearest point on the outline and its outward
                // normal are found, starting from the first row with normal -Y.
                Vector2 local = ship.Local(point);
                float sign = local.X < 0 ? -1 : 1;
                local.X = MathF.Abs(local.X);
                Vector2 edge = new Vector2(MathF.Min(local.X, Deck.Sections[0].Y), Deck.Sections[0].X);
                float best = Vector2.DistanceSquared(edge, local);
                Vector2 normal = -Vector2.UnitY;
                for (int k = 1; k < Deck.Sections.Length; k++)
                {
                    Vector2 a = Deck.Sections[k - 1], b = Deck.Sections[k];
                    Vector2 r = new Vector2(a.Y, a.X), q = new Vector2(b.Y, b.X) - r;
                    Vector2 contact = r + q * Math.Clamp(Vector2.Dot(local - r, q) / q.LengthSquared(), 0, 1);
                    float value = Vector2.DistanceSquared(contact, local);
                    if (value >= best) continue;
                    edge = contact; best = value; normal = Vector2.Normalize(new Vector2(q.Y, -q.X));
                }
                // If the point lies inside the deck outline, or within 0.45 of its edge, it is set
                // 0.46 outside the nearest edge point and mirrored back to its own side.
                bool over = local.Y >= -6.9f && local.Y <= 8.35f && local.X <= Deck.Width(local.Y);
                if (over || best < 0.45f * 0.45f)
                {
                    if (!over && best > 0.0001f) normal = Vector2.Normalize(local - edge);
                    Vector2 clear = edge + normal * 0.46f;
                    point = ship.World(new Vector2(sign * clear.X, clear.Y));
                }
            }
            return point;
        }

        // Treasure mode: ships carry prizes from the caches to the harbour.
        public bool Heist => Party.Mode == Mode.Treasure;

        /// <summary>
        /// Dock(k) is the unit vector from cache k toward the harbour. Vault(k) sits along it at 8
        /// - 5k: 8 toward the harbour for cache 0, 3 for cache 1, and 2 and 7 away from it for
        /// caches 2 and 3.
        /// </summary>
        public static Vector2 Dock(int k) => Vector2.Normalize(Harbour - Caches[k]);
        public static Vector2 Vault(int k) => Caches[k] + Dock(k) * (8 - 5 * k);
        /// <summary>
        /// Rack slot 0 sits at x -1.12 and any other slot at +1.12, both at deck y 2.55.
        /// </summary>
        public static Vector2 Rack(int slot) => new Vector2(slot == 0 ? -1.12f : 1.12f, 2.55f);

        /// Ground height around the islands; open water elsewhere.
        public static float Shore(Vector2 point)
        {
            // Checks the islands in order and returns for the first whose 19-unit disc holds the
            // point. A pier strip from 10 to 18 out along Dock, 1.5 wide, stands at -0.45. The
            // beach is flat at -0.45 out to radius 10, then falls 0.28 per unit, to -1.57 at the
            // Beach radius of 14. Beyond 14 and off the pier the loop moves on, and with no other
            // island the result is the sea floor at -2.85.
            for (int k = 0; k < 4; k++)
            {
                Vector2 offset = point - Caches[k];
                float distance = offset.Length();
                if (distance > 19) continue;
                float along = Vector2.Dot(offset, Dock(k));
                if (along >= 10 && along <= 18 && offset.LengthSquared() - along * along <= 2.25f) return -.45f;
                if (distance <= Beach) return -.45f - MathF.Max(0, distance - 10) * .28f;
            }
            return -2.85f;
        }

        /// Keep a point out of the props standing on an island.
        private static Vector2 ClearShore(Vector2 point)
        {
            // Only the first island within 17 units is handled. The point is turned into a frame
            // aligned with Dock, pushed out of each round obstacle in turn by Avoid, and turned
            // back. Each island has its own obstacle layout, with k + 1 obstacles along each side
            // for island k.
            for (int k = 0; k < 4; k++)
            {
                if (Vector2.DistanceSquared(point, Caches[k]) > 17 * 17) continue;
                float angle = Course.Angle(Dock(k));
                Vector2 local = Course.Rotate(point - Caches[k], -angle);
                void Avoid(float x, float z, float radius)
                {
                    Vector2 offset = local - new Vector2(x, z);
                    if (offset.LengthSquared() >= radius * radius) return;
                    local += (offset.LengthSquared() < 0.0001f ? Vector2.UnitY : Vector2.Normalize(offset)) * (radius - offset.Length());
                }
                Avoid(-6, -6, .54f);
                for (int side = -1; side <= 1; side += 2)
                {
                    for (int n = 0; n <= k; n++) Avoid(side * (8 + n * .75f), side * 4 - n, 1.93f);
                    if (k == 2) Avoid(4.5f * side, -10, 1.7f);
                }
                if (k == 0) for (int n = -1; n <= 1; n++) Avoid(n * 3, -10, .84f);
                if (k == 1) for (int n = -3; n <= 3; n++) Avoid(n * 1.36f, -10, 1.54f);
                if (k == 3) for (int n = -2; n <= 2; n++) Avoid(n * 1.2f, -10, 1.2f);
                return Caches[k] + Course.Rotate(local, angle);
            }
            return point;
        }

        public Vector2 PrizePosition(int k)
        {
            // A carried prize follows its carrier. A racked prize sits in the rack slot given by
            // how many lower-numbered prizes share its ship. A loose prize is at P.
            Prize prize = Prizes[k];
            if (prize.Carrier >= 0) return Pirates[prize.Carrier].P;
            if (prize.Ship >= 0) return Ships[prize.Ship].World(Rack(Load(prize.Ship, k)));
            return prize.P;
        }

        /// <summary>
        /// Index of the prize the seat carries, or -1. Outside Heist no one carries anything.
        /// </summary>
        public int HeldPrize(int seat)
        {
            if (Heist)
                for (int k = 0; k < 4; k++)
                    if (Prizes[k].Carrier == seat) return k;
            return -1;
        }

        /// Prizes aboard this ship among the first <paramref name="end"/>.
        public int Load(int ship, int end = 4)
        {
            // Load(ship) counts every prize aboard. Load(ship, k) counts the prizes aboard before
            // k, which gives prize k its rack slot.
            int count = 0;
            for (int k = 0; k < end; k++)
                if (Prizes[k].Ship == ship) count++;
            return count;
        }

        /// <summary>
        /// Replaces prize k with a fresh Prize at its vault, resting on the ground height there.
        /// </summary>
        private void SpawnPrize(int k)
        {
            Prizes[k] = new Prize { P = Vault(k), Height = Shore(Vault(k)) };
        }

        /// <summary>
        /// Frees prize k into the world at pos with the given height, velocity and upward speed,
        /// clears its idle timer, and recomputes Cargo for the ship it came from.
        /// </summary>
        private void ReleasePrize(int k, Vector2 pos, float height, Vector2 velocity, float rise)
        {
            Prize prize = Prizes[k];
            int ship = prize.Ship;
            prize.Ship = prize.Carrier = -1;
            prize.P = pos;
            prize.Height = height;
            prize.Velocity = velocity;
            prize.Rise = rise;
            prize.Idle = 0;
            if (ship >= 0) Ships[ship].Cargo = Load(ship) > 0;
        }

        /// <summary>
        /// A carried prize is dropped at the carrier's position, 1 above its feet, with no motion.
        /// </summary>
        private void DropHeld(int seat)
        {
            int k = HeldPrize(seat);
            if (k >= 0) ReleasePrize(k, Pirates[seat].P, Pirates[seat].Height + 1, Vector2.Zero, 0);
        }

        /// A wrecked or reset ship throws its cargo overboard.
        private void Spill(int id)
        {
            // Banking progress stops. Each racked prize is tossed at 4 units/s in a direction set
            // by its index, a quarter turn apart, rising at 3.
            if (!Heist) return;
            BankTicks[id] = 0;
            for (int k = 0; k < 4; k++)
                if (Prizes[k].Ship == id)
                    ReleasePrize(k, Ships[id].World(Rack(Load(id, k))), 1, Course.Forward(k * MathF.PI / 2) * 4, 3);
        }

        /// <summary>
        /// Checks prizes from 3 down to 0, so the richest reachable prize wins. A racked prize
        /// counts only for a pirate on a rival deck within 2.35 of its slot. A loose prize must lie
        /// within 2.5 and within 2.6 in height.
        /// </summary>
        private int NearbyPrize(int i)
        {
            Pirate p = Pirates[i];
            for (int k = 3; k >= 0; k--)
            {
                Prize prize = Prizes[k];
                if (!PrizeVisible(k) || prize.Carrier >= 0) continue;
                if (prize.Ship >= 0)
                {
                    // Only a rival's rack can be robbed from its deck.
                    if (p.Deck == prize.Ship && p.Deck != i % 4
                        && Vector2.Distance(p.P, Ships[prize.Ship].World(Rack(Load(prize.Ship, k)))) < 2.35f) return k;
                }
                else if (MathF.Abs(p.Height - prize.Height) < 2.6f && Vector2.Distance(p.P, prize.P) < 2.5f) return k;
            }
            return -1;
        }

        /// <summary>
        /// Text offered to seat i for its Use action. A carrier on its own ship with fewer than two
        /// prizes aboard is offered to stow, and any other carrier to drop; otherwise the nearby
        /// prize's gold is named, with Steal for a racked prize.
        /// </summary>
        public string PrizePrompt(int i)
        {
            Pirate p = Pirates[i];
            if (!Heist || p.Driving || p.Station >= 0) return null;
            if (HeldPrize(i) >= 0)
                return p.Deck != i % 4 || Load(p.Deck) >= 2 ? "Drop treasure" : "Stow treasure";
            int k = NearbyPrize(i);
            if (k < 0) return null;
            return (Prizes[k].Ship >= 0 ? "Steal " : "Take ") + Values[k] + " gold";
        }

        /// <summary>
        /// Resolves a carrier's Clap (throw) or Use (stow or drop), or a free pirate's Use (pick
        /// up). The keys used are cleared from c, which is passed by ref, so Handle does not also
        /// bail, dive or patch with the same press.
        /// </summary>
        private void PrizeAction(int i, ref Command c)
        {
            Pirate p = Pirates[i];
            if (p.Driving || p.Station >= 0) return;
            int held = HeldPrize(i);
            if (held >= 0)
            {
                if (c.Has(ActionKey.Clap))
                {
                    Vector2 aim = Course.Forward(c.Yaw);
                    Vector2 home = Ships[i % 4].P - p.P;
                    float speed = 13;
                    // From shore, a throw toward the own ship is pitched to land on it.
                    if (OnShore(p) && Vector2.Dot(home, aim) > .94f * home.Length())
                    {
                        // A throw from shore counts as aimed home when it points within about 20
                        // degrees of the own ship (dot over 0.94). flight is the time for a throw
                        // from h = p.Height + 1.3, rising at 6 under the 24 units/s² fall
                        // TickPrizes applies, to reach height 0: solving h + 6t - 12t² = 0 gives t
                        // = (6 + √(36 + 48h)) / 24. Example: from height 0, t ≈ 0.66 s, so a ship
                        // 10 away needs a speed of about 15, kept between 6 and 31.
                        float flight = (6 + MathF.Sqrt(MathF.Max(0, 36 + 48 * (p.Height + 1.3f)))) / 24;
                        speed = Math.Clamp(home.Length() / flight, 6, 31);
                    }
                    ReleasePrize(held, p.P, p.Height + 1.3f, aim * speed, 6);
                }
                else if (c.Has(ActionKey.Use))
                {
                    // Stowing needs the pirate on its own ship's deck with fewer than two prizes
                    // aboard, and restarts banking progress.
                    if (p.Deck == i % 4 && Load(p.Deck) < 2)
                    {
                        Prizes[held].Carrier = -1;
                        Prizes[held].Ship = p.Deck;
                        BankTicks[p.Deck] = 0;
                        Ships[p.Deck].Cargo = true;
                    }
                    else DropHeld(i);
                }
                c.Keys &= ~(ActionKey.Bail | ActionKey.Use | ActionKey.Clap | ActionKey.HoldUse | ActionKey.Dive | ActionKey.Patch);
                return;
            }
            if (!c.Has(ActionKey.Use) || (held = NearbyPrize(i)) < 0) return;
            Prize prize = Prizes[held];
            int from = prize.Ship;
            prize.Ship = -1;
            prize.Carrier = i;
            // Lifting the open cache's prize starts the crossing to the next one.
            if (from < 0 && prize.P == Vault(held) && OpenVault == held && VaultDelay == 0)
            {
                OpenVault = (held + 1) % 4;
                VaultDelay = CrossingTicks;
            }
            // Taking from a rack is a theft: the robbed ship restarts banking, its Cargo flag is
            // refreshed and the thief's Loot tally rises.
            if (from >= 0)
            {
                BankTicks[from] = 0;
                Ships[from].Cargo = Load(from) > 0;
                Stats[i].Loot++;
            }
            c.Keys &= ~(ActionKey.Bail | ActionKey.Use | ActionKey.HoldUse | ActionKey.Dive);
        }

        /// <summary>
        /// Runs each Heist tick: moves the open vault on, refills banked caches, drops prizes from
        /// carriers who left or were stunned, and flies loose prizes until they land, drop into a
        /// hull or idle back home.
        /// </summary>
        private void TickPrizes()
        {
            if (VaultDelay > 0) VaultDelay--;
            // Move the open vault on to the next cache still stocked.
            if (VaultDelay == 0)
                for (int n = 0; n < 4; n++)
                {
                    // Up to four steps: stops at the first cache whose prize rests untouched at
                    // its vault. If none qualifies, four steps bring OpenVault back to where it
                    // started.
                    Prize waiting = Prizes[OpenVault];
                    if (waiting.Carrier < 0 && waiting.Ship < 0 && CacheWait[OpenVault] <= 0 && waiting.P == Vault(OpenVault)) break;
                    OpenVault = (OpenVault + 1) % 4;
                }
            for (int k = 0; k < 4; k++)
            {
                Prize prize = Prizes[k];
                if (CacheWait[k] > 0)
                {
                    CacheWait[k] = Decay(CacheWait[k]);
                    if (CacheWait[k] <= 0) SpawnPrize(k);
                }
                else if (prize.Carrier >= 0)
                {
                    if (!Active(prize.Carrier) || Pirates[prize.Carrier].Stun > 0) DropHeld(prize.Carrier);
                }
                else if (prize.Ship < 0)
                {
                    // Prizes fall like pirates: upward speed drops by 24 per second.
                    prize.P += prize.Velocity * Tick;
                    prize.Rise -= 24 * Tick;
                    prize.Height += prize.Rise * Tick;
                    // A falling prize lands in any hull below it that has room.
                    if (prize.Rise < 0 && prize.Height <= 0 && (prize.Height > -.65f || Shore(prize.P) < -2))
                        for (int s = 0; s < 4; s++)
                        {
                            Ship ship = Ships[s];
                            if (ship.Sunk > 0 || Load(s) >= 2 || !Inside(ship.Local(prize.P))) continue;
                            prize.Ship = s;
                            BankTicks[s] = 0;
                            ship.Cargo = true;
                            break;
                        }
                    if (prize.Ship >= 0) continue;
                    // The ground is the shore height but never below -1.52, so a prize over deep
                    // water rests there instead of sinking to the sea floor.
                    float floor = MathF.Max(-1.52f, Shore(prize.P));
                    if (prize.Height <= floor)
                    {
                        prize.Height = floor;
                        prize.Rise = 0;
                        prize.Velocity = Vector2.Zero;
                    }
                    // A prize resting on its vault never idles or gets pushed. Elsewhere a low
                    // prize is kept clear of island props, and after 35 s out of its vault, Idle
                    // counting from its last release, it respawns at its vault.
                    if (prize.P == Vault(k)) continue;
                    if (prize.Height < 1) prize.P = ClearShore(prize.P);
                    // Loot left lying too long returns to its cache.
                    if ((prize.Idle += Tick) > 35) SpawnPrize(k);
                }
            }
        }

        /// Banks cargo held at the harbour and keeps hulls off the islands.
        private void HeistPort(int i)
        {
            Ship s = Ships[i];
            // Example: a laden ship that stays within 15 units of the harbour for 120 consecutive
            // ticks banks on the 120th tick, and the count then restarts.
            if (s.Cargo && Vector2.DistanceSquared(s.P, Harbour) <= HarbourRadius * HarbourRadius) BankTicks[i]++;
            else BankTicks[i] = 0;
            bool bank = BankTicks[i] >= BankDuration;
            if (bank) BankTicks[i] = 0;
            for (int k = 0; k < 4; k++)
            {
                Vector2 offset = s.P - Caches[k];
                if (offset.Length() < 26)
                {
                    Vector2 n = offset.LengthSquared() < 0.01f ? Dock(k) : Vector2.Normalize(offset);
                    // Keep-out radius per island: 17.5, plus up to 4.5 as the heading lines up
                    // with the line from the island's centre, plus 4 on the pier side. Example: a
                    // hull held crosswise 20 units out on the pier side has a reach of 21.5, so it
                    // is pushed out 1.5 and loses any speed toward the island.
                    float reach = 17.5f + 4.5f * MathF.Abs(Vector2.Dot(Course.Forward(s.Yaw), n));
                    if (Vector2.Dot(n, Dock(k)) > .92f) reach += 4;
                    if (offset.Length() < reach)
                    {
                        Translate(i, n * (reach - offset.Length()));
                        s.Velocity -= n * MathF.Min(0, Vector2.Dot(s.Velocity, n));
                    }
                }
                // Banking pays each racked prize's value, frees the prize and starts its cache's
                // 8-second refill.
                if (bank && Prizes[k].Ship == i)
                {
                    s.Delivered += Values[k];
                    Prizes[k].Ship = -1;
                    CacheWait[k] = 8;
                    s.Cargo = Load(i) > 0;
                }
            }
        }

        /// <summary>
        /// OnShore means a land mode, off any deck, with no vertical speed, and at or just above
        /// the ground. Ground below -2 is water, so a pirate there swims; CanStand allows decks and
        /// ground from -2 up.
        /// </summary>
        public bool OnShore(Pirate p) => Land && !p.Grounded && p.Rise == 0 && p.Height <= FloorAt(p.P) + 0.02f;
        public bool Swimming(Pirate p) => OnShore(p) && p.Height < -2 && p.Splash <= 0;
        public bool CanStand(Pirate p) => p.Grounded || OnShore(p) && p.Height >= -2;

        /// A swimmer cannot keep hold of a prize: it is dropped and the pirate goes under.
        private bool Drown(int i)
        {
            // Applies only to a swimmer holding a prize. Returns true when it dropped one, which
            // tells Handle to end the pirate's turn.
            Pirate p = Pirates[i];
            if (!Swimming(p) || HeldPrize(i) < 0) return false;
            DropHeld(i);
            p.Velocity = Vector2.Zero;
            p.Splash = DrownDuration;
            p.BufferedJump = 0;
            Stats[i].Overboards++;
            return true;
        }

        /// <summary>
        /// Ladder foot on side -1 or 1: 3.15 out from the centre line and at deck y -2.2.
        /// </summary>
        public Vector2 Ladder(int id, int side) => Ships[id].World(new Vector2(side * 3.15f, -2.2f));

        /// <summary>
        /// A swimmer within 3.2 of any afloat ship's ladder is lifted onto that deck 2.25 out from
        /// the centre line, turned crosswise to the hull, and mantles for LadderDuration. Boarding
        /// a rival counts in Stats. Ships are tried in index order, and the first match wins.
        /// </summary>
        private bool Climb(int i)
        {
            Pirate p = Pirates[i];
            for (int s = 0; s < 4; s++)
                for (int side = -1; side <= 1; side += 2)
                {
                    if (Ships[s].Sunk > 0 || Vector2.Distance(p.P, Ladder(s, side)) > 3.2f) continue;
                    p.Deck = s;
                    p.P = Ships[s].World(new Vector2(side * 2.25f, -2.2f));
                    p.Height = Deck.Height(-2.2f);
                    p.Mantle = LadderDuration;
                    p.LadderSide = side;
                    p.Yaw = Ships[s].Yaw - side * MathF.PI / 2;
                    p.Velocity = Vector2.Zero;
                    if (s != i % 4) Stats[i].Boards++;
                    return true;
                }
            return false;
        }

        /// The bot's first mate on land: fetch loot, chase carriers, and get it home.
        private Command ShoreBot(int i)
        {
            // Priority: stow once back aboard; chase a rival carrier within 14, clapping within 3;
            // Recall home when there is nothing to fetch or the target is over 54 away; grab a
            // prize at hand unless swimming; carry held loot toward its pier and throw it at the
            // ship; with cargo aboard, swim for the nearer ladder; otherwise head for the target
            // prize.
            Pirate p = Pirates[i];
            Ship ship = Ships[i];
            int held = HeldPrize(i);
            if (held >= 0 && p.Deck == i) return new Command { Keys = ActionKey.Use };
            // An empty-handed crew goes after a rival carrying loot nearby.
            if (held < 0 && !ship.Cargo)
                foreach (Prize prize in Prizes)
                {
                    if (prize.Carrier < 0 || prize.Carrier % 4 == i) continue;
                    Vector2 to = Pirates[prize.Carrier].P - p.P;
                    if (to.LengthSquared() > 14 * 14) continue;
                    return new Command
                    {
                        Move = Course.Limit(to, 1),
                        Keys = to.LengthSquared() < 9 ? ActionKey.Clap : p.Grounded ? ActionKey.Jump : ActionKey.Sprint,
                    };
                }
            if (held < 0 && !ship.Cargo && (TreasureTarget(i) == Harbour || Vector2.Distance(p.P, TreasureTarget(i)) > 54))
                return new Command { Keys = ActionKey.Recall };
            int nearby = held < 0 ? NearbyPrize(i) : -1;
            if (nearby >= 0 && Swimming(p)) return new Command { Keys = ActionKey.Recall };
            if (nearby >= 0 && Prizes[nearby].Rise <= 0) return new Command { Keys = ActionKey.Use };
            Vector2 target = TreasureTarget(i);
            if (held >= 0)
            {
                Vector2 home = ship.P - p.P;
                // Throws toward the ship when the ship is within 18 or the carrier is over 12.5
                // from the cache's centre; otherwise the carrier first sprints to the pier point
                // 13 out.
                if (home.Length() <= 18 || Vector2.Distance(p.P, Caches[held]) > 12.5f)
                    return new Command { Keys = ActionKey.Clap, Yaw = Course.Angle(home) };
                Vector2 pier = Caches[held] + Dock(held) * 13;
                return new Command { Move = Course.Limit(pier - p.P, 1), Keys = ActionKey.Sprint };
            }
            if (ship.Cargo)
            {
                Vector2 left = Ladder(i, -1), right = Ladder(i, 1);
                target = Vector2.Distance(p.P, left) < Vector2.Distance(p.P, right) ? left : right;
                if (Vector2.Distance(p.P, target) < 3 && Swimming(p)) return new Command { Keys = ActionKey.Jump };
            }
            return new Command { Move = Course.Limit(target - p.P, 1), Keys = p.Grounded ? ActionKey.Jump : ActionKey.Sprint };
        }

        /// <summary>
        /// Heist berths form a row at y -58, 14 apart, from x -21 to 21. Battle puts two ships 45
        /// below and two 45 above the centre at x ±10. Other arenas place ships 25 from the centre,
        /// a quarter turn apart.
        /// </summary>
        private Vector2 Berth(int i)
        {
            if (Heist) return new Vector2((i - 1.5f) * 14, -58);
            if (Battle) return ArenaCenter + new Vector2(i % 2 == 0 ? -10 : 10, i < 2 ? -45 : 45);
            return ArenaCenter - Course.Forward(i * MathF.PI / 2) * 25;
        }

        /// The fort mode, where ships and crews score hits.
        public bool Battle => Party.Mode == Mode.Battle;
        /// <summary>
        /// The three modes played in the round arena instead of along gates.
        /// </summary>
        public bool Arena => Battle || Party.Mode == Mode.Afloat || Party.Mode == Mode.Treasure;

        /// <summary>
        /// Cove i lies 35 from the centre at angle π(0.25 + 0.5i), and its Tower 4 further out on
        /// that line. Barricades lie 28 out and Bastions 6 out on the straight axes.
        /// </summary>
        public static Vector2 Cove(int i) => ArenaCenter + Course.Forward(MathF.PI * (.25f + i * .5f)) * 35;
        public static Vector2 Barricade(int i) => ArenaCenter + Course.Forward(i * MathF.PI / 2) * 28;
        public static Vector2 Tower(int i) => Cove(i) + Course.Forward(MathF.PI * (.25f + i * .5f)) * 4;
        public static Vector2 Bastion(int i) => ArenaCenter + Course.Forward(i * MathF.PI / 2) * 6;

        /// Keep a pirate on foot out of the fort's towers and bastions.
        private static Vector2 FortFooting(Vector2 p)
        {
            // Each obstacle moves a point inside it onto its rim: radius 2.3 for towers and 1.95
            // for bastions. A point exactly at the centre goes out along +X.
            void Avoid(Vector2 center, float radius)
            {
                Vector2 offset = p - center;
                if (offset.LengthSquared() >= radius * radius) return;
                p = center + (offset.LengthSquared() < 0.001f ? Vector2.UnitX : Vector2.Normalize(offset)) * radius;
            }
            for (int i = 0; i < 4; i++)
            {
                Avoid(Tower(i), 2.3f);
                Avoid(Bastion(i), 1.95f);
            }
            return p;
        }

        /// Ground height under a point on foot: the fort in Battle, the islands otherwise.
        public float FloorAt(Vector2 point)
        {
            // Battle ground: a raised centre flat at 2.375 out to radius 7, sloping 0.55 per unit
            // to -0.925 at 13; causeways 1.65 wide from 11 to 35 out along the four diagonals, and
            // discs of radius 7 around each cove, both at 0.175; water at -2.85 elsewhere.
            if (!Battle) return Shore(point);
            Vector2 offset = point - ArenaCenter;
            float distance = offset.Length();
            if (distance <= 13) return 2.375f - MathF.Max(0, distance - 7) * .55f;
            for (int i = 0; i < 4; i++)
            {
                Vector2 axis = Course.Forward(MathF.PI * (.25f + i * .5f));
                float along = Vector2.Dot(offset, axis);
                if (along >= 11 && along <= 35 && MathF.Abs(offset.X * axis.Y - offset.Y * axis.X) <= 1.65f) return .175f;
                if (Vector2.Distance(point, Cove(i)) <= 7) return .175f;
            }
            return -2.85f;
        }

        /// <summary>Whether this seat may prime a charge at a rival's mast.</summary>
        public bool CanPrime(int seat)
        {
            Pirate p = Pirates[seat];
            // Priming needs Battle, standing on an afloat rival deck within 3.5 of its mast, an
            // afloat own ship, and no stun, mantle, dive or water.
            return Battle && Active(seat) && p.Grounded && p.Deck != seat % 4
                && Ships[p.Deck].Sunk <= 0 && Ships[seat % 4].Sunk <= 0
                && p.Stun <= 0 && p.Mantle <= 0 && p.Dive <= 0 && p.Splash <= 0
                && Vector2.DistanceSquared(Ships[p.Deck].Local(p.P), Deck.Mast) <= 3.5f * 3.5f;
        }

        /// <summary>
        /// For each ship with a primer set: PrimeTicks counts up to PrimeDuration only while the
        /// primer stays eligible on that deck, and the attempt is cleared otherwise. Once lit,
        /// FuseTicks counts FuseDuration down whatever the primer does. A sinking ship's fuse is
        /// cleared.
        /// </summary>
        private void TickFuses()
        {
            for (int i = 0; i < 4; i++)
            {
                Ship ship = Ships[i];
                if (ship.FuseSeat < 0) continue;
                int seat = ship.FuseSeat;
                if (ship.Sunk > 0) { ClearFuse(ship); continue; }
                if (ship.FuseTicks > 0)
                {
                    if (--ship.FuseTicks <= 0)
                    {
                        // The charge goes off: the primer's ship scores and the hull floods.
                        Ships[seat % 4].BattleScore += 3;
                        ClearFuse(ship);
                        // Flood with 1 always fills the hull, since water is clamped to 1, so the
                        // ship sinks.
                        Flood(i, 1);
                    }
                }
                else if (!CanPrime(seat) || Pirates[seat].Deck != i) ClearFuse(ship);
                else if (++ship.PrimeTicks >= PrimeDuration) ship.FuseTicks = FuseDuration;
            }
        }

        /// <summary>
        /// Resets the fuse to unprimed. Defusing, Timber, sinking and a failed priming all call it.
        /// </summary>
        private static void ClearFuse(Ship s)
        {
            s.FuseSeat = -1;
            s.PrimeTicks = s.FuseTicks = 0;
        }

        /// The Chaos heat's current twist: calm for the first four seconds, then a new one every eight.
        public Frenzy Frenzy => Party.Mode == Mode.Chaos && Time >= 4
            ? (Frenzy)(1 + (int)((Time - 4) / 8) % 4)
            : Frenzy.Calm;

        /// <summary>
        /// Seconds until the next frenzy change: at Time 10 this is 8 - 6 = 2. Zero outside Chaos.
        /// </summary>
        public float FrenzyLeft => Party.Mode != Mode.Chaos ? 0 : Time < 4 ? 4 - Time : 8 - (Time - 4) % 8;

        /// Applies each Chaos frenzy to every ship afloat as it begins.
        private void TickFrenzy()
        {
            // Compares with the last tick's frenzy, so each effect fires once per change. Rush
            // clears every afloat ship's boost cooldown, Vortex drops a pool 8 behind each ship
            // for the frenzy's remaining time, Ghost phases each ship for that time, and any other
            // frenzy needs nothing here.
            if (previousFrenzy == Frenzy) return;
            previousFrenzy = Frenzy;
            for (int i = 0; i < 4; i++)
            {
                Ship s = Ships[i];
                if (s.Sunk > 0 || s.Finish > 0) continue;
                if (Frenzy == Frenzy.Rush) { s.Cooldown = 0; continue; }
                if (Frenzy == Frenzy.Vortex) { Pools[i].P = s.P - Course.Forward(s.Yaw) * 8; Pools[i].Life = FrenzyLeft; continue; }
                if (Frenzy != Frenzy.Ghost) continue;
                s.Ghost = FrenzyLeft;
            }
        }

        /// Items are in play when the party allows them, never in Trial.
        public bool RacingItems => Party.Items && Party.Mode != Mode.Trial;

        /// <summary>
        /// The unsigned compare rejects negative ids and ids of 4 and up in one test. Trial has
        /// only ship 0.
        /// </summary>
        public bool Contestant(int id) => (uint)id < 4 && (Party.Mode != Mode.Trial || id == 0);
        /// <summary>
        /// Contestant ships that are not out. Afloat ends when this reaches zero, and the other
        /// non-Heist arenas end early when it drops to one.
        /// </summary>
        public int AliveCount { get { int n = 0; for (int i = 0; i < 4; i++) if (Contestant(i) && !Ships[i].Out) n++; return n; } }

        /// <summary>
        /// In Afloat the ring shrinks from ArenaRadius (38) by up to 24 units, linearly from Time
        /// 15 to Time 75; HarbourRadius and ItemRange supply the 15 and the 60. At Time 45 it is
        /// 26. The other modes use their fixed arena radius.
        /// </summary>
        public float SafeRadius => Party.Mode == Mode.Afloat
            ? ArenaRadius - 24 * Math.Clamp((Time - HarbourRadius) / ItemRange, 0, 1)
            : Heist ? BasinRadius : Battle ? FortRadius : ArenaRadius;

        /// The port an empty hull works toward, or the spit still carrying plate.
        /// No teams, maps or bases: reacting ships sort themselves out in the basin.
        public Vector2 TreasureTarget(int id)
        {
            // A laden ship heads for the harbour. Otherwise it takes the nearest free, visible
            // prize; the scan starts at (id + 2) % 4 and only a strictly closer prize replaces the
            // best, so at equal distances different ships settle on different prizes. With none,
            // the harbour is returned, which callers read as nothing to fetch.
            Ship s = Ships[id];
            if (s.Cargo) return Harbour;
            float best = float.MaxValue;
            Vector2 spit = Harbour;
            for (int n = 0; n < 4; n++)
            {
                // Stagger the scan so ships spread over the caches.
                int k = (n + id + 2) % 4;
                Prize p = Prizes[k];
                if (p.Ship >= 0 || p.Carrier >= 0 || !PrizeVisible(k)) continue;
                float d = Vector2.Distance(s.P, p.P);
                if (d >= best) continue;
                best = d; spit = p.P;
            }
            return spit;
        }

        /// Each arena mode keeps one leader number.
        private float ArenaProgress(int i)
        {
            // Battle: hits scored plus up to 0.5 for a dry hull. Afloat: afloat ships score 1 to 2
            // by dryness, and out ships score below 0, with later sinkers ahead through OutAt /
            // Limit. Treasure: gold banked, plus 0.5 with cargo, plus up to 0.45 for nearness to
            // the current target, falling to 0 at 80 units.
            Ship s = Ships[i];
            if (Battle) return s.BattleScore + (1 - s.Water) * 0.5f;
            if (Party.Mode == Mode.Afloat) return s.Out ? -1 + s.OutAt / Party.Limit : 2 - s.Water;
            return s.Delivered + (s.Cargo ? 0.5f : 0) + (1 - Math.Clamp(Vector2.Distance(s.P, TreasureTarget(i)) / 80, 0, 1)) * 0.45f;
        }

        /// <summary>
        /// A ship beyond the mode's radius is set back on the rim, loses 1.3 times its outward
        /// speed, so it rebounds at 0.3 of it, and loses its boost. The Heist harbour or the Battle
        /// fort is then applied.
        /// </summary>
        private void ArenaStep(int i)
        {
            Ship s = Ships[i];
            Vector2 offset = s.P - ArenaCenter;
            float distance = offset.Length();
            float limit = Heist ? BasinRadius : Battle ? FortRadius : ArenaRadius;
            if (distance > limit)
            {
                Vector2 n = offset / distance;
                Translate(i, n * (limit - distance));
                float inward = Vector2.Dot(s.Velocity, n);
                if (inward > 0) s.Velocity -= n * (inward * 1.3f);
                s.Boost = 0;
            }
            if (Heist) HeistPort(i);
            if (Battle) FortContact(i);
        }

        /// <summary>
        /// Water change per second. Outside Afloat a sound hull drains 0.18, and n leaks add
        /// min(0.04n, 0.08 + 0.015(n - 2)): 0.04 for one leak, 0.095 for three, 0.14 for six.
        /// </summary>
        private float WaterRate(Ship s)
        {
            if (Party.Mode != Mode.Afloat)
                return s.Leaks == 0 ? -.18f : MathF.Min(.04f * s.LeakCount, .08f + .015f * (s.LeakCount - 2));
            // Outside the shrinking ring the sea pours in.
            float outside = Vector2.DistanceSquared(s.P, ArenaCenter) > SafeRadius * SafeRadius ? .23f : 0;
            // In Afloat a sound hull inside the ring drains 0.025. Otherwise it gains 0.23 outside
            // the ring plus 0.07 per leak, so two leaks outside fill it at 0.37 a second.
            if (outside == 0 && s.Leaks == 0) return -.025f;
            return outside + .07f * s.LeakCount;
        }

        /// <summary>
        /// True for an Afloat heat that ended with every ship out.
        /// </summary>
        public bool Draw => Done && Party.Mode == Mode.Afloat && AliveCount == 0;

        /// <summary>
        /// Afloat ends when no ship floats. Otherwise the heat runs until time is up, except that
        /// non-Heist arenas end early once one ship or none is left. The first rank-one ship then
        /// gets Finish set, at least Tick, so that Finish &gt; 0 holds.
        /// </summary>
        private bool ArenaFinished()
        {
            if (Party.Mode == Mode.Afloat && AliveCount == 0) return true;
            if (Remaining > 0 && (Heist || AliveCount > 1)) return false;
            for (int i = 0; i < 4; i++)
                if (Rank(i) == 1) { Ships[i].Finish = MathF.Max(Time, Tick); break; }
            return true;
        }

        /// <summary>
        /// Steering for a bot driving in an arena. Battle circles the fort, Treasure heads for
        /// TreasureTarget with throttle set by distance, and Afloat heads for the centre until well
        /// inside the ring, then closes on the nearest ship. With a rival within 28, the bot goes
        /// to a gun when the rival is nearly abeam, and otherwise turns broadside at low throttle.
        /// </summary>
        private Command ArenaBot(int id)
        {
            Ship s = Ships[id];
            Vector2 heading = ArenaCenter - s.P;
            if (Battle)
            {
                // Circle the fort at a radius of about 45.
                Vector2 offset = s.P - ArenaCenter;
                // The tangent to the circle through the ship, plus a radial pull of 0.12 per unit
                // away from radius 45. At 50 out, the offset is pulled back by 0.6 times itself.
                heading = new Vector2(offset.Y, -offset.X) + offset * (45 - offset.Length()) * .12f;
            }
            float throttle = .54f;
            if (Party.Mode == Mode.Treasure)
            {
                heading = TreasureTarget(id) - s.P;
                // With no cache open, shadow a laden rival toward port.
                if (!s.Cargo && VaultDelay > 0 && TreasureTarget(id) == Harbour)
                    foreach (Ship other in Ships)
                        if (other.Cargo) { heading = Vector2.Lerp(other.P, Harbour, .27f) - s.P; break; }
                float distance = heading.Length();
                // The ship stops within 8 of a target it can reach (the harbour with cargo, or a
                // prize on land). Otherwise throttle is distance / 52, held between 0.2 and 0.9,
                // and a laden ship closing on port faster than 4 reverses.
                throttle = distance < 8 && (s.Cargo || Shore(TreasureTarget(id)) >= -2) ? 0 : Math.Clamp(distance / 52, .2f, .9f);
                if (s.Cargo && distance < 15 && s.Speed > 4) throttle = -.3f;
                // On legs over 36 units, the first island whose centre lies ahead, short of the
                // last 22 units, and within 29 of the line is passed 34 to one side.
                if (distance > 36)
                {
                    // Steer around an island lying on the way.
                    Vector2 direction = heading / distance;
                    foreach (Vector2 cache in Caches)
                    {
                        Vector2 to = cache - s.P;
                        float along = Vector2.Dot(to, direction);
                        if (along <= 0 || along > distance - 22) continue;
                        Vector2 across = to - direction * along;
                        if (across.LengthSquared() > 29 * 29) continue;
                        Vector2 side = across.LengthSquared() < 0.01f ? new Vector2(direction.Y, -direction.X) : Vector2.Normalize(across);
                        heading = to - side * 34;
                        break;
                    }
                }
            }
            else if (Battle || heading.Length() < SafeRadius - 4)
            {
                // Nearest rival that is not out, sunk or phased by Ghost; Battle only considers
                // rivals within 30.
                float best = float.MaxValue;
                for (int t = 0; t < 4; t++)
                {
                    Ship other = Ships[t];
                    if (t == id || other.Out || other.Sunk > 0 || other.Ghost > 0) continue;
                    Vector2 to = other.P - s.P;
                    if (to.LengthSquared() >= best || (Battle && to.LengthSquared() > 30 * 30)) continue;
                    best = to.LengthSquared();
                    heading = to;
                }
                // Engages within 28, but in Battle it holds off for one nine-second window in
                // three, staggered by id. With the rival within 3.5 of abeam and a ready, unfogged
                // gun, the bot picks the gun on that side and presses Use, which lets go of the
                // wheel.
                if (best < 28 * 28 && (!Battle || (int)(Time / 9 + id) % 3 != 0))
                {
                    Vector2 local = Course.Rotate(heading, -s.Yaw);
                    if (MathF.Abs(local.Y) < 3.5f && s.FireWait <= 0 && s.Fog == 0)
                    {
                        botStation[id] = local.X < 0 ? 0 : 1;
                        return new Command { Keys = ActionKey.Use };
                    }
                    // Turn broadside to the nearest rival.
                    heading = Course.Rotate(heading, local.X < 0 ? MathF.PI / 2 : -MathF.PI / 2);
                    throttle = .25f;
                }
            }
            // Heading error with a yaw-rate lead of 0.36 s to damp overshoot. Past 0.7 rad the bot
            // cuts throttle to turn, reversing instead when a Treasure ship is moving; fog cuts
            // throttle by 40%.
            float error = Course.Wrap(Course.Angle(heading) - s.Yaw - .36f * s.YawRate);
            if (MathF.Abs(error) > .7f) throttle = Party.Mode == Mode.Treasure && s.Speed > 1 ? -.4f : 0;
            if (s.Fog > 0) throttle *= .6f;
            return new Command { Move = new Vector2(Math.Clamp(error * 2.5f, -1, 1), throttle) };
        }

        /// Forts are solid; no ship may rest inside masonry. Bounce off a standing
        /// barricade, or shatter it when rammed hard enough.
        private void FortContact(int id)
        {
            // KeepOut moves the ship out of a disc and removes any velocity into it. The keep
            // blocks 20 units and each cove 13. Each causeway blocks 7 around its nearest point on
            // the segment from 32% to 100% of the way from the centre to the cove.
            Ship s = Ships[id];
            void KeepOut(Vector2 point, float radius)
            {
                Vector2 p = s.P - point;
                float d = p.Length();
                if (d >= radius) return;
                Vector2 n = d < 0.001f ? Course.Forward(id * MathF.PI / 2) : p / d;
                Translate(id, n * (radius - d));
                s.Velocity = s.Velocity - n * MathF.Min(0, Vector2.Dot(s.Velocity, n));
            }
            KeepOut(ArenaCenter, 20);
            for (int i = 0; i < 4; i++)
            {
                Vector2 cove = Cove(i);
                KeepOut(cove, 13);
                Vector2 axis = cove - ArenaCenter;
                KeepOut(ArenaCenter + axis * Math.Clamp(Vector2.Dot(s.P - ArenaCenter, axis) / axis.LengthSquared(), 0.32f, 1), 7);
                Vector2 wall = Barricade(i);
                // A standing barricade within 8 blocks the ship unless hit faster than 7 units/s.
                // Such a hit breaks it for the heat, leaves the ship with 62% of its speed and
                // marks an impact.
                if ((Broken & (1 << i)) != 0 || Vector2.DistanceSquared(wall, s.P) > 64) continue;
                if (s.Velocity.LengthSquared() > 49) { Broken |= 1 << i; s.Velocity *= KickTime; s.Impact = 0.45f; }
                else KeepOut(wall, 8);
            }
        }

        /// The rival ship this seat may grapple this tick, or -1. Independent of the
        /// tag: that knocks, this tethers, and they may be used together.
        public int HookTarget(int seat)
        {
            // Needs the seat on its own deck, off any post, unstunned, not mantling or in the
            // water and empty-handed, with its ship afloat and unphased. A rival already tied to
            // this ship either way round is returned over any other; otherwise the nearest valid
            // rival within 22 is returned, but none while HookWait runs.
            Pirate p = Pirates[seat];
            int mine = seat % 4;
            if (!Active(seat) || p.Deck != mine || p.Station >= 0 || p.Stun > 0
                || p.Mantle > 0 || p.Splash > 0 || HeldPrize(seat) >= 0) return -1;
            if (Ships[mine].Sunk > 0 || Ships[mine].Phased) return -1;
            int rival = -1;
            float best = 22 * 22;
            for (int other = 0; other < 4; other++)
            {
                if (other == mine || !Contestant(other) || Ships[other].Sunk > 0
                    || Ships[other].Finish > 0 || Ships[other].Phased) continue;
                // Already hitched either way round is the tether they were working on.
                if (Ships[mine].Hook == other || Ships[other].Hook == mine) return other;
                // The ring refuses a new catch while its cooldown runs.
                if (Ships[mine].HookWait > 0) continue;
                float d = Vector2.DistanceSquared(Ships[mine].P, Ships[other].P);
                if (d >= best) continue;
                best = d; rival = other;
            }
            return rival;
        }

        /// <summary>
        /// True when either ship's rope is tied to the other.
        /// </summary>
        public bool Linked(int i, int j) => Ships[i].Hook == j || Ships[j].Hook == i;

        /// Whether this seat may take the helm of an unmanned rival ship.
        public bool CanTakeHelm(int seat)
        {
            // Land modes only: a boarder standing within 1.8 of an unmanned rival's wheel,
            // unstunned, not mantling, empty-handed, once that rival's PilotWait has expired.
            Pirate p = Pirates[seat];
            return Land && p.Grounded && p.Deck != seat % 4 && p.Stun <= 0 && p.Mantle <= 0
                && HeldPrize(seat) < 0 && Ships[p.Deck].PilotWait <= 0 && Driver(p.Deck) < 0
                && Vector2.DistanceSquared(p.P, Ships[p.Deck].World(Course.Wheel)) < 1.8f * 1.8f;
        }

        /// The grapple ring's ropes and the takeover that finishes. Both live on the
        /// Jump and Grapple buttons, so they run before the actions that share them.
        private void BoardingStep(Command[] commands)
        {
            // Count down the boarding cooldowns.
            for (int i = 0; i < 4; i++)
            {
                // Scout, HookWait and PilotWait count ticks, not seconds.
                Ship s = Ships[i];
                if (s.Scout > 0) s.Scout--;
                if (s.HookWait > 0) s.HookWait--;
                if (s.PilotWait > 0) s.PilotWait--;
            }
            for (int i = 0; i < 4; i++)
            {
                Ship s = Ships[i];
                if (s.Pilot >= 0)
                {
                    Pirate q = Pirates[s.Pilot];
                    // The clock that ends the takeover, whichever way it would end.
                    if (--s.PilotTicks <= 0 || !Active(s.Pilot) || q.Deck != i || q.Stun > 0
                        || s.Sunk > 0 || Driver(i) >= 0 || commands[s.Pilot].Has(ActionKey.Jump | ActionKey.Use | ActionKey.Recall))
                    {
                        // Use is cleared so the press that ended the takeover does not also start
                        // another action this tick.
                        commands[s.Pilot].Keys &= ~ActionKey.Use;
                        s.Pilot = -1; s.PilotTicks = 0;
                    }
                }
                // The rope pulls both hulls together beyond a slack of eight units.
                if (s.Hook < 0) continue;
                Ship t = Ships[s.Hook];
                Vector2 d = t.P - s.P;
                float dist = d.Length();
                // Each ship tracks only the rope it threw. The rope breaks when its ticks run out,
                // when the ships drift beyond ParrotRange (32), or when either ship is phased,
                // sunk or finished.
                if (--s.HookTicks <= 0 || dist > ParrotRange || s.Phased || t.Phased || s.Sunk > 0 || t.Sunk > 0 || s.Finish > 0 || t.Finish > 0)
                {
                    s.Hook = -1; s.HookTicks = 0; continue;
                }
                if (dist < 0.01f) continue;
                Vector2 n = d / dist;
                // The pull is a spring on the stretch past 8 plus a damper on separation speed,
                // and it never pushes, since ClampPull keeps it between 0 and 14. Example: 18
                // apart with no relative motion gives 28, clamped to 14, so each hull gains 14/60
                // toward the other per tick. A positional nudge of 0.018 per unit of stretch, at
                // most 0.075 a tick, also closes the gap.
                float pull = ClampPull((dist - 8) * 2.8f + Vector2.Dot(t.Velocity - s.Velocity, n) * 1.8f);
                Vector2 drag = n * pull * Tick;
                s.Velocity += drag; t.Velocity -= drag;
                float nudge = MathF.Min(0.075f, MathF.Max(0, dist - 8) * 0.018f);
                Translate(i, n * nudge);
                Translate(s.Hook, -n * nudge);
            }
        }

        private static float ClampPull(float force) => Math.Clamp(force, 0, Beach);

        /// The grapple ring's bite and the helm takeover's commit.
        private bool BoardAction(int seat, Command c)
        {
            // Called from Handle before other actions. Grapple toggles the rope: an existing
            // tether is cut, and otherwise a new rope holds for RopeTime and blocks new catches
            // for 720 ticks. Returns true when the seat's turn is used up: holding a rival's helm,
            // taking one, or leaping to a linked hull.
            Pirate p = Pirates[seat]; int mine = seat % 4;
            if (c.Has(ActionKey.Grapple))
            {
                int rival = HookTarget(seat);
                if (rival >= 0)
                {
                    if (Linked(mine, rival))
                    {
                        Ship tethered = Ships[mine].Hook == rival ? Ships[mine] : Ships[rival];
                        tethered.Hook = -1; tethered.HookTicks = 0;
                    }
                    else { Ships[mine].Hook = rival; Ships[mine].HookTicks = RopeTime; Ships[mine].HookWait = 720; }
                }
            }
            if (!p.Grounded) return false;
            Ship mount = Ships[p.Deck];
            // A pirate holding a rival's helm stays pinned to its wheel.
            if (mount.Pilot == seat)
            {
                p.P = mount.World(Course.Wheel);
                p.Velocity = Vector2.Zero; p.Yaw = mount.Yaw;
                return true;
            }
            if (c.Has(ActionKey.Use) && CanTakeHelm(seat))
            {
                // A takeover lasts CaptureTime ticks and bars another capture of this ship for 900
                // ticks.
                mount.Pilot = seat; mount.PilotTicks = CaptureTime; mount.PilotWait = 900;
                p.Velocity = Vector2.Zero;
                return true;
            }
            if (!c.Has(ActionKey.Jump) || p.Driving || p.Station >= 0 || p.Deck != mine) return false;
            // In place of the usual rail hop, throw yourself on a linked hull.
            for (int i = 0; i < 4; i++)
            {
                if (!Linked(mine, i) || Vector2.DistanceSquared(p.P, Ships[i].P) > 12 * 12) continue;
                // Leaps for the point at deck y -1.5 on the linked hull's centre line. A rise of
                // 10 under the 24 units/s² fall returns to launch height in about 0.83 s, close to
                // the 0.82 s the horizontal speed is planned on. That speed is capped at 15 before
                // the target's own velocity is added.
                Vector2 target = Ships[i].World(new Vector2(0, -1.5f));
                Lift(p, 10);
                p.Velocity = Course.Limit((target - p.P) / 0.82f, HarbourRadius) + Ships[i].Velocity;
                p.BufferedJump = 0;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Resets items for the heat: fixed-seed bot rolls, cleared bot timers, and fresh pools,
        /// bombs and waves, then places the barrels. Barrels beyond the first four (Heist) or eight
        /// (other arenas), or every barrel when items are off, wait Limit + 1 seconds, longer than
        /// the heat, so they never open.
        /// </summary>
        private void ResetPowers()
        {
            botRewards = new Random(482);
            Array.Clear(botHeld, 0, botHeld.Length);
            for (int i = 0; i < 4; i++) { Pools[i] = new Pool(); Bombs[i] = new Bomb(); Waves[i] = new Wave(); }
            RefreshBarrels();
            for (int i = 0; i < Barrels.Length; i++) Barrels[i].Wait =
                !RacingItems || (Arena && i >= (Heist ? 4 : 8)) ? Party.Limit + 1 : 0;
        }

        /// <summary>
        /// Heist uses four spots on the basin approaches, which later indexes repeat; other arenas
        /// use a ring of eight, 50 out in Battle and 16 otherwise. Race barrels come in pairs per
        /// gate at a point 26% (even gates) or 74% (odd gates) along the leg from the previous
        /// gate, 7 to either side, or 16 for gates 1, 4, 7 and so on.
        /// </summary>
        public void RefreshBarrels()
        {
            if (Arena)
            {
                for (int i = 0; i < Barrels.Length; i++)
                {
                    if (Barrels[i] == null) Barrels[i] = new Barrel();
                    // Heist works the basin's approaches; everywhere else, the eight-stop ring.
                    Barrels[i].P = ArenaCenter + (Heist
                        ? new Vector2(i % 2 == 0 ? -16 : 16, i % 4 < 2 ? -45 : 20)
                        : Course.Forward(i * 2 * MathF.PI / ArenaBarrels) * (Battle ? 50 : 16));
                }
                return;
            }
            for (int gate = 0; gate < Gates.Length; gate++)
            {
                Vector2 center = Vector2.Lerp(gate == 0 ? Vector2.Zero : Gates[gate - 1], Gates[gate], gate % 2 == 0 ? .26f : .74f);
                float offset = gate % 3 == 1 ? 16 : 7;
                if (Barrels[gate * 2] == null) Barrels[gate * 2] = new Barrel();
                Barrels[gate * 2].P = center - offset * Vector2.UnitX;
                if (Barrels[gate * 2 + 1] == null) Barrels[gate * 2 + 1] = new Barrel();
                Barrels[gate * 2 + 1].P = center + offset * Vector2.UnitX;
            }
        }

        /// <summary>
        /// place is a rank from 1 to 4. The fixed-seed generator is used when no human plays.
        /// </summary>
        internal Power RollReward(int place)
        {
            Random r = Humans == 0 ? botRewards : rewards;
            // Land modes draw evenly from their own pool.
            if (Land)
            {
                Power[] pool = Battle ? BattlePool : RaidPool;
                return pool[r.Next(pool.Length)];
            }
            // Example: first place rolling 10 subtracts 3, 6 and 4, and the third subtraction goes
            // below zero, so Power value 3 is returned. Each row sums to 100 and rolls stop at 99,
            // so the throw below is not reached for places 1 to 4.
            int roll = r.Next(100);
            for (int i = 0; i < tickets.GetLength(1); i++)
                if ((roll -= tickets[place - 1, i]) < 0) return (Power)(i + 1);
            throw new InvalidOperationException("Incomplete reward table");
        }

        // -------------------------------------------------------
        // Barrels
        // -------------------------------------------------------

        private void Collect(int id)
        {
            // A ship holds one item and cannot pick up during a Fish flight. The first ready
            // barrel within 4.75 gives an item rolled from the current rank, resets the bot hold
            // timer, and closes for 8 s (3 in Chaos).
            Ship s = Ships[id];
            if (s.Item != Power.None || s.Flight > 0) return;
            foreach (Barrel b in Barrels)
                if (b.Wait <= 0 && Vector2.DistanceSquared(b.P, s.P) <= 4.75f * 4.75f)
                {
                    s.Item = RollReward(Rank(id)); botHeld[id] = 0; s.Pickup = 1; b.Wait = Party.Mode == Mode.Chaos ? 3 : 8; return;
                }
        }

        /// The rival a ship's item would aim at, or -1. Crew buffs need nobody.
        public int ItemTarget(int shipId)
        {
            // Curses reach 60 and skip rivals already warned, parrying or under any curse. The
            // parrot reaches 32 and needs a rival holding an item, or in Heist a laden rival
            // within 18 while this ship has room. The nearest rival wins; at equal distance the
            // lower index stays.
            Ship s = Ships[shipId];
            bool parrot = s.Item == Power.Parrot;
            // In Heist the compass scouts instead of cursing.
            if (Heist && s.Item == Power.Compass) return -1;
            if (!RacingItems || s.Sunk > 0 || s.Finish > 0 || (!parrot && !IsCurse(s.Item))) return -1;
            float reach = parrot ? ParrotRange : ItemRange;
            float best = reach * reach;
            int target = -1;
            for (int i = 0; i < 4; i++)
            {
                Ship o = Ships[i];
                if (i == shipId || o.Sunk > 0 || o.Finish > 0 || o.Phased) continue;
                if (!parrot && (o.Warning > 0 || o.Parry > 0 || o.Anchor > 0 || o.Kraken > 0 || o.Compass > 0 || o.Sharks > 0 || o.Fog > 0)) continue;
                // The parrot steals an item, or in Heist a nearby cargo when there is room aboard.
                if (parrot && o.Item == Power.None && !(Heist && o.Cargo && Load(shipId, 4) < 2 && Vector2.DistanceSquared(s.P, o.P) <= 18 * 18)) continue;
                float d = Vector2.DistanceSquared(s.P, o.P);
                if (d > best || (d == best && target >= 0)) continue;
                best = d; target = i;
            }
            return target;
        }

        /// <summary>
        /// Runs each tick while items or Chaos are on. All power timers fall first; then each
        /// ship's item is tried by its active, unstunned crew in seat order, curses resolve, and
        /// pools pull ships.
        /// </summary>
        private void TickPowers(Command[] input)
        {
            foreach (Barrel b in Barrels) b.Wait = Decay(b.Wait);
            foreach (Pool p in Pools) p.Life = Decay(p.Life);
            foreach (Pirate p in Pirates) p.Boots = Decay(p.Boots);
            foreach (Ship s in Ships)
            {
                s.Hurricane = Decay(s.Hurricane); s.Ghost = Decay(s.Ghost);
                s.Kraken = Decay(s.Kraken); s.Sharks = Decay(s.Sharks);
                s.Fog = Decay(s.Fog); s.Flight = Decay(s.Flight); s.Compass = Decay(s.Compass);
                s.Parry = Decay(s.Parry); s.Anchor = Decay(s.Anchor);
                s.Pickup = Decay(s.Pickup); s.UseFlash = Decay(s.UseFlash);
                if (s.UseFlash == 0) { s.Used = Power.None; s.Target = -1; }
            }
            for (int s = 0; s < 4; s++)
            {
                Ship ship = Ships[s];
                if (!RacingItems || ship.Item == Power.None || ship.Sunk > 0 || ship.Finish > 0) continue;
                bool discard = false;
                for (int pIndex = s; pIndex < 8; pIndex += 4)
                {
                    if (!Active(pIndex)) continue;
                    Pirate p = Pirates[pIndex];
                    if (p.Stun > 0 || p.Splash > 0) continue;
                    float dir;
                    // Humans use on Item toward their look yaw and may Discard. Bots use through
                    // BotUse and drop an item held for 8 s. A successful use cancels any discard
                    // this tick.
                    if (Human(pIndex))
                    {
                        discard |= input[pIndex].Has(ActionKey.Discard);
                        if (!input[pIndex].Has(ActionKey.Item)) continue;
                        dir = input[pIndex].Yaw;
                    }
                    else
                    {
                        botHeld[s] += Tick;
                        discard = botHeld[s] >= 8;
                        if (!BotUse(s, out dir)) continue;
                    }
                    if (Activate(s, p, dir))
                    {
                        Stats[pIndex].Powers++;
                        discard = false; botHeld[s] = 0;
                        break;
                    }
                }
                if (discard) { ship.Item = Power.None; ship.Pickup = 0; }
            }
            TickCurses(input);
            for (int s = 0; s < 4; s++)
            {
                Ship ship = Ships[s];
                if (ship.Sunk > 0 || ship.Finish > 0 || ship.Phased) continue;
                for (int p = 0; p < 4; p++)
                {
                    if (s == p || Pools[p].Life <= 0) continue;
                    Vector2 to = Pools[p].P - ship.P;
                    float d = to.Length();
                    if (d >= PoolRadius || d < 0.01f) continue;
                    Vector2 tangent = new Vector2(-to.Y, to.X);
                    // Pull from another ship's whirlpool: 42 inward and 22 around per second, both
                    // fading linearly to zero at PoolRadius. Example: at 6 units, half strength
                    // gives 21 inward and 11 around.
                    ship.Velocity += (to * 42 + tangent * 22) * (Tick * (1 - d / PoolRadius) / d);
                }
            }
        }

        /// <summary>
        /// The field order is the wire format and has to match ReadPowerState and PowerStateSize.
        /// </summary>
        internal void WritePowerState(System.IO.BinaryWriter w, int i)
        {
            Ship s = Ships[i];
            w.Write((int)s.Incoming); w.Write(s.Warning); w.Write(s.Parry);
            w.Write(s.Compass); w.Write(s.Flight);
            Bomb b = Bombs[i]; w.Write(b.P.X); w.Write(b.P.Y); w.Write(b.Life); w.Write(b.Blast);
            Wave wv = Waves[i]; w.Write(wv.P.X); w.Write(wv.P.Y); w.Write(wv.Life); w.Write(wv.Yaw); w.Write(wv.Hits);
        }

        /// Reads a peer's power state into this ship and reports whether it is
        /// within bounds.
        internal bool ReadPowerState(System.IO.BinaryReader r, int i)
        {
            // Every field is assigned before the checks, so on a false result the ship already
            // holds the values read. Timers must lie between 0 and their full length, positions
            // within 10000 of the origin, the wave yaw within ±π, and Hits within four bits;
            // Incoming must be None or a curse.
            bool Timer(float t, float max) => t >= 0 && t <= max;
            Ship s = Ships[i];
            s.Incoming = (Power)r.ReadInt32();
            s.Warning = r.ReadSingle(); s.Parry = r.ReadSingle();
            s.Compass = r.ReadSingle(); s.Flight = r.ReadSingle();
            Bomb b = Bombs[i];
            b.P = new Vector2(r.ReadSingle(), r.ReadSingle()); b.Life = r.ReadSingle(); b.Blast = r.ReadSingle();
            Wave w = Waves[i];
            w.P = new Vector2(r.ReadSingle(), r.ReadSingle()); w.Life = r.ReadSingle();
            w.Yaw = r.ReadSingle(); w.Hits = r.ReadInt32();
            if (s.Incoming != Power.None && !IsCurse(s.Incoming)) return false;
            if (!Timer(s.Warning, WarningTime) || !Timer(s.Parry, 1) || !Timer(s.Compass, 3)
                || !Timer(s.Flight, FlightTime) || b.P.LengthSquared() >= 10000f * 10000 || !Timer(b.Life, BombTime) || !Timer(b.Blast, .5f)
                || w.P.LengthSquared() >= 10000f * 10000 || !Timer(w.Life, WaveTime) || MathF.Abs(w.Yaw) > MathF.PI || (uint)w.Hits >= 16) return false;
            return true;
        }

        /// The powers that are cast on a rival.
        public static bool IsCurse(Power power) =>
            power == Power.Kraken || power == Power.Sharks || power == Power.Anchor || power == Power.Fog || power == Power.Compass;

        /// Whether this seat is its ship's driver and may answer an incoming power with a boost.
        public bool CanCounterBoost(int seat) =>
            Active(seat) && Driver(seat % 4) == seat && Pirates[seat].Stun <= 0 && Ships[seat % 4].Cooldown <= Tick;

        /// <summary>
        /// Resolves each ship's incoming curse. Sunk or finished ships drop it. A phased ship or a
        /// counter-boost parries it, and the counter also sets a boost cooldown of 5 s (2 in Rush).
        /// Otherwise the warning runs down and the curse lands when it hits zero. Incoming stays
        /// set while the warning runs and is cleared on a parry or a landing.
        /// </summary>
        private void TickCurses(Command[] input)
        {
            for (int i = 0; i < 4; i++)
            {
                Ship s = Ships[i];
                if (s.Incoming == Power.None) continue;
                int driver = Driver(i);
                // Humans boost to answer; bots answer once the warning is nearly over.
                bool counter = driver >= 0 && CanCounterBoost(driver)
                    && (Human(driver) ? input[driver].Has(ActionKey.Boost) : s.Warning <= 0.35f);
                if (s.Sunk > 0 || s.Finish > 0)
                {
                    s.Warning = 0; s.Incoming = Power.None; continue;
                }
                if (s.Phased || counter)
                {
                    // A phased ship or a counter-boost parries the power.
                    s.Parry = 1; if (counter) s.Cooldown = Frenzy == Frenzy.Rush ? 2 : 5;
                }
                else
                {
                    s.Warning = Decay(s.Warning);
                    if (s.Warning > 0) continue;
                    Power kind = s.Incoming;
                    // Effect lengths in seconds: Kraken 3, Anchor 2, Fog 4, Compass 3 and Sharks
                    // 3. Sharks also pull this ship's own crew aboard off their posts and stun
                    // them.
                    if (kind == Power.Kraken) s.Kraken = 3;
                    else if (kind == Power.Anchor) s.Anchor = 2;
                    else if (kind == Power.Fog) s.Fog = 4;
                    else if (kind == Power.Compass) s.Compass = 3;
                    else if (kind == Power.Sharks)
                    {
                        s.Sharks = 3;
                        for (int swing = i; swing < 8; swing += 4)
                        {
                            Pirate hostage = Pirates[swing];
                            if (!Active(swing) || hostage.Deck != i) continue;
                            hostage.PatchTicks = 0; hostage.Bail = 0; hostage.Velocity = Vector2.Zero;
                            hostage.Clap = hostage.Dive = 0; hostage.Station = -1;
                            hostage.Driving = false;
                            // Sharks knock the crew off their posts.
                            hostage.Stun = 0.65f;
                        }
                    }
                }
                s.Warning = 0; s.Incoming = Power.None;
            }
        }

        /// The bomb or wave about to hit this hull, if any.
        public Power NearbyThreat(int id)
        {
            // A live rival bomb within 22 counts when the ship is moving toward it or is still. A
            // live rival wave that has not yet hit this ship counts when the ship lies within 20
            // across and from 2 behind to 46 ahead, one second of travel, in the wave's frame.
            Ship me = Ships[id];
            if (me.Phased || me.Sunk > 0 || me.Finish > 0) return Power.None;
            for (int i = 0; i < 4; i++)
            {
                if (i == id) continue;
                Bomb b = Bombs[i];
                if (b.Life > 0 && Vector2.DistanceSquared(me.P, b.P) < 22 * 22
                    && Vector2.Dot(b.P - me.P, me.Velocity) >= 0) return Power.Bomb;
                Wave w = Waves[i];
                if (w.Life <= 0 || (w.Hits & (1 << id)) != 0) continue;
                Vector2 local = w.Local(me.P);
                if (MathF.Abs(local.X) <= WaveWidth + 3 && local.Y >= -2 && local.Y <= WaveSpeed) return Power.Wave;
            }
            return Power.None;
        }

        /// <summary>
        /// Each ship's bomb and wave age, and live waves move at WaveSpeed along their yaw. An
        /// armed bomb hits every rival within BombRadius in one tick, then is spent and shows a 0.5
        /// s blast. A wave hits each rival once, marked in bit t of Hits, inside a band 17 to
        /// either side and 2 deep.
        /// </summary>
        private void TickHazardPowers(Command[] input)
        {
            for (int i = 0; i < 4; i++)
            {
                Bomb b = Bombs[i]; Wave w = Waves[i];
                b.Blast = Decay(b.Blast); b.Life = Decay(b.Life); w.Life = Decay(w.Life);
                if (w.Life > 0) w.P += Course.Forward(w.Yaw) * WaveSpeed * Tick;
                if (!b.Armed && w.Life <= 0) continue;
                bool detonated = false;
                for (int t = 0; t < 4; t++)
                {
                    Ship victim = Ships[t];
                    if (i == t || !Contestant(t) || victim.Phased || victim.Sunk > 0 || victim.Finish > 0) continue;
                    if (b.Armed && Vector2.DistanceSquared(b.P, victim.P) <= BombRadius * BombRadius)
                    {
                        detonated = true;
                        // The blast keeps 40% of the victim's speed and adds a push away from the
                        // bomb of 5 per unit of distance, at most 11. Crew near the bomb are
                        // thrown if the hull survives.
                        victim.Velocity = victim.Velocity * .4f + Course.Limit((victim.P - b.P) * 5, 11);
                        Damage(t, b.P);
                        if (victim.Sunk <= 0) ThrowCrew(t, b.P);
                    }
                    if (w.Life <= 0 || (w.Hits & (1 << t)) != 0 || victim.Sunk > 0) continue;
                    Vector2 local = w.Local(victim.P);
                    if (MathF.Abs(local.X) > WaveWidth || MathF.Abs(local.Y) > 2) continue;
                    w.Hits |= 1 << t;
                    // A boosting ship rides the wave; its driver may also parry with a boost.
                    int driver = Driver(t);
                    bool parry = driver >= 0 && CanCounterBoost(driver) && input[driver].Has(ActionKey.Boost);
                    if (victim.Boost > 0 || victim.Hurricane > 0 || parry)
                    {
                        victim.Parry = 1;
                        if (parry) victim.Cooldown = 5;
                        else victim.Velocity += Course.Forward(victim.Yaw) * 5;
                        continue;
                    }
                    // An unparried wave keeps 45% of the victim's speed, shoves it 12 sideways
                    // away from the wave's centre line, and tears its sail.
                    victim.Velocity = .45f * victim.Velocity + Course.Rotate(new Vector2(local.X < 0 ? -12 : 12, 0), w.Yaw);
                    TearSail(victim); victim.Impact = .45f;
                }
                if (detonated) { b.Life = 0; b.Blast = .5f; }
            }
        }

        /// <summary>
        /// Bots wait 0.6 s after a pickup. Fish and Ghost wait for a threat or two seconds of
        /// holding. Wave needs a rival 3 to 80 ahead within the wave's width. Hurricane waits for a
        /// run of over 40 toward the next gate within 0.22 rad of the heading. Boots leaps toward
        /// the first ship within 12 of the pirate. Anything else is used at once.
        /// </summary>
        private bool BotUse(int i, out float yaw)
        {
            Ship s = Ships[i]; yaw = s.Yaw;
            if (s.Pickup > .4f) return false;
            if (s.Item == Power.Fish || s.Item == Power.Ghost)
                return s.Warning > 0 || NearbyThreat(i) != Power.None || botHeld[i] > 2;
            if (s.Item == Power.Wave)
            {
                for (int t = 0; t < 4; t++)
                {
                    Vector2 local = s.Local(Ships[t].P);
                    if (i != t && local.Y > 3 && local.Y < 80 && MathF.Abs(local.X) < WaveWidth) return true;
                }
                return false;
            }
            if (s.Item == Power.Hurricane)
            {
                Vector2 gate = Gates[s.Gate] - s.P;
                // Saved for a long straight run at the next gate.
                return s.Anchor == 0 && s.Kraken == 0 && gate.Y > 40 && MathF.Abs(Course.Wrap(Course.Angle(gate) - s.Yaw)) < .22f;
            }
            if (s.Item != Power.Boots) return true;
            for (int t = 0; t < 4; t++)
            {
                if (t == i || Ships[t].Ghost > 0 || Ships[t].Sunk > 0 || Ships[t].Finish > 0) continue;
                Vector2 d = Ships[t].P - Pirates[i].P;
                if (d.LengthSquared() > 12 * 12) continue;
                yaw = Course.Angle(d); return true;
            }
            return false;
        }

        /// <summary>
        /// Applies the ship's item, or returns false and keeps it when it has no effect: Fish
        /// already flying, Timber with nothing to mend or defuse, Boots off deck, or a targeted
        /// item with no target. On success Used, Target and UseFlash show the use, and the slot is
        /// left empty or holds the item the parrot stole.
        /// </summary>
        private bool Activate(int id, Pirate pirate, float yaw)
        {
            Ship s = Ships[id]; int target = ItemTarget(id); Power stolen = Power.None;
            switch (s.Item)
            {
                case Power.Compass when Heist: s.Scout = 600; break;
                case Power.Hurricane: s.Hurricane = 3; break;
                // Ghost clears every curse.
                case Power.Ghost: s.Ghost = 4;
                    s.Anchor = s.Compass = s.Kraken = s.Fog = s.Sharks = 0; break;
                case Power.Fish:
                    if (s.Flight > 0) return false;
                    s.Flight = FlightTime; s.Anchor = s.Kraken = 0;
                    // Fish raises forward speed by up to 27 minus the current speed and frees the
                    // ship from anchor and kraken.
                    s.Velocity += Course.Forward(s.Yaw) * MathF.Max(0, 27 - s.Speed); break;
                case Power.Bomb: Bombs[id].P = s.P - Course.Forward(s.Yaw) * 8; Bombs[id].Life = BombTime; Bombs[id].Blast = 0; break;
                case Power.Wave: Waves[id].P = s.P + Course.Forward(s.Yaw) * 3; Waves[id].Yaw = s.Yaw; Waves[id].Life = WaveTime; Waves[id].Hits = 0; break;
                case Power.Timber:
                    if (s.Leaks == 0 && s.SailDamage == 0 && (!Battle || s.FuseTicks <= 0)) return false;
                    if (Battle) ClearFuse(s);
                    s.SailDamage = s.Leaks = 0; s.Repair = .5f; break;
                case Power.Whirlpool: Pools[id].P = s.P - Course.Forward(s.Yaw) * 8; Pools[id].Life = 7; break;
                case Power.Boots:
                    if (!pirate.Grounded) return false;
                    pirate.PatchTicks = 0; pirate.Dive = 0; pirate.Boots = 1.25f; pirate.Yaw = yaw;
                    pirate.Velocity = Course.Forward(yaw) * 7; Lift(pirate, 15); break;
                default:
                    if (target < 0) return false;
                    Ship o = Ships[target];
                    if (s.Item == Power.Parrot) // In Heist, take a rival's cargo when close.
                    {
                        if (Heist && o.Cargo && Load(id, 4) < 2 && Vector2.DistanceSquared(s.P, o.P) <= 18 * 18)
                        {
                            // Moves the first racked prize from the target to this ship and resets
                            // both ships' banking.
                            foreach (Prize p in Prizes) if (p.Ship == target) { p.Ship = id; s.Cargo = true; o.Cargo = Load(target, 4) > 0; BankTicks[id] = BankTicks[target] = 0; break; }
                        }
                        else { stolen = o.Item; o.Item = Power.None; o.Pickup = 0; }
                    }
                    else { o.Incoming = s.Item; o.Warning = WarningTime; }
                    break;
            }
            s.Used = s.Item; s.Target = target; s.Item = stolen; s.UseFlash = 1; s.Pickup = 0;
            return true;
        }

        /// The seat that wins award k, or -1. Ties go to the better-ranked ship.
        public int Award(int k)
        {
            // winner starts at 0 and only positive values count, so the rank tie-break runs only
            // after best has been set.
            int best = -1, winner = 0;
            for (int i = 0; i < Stats.Length; i++)
            {
                if (!Active(i)) continue;
                int v = Stats[i].Value(k);
                if (v <= 0 || v < winner || v == winner && Rank(i % 4) >= Rank(best % 4)) continue;
                best = i; winner = v;
            }
            return best;
        }

        public static readonly string[] Awards =
            { "Most Overboard", "Best Carpenter", "Biggest Menace", "Worst Navigator", "Deck Raider", "Lifesaver" };

        /// Two humans on the same ship (so not in Trial, which has one).
        public bool Paired(int id) => Party.Mode != Mode.Trial && Human(id) && Human(id + 4);

        /// <summary>
        /// Bot decision for seat i, in priority order: get back to the helm after a tag; defuse a
        /// fuse with under 3 s left; Heist shore work; leave a Boots leap alone; loot a rival's
        /// chest; Recall when off the own deck; fire or leave a gun; bail above 60% water; patch
        /// leaks, then a torn sail; walk to a chosen gun; otherwise steer.
        /// </summary>
        private Command Bot(int i)
        {
            Ship s = Ships[i];
            Pirate p = Pirates[i];
            // Knocked off the helm: get back to the wheel before anything else.
            if (!p.Driving && Time < botHelmRecovery[i])
            {
                if (p.Stun > 0 || p.Mantle > 0 || p.Splash > 0) return default;
                if (p.Deck == i) return NearWheel(i) ? new Command { Keys = ActionKey.Use } : WalkTo(s, p, Course.Wheel);
                if (!Heist || !Swimming(p)) return p.Grounded ? new Command { Keys = ActionKey.Jump } : default;
                int side = s.Local(p.P).X < 0 ? -1 : 1;
                Vector2 to = Ladder(i, side) - p.P;
                return new Command { Move = Course.Limit(to, 1), Keys = to.Length() < 3 ? ActionKey.Jump : default };
            }
            if (Battle && s.FuseTicks > 0 && s.FuseTicks < 180 && p.Deck == i) return new Command { Keys = ActionKey.Use };
            if (Heist && !p.Driving && (p.Deck != i || HeldPrize(i) >= 0 || !s.Cargo && TreasureTarget(i) != Harbour)) return ShoreBot(i);
            if (Heist && p.Driving && !s.Cargo && TreasureTarget(i) != Harbour && Shore(TreasureTarget(i)) >= -2
                && Vector2.Distance(s.P, TreasureTarget(i)) < 36) return new Command { Keys = ActionKey.Use };
            if (!p.Grounded && p.Boots > 0) return default;
            if (p.Grounded && p.Deck != i && NearLoot(i)) return new Command { Keys = ActionKey.Use };
            if (!p.Grounded || p.Deck != i) return new Command { Keys = ActionKey.Recall };
            if (p.Station >= 0) return new Command { Keys = s.FireWait <= 0 ? ActionKey.Fire : ActionKey.Recall };
            if (p.Bail > 0) return default;
            if (!p.Driving && s.Water > .6f) return new Command { Keys = ActionKey.Bail };
            // Leaks are handled when the water is over 25% or the bot is off the helm; a driver
            // first lets go of the wheel with Use.
            if (s.Leaks != 0 && (s.Water > .25f || !p.Driving))
            {
                if (p.Driving || NearLeak(i) >= 0) return new Command { Keys = p.Driving ? ActionKey.Use : ActionKey.Patch };
                for (int slot = 0; slot < 6; slot++)
                    if (s.Leaking(slot)) return WalkTo(s, p, Deck.Plank(slot));
            }
            if (s.SailDamage > 0 && (!p.Driving || s.SailDamage == 2))
            {
                if (p.Driving || NearSail(i)) return new Command { Keys = p.Driving ? ActionKey.Use : ActionKey.Patch };
                return WalkTo(s, p, Deck.Mast);
            }
            if (!p.Driving)
            {
                if (botStation[i] < 0 || s.FireWait > 0) return new Command { Keys = ActionKey.Recall };
                if (NearStation(i) == botStation[i]) return new Command { Keys = ActionKey.Use };
                return WalkTo(s, p, Deck.Station(botStation[i]));
            }
            botStation[i] = -1;
            if (Arena) return ArenaBot(i);
            float error = Course.Wrap(Course.Angle(Waypoint(i) - s.P) - s.Yaw - .37f * s.YawRate);
            if (s.Fog > 0) return new Command { Move = new Vector2(Math.Clamp(error, -.55f, .55f), .65f) };
            // Now and then, man a gun when a rival sits abeam.
            if (Time > 6 && s.FireWait <= 0 && (int)(Time * 2) % 23 == i)
                for (int t = 0; t < 4; t++)
                {
                    // About every 11.5 s, staggered by ship, a driver with a ready gun checks for
                    // a rival within 3 lengthwise and 24 across and leaves the wheel for the gun
                    // on that side.
                    Vector2 local = s.Local(Ships[t].P);
                    if (i == t || !Contestant(t) || Ships[t].Sunk != 0 || Ships[t].Finish != 0
                        || MathF.Abs(local.Y) >= 3 || MathF.Abs(local.X) >= 24) continue;
                    botStation[i] = local.X < 0 ? 0 : 1;
                    return new Command { Keys = ActionKey.Use };
                }
            // Full helm at 2.6 per radian of error. Throttle is 0.88 plus 0.035 per ship index, so
            // the bots spread out, falling to 0.38 on sharp turns.
            return new Command { Move = new Vector2(Math.Clamp(error * 2.6f, -1, 1), MathF.Abs(error) > .8f ? .38f : .88f + .035f * i) };
        }

        /// <summary>
        /// Move is a deck-space offset, and Yaw is the hull heading, so Handle's rotation by c.Yaw
        /// turns it back into world space.
        /// </summary>
        private static Command WalkTo(Ship s, Pirate p, Vector2 target) =>
            new Command { Move = Course.Limit(target - s.Local(p.P), 1), Yaw = s.Yaw };

        /// <summary>
        /// Counts a seconds timer down one tick, stopping at 0.
        /// </summary>
        private static float Decay(float value) => MathF.Max(0, value - Tick);

        /// <summary>
        /// Arena: the treasure target or the centre. Race: the next gate, shifted by 70% of the
        /// ship's lane. A bot ship takes a shortcut at this gate when (gate + Track) % 4 equals its
        /// id, and other ships take it when they already lie within its half width.
        /// </summary>
        private Vector2 Waypoint(int id)
        {
            Ship s = Ships[id];
            if (Arena) return Party.Mode == Mode.Treasure ? TreasureTarget(id) : ArenaCenter;
            Vector2 gate = Gates[s.Gate] + new Vector2(Course.Lane(id) * .7f, 0);
            foreach (Passage passage in Passages)
            {
                if (passage.Gate != s.Gate) continue;
                // Bot ships take the shortcut in turn; others only when already lined up with it.
                if (BotShip(id) ? id == (passage.Gate + Track) % 4 : MathF.Abs(passage.Center(Time).X - s.P.X) < passage.HalfWidth)
                    return passage.Center(Time);
            }
            return gate;
        }

        /// <summary>
        /// Helm slews at most 1/12 per tick toward the steer input. The turn rate at full helm is
        /// 1.37 minus 0.015 per unit of speed up to 34, so 1.07 at speed 20, and reverses when
        /// going astern faster than 1. Yaw rate follows with a lag of 0.15 s when the turn
        /// reverses, 0.24 s with no steer input and 0.32 s otherwise.
        /// </summary>
        private void Sail(int i, Command c)
        {
            Ship s = Ships[i];
            int driver = Driver(i);
            if (driver >= 0) s.LastDriver = driver;
            bool steered = driver >= 0 && Pirates[driver].Stun <= 0 || s.Pilot >= 0;
            s.Impact = Decay(s.Impact);
            s.Loot = Decay(s.Loot);
            s.Cooldown = Decay(s.Cooldown);
            s.Boost = Decay(s.Boost);
            float throttle = steered ? c.Move.Y : 0;
            float speed = s.Speed;
            float steer = steered ? c.Move.X : 0;
            if (s.Compass > 0) steer = -steer;
            // An unmanned ship keeps heading for its waypoint unless its driver was just pushed off.
            if (!steered && speed > 3 && Pirates[s.LastDriver].TagReaction <= 0)
                steer = Math.Clamp(Course.Wrap(Course.Angle(Waypoint(i) - s.P) - s.Yaw - .4f * s.YawRate) * 1.8f, -.6f, .6f);
            if (s.Hurricane > 0) steer *= .55f;
            s.Helm += Math.Clamp(steer - s.Helm, -1f / 12, 1f / 12);
            float turn = s.Helm * (speed < -1 ? -1 : 1) * (1.37f - .015f * MathF.Min(34, MathF.Abs(speed)));
            turn *= 1 - .06f * s.SailDamage;
            float lag = turn * s.YawRate < 0 ? .15f : steer == 0 ? .24f : .32f;
            s.YawRate += (turn - s.YawRate) * (1 - MathF.Exp(-Tick / lag));
            if (s.Helm == 0 && MathF.Abs(s.YawRate) < .001f) s.YawRate = 0;
            float spin = Tick * s.YawRate;
            // Target speed is 34 under boost, 19 times forward throttle, or 7 times reverse
            // throttle. Wind adds its component along the heading, Rush multiplies by 1.28, and
            // each level of sail damage takes off 12%.
            float target = s.Boost > 0 ? 34 : throttle * (throttle < 0 ? 7 : 19);
            // The wind helps or hinders under sail, except on the first leg of the first track.
            if (s.Boost <= 0 && throttle > 0 && !Arena && (Track != 0 || s.Gate != 0))
                target += Vector2.Dot(Wind(Time), Course.Forward(s.Yaw)) * throttle;
            if (Frenzy == Frenzy.Rush && target > 0) target *= 1.28f;
            if (target > 0) target *= 1 - .12f * s.SailDamage;
            // Acceleration per second: 36 boosting, 1.8 with no one steering, 4 with throttle at
            // zero, 16 braking or reversing, and under sail 4.6 falling to 2.8 at speed 19.
            // Hurricane overrides these to 45 at 55. Kraken caps speed at 10 and Anchor at 3,
            // braking at 65 above the cap. Each prize aboard cuts Heist speed by 9%.
            float accel = s.Boost > 0 ? 36 : !steered ? 1.8f : throttle == 0 ? 4
                : speed * throttle < 0 || throttle < 0 ? 16 : 4.6f - 1.8f * Math.Clamp(speed / 19, 0, 1);
            if (s.Hurricane > 0) { target = 45; accel = 55; }
            if (s.Kraken > 0 || s.Anchor > 0)
            {
                float cap = s.Anchor > 0 ? 3 : 10;
                target = Math.Clamp(target, -cap, cap);
                if (MathF.Abs(speed) > cap) accel = 65;
            }
            if (Heist && s.Cargo) target *= 1 - .09f * Load(i);
            // Only the forward component is driven, and sideways slip keeps 91% per tick. The hull
            // then moves by velocity plus current, turning its crew with it.
            Vector2 slip = s.Velocity - Course.Forward(s.Yaw) * speed;
            speed += Math.Clamp(target - speed, -accel * Tick, accel * Tick);
            s.Velocity = Course.Forward(s.Yaw) * speed + slip * .91f;
            s.Yaw = Course.Wrap(s.Yaw + spin);
            Translate(i, (s.Velocity + Current(s.P, Time)) * Tick, spin);
        }

        /// Move a ship and everyone standing on it.
        private void Translate(int i, Vector2 delta, float turn = 0)
        {
            // Rotates each pirate on deck i about the hull's centre by turn and shifts it by
            // delta, so crew keep their places on deck.
            Ship s = Ships[i];
            foreach (Pirate p in Pirates)
            {
                if (p.Deck != i) continue;
                p.P = s.P + Course.Rotate(p.P - s.P, turn) + delta;
                p.Yaw = Course.Wrap(p.Yaw + turn);
            }
            s.P += delta;
        }

        /// <summary>
        /// For each afloat, racing, unphased ship: race hazards first. Reef buoys within 6.2 push
        /// the ship out to the rim; unless it is already reeling, they bounce it, push it 9
        /// sideways and hole it. Then each pair of ships is separated once (j &lt; i).
        /// </summary>
        private void ResolveContacts()
        {
            for (int i = 0; i < 4; i++)
            {
                Ship s = Ships[i];
                if (!Contestant(i) || s.Finish > 0 || s.Sunk > 0 || s.Phased) continue;
                if (!Arena) ResolveHazards(i);
                if (s.Sunk > 0) continue;
                for (int r = 0; !Arena && r < Reefs.Length; r++)
                {
                    Vector2 offset = s.P - Buoy(r, Time);
                    float d = offset.Length();
                    if (d >= 6.2f) continue;
                    Vector2 n = d > .001f ? offset / d : Vector2.UnitX;
                    Translate(i, n * (6.21f - d));
                    if (s.Impact > 0) continue;
                    s.Velocity -= n * MathF.Min(0, Vector2.Dot(n, s.Velocity)) * 1.35f;
                    s.Velocity += new Vector2(n.X < 0 ? -9 : 9, 0);
                    s.Boost = 0;
                    Damage(i, Buoy(r, Time));
                    if (s.Sunk > 0) break;
                }
                if (s.Sunk > 0) continue;
                // Two circles per hull, bow and stern, keep ships apart.
                for (int j = 0; j < i; j++)
                {
                    Ship o = Ships[j];
                    if (o.Finish > 0 || o.Sunk > 0 || o.Phased) continue;
                    for (int a = -1; a <= 1; a += 2)
                        for (int b = -1; b <= 1; b += 2)
                        {
                            // Bow and stern circles sit 2.8 ahead of and behind each hull's
                            // centre. Two circles closer than 6.4 are split half each way, and 80%
                            // of the closing speed is traded. Above 12 of closing speed, each sail
                            // tears unless that ship is already reeling; above 6, both ships mark
                            // an impact.
                            Vector2 offset = s.P + Course.Forward(s.Yaw) * (a * 2.8f) - o.P - Course.Forward(o.Yaw) * (b * 2.8f);
                            float d = offset.Length();
                            if (d >= 6.4f) continue;
                            Vector2 n = d > .001f ? offset / d : Vector2.UnitX;
                            Translate(i, n * ((6.4f - d) / 2));
                            Translate(j, -n * ((6.4f - d) / 2));
                            float closing = MathF.Max(0, Vector2.Dot(o.Velocity - s.Velocity, n));
                            s.Velocity += n * (closing * .8f);
                            o.Velocity -= n * (closing * .8f);
                            if (closing > 12)
                            {
                                if (s.Impact == 0) TearSail(s);
                                if (o.Impact == 0) TearSail(o);
                            }
                            if (closing > 6) s.Impact = o.Impact = .35f;
                        }
                }
            }
        }

        /// <summary>
        /// Side 0 points a quarter turn one way from the heading and side 1 the other way. Aim from
        /// -1 to 1 sweeps up to StationSweep, 60 degrees, to either side.
        /// </summary>
        public static float StationAngle(int side, float aim) =>
            (side == 0 ? -MathF.PI : MathF.PI) / 2 + Math.Clamp(aim, -1, 1) * StationSweep;

        /// Muzzle position and launch velocity of a gun station.
        public static (Vector2 Start, Vector2 Direction) StationPath(Vector2 hull, float heading, Vector2 drift, int side, float aim) =>
            (hull + Course.Rotate(new Vector2(side == 0 ? -3 : 3, 0), heading),
             Course.Forward(heading + StationAngle(side, aim)) * 36 + drift);

        /// <summary>
        /// Flight time from elevation: -1 gives 0.38 s and 1 gives 1.62 s.
        /// </summary>
        public static float ArcDuration(float elevation) => 1 + Math.Clamp(elevation, -1, 1) * .62f;

        /// <summary>
        /// Shot height from the full duration and the time remaining. t runs from 0 to 1, and the
        /// height starts at 2.48, ends at 0, and humps more for longer shots. Example: a 1 s shot
        /// halfway is at 0.5 × (2.48 + 4 × 1.12 × 0.5) = 2.36.
        /// </summary>
        public static float ArcHeight(float duration, float remaining)
        {
            float t = 1 - Math.Clamp(remaining / duration, 0, 1);
            float lift = 1.12f * duration * duration + MathF.Max(0, duration - 1) * 4;
            return (1 - t) * (2.48f + 4 * lift * t);
        }

        /// <summary>
        /// Fires from the muzzle on the station's side at 36 plus the hull's velocity and starts
        /// the ship's 2.5 s reload.
        /// </summary>
        private void LaunchBubble(int seat, float aim)
        {
            Ship s = Ships[seat % 4];
            if (s.FireWait > 0) return;
            Bubble bubble = Bubbles[seat % 4];
            bubble.Operator = seat;
            (bubble.P, bubble.Velocity) = StationPath(s.P, s.Yaw, s.Velocity, Pirates[seat].Station, aim);
            bubble.Life = bubble.Duration = ArcDuration(Pirates[seat].Elevation);
            s.FireWait = 2.5f;
        }

        /// <summary>
        /// A live shot moves and ages. While at height 3.45 or lower, it hits the first rival hull
        /// whose deck holds it, scoring for its gunner and, in Battle, its ship. The hit pushes the
        /// target by the shot's velocity, at most 9, holes it, and throws crew near the impact if
        /// it stays afloat.
        /// </summary>
        private void MoveBubbles()
        {
            for (int i = 0; i < 4; i++)
            {
                Bubble bubble = Bubbles[i];
                if (bubble.Life <= 0) continue;
                bubble.P += bubble.Velocity * MathF.Min(Tick, bubble.Life);
                bubble.Life = Decay(bubble.Life);
                if (bubble.Height > 3.45f) continue;
                for (int t = 0; t < 4; t++)
                {
                    Ship target = Ships[t];
                    if (i == t || !Contestant(t) || target.Sunk > 0 || target.Finish > 0 || target.Phased
                        || !Inside(target.Local(bubble.P))) continue;
                    bubble.Life = 0;
                    if (bubble.Operator >= 0) Stats[bubble.Operator].Hits++;
                    if (Battle) Ships[i].BattleScore++;
                    target.Velocity += Course.Limit(bubble.Velocity, 9);
                    Damage(t, bubble.P);
                    if (target.Sunk <= 0) ThrowCrew(t, bubble.P);
                    break;
                }
            }
        }

        /// Knock the crew near a blast off their feet.
        private void ThrowCrew(int deck, Vector2 contact)
        {
            // Only this deck's non-driving, unshielded crew within 2.4, whose own ships are still
            // racing. Each flies 6.4 away from the contact, or away from the hull centre or along
            // its heading when too close, rises 6.2, and is stunned 1.03 s with 1.15 s of shield.
            for (int i = 0; i < 8; i++)
            {
                Pirate p = Pirates[i];
                if (!Active(i) || p.Deck != deck || p.Driving || p.Shield > 0 || Ships[i % 4].Finish > 0 || Ships[i % 4].Sunk > 0) continue;
                Vector2 away = p.P - contact;
                if (away.LengthSquared() > 2.4f * 2.4f) continue;
                if (away.LengthSquared() < .01f) away = Ships[deck].P - contact;
                if (away.LengthSquared() < .01f) away = Course.Forward(Ships[deck].Yaw);
                p.Velocity = Vector2.Normalize(away) * 6.4f;
                Lift(p, 6.2f, false);
                p.Stun = 1.03f;
                p.Shield = 1.15f;
                p.Dive = p.Clap = p.TauntTime = 0;
            }
        }

        /// <summary>
        /// Sail damage goes up by one level, from 0 to at most 2.
        /// </summary>
        private static void TearSail(Ship ship) => ship.SailDamage = Math.Min(2, ship.SailDamage + 1);

        /// <summary>
        /// Planks 0 to 2 lie on the negative-X side and 3 to 5 on the other, and the sound plank
        /// nearest along the deck is holed; if all three leak, no new hole is made. The sail also
        /// tears, and the hull floods 0.24 in Afloat or 0.1 elsewhere.
        /// </summary>
        private void Damage(int i, Vector2 contact)
        {
            Ship s = Ships[i];
            Vector2 local = s.Local(contact);
            // Hole the nearest sound plank on the struck side.
            int first = local.X < 0 ? 0 : 3;
            int plank = -1;
            float best = float.MaxValue;
            for (int k = first; k < first + 3; k++)
            {
                float d = MathF.Abs(Deck.Plank(k).Y - local.Y);
                if (s.Leaking(k) || d >= best) continue;
                best = d;
                plank = k;
            }
            if (plank >= 0) s.Leaks |= 1 << plank;
            TearSail(s);
            s.Impact = .45f;
            Flood(i, Party.Mode == Mode.Afloat ? .24f : .1f);
        }

        /// <summary>
        /// At full water the ship sinks for RespawnDelay. Fuse, cargo, powers, helm and speed are
        /// cleared and the crew is sent aboard. In Afloat the sinking time is stored for ranking,
        /// the drivers are released and its shot is cancelled.
        /// </summary>
        private void Flood(int i, float amount)
        {
            Ship s = Ships[i];
            s.Water = Math.Clamp(s.Water + amount, 0, 1);
            if (s.Water < 1) return;
            s.Sunk = RespawnDelay;
            ClearFuse(s);
            Spill(i);
            s.Cargo = false;
            s.Hurricane = s.Ghost = s.Kraken = s.Sharks = s.Anchor = s.Fog = 0;
            s.Flight = s.Compass = s.Warning = s.Parry = 0;
            s.Incoming = Power.None;
            s.Helm = s.YawRate = 0;
            s.Boost = 0;
            s.Velocity = Vector2.Zero;
            ReturnCrew(i);
            if (Party.Mode == Mode.Afloat)
            {
                s.OutAt = MathF.Max(Time, Tick);
                Pirates[i].Driving = Pirates[i + 4].Driving = false;
                Bubbles[i].Life = 0;
            }
        }

        /// <summary>
        /// A gate is crossed past its y within 26 across, or through a passage's opening; the gate
        /// or passage point becomes the restart checkpoint. The last gate finishes the ship, stops
        /// it and cuts the heat's remaining time to at most 45 s. Overshooting the gate by more
        /// than 4, straying over 60 off the course line, falling 30 behind the start, or a bot
        /// stuck below speed 2 for 3 s resets the ship.
        /// </summary>
        private void Advance(int i)
        {
            Ship s = Ships[i];
            Vector2 gate = Gates[s.Gate];
            s.Stalled = s.Speed < 2 ? s.Stalled + Tick : 0;
            bool crossed = s.P.Y >= gate.Y && MathF.Abs(s.P.X - gate.X) <= 26;
            if (!crossed && s.P.Y >= gate.Y)
                foreach (Passage passage in Passages)
                {
                    if (passage.Gate != s.Gate || MathF.Abs(s.P.X - passage.Center(Time).X) > passage.HalfWidth) continue;
                    gate = passage.Center(Time);
                    crossed = true;
                    break;
                }
            if (crossed)
            {
                Stats[s.LastDriver].Gates++;
                if (gate != Gates[s.Gate]) Stats[s.LastDriver].Shortcuts++;
                checkpoint[i] = gate;
                s.Gate++;
                if (s.Gate != Gates.Length) return;
                s.Finish = Time;
                s.Flight = 0;
                s.Helm = s.YawRate = 0;
                s.Boost = s.Impact = s.FireWait = 0;
                s.Velocity = Vector2.Zero;
                Remaining = MathF.Min(Remaining, 45);
                ReturnCrew(i);
            }
            else if (s.P.Y > gate.Y + 4 || OutsideCourse(s.P) || s.P.Y < -30 || s.Stalled > 3 && BotShip(i))
            {
                Stats[s.LastDriver].Resets++;
                ResetShip(i);
            }
        }

        /// <summary>
        /// Sideways distance, at the point's y, from the straight leg between the gate before and
        /// the gate Course.Next returns.
        /// </summary>
        private bool OutsideCourse(Vector2 point)
        {
            int next = Course.Next(Gates, point);
            Vector2 from = next == 0 ? Vector2.Zero : Gates[next - 1];
            Vector2 leg = Gates[next] - from;
            return MathF.Abs(point.X - from.X - leg.X * (point.Y - from.Y) / leg.Y) > 60;
        }

        /// <summary>
        /// Restarts at the previous gate, or the origin before gate 0, offset by lane and facing
        /// the next goal. A passage checkpoint at that same y is used instead, with 45% of the lane
        /// offset. Cargo spills, motion stops and the crew is returned.
        /// </summary>
        private void ResetShip(int i)
        {
            Ship s = Ships[i];
            Vector2 spot = s.Gate == 0 ? Vector2.Zero : Gates[s.Gate - 1];
            float lane = Party.Mode == Mode.Trial ? 0 : Course.Lane(i);
            if (Arena) spot = Berth(i);
            // A ship that came through a shortcut restarts there.
            else if (checkpoint[i].Y == spot.Y && checkpoint[i] != spot) spot = checkpoint[i] + Vector2.UnitX * lane * .45f;
            else spot.X += lane;
            Spill(i);
            s.Cargo = false;
            s.P = spot;
            s.Yaw = Course.Angle((Heist ? TreasureTarget(i) : Arena ? ArenaCenter : Gates[s.Gate]) - spot);
            s.Helm = s.YawRate = 0;
            s.Velocity = Vector2.Zero;
            s.Flight = s.Boost = s.Stalled = 0;
            s.Impact = .45f;
            ReturnCrew(i);
        }

        /// <summary>
        /// Returns this ship's active seats and any active boarder standing on it, each to its own
        /// ship.
        /// </summary>
        private void ReturnCrew(int id)
        {
            for (int i = 0; i < 8; i++)
                if (Active(i) && (Pirates[i].Deck == id || i % 4 == id)) ReturnToWheel(i);
        }

        /// <summary>
        /// Sends seat i home: drops its prize, clears posts and timers, and gives it the wheel if
        /// no other seat drives and its helm delay is over; otherwise it stands at deck point (0,
        /// -1.2). It arrives with 1.2 s of shield.
        /// </summary>
        private void ReturnToWheel(int i)
        {
            DropHeld(i);
            Pirate p = Pirates[i];
            int ship = i % 4;
            int driver = Driver(ship);
            p.PatchTicks = 0;
            p.PatchSlot = -1;
            p.JumpFrom = -1;
            p.Focused = false;
            p.LadderSide = 0;
            p.TauntTime = p.Swing = p.Mantle = p.Bail = p.Rescue = p.BufferedJump = 0;
            p.Deck = ship;
            p.Driving = p.HelmDelay == 0 && (driver == i || driver < 0);
            if (p.Driving)
            {
                botHelmRecovery[ship] = 0;
                Ships[ship].LastDriver = i;
            }
            p.Station = -1;
            Vector2 spot = p.Driving ? Course.Wheel : new Vector2(0, -1.2f);
            p.P = Ships[ship].World(spot);
            p.Yaw = Ships[ship].Yaw;
            p.TagReaction = 0;
            p.Boots = p.Dive = p.Stun = p.Rise = p.Splash = 0;
            p.Height = Deck.Height(spot.Y);
            p.Velocity = Vector2.Zero;
            p.Shield = 1.2f;
        }

        /// <summary>
        /// Within 2.1 of the wheel on its own deck, with the helm free or its own and no helm
        /// delay.
        /// </summary>
        public bool NearWheel(int i)
        {
            int ship = i % 4;
            int driver = Driver(ship);
            return Pirates[i].HelmDelay == 0 && Pirates[i].Deck == ship && (driver == i || driver < 0)
                && Vector2.Distance(Pirates[i].P, Ships[ship].World(Course.Wheel)) < 2.1f;
        }

        /// <summary>
        /// The gun on the side of the deck the pirate stands on, if it is within 1.25 and the
        /// partner is not manning it.
        /// </summary>
        public int NearStation(int i)
        {
            int ship = i % 4;
            if (Pirates[i].Deck != ship) return -1;
            Vector2 local = Ships[ship].Local(Pirates[i].P);
            int side = local.X < 0 ? 0 : 1;
            int partner = Partner(i);
            if (Active(partner) && Pirates[partner].Station == side) return -1;
            return Vector2.Distance(local, Deck.Station(side)) < 1.25f ? side : -1;
        }

        /// <summary>
        /// Nearest leaking plank within 2.15 on the own deck, or -1.
        /// </summary>
        public int NearLeak(int i)
        {
            int ship = i % 4;
            if (Pirates[i].Deck != ship) return -1;
            Ship s = Ships[ship];
            Vector2 local = s.Local(Pirates[i].P);
            int nearest = -1;
            float best = 2.15f;
            for (int slot = 0; slot < 6; slot++)
            {
                if (!s.Leaking(slot)) continue;
                float d = Vector2.Distance(local, Deck.Plank(slot));
                if (d >= best) continue;
                nearest = slot;
                best = d;
            }
            return nearest;
        }

        public bool NearSail(int i)
        {
            int ship = i % 4;
            Ship s = Ships[ship];
            return s.SailDamage > 0 && Pirates[i].Deck == ship && Vector2.Distance(Pirates[i].P, s.World(Deck.Mast)) <= 1.35f;
        }

        private static int Partner(int i) => i >= 4 ? i - 4 : i + 4;

        /// <summary>
        /// Needs two humans aboard, the rescuer on deck and unstunned, the ship afloat and racing,
        /// and the partner in the water.
        /// </summary>
        public bool CanRescue(int i)
        {
            int ship = i % 4;
            return Paired(ship) && Pirates[i].Deck == ship && Pirates[i].Stun <= 0 && Ships[ship].Sunk == 0
                && Ships[ship].Finish == 0 && Pirates[Partner(i)].Splash > 0;
        }

        /// <summary>
        /// The chest of the deck the pirate stands on, within 2.1 and not on its 12 s cooldown.
        /// </summary>
        public bool NearLoot(int i)
        {
            Pirate p = Pirates[i];
            if (!p.Grounded) return false;
            Ship s = Ships[p.Deck];
            return s.Loot <= 0 && Vector2.Distance(p.P, s.World(Course.Chest)) < 2.1f;
        }

        /// <summary>
        /// Slot 6 is the sail and 0 to 5 are planks. A lone sailor fixes at once. A paired crew's
        /// progress grows by one per tick it holds the patch, up to PatchDuration (two seconds). A
        /// finished fix counts in Stats and sets a half-second swing and repair flash.
        /// </summary>
        private void Repair(int i, int slot, int progress)
        {
            Pirate p = Pirates[i];
            Ship s = Ships[i % 4];
            p.PatchSlot = slot;
            Vector2 spot = slot == 6 ? Deck.Mast : Deck.Plank(slot);
            p.Yaw = Course.Angle(s.World(spot) - p.P);
            p.Velocity = Vector2.Zero;
            // A paired crew holds the patch for a while; a lone sailor fixes it at once.
            if (Paired(i % 4) && progress + 1 < PatchDuration)
            {
                p.PatchTicks = progress + 1;
                return;
            }
            if (slot == 6) s.SailDamage = 0;
            else s.Leaks &= ~(1 << slot);
            Stats[i].Repairs++;
            p.Swing = s.Repair = .5f;
        }

        /// <summary>
        /// Applies one seat's command. Timers fall first, and a stunned, splashing, climbing or
        /// drowning pirate does nothing more. Then come boarding, taunt, Recall (rescue a partner,
        /// reset the ship as driver, or go home), Battle fuses, Heist prizes, bailing, Use and
        /// patching at deck posts, and last movement on shore, in a dive, on deck or in the air.
        /// </summary>
        private void Handle(int i, Command c)
        {
            Pirate p = Pirates[i];
            Ship own = Ships[i % 4];
            p.DiveWait = Decay(p.DiveWait);
            p.TagWait = Decay(p.TagWait);
            if (p.TagWait <= 0) p.Tagged = -1;
            p.ClapWait = Decay(p.ClapWait);
            p.TauntTime = Decay(p.TauntTime);
            p.Clap = Decay(p.Clap);
            if (p.HelmDelay > 0) p.HelmDelay--;
            p.Shield = Decay(p.Shield);
            p.Stun = Decay(p.Stun);
            if (p.Stun <= 0) p.TagReaction = 0;
            p.Dive = Decay(p.Dive);
            p.Rescue = Decay(p.Rescue);
            p.Swing = Decay(p.Swing);
            p.Mantle = Decay(p.Mantle);
            if (p.Mantle <= 0) p.LadderSide = 0;
            p.BufferedJump = Decay(p.BufferedJump);
            // A patch in progress lasts only while it is renewed this tick.
            int patch = p.PatchTicks;
            p.PatchTicks = 0;
            if (p.Swing <= 0 && patch == 0) p.PatchSlot = -1;
            if (p.Splash > 0 || p.Stun > 0 || p.LadderSide != 0 || Heist && Drown(i)) return;
            if (BoardAction(i, c)) return;
            if (c.Has(ActionKey.Taunt) && p.Grounded && p.TauntTime == 0) p.TauntTime = 1.45f;
            if (c.Has(ActionKey.Recall))
            {
                if (CanRescue(i))
                {
                    int partner = Partner(i);
                    ReturnToWheel(partner);
                    Stats[i].Rescues++;
                    p.Bail = 0;
                    p.Rescue = Pirates[partner].Rescue = .9f;
                    return;
                }
                if (p.Driving)
                {
                    Stats[i].Resets++;
                    ResetShip(i % 4);
                    return;
                }
                if (p.HelmDelay == 0) ReturnToWheel(i);
                return;
            }
            if (p.Mantle > 0) return;
            if (Battle && c.Has(ActionKey.Use))
            {
                // Defuse a charge on the own deck, or start priming one on a rival's.
                if (p.Deck == i % 4 && !p.Driving && p.Station < 0 && own.FuseTicks > 0) { ClearFuse(own); return; }
                if (CanPrime(i) && Ships[p.Deck].FuseSeat < 0) { Ships[p.Deck].FuseSeat = i; return; }
            }
            if (Heist)
            {
                PrizeAction(i, ref c);
                if (Drown(i)) return;
            }
            if (p.Bail > 0)
            {
                // A bail takes 0.8 s and is cancelled by jumping, diving, using or clapping;
                // finishing it removes 0.2 water.
                if (c.Has(ActionKey.Jump | ActionKey.Dive | ActionKey.Use | ActionKey.Clap)) p.Bail = 0;
                else
                {
                    p.Bail = Decay(p.Bail);
                    if (p.Bail < .001f)
                    {
                        p.Bail = 0;
                        if (own.Water > 0) Stats[i].Bails++;
                        own.Water = MathF.Max(0, own.Water - .2f);
                    }
                    return;
                }
            }
            if (c.Has(ActionKey.Bail) && own.Water > 0 && p.Deck == i % 4 && !p.Driving && p.Station < 0 && p.Dive <= 0)
            {
                p.Bail = BailDuration;
                p.Velocity = Vector2.Zero;
                return;
            }
            // holding carries on a patch begun last tick without a new Patch press; it fails if
            // the pirate now faces a different slot.
            bool holding = patch > 0 && c.Has(ActionKey.HoldUse) && !c.Has(ActionKey.Jump | ActionKey.Dive | ActionKey.Clap);
            bool patching = (c.Has(ActionKey.Patch) || holding) && !c.Has(ActionKey.Use) && !p.Driving && p.Station < 0;
            if ((c.Has(ActionKey.Use) || patching) && p.Dive <= 0)
            {
                int leak = NearLeak(i);
                int station = NearStation(i);
                if (leak < 0 && NearSail(i)) leak = 6;
                if (patching && (leak < 0 || holding && leak != p.PatchSlot)) return;
                // Use releases the helm or a gun first; otherwise it patches, takes the wheel,
                // mans a gun or loots a chest, in that order.
                if (p.Driving) p.Driving = false;
                else if (p.Station >= 0) p.Station = -1;
                else if (patching)
                {
                    Repair(i, leak, holding ? patch : 0);
                    if (c.Move.LengthSquared() < .01f) return;
                }
                else if (NearWheel(i)) ReturnToWheel(i);
                else if (station >= 0)
                {
                    p.Station = station;
                    p.P = own.World(Deck.Station(station));
                    p.Velocity = Vector2.Zero;
                    p.Height = Deck.Height(0);
                    p.Yaw = Course.Wrap(own.Yaw + (station == 0 ? -MathF.PI : MathF.PI) / 2);
                }
                else if (NearLoot(i))
                {
                    // Looting a rival's chest stalls that ship and boosts the own.
                    Ship looted = Ships[p.Deck];
                    // Looting cools the chest for 12 s. On a rival's deck it also cuts that ship
                    // to 30% speed, ends its boost and gives the looter's ship a 2.4 s boost;
                    // either way the own boost cooldown clears.
                    looted.Loot = 12;
                    if (p.Deck != i % 4)
                    {
                        Stats[i].Loot++;
                        looted.Velocity *= .3f;
                        looted.Boost = 0;
                        looted.Impact = .6f;
                        own.Boost = 2.4f;
                    }
                    own.Cooldown = 0;
                }
            }
            if (p.Driving || p.Station >= 0) return;
            // Jump is held for 0.15 s, so a press just before landing still jumps.
            if (c.Has(ActionKey.Jump)) p.BufferedJump = .15f;
            if (p.Dive > 0) return;
            Vector2 move = Course.Rotate(Course.Limit(c.Move, 1), c.Yaw);
            if (move.LengthSquared() > .01f) p.Yaw = Course.Angle(move);
            if (c.Has(ActionKey.Clap) && p.ClapWait <= 0)
            {
                p.ClapWait = 1.3f;
                p.Clap = .28f;
            }
            if (OnShore(p))
            {
                bool swimming = Swimming(p);
                if (swimming && c.Has(ActionKey.Jump) && Climb(i)) return;
                // On shore the pace is 5 swimming, 2.66 aiming, 10 sprinting or 7 walking, 22%
                // slower with a prize; velocity turns toward it by at most 1 per tick.
                float pace = swimming ? 5 : p.Focused ? 2.66f : c.Has(ActionKey.Sprint) ? 10 : 7;
                if (HeldPrize(i) >= 0) pace *= .78f;
                p.Velocity += Course.Limit(move * pace - p.Velocity, 1);
                if (!swimming && c.Has(ActionKey.Jump)) Lift(p, 9);
                return;
            }
            // A dive is a 0.37 s lunge of 7 with brief shield and a 1.05 s cooldown. On deck
            // velocity eases toward pace at 65 per second, sharks on the own ship slow the crew by
            // 25%, and jumps rise at 9, or 14 in Moon. In the air input adds 10 per second of
            // steering, 14 in Moon and 2 in Boots.
            if (c.Has(ActionKey.Dive) && p.DiveWait <= 0)
            {
                p.DiveWait = 1.05f;
                p.Dive = .37f;
                p.Shield = MathF.Max(p.Shield, .22f);
                p.Velocity += Course.Forward(p.Yaw) * 7;
                if (!p.Grounded) p.Rise = MathF.Max(p.Rise, 2);
            }
            else if (p.Grounded)
            {
                float pace = p.Focused ? 2.66f : c.Has(ActionKey.Sprint) ? 10 : 7;
                if (HeldPrize(i) >= 0) pace *= .78f;
                if (Ships[i % 4].Sharks > 0 && p.Deck == i % 4) pace *= .75f;
                p.Velocity += Course.Limit(move * pace - p.Velocity, 65 * Tick);
                if (p.BufferedJump > 0) Lift(p, Frenzy == Frenzy.Moon ? 14 : 9);
            }
            else p.Velocity += move * ((p.Boots > 0 ? 2 : Frenzy == Frenzy.Moon ? 14 : 10) * Tick);
        }

        /// Send a pirate airborne; leaving a deck carries its altitude and motion.
        private void Lift(Pirate p, float rise, bool voluntary = true)
        {
            // Takes the pirate off its deck with the deck's altitude and motion, so the jump
            // starts in world terms. A voluntary jump remembers its deck in JumpFrom for the
            // boarding tally.
            p.JumpFrom = voluntary ? p.Deck : -1;
            if (p.Grounded)
            {
                Ship s = Ships[p.Deck];
                p.Height += s.Altitude;
                p.Velocity += s.Velocity + Current(s.P, Time);
            }
            p.LadderSide = 0;
            p.Bail = p.Mantle = p.BufferedJump = p.Swing = 0;
            p.PatchTicks = 0;
            p.PatchSlot = -1;
            p.Deck = -1;
            p.Driving = false;
            p.Station = -1;
            p.Rise = rise;
        }

        /// Knock rival pirates within reach into the air.
        private void Repel(int i, float radius)
        {
            // Rivals within radius and within 2 in height who are unshielded and not in the water
            // are lifted at 6, pushed 11 away, and given 1.1 s of stun and 1.5 s of shield. Each
            // one counts a push and, in Battle, scores for the own ship.
            Pirate me = Pirates[i];
            for (int o = 0; o < 8; o++)
            {
                Pirate other = Pirates[o];
                Vector2 away = other.P - me.P;
                if (!Active(o) || o % 4 == i % 4 || other.Shield > 0 || other.Splash > 0
                    || Ships[o % 4].Finish > 0 || Ships[o % 4].Sunk > 0
                    || MathF.Abs(other.Height - me.Height) > 2 || away.Length() > radius) continue;
                Lift(other, 6, false);
                Stats[i].Pushes++;
                other.Velocity += (away.LengthSquared() < .01f ? Course.Forward(me.Yaw) : Vector2.Normalize(away)) * 11;
                other.Stun = 1.1f;
                if (Battle) Ships[i % 4].BattleScore++;
                other.Shield = 1.5f;
                other.Dive = 0;
            }
        }

        private static bool Inside(Vector2 v) => Deck.Contains(v);

        /// <summary>
        /// On deck, the pirate moves in deck space around props and stays on the deck; if the move
        /// is clamped, velocity becomes the move actually made. In the air it falls at 24 per
        /// second squared, then lands on the first deck it is over, mantles onto an edge it
        /// reaches, or in land modes lands on the ground.
        /// </summary>
        private void MovePirate(int i)
        {
            Pirate p = Pirates[i];
            if (p.Driving || p.Station >= 0 || p.Splash > 0) return;
            // The first tick of a clap shoves nearby rivals.
            if (p.Clap == .28f && p.Stun == 0) Repel(i, 3.8f);
            if (p.Grounded)
            {
                Ship s = Ships[p.Deck];
                Vector2 step = Course.Rotate(p.Velocity * Tick, -s.Yaw);
                Vector2 moved = Deck.AvoidProps(s.Local(p.P) + step, step, s.Loot <= 0, 0);
                Vector2 kept = Deck.Constrain(moved);
                if (kept != moved) p.Velocity = s.RotateOffset(kept - Deck.Constrain(s.Local(p.P))) / Tick;
                p.P = s.World(kept);
                p.Height = Deck.Height(kept.Y);
                if (p.Dive > 0) Repel(i, 1.7f);
                return;
            }
            p.P += p.Velocity * Tick;
            if (p.Dive > 0) Repel(i, 1.7f);
            float before = p.Height;
            p.Rise -= 24 * Tick;
            p.Height += p.Rise * Tick;
            for (int d = 0; d < 4; d++)
            {
                Ship s = Ships[d];
                if (!Contestant(d) || s.Sunk > 0 || s.Finish > 0) continue;
                Vector2 local = s.Local(p.P);
                if (MathF.Abs(local.X) > 4.3f || MathF.Abs(local.Y) > 9) continue;
                Vector2 relative = p.Velocity - s.Velocity - Current(s.P, Time);
                Vector2 step = Course.Rotate(relative * Tick, -s.Yaw);
                if (p.Height >= s.Altitude && Inside(local))
                {
                    Vector2 avoided = Deck.AvoidProps(local, step, s.Loot <= 0, p.Height - s.Altitude);
                    if (avoided != local) p.P = s.World(local = avoided);
                }
                float floor = s.Altitude + Deck.Height(local.Y);
                // Lands only while falling and from 0.72 below the deck floor up to level with it.
                if (p.Rise > 0 || p.Height > floor || p.Height < floor - .72f) continue;
                Vector2 footing = Deck.Constrain(local);
                // Landing beside the deck, or coming up from below it, is a mantle over the rail.
                bool mantle = !Inside(local) || before < floor;
                if (mantle)
                {
                    Vector2 reach = footing - local;
                    if (p.Stun > 0 || reach.LengthSquared() > 1.25f * 1.25f || Vector2.Dot(step, reach) <= 0) continue;
                    p.Mantle = .33f;
                    p.Shield = MathF.Max(p.Shield, .48f);
                }
                if (p.JumpFrom >= 0 && p.JumpFrom != d && d != i % 4) Stats[i].Boards++;
                p.JumpFrom = -1;
                p.Deck = d;
                p.P = s.World(footing);
                p.Height = Deck.Height(footing.Y);
                p.Rise = p.Dive = 0;
                // Landing keeps motion relative to the deck up to 8, except after a mantle or a
                // tag knock-back.
                p.Velocity = mantle || p.TagReaction != 0 ? Vector2.Zero : Course.Limit(relative, 8);
                return;
            }
            if (Land)
            {
                // Land modes keep the pirate within SafeRadius + 6 of the centre, out of fort and
                // island props, clear of hulls when low, and set it on the ground when falling
                // onto it.
                p.P = ArenaCenter + Course.Limit(p.P - ArenaCenter, SafeRadius + 6);
                if (Battle) p.P = FortFooting(p.P);
                if (Heist && p.Height < 1.5f) p.P = ClearShore(p.P);
                if (p.Height < -.55f) p.P = OutsideHulls(p.P);
                if (p.Rise <= 0 && p.Height <= FloorAt(p.P))
                {
                    p.Height = FloorAt(p.P);
                    p.Rise = 0;
                    if (p.Stun > 0) p.Velocity = Vector2.Zero;
                    Drown(i);
                    p.JumpFrom = -1;
                }
                return;
            }
            if (p.Height < -1.75f)
            {
                Stats[i].Overboards++;
                // Racing: below -1.75 the pirate is overboard, with a 4 s rescue window when
                // paired and 0.72 s otherwise before it is put back aboard.
                p.Splash = Paired(i % 4) ? RescueWindow : .72f;
            }
        }

        public int Track { get; private set; }
        private Tracks.Route Route => Tracks.Routes[Track];
        public Vector2[] Gates => Route.Gates;
        public Vector2[] Reefs => Route.Reefs;
        public Passage[] Passages => Route.Passages;
        public Hazard[] Hazards => Route.Hazards;
        public CurrentZone[] Currents => Route.Currents;

        /// Pick which of the party's tracks comes up next. Only takes effect between heats,
        /// so a round in progress never changes shape underneath the racers.
        public void SelectTrack(int index)
        {
            // Accepts 0 to 4 and does nothing when the track is unchanged.
            if ((uint)index >= 5) throw new ArgumentOutOfRangeException(nameof(index));
            if (index == Track) return;
            Track = index;
            RefreshBarrels();
            ResetTrack();
        }

        /// <summary>
        /// Per ship and hazard, the Time before which that hazard cannot hit the ship again.
        /// </summary>
        private float[,] hazardReady;
        private readonly Vector2[] checkpoint = new Vector2[4];
        private readonly float[] botHelmRecovery = new float[4];
        private readonly int[] botStation = new int[4];

        private void ResetTrack()
        {
            hazardReady = new float[4, Hazards.Length];
            Array.Clear(checkpoint, 0, checkpoint.Length);
        }

        public Vector2 Buoy(int i, float time) => Course.Buoy(Reefs, i, time);
        /// <summary>
        /// Heading turns at 0.21 rad/s with a per-track offset and a slow wobble; strength is
        /// Route.Wind, varying by up to 20%.
        /// </summary>
        public Vector2 Wind(float time) => Course.Forward(.21f * time + Track * 1.4f + .65f * MathF.Sin(time * .33f)) * Route.Wind * (1 + .2f * MathF.Sin(.7f * time));

        /// <summary>
        /// Arena: zero until 6 inside the edge radius, then a pull toward the centre growing 1 per
        /// unit, up to 6. Example: 35 from the centre in a 38 arena gives 3. Racing: the sum of
        /// current zones, each fading linearly to zero at its radius.
        /// </summary>
        public Vector2 Current(Vector2 p, float time)
        {
            if (Arena)
            {
                // Near the edge of the ring a current pushes ships back toward the centre.
                Vector2 toward = ArenaCenter - p;
                float distance = toward.Length(), radius = Heist ? BasinRadius : ArenaRadius;
                if (distance <= radius - 6) return Vector2.Zero;
                return toward * (MathF.Min(6, distance - radius + 6) / distance);
            }
            Vector2 value = Vector2.Zero;
            foreach (CurrentZone zone in Currents)
            {
                float d = Vector2.Distance(p, zone.P);
                if (d < zone.Radius) value += zone.Flow(time) * (1 - d / zone.Radius);
            }
            return value;
        }

        /// <summary>
        /// Each active hazard whose box (HalfWidth across, Depth along) holds the ship stops its
        /// boost and acts on it, then cannot hit it again for 3 s (Geyser) or for (End - Phase) ×
        /// Period plus half a tick. Every kind except Wave also holes the hull at the hazard's
        /// centre.
        /// </summary>
        private void ResolveHazards(int id)
        {
            Ship s = Ships[id];
            for (int i = 0; i < Hazards.Length; i++)
            {
                Hazard h = Hazards[i];
                if (Time < hazardReady[id, i] || !h.Active(Time)) continue;
                Vector2 center = h.Center(Time), local = s.P - center;
                bool wave = h.Kind == HazardKind.Wave;
                if (MathF.Abs(local.X) > h.HalfWidth || MathF.Abs(local.Y) > h.Depth) continue;
                hazardReady[id, i] = Time + (h.Kind == HazardKind.Geyser ? 3 : (h.End - h.Phase(Time)) * h.Period + Tick / 2);
                s.Boost = 0;
                float sign = local.X < 0 ? -1 : 1;
                if (wave)
                {
                    s.Impact = .55f; s.YawRate += sign * WarningTime;
                    s.Velocity = s.Velocity * .58f + new Vector2(sign * 10, -6);
                    continue;
                }
                if (h.Kind == HazardKind.Geyser)
                {
                    float phase = h.Phase(Time); float side = phase < .5f ? 1 : -1;
                    s.Velocity = s.Velocity * .45f + new Vector2(side * PoolRadius, -3);
                }
                if (h.Kind == HazardKind.Kraken) { s.YawRate += sign * 1.4f; s.Velocity = new Vector2(sign * 16, -7); }
                if (h.Kind == HazardKind.Wreck) s.Velocity *= .28f;
                if (h.Kind == HazardKind.Lightning) { s.Cooldown = MathF.Max(s.Cooldown, 3); s.Velocity *= .5f; }
                if (h.Kind == HazardKind.Eruption) s.Velocity += new Vector2(sign * PoolRadius, -4);
                Damage(id, center);
                if (s.Sunk > 0) return;
            }
        }
    }
}
