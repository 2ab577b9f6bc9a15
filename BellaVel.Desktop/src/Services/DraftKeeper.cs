using System.IO;
using System.Threading;
using System.Windows.Threading;
using BellaVel.Desktop.Settings;

namespace BellaVel.Desktop.Services;

/// <summary>
/// Keeps the compose box's unsent text in a single plain file.
/// </summary>
/// <remarks>It writes only once the text has settled (so typing does not cost a disk write per
/// keystroke), only when it has changed, and through a temporary file.</remarks>
public sealed class DraftKeeper
{
    /// <summary>There is one draft.</summary>
    public const string FileName = "draft.txt";

    private static readonly TimeSpan Pause = TimeSpan.FromSeconds(1);

    private readonly string _path;
    private readonly DispatcherTimer _pause;
    private readonly Lock _gate = new();
    private string _text = string.Empty;

    // Set by Remember, read and cleared by Save. Without the flag, an empty string compares equal to
    // the empty _text from the start, so clearing right after loading would never delete the file.
    private bool _unsaved;

    public DraftKeeper(string folder)
    {
        this._path = Path.Combine(folder, FileName);
        this._pause = new DispatcherTimer { Interval = Pause };
        this._pause.Tick += (_, _) => { this._pause.Stop(); this.Save(); };
    }

    /// <summary>The compose draft to restore at startup; empty when none was kept.</summary>
    /// <remarks>Goes through the same gate as <see cref="Remember"/>.</remarks>
    public string Restore()
    {
        try
        {
            var text = File.Exists(this._path) ? File.ReadAllText(this._path) : string.Empty;
            lock (this._gate)
            {
                this._text = text;
            }
            return text;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return string.Empty;
        }
    }

    /// <summary>Restart the quiet period after a change; an already-saved text costs nothing at all.</summary>
    public void Remember(string text)
    {
        lock (this._gate)
        {
            if (text == this._text)
            {
                return;
            }
            this._text = text;
            this._unsaved = true;
        }
        this._pause.Stop();
        if (string.IsNullOrWhiteSpace(text))
        {
            // Cleared on purpose (a send empties the box): nothing is being written, so there is
            // nothing to debounce - the last unsent text must not outlive the send that replaced it.
            this.Save();
            return;
        }
        this._pause.Start();
    }

    /// <summary>For the cases where flushing now costs nothing - the window is closing.</summary>
    public void Save()
    {
        lock (this._gate)
        {
            if (!this._unsaved)
            {
                return;
            }
            try
            {
                if (string.IsNullOrWhiteSpace(this._text))
                {
                    File.Delete(this._path);
                }
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(this._path)!);
                    var temporary = this._path + ".tmp";
                    File.WriteAllText(temporary, this._text);
                    File.Move(temporary, this._path, overwrite: true);
                }
                this._unsaved = false;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // An unsaved draft is not an error.
            }
        }
    }
}
