// Stand-in for the online relay server: a small console program written from what the game's
// RelaySession and RelayWire send and expect. Every port given on the command line (default
// 47642) takes both kinds of client on loopback: plain TCP (dev://127.0.0.1:PORT) and WebSocket
// (ws://127.0.0.1:PORT, routes /room/new, /room/quick and /room/CODE).
// A connection opens with a 24-byte header: protocol, op, command and state frame sizes, frame
// magic and a 12-character code. Host gets a room code and keeps a control link that the relay
// pings; Join (or Quick/Resume answered with Join) waits while the relay asks the room's host for
// an Attach connection, and the two are then piped together. Lock closes a quick-match room to
// Quick Join.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Each accepted connection is served on its own task: Serve reads four bytes to tell an HTTP
/// upgrade from a raw header, and Handle then dispatches on the header's op byte. The rooms and
/// attaching tables are shared across those tasks and touched only under the gate lock. A room
/// stays listed while RunHost keeps reading its control link. Each guest gets a ticket, the host is
/// asked to Attach with it, and if that connection arrives within 12 seconds, bytes are copied both
/// ways until either direction ends. Writes to a host's link pass through the room's Writing
/// semaphore so pings and Attach requests never interleave.
/// </summary>
public static class Relay
{
    enum Op : byte { Host, Join, Attach, Ok, Ping, Missing, Full, Version, Busy, Quick, Lock, Resume, Retake }
    const int Protocol = 22626896, HeaderSize = 24, CodeLength = 12, Guests = 7;
    const string Alphabet = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";

    sealed class Room
    {
        public string Code;
        public Stream Host;
        public int Magic, State, Command;
        public bool Locked, Public;
        public int Guests;
        public readonly SemaphoreSlim Writing = new SemaphoreSlim(1);
    }

    static readonly Dictionary<string, Room> rooms = new Dictionary<string, Room>();
    static readonly Dictionary<string, TaskCompletionSource<Stream>> attaching = new Dictionary<string, TaskCompletionSource<Stream>>();
    static readonly object gate = new object();

    static Task Main(string[] args) => Listen(args.Length == 0 ? new[] { 47642 } : args.Select(int.Parse).ToArray());

    /// <summary>Serves the given loopback ports until the process ends.</summary>
    public static Task Listen(params int[] ports)
    {
        var listeners = ports.Select(p => { var l = new TcpListener(IPAddress.Loopback, p); l.Start(); return l; }).ToList();
        Console.WriteLine("Relay listening on 127.0.0.1 port " + string.Join(", ", ports));
        return Task.WhenAll(listeners.Select(Accept));
    }

    static async Task Accept(TcpListener listener)
    {
        while (true)
        {
            var client = await listener.AcceptTcpClientAsync();
            client.NoDelay = true;
            _ = Task.Run(() => Serve(client));
        }
    }

