/*
 * Records every chosen camera into a ring buffer, waits for RangeRat to connect and signal shots,
 * and answers each shot with one clip per camera cut around the moment of impact. Main either
 * opens a console and runs Core on its own thread (--console, --list, --test), or shows a status
 * window and runs Core on a background thread once the window appears. Core starts Media
 * Foundation, loads settings.json, enumerates and chooses cameras, then lists, tests or serves,
 * and shuts Media Foundation down after every camera it kept has been released. While serving,
 * server events write shared fields (the start timestamp, the busy flag, the preview rate and the
 * last result), which a pool thread, a preview thread and a 500 ms status loop read.
 */
using System.Diagnostics;
using System.Text.Json;
using Vortice.MediaFoundation;
using static Vortice.MediaFoundation.MediaFactory;

namespace RangeRat.Cam
{
    /// <summary>
    /// RangeRat Cam records the swing with the cameras settings.json picks (by name and
    /// resolution), finds impact inside the recording (its moment of most motion), and sends
    /// a little before it and a little after to RangeRat.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// settings.json, pairing-code.txt, swings.log, README.txt and the --test output all live
        /// in the executable's folder, not the working directory.
        /// </summary>
        private static readonly string Folder = AppContext.BaseDirectory;
        /// <summary>Seconds kept in each camera's ring buffer.</summary>
        private const double RingSeconds = 8;

        /// <summary>
        /// One entry of the "cameras" array; a key missing from the entry keeps the default shown
        /// here, and Width, Height and Fps are the target handed to Camera.Pick.
        /// </summary>
        private sealed class CameraSetting
        {
            /// <summary>Part of the camera's name to match. RangeRatCam --list shows the names.</summary>
            public string Device = "";
            /// <summary>
            /// Left empty, Choose uses the camera's own device name as its label.
            /// </summary>
            public string Label = "";
            public int Width = 1280, Height = 800;
            public double Fps = 120;
        }

        /// <summary>
        /// Used as it stands when settings.json is missing or unreadable; Load clamps Before, After
        /// and JpegQuality but takes Port as given.
        /// </summary>
        private sealed class Settings
        {
            public int Port = 9240;
            /// <summary>
            /// Seconds of clip on each side of impact; Load keeps Before within 0.5 to 4 and After
            /// within 0.2 to 3.
            /// </summary>
            public double Before = 2.0, After = 1.0;
            public int JpegQuality = 85;
            public List<CameraSetting> Cameras = [];
        }

        /// <summary>
        /// _console picks console output and Pause; _blocked and _inUse are set by Choose when a
        /// camera fails to start and are read by Core on the same thread only after Choose returns.
        /// </summary>
        private static bool _console, _blocked, _inUse;

        /// <summary>The reason for nothing coming out of the cameras, for Windows 10 and 11.</summary>
        private const string PrivacyHint =
            "Windows is blocking the camera. Open Windows Settings > Privacy (Privacy & " +
            "security on Windows 11) > Camera, turn on \"Camera access\" and \"Let desktop apps " +
            "access your camera\", then open RangeRat Cam again. Desktop apps like RangeRat Cam " +
            "aren't in that page's list of apps: the desktop apps switch covers them.";

        /// <summary>
        /// Written on first run; its comments and layout parse because Load skips comments and
        /// allows trailing commas.
        /// </summary>
        private const string DefaultSettings = """
            {
              // RangeRat Cam settings. RangeRatCam --list shows each camera's name and formats.
              "port": 9240,
              // Seconds of each swing before impact and after it.
              "before": 2.0,
              "after": 1.0,
              "jpegQuality": 85,
              // Empty: every camera, 1280x800 up to 120 fps. Otherwise, in order (the first finds impact):
              // { "device": "part of its name", "label": "Down the line", "width": 1280, "height": 800, "fps": 120 }
              "cameras": []
            }
            """;

        /// <summary>
        /// Gives the process a console window in the console modes; its result is ignored.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern bool AllocConsole();

