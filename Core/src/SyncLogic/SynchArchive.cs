/*
 * Wraps the path of a sync archive and reports the size of whatever lies at that path in
 * megabytes.
 */
using System.IO;
using APICommon.Common;

namespace Core.SyncLogic
{
    public class SynchArchive
    {
        public string Path { get; private set; }

        /// <summary>
        /// Archive size in Mb
        /// </summary>
        public double SizeInMb
        {
            // Recomputed through Utils.CalculateFolderSize on every read; a null path yields 0.
            get { return Path != null ? Utils.CalculateFolderSize(Path) : 0; }
        }

        public SynchArchive(string path)
        {
            Path = path;
        }
    }
}
