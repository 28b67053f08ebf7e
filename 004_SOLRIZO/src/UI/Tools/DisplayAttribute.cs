using System;
using System.ComponentModel;
using System.Reflection;

namespace SOLRIZO.UI.Tools
{
    /// <summary>
    /// Display text of an enum member, read back by GetDescription. It is a DescriptionAttribute,
    /// so members marked [Description] read the same way.
    /// </summary>
    [AttributeUsage(AttributeTargets.All)]
    public sealed class DisplayAttribute : DescriptionAttribute
    {
        public DisplayAttribute(string display) : base(display) { }
    }

    /// <summary>
    /// Layout hint for an enum selector.
    /// </summary>
    public enum FlowDirection
    {
        LeftToRight,
        RightToLeft,
        Grid,
    }

    public static class EnumExtensions
    {
        /// <summary>
        /// The [Display] or [Description] text of the member, else its name.
        /// </summary>
        public static string GetDescription(this Enum value)
        {
            if (value == null) return null;
            FieldInfo field = value.GetType().GetField(value.ToString());
            var attribute = field?.GetCustomAttribute<DescriptionAttribute>(false);
            return attribute != null ? attribute.Description : value.ToString();
        }
    }
}
