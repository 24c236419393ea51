/*
 * Shows the shared StatusBoard in a form without any other thread touching a control. A 200 ms
 * WinForms timer runs ShowBoard on the window's thread. ShowBoard takes StatusBoard.Gate and
 * compares the board's Version with the last one drawn. Only when the version has moved on does it
 * copy the main line, link, hint and numbers into labels and append the new log lines. Two buttons
 * open the settings file and, when given, the help file through the shell, and any failure goes
 * back to the board's log.
 */
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace RangeRat.Ui;

/// <summary>
/// The main window: the status board as it stands, read on the window's own thread by a timer,
/// so the cameras' and the server's threads never touch a control.
/// </summary>
public sealed class StatusWindow : Form
{
    private readonly Panel _bar = new() { Dock = DockStyle.Fill };
    private readonly Label _mainTitle = NewLabel(12, FontStyle.Bold);
    private readonly Label _mainDetail = NewLabel(9, FontStyle.Regular);
    private readonly Label _link = NewLabel(9, FontStyle.Bold);
    private readonly Label _hint = NewLabel(9, FontStyle.Regular);
    private readonly Label _numbersTitle = NewLabel(9, FontStyle.Bold);
    private readonly Label _numberLabels = NewLabel(9, FontStyle.Regular);
    private readonly Label _numberValues = NewLabel(9, FontStyle.Bold);
    private readonly TextBox _log = new()
    {
        Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill,
        Font = new Font(FontFamily.GenericMonospace, 8.5f),
    };
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 200 };
    /// <summary>
    /// _version starts at -1 so the first ShowBoard always draws, since the board's Version starts
    /// at 0; _logShown counts the log lines already in the text box, so each pass appends only the
    /// new ones.
    /// </summary>
    private int _version = -1, _logShown;

    public StatusWindow(string title, string settingsPath, string? readmePath)
    {
        Text = "RangeRat Cam · " + title;
        ClientSize = new Size(640, 560);
        MinimumSize = new Size(480, 420);
        _hint.BackColor = Color.LightYellow;

        // The level's colour as a bar beside the main title and its detail.
        var main = new TableLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2 };
        // Column 0 is a fixed 14-pixel strip, and the bar spans both rows so the colour runs
        // beside both the title and the detail.
        main.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 14));
        main.Controls.Add(_bar, 0, 0);
        main.SetRowSpan(_bar, 2);
        main.Controls.Add(_mainTitle, 1, 0);
        main.Controls.Add(_mainDetail, 1, 1);

        var numbers = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = false };
        numbers.Controls.Add(_numberLabels);
        numbers.Controls.Add(_numberValues);

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
        buttons.Controls.Add(Opener("Open settings.json", settingsPath));
        if (readmePath != null) buttons.Controls.Add(Opener("Help", readmePath));

        // Every row takes the height it needs, and the log the rest.
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(10) };
        foreach (var c in new Control[] { main, _link, _hint, _numbersTitle, numbers, _log, buttons })
        {
            // Every other row sizes to its content, so only the log stretches when the window is
            // resized.
            layout.RowStyles.Add(c == _log ? new RowStyle(SizeType.Percent, 100) : new RowStyle(SizeType.AutoSize));
            layout.Controls.Add(c);
        }
        Controls.Add(layout);

        _timer.Tick += (_, _) => ShowBoard();
        // Drawing once at Load fills the window before the first tick, which would otherwise leave
        // it blank for 200 ms.
        Load += (_, _) => { ShowBoard(); _timer.Start(); };
        FormClosed += (_, _) => _timer.Stop();
    }

    /// <summary>
    /// MaximumSize with width 580 and height 0 makes an AutoSize label wrap at 580 pixels instead
    /// of widening; UseMnemonic false shows an ampersand in status text as written.
    /// </summary>
    private static Label NewLabel(float size, FontStyle style) => new()
    {
        AutoSize = true, MaximumSize = new Size(580, 0), Margin = new Padding(3), UseMnemonic = false,
        Font = new Font(FontFamily.GenericSansSerif, size, style),
    };

    private Button Opener(string caption, string path)
    {
        var button = new Button { Text = caption, AutoSize = true };
        button.Click += (_, _) =>
        {
            // UseShellExecute hands the path to the program the system associates with it; an
            // exception is logged to the board rather than escaping the click handler.
            try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
            catch (Exception e) { StatusBoard.Log($"Couldn't open {path}: {e.Message}"); }
        };
        return button;
    }

    /// <summary>
    /// Waiting, and any level not listed, falls to the default goldenrod.
    /// </summary>
    private static Color Colour(Level level) => level switch
    {
        Level.Working => Color.RoyalBlue,
        Level.Good => Color.SeaGreen,
        Level.Problem => Color.Firebrick,
        _ => Color.DarkGoldenrod,
    };

    /// <summary>Puts the board on the window when it has changed since the last look.</summary>
    private void ShowBoard()
    {
        // The lock is held for the whole copy, so every field shown comes from the same version;
        // setters on other threads wait until it is done.
        lock (StatusBoard.Gate)
        {
            if (_version == StatusBoard.Version) return;
            _version = StatusBoard.Version;
            var main = StatusBoard.Main;
            _bar.BackColor = _mainTitle.ForeColor = Colour(main.Level);
            _mainTitle.Text = main.Title;
            _mainDetail.Text = main.Detail;
            _link.Text = "● " + StatusBoard.Link.Text;
            _link.ForeColor = Colour(StatusBoard.Link.Level);
            _hint.Text = StatusBoard.Hint;
            // An empty hint is hidden so its yellow background doesn't show as a blank strip.
            _hint.Visible = StatusBoard.Hint.Length > 0;
            _numbersTitle.Text = StatusBoard.Numbers.Title;
            // Labels and values are two side-by-side multiline labels, so the nth label lines up
            // with the nth value.
            _numberLabels.Text = string.Join("\n", StatusBoard.Numbers.Pairs.Select(p => p.Label));
            _numberValues.Text = string.Join("\n", StatusBoard.Numbers.Pairs.Select(p => p.Value));
            // A newline goes before every line but the first, so the box never ends with an empty
            // line.
            for (; _logShown < StatusBoard.Lines.Count; _logShown++)
                _log.AppendText((_logShown > 0 ? Environment.NewLine : "") + StatusBoard.Lines[_logShown]);
        }
    }
}
