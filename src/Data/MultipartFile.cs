namespace PrilaNo.Data
{
    /// <summary>
    /// Names a repository and a file path inside it, given as a relative URI.
    /// </summary>
    public class MultipartFile
    {
        #region Propriedades

        /// <summary>
        /// Nome do repositório
        /// </summary>
        public string RepositorioNome { get; set; }

        /// <summary>
        /// Localização do arquivo
        /// </summary>
        public string ArquivoCaminhoRelativoUri { get; set; }

        #endregion
    }
}
