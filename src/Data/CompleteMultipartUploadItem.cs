namespace PrilaNo.Data
{
    /// <summary>
    /// Item do Complete Multipart Upload
    /// </summary>
    public class CompleteMultipartUploadItem
    {
        #region Campos

        /// <summary>
        /// Part identifiers are kept as strings, so their values are sent exactly as given, with no
        /// numeric check.
        /// </summary>
        private string _partId;
        private string _partNumber;

        #endregion

        #region Propriedades

        /// <summary>
        /// PartId
        /// </summary>
        public string PartId
        {
            get { return _partId; }
            set { _partId = value; }
        }

        /// <summary>
        /// PartNumber
        /// </summary>
        public string PartNumber
        {
            get { return _partNumber; }
            set { _partNumber = value; }
        }

        #endregion
    }
}
