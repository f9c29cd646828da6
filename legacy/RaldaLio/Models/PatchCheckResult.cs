/*
 * Collects the files a patch check found missing or outdated, and merges both lists into one
 * download list.
 */
using System.Collections.Generic;

namespace RaldaLio.Models
{
    public class PatchCheckResult
    {
        public List<PatchFileEntry> MissingFiles { get; set; } = new();
        public List<PatchFileEntry> OutdatedFiles { get; set; } = new();

        public int TotalFilesToDownload => MissingFiles.Count + OutdatedFiles.Count;

        /// <summary>
        /// Builds a new list on each call, with missing files first and then outdated ones. An
        /// entry that is in both lists appears twice.
        /// </summary>
        public List<PatchFileEntry> GetFilesToDownload()
        {
            var files = new List<PatchFileEntry>();
            files.AddRange(MissingFiles);
            files.AddRange(OutdatedFiles);
            return files;
        }
    }
}
