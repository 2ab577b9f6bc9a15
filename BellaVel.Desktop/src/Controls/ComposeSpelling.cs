/*
 * Adds live spell checking to a TextBox. Each text change first moves or drops the known
 * misspellings so the underlines keep their place, then restarts a short pause timer whose tick
 * runs the check off the UI thread. A version counter ties each check to the text it started from,
 * and results that arrive after a newer change are discarded. Show holds back the word still being
 * typed at the caret and passes the rest to a single adorner. The context menu is rebuilt on every
 * opening from the word under the pointer or caret, with spelling actions placed ahead of Cut,
 * Copy and Paste.
 */
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using BellaVel.Core.Protocol;
using BellaVel.Desktop.Services;

namespace BellaVel.Desktop.Controls;

/// <summary>Live spell checking for a text box. While it is on, misspelled and repeated words are
/// underlined, and the box's context menu offers suggestions, removing a repeated word or adding
/// a word to the dictionary, followed by Cut / Copy / Paste.
/// <para>All underlines of one box are drawn by one adorner; checking runs off the dispatcher
/// after a pause in typing.</para></summary>
public sealed class ComposeSpelling
{
    /// <summary>
    /// Caps the suggestion entries in the menu, and this count includes the misspelling's own
    /// replacement.
    /// </summary>
    private const int MaxSuggestions = 5;
    private static readonly TimeSpan Pause = TimeSpan.FromMilliseconds(250);

    private readonly TextBox _box;
    private readonly PersonalDictionary _dictionary;
    private readonly string? _language;
    private readonly DispatcherTimer _pause;
    private readonly ContextMenu _menu = new();
    /// <summary>
    /// Holds one engine task per language, created on first use and then kept. The comparer ignores
    /// case, so "en-US" and "en-us" share one engine.
    /// </summary>
    private readonly Dictionary<string, Task<SpellingEngine>> _engines = new(
        StringComparer.OrdinalIgnoreCase);

    private SpellingAdorner? _adorner;
    private bool _enabled;
    // Bumped on every change; a check started for an older version is dropped.
    private int _version;
    /// <summary>
    /// _found is the latest filtered result; _shown is the part of it actually drawn, and Show
    /// compares against it to skip repaints that would change nothing.
    /// </summary>
    private List<Misspelling> _found = [];
    private IReadOnlyList<Misspelling> _shown = [];

    // End of the text just typed, or -1.
    private int _typedTo = -1;

    public ComposeSpelling(TextBox box, PersonalDictionary dictionary, string? language = null)
    {
        _box = box;
        _dictionary = dictionary;
        _language = language;

        // Every change restarts the timer, so a check runs only after 250 ms with no further
        // change. Background priority lets the tick wait behind input and rendering.
        _pause = new DispatcherTimer(DispatcherPriority.Background, box.Dispatcher) { Interval = Pause };
        _pause.Tick += async (_, _) =>
        {
            // Stopping the timer makes it fire once per pause; the next change starts it again.
            _pause.Stop();
            await CheckAsync();
        };

        box.ContextMenu = _menu;
        box.ContextMenuOpening += OnMenuOpening;
        box.TextChanged += OnTextChanged;
        // Moving the caret off the word just typed is what reveals its underline, so selection
        // changes re-run Show. Size and scroll changes only move geometry, so those just redraw.
        box.SelectionChanged += (_, _) => Show();
        box.SizeChanged += (_, _) => Redraw();
        box.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler((_, _) => Redraw()));
        box.Loaded += (_, _) => AttachAdorner();
        // Attaches now if a layer already exists; the Loaded handler above covers a box that is
        // not yet in a tree.
        AttachAdorner();

