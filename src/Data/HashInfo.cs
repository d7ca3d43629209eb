namespace PrilaNo.Data
{
    /// <summary>
    /// Pairs a file hash with the file size in bytes.
    /// </summary>
    public class HashInfo
    {
        #region Propriedades

        /// <summary>
        /// Hash do arquivo
        /// </summary>
        public string Hash { get; set; }

        /// <summary>
        /// Tamanho do arquivo em bytes
        /// </summary>
        public long ArquivoTamanho { get; set; }

        #endregion
    }
}
