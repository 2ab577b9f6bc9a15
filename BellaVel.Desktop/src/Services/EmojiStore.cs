/*
 * Manages a folder of picture files plus a JSON catalog that records user-made categories and
 * which file belongs to each. Load rebuilds the in-memory category list and assignments from the
 * catalog, then prunes entries whose file or category is gone. Every later change to categories or
 * assignments rewrites the whole catalog from that memory, so calling a changing method before
 * Load would write an empty catalog over the saved one. Add and AddFile check and prepare bytes
 * through Prepare and pick a free name with UniqueName before writing. Import reads an older
 * folder and its XML category file, feeding each picture through AddFile and Assign.
 */
using System.IO;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;

namespace BellaVel.Desktop.Services;

/// <summary>
/// The personal collection of emojis and gifs -- small pictures sent as themselves
/// instead of typed.
/// </summary>
/// <remarks>
/// They are plain picture files up to a constant edge and an emoji-sized byte
/// ceiling, read through <see cref="ImageTools"/>. A gif is sent as it is --
/// re-encoding it only freezes the animation. A picture that does not fit is scaled
/// rather than refused, since an emoji is a picture for display, not a document.
///
/// Categories are optional; none are seeded. A fresh collection holds only the
/// uncategorised default.
///
/// A corrupt catalog is ignored and the files fall back to the default category.
/// Removing an emoji removes its catalog entry and, best-effort, its file.
/// </remarks>
public sealed class EmojiStore
{
    /// <summary>
    /// Longest allowed side in pixels; Prepare scales anything larger down to this edge.
    /// </summary>
    public const int MaxEdge = 256;
    /// <summary>
    /// 4 MiB, that is 4,194,304 bytes. It is checked before decoding in Prepare and before reading
    /// in AddFile, and Why uses it to tell an oversized file from an unreadable one.
    /// </summary>
    public const long MaxBytes = 4L * 1024 * 1024;
    private const string CatalogFileName = "catalog.json";

    /// <summary>
    /// Indented output keeps the catalog readable by hand; one shared instance because the options
    /// never change.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private readonly string _folder;
    /// <summary>
    /// Category names in creation order, unique without regard to case because every lookup goes
    /// through Same.
    /// </summary>
    private readonly List<string> _categories = [];
    /// <summary>
    /// Maps a file name with its extension to its category name, ignoring case. A file with no
    /// entry is uncategorised.
    /// </summary>
    private readonly Dictionary<string, string> _assignments =
        new(StringComparer.OrdinalIgnoreCase);

    public EmojiStore(string folder) => _folder = folder;

    public string Folder => _folder;
    public IReadOnlyList<string> Categories => _categories;

