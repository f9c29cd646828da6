/*
 * Outcome of a patch check, keeping missing and outdated entries apart while counting and merging
 * them for download.
 */
using System.Collections.Generic;

namespace RaldaLio.Models;

public class PatchCheckResult
{
    public List<PatchFileEntry> MissingFiles { get; set; } = new();
    public List<PatchFileEntry> OutdatedFiles { get; set; } = new();

    public int TotalFilesToDownload => MissingFiles.Count + OutdatedFiles.Count;

    /// <summary>
    /// Builds a new list with missing entries first, then outdated; an entry present in both lists
    /// appears twice, as in TotalFilesToDownload.
    /// </summary>
    public List<PatchFileEntry> GetFilesToDownload()
    {
        var files = new List<PatchFileEntry>();
        files.AddRange(MissingFiles);
        files.AddRange(OutdatedFiles);
        return files;
    }
}
