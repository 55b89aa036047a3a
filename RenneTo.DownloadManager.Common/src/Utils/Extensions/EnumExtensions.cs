using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace RenneTo.DownloadManager.Utils.Extensions
{
    public static class EnumExtensions
    {
        /// <summary>
        /// All members of the enum, in declaration order.
        /// </summary>
        public static List<TEnum> GetList<TEnum>() where TEnum : struct, Enum
        {
            return Enum.GetValues(typeof(TEnum)).Cast<TEnum>().ToList();
        }

        /// <summary>
        /// The member's [Description] text, or its name when it has none.
        /// </summary>
        public static string Description(this Enum value)
        {
            var member = value.GetType().GetField(value.ToString());
            var attribute = member?.GetCustomAttributes(typeof(DescriptionAttribute), false).OfType<DescriptionAttribute>().FirstOrDefault();
            return attribute?.Description ?? value.ToString();
        }
    }
}
