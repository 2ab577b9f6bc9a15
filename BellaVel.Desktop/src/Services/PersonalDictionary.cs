/*
 * The user's own words, which the spell checker must not flag. They are kept one a line in
 * dictionary.txt in the settings folder (SettingsMigration carries that file from the old folder).
 * Load reads the file once; Add checks the word, keeps it for this session and appends it to the
 * file, so it is still there after the next start.
 */
using BellaVel.Core.Localization;

namespace BellaVel.Desktop.Services;

/// <summary>Words added through "Add to dictionary", compared without regard to case.</summary>
public sealed class PersonalDictionary
{
    private const string FileName = "dictionary.txt";

    /// <summary>Longer than any word; a longer token is something pasted, not a word.</summary>
    private const int MaxWordLength = 64;

    private readonly string _path;
    private readonly HashSet<string> _words = new(StringComparer.OrdinalIgnoreCase);

    private PersonalDictionary(string path) => _path = path;

    /// <summary>The dictionary kept in a folder; an absent or unreadable file gives an empty one.</summary>
    public static PersonalDictionary Load(string folder)
    {
        var dictionary = new PersonalDictionary(Path.Combine(folder, FileName));
        try
        {
            if (File.Exists(dictionary._path))
            {
                foreach (var line in File.ReadAllLines(dictionary._path))
                {
                    if (IsWord(line.Trim()))
                    {
                        dictionary._words.Add(line.Trim());
                    }
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Spelling still works without the user's own words.
        }
        return dictionary;
    }

    public bool Contains(string word) => _words.Contains(word);

    /// <summary>
    /// Adds a word and saves it. False with a <paramref name="problem"/> when the word is not one
    /// word, or when the file could not be written (the word then holds for this session only).
    /// </summary>
    public bool Add(string word, out string? problem)
    {
        problem = null;
        word = word.Trim();
        if (!IsWord(word))
        {
            problem = UiText.F($"\"{word}\" was not added to the dictionary: a word has no spaces and at most {MaxWordLength} characters.");
            return false;
        }
        if (!_words.Add(word))
        {
            return true;
        }
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.AppendAllText(_path, word + Environment.NewLine);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            problem = UiText.F($"Could not save the dictionary: {ex.Message}");
            return false;
        }
    }

    private static bool IsWord(string word) =>
        word.Length is > 0 and <= MaxWordLength && !word.Any(c => char.IsWhiteSpace(c) || char.IsControl(c));
}
