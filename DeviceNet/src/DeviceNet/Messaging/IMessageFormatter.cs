/*
 * Converts typed data to and from Message objects, with a resolver that supplies the formatter for
 * a given type.
 */
namespace DeviceNet.Messaging
{
	internal interface IMessageFormatterResolver
	{
		IMessageFormatter<T> GetFormatter<T>();
	}

	internal interface IMessageFormatter<T>
	{
		Message Serialize(T data);
		T Deserialize(Message message);
	}
}
