/*
 * Holds the two strings given when a multipart upload is started: the name of the target object
 * and the id assigned to the upload.
 */
namespace PrilaNo.Data
{
    /// <summary>
    /// Resposta da inicialização de upload de arquivo
    /// </summary>
    public class InitializeMultipartUploadResponse
    {
        #region Campos

        private string _objectName;
        private string _uploadId;

        #endregion

        #region Propriedades

        public string ObjectName
        {
            get { return _objectName; }
            set { _objectName = value; }
        }

        public string UploadId
        {
            get { return _uploadId; }
            set { _uploadId = value; }
        }

        #endregion
    }
}
