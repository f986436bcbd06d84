/*
 * Formats a response as status code name and reason phrase, for example "NotFound: Not Found".
 */
namespace ValviTra.Http
{
	using System.Net.Http;

	public static class GarvanorHttpUtility
	{
		public static string GetReasonPhrase(HttpResponseMessage httpResponseMessage)
			=> $"{httpResponseMessage.StatusCode}: {httpResponseMessage.ReasonPhrase}";
	}
}
