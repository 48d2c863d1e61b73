using System;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    ///  Describes a property or field of a device
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Class)]
    public class DescriptionAttribute : Attribute
    {
        public DescriptionAttribute(string text) { Text = text; }
        public string Text { get; }
    }

    /// <summary>
    ///  Describes a class of device with a title
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class AdvancedDescriptionAttribute : Attribute
    {
        public AdvancedDescriptionAttribute(string title, string text) { Title = title; Text = text; }
        public string Title { get; }
        public string Text { get; }
    }
}
