using Otimiza;

namespace PrilaNo
{
    public enum MediaTypeEnum
    {
        /// <summary>
        /// The single-letter keys "I" and "V" are the codes for the two media types.
        /// </summary>
        [EnumKeyValueAttribute("I", "Image")]
        Image,

        [EnumKeyValueAttribute("V", "Video")]
        Video
    }
}
