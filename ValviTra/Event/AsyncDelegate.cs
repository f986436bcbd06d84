/*
 * Generic holder for an awaitable event handler that takes a sender and wrapped arguments.
 */
using System.Threading.Tasks;

namespace ValviTra.Event
{
    public static class AsyncDelegate<S, T>
	{
        public delegate Task AsyncHandler(S sender, EventArgsWrapper<T> args);
    }
}
