namespace PrilaNo.Data
{
    /// <summary>
    /// Holds image size and video details. The fields that do not apply to the media type are left
    /// at their defaults.
    /// </summary>
    public class MediaInfo
    {
        #region Propriedades

        /// <summary>
        /// Largura 
        /// </summary>
        public int ImagemLargura { get; set; }

        /// <summary>
        /// Altura 
        /// </summary>
        public int ImagemAltura { get; set; }

        /// <summary>
        /// Taxa de bits do vídeo
        /// </summary>
        public long VideoBitRate { get; set; }

        /// <summary>
        /// Quadros por segundo
        /// </summary>
        public float VideoFrameRate { get; set; }

        /// <summary>
        /// Duração do vídeo em segundos
        /// </summary>
        public float VideoDuracao { get; set; }

        /// <summary>
        /// Intervalo de Key Frames
        /// </summary>
        public int VideoKeyFrameIntervalo { get; set; }

        /// <summary>
        /// Codec do vídeo
        /// </summary>
        public string VideoCodec { get; set; }

        /// <summary>
        /// Tamanho do arquivo em bytes
        /// </summary>
        public long ArquivoTamanho { get; set; }

        #endregion
    }
}
