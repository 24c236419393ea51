using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using RangeRat.Cam;

namespace RangeRat.Tests;

using Game = RangeRat.Game.Program;

/// <summary>
/// A game on another PC: the cam runs in a network namespace of the test's own, joined to this
/// one by a veth pair, so the test's connections come from another address than loopback.
/// </summary>
public class PairingTests
{
    private const string Namespace = "rrcamtest", CamAddress = "10.240.1.2";
    private const int Port = 19250;

    [Fact]
    public void A_game_on_another_pc_pairs_by_the_code_and_five_wrong_codes_bar_its_address()
    {
        Ip($"netns del {Namespace}", check: false);
        Ip($"netns add {Namespace}");
        try
        {
            Ip($"link add rrct0 type veth peer name rrct1 netns {Namespace}");
            Ip("addr add 10.240.1.1/30 dev rrct0");
            Ip("link set rrct0 up");
            Ip($"-n {Namespace} addr add {CamAddress}/30 dev rrct1");
            Ip($"-n {Namespace} link set rrct1 up");
            Ip($"-n {Namespace} link set lo up");
            using var cam = new CamFolder($$"""{ "port": {{Port}} }""");
            // A code kept from an earlier start is the one asked for.
            File.WriteAllText(cam.File("pairing-code.txt"), "ABC234");
            cam.Start("--console --fake", netns: Namespace);

            using (var game = CamFolder.Connect(CamAddress, Port))
            {
                var nonce = Pair(game, " abc234");
                var (type, body) = Game.Read(game.GetStream());
                Assert.Equal(Server.Hello, type);
                using var hello = JsonDocument.Parse(body);
                Assert.Equal(Server.Proof("ABC234", "cam", nonce), hello.RootElement.GetProperty("proof").GetString());
            }
            for (int i = 0; i < 5; i++)
            {
                using var game = CamFolder.Connect(CamAddress, Port);
                Pair(game, "XYZ789");
                var (type, body) = Game.Read(game.GetStream());
                Assert.Equal(Server.Note, type);
                Assert.Contains("that pairing code isn't right", Encoding.UTF8.GetString(body));
                Assert.ThrowsAny<IOException>(() => Game.Read(game.GetStream()));
            }
            // Barred: closed before any challenge, right code or not.
            using var barred = CamFolder.Connect(CamAddress, Port);
            Assert.ThrowsAny<IOException>(() => Game.Read(barred.GetStream()));
        }
        finally { Ip($"netns del {Namespace}", check: false); }
    }

    /// <summary>Answers the cam's challenge with a proof of the code; gives the game's own nonce.</summary>
    private static string Pair(TcpClient game, string code)
    {
        var (type, body) = Game.Read(game.GetStream());
        Assert.Equal(Server.Challenge, type);
        using var challenge = JsonDocument.Parse(body);
        var nonce = Guid.NewGuid().ToString("N");
        Game.Write(game.GetStream(), Server.Auth, new { proof = Server.Proof(code, "game", challenge.RootElement.GetProperty("nonce").GetString()!), nonce });
        return nonce;
    }

    private static void Ip(string args, bool check = true)
    {
        using var ip = Process.Start(new ProcessStartInfo("ip", args) { UseShellExecute = false, RedirectStandardError = true })!;
        var error = ip.StandardError.ReadToEnd();
        ip.WaitForExit();
        if (check) Assert.True(ip.ExitCode == 0, $"ip {args}: {error}");
    }
}
