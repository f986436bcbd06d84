/*
 * Unsubscribable subscription that can also be re-established, reporting the outcome
 * synchronously.
 */
namespace ValviTra.Event
{
    public interface IResubscribable : IUnsubscribable
	{
		AccessResult Resubscribe();
	}
}
