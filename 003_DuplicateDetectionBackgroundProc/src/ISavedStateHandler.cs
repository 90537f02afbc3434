/*
 * Stores, loads and clears saved state held as one string.
 */
namespace DuplicateDetection.BackgroundProcessor.Operations
{
    public interface ISavedStateHandler
    {
        void Store(string content);
        string Load();
        void ClearSavedState();
    }
}