        // Switching the keyboard language checks the text again in the new language.
        if (language is null && InputLanguageManager.Current is { } languages)
        {
            // This subscription is made only when no language was given, because Language ignores
            // the keyboard in that case anyway.
            languages.InputLanguageChanged += (_, _) => CheckSoon();
        }
    }

    /// <summary>Raised when "Add to dictionary" cannot save the words.</summary>
    public event Action<string>? Problem;

    /// <summary>On or off. Off means no underlines and no check; back on it checks again.</summary>
    public bool IsEnabled
    {
        get => _enabled;
        set
        {
            if (_enabled == value)
            {
                return;
            }
            // Clearing _found and _typedTo removes every underline when turning off. CheckSoon
            // bumps the version, so a check still running is dropped, and it restarts the timer
            // only when turning on.
            _enabled = value;
            _found = [];
            _typedTo = -1;
            Show();
            CheckSoon();
        }
    }

    /// <summary>The currently highlighted misspellings, in reading order.</summary>
    internal IReadOnlyList<Misspelling> Shown => _shown;

    /// <summary>Repaints the underlines where the box is now; geometry only, nothing is checked.
    /// For the wraps the text itself does not change: layout width and multi-line auto-grow.</summary>
    public void Redraw() => _adorner?.InvalidateVisual();

    /// <summary>Whether a token is code rather than a word: anything outside letters, digits,
    /// marks, apostrophes and hyphens (a "." or "_" or "/" or "::"), or a camel-cased
    /// identifier like ItemsChanged.</summary>
    internal static bool LooksLikeCode(string word)
    {
        // Examples: "don't" and "well-known" are words; "file.txt" is code at the '.';
        // "ItemsChanged" is code at 'C' after 's'; "USA" is a word because no capital follows a
        // lowercase letter.
        for (var i = 0; i < word.Length; i++)
        {
            var c = word[i];
            if (!IsWordCharacter(c))
            {
                return true;
            }
            // "ItemsChanged" is an identifier, not a word.
            if (i > 0 && char.IsUpper(c) && char.IsLower(word[i - 1]))
            {
                return true;
            }
        }
        return false;
    }

    private static bool IsWordCharacter(char c) =>
        char.IsLetterOrDigit(c) || c is '\'' or '-' or '\u2019' /*curly apostrophe*/
            || char.GetUnicodeCategory(c) is UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark;

    /// <summary>What the misspellings are after a change at <paramref name="offset"/> that
    /// removed <paramref name="removed"/> and added <paramref name="added"/> characters there:
    /// those the change touched are dropped, those after it start where they now stand, and
    /// those before it stand still. A heuristic until the next check.</summary>
    internal static List<Misspelling> Follow(
        IReadOnlyList<Misspelling> found,
        int offset,
        int removed,
        int added)
    {
        var moved = new List<Misspelling>(found.Count);
        foreach (var word in found)
        {
            // Worked example with a word at Start 10, End 13. A one-character insert at offset 14
            // leaves the word as is. An insert at offset 13 or 10 drops the word, because a change
            // at either edge counts as touching it. An insert at offset 2 moves it to Start 11.
            if (offset > word.End)
            {
                moved.Add(word);
            }
            else if (offset + removed >= word.Start)
            {
                continue; // The change is in, at or over the word: check it again.
            }
            else
            {
                moved.Add(word with { Start = word.Start + added - removed });
            }
        }
        return moved;
    }

    internal void CheckNow()
    {
        _pause.Stop();
        var version = _version;
        var text = _box.Text;
        // This is the synchronous counterpart of CheckAsync: it captures the version and text the
        // same way, but waits for the engine and runs the check on the calling thread.
        var engine = WorthChecking(text) ? EngineAsync().GetAwaiter().GetResult() : null;
        Apply(version, text, engine == null ? Array.Empty<Misspelling>() : engine.Check(text));
    }

    /// <summary>The menu <see cref="TextBox.ContextMenu"/> would open on, for the word at a
    /// character — built synchronously from whatever suggestions are ready.</summary>
    internal ContextMenu MenuFor(int index) => Fill(At(index, false));

    private void CheckSoon()
    {
        // Bumping the version invalidates any check already running, even while disabled.
        _version++;
        _pause.Stop();
        if (_enabled)
        {
            _pause.Start();
        }
    }

    private void OnTextChanged(object sender, TextChangedEventArgs e)
    {
        if (!_enabled)
        {
            return;
        }
        // Several changes may arrive at once; each moves the misspellings in turn.
        foreach (var change in e.Changes)
        {
            // Each change is applied to the list left by the one before it.
            _found = Follow(_found, change.Offset, change.RemovedLength, change.AddedLength);
            // Only the last change decides _typedTo. Example: typing "x" at offset 5 gives 6; a
            // pure deletion gives -1, so nothing is held back.
            _typedTo = change.AddedLength > 0 ? change.Offset + change.AddedLength : -1;
        }
        Show();
        CheckSoon();
    }

    private async Task CheckAsync()
    {
        if (!_enabled)
        {
            return;
        }
        // The version and text are captured before any await. Apply compares the version
        // afterwards, so an edit made during engine creation or checking leaves this result
        // unused.
        var version = _version;
        var text = _box.Text;
        // Empty text, and text over 8192 characters, is not checked; the empty result then clears
        // the underlines.
        var engine = WorthChecking(text) ? await EngineAsync() : null;
        IReadOnlyList<Misspelling> found = engine == null
            ? Array.Empty<Misspelling>()
            : await Task.Run(() => engine.Check(text));
        Apply(version, text, found);
    }

    private static bool WorthChecking(string text) =>
        text.Length > 0 && text.Length <= Limits.MaxChatTextLength;

    private void Apply(int version, string text, IReadOnlyList<Misspelling> found)
    {
        if (version != _version || !_enabled)
        {
            return; // Typed or changed since: the newer check replies instead.
        }
        // Repeats are always kept; other words are dropped if they look like code or are in the
        // personal dictionary.
        _found = found.Where(word => Counts(text, word)).ToList();
        Show();
    }

    private bool Counts(string text, Misspelling word) =>
        word.IsRepeat || (!LooksLikeCode(text.Substring(word.Start, word.Length))
            && !_dictionary.Contains(text.Substring(word.Start, word.Length)));

    private Task<SpellingEngine> EngineAsync()
    {
        var language = Language();
        if (!_engines.TryGetValue(language, out var engine))
        {
            // The task itself is cached rather than its result, so callers arriving during
            // creation share one engine.
            _engines[language] = engine = Task.Run(() => SpellingEngine.Create(language));
        }
        return engine;
    }

    /// <summary>The language to check in: the one given to the constructor, else the current
    /// keyboard language, else the current culture.</summary>
    private string Language()
    {
        // An explicit language (a host that knows its dictionary's culture) wins.
        if (_language is not null)
        {
            return _language;
        }
        var input = InputLanguageManager.Current?.CurrentInputLanguage;
        // An input language with an empty name falls back to the current culture.
        return input?.Name is { Length: > 0 } named
            ? named
            : CultureInfo.CurrentCulture.Name;
    }

    private void Show()
    {
        // The word being typed at the caret is not marked until the caret leaves it: squiggling
        // "teh" the instant the first letter lands, or "you're" not until the quote, is scolding.
        var caret = _box.CaretIndex;
        // Example: typing "teh" leaves the caret and _typedTo both at 3, so a word ending at 3
        // stays hidden. Moving the caret elsewhere makes caret differ from _typedTo, and the
        // underline appears.
        var shown = _found
            .Where(word => word.End != _typedTo || caret != _typedTo)
            .ToList();
        if (shown.SequenceEqual(_shown))
        {
            return;
        }
        _shown = shown;
        _adorner?.Show(shown);
    }

    /// <summary>The box may have no adorner layer yet when this is wired, so the adorner is
    /// attached again when the box is loaded.</summary>
    private void AttachAdorner()
    {
        if (_adorner != null)
        {
            return;
        }
        // The layer is null while the box has no adorner decorator above it in the tree, so
        // nothing is attached yet.
        var layer = AdornerLayer.GetAdornerLayer(_box);
        if (layer == null)
        {
            return;
        }
        _adorner = new SpellingAdorner(_box);
        layer.Add(_adorner);
        // Draws whatever was found before the adorner existed.
        _adorner.Show(_shown);
    }

    private void OnMenuOpening(object sender, ContextMenuEventArgs e)
    {
        // The scroll bar keeps its own menu.
        if (e.OriginalSource is DependencyObject origin && IsInScrollBar(origin))
        {
            // Returning without marking the event handled lets the scroll bar's own menu open.
            return;
        }

        // A keyboard context-menu request (Applications key, Shift+F10) carries no pointer; the
        // word then goes by the caret.
        var byKeyboard = e.CursorLeft < 0;
        try
        {
            Fill(byKeyboard ? At(_box.CaretIndex, true) : UnderPointer());
            Place(byKeyboard);
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            // A character the layout will not measure: a generic menu beats a throw at the pointer.
            Fill(null);
            _menu.Placement = PlacementMode.MousePoint;
            _menu.HorizontalOffset = 0;
            _menu.VerticalOffset = 0;
        }
        // The menu is opened here and the event is marked handled, so the box does not open it a
        // second time.
        _menu.IsOpen = true;
        e.Handled = true;
    }

    private Misspelling? UnderPointer()
    {
        var point = Mouse.GetPosition(_box);
        // Without snapping, the index is -1 when the pointer is not over a character, so no word
        // is picked; the caret is still moved, with snapping, in PutCaretAt.
        var index = _box.GetCharacterIndexFromPoint(point, false);
        PutCaretAt(point);
        return index < 0 ? null : At(index, false);
    }

    private Misspelling? At(int index, bool touching)
    {
        foreach (var word in _shown)
        {
            // Example with a word at Start 4, End 7: indexes 4 to 6 match it, and index 7, the
            // caret just after the last letter, matches only when touching is true.
            if (word.Start > index)
            {
                continue;
            }
            // When the caret is asked about, touching counts: at the word's end, on the keyboard.
            if (index < word.End || (touching && index == word.End))
            {
                return word;
            }
        }
        return null;
    }

    /// <summary>Right-clicking moves the caret to the pointer; right-clicking inside a selection
    /// keeps the selection.</summary>
    private void PutCaretAt(Point point)
    {
        var index = _box.GetCharacterIndexFromPoint(point, true);
        if (index < 0)
        {
            return;
        }
        // Snap to the nearer edge of the character under the pointer.
        var text = _box.Text;
        // Line breaks have no visible width to split, so the index is left as it is.
        if (index < text.Length && text[index] is not ('\r' or '\n'))
        {
            var left = _box.GetRectFromCharacterIndex(index);
            var right = _box.GetRectFromCharacterIndex(index, true);
            // Example: with the pointer past the midpoint of character 5, the caret lands at 6,
            // after that character.
            if (!left.IsEmpty && !right.IsEmpty && point.X > (left.Left + right.Left) / 2)
            {
                index++;
            }
        }
        // An existing selection is kept so a right-click inside it acts on what is selected.
        var start = _box.SelectionStart;
        // Both edges of the selection count as inside it.
        var inside = _box.SelectionLength > 0 && index >= start && index <= start + _box.SelectionLength;
        if (!inside)
        {
            _box.Select(index, 0);
        }
    }

    private ContextMenu Fill(Misspelling? word)
    {
        // The one menu instance is reused, so it is emptied and rebuilt on every opening.
        _menu.Items.Clear();
        // The suggestions lead; Cut / Copy / Paste follow as flat items.
        if (word is { } found)
        {
            AddSpellingItems(found);
            _menu.Items.Add(new Separator());
        }
        _menu.Items.Add(new MenuItem { Header = "Cu_t", Command = ApplicationCommands.Cut, CommandTarget = _box });
        _menu.Items.Add(new MenuItem { Header = "_Copy", Command = ApplicationCommands.Copy, CommandTarget = _box });
        _menu.Items.Add(new MenuItem { Header = "_Paste", Command = ApplicationCommands.Paste, CommandTarget = _box });
        return _menu;
    }

    private void AddSpellingItems(Misspelling found)
    {
        // The word's text is captured now so StillThere can confirm it is unchanged when an item
        // is clicked.
        var word = _box.Text.Substring(found.Start, found.Length);
        if (found.IsRepeat)
        {
            _menu.Items.Add(Item("Remove the repeated word", true,
                () => RemoveRepeat(found, word)));
            return;
        }
        var suggestions = Suggestions(found, word);
        if (suggestions.Count == 0)
        {
            _menu.Items.Add(new MenuItem { Header = "No suggestions", IsEnabled = false });
        }
        foreach (var suggestion in suggestions)
        {
            _menu.Items.Add(Item(Literally(suggestion), true,
                () => Replace(found, word, suggestion)));
        }
        _menu.Items.Add(new Separator());
        _menu.Items.Add(Item($"Add \"{Literally(word)}\" to dictionary", false,
            () => AddToDictionary(word)));
    }

    /// <summary>The misspelling's own replacement, if it has one, followed by what a ready
    /// engine suggests.</summary>
    private List<string> Suggestions(Misspelling found, string word)
    {
        var result = new List<string>(MaxSuggestions);
        if (found.Replacement is { Length: > 0 } repair)
        {
            result.Add(repair);
        }
        // This may start creating the engine. Its suggestions are used only if it has already
        // finished; otherwise the menu shows only the misspelling's own replacement, or "No
        // suggestions".
        var engine = EngineAsync();
        if (engine.IsCompletedSuccessfully && engine.Result is { } ready)
        {
            foreach (var suggestion in ready.Suggest(word, MaxSuggestions))
            {
                // Skips duplicates of the replacement and stops once five entries are listed.
                if (result.Count < MaxSuggestions && !result.Contains(suggestion))
                {
                    result.Add(suggestion);
                }
            }
        }
        return result;
    }

    private static MenuItem Item(string header, bool bold, Action chosen)
    {
        var item = new MenuItem { Header = header };
        if (bold)
        {
            item.FontWeight = FontWeights.SemiBold;
        }
        item.Click += (_, _) => chosen();
        return item;
    }

    /// <summary>MenuItem.Header reads "_" as an access-key marker; doubling it shows the word
    /// as written.</summary>
    private static string Literally(string text) => text.Replace("_", "__", StringComparison.Ordinal);

    private void Replace(Misspelling found, string word, string replacement)
    {
        if (!StillThere(found, word))
        {
            return; // The menu was open while the text moved: a stale index is left alone.
        }
        // Replacing through SelectedText keeps it one undo step.
        _box.Select(found.Start, found.Length);
        _box.SelectedText = replacement;
        // Example: replacing "teh" at Start 4 with "the" leaves the caret at 7, just after the new
        // word.
        _box.Select(found.Start + replacement.Length, 0);
    }

    private void RemoveRepeat(Misspelling found, string word)
    {
        if (!StillThere(found, word))
        {
            return;
        }
        // The repeat's lead-in is removed too; a repeat opening a line keeps the newline.
        var text = _box.Text;
        var start = found.Start;
        // Example: in "the the", the repeat runs from 4 to 7; the space at 3 is taken too, so the
        // range 3 to 7 is removed and "the" remains. Only spaces and tabs are taken, so a newline
        // stops the walk.
        while (start > 0 && text[start - 1] is '\t' or ' ')
        {
            start--;
        }
        _box.Select(start, found.End - start);
        _box.SelectedText = string.Empty;
    }

    private bool StillThere(Misspelling found, string word) =>
        found.End <= _box.Text.Length
        && string.CompareOrdinal(_box.Text, found.Start, word, 0, found.Length) == 0;

    private void AddToDictionary(string word)
    {
        // A problem is reported only when adding fails and a message comes back.
        if (!_dictionary.Add(word, out var problem) && problem != null)
        {
            Problem?.Invoke(problem);
        }
        var text = _box.Text;
        // Filtering again now removes the new word's underline at once. The bounds test drops
        // results that no longer fit the current text.
        _found = _found.Where(found => found.End <= text.Length && Counts(text, found)).ToList();
        Show();
    }

    /// <summary>At the pointer for a mouse request; just under the caret for a keyboard one.</summary>
    private void Place(bool byKeyboard)
    {
        _menu.PlacementTarget = _box;
        if (!byKeyboard)
        {
            _menu.Placement = PlacementMode.MousePoint;
            _menu.HorizontalOffset = 0;
            _menu.VerticalOffset = 0;
            return;
        }
        // For a keyboard request, the menu sits under the caret's rectangle, with offsets measured
        // from the box's top-left corner; an empty rectangle falls back to that corner.
        var rect = _box.GetRectFromCharacterIndex(_box.CaretIndex);
        _menu.Placement = PlacementMode.RelativePoint;
        _menu.HorizontalOffset = rect.IsEmpty ? 0 : rect.Left;
        _menu.VerticalOffset = rect.IsEmpty ? 0 : rect.Bottom;
    }

    /// <summary>Whether the element lies in a scroll bar within the box.</summary>
    private bool IsInScrollBar(DependencyObject element)
    {
        // The walk stops at the box itself. Visual parents are used for visuals, and logical
        // parents for content elements such as runs.
        for (var node = element; node != null && node != _box; node = Parent(node))
        {
            if (node is ScrollBar)
            {
                return true;
            }
        }
        return false;
    }

    private static DependencyObject? Parent(DependencyObject node) =>
        node is Visual or Visual3D ? VisualTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node);
}
