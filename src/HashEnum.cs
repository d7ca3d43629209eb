using Otimiza;

namespace PrilaNo
{
    public enum HashEnum
    {
        /// <summary>
        /// The first attribute value is the key and the second is the display value.
        /// </summary>
        [EnumKeyValueAttribute("MD5", "MD5")]
        MD5,

        [EnumKeyValueAttribute("SHA1", "SHA1")]
        SHA1,
    }
}
