namespace PrilaNo.Data
{
    /// <summary>
    /// Adds the destination file name to the length and hash data of DownloadResponse.
    /// </summary>
    public class DownloadFileResponse : DownloadResponse
    {
        /// <summary>
        /// Nome do arquivo destino
        /// </summary>
        public string FileName { get; set; }
    }
}
