/*
 * Carries any value of type T as EventArgs, so it can travel through standard event handlers.
 */
using System;

namespace ValviTra.Event
{
	public class EventArgsWrapper<T> : EventArgs
	{
		public T Args { get; }

		public EventArgsWrapper(T args)
		{
			Args = args;
		}

		public static EventArgsWrapper<T> Wrap(T args)
		{
			return new EventArgsWrapper<T>(args);
		}
	}
}
