namespace PrilaNo.Data
{
    /// <summary>
    /// Key and hash the service returns for one uploaded part.
    /// </summary>
    public class UploadPartResponse
    {
        #region Propriedades

        /// <summary>
        /// Key do arquivo
        /// </summary>
        public string Key { get; set; }

        /// <summary>
        /// Hash do arquivo
        /// </summary>
        public string Hash { get; set; }

        #endregion
    }
}
