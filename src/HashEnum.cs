/*
 * Enumerates two hash algorithms, MD5 and SHA1, and each attribute repeats the name as both key
 * and value.
 */
using Otimiza;

namespace PrilaNo
{
    public enum HashEnum
    {
        [EnumKeyValue("MD5", "MD5")]
        MD5,

        [EnumKeyValue("SHA1", "SHA1")]
        SHA1,
    }
}
