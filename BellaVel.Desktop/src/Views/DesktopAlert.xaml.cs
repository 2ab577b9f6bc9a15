/*
 * Shows small borderless, always-on-top notices in the top-right corner of the work area, each
 * fading in, staying for a fixed time and then fading out. Every open notice is kept in one shared
 * static list, oldest first, and the list is restacked each time a notice is added or finishes
 * closing. A notice closes when its timer runs out, when its x is clicked, or when any notice body
 * is clicked, which raises AlertClicked first and then closes them all.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using BellaVel.Core.Localization;

namespace BellaVel.Desktop.Views;

/// <summary>
///     One desktop notice: a small card at the top-right of the work area; several of
///     them stack downwards, the newest nearest the corner.
///     <para>
///         It carries the SENDER's colour -- the same swatch that marks that name everywhere
///         else -- so a notice and a message from that person can be matched at a glance; the
///         body text stays neutral, the way one always reads regardless of who it is from.
///     </para>
///     <para>
///         Clicking anywhere on it raises <see cref="AlertClicked"/> and closes every notice;
///         the little x closes only this one. Each close fades out, then restacks the rest.
///     </para>
/// </summary>
public partial class DesktopAlert : Window
{
    /// <summary>
    /// How long a notice stays before it starts fading by itself.
    /// </summary>
    static readonly TimeSpan Linger = TimeSpan.FromSeconds(7);

    /// <summary>The space between two stacked notices.</summary>
    const double Gap = 4;

    /// <summary>Every notice currently on screen, oldest first.</summary>
    static readonly List<DesktopAlert> Showing = [];

    readonly DispatcherTimer _life;
    /// <summary>
    /// Set once closing starts, so a timer tick, an x click and a dismiss-all on the same notice
    /// run the fade, removal and Close only once.
    /// </summary>
    bool _closing;

    DesktopAlert(string sender, string preview, Brush color)
    {
        InitializeComponent();
        Sender.Text = sender;
        Sender.Foreground = color;
        Swatch.Background = color;
        Preview.Text = preview;
        _life = new DispatcherTimer { Interval = Linger };
        _life.Tick += (_, _) => BeginClose();
    }

    /// <summary>Raised when a notice is clicked.</summary>
    public static event EventHandler? AlertClicked;

    /// <summary>Put a notice on screen, in the default alert colour.</summary>
    public static void Show(string title, string preview)
    {
        Show(title, preview, (Brush)Application.Current.FindResource("AlertText")!);
    }

    /// <summary>Put a notice on screen, in the given colour -- the sender's own, when there is one.</summary>
    public static void Show(string sender, string preview, Brush color)
    {
        DesktopAlert notice = new(sender, preview, color);
        notice.Show();
        Showing.Add(notice);
        // Runs after Add, so the new notice is already in the list being stacked.
        Reposition();
        notice.BeginAnimation(OpacityProperty, Fade(0, 1, 0.18));
        notice._life.Start();
    }

    /// <summary>Close every notice on screen.</summary>
    public static void DismissAll()
    {
        // Walks a copy, since each finished fade removes its notice from Showing.
        foreach (DesktopAlert notice in Showing.ToList())
            notice.BeginClose();
    }

    /// <summary>Stack the notices downwards from the top-right corner, newest nearest it.</summary>
    static void Reposition()
    {
        Rect area = SystemParameters.WorkArea; // the screen, minus the taskbar
        double rise = 0;
        // Newest first: with cards 60 and 80 high, the newest sits at area.Top, the next at 64,
        // and a third at 64 + 80 + 4 = 148.
        for (int i = Showing.Count - 1; i >= 0; i--)
        {
            DesktopAlert notice = Showing[i];
            // Uses the fixed Width from the markup; only the height follows the content.
            notice.Left = area.Right - notice.Width;
            notice.Top = area.Top + rise;
            rise += notice.ActualHeight + Gap;
        }
    }

    static DoubleAnimation Fade(double from, double to, double seconds) =>
        new(from, to, new Duration(TimeSpan.FromSeconds(seconds)));

    void BeginClose()
    {
        if (_closing) return;
        _closing = true;
        _life.Stop();
        // Starts from the current opacity, so a notice closed while still fading in does not jump
        // to full brightness first.
        DoubleAnimation fade = Fade(Opacity, 0, 0.22);
        fade.Completed += (_, _) =>
        {
            // The notice keeps its slot until its fade ends, and only then leaves the list and the
            // stack.
            Showing.Remove(this);
            Reposition(); // the rest fall into the gap
            Close();
        };
        BeginAnimation(OpacityProperty, fade);
    }

    void Alert_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Listeners hear about the click before the notices start closing.
        AlertClicked?.Invoke(this, EventArgs.Empty);
        DismissAll();
    }

    void Dismiss_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Keeps the click from bubbling to the card's Alert_Click, which would raise AlertClicked
        // and close every notice.
        e.Handled = true; // dismissing is all it does
        BeginClose();
    }
}
