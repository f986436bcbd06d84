/*
 * Source that registers an event handler and returns a handle for unsubscribing asynchronously.
 */
namespace ValviTra.Event
{
    public interface ISubscribableAsync<T>
	{
		IUnsubscribableAsync Subscribe(System.EventHandler<EventArgsWrapper<T>> eventHandler);
	}
}
