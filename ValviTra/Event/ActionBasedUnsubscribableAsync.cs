using System;
using System.Threading.Tasks;

namespace ValviTra.Event
{
	/// <summary>
	/// A simple wrapper around an <see cref="Action">, primarily for the purposes of unsubscribing from an Event handler, which will not supporting unsubscribing.<br/>
	/// Useful for managing lifetimes of <see cref="IDisposable"/> objects since <see cref="IUnsubscribableAsync"/> derives from <see cref="IDisposable">.
	/// </summary>
	public class ActionBasedUnsubscribableAsync : IUnsubscribableAsync
	{
		private Func<Task> unsubscribe;

		public ActionBasedUnsubscribableAsync(Func<Task> unsubscribe)
		{
			this.unsubscribe = unsubscribe;
		}
		public ActionBasedUnsubscribableAsync(Action unsubscribe)
		{
			this.unsubscribe = async () => await Task.Run(unsubscribe);
		}

		public async Task UnsubscribeAsync()
		{
			await unsubscribe();
		}
	}
}
