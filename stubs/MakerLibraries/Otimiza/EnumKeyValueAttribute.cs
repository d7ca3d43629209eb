// Stand-in for the maker's Otimiza library, which no registry serves: only what src/ calls.
using System;

namespace Otimiza
{
    /// <summary>
    /// Gives an enum member a key and a display value.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class EnumKeyValueAttribute : Attribute
    {
        public string Key { get; }

        public string Value { get; }

        public EnumKeyValueAttribute(string key, string value)
        {
            Key = key;
            Value = value;
        }
    }
}
