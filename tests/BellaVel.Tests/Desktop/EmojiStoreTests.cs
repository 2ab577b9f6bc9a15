/*
 * The emoji window's collection: pictures imported from the old application with its categories,
 * and categories made, renamed and deleted, kept across a reload of the folder.
 */
using BellaVel.Desktop.Services;

namespace BellaVel.Tests.Desktop;

public class EmojiStoreTests : IDisposable
{
    /// <summary>A 1x1 GIF, which the store keeps as it is.</summary>
    private static readonly byte[] Gif = Convert.FromHexString(
        "47494638396101000100800000000000FFFFFF21F90401000000002C00000000010001000002024401003B");

    /// <summary>
    /// Each test instance gets its own temporary folder, which Dispose deletes.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("bellavel-emojis-").FullName;

    [Fact]
    public void ImportedPicturesAndTheirCategoriesAreKeptAcrossAReload()
    {
        // The old folder copies the old application's layout: pictures under MyEmojis and an
        // EmojiCategory.xmlData that puts cat.gif in Funny.
        string old = Path.Combine(_root, "old"), folder = Path.Combine(_root, "emojis");
        Directory.CreateDirectory(Path.Combine(old, "MyEmojis"));
        File.WriteAllBytes(Path.Combine(old, "MyEmojis", "cat.gif"), Gif);
        File.WriteAllBytes(Path.Combine(old, "MyEmojis", "dog.gif"), Gif);
        File.WriteAllText(Path.Combine(old, "EmojiCategory.xmlData"),
            "<List><EmojiCategoryClass><EmojiName>cat.gif</EmojiName><EmojiCategory>Funny</EmojiCategory></EmojiCategoryClass></List>");
        var store = new EmojiStore(folder);
        store.Load();

        // The first import takes both pictures in, and the second skips both; the tuple is read
        // here as (imported, skipped).
        Assert.Equal((2, 0), store.Import(old));
        Assert.Equal((0, 2), store.Import(old));
        // "funny" finds the category "Funny", and the call returns the new name.
        Assert.Equal("Kittens", store.RenameCategory("funny", "Kittens"));
        var dog = store.Load().Single(e => e.FileName == "dog.gif");
        store.CreateCategory("Dogs");
        // "dogs" goes to the category made as "Dogs", and the reload below shows that spelling.
        store.Assign(dog, "dogs");

        // A new store on the same folder proves that the pictures, categories and assignments were
        // written to disk.
        var reloaded = new EmojiStore(folder);
        Assert.Equal([("cat.gif", "Kittens"), ("dog.gif", "Dogs")], reloaded.Load().Select(e => (e.FileName, e.Category)));
        reloaded.DeleteCategory("Kittens");
        reloaded.Remove(dog);
        var left = Assert.Single(new EmojiStore(folder).Load());
        Assert.Equal("cat.gif", left.FileName);
        // Deleting its category leaves cat.gif in the collection with no category, while Remove
        // takes dog.gif out entirely.
        Assert.Null(left.Category);
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);
}
