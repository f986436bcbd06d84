/*
 * Handle whose Unsubscribe ends a subscription synchronously.
 */
namespace ValviTra.Event
{
    public interface IUnsubscribable
	{
		void Unsubscribe();
	}
}
