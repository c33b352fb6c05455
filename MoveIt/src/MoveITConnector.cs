/*
 * Wraps an HttpClient for a token-authenticated REST API: callers run Login, then use the Post,
 * Put, Get, Download and Delete helpers, which send relative URLs against the configured base
 * address. The client is built on first use, and the bearer token from the "token" endpoint
 * becomes its default Authorization header. Most helpers go through Retry, which repeats network
 * failures with growing delays and, on the second retry, throws the client away and logs in again
 * from scratch. Login state is shared through the mutable ConnectionInfo, whose Token and
 * RefreshToken the class rewrites.
 */
using CORE;
using CORE.Encryption;
using CORE.Repositories;
using LWP.Business;
using Newtonsoft.Json.Linq;
using Polly;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace DorveTia.SyncSide
{
    public class MoveITConnector : IDisposable
    {
        /// <summary>
        /// Chooses how PostBase and PutAsync encode the input object: as a JSON string, as form
        /// fields, or as a single byte[] file part.
        /// </summary>
        public enum PostContentType
        {
            Json,FormUrlData,Multipart
        }
        public enum GetContentType
        {
            Json, ByteArray
        }


        /// <summary>
        /// Caller-supplied settings that the connector also writes to: each login or refresh stores
        /// the new Token and RefreshToken here, and a failed refresh clears both.
        /// </summary>
        public class ConnectionInfo
        {
            public string ApiUrlBase { get; set; }
            public string UserName { get; set; }
            public string Password { get; set; }
            public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(90);
            public IWebProxy Proxy { get; set; } = null;
            public string DefaultBaseMediaType { get; set; } = "application/json";
            /// <summary>
            /// When SessionId is not null, it is sent as a cookie named CookieName for the
            /// ApiUrlBase host on every newly built client.
            /// </summary>
            public string SessionId { get; set; }
            public string CookieName { get; set; }
            public string Token { get; set; }
            public string RefreshToken { get; set; }

        }



        /// <summary>
        /// Created lazily by EnsureHttpClientCreated and set back to null when a forced re-login
        /// needs a fresh client and cookie jar.
        /// </summary>
        HttpClient _httpClient;
        HttpClientHandler _httpClientHandler;


        ConnectionInfo Settings { get; }


        /// <summary>
        /// Time of the last successful login; Login treats a session older than ten minutes as
        /// expired.
        /// </summary>
        DateTime LastLoginStamp { get; set; } = DateTime.MinValue;
        bool _isLoggedIn = false;



        public MoveITConnector(ConnectionInfo connectionSetup)
        {
            Settings = connectionSetup;
        }


        /// <summary>
        /// Runs the action, retrying only when the failure is network related: the base exception
        /// is an HttpRequestException, or the direct inner exception is an HttpRequestException or
        /// a SocketException. The waits of 3, 5, 5 and 8 seconds allow up to five attempts. Only
        /// exceptions thrown while the delegate itself runs are seen here, which is why the callers
        /// finish the send synchronously inside it.
        /// </summary>
        TResult Retry<TResult>(Func<TResult> action)
        {
            return Policy.Handle<Exception>(i =>
            {
                return (i.GetBaseException().GetType() == typeof(HttpRequestException))
                     || (i.InnerException?.GetType() == typeof(HttpRequestException))
                     || (i.InnerException?.GetType() == typeof(System.Net.Sockets.SocketException)) ;
            }).WaitAndRetry(new[]
            {
            TimeSpan.FromSeconds(3),
            TimeSpan.FromSeconds(5),
            TimeSpan.FromSeconds(5),
            TimeSpan.FromSeconds(8)
}, (exception, timespan, retryCount, context) =>
{
    // Before the second retry the session is rebuilt: with the client nulled and both tokens
    // cleared, Login goes down the password path and PostBase builds a new client, so attempts
    // three to five run on a new connection and token.
    if (retryCount == 2)
    {
        ResetLogin();
        _httpClient.Dispose();
        _httpClient = null;
        this.Settings.RefreshToken = null;
        this.Settings.Token = null;
        this.Login();
    }
}).Execute(action);
        }






        /// <summary>
        /// Unwraps to the innermost exception so the login paths can report its message instead of
        /// a wrapper's.
        /// </summary>
        internal Exception HandleException(Exception ex)
        {
            Exception Rv = ex.GetBaseException();
            while (Rv.InnerException != null)
                Rv = Rv.GetBaseException();
            return Rv;
        }

        void ResetLogin()
        {
            LastLoginStamp = DateTime.MinValue;
            _isLoggedIn = false;
        }

        /// <summary>
        /// Reuses the current session for up to ten minutes; after that it resets and gets a new
        /// token. For example, a login at 09:00 is reused at 09:09, but a call at 09:11 logs in
        /// again. A stored refresh token is tried first, otherwise the user name and password are
        /// sent.
        /// </summary>
        public void Login()
        {
            if (LastLoginStamp.AddMinutes(10) < DateTime.Now)
                ResetLogin();

            if (_isLoggedIn)
                return;

            if (string.IsNullOrEmpty(this.Settings.RefreshToken))
                DoLogin();
            else
                DoRefresh();

        }

        /// <summary>
        /// Password grant against the "token" endpoint, sent through PostBase directly and so
        /// without Retry. Any failure, including a rejected token, leaves the connector logged out
        /// and surfaces as ClientOfflineException prefixed with "[Login] - ".
        /// </summary>
        private void DoLogin()
        {
            var u = Settings.UserName;
            var p = Settings.Password;
            try
            {
                // A password holding more than three '!' characters is taken as encoded and
                // decoded first; "a!b!c!d!" has four and is decoded, "a!b!c!" has three and is
                // sent as is.
                if (p.Count(t => t == '!') > 3)
                    p = TK5Cryptography.DecodeString(p);

                var LoginInfo = new Dictionary<string, string>();
                LoginInfo.Add("username", u);
                LoginInfo.Add("password", p);
                LoginInfo.Add("grant_type", "password");

                var tokenTask = PostBase("token", LoginInfo, PostContentType.FormUrlData);
                var tokenJson = tokenTask.GetAwaiter().GetResult();
                var res = JObject.Parse(tokenJson);
                // An access token of four characters or fewer counts as a failed login; the
                // AccessViolationException thrown here is caught below and rewrapped.
                if (res.Get("access_token").Value<string>().Length > 4)
                {
                    Settings.Token = res.Get("access_token").Value<string>();
                    Settings.RefreshToken = res.Get("refresh_token").Value<string>();
                    SetAuthorizationHeader("bearer", Settings.Token);
                }
                else
                    throw new System.AccessViolationException(string.Format("Could not login to the MoveIT System! ({0})", res.Get("ResultString")));

                _isLoggedIn = true;
                LastLoginStamp = DateTime.Now;
            }
            catch (Exception ex)
            {
                ResetLogin();
                var E = HandleException(ex);
                throw new CORE.Exceptions.ClientOfflineException("[Login] - " + E.Message, E);
            }
        }

        /// <summary>
        /// Refresh-token grant, sent with Retry and parsed into a JObject. If anything fails, the
        /// client and both tokens are dropped and Login is called again, which now takes the
        /// password path; a failing password login throws its own ClientOfflineException out of
        /// this catch.
        /// </summary>
        private void DoRefresh()
        {
            try
            {
                var LoginInfo = new Dictionary<string, string>();
                LoginInfo.Add("grant_type", "refresh_token");
                LoginInfo.Add("refresh_token", Settings.RefreshToken);

                var res = PostAsync<JObject>("token", LoginInfo, PostContentType.FormUrlData).GetAwaiter().GetResult();
                if (res.Get("access_token").Value<string>().Length > 4)
                {
                    Settings.Token = res.Get("access_token").Value<string>();
                    Settings.RefreshToken = res.Get("refresh_token").Value<string>();
                    SetAuthorizationHeader("bearer", Settings.Token);
                }
                else
                    throw new System.AccessViolationException(string.Format("Could not login to the Core Server! ({0})", res.Get("ResultString")));

                _isLoggedIn = true;
                LastLoginStamp = DateTime.Now;
            }
            catch (Exception ex)
            {
                ResetLogin();
                _httpClient.Dispose();
                _httpClient = null;
                this.Settings.RefreshToken = null;
                this.Settings.Token = null;
                Login();
                if (_isLoggedIn) return;

                var E = HandleException(ex);
                throw new CORE.Exceptions.ClientOfflineException("[Login] - " + E.Message, E);
            }
        }


        /// <summary>
        /// Sends the request synchronously and checks the status, then returns the task that reads
        /// the body as a string. A non-success status throws HttpRequestException, which Retry in
        /// the wrapping methods treats as retryable. For Multipart the input must be a byte[], or
        /// the cast throws.
        /// </summary>
        public Task<string> PostBase(string url, object input, PostContentType contentype = PostContentType.Json, string uploadFileName = "")
        {
            EnsureHttpClientCreated();



            switch (contentype)
            {
                case PostContentType.Json:
                    {
                        using (var contentJson = new StringContent(ConvertToJsonString(input), System.Text.Encoding.UTF8, "application/json"))
                        {
                            using (var resultJson = _httpClient.PostAsync(url, contentJson).GetAwaiter().GetResult())
                            {
                                resultJson.EnsureSuccessStatusCode();
                                return resultJson.Content.ReadAsStringAsync();
                            }
                        }
                    }
                case PostContentType.FormUrlData:
                    {
                        using (var contentForm = new FormUrlEncodedContent(ConvertToDictionary(input)))
                        {
                            using (var resultForm = _httpClient.PostAsync(url, contentForm).GetAwaiter().GetResult())
                            {
                                resultForm.EnsureSuccessStatusCode();
                                return resultForm.Content.ReadAsStringAsync();
                            }
                        }
                    }
                case PostContentType.Multipart:
                    {
                        // The boundary is built from the current time, so each upload gets its own
                        // boundary text.
                        using (MultipartFormDataContent content = new MultipartFormDataContent("Upload----" + DateTime.Now.ToString(CultureInfo.InvariantCulture)))
                        {
                            byte[] fileBytes = (byte[])input;

                            // With no file name given, a new GUID serves as both the part name and
                            // the file name.
                            if (string.IsNullOrEmpty(uploadFileName))
                                uploadFileName = Guid.NewGuid().ToString();

                            content.Add(new StreamContent(new MemoryStream(fileBytes)), uploadFileName, uploadFileName);

                            using (var result = _httpClient.PostAsync(url, content).GetAwaiter().GetResult())
                            {
                                result.EnsureSuccessStatusCode();
                                return result.Content.ReadAsStringAsync();
                            }
                        }
                    }
            }
            // Reached only for a PostContentType value outside the three cases above.
            throw new Exception("Counld not process the request (PostBase)");
        }

        public Task<string> PostAsync(string url, object input, PostContentType contentype = PostContentType.Json, string uploadFileName = "")
        {
            return this.Retry<Task<string>>(() =>
            {
                return PostBase(url, input, contentype, uploadFileName);
            });
        }


        /// <summary>
        /// Retry covers both the send and the JSON deserialization into TResult; the body runs
        /// synchronously before the returned task completes.
        /// </summary>
        public async Task<TResult> PostAsync<TResult>(string url, object input, PostContentType contentype = PostContentType.Json, string uploadFileName = "") where TResult : class, new()
        {
            return this.Retry<TResult>(() =>
            {
                var response = PostBase(url, input, contentype, uploadFileName).GetAwaiter().GetResult();
                return JSON.Deserialize<TResult>(response);
            });
        }

        /// <summary>
        /// Multipart upload through PostBase alone, so it is not retried and does not log in again.
        /// </summary>
        public async Task<TResult> Uploadfile<TResult>(string url, string fileName, byte[] bytes) where TResult : class, new()
        {
            var response = await PostBase(url, bytes, PostContentType.Multipart, fileName).ConfigureAwait(false);
            return JSON.Deserialize<TResult>(response);
        }




        public Task<byte[]> DownloadFile(string url)
        {
            return this.Retry<Task<byte[]>>(() =>
            {
                EnsureHttpClientCreated();

                using (var response = _httpClient.GetAsync(url).GetAwaiter().GetResult())
                {
                    response.EnsureSuccessStatusCode();
                    return response.Content.ReadAsByteArrayAsync();
                }
            });
        }
        public async Task<TResult> GetAsync<TResult>(string url) where TResult : class, new()
        {
            var store = await GetAsync(url).ConfigureAwait(false);
            return JSON.Deserialize<TResult>(store);
        }
        private Task<string> GetAsync(string url)
        {
            return this.Retry<Task<string>>(() =>
            {
                EnsureHttpClientCreated();

                using (var response = _httpClient.GetAsync(url).GetAwaiter().GetResult())
                {
                    response.EnsureSuccessStatusCode();
                    return response.Content.ReadAsStringAsync();
                }
            });
        }

        /// <summary>
        /// Copies the whole body into memory while the response is still open and returns an
        /// already completed task holding the bytes.
        /// </summary>
        public Task<byte[]> GetByteArrayAsync(string url)
        {
            return this.Retry<Task<byte[]>>(() =>
            {
                EnsureHttpClientCreated();

                using (var response = _httpClient.GetAsync(url).GetAwaiter().GetResult())
                {
                    response.EnsureSuccessStatusCode();
                    using (var stream = response.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
                    {
                        using (var ms = new MemoryStream())
                        {
                            stream.CopyTo(ms);
                            return Task.FromResult<byte[]>(ms.ToArray());
                        }
                    }
                }
            });
        }


        /// <summary>
        /// Needs an existing client, since it writes to its default headers; it also stores the
        /// value as the current Token.
        /// </summary>
        public void SetAuthorizationHeader(string type, string value)
        {
            this.Settings.Token = value;
            _httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(type, value);
        }


        public Task<string> PutJsonAsync(string url, object input)
        {
            return this.Retry<Task<string>>(() =>
            {
                EnsureHttpClientCreated();
                using (var content = new StringContent(ConvertToJsonString(input), System.Text.Encoding.UTF8, "application/json"))
                {
                    using (var result = _httpClient.PutAsync(url, content).GetAwaiter().GetResult())
                    {
                        result.EnsureSuccessStatusCode();
                        return result.Content.ReadAsStringAsync();
                    }
                }
            });
        }
        /// <summary>
        /// The bytes go up as one stream part whose name and file name are both set to name.
        /// </summary>
        public Task<string> PutMultipartContentAsync(string url, string name, byte[] bytes)
        {
            return this.Retry<Task<string>>(() =>
            {
                EnsureHttpClientCreated();
                using (MultipartFormDataContent content = new MultipartFormDataContent("Upload----" + DateTime.Now.ToString(CultureInfo.InvariantCulture)))
                {
                    content.Add(new StreamContent(new MemoryStream(bytes)), name, name);

                    using (var result = _httpClient.PutAsync(url, content).GetAwaiter().GetResult())
                    {
                        result.EnsureSuccessStatusCode();
                        return result.Content.ReadAsStringAsync();
                    }
                }
            });
        }
        public Task<string> PutFormUrlContentAsync(string url, object input)
        {
            return this.Retry<Task<string>>(() =>
            {
                EnsureHttpClientCreated();
                using (var content = new FormUrlEncodedContent(ConvertToDictionary(input)))
                {
                    using (var result = _httpClient.PutAsync(url, content).GetAwaiter().GetResult())
                    {
                        result.EnsureSuccessStatusCode();
                        return result.Content.ReadAsStringAsync();
                    }
                }
            });
        }
        /// <summary>
        /// Picks the PUT helper by content type and deserializes its string reply into TResult.
        /// Multipart input must be a byte[] and is sent as a part named "unknown".
        /// </summary>
        public async Task<TResult> PutAsync<TResult>(string url, object input, PostContentType contentype = PostContentType.Json) where TResult : class, new()
        {
            var response = string.Empty;
            switch (contentype)
            {
                case PostContentType.Json:
                    response = await PutJsonAsync(url, input).ConfigureAwait(false);
                    break;

                case PostContentType.FormUrlData:
                    response = await PutFormUrlContentAsync(url, input).ConfigureAwait(false);
                    break;

                case PostContentType.Multipart:
                    response = await PutMultipartContentAsync(url, "unknown", (byte[])input).ConfigureAwait(false);
                    break;
            }
            return JSON.Deserialize<TResult>(response);
        }

        public Task<string> PutAsync(string url, object input)
        {
            return PutJsonAsync(url, input);
        }


        public Task<string> DeleteAsync(string url)
        {
            return this.Retry<Task<string>>(() =>
            {
                EnsureHttpClientCreated();
                using (var result = _httpClient.DeleteAsync(url).GetAwaiter().GetResult())
                {
                    result.EnsureSuccessStatusCode();
                    return result.Content.ReadAsStringAsync();
                }
            });
        }
        /// <summary>
        /// The handler is disposed separately because CreateHttpClient passes false for
        /// disposeHandler, so disposing the client leaves the handler open.
        /// </summary>
        public void Dispose()
        {
            _httpClientHandler?.Dispose();
            _httpClient?.Dispose();
        }

        /// <summary>
        /// Every new client gets a new cookie container, so cookies from an earlier client are not
        /// kept; only the configured session cookie is added back.
        /// </summary>
        void CreateHttpClient()
        {
            CookieContainer cookieJar = new CookieContainer();
            _httpClientHandler = new HttpClientHandler()
            {
                UseCookies = true,
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
            };

            if (this.Settings.Proxy != null)
            {
                _httpClientHandler.UseProxy = true;
                _httpClientHandler.Proxy = Settings.Proxy;
            }

            _httpClientHandler.CookieContainer = cookieJar;
            // Adding the cookie parses ApiUrlBase as an absolute URI, so a SessionId needs
            // ApiUrlBase set as well.
            if (!(this.Settings.SessionId is null))
                cookieJar.Add(new Uri(Settings.ApiUrlBase), new Cookie(Settings.CookieName, Settings.SessionId));

            _httpClient = new HttpClient(_httpClientHandler, false)
            {
                Timeout = this.Settings.Timeout
            };

            if (!string.IsNullOrEmpty(Settings.ApiUrlBase))
            {
                string baseUrl = NormalizeBaseUrl(Settings.ApiUrlBase);
                _httpClient.BaseAddress = new Uri(baseUrl);
            }

            var mediaType = new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue(this.Settings.DefaultBaseMediaType);
            if (!_httpClient.DefaultRequestHeaders.Accept.Contains(mediaType))
                _httpClient.DefaultRequestHeaders.Accept.Add(mediaType);
        }

        /// <summary>
        /// Clears RefreshToken whenever a new client is built, so the next Login that is not
        /// skipped does a full password login.
        /// </summary>
        void EnsureHttpClientCreated()
        {
            if (_httpClient == null)
            {
                CreateHttpClient();
                this.Settings.RefreshToken = null;
            }
        }






        /// <summary>
        /// A null body becomes an empty string rather than JSON text.
        /// </summary>
        static string ConvertToJsonString(object obj)
        {
            if (obj == null)
                return string.Empty;

            return LWP.Business.JSON.Serialize(obj);
        }

        /// <summary>
        /// Round-trips the object through JSON into string pairs and lower-cases each key; keys
        /// that differ only by case, such as "UserName" and "username", make Add throw
        /// ArgumentException.
        /// </summary>
        static Dictionary<string, string> ConvertToDictionary(object obj)
        {
            var list = JSON.CloneAs<Dictionary<string, string>>(obj);

            //make sure all the keys are in lower case
            var fix = new Dictionary<string, string>();
            foreach (var item in list)
            {
                fix.Add(item.Key.ToLower(), item.Value);
            }

            return fix;
        }
        /// <summary>
        /// An object that is exactly Dictionary&lt;string, string&gt; is used directly; anything
        /// else is cloned through JSON first. A null obj throws on GetType.
        /// </summary>
        static IEnumerable<KeyValuePair<string, string>> ConvertToKVP(object obj)
        {
            var list = new List<KeyValuePair<string, string>>();
            var data = new Dictionary<string, string>();
            if (obj.GetType() == typeof(Dictionary<string, string>))
                data = (Dictionary<string, string>)obj;
            else
                data = JSON.CloneAs<Dictionary<string, string>>(obj);

            foreach (var item in data)
            {
                list.Add(item);
            }

            return list;
        }

        static string NormalizeBaseUrl(string url)
        {
            return url.EndsWith("/", StringComparison.InvariantCultureIgnoreCase) ? url : url + "/";
        }
    }
}
