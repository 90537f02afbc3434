using System;
using System.IO;
using DuplicateDetection.BackgroundProcessor.Operations;

namespace DuplicateDetection.BackgroundService
{
    /// <summary>
    /// Keeps the running job's saved state in a file per organization and build, in the folder the setting
    /// SavedStateFolder names (default: SavedState under the working directory).
    /// </summary>
    public class FileSavedStateHandler : ISavedStateHandler
    {
        public const string FolderSetting = "SavedStateFolder";

        public FileSavedStateHandler(Guid organizationId)
        {
            var version = typeof(FileSavedStateHandler).Assembly.GetName().Version;
            FilePath = Path.Combine(Folder(), $"savedstate-{organizationId}-{version}.json");
        }

        public string FilePath { get; }

        public bool HasSavedState => File.Exists(FilePath) && new FileInfo(FilePath).Length > 0;

        public void Store(string content)
        {
            // Written beside the file and then moved over it, so a stop half-way leaves the last whole state.
            var temporary = FilePath + ".tmp";
            File.WriteAllText(temporary, content);
            File.Move(temporary, FilePath, true);
        }

        public string Load()
        {
            return File.Exists(FilePath) ? File.ReadAllText(FilePath) : null;
        }

        public void ClearSavedState()
        {
            File.Delete(FilePath);
        }

        /// <summary>
        /// Older builds shared one file per organization. When this build has no saved state and that file belongs to a
        /// live job, it becomes this build's file.
        /// </summary>
        public void AdoptLegacyFile(Guid organizationId, Func<string, bool> belongsToLiveJob)
        {
            var legacyPath = Path.Combine(Folder(), $"savedstate-{organizationId}.json");
            if (HasSavedState || !File.Exists(legacyPath))
            {
                return;
            }

            var content = File.ReadAllText(legacyPath);
            if (belongsToLiveJob(content))
            {
                Store(content);
                File.Delete(legacyPath);
            }
        }

        private static string Folder()
        {
            var folder = Path.GetFullPath(AppConfig.GetSetting(FolderSetting) ?? "SavedState");
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
