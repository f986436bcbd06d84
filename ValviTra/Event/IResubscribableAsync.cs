/*
 * Unsubscribable subscription that can be re-established through an awaitable call.
 */
using System.Threading.Tasks;

namespace ValviTra.Event
{
    public interface IResubscribableAsync : IUnsubscribableAsync
	{
		Task<AccessResult> Resubscribe();
	}
}
