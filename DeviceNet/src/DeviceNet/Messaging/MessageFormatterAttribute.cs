/*
 * Marks a type or member with the formatter class to use for it, plus optional constructor
 * arguments. Only one attribute is allowed per target, and subclasses inherit it.
 */
using System;

namespace DeviceNet.Messaging
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Interface, Inherited = true, AllowMultiple = false)]
    internal class MessageFormatterAttribute : Attribute
    {
        public Type FormatterType { get; private set; }
        public object[] Arguments { get; private set; }

        public MessageFormatterAttribute(Type formatterType)
        {
            // With this constructor Arguments stays null, so Activator.CreateInstance in the
            // resolver calls the formatter's parameterless constructor.
            FormatterType = formatterType;
        }

        public MessageFormatterAttribute(Type formatterType, params object[] arguments)
        {
            FormatterType = formatterType;
            Arguments = arguments;
        }
    }
}
