/*
 * Runs one end of a LAN session for eight seats: seats 0–3 are skippers and seat 4+i is the mate
 * on ship i. As host it owns a non-blocking TCP listener. Poll accepts joiners, reads their
 * handshake and seats them, then reads each seated guest's fixed-size command frames, and Send
 * writes each guest its own state snapshot. As a guest it owns one connection. Poll completes the
 * connect, sends the handshake and applies validated snapshots, and Send packs the input gathered
 * since the last frame. The per-seat arrays and the humans bitmask are kept in step by Exchange,
 * Shuffle and Drop. A guest dropped mid-race leaves a 30-second reservation that its ticket can
 * reclaim in the same round.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using System.Threading.Tasks;

namespace Regatta;

public sealed class Lan : IDisposable
{
    /// <summary>
    /// Default TCP port for Host() and the public Join overload; the host failure message quotes
    /// it.
    /// </summary>
    public const int Port = 47641;
    /// <summary>
    /// Seat of this machine, -1 when no session is open; a guest overwrites it from every snapshot
    /// the host sends.
    /// </summary>
    public int Local { get; private set; } = -1;
    /// <summary>
    /// Hosting is defined by owning a listener socket, so Dispose, which nulls it, also ends host
    /// mode.
    /// </summary>
    public bool IsHost => listener != null;
    /// <summary>
    /// Guest's request for another race; Send transmits it only while the race is done, and Poll
    /// clears it when the round changes or the race is no longer done.
    /// </summary>
    public bool Again;
    /// <summary>
    /// Host-side switch: when set, newcomers may be seated outside the lobby, and returning tickets
    /// are matched against reservations only while a race is running.
    /// </summary>
    public bool JoinInProgress;
    public string Error { get; private set; }
    /// <summary>
    /// Guest ballot choice, -1 for none; sent only while the ballot is open and reset by Poll when
    /// it closes or the round changes.
    /// </summary>
    public int Vote { get; set; } = -1;
    public int ModeVote = -1;
    public string PlayerName = "";
    /// <summary>
    /// Host takes seat 0 in Host() and Adopt can set another seat; guests read it from each
    /// snapshot, and the lobby reshuffling operations act only when it is 0.
    /// </summary>
    public int HostSeat { get; private set; }
    /// <summary>
    /// -1 lets the host choose, 0–3 asks for that ship, and AutomaticSeat tries a skipper seat
    /// before a mate seat.
    /// </summary>
    public int PreferredShip { get; set; } = -1;
    /// <summary>
    /// Sixteen-byte ticket the host issues for this seat; every snapshot overwrites it, Join resets
    /// it, and the next handshake sends it so a dropped guest can reclaim a reserved seat.
    /// </summary>
    internal byte[] ReturnTicket { get; set; } = new byte[16];
    /// <summary>
    /// Returns null for any seat without a human, so a stale entry in names is never exposed.
    /// </summary>
    public string Name(int seat) => Human(seat) ? names[seat] : null;
    private readonly string[] names = new string[8];
    /// <summary>
    /// Padded 12-byte wire form of each name, rebuilt only when the name string changes, so
    /// snapshots reuse bytes and Decode can skip names that did not change.
    /// </summary>
    private readonly byte[][] encodedNames = new byte[8][];
    private readonly string[] cachedNames = new string[8];
    /// <summary>
    /// Reused buffer for the 12 name bytes of each incoming snapshot.
    /// </summary>
    private readonly byte[] scratchName = new byte[12];
    /// <summary>
    /// Keeps only ASCII letters, digits, spaces and hyphens, stops once 12 characters are kept,
    /// then trims; null yields an empty string. Example: "  Blue_Gull!!" keeps "  BlueGull", and
    /// the trim gives "BlueGull". Leading spaces count toward the 12 before they are trimmed.
    /// </summary>
    public static string CleanName(string value)
    {
        string clean = "", source = value ?? "";
        for (int i = 0; i < source.Length; i++)
        {
            char c = source[i];
            if (clean.Length == 12) break;
            if (c is >= 'a' and <= 'z' or >= 'A' and <= 'Z' or >= '0' and <= '9' or ' ' or '-') clean += c;
        }
        return clean.Trim();
    }
    /// <summary>
    /// Every name travels as exactly 12 ASCII bytes padded with spaces; ReadName strips the padding
    /// again through CleanName.
    /// </summary>
    private static byte[] NameBytes(string name) => Encoding.ASCII.GetBytes(CleanName(name).PadRight(12));
    private static string ReadName(BinaryReader r) => CleanName(Encoding.ASCII.GetString(r.ReadBytes(12)));
    private byte[] Encoded(int seat)
    {
        // String inequality compares contents, so the cache is rebuilt when a seat's name changes
        // and on first use.
        if (encodedNames[seat] == null || names[seat] != cachedNames[seat])
        {
            cachedNames[seat] = names[seat];
            encodedNames[seat] = NameBytes(names[seat]);
        }
        return encodedNames[seat];
    }
    private void Decode(BinaryReader reader, int seat)
    {
        // When the incoming bytes equal the cached encoding of the current name, the stored name
        // is kept; otherwise the cleaned text replaces it, and the next Encoded call sees the
        // change and rebuilds the cache.
        if (reader.Read(scratchName) != 12) throw new EndOfStreamException();
        if (!scratchName.AsSpan().SequenceEqual(Encoded(seat))) names[seat] = CleanName(Encoding.ASCII.GetString(scratchName));
    }
    /// <summary>
    /// Resets the seat tables so only the given seat holds a human, numbered 1 and named from
    /// PlayerName, and makes it both the local and the host seat. It also records the current round
    /// so the next Poll does not treat that round as new.
    /// </summary>
    internal void Adopt(int seat, Race race)
    {
        HostSeat = Local = seat;
        humans = 1 << seat;
        Array.Clear(numbers, 0, numbers.Length);
        Array.Clear(names, 0, names.Length);
        numbers[seat] = 1;
        names[seat] = CleanName(PlayerName);
        race.UpdateCrew(humans);
        lastRound = race.Round;
    }
    /// <summary>
    /// One Link per seated remote human; null for the local seat and for empty seats.
    /// </summary>
    private readonly Link[] guests = new Link[8];
    /// <summary>
    /// Player numbers per seat: 1 for the host seat, 2 and up for guests, 0 where no human sits.
    /// </summary>
    private readonly byte[] numbers = new byte[8];
    /// <summary>
    /// Accepted sockets waiting for their handshake frame, not yet holding a seat.
    /// </summary>
    private readonly Link[] joining = new Link[8];
    /// <summary>
    /// Per-seat reservation left by a mid-race drop.
    /// </summary>
    private readonly Reservation[] returns = new Reservation[8];
    private readonly Random shuffle = new();
    private bool joinAsMate;
    private Socket listener;
    private Link server;
    private Task connecting;
    /// <summary>
    /// humans holds one bit per occupied seat. lastRound is the last round seen, used to detect a
    /// round change. resultRound is the round whose results were already queued (host) or shown
    /// (guest).
    /// </summary>
    private int humans, lastRound, resultRound;
    /// <summary>
    /// Keys gathered since the last command frame went out, with the movement and aim that belong
    /// to them.
    /// </summary>
    ActionKey pending;
    Vector2 pendingMove;
    Vector3 pendingPoint;
    float pendingYaw;
    /// <summary>
    /// A seat is free when no human holds it and its reservation is missing, from another round or
    /// older than 30 s. The unsigned difference keeps the elapsed time right when TickCount wraps.
    /// </summary>
    private bool Vacant(int seat) => !Human(seat) && (returns[seat].Ticket == null || !returns[seat].Live(lastRound));
    public int Style { get; set; }
    internal byte[] RequestedTicket { get; set; }
    /// <summary>
    /// True when the stored ticket has any nonzero byte, the same test the host uses to treat a
    /// handshake as a return.
    /// </summary>
    public bool CanReturn => Array.Exists(ReturnTicket, b => b != 0);
    /// <summary>
    /// Bounds-checked, so seats outside 0–7 read as not human.
    /// </summary>
    public bool Human(int i) => i is >= 0 and < 8 && (humans & 1 << i) != 0;
    public int PlayerNumber(int seat) => Human(seat) ? numbers[seat] : 0;
    public void Host() => Host(IPAddress.Any);
    internal int BoundPort => ((IPEndPoint)listener.LocalEndPoint).Port;
    internal void Host(IPAddress address, int port = Port)
    {
        // Dispose first closes any earlier session. A listen backlog of 8 matches the seat count,
        // and the non-blocking mode keeps Poll and Accept from stalling the frame.
        Dispose();
        Error = null;
        try
        {
            listener = NewSocket();
            listener.Bind(new IPEndPoint(address, port));
            listener.Listen(8);
            listener.Blocking = false;
            // The host always starts in seat 0 with player number 1.
            Local = 0;
            humans = 1;
            numbers[0] = 1;
            HostSeat = 0;
            names[0] = CleanName(PlayerName);
        }
        catch (SocketException)
        {
            // Fail disposes the half-built listener and leaves the message in Error.
            Fail($"Can't host on TCP port {Port}. Is another game hosting?");
        }
    }
    public void Join(string ipv4, bool mate = false) => Join(ipv4, mate, Port);
    internal void Join(string ipv4, bool mate, int port)
    {
        Dispose();
        // A fresh join carries no return ticket unless RequestedTicket is set before the connect
        // completes.
        ReturnTicket = new byte[16];
        Error = null;
        // Only IPv4 is accepted, matching the InterNetwork sockets NewSocket creates.
        if (!IPAddress.TryParse(ipv4, out var address) || address.AddressFamily != AddressFamily.InterNetwork) { Fail("Enter the host's IPv4 address."); return; }
        // The guest link reads StateSize frames and writes CommandSize frames, the mirror of the
        // host's links. The connect finishes in the background, and Poll checks the task.
        try { joinAsMate = mate; server = new Link(NewSocket(), StateSize, CommandSize); connecting = server.Socket.ConnectAsync(new IPEndPoint(address, port)); }
        catch (SocketException) { Fail("Could not connect to the host."); }
    }
    private static Socket NewSocket() => new(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
    /// <summary>
    /// PreferredShip value that asks for any skipper seat first, then any mate seat.
    /// </summary>
    internal const int AutomaticSeat = -2;
    /// <summary>
    /// TimeoutMs is how long a link may go without a complete frame; MaxStyle bounds style values
    /// accepted from either side.
    /// </summary>
    const int TimeoutMs = 8000, MaxStyle = 65535, PartySize = 75, AppearanceAndStatsSize = 52;
    /// <summary>
    /// Every frame starts with Magic. Frames are always exactly StateSize bytes from host to guest
    /// and CommandSize bytes from guest to host.
    /// </summary>
    internal const int Magic = 0x15524250, StateSize = 3129, CommandSize = 44;
    /// <summary>
    /// A mate bit 4+i is allowed only when skipper bit i is also set. Example: 0x11 (seats 0 and 4)
    /// gives 0x1 &amp; ~0x11 = 0, valid; 0x21 (seats 0 and 5) gives 0x2 &amp; ~0x21 = 0x2, invalid.
    /// </summary>
    private static bool ValidCrew(int mask)
    {
        return (mask >> 4 & ~mask) == 0;
    }
    /// <summary>
    /// Seat 0 is never swapped, so the host keeps its seat. Two humans always swap freely, while
    /// moving one human onto an empty seat must leave every mate with a human skipper.
    /// </summary>
    public bool CanSwap(Race race, int a, int b)
    {
        return IsHost && HostSeat == 0 && race.Lobby && a > 0 && b > 0 && a < 8 && b < 8 && a != b && (Human(a) || Human(b)) && (Human(a) == Human(b) || ValidCrew(humans ^ 1 << a ^ 1 << b));
    }
    public bool Swap(Race race, int a, int b)
    {
        if (!CanSwap(race, a, b)) return false;
        Exchange(race, a, b);
        race.UpdateCrew(humans);
        return true;
    }
    /// <summary>
    /// All per-seat state moves together, so the arrays stay aligned by seat. The humans bits
    /// change only when exactly one side is human, and the XOR then flips both bits.
    /// </summary>
    private void Exchange(Race race, int a, int b)
    {
        if (Human(a) != Human(b)) humans ^= 1 << a ^ 1 << b;
        (guests[a], guests[b]) = (guests[b], guests[a]);
        (numbers[a], numbers[b]) = (numbers[b], numbers[a]);
        (race.Styles[a], race.Styles[b]) = (race.Styles[b], race.Styles[a]);
        (names[a], names[b]) = (names[b], names[a]);
        (race.Party.ModeVotes[a], race.Party.ModeVotes[b]) = (race.Party.ModeVotes[b], race.Party.ModeVotes[a]);
        (race.Party.Votes[a], race.Party.Votes[b]) = (race.Party.Votes[b], race.Party.Votes[a]);
    }
    /// <summary>
    /// Does nothing unless this is the host at seat 0 in the lobby with at least one guest.
    /// </summary>
    public void Shuffle(Race race)
    {
        if (!IsHost || HostSeat != 0 || !race.Lobby || humans == 1) return;
        int[] plan = new int[8];
        for (int i = 1; i < plan.Length; i++) plan[i] = i;
        int mask;
        bool changed;
        // Fisher–Yates shuffle over seats 1–7, with j drawn from 1..i so seat 0 never moves. Each
        // plan[i] is final after its swap, so the new human mask can be built in the same pass.
        // The draw repeats until some human changes seat and the crews are valid.
        do
        {
            mask = 1;
            changed = false;
            for (int i = plan.Length - 1; i > 0; i--)
            {
                int j = shuffle.Next(1, i + 1);
                (plan[i], plan[j]) = (plan[j], plan[i]);
                if (Human(plan[i]))
                {
                    mask |= 1 << i;
                    changed |= plan[i] != i;
                }
            }
        } while (!changed || !ValidCrew(mask));
        // The copies are taken first so that seat i can read what was at plan[i] after earlier
        // seats were already overwritten.
        Link[] oldGuests = (Link[])guests.Clone();
        byte[] oldNumbers = (byte[])numbers.Clone();
        int[] oldStyles = (int[])race.Styles.Clone();
        int[] oldModes = (int[])race.Party.ModeVotes.Clone();
        string[] oldNames = (string[])names.Clone();
        int[] oldVotes = (int[])race.Party.Votes.Clone();
        for (int i = 1; i < plan.Length; i++)
        {
            guests[i] = oldGuests[plan[i]];
            names[i] = oldNames[plan[i]];
            race.Party.ModeVotes[i] = oldModes[plan[i]];
            numbers[i] = oldNumbers[plan[i]];
            race.Styles[i] = oldStyles[plan[i]];
            race.Party.Votes[i] = oldVotes[plan[i]];
        }
        humans = mask;
        race.UpdateCrew(humans);
    }
    /// <summary>
    /// For each empty skipper seat 1–3, the first human found in seats 4–7 is moved into it, and
    /// the break limits this to one move per seat.
    /// </summary>
    public void Balance(Race race)
    {
        if (!IsHost || HostSeat != 0 || !race.Lobby) return;
        for (int seat = 1; seat < 4; seat++) if (!Human(seat))
                for (int mate = 4; mate < 8; mate++)
                    if (Human(mate))
                    {
                        Exchange(race, mate, seat);
                        break;
                    }
        race.UpdateCrew(humans);
    }
    /// <summary>
    /// Votes count only while the party is voting and the race is in the lobby or finished.
    /// </summary>
    private static bool BallotOpen(Race race) => race.Party.Voting && (race.Lobby || race.Done);
    public void Poll(Race race, Command[] commands)
    {
        if (!IsHost)
        {
            // The guest has no server link before Join or after a failure.
            if (server == null) return;
            try
            {
                // lastRead starts when the Link is built, so a guest with no complete frame within
                // 8 s of Join fails, including time spent connecting.
                if (server.TimedOut)
                {
                    Fail("Host timed out.");
                    return;
                }
                if (connecting != null)
                {
                    if (!connecting.IsCompleted) return;
                    // Rethrows a failed connect, which the SocketException handler below reports.
                    connecting.GetAwaiter().GetResult();
                    connecting = null;
                    server.Open();
                    // The handshake sends Magic, mate flag, style, preferred ship, ticket and
                    // name. It goes out as a full CommandSize frame because the host reads joining
                    // links in frames of that size. RequestedTicket replaces the stored ticket for
                    // this one handshake.
                    server.Writer.Write(Magic);
                    server.Writer.Write(joinAsMate);
                    server.Writer.Write(Style);
                    server.Writer.Write(PreferredShip);
                    server.Writer.Write(RequestedTicket ?? ReturnTicket);
                    server.Writer.Write(NameBytes(PlayerName));
                    RequestedTicket = null;
                    server.Submit();
                }
                server.Flush();
                // At most 16 frames are read per poll, so a backlog cannot hold up the caller;
                // each frame overwrites the race state.
                for (int i = 0; i < 16 && server.Read(); i++)
                {
                    var r = server.Reader;
                    if (r.ReadInt32() != Magic) { Fail("Different game version."); return; }
                    // A seat of 0–7 means accepted; negative codes are refusals. The -5 from
                    // FindSeat falls through to the seats-full message.
                    int seat = r.ReadInt32();
                    if (seat == -1) { Fail("Race already started."); return; }
                    if (seat == -2) { Fail("Invalid outfit selection."); return; }
                    if (seat == -3) { Fail("That seat is unavailable. Try another crew."); return; }
                    if (seat == -4) { Fail("Your seat is no longer reserved."); return; }
                    if (seat is < 0 or >= 8) { Fail(joinAsMate ? "No free mate spots on human ships." : "Skipper seats full."); return; }
                    Local = seat;
                    // ReadState assigns fields as it reads them, so a failure leaves the race
                    // partly updated, and the connection is dropped.
                    if (!ReadState(r, race)) { Fail("Invalid race update."); return; }
                    humans = race.Humans;
                    // A new round discards queued input. Ballots clear on a new round or a closed
                    // ballot, and Again clears on a new round or when the race is not done.
                    if (lastRound != race.Round) pending = ActionKey.None;
                    if (lastRound != race.Round || !BallotOpen(race)) Vote = ModeVote = -1;
                    if (lastRound != race.Round || !race.Done) Again = false;
                    lastRound = race.Round;
                    // The first snapshot of a finished round ends reading for this poll, so later
                    // frames already buffered cannot replace the results before the caller sees
                    // them.
                    if (race.Done && resultRound != race.Round)
                    {
                        resultRound = race.Round;
                        break;
                    }
                }
            }
            catch (SocketException) { Fail("Lost connection. Check the host address and LAN."); }
            return;
        }
        for (int seat = 0; seat < guests.Length; seat++)
        {
            var link = guests[seat];
            if (link == null) continue;
            // On a new round, input carried from the previous round and any interrupted patch are
            // dropped.
            if (lastRound != race.Round)
            {
                commands[seat] = default;
                link.InterruptedSlot = -1;
            }
            try
            {
                link.Flush();
                // A malformed frame drops the seat without a reservation; a timeout drops it with
                // one, so the guest can return.
                for (int i = 0; i < 16 && link.Read(); i++) if (!ReadCommand(link.Reader, race, seat, ref commands[seat])) { Drop(seat, race, false); break; }
                if (link.TimedOut) Drop(seat, race);
                else if (link.InputStale)
                {
                    // After 700 ms without a frame the command is cleared so the pirate stops
                    // acting. If the pirate was holding use on an active patch, the slot is
                    // remembered.
                    if (commands[seat].Has(ActionKey.HoldUse) && race.Pirates[seat].PatchTicks > 0) link.InterruptedSlot = race.Pirates[seat].PatchSlot;
                    commands[seat] = default;
                }
                else if (link.InterruptedSlot >= 0)
                {
                    // When input resumes while use is still held next to the same slot, with a
                    // leak index or 6 for the sail, Patch is added so the interrupted repair
                    // continues.
                    int near = race.NearLeak(seat);
                    if (near < 0 && race.NearSail(seat)) near = 6;
                    if (commands[seat].Has(ActionKey.HoldUse) && near == link.InterruptedSlot) commands[seat].Keys |= ActionKey.Patch;
                    link.InterruptedSlot = -1;
                }
            }
            catch (SocketException) { Drop(seat, race); }
            // A seat dropped during this pass must not keep acting on its last command.
            if (guests[seat] == null) commands[seat] = default;
        }
        // Updated only after the loop so every guest gets the round-change reset once.
        lastRound = race.Round;
        // In the lobby a mate whose ship has no skipper moves into the skipper seat. Example: seat
        // 6 human and seat 2 empty swap, and seat 2 becomes human.
        if (race.Lobby && HostSeat == 0) for (int empty = 1; empty < 4; empty++) if (!Human(empty) && Human(empty + 4)) Exchange(race, empty, empty + 4);
        try
        {
            // Each slot is tried once and only empty slots accept, so at most 8 connections are
            // taken per poll. Host-side links read CommandSize and write StateSize.
            for (int n = 0; n < joining.Length && listener.Poll(0, SelectMode.SelectRead); n++) if (joining[n] == null) { joining[n] = new Link(listener.Accept(), CommandSize, StateSize); joining[n].Open(); }
        }
        catch (SocketException) { }
        for (int n = 0; n < joining.Length; n++)
        {
            var j = joining[n];
            if (j == null) continue;
            try
            {
                // Waits while the handshake frame is incomplete; a timed-out link skips the read
                // and is disposed below.
                if (!j.TimedOut && !j.Read()) continue;
                if (!j.TimedOut && j.Reader.ReadInt32() == Magic)
                {
                    bool mate = j.Reader.ReadBoolean();
                    int style = j.Reader.ReadInt32(), preferred = j.Reader.ReadInt32();
                    byte[] ticket = j.Reader.ReadBytes(16);
                    string name = ReadName(j.Reader);
                    // A ticket with any nonzero byte is treated as a request to return.
                    bool returning = Array.Exists(ticket, b => b != 0);
                    // A style outside 0–65535 gives -2; the unsigned cast also catches negatives.
                    // A returning ticket is matched against reservations unless JoinInProgress is
                    // set and no race is running. Otherwise a seat is searched for in the lobby or
                    // while JoinInProgress is set, and anything else gives -1.
                    int seat = unchecked((uint)style) > MaxStyle ? -2
                        : returning && (!JoinInProgress || !race.Lobby && !race.Done) ? ReservedSeat(race, ticket)
                        : race.Lobby || JoinInProgress ? FindSeat(mate, preferred) : -1;
                    if (seat >= 0)
                    {
                        // The link moves from joining to guests. A returning guest keeps its
                        // ticket and a new guest gets a fresh 16-byte GUID.
                        names[seat] = name;
                        guests[seat] = j;
                        j.Ticket = returning ? ticket : Guid.NewGuid().ToByteArray();
                        joining[n] = null;
                        humans |= 1 << seat;
                        // The new number is the smallest value from 2 up held neither by a seated
                        // player nor by a live reservation in this round. Example: numbers 1 and 2
                        // taken and 3 reserved gives 4. A guest returning to its reservation keeps
                        // its old number instead.
                        byte number = 2;
                        while (Array.IndexOf(numbers, number) >= 0 || Array.Exists(returns, r => r.Number == number && r.Live(race.Round))) number++;
                        numbers[seat] = returning && returns[seat].Number > 0 && returns[seat].Live(race.Round) ? returns[seat].Number : number;
                        // The reservation is used up, and ballots, commands and flags are reset so
                        // nothing carries over from the seat's previous occupant.
                        returns[seat] = default;
                        commands[seat] = default;
                        race.Party.Votes[seat] = race.Party.ModeVotes[seat] = -1;
                        race.Party.Again[seat] = false;
                        race.Styles[seat] = style;
                        // A guest seated mid-race is put back into the running race at its seat.
                        if (!race.Lobby && !race.Done) race.Rejoin(humans, seat);
                        continue;
                    }
                    // Refusal: Magic and the negative code go out in a StateSize frame, and the
                    // link is then disposed below.
                    BinaryWriter w = j.Writer;
                    w.Write(Magic);
                    w.Write(seat);
                    j.Submit();
                }
            }
            catch (SocketException) { }
            // Reached after a refusal, a wrong Magic, a timeout or a socket error; seated links
            // left the loop through the continue above.
            j.Dispose();
            joining[n] = null;
        }
        // Applies the final crew after this poll's drops, joins and moves.
        race.UpdateCrew(humans);
    }
    /// <summary>
    /// Returns the empty seat whose reservation, made in this round less than 30 s ago, carries
    /// identical ticket bytes, or -4 if there is none.
    /// </summary>
    private int ReservedSeat(Race race, byte[] ticket)
    {
        for (int seat = 0; seat < returns.Length; seat++)
        {
            var r = returns[seat];
            if (r.Ticket != null && !Human(seat) && r.Live(race.Round) && ticket.AsSpan().SequenceEqual(r.Ticket)) return seat;
        }
        return -4;
    }
    /// <summary>
    /// Returns a seat, -3 for an unusable preferred ship, or -5 when nothing is free. A mate seat
    /// on ship i needs a human skipper at seat i unless the host sits elsewhere than seat 0.
    /// Example: skippers 0 and 1 human and seat 4 taken, so a mate request returns 5.
    /// </summary>
    private int FindSeat(bool mate, int preferred)
    {
        if (preferred == AutomaticSeat)
        {
            int own = FindSeat(false, -1);
            return own >= 0 ? own : FindSeat(true, -1);
        }
        if (preferred != -1)
        {
            if ((uint)preferred >= 4) return -3;
            if (!mate) return Vacant(preferred) ? preferred : -3;
            return (Human(preferred) || HostSeat != 0) && Vacant(preferred + 4) ? preferred + 4 : -3;
        }
        for (int seat = 0; seat < 4; seat++)
        {
            if (mate && (Human(seat) || HostSeat != 0) && Vacant(seat + 4)) return seat + 4;
            if (!mate && Vacant(seat)) return seat;
        }
        return -5;
    }
    /// <summary>
    /// Once per finished round, each guest's snapshot is built and queued in its Results. Flush
    /// sends queued frames before any new one, so each guest receives the finishing state even if
    /// its socket was not writable at that moment.
    /// </summary>
    public void CaptureResults(Race race)
    {
        if (!IsHost || !race.Done || race.Lobby || resultRound == race.Round) return;
        resultRound = race.Round;
        for (int seat = 0; seat < guests.Length; seat++)
        {
            var link = guests[seat];
            if (link == null) continue;
            byte[] value = new byte[StateSize];
            using var w = new BinaryWriter(new MemoryStream(value));
            WriteState(w, seat, race);
            link.Results.Enqueue(value);
        }
    }
    public void Send(Race race, Command command)
    {
        if (IsHost)
        {
            CaptureResults(race);
            for (int seat = 0; seat < guests.Length; seat++)
            {
                var link = guests[seat];
                if (link == null) continue;
                try
                {
                    // Checked before Flush, because Flush may move the queued result into the
                    // output buffer. While the race is done and a result was pending, no live
                    // snapshot is written this time.
                    bool results = link.Results.Count > 0;
                    link.Flush();
                    // A partly sent frame is never overwritten; the guest simply misses this
                    // snapshot.
                    if (link.Busy || results && race.Done) continue;
                    WriteState(link.Writer, seat, race);
                    link.Submit();
                }
                catch (SocketException) { Drop(seat, race); }
            }
            return;
        }
        // Nothing is sent before the connect completes or before the host assigns a seat.
        if (server == null || connecting != null || Local < 0) return;
        // Aim is latched only while no Fire or Tag is waiting, so a shot pressed while the socket
        // is busy goes out with the aim from the press, not a later frame.
        if ((pending & (ActionKey.Fire | ActionKey.Tag)) == 0)
        {
            pendingMove = command.ActionMove;
            pendingPoint = command.ActionPoint;
            pendingYaw = command.ActionYaw;
        }
        // Keys are OR'd across busy frames so short presses are not lost; the Look bits are kept
        // out of the queue.
        pending |= command.Keys & ~ActionKey.Look;
        if (server.Busy) return;
        BinaryWriter w = server.Writer;
        w.Write(Magic);
        w.Write(race.Round);
        WriteVector(w, pendingMove);
        w.Write(pendingYaw);
        // Pitch goes into bits 16–23 only while Focus is held: clamped to -1..1, scaled by 127 and
        // offset, so -1→0, 0→127, 1→254. Without Focus the field is 0, which the host requires.
        int view = command.Has(ActionKey.Focus) ? (int)Math.Round(Math.Clamp(command.LookPitch, -1, 1) * 127) + 127 : 0;
        w.Write((int)command.Keys | (int)pending | view << 16);
        // Vote+1 goes in bits 0–3, ModeVote+1 in bits 4–7 and Again in bit 8, only when the race
        // is done. Example: Vote 2 and ModeVote 0 give 3 | 16 = 19, or 275 with Again.
        int ballot = BallotOpen(race) ? Vote + 1 | (ModeVote + 1) << 4 : 0;
        w.Write(ballot | (Again && race.Done ? 256 : 0));
        w.Write(Style);
        w.Write(pendingPoint.X);
        w.Write(pendingPoint.Y);
        w.Write(pendingPoint.Z);
        // Cleared once written into the frame, so the next frame starts gathering afresh.
        pending = ActionKey.None;
        try { server.Submit(); } catch (SocketException) { Fail("Lost connection to host."); }
    }
    /// <summary>
    /// False means a malformed frame, and the caller drops the seat. A frame from another round
    /// returns true and leaves the command unchanged, so frames sent just before a round change are
    /// ignored.
    /// </summary>
    private static bool ReadCommand(BinaryReader reader, Race race, int seat, ref Command command)
    {
        if (reader.ReadInt32() != Magic) return false;
        if (reader.ReadInt32() != race.Round) return true;
        Vector2 next = ReadVector(reader);
        float nextYaw = reader.ReadSingle();
        int keys = reader.ReadInt32();
        // The low 16 bits and bit 24 carry keys, bits 16–23 carry pitch, and any bit above 24 is
        // rejected below.
        int moveKeys = keys & 0x100FFFF;
        int look = keys >> 16 & 255;
        int ballot = reader.ReadInt32();
        int vote = (ballot & 15) - 1, modeVote = (ballot >> 4 & 15) - 1;
        // The negated comparisons also reject NaN, since every comparison with NaN is false. Mode
        // vote 4 and values above 6 are refused.
        if ((uint)ballot > 511 || modeVote > 6 || modeVote == 4 || keys >> 25 != 0) return false;
        int style = reader.ReadInt32();
        Vector3 point = new(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        // The focus point must lie within 64 units of the origin.
        if (!(point.LengthSquared() <= 4096)) return false;
        if (!(Math.Abs(next.X) <= 1) || !(Math.Abs(next.Y) <= 1) || !(Math.Abs(nextYaw) <= 100000) || ((keys & (int)ActionKey.Focus) != 0 ? (uint)look > 254u : look != 0) || vote < -1 || vote >= 5 || (uint)style > MaxStyle) return false;
        // In the lobby or after a race only ballots, the again flag and style are taken, mode
        // votes only when changes are allowed, and the command is cleared so nothing moves.
        if (race.Lobby || race.Done)
        {
            race.Party.Votes[seat] = BallotOpen(race) ? vote : -1;
            race.Party.ModeVotes[seat] = BallotOpen(race) && race.Party.ChangeAllowed ? modeVote : -1;
            race.Party.Again[seat] = race.Done && (ballot & 256) != 0;
            race.Styles[seat] = style;
            command = default;
            return true;
        }
        command.Move = next;
        command.FocusPoint = point;
        command.Yaw = Course.Wrap(nextYaw);
        // Inverts the sender's packing: 0 → -1, 127 → 0, 254 → 1.
        command.LookPitch = look / 127f - 1;
        // Look bits already in the command are kept and all other key bits are replaced.
        command.Keys = command.Keys & ~ActionKey.Look | (ActionKey)moveKeys;
        command.CaptureAction();
        return true;
    }
    private static void WriteVector(BinaryWriter w, Vector2 p)
    {
        w.Write(p.X);
        w.Write(p.Y);
    }
    private static Vector2 ReadVector(BinaryReader r) => new(r.ReadSingle(), r.ReadSingle());
    /// <summary>
    /// Field order must match ReadState exactly, with Magic and seat read first by Poll. Seat and
    /// ticket differ per guest, so each guest gets its own frame, and guests[seat] must be
    /// non-null.
    /// </summary>
    private void WriteState(BinaryWriter w, int seat, Race race)
    {
        w.Write(Magic);
        w.Write(seat);
        w.Write(guests[seat].Ticket);
        w.Write(race.Round);
        w.Write(humans);
        w.Write(race.Time);
        w.Write(race.Remaining);
        w.Write(race.Lobby);
        w.Write(race.Done);
        w.Write(race.Track);
        Party party = race.Party;
        w.Write((int)party.Mode);
        w.Write(party.Heats);
        w.Write(party.Heat);
        w.Write(party.Limit);
        w.Write(party.Items);
        w.Write(party.Voting);
        w.Write(party.Complete);
        foreach (int value in party.Points) w.Write(value);
        foreach (int value in party.Votes) w.Write(value);
        // Eight raw bytes, one player number per seat.
        w.Write(numbers);
        w.Write((byte)HostSeat);
        w.Write(race.Broken);
        for (int seat2 = 0; seat2 < 8; seat2++)
        {
            w.Write((sbyte)party.ModeVotes[seat2]);
            w.Write(party.Again[seat2]);
            // Each seat's name goes out as its cached 12-byte encoding.
            w.Write(Encoded(seat2));
        }
        w.Write((byte)race.OpenVault);
        w.Write((ushort)race.VaultDelay);
        foreach (int value in race.BankTicks) w.Write((byte)value);
        foreach (float value in race.CacheWait) w.Write(value);
        foreach (Prize prize in race.Prizes)
        {
            w.Write(prize.Carrier);
            w.Write(prize.Ship);
            WriteVector(w, prize.P);
            w.Write(prize.Height);
            WriteVector(w, prize.Velocity);
            w.Write(prize.Rise);
            w.Write(prize.Idle);
        }
        foreach (Barrel barrel in race.Barrels) w.Write(barrel.Wait);
        for (int seat2 = 0; seat2 < 4; seat2++)
        {
            Ship ship = race.Ships[seat2];
            WriteVector(w, ship.P);
            WriteVector(w, ship.Velocity);
            w.Write(ship.Yaw);
            w.Write(ship.Boost);
            w.Write(ship.Cooldown);
            w.Write(ship.Impact);
            w.Write(ship.Loot);
            w.Write(ship.Finish);
            w.Write(ship.Stalled);
            w.Write(ship.Gate);
            w.Write(ship.OutAt);
            w.Write(ship.Cargo);
            w.Write(ship.Delivered);
            w.Write(ship.Hook);
            w.Write(ship.HookTicks);
            w.Write(ship.HookWait);
            w.Write(ship.Pilot);
            w.Write(ship.PilotTicks);
            w.Write(ship.PilotWait);
            w.Write(ship.Scout);
            w.Write(ship.BattleScore);
            w.Write(ship.FuseTicks);
            w.Write(ship.FuseSeat);
            w.Write(ship.PrimeTicks);
            w.Write(ship.Leaks);
            w.Write(ship.Water);
            w.Write(ship.Sunk);
            w.Write(ship.Repair);
            w.Write(ship.FireWait);
            w.Write(ship.Helm);
            w.Write(ship.YawRate);
            w.Write(ship.SailDamage);
            w.Write((int)ship.Item);
            w.Write((int)ship.Used);
            w.Write(ship.Target);
            w.Write(ship.Hurricane);
            w.Write(ship.Ghost);
            w.Write(ship.Kraken);
            w.Write(ship.Sharks);
            w.Write(ship.Fog);
            w.Write(ship.Anchor);
            w.Write(ship.Pickup);
            w.Write(ship.UseFlash);
            Pool pool = race.Pools[seat2];
            WriteVector(w, pool.P);
            w.Write(pool.Life);
            race.WritePowerState(w, seat2);
            Bubble bubble = race.Bubbles[seat2];
            WriteVector(w, bubble.P);
            WriteVector(w, bubble.Velocity);
            w.Write(bubble.Life);
            w.Write(bubble.Duration);
        }
        for (int seat2 = 0; seat2 < 8; seat2++)
        {
            Pirate p = race.Pirates[seat2];
            WriteVector(w, p.P);
            WriteVector(w, p.Velocity);
            w.Write(p.Yaw);
            w.Write(p.Height);
            w.Write(p.Rise);
            w.Write(p.Dive);
            w.Write(p.DiveWait);
            w.Write(p.Stun);
            w.Write(p.Shield);
            w.Write(p.Splash);
            w.Write(p.Clap);
            w.Write(p.ClapWait);
            w.Write((byte)(p.Driving ? 1 : p.Focused ? 2 : 0));
            w.Write(p.Deck);
            w.Write(p.Station);
            w.Write(p.PatchTicks);
            w.Write(p.Boots);
            w.Write(p.PatchSlot);
            w.Write(p.Swing);
            w.Write(p.Bail);
            w.Write(p.Rescue);
            w.Write(p.Mantle);
            w.Write((sbyte)p.LadderSide);
            w.Write(p.TauntTime);
            w.Write(p.Elevation);
            w.Write(p.TagWait);
            w.Write((sbyte)p.Tagged);
            WriteVector(w, p.TagPoint);
            WriteVector(w, p.TagTravel);
            w.Write(p.TagFlight);
            w.Write(p.TagReaction);
            w.Write((byte)p.HelmDelay);
            w.Write(p.TagDistance);
            w.Write(p.TagStartY);
            w.Write(p.TagEndY);
            w.Write(race.Styles[seat2]);
            RoundStats s = race.Stats[seat2];
            w.Write(s.Gates);
            w.Write(s.Hits);
            w.Write(s.Repairs);
            w.Write(s.Bails);
            w.Write(s.Rescues);
            w.Write(s.Boards);
            w.Write(s.Loot);
            w.Write(s.Pushes);
            w.Write(s.Powers);
            w.Write(s.Shortcuts);
            w.Write(s.Overboards);
            w.Write(s.Resets);
        }
    }
    /// <summary>
    /// Reads in WriteState order after Poll has consumed Magic and seat. The ticket lands in
    /// ReturnTicket for a later return. Each group is range-checked right after it is read, and the
    /// first failure returns false.
    /// </summary>
    private bool ReadState(BinaryReader r, Race race)
    {
        if (r.Read(ReturnTicket, 0, 16) != 16) return false;
        race.Round = r.ReadInt32();
        race.Humans = r.ReadInt32();
        race.Time = r.ReadSingle();
        race.Remaining = r.ReadSingle();
        race.Lobby = r.ReadBoolean();
        race.Done = r.ReadBoolean();
        int track = r.ReadInt32();
        if (track is < 0 or >= 5) return false;
        Party party = race.Party;
        Mode mode = (Mode)r.ReadInt32();
        // Only modes 0–6 are accepted, and Mode.Trial is refused.
        if ((int)mode is < 0 or >= 7 || mode == Mode.Trial) return false;
        bool rulesChanged = party.Mode != mode;
        party.Mode = mode;
        // The mode is assigned before either call, so both run with the received mode set. A track
        // change selects the new track; otherwise a mode change only refreshes barrels.
        if (race.Track != track) race.SelectTrack(track);
        else if (rulesChanged) race.RefreshBarrels();
        party.Heats = r.ReadInt32();
        party.Heat = r.ReadInt32();
        party.Limit = r.ReadInt32();
        party.Items = r.ReadBoolean();
        party.Voting = r.ReadBoolean();
        party.Complete = r.ReadBoolean();
        // Heats must be 1, 3 or 5, Heat must lie in 0..Heats, and Limit must be one of
        // Party.Limits.
        if (!((party.Heats == 1 || party.Heats == 3 || party.Heats == 5) && party.Heat >= 0 && party.Heat <= party.Heats && Array.IndexOf(Party.Limits, party.Limit) >= 0)) return false;
        for (int i = 0; i < 4; i++)
        {
            party.Points[i] = r.ReadInt32();
            if ((uint)party.Points[i] > 50) return false;
        }
        for (int i = 0; i < 8; i++)
        {
            party.Votes[i] = r.ReadInt32();
            if (party.Votes[i] < -1 || party.Votes[i] >= 5) return false;
        }
        int seats = 0;
        for (int i = 0; i < numbers.Length; i++)
        {
            int number = numbers[i] = r.ReadByte();
            // Each number must be at most 8, nonzero exactly where the Humans bit is set, and
            // unique; seats collects the numbers seen. Example: two seats both numbered 2 fail on
            // the second.
            if (number > 8 || number > 0 != ((race.Humans & 1 << i) != 0)) return false;
            if (number != 0)
            {
                if ((seats & 1 << number) != 0) return false;
                seats |= 1 << number;
            }
        }
        HostSeat = r.ReadByte();
        race.Broken = r.ReadInt32();
        // The host seat must hold number 1 and the local seat must hold a number, or the snapshot
        // is inconsistent.
        if (HostSeat >= 8 || numbers[HostSeat] != 1 || numbers[Local] == 0 || (uint)race.Broken > 15) return false;
        for (int i = 0; i < 8; i++)
        {
            int modeVote = r.ReadSByte();
            if (modeVote < -1 || modeVote > 6 || modeVote == 4) return false;
            party.ModeVotes[i] = modeVote;
            party.Again[i] = r.ReadBoolean();
            Decode(r, i);
        }
        race.OpenVault = r.ReadByte();
        race.VaultDelay = r.ReadUInt16();
        if (race.OpenVault >= 4 || race.VaultDelay > 960) return false;
        for (int i = 0; i < 4; i++)
        {
            int value = race.BankTicks[i] = r.ReadByte();
            if (value >= 120) return false;
        }
        for (int i = 0; i < 4; i++)
        {
            float value = r.ReadSingle();
            // The upper bound also rejects infinity, and the negated form rejects NaN.
            if (!(value >= 0 && value <= float.MaxValue)) return false;
            race.CacheWait[i] = value;
        }
        foreach (var prize in race.Prizes)
        {
            prize.Carrier = r.ReadInt32();
            prize.Ship = r.ReadInt32();
            prize.P = ReadVector(r);
            prize.Height = r.ReadSingle();
            prize.Velocity = ReadVector(r);
            prize.Rise = r.ReadSingle();
            prize.Idle = r.ReadSingle();
            if (!(prize.Velocity.LengthSquared() < 1000000) || !(Math.Abs(prize.Rise) < 1000) || !(prize.Idle >= 0 && prize.Idle < 100)) return false;
            // A prize may be held by a pirate or a ship but not both, and position, height,
            // velocity and timers must stay in bounds.
            if (prize.Carrier < -1 || prize.Carrier >= 8 || prize.Ship < -1 || prize.Ship >= 4 || prize.Ship >= 0 && prize.Carrier >= 0 || !(prize.P.LengthSquared() < 1000000) || !(Math.Abs(prize.Height) < 100)) return false;
        }
        foreach (var barrel in race.Barrels) barrel.Wait = r.ReadSingle();
        for (int seat = 0; seat < 4; seat++)
        {
            Ship ship = race.Ships[seat];
            ship.P = ReadVector(r);
            ship.Velocity = ReadVector(r);
            ship.Yaw = r.ReadSingle();
            ship.Boost = r.ReadSingle();
            ship.Cooldown = r.ReadSingle();
            ship.Impact = r.ReadSingle();
            ship.Loot = r.ReadSingle();
            ship.Finish = r.ReadSingle();
            ship.Stalled = r.ReadSingle();
            ship.Gate = r.ReadInt32();
            ship.OutAt = r.ReadSingle();
            ship.Cargo = r.ReadBoolean();
            ship.Delivered = r.ReadInt32();
            ship.Hook = r.ReadInt32();
            ship.HookTicks = r.ReadInt32();
            ship.HookWait = r.ReadInt32();
            ship.Pilot = r.ReadInt32();
            ship.PilotTicks = r.ReadInt32();
            ship.PilotWait = r.ReadInt32();
            ship.Scout = r.ReadInt32();
            // A ship cannot hook itself, and hook, pilot and scout timers are bounded.
            if (ship.Hook is < -1 or >= 4 || ship.Hook == seat || ship.Pilot is < -1 or >= 8 || (uint)ship.HookTicks > 360 || (uint)ship.PilotTicks > 420 || (uint)ship.Scout > 600) return false;
            ship.BattleScore = r.ReadInt32();
            ship.FuseTicks = r.ReadInt32();
            ship.FuseSeat = r.ReadInt32();
            ship.PrimeTicks = r.ReadInt32();
            if ((uint)ship.BattleScore > 100000 || (uint)ship.FuseTicks > 300 || ship.FuseSeat is < -1 or >= 8 || (uint)ship.PrimeTicks > 45) return false;
            if (!(ship.OutAt >= 0 && ship.OutAt <= float.MaxValue) || (uint)ship.Delivered > 100000) return false;
            ship.Leaks = r.ReadInt32();
            ship.Water = r.ReadSingle();
            ship.Sunk = r.ReadSingle();
            ship.Repair = r.ReadSingle();
            ship.FireWait = r.ReadSingle();
            ship.Helm = r.ReadSingle();
            ship.YawRate = r.ReadSingle();
            ship.SailDamage = r.ReadInt32();
            if ((uint)ship.SailDamage > 2) return false;
            ship.Item = (Power)r.ReadInt32();
            ship.Used = (Power)r.ReadInt32();
            ship.Target = r.ReadInt32();
            ship.Hurricane = r.ReadSingle();
            ship.Ghost = r.ReadSingle();
            ship.Kraken = r.ReadSingle();
            ship.Sharks = r.ReadSingle();
            ship.Fog = r.ReadSingle();
            ship.Anchor = r.ReadSingle();
            ship.Pickup = r.ReadSingle();
            ship.UseFlash = r.ReadSingle();
            if ((uint)ship.Item > (uint)Power.Wave || (uint)ship.Used > (uint)Power.Wave || ship.Target is < -1 or >= 4) return false;
            Pool pool = race.Pools[seat];
            pool.P = ReadVector(r);
            pool.Life = r.ReadSingle();
            if (!race.ReadPowerState(r, seat)) return false;
            Bubble bubble = race.Bubbles[seat];
            bubble.P = ReadVector(r);
            bubble.Velocity = ReadVector(r);
            bubble.Life = r.ReadSingle();
            bubble.Duration = r.ReadSingle();
            // Bubble duration must lie in 0.37–1.63 and its life within 0..duration.
            if (!(bubble.Duration >= 0.37f
                && bubble.Duration <= 1.63f
                && bubble.Life >= 0 && bubble.Life <= bubble.Duration)) return false;
            // Gate may equal the gate count only for a ship that has finished, and water must lie
            // in 0..1.
            if (ship.Gate is < 0 || ship.Gate > Course.Gates.Length || ship.Gate == Course.Gates.Length && !(ship.Finish > 0) || !(ship.Water >= 0 && ship.Water <= 1 && ship.Leaks >= 0 && ship.Leaks < 64)) return false;
        }
        for (int seat = 0; seat < 8; seat++)
        {
            Pirate p = race.Pirates[seat];
            p.P = ReadVector(r);
            p.Velocity = ReadVector(r);
            p.Yaw = r.ReadSingle();
            p.Height = r.ReadSingle();
            p.Rise = r.ReadSingle();
            p.Dive = r.ReadSingle();
            p.DiveWait = r.ReadSingle();
            p.Stun = r.ReadSingle();
            p.Shield = r.ReadSingle();
            p.Splash = r.ReadSingle();
            p.Clap = r.ReadSingle();
            p.ClapWait = r.ReadSingle();
            byte stance = r.ReadByte();
            if (stance > 2) return false;
            p.Driving = stance == 1;
            p.Focused = stance == 2;
            p.Deck = r.ReadInt32();
            p.Station = r.ReadInt32();
            p.PatchTicks = r.ReadInt32();
            p.Boots = r.ReadSingle();
            p.PatchSlot = r.ReadInt32();
            p.Swing = r.ReadSingle();
            p.Bail = r.ReadSingle();
            p.Rescue = r.ReadSingle();
            p.Mantle = r.ReadSingle();
            p.LadderSide = r.ReadSByte();
            if (p.LadderSide is < -1 or > 1) return false;
            p.TauntTime = r.ReadSingle();
            p.Elevation = r.ReadSingle();
            if (!(Math.Abs(p.Elevation) <= 1)) return false;
            p.TagWait = r.ReadSingle();
            p.Tagged = r.ReadSByte();
            p.TagPoint = ReadVector(r);
            p.TagTravel = ReadVector(r);
            p.TagFlight = r.ReadSingle();
            p.TagReaction = r.ReadInt32();
            p.HelmDelay = r.ReadByte();
            if (p.HelmDelay > 240) return false;
            p.TagDistance = r.ReadSingle();
            p.TagStartY = r.ReadSingle();
            p.TagEndY = r.ReadSingle();
            // Tag distances, heights, flight time, travel and reaction are bounded, and the
            // negated form rejects NaN.
            if (!(p.TagDistance >= 0 && p.TagDistance <= 24 && Math.Abs(p.TagStartY) <= 64 && Math.Abs(p.TagEndY) <= 64)
                || !(p.TagFlight >= 0 && p.TagFlight <= 1.15f && p.TagPoint.LengthSquared() < 10000000000f && p.TagTravel.LengthSquared() < 100000
                && p.TagReaction is >= -1 and <= 1)) return false;
            if (!(p.TagWait >= 0 && p.TagWait <= race.TagDelay && p.Tagged >= -1 && p.Tagged < 8)) return false;
            if (!(p.TauntTime >= 0 && p.TauntTime <= 1.45f)) return false;
            if (p.PatchSlot is < -1 or > 6) return false;
            if (p.PatchTicks is < 0 or >= 120 || p.Station is < -1 or > 1 || p.Deck is < -1 or >= 4) return false;
            race.Styles[seat] = r.ReadInt32();
            if (unchecked((uint)race.Styles[seat]) > MaxStyle) return false;
            RoundStats s = race.Stats[seat];
            s.Gates = r.ReadInt32();
            s.Hits = r.ReadInt32();
            s.Repairs = r.ReadInt32();
            s.Bails = r.ReadInt32();
            s.Rescues = r.ReadInt32();
            s.Boards = r.ReadInt32();
            s.Loot = r.ReadInt32();
            s.Pushes = r.ReadInt32();
            s.Powers = r.ReadInt32();
            s.Shortcuts = r.ReadInt32();
            s.Overboards = r.ReadInt32();
            s.Resets = r.ReadInt32();
            // Every per-round stat must be non-negative.
            if (s.Gates < 0 || s.Hits < 0 || s.Repairs < 0 || s.Bails < 0 || s.Rescues < 0 || s.Boards < 0 || s.Loot < 0 || s.Pushes < 0 || s.Powers < 0 || s.Shortcuts < 0 || s.Overboards < 0 || s.Resets < 0) return false;
        }
        return true;
    }
    /// <summary>
    /// Closes the whole session first, then stores the message; Error stays set until the next Host
    /// or Join.
    /// </summary>
    private void Fail(string message)
    {
        Dispose();
        Error = message;
    }
    /// <summary>
    /// A reservation is left only for a guest that had a link while a race was running. It records
    /// ticket, number, round and time, which FindSeat, ReservedSeat and numbering all honour for 30
    /// s.
    /// </summary>
    private void Drop(int seat, Race race = null, bool reserve = true)
    {
        if (reserve && race != null && !race.Lobby && !race.Done && guests[seat] != null) returns[seat] = new Reservation { Ticket = guests[seat].Ticket, Number = numbers[seat], Round = race.Round, Since = Environment.TickCount };
        guests[seat]?.Dispose();
        guests[seat] = null;
        numbers[seat] = 0;
        humans &= ~(1 << seat);
        if (race != null)
        {
            race.Party.Votes[seat] = race.Party.ModeVotes[seat] = -1;
            race.Party.Again[seat] = false;
            race.Styles[seat] = 0;
        }
    }
    /// <summary>
    /// Host and Join call this first, so each session starts from empty seat tables. Reservations
    /// are cleared before the drops, and Drop without a race makes none. Names and HostSeat are
    /// left as they are.
    /// </summary>
    public void Dispose()
    {
        Array.Clear(returns, 0, returns.Length);
        for (int i = 0; i < guests.Length; i++) Drop(i);
        for (int i = 0; i < joining.Length; i++)
        {
            joining[i]?.Dispose();
            joining[i] = null;
        }
        listener?.Dispose();
        listener = null;
        server?.Dispose();
        server = null;
        connecting = null;
        Local = -1;
        numbers[0] = 0;
        Vote = ModeVote = -1;
        Again = false;
        humans = lastRound = resultRound = 0;
        pending = ActionKey.None;
    }
    /// <summary>
    /// Wraps one TCP socket with one fixed-size frame buffer in each direction; Reader and Writer
    /// work directly on those buffers.
    /// </summary>
    private sealed class Link : IDisposable
    {
        public byte[] Ticket;
        public readonly Socket Socket;
        public readonly BinaryReader Reader;
        public readonly BinaryWriter Writer;
        private readonly byte[] input, output;
        /// <summary>
        /// filled counts bytes of a partly received frame; sent counts bytes of the output already
        /// sent, and sent equal to the length means idle.
        /// </summary>
        private int lastRead = Environment.TickCount, filled, sent;
        /// <summary>
        /// Both are measured from the last complete frame received: 700 ms marks input as stale and
        /// TimeoutMs marks the link as lost.
        /// </summary>
        public bool InputStale => unchecked(Environment.TickCount - lastRead) > 700;
        public bool TimedOut => unchecked(Environment.TickCount - lastRead) > TimeoutMs;
        public bool Busy => sent < output.Length;
        /// <summary>
        /// Complete frames waiting to go out ahead of anything submitted later.
        /// </summary>
        public readonly System.Collections.Generic.Queue<byte[]> Results = new();
        /// <summary>
        /// Patch slot a stale input interrupted, -1 for none.
        /// </summary>
        public int InterruptedSlot = -1;

        public Link(Socket socket, int readSize, int writeSize)
        {
            Socket = socket;
            input = new byte[readSize];
            output = new byte[writeSize];
            // Starts with sent at full length so a new link is not Busy.
            sent = output.Length;
            Reader = new BinaryReader(new MemoryStream(input));
            Writer = new BinaryWriter(new MemoryStream(output));
        }

        public void Open()
        {
            // Non-blocking so Poll never waits, and Nagle disabled so small frames go out at once.
            Socket.Blocking = false;
            Socket.NoDelay = true;
        }

        public void Dispose() => Socket.Dispose();

        /// <summary>
        /// Collects a frame across calls and returns true only once the buffer is full, rewinding
        /// Reader to its start. A zero-byte receive means the peer closed, and it is raised as a
        /// connection reset so callers' SocketException handlers treat it as a disconnect.
        /// </summary>
        public bool Read()
        {
            if (!Socket.Poll(0, SelectMode.SelectRead)) return false;
            int n = Socket.Receive(input, filled, input.Length - filled, SocketFlags.None);
            if (n == 0) throw new SocketException((int)SocketError.ConnectionReset);
            filled += n;
            if (filled < input.Length) return false;
            lastRead = Environment.TickCount;
            filled = 0;
            Reader.BaseStream.Position = 0;
            return true;
        }

        /// <summary>
        /// The caller must have written a whole frame from position 0. Rewinding prepares the next
        /// frame, and sent = 0 marks the whole buffer for sending.
        /// </summary>
        public void Submit()
        {
            Writer.BaseStream.Position = 0;
            sent = 0;
            Flush();
        }

        /// <summary>
        /// Sends as much as the socket accepts, loading the next queued result whenever output is
        /// idle. It returns on an unwritable socket, on would-block (10035) or after a partial
        /// send, and resumes on the next call.
        /// </summary>
        public void Flush()
        {
            while (Busy || Results.Count > 0)
            {
                if (!Busy)
                {
                    Results.Dequeue().CopyTo(output, 0);
                    sent = 0;
                }
                if (!Socket.Poll(0, SelectMode.SelectWrite)) return;
                try { sent += Socket.Send(output, sent, output.Length - sent, SocketFlags.None); }
                catch (SocketException e) when (e.SocketErrorCode == SocketError.WouldBlock) { return; }
                if (Busy) return;
            }
        }
    }
    /// <summary>
    /// Seat hold left by a mid-race drop: the guest's ticket and number, the round, and the
    /// TickCount when it was made.
    /// </summary>
    private struct Reservation
    {
        public byte[] Ticket;
        public byte Number;
        public int Round;
        public int Since;
        /// <summary>True when made in this round less than 30 s ago.</summary>
        public bool Live(int round) => Round == round && unchecked((uint)(Environment.TickCount - Since)) <= 30000;
    }
}
