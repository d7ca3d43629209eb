namespace PrilaNo.Data
{
    /// <summary>
    /// Resposta do Upload de arquivo
    /// </summary>
    public class UploadFileResponse
    {
        #region Properties

        /// <summary>
        /// Quantidade de bytes transferidos
        /// </summary>
        public long Transferred { get; set; }

        /// <summary>
        /// Id da parte do arquivo
        /// </summary>
        public string PartId { get; set; }

        /// <summary>
        /// Hash do arquivo
        /// </summary>
        public string Hash { get; set; }

        #endregion Properties
    }
}
