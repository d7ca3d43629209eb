/*
 * Distinguishes image from video media, and each attribute pairs a one-letter key with a name.
 */
using Otimiza;

namespace PrilaNo
{
    public enum MediaTypeEnum
    {
        [EnumKeyValue("I", "Image")]
        Image,

        [EnumKeyValue("V", "Video")]
        Video
    }
}
