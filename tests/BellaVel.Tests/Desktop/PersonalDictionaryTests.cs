/*
 * The personal dictionary that spell checking skips: it keeps what is added, across a reload.
 */
using BellaVel.Desktop.Services;

namespace BellaVel.Tests.Desktop;

public class PersonalDictionaryTests
{
    [Fact]
    public void AddedWordIsKeptAcrossReloadAndInvalidOneIsRefused()
    {
        // A temporary folder for each run, deleted in finally, keeps the saved dictionary from
        // leaking into other tests.
        var folder = Directory.CreateTempSubdirectory("bellavel-dictionary").FullName;
        try
        {
            var dictionary = PersonalDictionary.Load(folder);
            Assert.False(dictionary.Contains("BellaVel"));
            // Add reports success and leaves problem null.
            Assert.True(dictionary.Add("BellaVel", out var problem));
            Assert.Null(problem);
            // A fresh Load from the same folder finds the word, so Add saves at once, and Contains
            // matches regardless of case.
            Assert.True(PersonalDictionary.Load(folder).Contains("bellavel"));

            // A two-word entry is refused with a problem message and is not saved.
            Assert.False(dictionary.Add("two words", out problem));
            Assert.NotNull(problem);
            Assert.False(PersonalDictionary.Load(folder).Contains("two words"));
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}
