using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ValviTra.Error
{
	public static class ErrorUtility
	{
		/// <summary>
		/// Produces a meaningful description of the <code>Exception</code>
		/// </summary>
		/// <param name="e"><code>Exception</code> to describe</param>
		/// <returns>A string containing the description of the <code>Exception</code></returns>
		public static string GetReasonPhrase(Exception e)
			=> JsonConvert.SerializeObject(new Dictionary<string, string>
			{
				{ "Source", e.Source },
				{ "Message", e.Message },
				{ "StackTrace", e.StackTrace}
			});

	}
}
