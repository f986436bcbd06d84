using System;

namespace ValviTra.Event
{
	/// <summary>
	/// A simple wrapper around an <see cref="Action">, primarily for the purposes of unsubscribing from an Event handler, which will not supporting unsubscribing.<br/>
	/// Useful for managing lifetimes of <see cref="IDisposable"/> objects since <see cref="IUnsubscribable"/> derives from <see cref="IDisposable">.
	/// </summary>
	internal class ActionBasedUnsubscribable : IUnsubscribable
	{
		private readonly Action action;

		/// <summary>
		/// A null action throws only when Unsubscribe runs.
		/// </summary>
		public ActionBasedUnsubscribable(Action action)
		{
			this.action = action;
		}

		/// <summary>
		/// Each call runs the action again. Repeated calls are not guarded.
		/// </summary>
		public void Unsubscribe()
		{
			action();
		}
	}
}
