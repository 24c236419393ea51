// Stand-in for RangeRat, the golf game, which is not part of this project: a small console
// program that plays the game's part of the cam's protocol and no more. It finds the cam by
// asking on UDP port+1 of the host it is given (never a broadcast), pairs with the code when the
// cam asks for it, prints the Hello, saves a live frame from each camera, then sends a swing and
// saves each clip as <id>-<camera>.rrclip in the current folder.
//
//   RangeRat [host [port]] [--code CODE] [--id ID]     (host 127.0.0.1 and port 9240 by default)
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RangeRat.Game;

public static class Program
{
    private const byte Hello = 1, Shot = 2, Clip = 3, Preview = 4, LiveFrame = 5, Note = 6, SwingStart = 7, Challenge = 8, Auth = 9;

    public static int Main(string[] args)
    {
        string? Option(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        var plain = args.Where((a, i) => !a.StartsWith("--") && (i == 0 || !args[i - 1].StartsWith("--"))).ToList();
        string host = plain.Count > 0 ? plain[0] : "127.0.0.1";
        string? code = Option("--code");
        string id = Option("--id") ?? "shot" + DateTime.Now.ToString("HHmmss");
        try
        {
            int port = Discover(host, plain.Count > 1 ? int.Parse(plain[1]) : 9240);
            using var client = new TcpClient(host, port) { ReceiveTimeout = 15_000 };
            var stream = client.GetStream();
            var (type, body) = Read(stream);
            string? nonce = null;
            if (type == Challenge)
            {
                if (code == null) { Console.WriteLine("The cam asks for its pairing code: run again with --code CODE."); return 1; }
                using var challenge = JsonDocument.Parse(body);
                nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
                Write(stream, Auth, new { proof = Proof(code, "game", challenge.RootElement.GetProperty("nonce").GetString()!), nonce });
                (type, body) = Read(stream);
            }
            if (type == Note) { Console.WriteLine("Note: " + Encoding.UTF8.GetString(body)); return 1; }
            if (type != Hello) { Console.WriteLine($"Expected Hello, got message type {type}."); return 1; }
            Console.WriteLine("Hello: " + Encoding.UTF8.GetString(body));
            using var hello = JsonDocument.Parse(body);
            if (nonce != null)
            {
                // The cam proves over our nonce that it knows the code too.
                bool proven = hello.RootElement.TryGetProperty("proof", out var p) && p.GetString() == Proof(code!, "cam", nonce);
                Console.WriteLine(proven ? "Paired: the cam knows the code." : "The cam's proof is wrong: not the cam this code belongs to.");
                if (!proven) return 1;
            }
            int cameras = hello.RootElement.GetProperty("cameras").GetArrayLength();

            Write(stream, Preview, new { fps = 10 });
            var seen = new HashSet<int>();
            while (seen.Count < cameras)
            {
                (type, body) = Read(stream);
                if (type != LiveFrame || !seen.Add(body[0])) continue;
                File.WriteAllBytes($"live-{body[0]}.jpg", body.AsSpan(1).ToArray());
                Console.WriteLine($"Live view: saved live-{body[0]}.jpg ({body.Length - 1} bytes)");
            }
            Write(stream, Preview, new { fps = 0 });

            Write(stream, SwingStart, null);
            Thread.Sleep(1000);
            Write(stream, Shot, new { id });
            for (int clips = 0; clips < cameras;)
            {
                (type, body) = Read(stream);
                if (type == Note) Console.WriteLine("Note: " + Encoding.UTF8.GetString(body));
                if (type != Clip) continue;
                // Magic, then the meta's length and the meta JSON, then the frames.
                var meta = Encoding.UTF8.GetString(body, 12, BitConverter.ToInt32(body, 8));
                using var json = JsonDocument.Parse(meta);
                var path = $"{id}-{json.RootElement.GetProperty("camera").GetInt32()}.rrclip";
                File.WriteAllBytes(path, body);
                Console.WriteLine($"Clip: saved {path} ({body.Length} bytes): {meta}");
                clips++;
            }
            return 0;
        }
        catch (Exception e) when (e is IOException or SocketException)
        {
            Console.WriteLine("Lost the cam: " + e.Message);
            return 1;
        }
    }

    /// Asks the cam on host for its port; with no answer in two seconds, the given port is tried.
    private static int Discover(string host, int port)
    {
        using var udp = new UdpClient();
        udp.Client.ReceiveTimeout = 2000;
        var ask = Encoding.UTF8.GetBytes("RANGERAT-CAM?");
        udp.Send(ask, ask.Length, host, port + 1);
        try
        {
            var from = new IPEndPoint(IPAddress.Any, 0);
            var answer = Encoding.UTF8.GetString(udp.Receive(ref from)).Split([' '], 3);
            Console.WriteLine($"Found the cam on {answer[2]}, port {answer[1]}.");
            return int.Parse(answer[1]);
        }
        catch (SocketException)
        {
            Console.WriteLine($"No answer to discovery: trying port {port}.");
            return port;
        }
    }

    private static string Proof(string code, string side, string nonce)
    {
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(code.Trim().ToUpperInvariant()));
        return Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(side + "|" + nonce))).ToLowerInvariant();
    }

    /// [length:4][type][payload], the length counting the type byte.
    public static void Write(NetworkStream stream, byte type, object? json)
    {
        var payload = json == null ? [] : JsonSerializer.SerializeToUtf8Bytes(json);
        stream.Write(BitConverter.GetBytes(payload.Length + 1));
        stream.WriteByte(type);
        stream.Write(payload);
    }

    public static (byte Type, byte[] Body) Read(NetworkStream stream)
    {
        var head = new byte[4];
        stream.ReadExactly(head);
        var message = new byte[BitConverter.ToInt32(head)];
        stream.ReadExactly(message);
        return (message[0], message.AsSpan(1).ToArray());
    }
}