        /// <summary>
        /// The Windows Forms status window runs on the main thread, which needs a single-threaded
        /// apartment.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            // Any one of these three flags selects console mode; --fake on its own still shows the
            // window.
            _console = args.Contains("--console") || args.Contains("--list") || args.Contains("--test");
            if (_console)
            {
                AllocConsole();
                Console.OutputEncoding = System.Text.Encoding.UTF8;
                // Here Core runs on the main thread with no window, and its result becomes the
                // exit code.
                return Core(args);
            }

            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetHighDpiMode(System.Windows.Forms.HighDpiMode.PerMonitorV2);
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);

            // A window shows whether each camera is capturing while RangeRat Cam waits in the
            // background for RangeRat to call.
            var readme = Path.Combine(Folder, "README.txt");
            var window = new Ui.StatusWindow("Swing cameras",
                Path.Combine(Folder, "settings.json"), File.Exists(readme) ? readme : null);
            Ui.StatusBoard.SetMain(Ui.Level.Working, "Starting the cameras...",
                "Choosing the ones named in settings.json and matching your swing speed.");
            Ui.StatusBoard.SetLink(Ui.Level.Waiting, "RangeRat: waiting for the game");
            // Because the thread is a background thread, closing the window ends the process even
            // though Run never returns; Core's result is discarded and Main returns 0.
            var worker = new Thread(() => Core(args)) { IsBackground = true, Name = "cameras" };
            // The cameras are opened only once the window is on screen.
            window.Shown += (_, _) => worker.Start();
            System.Windows.Forms.Application.Run(window);
            return 0;
        }

        private static void Say(string text)
        {
            // Every message goes to the window's log with a time of day, and is also printed in
            // console mode.
            Ui.StatusBoard.Log($"{DateTime.Now:HH:mm:ss}  {text}");
            if (_console) Console.WriteLine(text);
        }

        private static int Core(string[] args)
        {
            Say("RangeRat Cam " + typeof(Program).Assembly.GetName().Version?.ToString(3));
            // Media Foundation must be up before any camera is enumerated; CheckError throws here,
            // before the try, so MFShutdown is not reached on that failure.
            MFStartup(false).CheckError();
            try
            {
                var settings = Load();
                var all = Camera.All(settings.JpegQuality);
                // The fake camera goes first, so with no cameras named it becomes the one impact
                // is found in.
                if (args.Contains("--fake")) all.Insert(0, Camera.Fake(settings.JpegQuality));

                // --list returns before Choose, so nothing is started; List disposes each camera
                // itself.
                if (args.Contains("--list")) return List(all);

                var cameras = Choose(all, settings);
                if (cameras.Count == 0)
                {
                    // Order of precedence: blocked, then in use, then no camera at all, then named
                    // cameras absent; two cameras present but settings naming neither gives the
                    // last message.
                    string why = _blocked ? PrivacyHint
                        : _inUse ? "The camera is in use by another app (Teams, Zoom, the Camera app...). Close it, then open RangeRat Cam again."
                        : all.Count == 0 ? "No cameras found. Plug one in (or turn on the laptop's camera) and start RangeRat Cam again. If it's there, Windows may be hiding it: " + PrivacyHint
                        : "None of the cameras in settings.json are plugged in (RangeRatCam --list shows their names).";
                    Say(why);
                    Ui.StatusBoard.SetMain(Ui.Level.Problem, _blocked ? "Windows is blocking the camera" : _inUse ? "Camera in use" : "No cameras found", why);
                    Ui.StatusBoard.SetHint(_blocked
                        ? "Settings > Privacy > Camera > Let desktop apps access your camera: On."
                        : "Plug in a USB camera or use the laptop's own (a webcam works to start), then close RangeRat Cam and open it again.");
                    // Every enumerated camera is released before returning, so Media Foundation
                    // shuts down with none held.
                    foreach (var c in all) c.Dispose();
                    Pause();
                    return 1;
                }
                // Cameras that were found but not chosen are released now, so other apps can use
                // them; the chosen ones stay open until the process ends.
                foreach (var c in all.Except(cameras)) c.Dispose();

                if (args.Contains("--test")) return Test(cameras, settings);
                return Run(cameras, settings);
            }
            finally
            {
                // Runs after List, Test or a failed Run; a successful Run loops forever and never
                // reaches it.
                MFShutdown();
            }
        }

        /// <summary>
        /// Prints each camera's formats, largest resolution first and then highest rate, without
        /// repeats; a camera whose formats can't be read gets a message and the loop continues.
        /// </summary>
        private static int List(List<Camera> all)
        {
            if (all.Count == 0) Console.WriteLine("No cameras found.");
            foreach (var c in all)
            {
                Console.WriteLine("\n" + c.Name);
                try
                {
                    foreach (var m in c.Modes().Distinct().OrderByDescending(m => m.Width * m.Height).ThenByDescending(m => m.Fps))
                        Console.WriteLine($"  {m}");
                }
                catch (Exception e) { Console.WriteLine("  (couldn't read its formats: " + e.Message + ")"); }
                c.Dispose();
            }
            return 0;
        }

        /// <summary>Each camera settings.json names, in order: the first one started is the one
        /// impact is found in. With none named, every camera that turns up.</summary>
        private static List<Camera> Choose(List<Camera> all, Settings settings)
        {
            var chosen = new List<Camera>();
            // With no cameras named, one setting per found camera is made, each asking for the
            // defaults of 1280x800 at 120 fps and labelled with its device name.
            var wanted = settings.Cameras.Count > 0 ? settings.Cameras
                : all.Select(c => new CameraSetting { Label = c.Name }).ToList();
            var remaining = all.ToList();
            foreach (var w in wanted)
            {
                // Unnamed, cameras are taken in enumeration order; named, the first remaining
                // camera whose name contains Device (ignoring case) is taken, and an empty Device
                // takes any. Two entries both naming "USB Cam" with "USB Cam A" and "USB Cam B"
                // plugged in get A then B, since each match is removed.
                var c = settings.Cameras.Count == 0 ? remaining.FirstOrDefault()
                    : remaining.FirstOrDefault(c => w.Device.Length == 0 || c.Name.Contains(w.Device, StringComparison.OrdinalIgnoreCase));
                // A setting that matches nothing is skipped, and the message names its Device, or
                // its Label when Device is empty.
                if (c == null) { Say("Not plugged in: " + (w.Device.Length > 0 ? w.Device : w.Label)); continue; }
                remaining.Remove(c);
                try
                {
                    // The mode is chosen from what the camera offers against the requested size
                    // and rate, and the ring buffer holds RingSeconds of it.
                    var mode = Camera.Pick(c.Modes(), w.Width, w.Height, w.Fps);
                    c.Label = w.Label.Length > 0 ? w.Label : c.Name;
                    c.Start(mode, RingSeconds);
                    Say($"{c.Label}: {c.Name}, {mode}");
                    chosen.Add(c);
                }
                catch (Exception e)
                {
                    // The failure is classed by HRESULT or by its message text; the flags stay set
                    // even if a later camera starts, but Core reads them only when none did.
                    if (e.HResult == unchecked((int)0x80070005) || e.Message.Contains("denied", StringComparison.OrdinalIgnoreCase))
                        _blocked = true;
                    else if (e.HResult == unchecked((int)0xC00D3704) || e.Message.Contains("in use", StringComparison.OrdinalIgnoreCase))
                        _inUse = true;
                    Say(c.Name + " wouldn't start: " + e.Message);
                    // A camera that fails is disposed and left out, so chosen keeps the settings
                    // order of those that did start and chosen[0] is the impact camera.
                    c.Dispose();
                }
            }
            return chosen;
        }

        /// <summary>The six-character code RangeRat on another computer needs to connect,
        /// kept in pairing-code.txt.</summary>
        private static string PairingCode()
        {
            var path = Path.Combine(Folder, "pairing-code.txt");
            try
            {
                if (File.Exists(path))
                {
                    var existing = File.ReadAllText(path).Trim().ToUpperInvariant();
                    // A stored code of six or more characters after trimming and upper-casing is
                    // reused, so the code stays the same between runs; a shorter or unreadable
                    // file gets a new one.
                    if (existing.Length >= 6) return existing;
                }
            }
            catch { }
            // Six picks from these 31 symbols give 31^6, about 887 million codes.
            const string alphabet = "ABCDEFGHJKMNPQRSTUVWXYZ23456789"; // no 0/O, 1/I/L
            // Each character is drawn with the cryptographic random number generator, uniformly
            // over the alphabet.
            var code = new string(Enumerable.Range(0, 6).Select(_ => alphabet[System.Security.Cryptography.RandomNumberGenerator.GetInt32(alphabet.Length)]).ToArray());
            // If the file can't be written, the new code still serves this run, but the next run
            // makes another.
            try { File.WriteAllText(path, code); } catch { }
            return code;
        }

        private static int Run(List<Camera> cameras, Settings settings)
        {
            var pairingCode = PairingCode();
            // The server calls HelloMessage with the proof it has (or null), and the hello lists
            // the chosen cameras.
            using var server = new Server(settings.Port, pairingCode) { HelloMessage = proof => HelloJson(cameras, proof) };
            double previewFps = 0;
            // The rate RangeRat asks for is clamped to 0 to 30; 0 turns live view off.
            server.PreviewAsked += fps => previewFps = Math.Clamp(fps, 0, 30);
            string last = "";
            long started = 0;
            // The start signal's timestamp is stored here; Swing takes it with an exchange to 0,
            // so each start signal serves at most one shot.
            server.SwingStarting += () => Interlocked.Exchange(ref started, Stopwatch.GetTimestamp());
            // One clip pass at a time: a shot that arrives while the last one's clips are still
            // being made is skipped.
            int busy = 0;
            server.ShotIn += id =>
            {
                // CompareExchange moves busy from 0 to 1 only when it is free; otherwise the shot
                // is logged and dropped, and the finally below resets busy even when Swing throws.
                if (Interlocked.CompareExchange(ref busy, 1, 0) != 0) { Log(id + ": skipped (still making the last swing's clips)"); return; }
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    // last is written on the pool thread and read by the status loop below.
                    try { last = Swing(id, cameras, settings, server, Interlocked.Exchange(ref started, 0)); }
                    catch (Exception e) { last = "swing " + id + " failed: " + e.Message; }
                    finally { Volatile.Write(ref busy, 0); }
                });
            };
            // Start failing is taken to mean the port is held, most likely by another copy.
            try { server.Start(); }
            catch (Exception e)
            {
                Say($"Couldn't open port {settings.Port}: {e.Message} (is RangeRat Cam already running?)");
                Ui.StatusBoard.SetMain(Ui.Level.Problem, "Already running?", $"Port {settings.Port} is in use: another copy of RangeRat Cam may be open. Close this one.");
                // Released before Core shuts Media Foundation down, so the other copy can have them.
                foreach (var c in cameras) c.Dispose();
                Pause();
                return 1;
            }
            Say($"Waiting for RangeRat on port {settings.Port}. Close this window to stop.");
            Say("Pairing code for RangeRat on another PC: " + pairingCode + " (Settings > Connections > Swing cameras). A game on this PC doesn't need it.");
            // The preview thread re-reads previewFps each pass, idles in 100 ms steps while it is
            // 0 or nothing is connected, and sends each camera's latest frame tagged with its
            // index as one byte; at 30 fps it sleeps 33 ms between rounds, at 0.5 fps 2000 ms.
            new Thread(() =>
            {
                while (true)
                {
                    double fps = previewFps;
                    if (fps <= 0 || !server.Connected) { Thread.Sleep(100); continue; }
                    for (int id = 0; id < cameras.Count; id++)
                        if (cameras[id].Latest() is { } frame) server.Send((byte)Msg.LiveFrame, frame.Jpeg, [(byte)id]);
                    Thread.Sleep((int)(1000 / fps));
                }
            }) { IsBackground = true, Name = "preview" }.Start();
            // The status loop refreshes every 500 ms and never returns; the process ends when the
            // window or console closes.
            while (true)
            {
                var line = new System.Text.StringBuilder();
                line.Append(server.Connected ? "RangeRat at " + server.Peer : "waiting for RangeRat");
                foreach (var cam in cameras)
                    line.Append($" | {cam.Label} {cam.MeasuredFps:0} fps{(cam.Error != null ? " (" + cam.Error + ")" : "")}");
                if (previewFps > 0) line.Append(" | live view");
                if (last.Length > 0) line.Append(" | " + last);
                var text = line.ToString();
                if (_console)
                {
                    // The line is rewritten in place with a carriage return and cut or padded to
                    // one less than the console width (at least 20), so it never wraps and leaves
                    // no old text behind.
                    int width = Math.Max(20, SafeWidth() - 1);
                    Console.Write("\r" + (text.Length > width ? text[..width] : text.PadRight(width)));
                }
                var dead = cameras.Where(c => c.Error != null).ToList();
                var rates = string.Join("  ·  ", cameras.Select(c => $"{c.Label}: {c.MeasuredFps:0} fps"));
                // Only the first camera with an error is named in the window.
                if (dead.Count > 0)
                    Ui.StatusBoard.SetMain(Ui.Level.Problem, $"{dead[0].Label} stopped", $"{dead[0].Error}. Check its cable, then reopen RangeRat Cam.");
                else
                    Ui.StatusBoard.SetMain(Ui.Level.Good, $"{cameras.Count} camera{(cameras.Count == 1 ? "" : "s")} recording",
                        rates + (previewFps > 0 ? "  ·  live view on" : ""));
                Ui.StatusBoard.SetLink(server.Connected ? Ui.Level.Good : Ui.Level.Waiting,
                    server.Connected ? "RangeRat: connected (" + server.Peer + ")"
                        : "RangeRat: waiting for the game (it finds this by itself). Game on another PC? Pairing code: " + pairingCode);
                Thread.Sleep(500);
            }
        }

        private static int SafeWidth()
        {
            // WindowWidth throws when there is no real console, and 120 is used then.
            try { return Console.WindowWidth; } catch { return 120; }
        }

        private static void Log(string line)
        {
            // Each shot gets a line with a millisecond time in swings.log; a failed write is
            // ignored.
            try { File.AppendAllText(Path.Combine(Folder, "swings.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {line}{Environment.NewLine}"); }
            catch { }
        }

        /// <summary>The incoming clip: from just before the shot to just after, each camera on
        /// its own frames and its own measured rate.</summary>
        private static string Swing(string id, List<Camera> cameras, Settings settings, Server server, long started)
        {
            // All times here are Stopwatch timestamps; tps is ticks per second.
            long now = Stopwatch.GetTimestamp();
            long tps = Stopwatch.Frequency;
            // A start signal counts only if it came within the last 6 seconds; without one, the
            // last 2.5 seconds are searched.
            bool hasStart = started > 0 && now - started < 6 * tps;
            long from = hasStart ? started : now - (long)(2.5 * tps);
            // Impact is the moment of most motion in the first camera's recording.
            long? found = Clip.MostMotion(cameras[0].Between(from, now));
            // When no motion is found, impact is taken as half a second before the shot message
            // arrived.
            long impact = found ?? now - tps / 2;
            long start = impact - (long)(settings.Before * tps);
            if (hasStart)
                start = Math.Max(Math.Min(start, started - (long)(0.3 * tps)), impact - 4 * tps);
            // The wait after this line blocks the pool thread until 50 ms past end, so frames up
            // to end are in every ring buffer before they are read.
            long end = impact + (long)(settings.After * tps);
            while (Stopwatch.GetTimestamp() < end + tps / 20) Thread.Sleep(10);
            int sent = 0;
            long bytes = 0;
            for (int camera = 0; camera < cameras.Count; camera++)
            {
                var frames = cameras[camera].Between(start, end);
                // A camera with fewer than two frames in the range sends nothing and is not
                // counted.
                if (frames.Count < 2) continue;
                // The start signal's timestamp goes into the clip only when it counted.
                var clip = Clip.Write(id, camera, cameras[camera].Label, cameras[camera].Mode, frames, impact, hasStart ? started : null);
                // A failed send stops the remaining cameras, and the returned text becomes the
                // status line's last result.
                if (!server.Send((byte)Msg.Clip, clip)) return "swing " + id + ": RangeRat went away";
                sent++;
                bytes += clip.Length;
            }
            string detail = (hasStart ? $"start {(impact - started) * 1000.0 / tps:0} ms before impact, " : "no start signal, ")
                + (found.HasValue ? $"shot {(now - impact) * 1000.0 / tps:0} ms after" : "impact not found");
            Log($"{id}: {detail}, {sent} clip(s)");
            // Frames a second shows the highest measured rate among the cameras.
            Ui.StatusBoard.SetNumbers($"Last swing · {DateTime.Now:h:mm:ss tt}", [
                ("Clips", $"{sent}"),
                ("Size", $"{bytes / 1e6:0.0} MB"),
                ("Frames a second", $"{cameras.Max(c => c.MeasuredFps):0}"),
                ("Start to impact", hasStart ? $"{(impact - started) * 1000.0 / tps:0} ms" : "—"),
                ("Shot came", found.HasValue ? $"{(now - impact) * 1000.0 / tps:0} ms after" : "—"),
                ("Impact found", found.HasValue ? "yes" : "guessed"),
            ]);
            return $"swing {DateTime.Now:HH:mm:ss}: {sent} clip(s), {bytes / 1e6:0.0} MB ({detail})";
        }

        /// <summary>--test: four seconds of every camera saved as .rrclip, plus a still from
        /// the middle of each.</summary>
        private static int Test(List<Camera> cameras, Settings settings)
        {
            // After 4 seconds, the last 3 seconds of the first camera are searched; with nothing
            // found, impact is set 2 s before the end, the middle of the 4 s saved.
            Console.WriteLine("Recording 4 seconds: swing (or wave) now...");
            Thread.Sleep(4000);
            long now = Stopwatch.GetTimestamp();
            long tps = Stopwatch.Frequency;
            long? found = Clip.MostMotion(cameras[0].Between(now - 3 * tps, now));
            long impact = found ?? now - 2 * tps;
            Console.WriteLine(found.HasValue
                ? $"Impact (most motion) {(now - impact) * 1000.0 / tps:0} ms before the end."
                : "Nothing moved: impact set to the middle of the recording.");
            string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            for (int id = 0; id < cameras.Count; id++)
            {
                // Each camera's last 4 seconds are written as a clip even when it has few frames.
                var frames = cameras[id].Between(now - 4 * tps, now);
                string path = Path.Combine(Folder, $"test-{stamp}-{id}.rrclip");
                File.WriteAllBytes(path, Clip.Write(stamp, id, cameras[id].Label, cameras[id].Mode, frames, impact, null));
                // Rate is intervals over elapsed time: 481 frames spanning exactly 4 s give 480 /
                // 4 = 120.0 fps.
                double fps = frames.Count > 1 ? (frames.Count - 1) * (double)tps / (frames[frames.Count - 1].Ticks - frames[0].Ticks) : 0;
                Console.WriteLine($"{cameras[id].Label}: {frames.Count} frames ({fps:0.0} fps) -> {path}");
                if (frames.Count > 0)
                    File.WriteAllBytes(Path.ChangeExtension(path, ".jpg"), frames[frames.Count / 2].Jpeg);
            }
            // Test releases the cameras before Core shuts Media Foundation down.
            foreach (var c in cameras) c.Dispose();
            return 0;
        }

        /// <summary>The hello: app, version, the computer's name, the proof when there is one,
        /// and each camera's number, name, size and frame rate.</summary>
        private static byte[] HelloJson(List<Camera> cameras, string? proof)
        {
            using var ms = new MemoryStream();
            // Leaving this block disposes the writer, which flushes it, so ms holds the whole JSON
            // before ToArray.
            using (var w = new Utf8JsonWriter(ms))
            {
                w.WriteStartObject();
                w.WriteString("app", "RangeRat Cam");
                w.WriteString("version", typeof(Program).Assembly.GetName().Version?.ToString(3));
                w.WriteString("pc", Environment.MachineName);
                // The proof field appears only when the server supplies one.
                if (proof != null) w.WriteString("proof", proof);
                w.WriteStartArray("cameras");
                for (int id = 0; id < cameras.Count; id++)
                {
                    w.WriteStartObject();
                    // The camera number is its index in the chosen list, the same index used to
                    // tag preview frames and passed to Clip.Write.
                    w.WriteNumber("camera", id);
                    w.WriteString("name", cameras[id].Label);
                    w.WriteNumber("width", cameras[id].Mode.Width);
                    w.WriteNumber("height", cameras[id].Mode.Height);
                    // The rate is rounded to two decimals.
                    w.WriteNumber("fps", Math.Round(cameras[id].Mode.Fps, 2));
                    w.WriteEndObject();
                }
                w.WriteEndArray();
                w.WriteEndObject();
            }
            return ms.ToArray();
        }

        private static Settings Load()
        {
            var path = Path.Combine(Folder, "settings.json");
            var s = new Settings();
            // A missing file is created from the template and the defaults are used as they stand,
            // also when the folder can't be written.
            if (!File.Exists(path))
            {
                try
                {
                    File.WriteAllText(path, DefaultSettings);
                    Say("Wrote " + path + " (every camera, 1280x800 up to 120 fps).");
                }
                catch (Exception e) { Say("settings.json couldn't be written (" + e.Message + "): using the defaults."); }
                // With no file, the untouched defaults are returned whether or not the template
                // could be written.
                return s;
            }
            try
            {
                // Comments are skipped and trailing commas allowed, as the template uses both.
                using var doc = JsonDocument.Parse(File.ReadAllText(path),
                    new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
                var r = doc.RootElement;
                // The port is taken unchecked; a value of the wrong type throws, and then every
                // setting falls back to the defaults.
                if (r.TryGetProperty("port", out var p)) s.Port = p.GetInt32();
                if (r.TryGetProperty("before", out var b)) s.Before = Math.Clamp(b.GetDouble(), 0.5, 4);
                if (r.TryGetProperty("after", out var a)) s.After = Math.Clamp(a.GetDouble(), 0.2, 3);
                if (r.TryGetProperty("jpegQuality", out var q)) s.JpegQuality = Math.Clamp(q.GetInt32(), 40, 100);
                // "cameras" must be an array, since EnumerateArray throws otherwise, which also
                // resets everything.
                if (r.TryGetProperty("cameras", out var cs))
                    foreach (var c in cs.EnumerateArray())
                    {
                        var cam = new CameraSetting();
                        if (c.TryGetProperty("device", out var d)) cam.Device = d.GetString() ?? "";
                        if (c.TryGetProperty("label", out var l)) cam.Label = l.GetString() ?? "";
                        // Width, height and fps are not clamped here and go to Camera.Pick as
                        // written.
                        if (c.TryGetProperty("width", out var w)) cam.Width = w.GetInt32();
                        if (c.TryGetProperty("height", out var h)) cam.Height = h.GetInt32();
                        if (c.TryGetProperty("fps", out var f)) cam.Fps = f.GetDouble();
                        s.Cameras.Add(cam);
                    }
            }
            // What was read before the fault is dropped, so the defaults are used as the message says.
            catch (Exception e) { Say("settings.json couldn't be read (" + e.Message + "): using the defaults."); s = new Settings(); }
            return s;
        }

        private static void Pause()
        {
            // Waits only with an interactive console; in window mode it returns at once and the
            // window keeps showing the problem.
            if (!_console || Console.IsInputRedirected) return;
            Console.WriteLine("Press a key to close.");
            try { Console.ReadKey(true); } catch { }
        }
    }
}
