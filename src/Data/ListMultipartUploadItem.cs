/*
 * Describes one multipart upload in a listing: which object it targets, its upload id, when it
 * began, and how many parts and bytes have arrived so far.
 */
using System;

namespace PrilaNo.Data
{
    public class ListMultipartUploadItem
    {
        #region Campos

        private string _objectName;
        private string _uploadId;
        /// <summary>
        /// Defaults to DateTime.MinValue when no value is set.
        /// </summary>
        private DateTime _initiated;
        /// <summary>
        /// Counts parts, while BytesUploaded counts their combined size.
        /// </summary>
        private int _partsUploaded;
        /// <summary>
        /// A 64-bit count, so totals beyond about 2 GB do not overflow.
        /// </summary>
        private Int64 _bytesUploaded;

        #endregion

        #region Propriedades

        /// <summary>
        /// ObjectName
        /// </summary>
        public string ObjectName
        {
            get { return _objectName; }
            set { _objectName = value; }
        }

        /// <summary>
        /// UploadId
        /// </summary>
        public string UploadId
        {
            get { return _uploadId; }
            set { _uploadId = value; }
        }

        /// <summary>
        /// Initiated
        /// </summary>
        public DateTime Initiated
        {
            get { return _initiated; }
            set { _initiated = value; }
        }

        /// <summary>
        /// PartsUploaded
        /// </summary>
        public int PartsUploaded
        {
            get { return _partsUploaded; }
            set { _partsUploaded = value; }
        }

        /// <summary>
        /// BytesUploaded
        /// </summary>
        public Int64 BytesUploaded
        {
            get { return _bytesUploaded; }
            set { _bytesUploaded = value; }
        }

        #endregion
    }
}
