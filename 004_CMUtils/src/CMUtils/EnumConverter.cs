using System;

namespace CMUtils
{
    /// <summary>
    /// Turns a stored number (byte, short, int, char code) back into a member of enum T.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public static class EnumConverter<T> where T : struct
    {
        /// <summary>
        /// Returns the member with that value; null, for a value that was not stored, gives
        /// default(T).
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static T ToEnum(int? value)
        {
            if (value == null)
                return default(T);
            return (T)Enum.ToObject(typeof(T), value.Value);
        }
    }
}
