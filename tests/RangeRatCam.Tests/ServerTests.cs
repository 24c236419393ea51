/*
 * Plays the game's side against a real cam process over TCP and UDP, using the game's own Read and
 * Write for messages. RunningCam is an xUnit class fixture: it starts one cam with fake cameras on
 * port 19240 before the first test and stops it after the last. Every test therefore shares that
 * process and its folder, including swings.log. Each test opens its own connection, and a newer
 * connection replaces the one before it.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using RangeRat.Cam;

namespace RangeRat.Tests;

using Game = RangeRat.Game.Program;

/// <summary>RangeRatCam --console --fake, running for the tests of one class.</summary>
public sealed class RunningCam : IDisposable
{
    public const int Port = 19240;
    /// <summary>
    /// Settings give only the port. The tests read swings.log back from this folder.
    /// </summary>
    public readonly CamFolder Folder = new($$"""{ "port": {{Port}} }""");

    public RunningCam()
    {
        Folder.Start("--console --fake");
        // Its Hello read, so the cam is done with this connection before a test's own comes.
        using var ready = CamFolder.Connect("127.0.0.1", Port);
        Game.Read(ready.GetStream());
    }

    public void Dispose() => Folder.Dispose();
}

/// <summary>The game's side of the protocol, played against the running cam on this PC.</summary>
public class ServerTests(RunningCam cam) : IClassFixture<RunningCam>
{
    private const int Port = RunningCam.Port;

    [Fact]
    public void Hello_then_a_plain_shot_brings_one_clip_per_camera()
    {
        // This first game must be pushed out by the connection opened next.
        using var first = CamFolder.Connect("127.0.0.1", Port);
        Assert.Equal(Server.Hello, Game.Read(first.GetStream()).Type);
        using var game = CamFolder.Connect("127.0.0.1", Port);
        var stream = game.GetStream();
        var (type, body) = Game.Read(stream);
        Assert.Equal(Server.Hello, type);
        using (var hello = JsonDocument.Parse(body))
        {
            Assert.Equal("RangeRat Cam", hello.RootElement.GetProperty("app").GetString());
            Assert.Equal(Environment.MachineName, hello.RootElement.GetProperty("pc").GetString());
            Assert.False(hello.RootElement.TryGetProperty("proof", out _));
            // With fake cameras there are two, numbered 0 and 1 in the clips below.
            Assert.Equal(["Test camera", "Stand-in camera 1"],
                hello.RootElement.GetProperty("cameras").EnumerateArray().Select(c => c.GetProperty("name").GetString()));
        }
        // The newer game replaced the first, whose connection the cam closed.
        Assert.ThrowsAny<IOException>(() => Game.Read(first.GetStream()));

        // Any clip carrying this id would fail the id check in the loop below.
        Game.Write(stream, Server.Shot, new { id = "bad id!" });
        Game.Write(stream, Server.SwingStart, null);
        Game.Write(stream, Server.Shot, new { id = "t1" });
        // Still making t1's clips: skipped.
        Game.Write(stream, Server.Shot, new { id = "t2" });
        // Other message types may arrive in between and are skipped. The loop ends once two t1
        // clips have come.
        var cameras = new List<int>();
        while (cameras.Count < 2)
        {
            (type, body) = Game.Read(stream);
            if (type != Server.ClipMessage) continue;
            Assert.Equal(Clip.Magic, body.Take(8));
            using var meta = JsonDocument.Parse(body.AsMemory(12, BitConverter.ToInt32(body, 8)));
            Assert.Equal("t1", meta.RootElement.GetProperty("id").GetString());
            cameras.Add(meta.RootElement.GetProperty("camera").GetInt32());
        }
        Assert.Equal([0, 1], cameras.OrderBy(c => c));
        string log = "";
        // The log line may land after the clips, so this polls up to 50 times, 100 ms apart (about
        // 5 seconds), until t1's line shows.
        for (int i = 0; i < 50 && !log.Contains("t1: "); i++, Thread.Sleep(100))
            log = File.Exists(cam.Folder.File("swings.log")) ? File.ReadAllText(cam.Folder.File("swings.log")) : "";
        Assert.Contains("t1: start ", log);
        Assert.Contains("t2: skipped", log);
    }

    [Fact]
    public void Live_view_frames_carry_the_camera_number_at_most_30_a_second_and_stop_on_fps_0()
    {
        using var game = CamFolder.Connect("127.0.0.1", Port);
        var stream = game.GetStream();
        Assert.Equal(Server.Hello, Game.Read(stream).Type);

        // 1000 is far above the cap, so the count below checks the 30-a-second limit.
        Game.Write(stream, Server.Preview, new { fps = 1000 });
        var frames = new List<byte[]>();
        for (var second = System.Diagnostics.Stopwatch.StartNew(); second.ElapsedMilliseconds < 1000;)
        {
            var (type, body) = Game.Read(stream);
            Assert.Equal(Server.LiveFrame, type);
            // Byte 0 is the camera number, and the JPEG follows it, starting with FF D8.
            Assert.Equal([0xFF, 0xD8], body.Skip(1).Take(2));
            frames.Add(body);
        }
        Assert.Equal([0, 1], frames.Select(f => (int)f[0]).Distinct().OrderBy(c => c));
        // Allowing up to 32 from camera 0 in one second gives timing slack over 30.
        Assert.InRange(frames.Count(f => f[0] == 0), 1, 32);

        Game.Write(stream, Server.Preview, new { fps = 0 });
        // The wait lets frames sent before fps 0 took effect arrive and be drained. Another second
        // with nothing available shows that the stream stopped.
        Thread.Sleep(500);
        while (game.Available > 0) Game.Read(stream);
        Thread.Sleep(1000);
        Assert.Equal(0, game.Available);
    }

    [Fact]
    public void Discovery_answers_with_the_port_and_the_pc()
    {
        using var udp = new UdpClient();
        // The timeout makes a missing reply fail the test instead of hanging it.
        udp.Client.ReceiveTimeout = 5000;
        var ask = Encoding.UTF8.GetBytes("RANGERAT-CAM?");
        // Discovery listens on UDP at the port after the TCP one.
        udp.Send(ask, ask.Length, "127.0.0.1", Port + 1);
        var from = new IPEndPoint(IPAddress.Any, 0);
        Assert.Equal($"RANGERAT-CAM {Port} {Environment.MachineName}", Encoding.UTF8.GetString(udp.Receive(ref from)));
    }

    [Fact]
    public void A_second_cam_on_the_same_port_says_it_may_be_already_running()
    {
        // The fixture's cam still holds this port, so a second cam can't open it and exits with
        // code 1.
        using var second = new CamFolder($$"""{ "port": {{Port}} }""");
        var (code, output) = second.Run("--console");
        Assert.Equal(1, code);
        Assert.Contains($"Couldn't open port {Port}", output);
        Assert.Contains("is RangeRat Cam already running?", output);
    }
}
