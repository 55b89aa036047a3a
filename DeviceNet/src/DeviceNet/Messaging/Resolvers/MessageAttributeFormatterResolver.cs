/*
 * Finds a type's formatter from the MessageFormatterAttribute on that type and caches one instance
 * per type. The generic static class FormatterCache<T> builds the formatter the first time it is
 * touched, and every later GetFormatter<T> call returns that same field.
 */
using System;
using System.Reflection;

namespace DeviceNet.Messaging.Resolvers
{
    internal sealed class MessageAttributeFormatterResolver : IMessageFormatterResolver
    {
        public static IMessageFormatterResolver Instance = new MessageAttributeFormatterResolver();

        private MessageAttributeFormatterResolver()
        {
        }

        public IMessageFormatter<T> GetFormatter<T>()
        {
            return FormatterCache<T>.formatter;
        }

        private static class FormatterCache<T>
        {
            /// <summary>
            /// Stays null for types without the attribute, which GetFormatterWithVerify turns into
            /// FormatterNotRegisteredException.
            /// </summary>
            public static readonly IMessageFormatter<T> formatter;

            static FormatterCache()
            {
                var att = typeof(T).GetTypeInfo().GetCustomAttribute<MessageFormatterAttribute>();

                if (att != null)
                {
                    try
                    {
                        // An open generic formatter type is first closed over T, so one attribute
                        // can serve every closed form of a generic target.
                        if (att.FormatterType.IsGenericType && !att.FormatterType.GetTypeInfo().IsConstructedGenericType)
                        {
                            var newFormatter = att.FormatterType.MakeGenericType(typeof(T));
                            formatter = (IMessageFormatter<T>)Activator.CreateInstance(newFormatter, att.Arguments);
                        }
                        else
                        {
                            formatter = (IMessageFormatter<T>)Activator.CreateInstance(att.FormatterType, att.Arguments);
                        }
                    }
                    catch (Exception ex)
                    {
                        // This exception leaves the static constructor as a
                        // TypeInitializationException, and the cache for T then stays unusable for
                        // the rest of the process.
                        throw new InvalidOperationException("Can not create formatter from MessageFormatterAttribute, check the target formatter is public and has constructor with right argument. FormatterType:" + att.FormatterType.Name, ex);
                    }
                }
            }
        }
    }
}
