using System;

namespace CMUtils
{
    /// <summary>
    /// The place of an enum member in lists shown to the user, where it differs from the member's
    /// value. Members without it come first.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class EnumOrderAttribute : Attribute
    {
        public int Order { get; set; }
    }
}
