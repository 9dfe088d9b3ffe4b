/*
 * Parses an enum name case-insensitively. An unknown or null name gives default(T); for example,
 * "SPACER" as WordType gives Spacer.
 */
using System;

namespace Dravevik.Utils
{
    public static class EnumHelper
    {
        public static T Parse<T>(string value) where T : struct
        {
            Enum.TryParse(value, true, out T type);
            return type;
        }
    }
}
