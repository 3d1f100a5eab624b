/*
 * Reflection helpers that read DescriptionAttribute, ObsoleteAttribute and EnumOrderAttribute from
 * enum members. Two XAML markup extensions build on them: each turns an enum type into an array of
 * EnumMember pairs (the value and its display text) for use as an ItemsSource. Both drop obsolete
 * members. EnumExtensionWpf keeps the order of Enum.GetValues, sorted by underlying value, while
 * EnumExtensionWithOrderWpf sorts by EnumOrderAttribute.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Markup;

using CMUtils;

namespace VelriRia
{
    public static class EnumExtension
    {
        public static string GetDescription(this Enum value)
        {
            // The field is found by the value's name, so this expects value to be a single named
            // member of its enum.
            var attributtes = value.GetType().GetField(value.ToString())
                .GetCustomAttributes(typeof(DescriptionAttribute), false).FirstOrDefault();
            var attribute = attributtes as DescriptionAttribute;

            // Members without a description display their identifier.
            if (attribute == null)
            {
                return value.ToString();
            }

            return attribute.Description;
        }

        /// <summary>
        /// True only when the member is marked [Obsolete], whatever its message or error flag.
        /// </summary>
        public static bool GetObsolote(this Enum value)
        {
            var attributtes = value.GetType().GetField(value.ToString())
                .GetCustomAttributes(typeof(ObsoleteAttribute), false).FirstOrDefault();
            var attribute = attributtes as ObsoleteAttribute;

            if (attribute == null)
            {
                return false;
            }

            return true;
        }

        public static int GetOrder(this Enum value)
        {
            var attributtes = value.GetType().GetField(value.ToString())
                .GetCustomAttributes(typeof(EnumOrderAttribute), false).FirstOrDefault();
            var attribute = attributtes as EnumOrderAttribute;

            if (attribute == null)
            {
                // Unordered members get 0, so they sort ahead of any member with a positive order.
                return 0;
            }

            return attribute.Order;
        }
    }
    public class EnumExtensionWithOrderWpf : MarkupExtension
    {
        public class EnumMember
        {
            public string Description { get; set; }
            public Object Value { get; set; }
        }
        public EnumExtensionWithOrderWpf(Type enumType)
        {
            this._enumType = enumType;
        }
        /// <summary>
        /// OrderBy is stable, so equal orders keep value order. With A=0 [Order 2], B=1 (no
        /// attribute) and C=2 [Order 1], the result is B, C, A.
        /// </summary>
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            //Linq... to build a sorted list of EnumMembers
            return Enum.GetValues(this._enumType).Cast<object>().Where((enumValue) => !((Enum)enumValue).GetObsolote()).
                OrderBy((enumValue) => ((Enum)enumValue).GetOrder()).
                Select((enumValue) => new EnumMember
                {
                    Value = enumValue,
                    Description = ((Enum)enumValue).GetDescription()
                }).ToArray();
        }

        /// <summary>
        /// Unlike ProvideValue, this keeps obsolete members, throws ArgumentException for non-enum
        /// types, and defers the query until it is enumerated.
        /// </summary>
        public IEnumerable<EnumMember> GetWithOrder(Type type)
        {
            //check if this is an enum
            if (!type.IsEnum)
                throw new ArgumentException("Type must be an enum");

            //return an enumeration of sorted enum descriptions
            return type.GetFields()      //get the enum fields
                       .Where(field => field.IsStatic) //enums are static
                       .Select(fieldInfo => new
                       {
                           fieldInfo,
                           attribute =
                               (EnumOrderAttribute)Attribute.GetCustomAttribute(fieldInfo,
                                   typeof(EnumOrderAttribute)) //select the attribute.
                       })
                       .Select(@field => new
                       {
                           name = @field.fieldInfo.Name,
                           order = @field.attribute == null ? default(int) : @field.attribute.Order,
                           description = ((Enum)@field.fieldInfo.GetValue(null)).GetDescription(),
                           value = @field.fieldInfo.GetValue(@field.fieldInfo)
                       }) //make the anonymous type
                       .OrderBy(@field => @field.order) //sort by the ordering parameter
                       .Select(field => new EnumMember()
                       {
                           Value = field.value,
                           Description = field.description
                       }); //return the display names AND the assocated value
        }

        private readonly Type _enumType;
    }
    public class EnumExtensionWpf : MarkupExtension
    {
        public class EnumMember
        {
            public string Description { get; set; }
            public Object Value { get; set; }
        }
        public EnumExtensionWpf(Type enumType)
        {
            this._enumType = enumType;
        }
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            // No sorting: members come out in Enum.GetValues order, ascending by underlying value,
            // with obsolete ones removed.
            return Enum.GetValues(this._enumType).Cast<object>().Where((enumValue) => !((Enum)enumValue).GetObsolote()).Select((enumValue) => new EnumMember
            {
                Value = enumValue,
                Description = ((Enum)enumValue).GetDescription()
            }).ToArray();
        }

        private readonly Type _enumType;
    }
}
