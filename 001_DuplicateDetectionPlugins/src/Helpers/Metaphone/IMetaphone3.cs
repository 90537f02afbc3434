/*
 * Contract for loading a word, encoding it and reading two results.
 */
namespace DuplicateDetection.Plugins.Helpers.Metaphone
{
    public interface IMetaphone3
    {
        void SetWord(string word);
        void Encode();
        string GetMetaph();
        string GetAlternateMetaph();
    }
}
