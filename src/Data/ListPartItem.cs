/*
 * Describes one uploaded part of a multipart upload: its id, its number, its size in bytes and its
 * hash.
 */
using System;

namespace PrilaNo.Data
{
    public class ListPartItem
    {
        #region Campos

        private string _partId;
        /// <summary>
        /// The part number is a string, as in CompleteMultipartUploadItem, so a listed part can be
        /// copied into a completion item without conversion.
        /// </summary>
        private string _partNumber;
        private Int64 _bytesUploaded;
        private string _partHash;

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

        /// <summary>
        /// A 64-bit size, so large parts cannot overflow the count.
        /// </summary>
        public Int64 BytesUploaded
        {
            get { return _bytesUploaded; }
            set { _bytesUploaded = value; }
        }

        public string PartHash
        {
            get { return _partHash; }
            set { _partHash = value; }
        }
        
        #endregion
    }
}
