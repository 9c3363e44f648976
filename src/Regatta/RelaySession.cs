/*
 * Connects to a relay over TLS, plain TCP for loopback dev use, or WebSocket, and exchanges
 * 24-byte RelayWire headers to host, join, quick-join or resume a room. Once the room is settled,
 * it pipes fixed-size frames between the relay stream and a loopback TCP connection to the local
 * Lan game. Background tasks and the game thread share the volatile fields (code, port, error,
 * awaitingHost) and two TaskCompletionSources. Poll, running on the game thread, starts hosting
 * when a background task asks for it and joins the loopback port once one is published. Each
 * RelaySession serves only one attempt.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Regatta
{
    // Client side of the rendezvous relay plus a loopback listener for the local frame pump.
    public sealed class RelaySession : System.IDisposable
    {
        /// <summary>
        /// The local game endpoint; the relay bridge connects to it or accepts it over 127.0.0.1.
        /// </summary>
        public Lan Game { get; } = new Lan();
        readonly CancellationTokenSource stop = new CancellationTokenSource();
        /// <summary>
        /// Completed by Poll on the game thread once a Quick or Resume reply has turned this
        /// session into a host, so the relay task can go on.
        /// </summary>
        readonly TaskCompletionSource<bool> listening = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Tripped by Send when a matched host leaves the lobby; the host loop then sends Lock to
        /// the relay.
        /// </summary>
        readonly TaskCompletionSource<bool> lockLobby = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        volatile string error, code;
        volatile int port;
        volatile bool awaitingHost;
        bool joinStarted;
        int formerSeat = -1;
        bool mate;
        bool started;
        string hostname;
        int remotePort;
        bool dev;
        string webEndpoint;
        public bool Matching { get; private set; }
        /// <summary>
        /// A room counts as public when it came from matching or its code starts with "QJ"; with a
        /// null code the result is false.
        /// </summary>
        public bool PublicRoom => Matching || (code?.StartsWith("QJ", StringComparison.Ordinal) ?? false);

        public void QuickJoin(string address)
        {
            if (!Configure(address)) return;
            if (webEndpoint == null) { error = "Quick Join needs the online WebSocket relay."; return; }
            Matching = true;
            // Quick Join needs a WebSocket relay because Connect routes it through the
            // "/room/quick" path.
            Game.PreferredShip = -2;
            Start(RelayWire.Op.Quick, "");
        }

        public string Code => code;
        /// <summary>
        /// Game errors mentioning LAN are reworded because that connection is only the loopback
        /// bridge to the room host.
        /// </summary>
        public string Error => Game.Error?.Contains("LAN") == true ? "Lost connection to room host." : Game.Error ?? error;
        /// <summary>
        /// A host is ready once the relay has issued a room code; a guest is ready once the local
        /// game has been given a seat.
        /// </summary>
        public bool Ready => Error == null && (Game.IsHost ? code != null : Game.Local >= 0);

        public void Resume(string address, string invite, int seat, byte[] ticket)
        {
            if (!Configure(address)) return;
            code = NormalizeCode(invite);
            // Seats run 0..7 and the ticket must be exactly 16 bytes.
            if (webEndpoint == null || !RelayWire.ValidCode(code) || (uint)seat >= 8 || ticket == null || ticket.Length != 16)
            { error = "Invalid room recovery."; return; }
            formerSeat = seat;
            // Seats 4..7 rejoin as mates on ship seat % 4, so seat 6 becomes a mate on ship 2.
            mate = seat >= 4;
            Game.RequestedTicket = ticket;
            Game.PreferredShip = seat % 4;
            // Only the first 9 ticket bytes are sent, because 9 bytes encode to exactly 12 Base64
            // characters, which fills the header's code field; the full ticket stays on
            // Game.RequestedTicket.
            Start(RelayWire.Op.Resume, Convert.ToBase64String(ticket, 0, 9));
        }

        public void Host(string address)
        {
            if (!Configure(address)) return;
            // Port 0 lets the OS choose a free loopback port; relay Attach connections later reach
            // the game through it.
            Game.Host(IPAddress.Loopback, 0);
            if (Game.Error != null) return;
            port = Game.BoundPort;
            Start(RelayWire.Op.Host, "");
        }

        public void Join(string address, string invite, bool mate = false)
        {
            if (!Configure(address)) return;
            this.mate = mate;
            string normalized = NormalizeCode(invite);
            if (!RelayWire.ValidCode(normalized)) { error = "Enter the 12-character room code."; return; }
            Start(RelayWire.Op.Join, normalized);
        }

        /// <summary>
        /// Dashes and spaces are removed, so "abcd-efgh-jkmn" becomes "ABCDEFGHJKMN".
        /// </summary>
        public static string NormalizeCode(string code) =>
            (code ?? "").Replace("-", "").Replace(" ", "").Trim().ToUpperInvariant();

        public static bool ValidEndpoint(string address, bool allowLocal = false)
        {
            var normalized = (address ?? "").Trim();
            if (normalized.StartsWith("wss://", StringComparison.OrdinalIgnoreCase) ||
                normalized.StartsWith("ws://", StringComparison.OrdinalIgnoreCase))
                return normalized.Length <= 255 && Uri.TryCreate(normalized, UriKind.Absolute, out var w) &&
                    w.Host.Length > 0 && w.Port > 0 && w.AbsolutePath == "/" &&
                    w.UserInfo.Length == 0 && w.Fragment.Length == 0 && w.Query.Length == 0 &&
                    (w.Scheme == "wss" || (allowLocal && w.Host == "127.0.0.1"));
            var loopback = normalized.StartsWith("dev://", StringComparison.OrdinalIgnoreCase);
            if (normalized.Length > 255 || (loopback && !allowLocal)) return false;
            // A typed relay name gets TLS. The explicit dev scheme is restricted to loopback.
            return Uri.TryCreate(loopback ? normalized : "tls://" + normalized, UriKind.Absolute, out var uri) &&
                uri.Host.Length > 0 && uri.AbsolutePath == "/" && uri.Query.Length == 0 && uri.Fragment.Length == 0 && uri.UserInfo.Length == 0 &&
                uri.Port != 0 && (!loopback || uri.Host == "127.0.0.1");
        }

        bool Configure(string address)
        {
            // started is set before validation, so even an attempt rejected for a bad address uses
            // up the session.
            if (started) throw new InvalidOperationException("Create a new relay session for each attempt.");
            started = true;
            var normalized = (address ?? "").Trim();
            dev = normalized.StartsWith("dev://", StringComparison.OrdinalIgnoreCase);
            if (!ValidEndpoint(normalized, allowLocal: true)) { error = "Enter relay hostname and optional port."; return false; }
            if (normalized.StartsWith("ws://", StringComparison.OrdinalIgnoreCase) ||
                normalized.StartsWith("wss://", StringComparison.OrdinalIgnoreCase))
            {
                // The trailing slash is removed so that "/room/..." can be appended in Connect.
                webEndpoint = normalized.TrimEnd('/');
                return true;
            }
            var uri = new Uri(dev ? normalized : "tls://" + normalized);
            hostname = uri.DnsSafeHost; remotePort = uri.Port < 0 ? RelayWire.Port : uri.Port;
            return true;
        }

        void Start(RelayWire.Op kind, string key)
        {
            var cancel = stop.Token;
            // Connect runs off the game thread and reports back only through the shared fields;
            // Dispose cancels it through stop.
            _ = Task.Run(() => Connect(kind, key, cancel));
        }

        public void Poll(Race race, Command[] commands)
        {
            // Hosting after a Quick or Resume reply is done here instead of on the relay task, and
            // the result is then handed back through listening.
            if (awaitingHost)
            {
                awaitingHost = false;
                Game.Host(IPAddress.Loopback, 0);
                // On resume, the former seat is handed back to the new host game before the port
                // is published.
                if (Game.Error == null && formerSeat >= 0) Game.Adopt(formerSeat, race);
                if (Game.Error == null) port = Game.BoundPort;
                listening.TrySetResult(Game.Error == null);
            }
            // Guests have port 0 until AcceptGame publishes its listener, so polling waits until
            // then.
            if (Error != null || port == 0) return;
            // The guest's Lan connects to the loopback listener opened by AcceptGame, just once
            // per session.
            if (!Game.IsHost && !joinStarted) { joinStarted = true; Game.Join("127.0.0.1", mate, port); }
            Game.Poll(race, commands);
        }

        public void Send(Race race, Command command = default)
        {
            // The lobby is locked only for matched rooms, and only by the host once the race has
            // left the lobby and no join is in progress.
            if (Matching && !Game.JoinInProgress && Game.IsHost && !race.Lobby) lockLobby.TrySetResult(true);
            if (Ready) Game.Send(race, command);
        }

        public void Dispose() { stop.Cancel(); Game.Dispose(); }

        async Task Connect(RelayWire.Op kind, string key, CancellationToken token)
        {
            bool playing = false;
            try
            {
                using var peer = new TcpClient { NoDelay = true };
                // Covers the whole setup with a TimeoutMs budget; firing it disposes the sockets,
                // which unblocks awaits that take no token, such as peer.ConnectAsync.
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
                using var ws = webEndpoint == null ? null : new ClientWebSocket();
                using var close = deadline.Token.Register(() => { ws?.Abort(); peer.Dispose(); });
                deadline.CancelAfter(RelayWire.TimeoutMs);
                Stream stream;
                if (ws != null)
                {
                    // Join uses the invite as its route; Attach and Resume use the current room
                    // code.
                    var route = kind == RelayWire.Op.Quick ? "quick" :
                        kind == RelayWire.Op.Host ? "new" : kind == RelayWire.Op.Join ? key : code;
                    await ws.ConnectAsync(new Uri(webEndpoint + "/room/" + route), deadline.Token).ConfigureAwait(false);
                    stream = new RoomStream(ws);
                }
                else
                {
                    await peer.ConnectAsync(hostname, remotePort).ConfigureAwait(false);
                    stream = peer.GetStream();
                }
                // Plain dev connections and WebSocket streams skip this SslStream; wss gets TLS
                // from ClientWebSocket.
                using var tls = dev || ws != null ? null : new SslStream(stream);
                if (tls != null)
                {
                    // The server certificate is checked against the typed hostname, using TLS 1.2
                    // only.
                    await tls.AuthenticateAsClientAsync(hostname, null, SslProtocols.Tls12, false).ConfigureAwait(false);
                    stream = tls;
                }
                // The magic and the state and command frame sizes are sent with the request, and
                // Play later uses the same values.
                await RelayWire.Write(stream, kind, key, Lan.Magic, Lan.StateSize, Lan.CommandSize).ConfigureAwait(false);
                var reply = await RelayWire.Read(stream).ConfigureAwait(false);
                // Quick and Resume answer with a role: Host or Join with a room code, or Retake,
                // which joins that room without the recovery ticket.
                if ((kind == RelayWire.Op.Quick || kind == RelayWire.Op.Resume) &&
                    (reply.Kind == RelayWire.Op.Host || reply.Kind == RelayWire.Op.Join || reply.Kind == RelayWire.Op.Retake))
                {
                    if (!RelayWire.ValidCode(reply.Code)) throw new InvalidDataException();
                    if (reply.Kind == RelayWire.Op.Retake) Game.RequestedTicket = null;
                    kind = reply.Kind == RelayWire.Op.Retake ? RelayWire.Op.Join : reply.Kind;
                    key = reply.Code;
                    if (kind == RelayWire.Op.Host)
                    {
                        // If the deadline fires while waiting for Poll, listening is cancelled and
                        // the await throws, which the catch turns into an error.
                        using (deadline.Token.Register(() => listening.TrySetCanceled()))
                        { awaitingHost = true; if (!await listening.Task.ConfigureAwait(false)) return; }
                    }
                }
                else if (reply.Kind != RelayWire.Op.Ok || kind == RelayWire.Op.Quick || kind == RelayWire.Op.Resume)
                {
                    if (kind != RelayWire.Op.Attach) error = reply.Kind switch
                    {
                        RelayWire.Op.Version => "Different game or relay version.",
                        RelayWire.Op.Full => "Room full.",
                        RelayWire.Op.Missing => "Room not found. Check the invite code.",
                        _ => "Relay busy. Try again shortly.",
                    };
                    return;
                }
                if (kind == RelayWire.Op.Host)
                {
                    if (!RelayWire.ValidCode(reply.Code)) throw new InvalidDataException();
                    code = reply.Code;
                    var waitingForStart = Matching;
                    // The host's control link stays open for the life of the room and only ends
                    // when an exception is thrown.
                    while (true)
                    {
                        // Each wait is re-armed, so the relay must send something, such as a Ping,
                        // within TimeoutMs.
                        deadline.CancelAfter(RelayWire.TimeoutMs);
                        var read = RelayWire.Read(stream);
                        // The pending read is kept, so a Lock sent while waiting doesn't lose the
                        // next message.
                        if (waitingForStart && await Task.WhenAny(read, lockLobby.Task).ConfigureAwait(false) == lockLobby.Task)
                        {
                            await RelayWire.Write(stream, RelayWire.Op.Lock).ConfigureAwait(false);
                            waitingForStart = false;
                        }
                        var message = await read.ConfigureAwait(false);
                        if (message.Kind == RelayWire.Op.Ping) await RelayWire.Write(stream, RelayWire.Op.Ping).ConfigureAwait(false);
                        else if (message.Kind == RelayWire.Op.Attach && RelayWire.ValidCode(message.Code)) _ = Connect(RelayWire.Op.Attach, message.Code, token);
                        else throw new InvalidDataException();
                    }
                }
                if (kind == RelayWire.Op.Join) code = key;
                // A joiner accepts the loopback connection from its own Lan client, while an
                // Attach connects to the hosted game's port.
                using var local = kind == RelayWire.Op.Join ? await AcceptGame(deadline.Token).ConfigureAwait(false) : await ConnectGame(deadline.Token).ConfigureAwait(false);
                local.NoDelay = true;
                var loop = local.GetStream();
                playing = true;
                // The setup deadline is turned off, and Forward's per-frame timers take over.
                deadline.CancelAfter(-1);
                // When joining, the relay side acts as host and sends state frames into the local
                // game, with command frames flowing back; for Attach the roles swap.
                var host = kind == RelayWire.Op.Join;
                await RelayWire.Play(host ? stream : loop, host ? loop : stream, Lan.Magic, Lan.StateSize, Lan.CommandSize,
                    token, () => { ws?.Abort(); peer.Dispose(); local.Dispose(); }).ConfigureAwait(false);
            }
            catch (Exception) when (token.IsCancellationRequested || kind == RelayWire.Op.Attach || playing) { }
            catch (Exception ex) { error = ex is AuthenticationException ? "Relay TLS check failed." : code == null ? "Could not reach the relay." : "Lost connection to the relay."; }
        }

        async Task<TcpClient> AcceptGame(CancellationToken token)
        {
            var hidden = new TcpListener(IPAddress.Loopback, 0);
            // A backlog of 1 suffices because only this session's own Lan client connects.
            hidden.Start(1);
            try
            {
                using var cancel = token.Register(hidden.Stop);
                // Publishing the port lets Poll call Game.Join against this listener.
                port = ((IPEndPoint)hidden.LocalEndpoint).Port;
                return await hidden.AcceptTcpClientAsync().ConfigureAwait(false);
            }
            finally { hidden.Stop(); }
        }

        async Task<TcpClient> ConnectGame(CancellationToken token)
        {
            var tcp = new TcpClient();
            try
            {
                // Disposing on cancel unblocks ConnectAsync, which takes no token.
                using var cancel = token.Register(tcp.Dispose);
                await tcp.ConnectAsync(IPAddress.Loopback, port).ConfigureAwait(false);
                return tcp;
            }
            catch { tcp.Dispose(); throw; }
        }
    }

    // Versioned framing: Host, Join, Attach and relay replies use the same 24-byte header.
    static class RelayWire
    {
        public const int Port = 47642, TimeoutMs = 12000;
        /// <summary>
        /// The alphabet has 32 symbols, so a 12-character code has 32^12 possible values.
        /// </summary>
        public const string Alphabet = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ"; // No stylistic I, O or 0/1.
        public const int CodeLength = 12;
        public enum Op : byte { Host, Join, Attach, Ok, Ping, Missing, Full, Version, Busy, Quick, Lock, Resume, Retake }
        const int HeaderSize = 24, Protocol = 22626896;

        public static bool ValidCode(string code)
        {
            if (code == null || code.Length != CodeLength) return false;
            foreach (var c in code) if (Alphabet.IndexOf(c) < 0) return false;
            return true;
        }

        /// <summary>
        /// Layout: bytes 0-3 are Protocol, byte 4 the op, byte 5 commandBytes, bytes 6-7
        /// stateBytes, bytes 8-11 magic and bytes 12-23 the ASCII code. The checked casts throw
        /// when a size won't fit its field, and an empty code leaves zero bytes.
        /// </summary>
        public static Task Write(Stream s, Op op, string code = "", int magic = 0, int stateBytes = 0, int commandBytes = 0)
        {
            var data = new byte[HeaderSize];
            BinaryPrimitives.WriteInt32LittleEndian(data, Protocol);
            data[4] = (byte)op;
            data[5] = checked((byte)commandBytes);
            BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(6), checked((ushort)stateBytes));
            BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(8), magic);
            Encoding.ASCII.GetBytes(code, 0, code.Length, data, CodeLength);
            return s.WriteAsync(data, 0, data.Length);
        }

        public static async Task<Message> Read(Stream stream)
        {
            var data = new byte[HeaderSize];
            await Fill(stream, data).ConfigureAwait(false);
            // A header with the wrong protocol is reported as Op.Version, which Connect shows as a
            // version mismatch.
            return BinaryPrimitives.ReadInt32LittleEndian(data) != Protocol
                ? new Message(Op.Version)
                : new Message((Op)data[4], Encoding.ASCII.GetString(data, CodeLength, CodeLength),
                    BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(8)), BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(6)), data[5]);
        }

        static async Task Fill(Stream stream, byte[] data)
        {
            int offset = 0;
            while (offset < data.Length)
            {
                var bytes = await stream.ReadAsync(data, offset, data.Length - offset).ConfigureAwait(false);
                // A zero-byte read means the peer closed the stream before a full header or frame
                // arrived.
                if (bytes == 0) throw new EndOfStreamException();
                offset += bytes;
            }
        }

        public readonly struct Message
        {
            public readonly Op Kind;
            public readonly string Code;
            public readonly int Magic, StateBytes, CommandBytes;
            public Message(Op kind, string code = "", int magic = 0, int stateBytes = 0, int commandBytes = 0) =>
                (Kind, Code, Magic, StateBytes, CommandBytes) = (kind, code, magic, stateBytes, commandBytes);
        }

        // Validate both transport streams before forwarding between clients.
        public static async Task Play(Stream host, Stream guest, int magic, int stateBytes, int commandBytes, CancellationToken stop, Action closeSockets)
        {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(stop);
            using var close = deadline.Token.Register(closeSockets);
            // State frames flow from host to guest, and command frames from guest to host.
            var first = Forward(host, guest, stateBytes, magic, deadline, closeSockets);
            var second = Forward(guest, host, commandBytes, magic, deadline, closeSockets);
            await Task.WhenAny(first, second).ConfigureAwait(false);
            // Once either direction ends, cancelling the deadline runs closeSockets, which breaks
            // the other direction's pending read; WhenAll then rethrows any failure.
            deadline.Cancel();
            await Task.WhenAll(first, second).ConfigureAwait(false);
        }

        static async Task Forward(Stream from, Stream to, int size, int magic, CancellationTokenSource deadline, Action closeSockets)
        {
            // The timer starts disarmed and is armed before each frame, so a peer that stays
            // silent for TimeoutMs gets its sockets closed.
            using var timeout = new Timer(_ => closeSockets(), null, -1, -1);
            var frame = new byte[size];
            while (!deadline.IsCancellationRequested)
            {
                timeout.Change(TimeoutMs, -1);
                await Fill(from, frame).ConfigureAwait(false);
                // Each frame must begin with the agreed magic as a little-endian Int32; anything
                // else ends the pipe.
                if (BinaryPrimitives.ReadInt32LittleEndian(frame) != magic) throw new InvalidDataException("Unexpected PBR frame.");
                await to.WriteAsync(frame, 0, frame.Length).ConfigureAwait(false);
            }
        }
    }
}
