/*
 * Wraps one shared HttpClient to send GET, PUT and DELETE requests and turns every outcome into an
 * AccessResult instead of throwing. GET merges a parameter dictionary into the endpoint's query
 * string, PUT sends a JSON body, and DELETE sends form-encoded fields. On a success status the
 * body is JSON-deserialized into the requested type. A non-success status becomes a failure
 * holding the status and body text, built by HttpError. Any exception, whether from the network, a
 * bad URI or deserialization, becomes a failure holding that exception.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using Newtonsoft.Json;
using ValviTra.Event;

namespace LanmeLia.Web.Impl
{
    public static class HttpCommon
    {
        // One client for every call, so connections are reused instead of left open per request.
        private static readonly HttpClient Client = new HttpClient();

        /// <summary>
        /// Any exception inside the try, including a JSON body that does not match T, is returned
        /// as Failure(null, e) rather than rethrown. The response is disposed only after its body
        /// has been read.
        /// </summary>
        public static async Task<AccessResult<T>> GetAndTransform<T>(string endpoint, Dictionary<string, string> parameters = null)
        {
            try
            {
                using (var response = await GetAsync(endpoint, parameters)
                    .ConfigureAwait(false))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        return AccessResult<T>.Success(JsonConvert.DeserializeObject<T>(
                            await response.Content.ReadAsStringAsync()
                                .ConfigureAwait(false)));
                    }

                    return await HttpError<T>(response).ConfigureAwait(false);
                }
            }
            catch (Exception e)
            {
                return AccessResult<T>.Failure(null, e);
            }
        }

        /// <summary>
        /// Returns the raw response without checking its status, so callers must inspect and
        /// dispose it themselves, as GetAndTransform and the update-link lookup do.
        /// </summary>
        public static async Task<HttpResponseMessage> GetAsync(string endpoint, Dictionary<string, string> parameters = null)
        {
            var url = UpdateUrl(parameters, endpoint);

            return await Client.GetAsync(url)
                .ConfigureAwait(false);
        }

        private static string UpdateUrl(Dictionary<string, string> parameters, string url)
        {
            string builtUrl = url;
            if (parameters != null)
            {
                var builder = new UriBuilder(builtUrl);
                var query = HttpUtility.ParseQueryString(builder.Query);
                foreach (KeyValuePair<string, string> pair in parameters)
                {
                    query[pair.Key] = pair.Value;
                }

                builder.Query = query.ToString();
                builtUrl = builder.ToString();
            }

            return builtUrl;
        }

        /// <summary>
        /// The parameters go in a form-urlencoded request body rather than the query string. The
        /// endpoint must be an absolute URI; otherwise the Uri constructor throws and the catch
        /// turns that into a failure.
        /// </summary>
        public static async Task<AccessResult<T>> Delete<T>(string endpoint, Dictionary<string, string> parameters)
        {
            try
            {
                using (var request = new HttpRequestMessage())
                {
                    request.RequestUri = new Uri(endpoint);

                    request.Method = HttpMethod.Delete;
                    // Add control variables to the content
                    request.Content = new FormUrlEncodedContent(parameters);

                    // Create and fire the request
                    using (var response = await Client.SendAsync(request)
                        .ConfigureAwait(false))
                    {
                        // Check the response to see if the service returned and OK signal

                        if (response.IsSuccessStatusCode)
                        {
                            return AccessResult<T>.Success(JsonConvert.DeserializeObject<T>(
                                await response.Content.ReadAsStringAsync()
                                    .ConfigureAwait(false)));
                        }

                        return await HttpError<T>(response).ConfigureAwait(false);
                    }
                }
            }
            catch (Exception e)
            {
                return AccessResult<T>.Failure(null, e);
            }
        }

        /// <summary>
        /// Serializes t as UTF-8 JSON and deserializes the success body as U, so the request and
        /// response types can differ, as when sending a ProductPart and getting back its
        /// identifier.
        /// </summary>
        public static async Task<AccessResult<U>> Put<T,U>(string endpoint, T t)
        {
            try
            {
                var content = new StringContent(
                    JsonConvert.SerializeObject(t), System.Text.Encoding.UTF8, @"application/json"
                );

                using (var request = new HttpRequestMessage())
                {
                    request.RequestUri = new Uri(endpoint);

                    request.Method = HttpMethod.Put;
                
                    request.Content = content;

                    using (var response = await Client.SendAsync(request)
                        .ConfigureAwait(false))
                    {
                        if (response.IsSuccessStatusCode)
                        {
                            return AccessResult<U>.Success(JsonConvert.DeserializeObject<U>(
                                await response.Content.ReadAsStringAsync()
                                    .ConfigureAwait(false)));
                        }

                        return await HttpError<U>(response).ConfigureAwait(false);
                    }
                }
            }
            catch (Exception e)
            {
                return AccessResult<U>.Failure(null, e);
            }
        }

        /// <summary>
        /// Reads the error body so the failure message shows it. For example, a 404 yields "HTTP
        /// Error: NotFound\n Content: " followed by whatever text the server sent. No exception is
        /// attached.
        /// </summary>
        private static async Task<AccessResult<U>> HttpError<U>(HttpResponseMessage httpResponseMessage)
        {
            var content = await httpResponseMessage.Content.ReadAsStringAsync()
                .ConfigureAwait(false);
            return AccessResult<U>.Failure(
                $"HTTP Error: {httpResponseMessage.StatusCode}\n Content: {content}", null);
        }
    }
}
