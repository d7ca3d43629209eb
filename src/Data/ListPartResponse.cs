/*
 * Wraps a listing of the parts of one multipart upload.
 */
using System.Xml.Serialization;

namespace PrilaNo.Data
{
    public class ListPartResponse
    {
        #region Campos

        private ListPartItem[] _items;

        #endregion

        #region Propriedades

        /// <summary>
        /// Each unqualified Part element directly under the root becomes one item.
        /// </summary>
        [XmlElement("Part", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public ListPartItem[] Items
        {
            get { return _items; }
            set { _items = value; }
        }

        #endregion
    }
}
