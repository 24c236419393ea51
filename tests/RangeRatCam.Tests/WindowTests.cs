/*
 * Runs the cam's Main inside the test process and checks its window by reading the Text of every
 * visible control. Open starts Main on an STA thread, waits for a visible form, runs a check, then
 * closes the form on its own thread and joins. WaitFor polls Texts until a string appears or 20
 * seconds pass. The one test starts the program twice, with RANGERAT_CAMERAS set to 0 and then to
 * 1.
 */
using System.Diagnostics;
using System.Windows.Forms;
using RangeRat.Cam;

namespace RangeRat.Tests;

using Game = RangeRat.Game.Program;

/// <summary>
/// RangeRatCam with no arguments, in this process under Xvfb, so that what its window shows can
/// be read off the window's controls.
/// </summary>
public class WindowTests
{
    /// <summary>
    /// This port differs from the server tests' 19240, so their cam doesn't clash with this one.
    /// </summary>
    private const int Port = 19260;

    [Fact]
    public void The_window_shows_what_the_program_puts_on_the_board()
    {
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "settings.json"),
            $$"""{ "port": {{Port}}, "cameras": [ { "width": 640, "height": 480, "fps": 30 } ] }""");
        Environment.SetEnvironmentVariable("RANGERAT_CAMERAS", "0");
        Open(window =>
        {
            WaitFor(window, "No cameras found");
            WaitFor(window, "Plug in a USB camera");
            WaitFor(window, "RangeRat Cam 1.0.0");
        });

        Environment.SetEnvironmentVariable("RANGERAT_CAMERAS", "1");
        Open(window =>
        {
            WaitFor(window, "1 camera recording");
            WaitFor(window, "RangeRat: waiting for the game");
            using var game = CamFolder.Connect("127.0.0.1", Port);
            Assert.Equal(Server.Hello, Game.Read(game.GetStream()).Type);
            WaitFor(window, "RangeRat: connected (127.0.0.1)");
            Game.Write(game.GetStream(), Server.Shot, new { id = "w1" });
            // Messages other than a clip are read and dropped until w1's clip comes.
            while (Game.Read(game.GetStream()).Type != Server.ClipMessage) { }
            WaitFor(window, "Last swing");
            // These labels must appear in this order, one per line, with no visible text between
            // them.
            Assert.Contains("Clips\nSize\nFrames a second\nStart to impact\nShot came\nImpact found", Texts(window));
        });
    }

    /// <summary>Runs the program's Main on a thread of its own until the check is done, then
    /// closes its window.</summary>
    private static void Open(Action<Form> check)
    {
        var main = new Thread(() => RangeRat.Cam.Program.Main([]));
        // The UI thread of Windows Forms needs a single-threaded apartment.
        main.SetApartmentState(ApartmentState.STA);
        main.Start();
        Form? window = null;
        // Polls every 100 ms for up to 20 seconds, because Main's window may not exist yet.
        for (var waited = Stopwatch.StartNew(); window == null && waited.Elapsed < TimeSpan.FromSeconds(20); Thread.Sleep(100))
            window = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible);
        Assert.NotNull(window);
        try { check(window); }
        finally
        {
            // Close must run on the window's thread, so it goes through Invoke. The join then
            // waits up to 10 seconds for Main to return.
            window.Invoke(new Action(window.Close));
            main.Join(10_000);
        }
    }

    private static void WaitFor(Form window, string text)
    {
        for (var waited = Stopwatch.StartNew(); waited.Elapsed < TimeSpan.FromSeconds(20); Thread.Sleep(200))
            if (Texts(window).Contains(text)) return;
        Assert.Fail($"The window never showed \"{text}\". It shows:\n{Texts(window)}");
    }

    /// <summary>Every text the window's controls show, one after another.</summary>
    private static string Texts(Form window)
    {
        static IEnumerable<string> Of(Control control) =>
            control.Controls.Cast<Control>().Where(c => c.Visible).SelectMany(c => new[] { c.Text }.Concat(Of(c)));
        // Controls are read on the UI thread through Invoke. Carriage returns are removed so that
        // expected texts can use \n alone.
        return (string)window.Invoke(new Func<string>(() => string.Join("\n", Of(window)).Replace("\r", "")));
    }
}
