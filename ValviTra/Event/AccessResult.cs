using System;
using ValviTra.Error;
using ValviTra.Event;

namespace ValviTra.Event
{
	/// <summary>
	/// A result type that knows how to convey information about an <see cref="AccessStatus"> outcome.
	/// </summary>
	public class AccessResult
	{
		/// <summary>
		/// Gets the err property.<br/>
		/// An optional <see cref="Exception"/>, which will be non-null only if an exception was encountered while trying to perform the requested action/<br/>
		/// i.e. getting an <see cref="AccessStatus.Cancelled"/> due to a <see cref="TaskCanceledException"/>.<br/>
		/// If this property is non-null, it will be used by <see cref="GetProblemPhrase"/>.
		/// </summary>
		public Exception Err { get; }

		/// <summary>
		/// Gets the status property.
		/// </summary>
		public AccessStatus Status { get; }

		/// <summary>
		/// Gets the reason property.<br/>
		/// An optional property.  Will be null when no reason is needed to describe the outcome, i.e. an <see cref="AccessStatus.Success"/>.<br/>
		/// If provided, this property will be used by <see cref="GetProblemPhrase"/>". 
		/// </summary>
		public string Reason { get; }

		/// <summary>
		/// Creates an instance of <see cref="AccessResult"/> with the given <paramref name="status"> and passes along the <paramref name="reason"> and/or <paramref name="err"> params to <see cref="GetProblemPhrase"/> if a non-null value is given for either.
		/// </summary>
		/// <param name="status">The status describing the outcome.</param>
		/// <param name="reason">An optional reason describing the outcome.</param>
		/// <param name="err">An optional exception</param>
		public AccessResult(AccessStatus status, string reason = null, Exception err = null)
		{
			// Values are stored as given. Nothing checks that status agrees with reason or err.
			Status = status;
			Reason = reason;
			Err = err;
		}

		/// <summary>
		/// Obtains a meaningful string that explains the outcome.<br/>
		/// Will use <see cref="ErrorUtility.GetReasonPhrase(Exception)"/> if there was an exception associated with the outcome.<br/>
		/// Will use this object's reason property if there was no exception.<br/>
		/// Will return "" if there was neither an exception nor a specified reason.
		/// </summary>
		/// <returns>A meaningful description of the outcome</returns>
		public string GetProblemPhrase()
		{
			// Err takes priority over Reason. An empty Reason is returned as-is, since only null
			// falls through to "".
			if (Err != null)
			{
				return ErrorUtility.GetReasonPhrase(Err);
			}
			else if (Reason != null)
			{
				return Reason;
			}

			return "";
		}
	}

	/// <summary>
	/// A subclass of <see cref="AccessResult"/> that adds a result, which holds an actual value in the case of <see cref="AccessStatus.Success"/>.
	/// </summary>
	/// <typeparam name="T">The type of the actual result value</typeparam>
	public class AccessResult<T> : AccessResult
	{
		/// <summary>
		/// Gets the result property.
		/// </summary>
		public T Result { get; }

		public AccessResult(T result, AccessStatus status, string reason = null, Exception err = null) : base (status, reason, err)
		{
			Result = result;
		}

		/// <summary>
		/// Copies status, reason and err only, so Result stays default(T).
		/// </summary>
		public AccessResult(AccessResult accessResult) : base(accessResult.Status, accessResult.Reason, accessResult.Err)
		{ }

		/// <summary>
		/// A convenience method for producing a result indicating a successful outcome.
		/// </summary>
		/// <param name="result">The actual result</param>
		public static AccessResult<T> Success(T result)
		{
			// Success always carries null reason and err, so GetProblemPhrase returns "".
			return new AccessResult<T>(result, AccessStatus.Success, null, null);
		}

		/// <summary>
		/// A convenience method for producing a result indicating a failure.
		/// </summary>
		/// <param name="reason">An optional reason</param>
		/// <param name="err">An optional exception</param>
		public static AccessResult<T> Failure(string reason = null, Exception err = null)
		{
			return new AccessResult<T>(default, AccessStatus.Failure, reason, err);
		}

		/// <summary>
		/// A convenience method for producing a result indicating a failure.
		/// </summary>
		/// <param name="accessResult">An access result, either a different type or without a result</param>
		public static AccessResult<T> Failure(AccessResult accessResult)
		{
			// The status is always Failure, even when the given result was a success. Only reason
			// and err are carried over.
			return new AccessResult<T>(default, AccessStatus.Failure, accessResult.Reason, accessResult.Err);
		}

		/// <summary>
		/// Lets a partial or fallback value travel together with a failure status.
		/// </summary>
		internal static AccessResult<T> Failure(T result, string reason = null, Exception err = null)
		{
			return new AccessResult<T>(result, AccessStatus.Failure, reason, err);
		}
	}
}
