using System.Diagnostics;
using System.Net.Sockets;

namespace RangeRat.Tests;

/// <summary>
/// A copy of the built cam in a folder of its own, so that its settings.json, pairing code and
/// swings.log are the test's, started under Mono as users start it.
/// </summary>
public sealed class CamFolder : IDisposable
{
    public readonly string Path = Directory.CreateDirectory(
        System.IO.Path.Combine(System.IO.Path.GetTempPath(), "rrcam-" + Guid.NewGuid().ToString("N"))).FullName;
    private readonly List<Process> _started = [];

    public CamFolder(string? settings = null)
    {
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "*.dll").Concat(Directory.GetFiles(AppContext.BaseDirectory, "RangeRatCam.exe*")))
            System.IO.File.Copy(file, File(System.IO.Path.GetFileName(file)));
        if (settings != null) System.IO.File.WriteAllText(File("settings.json"), settings);
    }

    public string File(string name) => System.IO.Path.Combine(Path, name);

    /// <summary>Starts the cam, in a network namespace when one is named, as another user (who
    /// can't write the folder) when one is given; the test's own stand-in cameras are as many as
    /// given.</summary>
    public Process Start(string args, int cameras = 1, string? netns = null, int? user = null)
    {
        var (program, arguments) = ("mono", $"\"{File("RangeRatCam.exe")}\" {args}");
        if (user != null) (program, arguments) = ("setpriv", $"--reuid={user} --regid={user} --clear-groups {program} {arguments}");
        if (netns != null) (program, arguments) = ("ip", $"netns exec {netns} {program} {arguments}");
        var info = new ProcessStartInfo(program, arguments)
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardInput = true, WorkingDirectory = Path,
        };
        info.EnvironmentVariables["RANGERAT_CAMERAS"] = cameras.ToString();
        var process = Process.Start(info)!;
        _started.Add(process);
        return process;
    }

    /// <summary>Runs the cam to its end and gives its exit code and what it printed.</summary>
    public (int Code, string Output) Run(string args, int cameras = 1, int? user = null)
    {
        var process = Start(args, cameras, user: user);
        var output = process.StandardOutput.ReadToEndAsync();
        Assert.True(process.WaitForExit(60_000), "the cam did not finish");
        return (process.ExitCode, output.Result.Replace("\r", ""));
    }

    /// <summary>Connects to the cam once its port is open.</summary>
    public static TcpClient Connect(string host, int port)
    {
        for (var tried = Stopwatch.StartNew(); ; Thread.Sleep(200))
        {
            try { return new TcpClient(host, port) { ReceiveTimeout = 10_000 }; }
            catch (SocketException) when (tried.Elapsed < TimeSpan.FromSeconds(30)) { }
        }
    }

    public void Dispose()
    {
        foreach (var process in _started)
            try { if (!process.HasExited) process.Kill(); process.WaitForExit(5000); } catch { }
        try { Directory.Delete(Path, true); } catch { }
    }
}
