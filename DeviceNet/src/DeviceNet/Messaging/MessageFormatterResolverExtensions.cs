/*
 * Adds a lookup that either returns the resolver's formatter for a type or throws.
 */
using System;

namespace DeviceNet.Messaging
{
    internal static class MessageFormatterResolverExtensions
    {
        public static IMessageFormatter<T> GetFormatterWithVerify<T>(this IMessageFormatterResolver resolver)
        {
            try
            {
                var formatter = resolver.GetFormatter<T>();
                if (formatter != null)
                    return formatter;
            }
            catch (TypeInitializationException ex)
            {
                // A formatter cache that fails in its static constructor surfaces here as
                // TypeInitializationException. Unwrapping to the innermost exception reports the
                // underlying cause.
                Exception e = ex;
                while (e.InnerException != null)
                    e = e.InnerException;
                throw e;
            }

            // Reached when the resolver returned null, meaning no formatter is known for T.
            throw new FormatterNotRegisteredException(typeof(T).FullName + " is not registered in this resolver. resolver:" + resolver.GetType().Name);
        }
    }

    internal class FormatterNotRegisteredException : Exception
    {
        public FormatterNotRegisteredException(string message) : base(message) { }
    }
}
