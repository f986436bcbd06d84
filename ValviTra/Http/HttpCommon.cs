/*
 * Sends GET, DELETE and PUT requests through one shared HttpClient and maps each reply to an
 * AccessResult. A success status deserializes the body as JSON into the result type; any other
 * status becomes a Failure carrying status and body text, and an exception thrown in these
 * methods, from network, URI or JSON, becomes a Failure holding that exception.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using ValviTra.Event;
using Newtonsoft.Json;

namespace ValviTra.Http
{
	public static class HttpCommon
	{
		// One client for every call, so connections are reused instead of left open per request.
		private static readonly HttpClient Client = new HttpClient();

		public static async Task<AccessResult<T>> GetAndTransform<T>(string endpoint, Dictionary<string, string> parameters = null)
		{
			try
			{
				// The using block disposes the response once the body is read or HttpError has
				// built the failure.
				using (var response = await GetAsync(endpoint, parameters).ConfigureAwait(false))
				{
					if (response.IsSuccessStatusCode)
						return AccessResult<T>.Success(JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync().ConfigureAwait(false)));

					return await HttpError<T>(response).ConfigureAwait(false);
				}
			}
			catch (Exception e)
			{
				return AccessResult<T>.Failure(err: e);
			}
		}

		/// <summary>
		/// Unlike the other methods this returns the raw response and lets exceptions propagate;
		/// the caller must dispose the response.
		/// </summary>
		public static async Task<HttpResponseMessage> GetAsync(string endpoint, Dictionary<string, string> parameters = null)
		{
			var url = UpdateUrl(parameters, endpoint);
			return await Client.GetAsync(url).ConfigureAwait(false);
		}

		/// <summary>
		/// Existing query keys are overwritten, not duplicated: "…/api?a=1" with a="2" and b="x y"
		/// yields the query "a=2&amp;b=x+y". Null parameters leave the URL untouched.
		/// </summary>
		private static string UpdateUrl(Dictionary<string, string> parameters, string url)
		{
			string result = url;

			if (parameters != null)
			{
				var uriBuilder = new UriBuilder(url);

				NameValueCollection query = HttpUtility.ParseQueryString(uriBuilder.Query);
				foreach (var kvPair in parameters)
				{
					query[kvPair.Key] = kvPair.Value;
				}

				uriBuilder.Query = query.ToString();

				result = uriBuilder.ToString();
			}

			return result;
		}

		public static async Task<AccessResult<T>> Delete<T>(string endpoint, Dictionary<string, string> parameters)
		{
			try
			{
				using (var request = new HttpRequestMessage())
				{
					request.RequestUri = new Uri(endpoint);
					request.Method = HttpMethod.Delete;
					// Parameters travel in a form-urlencoded body, not the query string; null
					// parameters make FormUrlEncodedContent throw, which the catch turns into a
					// Failure.
					request.Content = new FormUrlEncodedContent(parameters);

					using (var response = await Client.SendAsync(request).ConfigureAwait(false))
					{
						if (response.IsSuccessStatusCode)
							return AccessResult<T>.Success(JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync().ConfigureAwait(false)));

						return await HttpError<T>(response).ConfigureAwait(false);
					}
				}
			}
			catch (Exception e)
			{
				return AccessResult<T>.Failure(err: e);
			}
		}

		public static async Task<AccessResult<U>> Put<T, U>(string endpoint, T t)
		{
			try
			{
				// The request body is the object as UTF-8 JSON; the reply is deserialized as U,
				// which can differ from the sent type T.
				HttpContent content = new StringContent(JsonConvert.SerializeObject(t), System.Text.Encoding.UTF8, "application/json");

				using (var request = new HttpRequestMessage())
				{
					request.RequestUri = new Uri(endpoint);
					request.Method = HttpMethod.Put;
					request.Content = content;

					using (var response = await Client.SendAsync(request).ConfigureAwait(false))
					{
						if (response.IsSuccessStatusCode)
							return AccessResult<U>.Success(JsonConvert.DeserializeObject<U>(await response.Content.ReadAsStringAsync().ConfigureAwait(false)));
						else
							return await HttpError<U>(response).ConfigureAwait(false);
					}
				}
			}
			catch (Exception e)
			{
				return AccessResult<U>.Failure(err: e);
			}
		}

		private static async Task<AccessResult<U>> HttpError<U>(HttpResponseMessage httpResponseMessage)
		{
			var httpResponseMessageContent = await httpResponseMessage.Content.ReadAsStringAsync().ConfigureAwait(false);
			// Err stays null, so GetProblemPhrase on this result returns this text: "HTTP Error:
			// NotFound", then the body on a new line.
			return AccessResult<U>.Failure(string.Format("HTTP Error: {0}\n Content: {1}", httpResponseMessage.StatusCode, httpResponseMessageContent), null);
		}
	}
}
