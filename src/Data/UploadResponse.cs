/*
 * Holds three strings describing an upload: the object name, a key and a hash.
 */
namespace PrilaNo.Data
{
    public class UploadResponse
    {
        #region Campos

        private string _objectName;
        private string _key;
        private string _hash;

        #endregion

        #region Propriedades

        public string ObjectName
        {
            get { return _objectName; }
            set { _objectName = value; }
        }

        public string Key
        {
            get { return _key; }
            set { _key = value; }
        }

        /// <summary>
        /// The algorithm behind this hash is not fixed here, and HashEnum lists both MD5 and SHA1.
        /// </summary>
        public string Hash
        {
            get { return _hash; }
            set { _hash = value; }
        }

        #endregion
    }
}
