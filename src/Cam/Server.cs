using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace RangeRat.Cam;

/// The messages the cam itself sends, by their wire type.
public enum Msg : byte { Clip = Server.ClipMessage, LiveFrame = Server.LiveFrame }

/// The camera PC's end of the cable (doc/PROTOCOL.md): listen on the given port, lock to the
/// latest paired connection, speak the protocol. Own vocabulary on purpose - not the game's.
public sealed class Server : IDisposable
{
    /// <summary>
    /// These type bytes are wire values shared with the game; renumbering one breaks every existing
    /// peer.
    /// </summary>
    public const byte Hello = 1, Shot = 2, ClipMessage = 3, Preview = 4, LiveFrame = 5, Note = 6, SwingStart = 7;
    public const byte Challenge = 8, Auth = 9; // pairing handshake - only until a peer is in
    private const int WrongCodesPer10Min = 5;
    private readonly int _port;
    private readonly string _code;
    private readonly TcpListener _listener;
    private readonly UdpClient _discovery;
    private TcpClient? _client;
    private NetworkStream? _stream;
    private volatile bool _stop;
    public event Action<string>? ShotIn;
    public event Action? SwingStarting; // game about to shoot - get a clip + preview up now
    public event Action<double>? PreviewAsked; // 0 = stop
    public Func<string, byte[]>? HelloMessage;

    /// Who's connected, just the address.
    public string? Peer { get; private set; }

    /// Failed pairing attempts per address. Loopback stays code-free; a real address
    /// must know the code - and five fails in ten minutes ban that address.
    private readonly Dictionary<string, (int Fails, DateTime Started)> _wrong = new();

    /// <summary>
    /// The code is trimmed and upper-cased first, so " ab12" and "AB12" give the same key. The side
    /// label keeps the game's proof and ours distinct over the same nonce.
    /// </summary>
    public static string Proof(string code, string side, string nonce) =>
        Convert.ToHexString(HMACSHA256.HashData(
            Encoding.UTF8.GetBytes(code.Trim().ToUpperInvariant()),
            Encoding.UTF8.GetBytes(side + "|" + nonce))).ToLowerInvariant();

    public Server(int port, string pairingCode)
    {
        _port = port; _code = pairingCode;
        _listener = new TcpListener(IPAddress.Any, port);
        // Discovery takes the next port up, so the port must be below 65535 or this throws.
        _discovery = new UdpClient(new IPEndPoint(IPAddress.Any, port + 1));
    }

    public void Start()
    {
        _listener.Start();
        new Thread(AcceptLoop) { IsBackground = true, Name = "accept" }.Start();
        new Thread(DiscoveryLoop) { IsBackground = true, Name = "discovery" }.Start();
    }

    /// "RANGERAT-CAM?" on UDP/port+1 in -> "RANGERAT-CAM <port> <hostname>" back.
    private void DiscoveryLoop()
    {
        var answer = Encoding.UTF8.GetBytes($"RANGERAT-CAM {_port} {Environment.MachineName}");
        while (!_stop)
        {
            try
            {
                var from = new IPEndPoint(IPAddress.Any, 0);
                var msg = Encoding.UTF8.GetString(_discovery.Receive(ref from));
                if (msg.StartsWith("RANGERAT-CAM?")) _discovery.Send(answer, answer.Length, from);
            }
            catch { if (_stop) break; Thread.Sleep(100); }
        }
    }

    private void AcceptLoop()
    {
        while (!_stop)
        {
            TcpClient c;
            try { c = _listener.AcceptTcpClient(); }
            catch { if (_stop) break; continue; }
            // Each connection gets its own thread, so a silent client only holds its own pairing.
            new Thread(() => Pair(c)) { IsBackground = true, Name = "pair" }.Start(); // slow connects can't stall the next
        }
    }

