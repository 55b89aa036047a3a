/*
 * Turns values into Messages and back by delegating to the formatter that a resolver supplies for
 * the value's type. Default uses the attribute-based resolver.
 */
namespace DeviceNet.Messaging
{
    internal sealed class MessageSerializer
    {
        public static readonly MessageSerializer Default = new MessageSerializer(Resolvers.MessageAttributeFormatterResolver.Instance);

        private readonly IMessageFormatterResolver resolver;

        public MessageSerializer(IMessageFormatterResolver resolver)
        {
            this.resolver = resolver;
        }

        public Message Serialize<T>(in T data)
        {
            // Throws FormatterNotRegisteredException when T has no formatter.
            return resolver.GetFormatterWithVerify<T>().Serialize(data);
        }

        public T Deserialize<T>(Message message)
        {
            return resolver.GetFormatterWithVerify<T>().Deserialize(message);
        }
    }
}
