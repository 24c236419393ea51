namespace RangeRat.Ui;

/// <summary>
/// What the status window shows, set from any thread. The window reads it on its own thread
/// whenever Version moves on; with no window (the console modes) nothing reads it.
/// </summary>
public static class StatusBoard
{
    internal static readonly object Gate = new();
    internal static int Version;
    internal static (Level Level, string Title, string Detail) Main = (Level.Waiting, "", "");
    internal static (Level Level, string Text) Link = (Level.Waiting, "");
    internal static string Hint = "";
    internal static (string Title, (string Label, string Value)[] Pairs) Numbers = ("", []);
    internal static readonly List<string> Lines = [];

    public static void SetMain(Level level, string title, string detail) => Change(() => Main = (level, title, detail));

    public static void SetLink(Level level, string text) => Change(() => Link = (level, text));

    public static void SetHint(string text) => Change(() => Hint = text);

    public static void SetNumbers(string title, (string Label, string Value)[] pairs) => Change(() => Numbers = (title, pairs));

    public static void Log(string line) => Change(() => Lines.Add(line));

    private static void Change(Action set)
    {
        lock (Gate)
        {
            set();
            Version++;
        }
    }
}
