/*
 * Keeps every kept picture in _all, next to the EmojiStore that stores them, and derives Tabs and
 * Visible from that list. Each change follows the same order: update the store, update the
 * affected view models, call RebuildTabs, call ApplyFilter, then set Status. RebuildTabs must come
 * before ApplyFilter because it can replace SelectedTab. Reading files and scaling previews run
 * under Task.Run, and the collections are changed only after the await, on the caller's context.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using BellaVel.Core.Localization;
using BellaVel.Desktop.Services;

namespace BellaVel.Desktop.ViewModels;

/// <summary>
/// The emoji list, the tabs that filter it, and the actions behind the window's
/// buttons.
/// </summary>
public sealed partial class EmojiListViewModel : ObservableObject
{
    private readonly EmojiStore _store;
    /// <summary>
    /// Pictures added while the window is open go to the front; loaded pictures keep the order the
    /// store returns.
    /// </summary>
    private readonly List<EmojiViewModel> _all = [];

    public EmojiListViewModel(string folder)
    {
        _store = new EmojiStore(folder);
    }

    public string Folder => _store.Folder;

    public ObservableCollection<EmojiTabViewModel> Tabs { get; } = [];
    public ObservableCollection<EmojiViewModel> Visible { get; } = [];
    public IReadOnlyList<string> Categories => _store.Categories;

    /// <summary>
    /// What the window says about itself, because a tab can hide everything and
    /// an empty window with no explanation reads as broken.
    /// </summary>
    [ObservableProperty]
    private string status = string.Empty;

    [ObservableProperty]
    private EmojiTabViewModel? selectedTab;

    /// <summary>True when nothing has been kept at all.</summary>
    public bool IsEmpty => _all.Count == 0;

    public bool CanImport => EmojiStore.OldCollectionExists();

    public async Task LoadAsync()
    {
        // Previews are scaled on the worker thread too, so the calling thread only swaps in the
        // finished list.
        var items = await Task.Run(() =>
        {
            var loaded = _store.Load();
            var models = new List<EmojiViewModel>();

            foreach (var item in loaded)
            {
                var model = new EmojiViewModel(item);
                model.LoadPreview();
                models.Add(model);
            }

            return models;
        });

        // Clearing first makes a repeated load, as ImportAsync does, replace the list instead of
        // doubling it.
        _all.Clear();
        _all.AddRange(items);

        RebuildTabs();
        ApplyFilter();
        ReportCounts();
    }

    public Task AddPastedAsync(byte[] png)
    {
        return AddAsync(() =>
        [
            _store.Add(png, $"pasted-{DateTime.Now:yyyyMMdd-HHmmss}.png"),
        ]);
    }

    public Task AddFilesAsync(IReadOnlyList<string> paths)
    {
        // Each path goes to AddFile on its own, giving one outcome per path, whether added or
        // refused.
        return AddAsync(() => [.. paths.Select(_store.AddFile)]);
    }

    /// <summary>
    /// The first refusal, if any, becomes the message the window shows, and when a
    /// category is selected anything added is put straight into it.
    /// </summary>
    private async Task AddAsync(Func<List<AddOutcome>> add)
    {
        // The add delegate runs on the worker thread, so the store writes happen off the calling
        // thread.
        var (outcomes, models) = await Task.Run(() =>
        {
            var done = add();
            var made = new List<EmojiViewModel>();

            foreach (var outcome in done)
            {
                if (outcome.Added is not null)
                {
                    var model = new EmojiViewModel(outcome.Added);
                    model.LoadPreview();
                    made.Add(model);
                }
            }

            return (done, made);
        });

        // The tab is read after the await, so the one selected when adding finishes decides the
        // category.
        var category = SelectedTab?.Category;

        if (category is not null)
        {
            foreach (var model in models)
            {
                _store.Assign(new EmojiItem(model.FileName, model.Path, null), category);
                model.Category = category;
            }
        }

        // Walking the batch backwards and inserting at 0 keeps the batch in its own order at the
        // front: for A, B, C, inserting C, then B, then A gives A, B, C followed by the older
        // items.
        for (var index = models.Count - 1; index >= 0; index--)
        {
            _all.Insert(0, models[index]);
        }

        var added    = models.Count;
        // OfType<string> drops the outcomes whose Refused is null.
        var refused = outcomes.Select(o => o.Refused).OfType<string>().ToList();

        RebuildTabs();
        ApplyFilter();

        // A refusal outranks success. If three files are added and one of them is refused, only
        // the refusal text is shown.
        if (refused.Count > 0)
        {
            Status = refused[0];
        }
        else if (added > 0)
        {
            Status = added == 1 ? UiText.L("Kept it") : UiText.F($"Kept {added} pictures");
        }
        else
        {
            // With nothing added and nothing refused, the window falls back to its totals.
            ReportCounts();
        }
    }

    public void Remove(EmojiViewModel emoji)
    {
        _store.Remove(new EmojiItem(emoji.FileName, emoji.Path, emoji.Category));
        _all.Remove(emoji);
        Visible.Remove(emoji);

        RebuildTabs();
        ApplyFilter();
        ReportCounts();
    }

    public void Assign(EmojiViewModel emoji, string category)
    {
        _store.Assign(new EmojiItem(emoji.FileName, emoji.Path, emoji.Category), category);
        // Counts do not change when a picture is moved, so ReportCounts is not called.
        emoji.Category = category;

        RebuildTabs();
        ApplyFilter();
    }

    public void CreateCategory(string name)
    {
        // Null is taken to mean the name is already used. The returned name is the one the store
        // created, and it is used to find the new tab.
        var created = _store.CreateCategory(name);

        if (created is null)
        {
            Status = UiText.F($"A category named {name.Trim()} already exists.");
            return;
        }

        RebuildTabs();
        Select(Tabs.FirstOrDefault(t => t.Category == created));
    }

    public void RenameCategory(EmojiTabViewModel tab, string name)
    {
        var former = tab.Category;

        if (former is null)
        {
            return;
        }

        var renamed = _store.RenameCategory(former, name);

        if (renamed is null)
        {
            Status = UiText.F($"Could not rename it to {name.Trim()}");
            return;
        }

        // The view models get the name the store returned, so they match the tab that RebuildTabs
        // creates; ToList takes a snapshot first.
        foreach (var emoji in _all.Where(e => e.Category == former).ToList())
        {
            emoji.Category = renamed;
        }

        RebuildTabs();
        Select(Tabs.FirstOrDefault(t => t.Category == renamed));
    }

    public void DeleteCategory(EmojiTabViewModel tab)
    {
        var name = tab.Category;

        if (name is null)
        {
            return;
        }

        _store.DeleteCategory(name);

        // Pictures from the deleted category become unsorted, so RebuildTabs adds the Unsorted tab
        // for them.
        foreach (var emoji in _all.Where(e => e.Category == name).ToList())
        {
            emoji.Category = null;
        }

        RebuildTabs();
        // Tabs[0] is always All, because RebuildTabs puts it first.
        Select(Tabs[0]);
        ReportCounts();
    }

    public async Task ImportAsync()
    {
        Status = "Importing...";

        // LoadAsync sets its own counts in Status, which the import result then replaces. With 3
        // added and 2 skipped, it reads "Imported 3, skipped 2 already here". When nothing is
        // added, the skipped count is not mentioned.
        var (added, skipped) = await Task.Run(() => _store.Import(EmojiStore.OldClientRoot));

        await LoadAsync();

        Status = added == 0
            ? UiText.L("Nothing new to import")
            : UiText.F($"Imported {added}") + (skipped > 0 ? UiText.F($", skipped {skipped} already here") : string.Empty);
    }

    public void Select(EmojiTabViewModel? tab)
    {
        if (tab is null)
        {
            return;
        }

        foreach (var candidate in Tabs)
        {
            candidate.IsSelected = ReferenceEquals(candidate, tab);
        }

        SelectedTab = tab;
        ApplyFilter();
    }

    private void RebuildTabs()
    {
        var entries = new List<(EmojiTabKind Kind, string Name)>
        {
            (EmojiTabKind.All, "All"),
        };

        // The Unsorted tab exists only while some picture has no category. Once none is left, a
        // selected Unsorted tab falls back to All below.
        if (_all.Any(e => e.Category is null))
        {
            entries.Add((EmojiTabKind.Unsorted, "Unsorted"));
        }

        entries.AddRange(_store.Categories.Select(c => (EmojiTabKind.Category, c)));

        // The new tabs are new objects, so the old selection is matched by Kind and Category and
        // not by reference.
        var selected = SelectedTab;
        Tabs.Clear();

        foreach (var (kind, name) in entries)
        {
            Tabs.Add(new EmojiTabViewModel(kind, name));
        }

        var keep = Tabs.FirstOrDefault(t => t.Kind == selected?.Kind && t.Category == selected?.Category) ?? Tabs[0];

        foreach (var candidate in Tabs)
        {
            candidate.IsSelected = ReferenceEquals(candidate, keep);
        }

        SelectedTab = keep;
    }

    private void ApplyFilter()
    {
        var tab = SelectedTab;
        Visible.Clear();

        foreach (var emoji in _all)
        {
            // A null tab and the All tab both show everything.
            var shown = tab?.Kind switch
            {
                EmojiTabKind.Unsorted => emoji.Category is null,
                EmojiTabKind.Category => emoji.Category == tab.Category,
                _                     => true,
            };

            if (shown)
            {
                Visible.Add(emoji);
            }
        }

        // IsEmpty follows _all, not Visible, so a tab that hides everything does not count as
        // empty.
        OnPropertyChanged(nameof(IsEmpty));
    }

    private void ReportCounts()
    {
        // With 5 pictures and 2 categories, Status reads "5 pictures  --  2 categories"; with no
        // categories, nothing is added after the picture count.
        var pictures   = _all.Count        == 0 ? UiText.L("Nothing kept yet") : _all.Count        == 1 ? UiText.L("1 picture") : UiText.F($"{_all.Count} pictures");
        var categories = _store.Categories.Count == 0 ? string.Empty       : _store.Categories.Count == 1 ? UiText.L("  --  1 category") : UiText.F($"  --  {_store.Categories.Count} categories");

        Status = pictures + categories;
    }
}
