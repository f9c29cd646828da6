/*
 * Snapshot of patch download progress, both for the current file and for the whole run, with both
 * percentages derived from byte counts.
 */
namespace RaldaLio.Services
{
    public class PatchProgressInfo
    {
        public string FileName { get; set; } = string.Empty;

        public int CurrentFileIndex { get; set; }
        public int TotalFiles { get; set; }

        public long CurrentFileBytesDownloaded { get; set; }
        public long CurrentFileBytesTotal { get; set; }

        public long TotalBytesDownloaded { get; set; }
        public long TotalBytes { get; set; }

        /// <summary>
        /// Integer division truncates, so 999 of 1000 bytes gives 99. An unknown or zero total
        /// gives 0 instead of dividing by zero.
        /// </summary>
        public int CurrentFilePercent =>
            CurrentFileBytesTotal <= 0
                ? 0
                : (int)((CurrentFileBytesDownloaded * 100L) / CurrentFileBytesTotal);

        public int TotalPercent =>
            TotalBytes <= 0
                ? 0
                : (int)((TotalBytesDownloaded * 100L) / TotalBytes);
    }
}
