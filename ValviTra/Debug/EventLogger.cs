/*
 * Collects messages, each with its time and target logger, then writes them at debug level on
 * demand. Every EventLogger instance adds to one static list, which LogAll replays in insertion
 * order without clearing it.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using log4net;

namespace ValviTra.Debug
{
	public class EventLogger
	{
		private static readonly List<Event> _events = new List<Event>();

		protected internal class Event
		{
			protected internal ILog Log { get; set; }
			protected internal DateTime EventTime { get; set; }
			protected internal string EventMsg { get; set; }
		}

		public void Remember(ILog log, string msg)
		{
			_events.Add(new Event { Log = log, EventTime = DateTime.UtcNow, EventMsg = msg });
		}

		public static void LogAll()
		{
			foreach (var evt in _events)
			{
				// Times are stored in UTC and turned to local time only here.
				evt.Log.Debug("Event Time: " + string.Format("{0:yyyyMMddTHHmmss.fff}", evt.EventTime.ToLocalTime()) + " - " + evt.EventMsg);
			}
		}
	}
}
