/*
 * Sends HTTP requests synchronously over one HttpClient and returns response bodies as bytes,
 * UTF-8 text or JSON deserialized to T. Every public method ends up in Send, which blocks on
 * SendAsync, throws on a non-success status and reads the whole body. The Task-returning methods
 * therefore hand back tasks that have already completed. POST and PUT bodies are the input
 * serialized as JSON, and requests go through the given proxy when there is one.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace LWP.Business
{
    public class SafeConnector
    {
        //The handler keeps the Core's login cookie: that cookie is the session.
        HttpClient _httpClient;

        public SafeConnector(string sessionInfo, string apiLocation, IWebProxy proxy, bool useHandlerJson, bool useEncForUpdates)
        {
            var handler = new HttpClientHandler()
            {
                UseCookies = true,
                CookieContainer = new CookieContainer()
            };

            if (proxy != null)
            {
                handler.UseProxy = true;
                handler.Proxy = proxy;
            }

            string baseUrl = apiLocation.EndsWith("/") ? apiLocation : apiLocation + "/";
            _httpClient = new HttpClient(handler) { BaseAddress = new Uri(baseUrl) };
        }

        public Task<T> GetAsync<T>(string url)
        {
            return Task.FromResult(JSON.Deserialize<T>(GetAsync(url).GetAwaiter().GetResult()));
        }

        public Task<string> GetAsync(string url)
        {
            return Task.FromResult(Encoding.UTF8.GetString(Send(HttpMethod.Get, url, null)));
        }

        public Task<T> PostAsync<T>(string url, object input)
        {
            return Task.FromResult(JSON.Deserialize<T>(PostAsync(url, input).GetAwaiter().GetResult()));
        }

        public Task<string> PostAsync(string url, object input)
        {
            return Task.FromResult(Encoding.UTF8.GetString(Send(HttpMethod.Post, url, JsonBody(input))));
        }

        public Task<string> PutAsync(string url, object input)
        {
            return Task.FromResult(Encoding.UTF8.GetString(Send(HttpMethod.Put, url, JsonBody(input))));
        }

        public string Delete(string url)
        {
            return Encoding.UTF8.GetString(Send(HttpMethod.Delete, url, null));
        }

        public Task<byte[]> GetByteArrayAsync(string url)
        {
            return Task.FromResult(Send(HttpMethod.Get, url, null));
        }

        static HttpContent JsonBody(object input)
        {
            // A null input sends an empty JSON body rather than the text "null".
            string json = input == null ? string.Empty : JSON.Serialize(input);
            return new StringContent(json, Encoding.UTF8, "application/json");
        }

        byte[] Send(HttpMethod method, string url, HttpContent content)
        {
            using (var request = new HttpRequestMessage(method, url) { Content = content })
            {
                using (var response = _httpClient.SendAsync(request).GetAwaiter().GetResult())
                {
                    // A non-success status throws HttpRequestException before any body is read.
                    response.EnsureSuccessStatusCode();
                    return response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                }
            }
        }
    }
}