    private void Pair(TcpClient client)
    {
        try
        {
            var addr = (client.Client.RemoteEndPoint as IPEndPoint)?.Address;
            // All connections without a readable address share the "?" entry in the failure table.
            var from = addr?.ToString() ?? "?";
            string? camProof = null;
            if (addr == null || !IPAddress.IsLoopback(addr)) // local connections skip pairing
            {
                lock (_wrong)
                    if (_wrong.TryGetValue(from, out var w) && DateTime.UtcNow - w.Started < TimeSpan.FromMinutes(10) && w.Fails >= WrongCodesPer10Min) { client.Close(); return; }
                var stream = client.GetStream();
                // Bounds how long an unanswered challenge can hold this thread; it is reset to
                // infinite once paired.
                client.ReceiveTimeout = 15_000;
                var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)); // never the same twice
                Write(stream, Challenge, JsonSerializer.SerializeToUtf8Bytes(new
                {
                    nonce, name = Environment.MachineName,
                    version = typeof(Server).Assembly.GetName().Version?.ToString(3),
                }));
                var (type, body) = ReadMessage(stream, 4096);
                if (type != Auth) { client.Close(); return; }
                using var auth = JsonDocument.Parse(body);
                var proof = auth.RootElement.TryGetProperty("proof", out var p) ? p.GetString() ?? "" : "";
                var hisNonce = auth.RootElement.TryGetProperty("nonce", out var hn) ? hn.GetString() ?? "" : "";
                // They prove the code against the nonce they were sent.
                var correct = Proof(_code, "game", nonce);
                // The length check comes before any use of their nonce. FixedTimeEquals returns
                // false for differing lengths, so a short proof just fails.
                if (hisNonce.Length is < 16 or > 64 || !CryptographicOperations.FixedTimeEquals(
                        Encoding.ASCII.GetBytes(proof), Encoding.ASCII.GetBytes(correct)))
                {
                    lock (_wrong)
                    {
                        var now = DateTime.UtcNow;
                        // The window is fixed from the first failure, not sliding: fails at
                        // minutes 0 to 4 ban until minute 10.
                        _wrong[from] = _wrong.TryGetValue(from, out var w) && now - w.Started < TimeSpan.FromMinutes(10)
                            ? (w.Fails + 1, w.Started) : (1, now);
                    }
                    Write(stream, Note, Encoding.UTF8.GetBytes(
                        $"RangeRat Cam: that pairing code isn't right. It's shown in RangeRat Cam's window on {Environment.MachineName}."));
                    client.Close();
                    return;
                }
                // Our proof over their nonce lets the game check that we know the code too.
                camProof = Proof(_code, "cam", hisNonce); // ours comes with Hello, his nonce
                client.ReceiveTimeout = 0;
            }
            // Swapping under the send lock keeps Send off a half-replaced stream. Closing the old
            // client ends its ReadLoop, and that loop then sees it is no longer current.
            lock (_send)
            {
                try { _client?.Close(); } catch { } // one at a time - it's a single cable
                client.NoDelay = true; // interactive, not bulk - don't wait on Nagle
                client.SendBufferSize = 4 << 20;
                _client = client;
                _stream = client.GetStream();
                Peer = from;
            }
            // For loopback, camProof is still null here; the ! only silences the nullable warning.
            if (HelloMessage != null) Send(Hello, HelloMessage(camProof!));
            ReadLoop(client);
        }
        catch { try { client.Close(); } catch { } }
    }

    // One length-prefixed message: [len:4][type][payload]. Length counts type + payload.
    private static void Write(NetworkStream stream, byte type, byte[] payload)
    {
        // The length includes the type byte: a 10-byte payload is sent as 11.
        stream.Write(BitConverter.GetBytes(payload.Length + 1));
        stream.WriteByte(type);
        stream.Write(payload);
    }

    /// Don't trust the length word blind: it says how big a buffer to allocate.
    private static (byte Type, byte[] Payload) ReadMessage(NetworkStream stream, int max)
    {
        var head = new byte[4];
        stream.ReadExactly(head);
        var len = BitConverter.ToInt32(head);
        // A length of 1 means an empty payload. Zero, negative or oversized lengths are rejected
        // before anything is allocated.
        if (len < 1 || len > max) throw new IOException("bad message");
        var buf = new byte[len];
        stream.ReadExactly(buf);
        return (buf[0], buf.AsSpan(1).ToArray());
    }

    /// Anything meant for us is plain alphanumeric (plus '-' and '_'), at most 64 characters.
    public static bool PlainId(string? id) =>
        id is { Length: > 0 and <= 64 } && id.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');

    private void ReadLoop(TcpClient client)
    {
        try
        {
            var st = client.GetStream();
            while (!_stop)
            {
                var (type, body) = ReadMessage(st, 4096);
                // Malformed JSON throws here, which ends the loop and drops the peer.
                using var json = body.Length > 0 ? JsonDocument.Parse(body) : null;
                switch (type)
                {
                    case Shot: // { "id": ... }
                        var id = json != null && json.RootElement.TryGetProperty("id", out var i) && i.ValueKind == JsonValueKind.String ? i.GetString() : null;
                        if (PlainId(id)) ShotIn?.Invoke(id!);
                        break;
                    case Preview: // { "fps": N } - 0 stops.
                        // A missing or non-numeric fps reads as 0, which means stop, and a
                        // non-finite value is passed on as 0 too.
                        var f = json != null && json.RootElement.TryGetProperty("fps", out var fp) && fp.ValueKind == JsonValueKind.Number ? fp.GetDouble() : 0;
                        PreviewAsked?.Invoke(double.IsFinite(f) ? f : 0);
                        break;
                    case SwingStart:
                        SwingStarting?.Invoke();
                        break;
                }
            }
        }
        catch { }
        lock (_send)
            if (_client == client)
            {
                _client = null; _stream = null; Peer = null; PreviewAsked?.Invoke(0); // gone for good: nothing's reading my preview
            }
        try { client.Close(); } catch { }
    }

    public bool Connected { get { lock (_send) return _stream != null; } }

    private readonly object _send = new();

    /// Sends one message, optionally with a prefix ahead of the payload; a failed write drops the peer.
    public bool Send(byte type, byte[] payload, byte[]? prefix = null)
    {
        lock (_send)
        {
            if (_stream == null) return false;
            try
            {
                // The length covers the type, prefix and payload: an 8-byte prefix and 100-byte
                // payload give 109.
                var len = 1 + (prefix?.Length ?? 0) + payload.Length;
                _stream.Write(BitConverter.GetBytes(len));
                _stream.WriteByte(type);
                if (prefix != null) _stream.Write(prefix);
                _stream.Write(payload);
                return true;
            }
            catch
            {
                try { _client?.Close(); } catch { }
                // ReadLoop no longer finds its client current and so won't stop the preview itself.
                _client = null; _stream = null; Peer = null; PreviewAsked?.Invoke(0);
                return false;
            }
        }
    }

    /// <summary>
    /// _stop is set first so the loops exit when Stop and Close unblock their pending calls.
    /// </summary>
    public void Dispose() { _stop = true; try { _listener.Stop(); } catch { } try { _discovery.Close(); } catch { } lock (_send) try { _client?.Close(); } catch { } }
}
