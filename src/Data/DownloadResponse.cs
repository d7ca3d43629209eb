/*
 * Carries the length and two checksum strings reported for a download.
 */
namespace PrilaNo.Data
{
    public class DownloadResponse
    {
        #region Propriedades

        public long FileLength { get; set; }

        public string ContentMD5 { get; set; }

        public string ContentHash { get; set; }

        #endregion
    }
}