    /// <summary>
    /// The old application's folder -- used only to seed the first run.
    /// </summary>
    public static string OldClientRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "TalsaRel", "BellaVel");

    /// <summary>
    /// Whether the old application kept any pictures; checked before the import
    /// prompt is shown.
    /// </summary>
    public static bool OldCollectionExists()
    {
        // An unreadable folder is no pictures.
        try { return Directory.Exists(Path.Combine(OldClientRoot, "MyEmojis")) && Directory.EnumerateFiles(Path.Combine(OldClientRoot, "MyEmojis")).Any(ImageTools.LooksLikeImage); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// The collection as it is on disk right now; catalog entries that lost their
    /// file or their category drop out.
    /// </summary>
    public IReadOnlyList<EmojiItem> Load()
    {
        // The folder is created first so enumeration never fails on a fresh collection. The clears
        // make Load a full reload, so calling it twice does not duplicate categories.
        Directory.CreateDirectory(_folder);
        _categories.Clear();
        _assignments.Clear();
        ReadCatalog();
        // Sorting by file name while ignoring case keeps the order stable across loads.
        var files = Directory.EnumerateFiles(_folder).Where(ImageTools.LooksLikeImage).OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase).ToList();

        // Entries without a file or without a known category are pruned from the
        // catalog, which is rewritten only when something was pruned.
        var present = files.Select(Path.GetFileName).OfType<string>().ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Example: an entry for smile.png whose file was deleted, or one pointing at a category no
        // longer in the catalog's list, lands here.
        var stale = _assignments.Where(a => !present.Contains(a.Key) || !HasCategory(a.Value)).Select(a => a.Key).ToList();
        foreach (var f in stale) _assignments.Remove(f);
        if (stale.Count > 0) WriteCatalog();
        var items = new List<EmojiItem>();
        // A file without an entry gets a null category, which is the uncategorised default.
        items.AddRange(files.Select(path => new EmojiItem(Path.GetFileName(path), path, _assignments.GetValueOrDefault(Path.GetFileName(path)))));
        return items.AsReadOnly();
    }

    /// <summary>
    /// Scale or re-encode as needed, then write under a name nothing holds. A new
    /// emoji starts uncategorised.
    /// </summary>
    public AddOutcome Add(byte[] data, string suggestedFileName)
    {
        // The suggested name only supplies the stem and the extension; a name without an extension
        // is treated as png.
        var extension = Path.GetExtension(suggestedFileName);

        if (string.IsNullOrEmpty(extension))
            extension = ".png";

        var prepared = Prepare(data, extension);

        // Prepare returns null both for too-large and for undecodable data, and Why tells them
        // apart by length.
        if (prepared is null)
            return new AddOutcome(null, Why(data.Length));

        // Uses the extension Prepare settled on, which is png after scaling, so a scaled smile.jpg
        // is stored as smile.png or smile-2.png.
        var name = UniqueName(Path.GetFileNameWithoutExtension(suggestedFileName), prepared.Extension);

        try
        {
            Directory.CreateDirectory(_folder);
            File.WriteAllBytes(Path.Combine(_folder, name), prepared.Bytes);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new AddOutcome(null, ex.Message);
        }

        // No entry: a picture with no chosen category is listed under the default.
        return new AddOutcome(new EmojiItem(name, Path.Combine(_folder, name), null), null);
    }

    /// <summary>
    /// One file by path, inside the same rules as <see cref="Add"/>.
    /// </summary>
    public AddOutcome AddFile(string path)
    {
        try
        {
            var info = new FileInfo(path);

            if (!info.Exists)
                return new AddOutcome(null, $"{Path.GetFileName(path)} is not there any more");

            // The size is checked before the bytes are read, so an oversized file is refused
            // without loading it into memory.
            if (info.Length > MaxBytes)
                return new AddOutcome(null, Why(info.Length));

            if (!ImageTools.LooksLikeImage(info.Name))
                return new AddOutcome(null, $"{info.Name} is not a picture");

            // Add then does the decoding, scaling and naming.
            return Add(File.ReadAllBytes(path), info.Name);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new AddOutcome(null, ex.Message);
        }
    }

    public void Remove(EmojiItem item)
    {
        // The catalog entry is dropped and written even when the file delete then fails; a
        // leftover file reappears uncategorised on the next Load.
        _assignments.Remove(item.FileName);
        WriteCatalog();

        try { File.Delete(item.Path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// <c>null</c> holds no category: the emoji sits under the uncategorised default.
    /// </summary>
    public void Assign(EmojiItem item, string? category)
    {
        // Storing the canonical spelling keeps catalog values matching the category list exactly:
        // assigning happy stores Happy when that is the created name.
        if (category is null || !HasCategory(category))
            _assignments.Remove(item.FileName); // an unknown category is none held
        else
            _assignments[item.FileName] = Canonical(category);

        WriteCatalog();
    }

    /// <returns>The kept name, or <c>null</c> when it is empty or taken.</returns>
    public string? CreateCategory(string name)
    {
        // Names are trimmed, so a padded name and the plain name count as one, and uniqueness
        // ignores case.
        var clean = name.Trim();

        if (clean.Length == 0 || HasCategory(clean)) return null;

        _categories.Add(clean);
        WriteCatalog();
        return clean;
    }

    /// <returns>The kept name, or <c>null</c> when it is empty, unknown or taken.</returns>
    public string? RenameCategory(string from, string to)
    {
        var clean = to.Trim();

        if (clean.Length == 0 || !HasCategory(from)) return null;

        // A clash other than capitalisation is refused: two categories the user
        // cannot tell apart at a glance.
        if (HasCategory(clean) && !Same(from, clean)) return null;

        // Example: renaming happy to Happy passes the clash check because only case differs, and
        // the entry is replaced in place, keeping its position in the list.
        var at = _categories.FindIndex(c => Same(c, from));
        _categories[at] = clean;

        // Matching keys are copied to a list first, since a dictionary cannot be changed while it
        // is enumerated.
        foreach (var assigned in _assignments.Where(a => Same(a.Value, from)).Select(a => a.Key).ToList())
            _assignments[assigned] = clean;

        WriteCatalog();
        return clean;
    }

    /// <summary>
    /// The emojis under a category stay and fall back to uncategorised.
    /// </summary>
    public void DeleteCategory(string name)
    {
        // Removal ignores capitalisation; deleting an unknown name still rewrites the catalog
        // unchanged.
        _categories.RemoveAll(c => Same(c, name));

        foreach (var assigned in _assignments.Where(a => Same(a.Value, name)).Select(a => a.Key).ToList())
            _assignments.Remove(assigned);

        WriteCatalog();
    }

    /// <summary>
    /// Brings in the old application's pictures and their categories.
    /// </summary>
    /// <remarks>
    /// The old client kept categories in a file of its own. Pictures already here
    /// count as imported, so pointing at the same folder twice adds nothing.
    /// </remarks>
    public (int Imported, int Skipped) Import(string oldRoot)
    {
        var oldFolder = Path.Combine(oldRoot, "MyEmojis");

        // Without the old picture folder nothing is read, not even its category file.
        if (!Directory.Exists(oldFolder)) return (0, 0);

        var assigned = ReadOldCategories(Path.Combine(oldRoot, "EmojiCategory.xmlData"));

        // The old client's categories are created first, in its order, when any
        // picture used them.
        Directory.CreateDirectory(_folder);

        // Only these five are created up front, in this fixed order; any other old category name
        // is created when its first picture is imported, in file order.
        foreach (var known in new[] { "Happy", "Funny", "Sad", "Angry", "Other" })
        {
            if (assigned.Values.Any(c => Same(c, known)))
                CreateCategory(known);
        }

        // A second import adds nothing: any picture already here is skipped. The catalog file is
        // not a picture, so its stem does not stop an old picture of that name.
        var existing = Directory.EnumerateFiles(_folder)
            .Where(ImageTools.LooksLikeImage)
            .Select(Path.GetFileNameWithoutExtension)
            .OfType<string>()
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var imported = 0;
        var skipped = 0;

        foreach (var path in Directory.EnumerateFiles(oldFolder).Where(ImageTools.LooksLikeImage))
        {
            var name = Path.GetFileName(path);

            // Stems are compared while ignoring case, so an old smile.gif is skipped when
            // smile.png is already here. Each newly added file joins the set, so later duplicates
            // in the old folder are skipped too.
            if (existing.Contains(Path.GetFileNameWithoutExtension(name)))
            {
                skipped++;
                continue;
            }

            // AddFile applies the size, type and scaling rules, so a refused picture counts as
            // skipped rather than stopping the import.
            var added = AddFile(path);

            if (added.Added is null)
            {
                skipped++;
                continue;
            }

            imported++;
            existing.Add(Path.GetFileNameWithoutExtension(added.Added.FileName));

            // Old categories are keyed by the full old file name. CreateCategory returns null for
            // a name already held, which is harmless here, and Assign then stores the canonical
            // spelling.
            if (assigned.GetValueOrDefault(name) is { } category)
            {
                CreateCategory(category);
                Assign(added.Added, category);
            }
        }

        // A final write leaves the catalog on disk matching memory even when no picture was
        // imported.
        WriteCatalog();
        return (imported, skipped);
    }

    private static Dictionary<string, string> ReadOldCategories(string path)
    {
        // Keys are old file names, matched while ignoring case; a repeated name keeps the last
        // category seen.
        var categories = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        try
        {
            if (!File.Exists(path)) return categories;

            foreach (var entry in XDocument.Load(path).Descendants("EmojiCategoryClass"))
            {
                var name = entry.Element("EmojiName")?.Value;
                var category = entry.Element("EmojiCategory")?.Value;

                // Blank entries and the value None are left out, so those pictures import
                // uncategorised.
                if (!string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(category)
                    && !category.Equals("None", StringComparison.OrdinalIgnoreCase))
                    categories[name] = category;
            }
        }
        catch (Exception ex) when (ex is IOException or XmlException) { }

        // A missing or malformed file yields an empty map, and the import then proceeds with no
        // categories.
        return categories;
    }

    private sealed record Prepared(byte[] Bytes, string Extension);

    /// <summary>
    /// Scaled into the edge and under the byte ceiling, a gif passed on as it is,
    /// or nothing usable.
    /// </summary>
    private static Prepared? Prepare(byte[] data, string extension)
    {
        // Empty data is refused alongside oversized data; Why reports it as unreadable because
        // zero is within the ceiling.
        if (data.Length > MaxBytes || data.Length == 0) return null;

        // A gif is sent as it is: re-encoding it only freezes the animation.
        if (Is(extension, ".gif")) return new Prepared(data, ".gif");

        var measured = ImageTools.Measure(data);

        // A zero width or height ends preparation with null, so the add is refused.
        if (measured.Width == 0 || measured.Height == 0) return null;

        // A picture inside the edge and not a bitmap is kept as it is; anything
        // else is scaled to a png.
        if (Math.Max(measured.Width, measured.Height) <= MaxEdge && !Is(extension, ".bmp"))
            return new Prepared(data, extension);

        // Example: a 300 by 200 jpg exceeds 256, and a 100 by 100 bmp is a bitmap; both are scaled
        // and stored as png. A null from Scale makes the whole add fail.
        var scaled = ImageTools.Scale(data, MaxEdge);
        return scaled is null ? null : new Prepared(scaled, ".png");
    }

    /// <summary>
    /// Only called after a refusal, so a size within the ceiling means the data could not be read
    /// as a picture.
    /// </summary>
    private static string Why(long size) => size <= MaxBytes
        ? "that is not a picture this can read"
        : $"that is {ImageTools.FormatSize(size)}, past the {ImageTools.FormatSize(MaxBytes)} "
        + $"an emoji may be -- it would be sent again every time you use it";

    /// <remarks>
    /// Counts up from 2 until the name with its extension is free.
    /// </remarks>
    private string UniqueName(string stem, string extension)
    {
        stem = Clean(stem);

        var name = stem + extension;
        var next = 2;

        // Example: with smile.png and smile-2.png present, the loop yields smile-3.png. The check
        // is against files on disk, not against the catalog.
        while (File.Exists(Path.Combine(_folder, name)))
            name = $"{stem}-{next++}{extension}";

        return name;
    }

    /// <summary>
    /// The stem without characters a file name cannot hold, at most 60 long.
    /// </summary>
    private static string Clean(string stem)
    {
        // Invalid characters are dropped rather than replaced.
        var cleaned = new string(stem.Where(c => !Path.GetInvalidFileNameChars().Contains(c)).ToArray()).Trim();

        // A stem left empty gets a name stamped to the second; UniqueName adds a number if two
        // such names fall in the same second.
        if (cleaned.Length == 0) cleaned = $"emoji-{DateTime.Now:yyyyMMdd-HHmmss}";

        // The 60-character cut applies to the stem only, before the extension and any counter are
        // added.
        return cleaned.Length > 60 ? cleaned[..60] : cleaned;
    }

    private bool HasCategory(string name) => _categories.Any(c => Same(c, name));

    /// <summary>
    /// Only called after HasCategory succeeds, so First always finds a match.
    /// </summary>
    private string Canonical(string name) => _categories.First(c => Same(c, name));

    private static bool Same(string a, string b) => a.Equals(b, StringComparison.OrdinalIgnoreCase);

    private static bool Is(string extension, string wanted) =>
        extension.Equals(wanted, StringComparison.OrdinalIgnoreCase);

    private string CatalogPath => Path.Combine(_folder, CatalogFileName);

    /// <summary>
    /// The JSON shape of the catalog file: a Categories list and an Assignments map.
    /// </summary>
    private sealed class Catalog
    {
        public List<string> Categories { get; set; } = [];
        public Dictionary<string, string> Assignments { get; set; } = [];
    }

    /// <summary>
    /// A missing, unreadable or malformed catalog leaves categories empty, so every file loads as
    /// uncategorised.
    /// </summary>
    private void ReadCatalog()
    {
        try
        {
            if (!File.Exists(CatalogPath)) return;

            var catalog = JsonSerializer.Deserialize<Catalog>(File.ReadAllText(CatalogPath));

            if (catalog is null) return;

            // Blank names and names already held are skipped; the rest are trimmed.
            foreach (var name in catalog.Categories)
                if (!string.IsNullOrWhiteSpace(name) && !HasCategory(name)) _categories.Add(name.Trim());

            // Assignments are taken as stored; Load afterwards prunes those whose category or file
            // is missing.
            foreach (var (file, category) in catalog.Assignments) _assignments[file] = category;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException) { }
    }

    private void WriteCatalog()
    {
        try
        {
            Directory.CreateDirectory(_folder);

            // The whole catalog is rewritten from memory each time. A failed write is silent, and
            // memory keeps the change until the next Load rereads the disk.
            File.WriteAllText(CatalogPath, JsonSerializer.Serialize(new Catalog { Categories = _categories, Assignments = _assignments }, Json));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
