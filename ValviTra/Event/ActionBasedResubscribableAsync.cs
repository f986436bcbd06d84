using System;
using System.Threading.Tasks;
using ValviTra.Event;

namespace ValviTra.Event
{ 
	/// <summary>
	/// A simple wrapper around two actions in order to support external unsubscription and resubscription using asynchrony.<br/> 
	/// Useful for managing the lifetime of event handler subscriptions.
	/// </summary>
	public class ActionBasedResubscribableAsync : ActionBasedUnsubscribableAsync, IResubscribableAsync
	{
		private Func<Task<AccessResult>> resubscribe;
		public ActionBasedResubscribableAsync(Func<Task> unsubscribe, Func<Task<AccessResult>> resubscribe) : base(unsubscribe)
			=> this.resubscribe = resubscribe;
		public ActionBasedResubscribableAsync(Func<Task> unsubscribe, Func<AccessResult> resubscribe) : base(unsubscribe)
			=> this.resubscribe = async () => await Task.Run(resubscribe);
		public ActionBasedResubscribableAsync(Action unsubscribe, Func<Task<AccessResult>> resubscribe) : base(unsubscribe)
			=> this.resubscribe = resubscribe;
		public ActionBasedResubscribableAsync(Action unsubscribe, Func<AccessResult> resubscribe) : base(unsubscribe)
			=> this.resubscribe = async () => await Task.Run(resubscribe);

		public new async Task<AccessResult> Resubscribe()
			=> await resubscribe();
	}
}