    static string NewCode(string prefix)
    {
        lock (gate)
            while (true)
            {
                string code = prefix + new string(Enumerable.Range(prefix.Length, CodeLength - prefix.Length).Select(_ => Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)]).ToArray());
                if (!rooms.ContainsKey(code) && !attaching.ContainsKey(code)) return code;
            }
    }

    static async Task Serve(TcpClient client)
    {
        using (client)
        {
            Stream stream = client.GetStream();
            try
            {
                // A WebSocket client starts with an HTTP request; anything else is a plain header.
                var first = new byte[HeaderSize];
                var start = new byte[4];
                await Fill(stream, start, 0);
                start.CopyTo(first, 0);
                string route = null;
                if (Encoding.ASCII.GetString(first, 0, 4) == "GET ")
                {
                    (stream, route) = await Upgrade(stream);
                    await Fill(stream, first, 0);
                }
                else await Fill(stream, first, 4);
                await Handle(stream, first, route);
            }
            catch (Exception e) when (e is IOException || e is SocketException || e is WebSocketException || e is ObjectDisposedException || e is OperationCanceledException) { }
        }
    }

    static async Task Handle(Stream stream, byte[] header, string route)
    {
        var op = (Op)header[4];
        int commandBytes = header[5], stateBytes = BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(6)), magic = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(8));
        string key = Encoding.ASCII.GetString(header, CodeLength, CodeLength).TrimEnd('\0');
        if (BinaryPrimitives.ReadInt32LittleEndian(header) != Protocol) { await Write(stream, Op.Version); return; }
        // Over WebSocket the route names the room for Join and Resume; an Attach names its
        // ticket in the header.
        string code = route != null && op == Op.Join ? route : key;
        Room room;
        switch (op)
        {
            case Op.Host:
                room = new Room { Code = NewCode(""), Host = stream, Magic = magic, State = stateBytes, Command = commandBytes };
                await RunHost(room);
                return;
            case Op.Quick:
                lock (gate)
                    room = rooms.Values.FirstOrDefault(r => r.Public && !r.Locked && r.Guests < Guests && r.Magic == magic && r.State == stateBytes && r.Command == commandBytes);
                if (room == null)
                {
                    string fresh = NewCode("QJ");
                    await Write(stream, Op.Host, fresh);
                    await RunHost(new Room { Code = fresh, Host = stream, Magic = magic, State = stateBytes, Command = commandBytes, Public = true }, announced: true);
                    return;
                }
                await Write(stream, Op.Join, room.Code);
                await Guest(room, stream);
                return;
            case Op.Resume:
                lock (gate) rooms.TryGetValue(route ?? "", out room);
                if (room == null && route != null && Valid(route))
                {
                    // The room's host is gone, so the player resuming takes the room over.
                    await Write(stream, Op.Host, route);
                    await RunHost(new Room { Code = route, Host = stream, Magic = magic, State = stateBytes, Command = commandBytes, Public = route.StartsWith("QJ") }, announced: true);
                    return;
                }
                if (room == null) { await Write(stream, Op.Missing); return; }
                await Write(stream, Op.Join, room.Code);
                await Guest(room, stream);
                return;
            case Op.Join:
                lock (gate) rooms.TryGetValue(code, out room);
                if (room == null) { await Write(stream, Op.Missing); return; }
                if (room.Magic != magic || room.State != stateBytes || room.Command != commandBytes) { await Write(stream, Op.Version); return; }
                if (room.Guests >= Guests) { await Write(stream, Op.Full); return; }
                await Write(stream, Op.Ok, room.Code);
                await Guest(room, stream);
                return;
            case Op.Attach:
                TaskCompletionSource<Stream> waiting;
                lock (gate) { attaching.TryGetValue(code, out waiting); attaching.Remove(code); }
                if (waiting == null) { await Write(stream, Op.Missing); return; }
                await Write(stream, Op.Ok, code);
                var done = new TaskCompletionSource<bool>();
                waiting.TrySetResult(new Piped(stream, done));
                await done.Task;
                return;
            default:
                await Write(stream, Op.Busy);
                return;
        }
    }

    /// <summary>Keeps a room's control link: pings it, takes Lock, and drops the room when it closes.</summary>
    static async Task RunHost(Room room, bool announced = false)
    {
        lock (gate) rooms[room.Code] = room;
        Console.WriteLine("Room " + room.Code + " opened");
        try
        {
            if (!announced) await Write(room.Host, Op.Ok, room.Code, room);
            using var stop = new CancellationTokenSource();
            var pinging = Task.Run(async () =>
            {
                while (!stop.IsCancellationRequested) { await Task.Delay(4000, stop.Token); await Write(room.Host, Op.Ping, "", room); }
            });
            var header = new byte[HeaderSize];
            try
            {
                while (true)
                {
                    await Fill(room.Host, header, 0);
                    if ((Op)header[4] == Op.Lock) room.Locked = true;
                }
            }
            finally { stop.Cancel(); }
        }
        finally
        {
            lock (gate) if (rooms.TryGetValue(room.Code, out var r) && r == room) rooms.Remove(room.Code);
            Console.WriteLine("Room " + room.Code + " closed");
        }
    }

    /// <summary>Asks the room's host for an Attach connection, then pipes it and the guest together.</summary>
    static async Task Guest(Room room, Stream guest)
    {
        string ticket = NewCode("");
        var attach = new TaskCompletionSource<Stream>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (gate) { attaching[ticket] = attach; room.Guests++; }
        try
        {
            await Write(room.Host, Op.Attach, ticket, room);
            if (await Task.WhenAny(attach.Task, Task.Delay(12000)) != attach.Task) return;
            var host = (Piped)attach.Task.Result;
            try
            {
                var a = guest.CopyToAsync(host.Stream);
                var b = host.Stream.CopyToAsync(guest);
                await Task.WhenAny(a, b);
            }
            finally { host.Done.TrySetResult(true); }
        }
        finally
        {
            lock (gate) { attaching.Remove(ticket); room.Guests--; }
        }
    }

    sealed class Piped : Stream
    {
        public readonly Stream Stream; public readonly TaskCompletionSource<bool> Done;
        public Piped(Stream s, TaskCompletionSource<bool> done) { Stream = s; Done = done; }
        public override bool CanRead => false; public override bool CanSeek => false; public override bool CanWrite => false;
        public override long Length => 0; public override long Position { get => 0; set { } }
        public override void Flush() { }
        public override int Read(byte[] b, int o, int c) => 0;
        public override long Seek(long o, SeekOrigin s) => 0;
        public override void SetLength(long v) { }
        public override void Write(byte[] b, int o, int c) { }
    }

    static bool Valid(string code) => code.Length == CodeLength && code.All(c => Alphabet.IndexOf(c) >= 0);

    static async Task Write(Stream s, Op op, string code = "", Room room = null)
    {
        var data = new byte[HeaderSize];
        BinaryPrimitives.WriteInt32LittleEndian(data, Protocol);
        data[4] = (byte)op;
        Encoding.ASCII.GetBytes(code, 0, code.Length, data, CodeLength);
        if (room != null) await room.Writing.WaitAsync();
        try { await s.WriteAsync(data, 0, data.Length); await s.FlushAsync(); }
        finally { room?.Writing.Release(); }
    }

    static async Task Fill(Stream s, byte[] data, int from)
    {
        for (int at = from; at < data.Length;)
        {
            int n = await s.ReadAsync(data, at, data.Length - at);
            if (n == 0) throw new EndOfStreamException();
            at += n;
        }
    }

    /// <summary>Answers the WebSocket handshake and returns the socket as a stream with the route's last part.</summary>
    static async Task<(Stream, string)> Upgrade(Stream raw)
    {
        var text = new StringBuilder("GET ");
        var one = new byte[1];
        while (!text.ToString().EndsWith("\r\n\r\n"))
        {
            if (await raw.ReadAsync(one, 0, 1) == 0) throw new EndOfStreamException();
            text.Append((char)one[0]);
        }
        string[] lines = text.ToString().Split("\r\n");
        string path = lines[0].Split(' ')[1];
        string key = lines.Select(l => l.Split(':', 2)).Where(p => p.Length == 2 && p[0].Trim().Equals("Sec-WebSocket-Key", StringComparison.OrdinalIgnoreCase)).Select(p => p[1].Trim()).FirstOrDefault();
        if (key == null || !path.StartsWith("/room/"))
        {
            var refuse = Encoding.ASCII.GetBytes("HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\n\r\n");
            await raw.WriteAsync(refuse, 0, refuse.Length);
            throw new IOException("not a room route");
        }
        string accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
        var reply = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
        await raw.WriteAsync(reply, 0, reply.Length);
        var socket = WebSocket.CreateFromStream(raw, new WebSocketCreationOptions { IsServer = true, KeepAliveInterval = TimeSpan.FromSeconds(20) });
        string route = path.Substring("/room/".Length).Trim('/').ToUpperInvariant();
        return (new Regatta.RoomStream(socket), route == "NEW" || route == "QUICK" ? null : route);
    }
}
