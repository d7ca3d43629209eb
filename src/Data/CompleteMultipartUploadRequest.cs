/*
 * Holds the parts sent to complete a multipart upload, in a shape XmlSerializer can write.
 */
using System.Xml.Serialization;

namespace PrilaNo.Data
{
    /// <summary>
    /// CompleteMultipartUploadRequest
    /// </summary>
    public class CompleteMultipartUploadRequest
    {
        #region Campos

        private CompleteMultipartUploadItem[] _items;

        #endregion

        #region Propriedades

        /// <summary>
        /// Each item is written as its own unqualified Part element, with no element wrapped around
        /// the array.
        /// </summary>
        [XmlElement("Part", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public CompleteMultipartUploadItem[] Items
        {
            get { return _items; }
            set { _items = value; }
        }

        #endregion
    }
}
