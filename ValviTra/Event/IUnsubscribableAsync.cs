/*
 * Handle that ends a subscription through an awaitable call.
 */
using System.Threading.Tasks;

namespace ValviTra.Event
{
    public interface IUnsubscribableAsync
	{
		Task UnsubscribeAsync();
	}
}
