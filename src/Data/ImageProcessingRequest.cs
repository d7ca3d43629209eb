/*
 * Turns optional quality, width and height strings into numbers, works out which kinds of image
 * processing were asked for, and writes them back as a query-string fragment. Values that are
 * missing, cannot be parsed or are out of range count as not requested.
 */
using System;

namespace PrilaNo.Data
{
    /// <summary>
    /// Requisição de Processamento de Imagem
    /// </summary>
    public class ImageProcessingRequest
    {
        #region Campos

        private int _jpegQuality;
        private int _imageWidth;
        private int _imageHeight;

        #endregion

        #region Propriedades

        /// <summary>
        /// True only for qualities 1 through 99, so 0 (unset) and 100 both mean no recompression is
        /// asked for.
        /// </summary>
        public bool JpegQualityRequest
        {
            get { return _jpegQuality > 0 && _jpegQuality < 100; }
        }

        public int JpegQuality
        {
            get { return _jpegQuality; }
            set { _jpegQuality = value; }
        }

        /// <summary>
        /// One positive dimension is enough, so the other side may stay 0.
        /// </summary>
        public bool ResizeRequest
        {
            get { return _imageWidth > 0 || _imageHeight > 0; }
        }

        public int ImageWidth
        {
            get { return _imageWidth; }
            set { _imageWidth = value; }
        }

        public int ImageHeight
        {
            get { return _imageHeight; }
            set { _imageHeight = value; }
        }

        public bool Requested
        {
            get { return ResizeRequest || JpegQualityRequest; }
        }

        #endregion

        #region Construtores

        public ImageProcessingRequest()
        {

        }

        /// <summary>
        /// Nova requisição de processamento de imagem
        /// </summary>
        /// <param name="qualityRequest">q</param>
        /// <param name="widthRequest">w</param>
        /// <param name="heightRequest">h</param>
        public ImageProcessingRequest(string qualityRequest, string widthRequest, string heightRequest)
        {
            // TryParse sets the field to 0 when parsing fails, so input like "abc" counts as not
            // requested and does not throw.
            if (!String.IsNullOrEmpty(qualityRequest))
            {
                Int32.TryParse(qualityRequest, out _jpegQuality);
            }

            if (!String.IsNullOrEmpty(widthRequest))
            {
                Int32.TryParse(widthRequest, out _imageWidth);
            }

            if (!String.IsNullOrEmpty(heightRequest))
            {
                Int32.TryParse(heightRequest, out _imageHeight);
            }
        }

        #endregion

        #region Métodos

        public string GetRequestParameters()
        {
            // Each requested value adds an ampersand-prefixed pair, and the ampersands at the ends
            // are then trimmed. For example, quality 80, width 0 and height 150 give
            // "&q=80&h=150", which becomes "q=80&h=150". When nothing is requested the result is
            // an empty string.
            return ((JpegQualityRequest ? String.Format("&q={0}", JpegQuality) : String.Empty) + (ImageWidth > 0 ? String.Format("&w={0}", ImageWidth) : String.Empty) + (ImageHeight > 0 ? String.Format("&h={0}", ImageHeight) : String.Empty)).Trim('&');
        }

        #endregion
    }
}
