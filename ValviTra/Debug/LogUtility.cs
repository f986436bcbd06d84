/*
 * Wraps log4net calls so each message names the calling member, filled in by CallerMemberName. The
 * synchronous methods log at once; each Async method stamps the time at the call and hands the log
 * call to one shared Throttle through ScheduleAsync, and the pause, unpause, wait and cleanup
 * methods pass straight through to that Throttle.
 */
using log4net;
using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using ValviTra.Control;

namespace ValviTra.Debug
{
	public static class LogUtility
	{
		private static readonly Throttle _logThrottle = new Throttle();

		public static async Task Cleanup() => await _logThrottle.Cleanup();

		public static async Task PauseAsyncLoggingOutput()
			=> await await _logThrottle.Pause();
		public static async Task UnpauseAsyncLoggingOutput()
			=> await _logThrottle.Unpause();

		public static async Task WaitForLoggingAsync()
		{
			await _logThrottle.WaitForQueuedActionsAsync();
		}

		/// <summary>
		/// Called from Run with msg "started", this gives "Time: ", the local stamp, then ", Method
		/// Run: started".
		/// </summary>
		private static string LogString(string msg, string caller, DateTime utcNow)
			=> "Time: " + Format(utcNow) + ", Method " + caller + ": " + msg;

		private static string Format(DateTime utcNow)
			=> string.Format("{0:yyyyMMddTHHmmss.fff}", utcNow.ToLocalTime());

		public static void LogInfo(ILog log, string msg, [CallerMemberName] string caller = "")
			=> log.Info("Method " + caller + ": " + msg);

		public static async Task LogInfoAsync(ILog log, string msg, [CallerMemberName] string caller = "")
		{
			var utcNow = DateTime.UtcNow;

			// The time is captured before scheduling, so the stamp shows when LogInfoAsync was
			// called even if the action runs later.
			await _logThrottle.ScheduleAsync(() => log.Info(LogString(msg, caller, utcNow)));
		}
		public static void LogDebug(ILog log, string msg, [CallerMemberName] string caller = "")
			=> log.Debug("Method " + caller + ": " + msg);

		public static async Task LogDebugAsync(ILog log, string msg, [CallerMemberName] string caller = "")
		{
			// DateTime.Now already has local kind, so ToLocalTime in Format leaves it unchanged
			// and the stamp matches the UTC-based variants.
			var now = DateTime.Now;

			await _logThrottle.ScheduleAsync(() => log.Debug(LogString(msg, caller, now)));
		}

		public static void LogError(ILog log, Exception e, [CallerMemberName] string caller = "")
			=> log.Error("Error in Method " + caller + ": ", e);

		public static async Task LogErrorAsync(ILog log, Exception e, [CallerMemberName] string caller = "")
		{
			var now = DateTime.UtcNow;

			await _logThrottle.ScheduleAsync(() => log.Error("Time: " + Format(now) + ", Error in Method " + caller + ": ", e));
		}

		public static void LogError(ILog log, string msg, Exception e, [CallerMemberName] string caller = "")
			=> log.Error("Error in Method " + caller + ": " + msg, e);

		public static async Task LogErrorAsync(ILog log, string msg, Exception e, [CallerMemberName] string caller = "")
		{
			var now = DateTime.UtcNow;

			await _logThrottle.ScheduleAsync(() => log.Error("Time: " + Format(now) + ", Error in Method " + caller + ": " + msg, e));
		}
	}
}
