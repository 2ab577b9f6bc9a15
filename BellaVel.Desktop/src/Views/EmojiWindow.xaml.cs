/*
 * Manages the emoji pictures shown by the bound EmojiListViewModel: tiles are picked by
 * double-click, and tiles and category tabs get right-click menus built fresh on each click.
 * Creating and renaming a category share one overlay prompt, and _renaming tells the two apart
 * until the prompt hides. Pictures arrive by import, paste (button or Ctrl+V) or file drop, and
 * all three go through the model. The window's size and position come from the settings when it
 * opens and are written back on close only while it is in the normal state.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BellaVel.Core.Localization;
using BellaVel.Desktop.Services;
using BellaVel.Desktop.Settings;
using BellaVel.Desktop.ViewModels;

namespace BellaVel.Desktop.Views;

/// <summary>The emoji chosen in the emoji window.</summary>
public sealed class EmojiPickedEventArgs(string path) : EventArgs
{
    /// <summary>
    /// The picked emoji's Path, as held by its view model.
    /// </summary>
    public string Path { get; } = path;
}

/// <summary>
///     The emoji manager: every picture sits in one tile, and a right-click moves it in or
///     out of a category, removes it, or shows its file.
/// </summary>
public partial class EmojiWindow : Window
{
    readonly EmojiListViewModel _model;
    readonly ClientSettings _settings;
    EmojiTabViewModel? _renaming; // the category being renamed, or null when making a new one

    public EmojiWindow(ClientSettings settings)
    {
        _settings = settings;
        // The model is built before the markup loads and becomes the DataContext once the named
        // elements exist.
        _model = new EmojiListViewModel(settings.EmojisDirectory);
        InitializeComponent();
        DataContext = _model;
        Width = settings.EmojiWindowWidth;
        Height = settings.EmojiWindowHeight;
        // Size is set first, then the saved position is applied.
        WindowPlacement.Restore(this, settings.EmojiWindowLeft, settings.EmojiWindowTop);

        // The import button shows only where importing is possible.
        ImportButton.Visibility = _model.CanImport ? Visibility.Visible : Visibility.Collapsed;

        // Pictures load after the window has appeared, so it opens at once and fills in
        // afterwards.
        Loaded += async (_, _) => await _model.LoadAsync();
    }

    /// <summary>An emoji was chosen with a double-click.</summary>
    public event EventHandler<EmojiPickedEventArgs>? Picked;

    void Tile_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ClickCount != 2) return; // a single click does nothing -- browsing is harmless
        if ((sender as FrameworkElement)?.DataContext is not EmojiViewModel emoji) return;
        Picked?.Invoke(this, new EmojiPickedEventArgs(emoji.Path));
    }

    void Tile_RightClick(object sender, MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not EmojiViewModel emoji) return;
        e.Handled = true;

        ContextMenu menu = new() { PlacementTarget = (FrameworkElement)sender };

        foreach (string category in _model.Categories)
        {
            // A checked item marks the tile's current category; clicking any item moves the tile
            // to that category.
            MenuItem item = new() { Header = category, IsCheckable = true, IsChecked = emoji.Category == category };
            item.Click += (_, _) => _model.Assign(emoji, category);
            menu.Items.Add(item);
        }

        // The Unsorted choice appears only when there are categories to leave; either way a
        // separator comes before remove and show-file.
        if (_model.Categories.Count > 0)
        {
            MenuItem back = new() { Header = "Unsorted", IsCheckable = true, IsChecked = emoji.Category is null };
            back.Click += (_, _) => _model.Assign(emoji, null);
            menu.Items.Add(back);
            menu.Items.Add(new Separator());
        }
        else
        {
            menu.Items.Add(new MenuItem { Header = UiText.L("No categories yet -- use + Category"), IsEnabled = false });
            menu.Items.Add(new Separator());
        }

        MenuItem delete = new() { Header = UiText.L("Remove from my emojis") };
        delete.Click += (_, _) => Remove(emoji);
        menu.Items.Add(delete);

        MenuItem reveal = new() { Header = UiText.L("Show the file in Explorer") };
        reveal.Click += (_, _) => Reveal(emoji.Path);
        menu.Items.Add(reveal);

        menu.IsOpen = true;
    }

    void Remove(EmojiViewModel emoji)
    {
        _model.Remove(emoji);
    }

    static void Reveal(string path)
    {
        try
        {
            // Explorer opens with the file selected; if it cannot be started the click quietly
            // does nothing.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe",
                "/select,\"" + path + "\"") { UseShellExecute = true });
        }
        catch (Exception) { /* nothing to show */ }
    }

    void Tab_Click(object sender, MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is EmojiTabViewModel tab)
            _model.Select(tab);
    }

    void Tab_RightClick(object sender, MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not EmojiTabViewModel tab) return;
        e.Handled = true;
        // The right-click is still marked handled on other tabs, but they get no menu.
        if (tab.Kind != EmojiTabKind.Category) return; // only categories can be renamed or deleted

        ContextMenu menu = new() { PlacementTarget = (FrameworkElement)sender };

        MenuItem rename = new() { Header = "Rename" };
        rename.Click += (_, _) => ShowNamePrompt(tab);
        menu.Items.Add(rename);

        MenuItem delete = new() { Header = UiText.L("Delete this category") };
        delete.Click += (_, _) => DeleteCategory(tab);
        menu.Items.Add(delete);

        menu.IsOpen = true;
    }

    void DeleteCategory(EmojiTabViewModel tab)
    {
        // Deletes only when the answer is Yes; closing the box keeps the category.
        if (MessageBox.Show(this,
                UiText.F($"Delete the {tab.Name} category?\n\nThe pictures in it are kept -- they go back to Unsorted."),
                UiText.L("Delete category"), MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            _model.DeleteCategory(tab);
    }

    void NewCategory_Click(object sender, RoutedEventArgs e) => ShowNamePrompt(null);

    /// <summary>Open the name prompt -- for a new category, or `renaming` an existing one.</summary>
    void ShowNamePrompt(EmojiTabViewModel? renaming)
    {
        _renaming = renaming;
        NamePromptLabel.Text = renaming is null
            ? UiText.L("New category")
            : UiText.F($"Rename {renaming.Name}");
        // A rename starts from the old name, fully selected, so typing replaces it; a new category
        // starts empty.
        NameBox.Text = renaming?.Name ?? string.Empty;
        NamePrompt.Visibility = Visibility.Visible;
        NameBox.Focus();
        NameBox.SelectAll();
    }

    void HideNamePrompt()
    {
        NamePrompt.Visibility = Visibility.Collapsed;
        // Cleared so that a later + Category creates rather than renames.
        _renaming = null;
    }

    void NameBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            AcceptName();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            HideNamePrompt();
            e.Handled = true;
        }
    }

    void NameAccept_Click(object sender, RoutedEventArgs e) => AcceptName();

    void AcceptName()
    {
        // "  Cats " becomes "Cats"; a name that is blank after trimming cancels a create or a
        // rename.
        string name = NameBox.Text.Trim();
        if (name.Length == 0)
        {
            HideNamePrompt();
            return;
        }

        if (_renaming is { } tab)
            _model.RenameCategory(tab, name);
        else
            _model.CreateCategory(name);

        HideNamePrompt();
    }

    async void Import_Click(object sender, RoutedEventArgs e)
    {
        // Disabled for the whole import so a second click cannot start another one; the finally
        // re-enables it even if the import throws.
        ImportButton.IsEnabled = false;
        try { await _model.ImportAsync(); }
        finally
        {
            ImportButton.IsEnabled = true;
            // Importing may change whether more importing is possible, so visibility is checked
            // again.
            ImportButton.Visibility = _model.CanImport ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>The toolbar Paste button and Ctrl+V go through this one path.</summary>
    async void Paste_Click(object sender, RoutedEventArgs e) => await PasteAsync();

    async Task PasteAsync()
    {
        // Files first, then the picture. Snipping Tool, Word, Paint and a browser each
        // put a DIFFERENT picture format on the clipboard, so reading just one form would
        // leave a paste doing nothing whenever that form was absent.
        string[]? paths = Read<string[]>(() =>
            Clipboard.ContainsFileDropList()
                ? [.. Clipboard.GetFileDropList().Cast<string>()]
                : null);

        // An empty file list counts as no files and falls through to the picture check.
        if (paths is { Length: > 0 })
        {
            await _model.AddFilesAsync(paths);
            return;
        }

        byte[]? png = Read(ReadClipboardImage);
        if (png is null)
        {
            // Without a picture the paste only reports that on the status line.
            _model.Status = UiText.L("There is no picture on the clipboard");
            return;
        }

        await _model.AddPastedAsync(png);
    }

    /// <summary>
    ///     The clipboard picture as PNG bytes: the PNG format when it is there, otherwise
    ///     any image re-encoded; null when there is no picture.
    /// </summary>
    static byte[]? ReadClipboardImage()
    {
        // Raw PNG data is taken as it is; only when it is missing or empty is another image format
        // read and re-encoded.
        if (Clipboard.ContainsData("PNG"))
            if (Clipboard.GetData("PNG") is System.IO.MemoryStream stream && stream.Length > 0)
                return stream.ToArray(); // Snipping Tool (Win11), Word, Paint, most browsers

        if (Clipboard.ContainsImage() && Clipboard.GetImage() is { } image)
            return ImageTools.EncodePng(image);

        return null;
    }

    /// <summary>
    ///     The clipboard can be held by another program when it is read, which throws; try a
    ///     few times, and return null on any other failure.
    /// </summary>
    static T? Read<T>(Func<T?> read) where T : class
    {
        // Three tries 30 ms apart: a clipboard busy every time gives null after about 90 ms, and
        // any other error gives null at once.
        for (int attempt = 0; attempt < 3; attempt++)
        {
            try { return read(); }
            catch (ExternalException) { Thread.Sleep(30); } // owned by another process: try again
            catch (Exception) { return null; }
        }
        return null;
    }

    void Window_DragOver(object sender, DragEventArgs e)
    {
        // Shows the copy cursor only for file drops; anything else is refused.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    async void Window_Drop(object sender, DragEventArgs e)
    {
        // A drop with no file list does nothing.
        if (e.Data.GetData(DataFormats.FileDrop) is string[] paths)
            await _model.AddFilesAsync(paths);
    }

    async void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (NamePrompt.Visibility == Visibility.Visible) return; // the prompt has its own keys

        // The Control bit is masked, so Ctrl+Shift+V pastes too.
        if (e.Key == Key.V && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
        {
            e.Handled = true;
            await PasteAsync();
        }
        else if (e.Key == Key.Escape)
        {
            e.Handled = true;
            // Because this handler sees keys before the prompt's text box does, the early return
            // above is what lets Escape close the prompt instead of the window.
            Close();
        }
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Saved only in the normal state, so a maximised or minimised window keeps the last normal
        // bounds in the settings.
        if (WindowState == WindowState.Normal)
        {
            _settings.EmojiWindowWidth = Width;
            _settings.EmojiWindowHeight = Height;
            _settings.EmojiWindowLeft = Left;
            _settings.EmojiWindowTop = Top;
        }

        base.OnClosing(e);
    }
}
