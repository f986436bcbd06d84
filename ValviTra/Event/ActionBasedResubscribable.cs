using System;

namespace ValviTra.Event
{
	/// <summary>
	/// A simple wrapper around two actions in order to support external unsubscription and resubscription.<br/> 
	/// Useful for managing the lifetime of event handler subscriptions.
	/// </summary>
	public class ActionBasedResubscribable : IResubscribable, IUnsubscribable
	{
		private Action unsubscribe;
		private Func<AccessResult> resubscribe;

		/// <summary>
		/// The delegates are stored as given. A null delegate throws only when its method is
		/// called.
		/// </summary>
		public ActionBasedResubscribable(Action unsubscribe, Func<AccessResult> resubscribe)
		{
			this.unsubscribe = unsubscribe;
			this.resubscribe = resubscribe;
		}

		public AccessResult Resubscribe()
		{
			// Each call invokes the delegate again. Repeated calls are not guarded.
			return resubscribe();
		}

		public void Unsubscribe()
		{
			unsubscribe();
		}
	}
}
