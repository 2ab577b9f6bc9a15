/*
 * Checks spelling through the Windows spell-checking API. Create asks the system's spell checker
 * factory for a checker of one language, falling back to another dialect of the same language,
 * and to no checker at all where Windows has none, so a missing dictionary never stops typing.
 * Check turns the API's errors into Misspelling records and Suggest reads its suggestions; both
 * go through one lock, since checks run on worker threads while the menu asks on the UI thread.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace BellaVel.Desktop.Services;

/// <summary>
/// One flagged word, as the Windows spell checker reports it: where it stands in the text, whether
/// it is a repeated word to delete, and the replacement the checker is sure of, if any.
/// </summary>
public sealed record Misspelling(int Start, int Length, bool IsRepeat = false, string? Replacement = null)
{
    /// <summary>The index just after the word.</summary>
    public int End => Start + Length;
}

/// <summary>A spell checker for one language.</summary>
public sealed class SpellingEngine
{
    private readonly ISpellChecker? _checker;
    private readonly Lock _gate = new();

    private SpellingEngine(ISpellChecker? checker) => _checker = checker;

    /// <summary>
    /// The checker for a language tag such as "en-US". Where Windows has no dictionary for it, an
    /// engine that finds nothing.
    /// </summary>
    public static SpellingEngine Create(string language)
    {
        try
        {
            var factory = (ISpellCheckerFactory)new SpellCheckerFactory();
            var tag = Supported(factory, language);
            return new SpellingEngine(tag is null ? null : factory.CreateSpellChecker(tag));
        }
        catch (Exception ex) when (ex is COMException or InvalidCastException or ArgumentException)
        {
            return new SpellingEngine(null);
        }
    }

    /// <summary>The language itself if supported, else the first supported tag of its family.</summary>
    private static string? Supported(ISpellCheckerFactory factory, string language)
    {
        if (language.Length > 0 && factory.IsSupported(language) != 0)
        {
            return language;
        }
        var family = language.Split('-')[0];
        foreach (var tag in Read(factory.SupportedLanguages, int.MaxValue))
        {
            if (tag.Split('-')[0].Equals(family, StringComparison.OrdinalIgnoreCase))
            {
                return tag;
            }
        }
        return null;
    }

    /// <summary>The misspelled and repeated words of the text, in reading order.</summary>
    public IReadOnlyList<Misspelling> Check(string text)
    {
        var found = new List<Misspelling>();
        if (_checker is null)
        {
            return found;
        }
        lock (_gate)
        {
            var errors = _checker.Check(text);
            while (errors.Next(out var error) == 0)
            {
                var action = error.CorrectiveAction;
                found.Add(new Misspelling((int)error.StartIndex, (int)error.Length,
                    action == CorrectiveAction.Delete,
                    action == CorrectiveAction.Replace ? error.Replacement : null));
            }
        }
        return found;
    }

    /// <summary>Up to <paramref name="max"/> suggested spellings of a word, best first.</summary>
    public IReadOnlyList<string> Suggest(string word, int max)
    {
        if (_checker is null || max <= 0)
        {
            return [];
        }
        lock (_gate)
        {
            return Read(_checker.Suggest(word), max);
        }
    }

    private static List<string> Read(IEnumString? strings, int max)
    {
        var result = new List<string>();
        var one = new string[1];
        while (strings is not null && result.Count < max && strings.Next(1, one, IntPtr.Zero) == 0)
        {
            result.Add(one[0]);
        }
        return result;
    }

    // -- the Windows spell-checking API (spellcheck.h) ------------------------------------------

    [ComImport, Guid("7AB36653-1796-484B-BDFA-E74F1DB7C1DC")]
    private class SpellCheckerFactory
    {
    }

    [ComImport, Guid("8E018A9D-2415-4677-BF08-794EA61F94BB"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ISpellCheckerFactory
    {
        IEnumString SupportedLanguages { get; }

        int IsSupported([MarshalAs(UnmanagedType.LPWStr)] string languageTag);

        ISpellChecker CreateSpellChecker([MarshalAs(UnmanagedType.LPWStr)] string languageTag);
    }

    [ComImport, Guid("B6FD0B71-E2BC-4653-8D05-F197E412770B"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ISpellChecker
    {
        string LanguageTag { [return: MarshalAs(UnmanagedType.LPWStr)] get; }

        IEnumSpellingError Check([MarshalAs(UnmanagedType.LPWStr)] string text);

        IEnumString Suggest([MarshalAs(UnmanagedType.LPWStr)] string word);
    }

    [ComImport, Guid("803E3BD4-2828-4410-8290-418D1D73C762"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IEnumSpellingError
    {
        /// <summary>S_OK with an error, S_FALSE at the end.</summary>
        [PreserveSig]
        int Next(out ISpellingError value);
    }

    [ComImport, Guid("B7C82D61-FBE8-4B47-9B27-6C0D2E0DE0A3"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ISpellingError
    {
        uint StartIndex { get; }

        uint Length { get; }

        CorrectiveAction CorrectiveAction { get; }

        string Replacement { [return: MarshalAs(UnmanagedType.LPWStr)] get; }
    }

    private enum CorrectiveAction
    {
        None = 0,
        GetSuggestions = 1,
        Replace = 2,
        Delete = 3,
    }
}
