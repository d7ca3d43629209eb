/*
 * Wraps a listing of multipart uploads so XmlSerializer can read it.
 */
using System.Xml.Serialization;

namespace PrilaNo.Data
{
    public class ListMultipartUploadResponse
    {
        #region Campos

        private ListMultipartUploadItem[] _items;

        #endregion

        #region Propriedades

        /// <summary>
        /// Each repeated unqualified Multipart element directly under the root becomes one array
        /// item.
        /// </summary>
        [XmlElement("Multipart", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public ListMultipartUploadItem[] Items
        {
            get { return _items; }
            set { _items = value; }
        }

        #endregion
    }
}
