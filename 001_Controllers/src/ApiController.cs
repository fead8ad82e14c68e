/*
 * Sends authenticated JSON requests to a server chosen with failover and turns the replies into
 * GeneralResult values. Each Get, Post or Download first calls SetupUrl, which asks
 * EndpointManager for a working server, joins it with the path for API_NAME from the static
 * Endpoints map, and points http at that URL. A 401 triggers ReauthorizeToken, and on success the
 * request is resent once as a clone. An HttpRequestException invalidates the endpoint and repeats
 * the whole call. Token, Server, Endpoints and AuthInfo are static, so every controller sees what
 * the last login stored.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.IO;
using PolarisApi;


using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace QuataNex
{
    public class ApiController : IDisposable
    {
        /// <summary>
        /// Key passed to EndpointManager to pick and invalidate servers; every request method here
        /// uses this one key whatever API_NAME is.
        /// </summary>
        public static string EndpointName = "MOBILEAPI";
        /// <summary>
        /// Last server resolved by SetupUrl or GetUrl, normalized to end with "/" before a path is
        /// appended to it.
        /// </summary>
        public static string Server = "";
        /// <summary>
        /// Sent as the X-Authorization header; LoginController writes it after a successful login,
        /// so it is empty until then.
        /// </summary>
        public static string Token = "";

        /// <summary>
        /// Client whose base address should be CurrentUrl; request URIs given to it are relative,
        /// which is why SetupUrl runs before each send.
        /// </summary>
        protected ReliableHttpClient http;

        /// <summary>
        /// Maps an API name to a path or full URL; LoginController replaces the whole map from the
        /// login reply, and lookups fall back to "/api/v1/" when a name is absent.
        /// </summary>
        public static Dictionary<string, string> Endpoints = new Dictionary<string, string>();

        /// <summary>
        /// Credentials and device details that ReauthorizeToken replays to log in again after a
        /// 401.
        /// </summary>
        public class AuthenticationData
        {
            public string Username;
            public string Password;
            public string Platform;
            public string InstallID;
            public string Version;
            public DeviceData Data;
        }
        /// <summary>
        /// When null, ReauthorizeToken returns false and a 401 reaches the caller as Unauthorized.
        /// </summary>
        public static AuthenticationData AuthInfo;
        /// <summary>
        /// When false, ReauthorizeToken never attempts a login.
        /// </summary>
        protected bool UseAuthentication = true;
        /// <summary>
        /// When false, SetupUrl reuses the existing CurrentUrl, and a connection failure returns a
        /// Timeout result instead of retrying on another endpoint.
        /// </summary>
        protected bool UseFailover = true;

        /// <summary>
        /// Full base URL built by SetupUrl; SetupHttp uses it when no explicit url is given.
        /// </summary>
        public string CurrentUrl = "";
        /// <summary>
        /// Key into Endpoints; empty selects the default "/api/v1/" path.
        /// </summary>
        protected string API_NAME = "";

        public ApiController(string apiname)
        {
            // Set before Initialize so an override of Initialize can already read it.
            API_NAME = apiname;
            Initialize();
        }

        public ApiController()
        {
            Initialize();
        }

        /// <summary>
        /// If the client turns out to be disposed, it is dropped, rebuilt through SetupUrl and the
        /// send is tried once more with isRetry set. A second disposal ends in an
        /// HttpRequestException, which the callers' catch blocks handle like a connection failure
        /// by switching endpoints.
        /// </summary>
        public async Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, bool isRetry = false)
        {
            try
            {

                return await http.SendAsync(req);
            }
            catch (ObjectDisposedException)
            {
                if (!isRetry)
                {
                    // Nulling http makes SetupHttp call HttpFactory.Create instead of reusing the
                    // old client.
                    http = null;
                    await SetupUrl();
                    return await SendAsync(req, true);
                }
            }
            throw new HttpRequestException("SendAsync failed twice, HttpClient is disposed");
        }

        /// <summary>
        /// Virtual and called from both constructors, so an override runs before the derived
        /// constructor body has run.
        /// </summary>
        public virtual void Initialize()
        {
            http = HttpFactory.Get(""); // Default url is EMS Api for compatibility
        }

        /// <summary>
        /// Creates a new client when there is none or the old one was disposed; otherwise fetches
        /// one from HttpFactory only when the base address differs from CurrentUrl, and keeps the
        /// current client when it matches.
        /// </summary>
        protected async Task SetupHttp(string url = "")
        {
            // An empty url falls back to CurrentUrl.
            string httpUrl = String.IsNullOrEmpty(url) ? CurrentUrl : url;
            if (http == null || http.WasDisposed)
                http = HttpFactory.Create(httpUrl);
            else if (http.BaseAddress == null || http.BaseAddress.ToString() != CurrentUrl)
                http = HttpFactory.Get(httpUrl);
        }

        /// <summary>
        /// Example: Server resolves to "S" without a slash and the Endpoints entry is the fixed
        /// host prefix followed by "/v2/maps/"; Server becomes "S/", the prefix is stripped, the
        /// leading "/" removed, and CurrentUrl becomes "S/v2/maps/".
        /// </summary>
        protected async Task SetupUrl()
        {
            // Without failover the server is not resolved again and the CurrentUrl built earlier
            // is reused.
            if (!UseFailover)
            {
                await SetupHttp();
                return;
            }
            string url = "/api/v1/";
            if (!string.IsNullOrWhiteSpace(API_NAME))
            {
                if (Endpoints != null)
                {
                    if (Endpoints.ContainsKey(API_NAME))
                    {
                        url = Endpoints[API_NAME];
                    }
                    else
                    {
                        // A missing name is logged but not fatal; the default path is kept.
                        ErrorHandler.Log(
                            new KeyNotFoundException(
                                "Could not get endpoint for Api controller with name " + API_NAME),
                            "Endpoint not found in ApiController()");
                    }
                }
            }
            // Resolved on every call rather than cached, and the result overwrites the static
            // Server shared by all controllers.
            Server = await EndpointManager.GetValidEndpoint(EndpointName);
            if (!Server.EndsWith("/")) Server += "/";

            // Entries given as absolute URLs on the fixed host are reduced to their path so they
            // can be placed under the chosen Server.
            if (url.Contains("http://")) url = url.Replace("http://mobile.fieldapi.example", "");
            if (url.Contains("https://")) url = url.Replace("https://mobile.fieldapi.example", "");

            // Server already ends with "/", so a leading "/" is removed to avoid a doubled slash.
            if (url.StartsWith("/")) url = url.Remove(0, 1);

            url = Server + url;
            // Applied to the combined URL, so it also rewrites a Server containing that name;
            // GetUrl has no such step.
            url = url.Replace("mobile.fieldapi", "mobilev.fieldapi");

            // CurrentUrl must be set before SetupHttp, which compares against it and builds from
            // it.
            CurrentUrl = url;
            await SetupHttp();
        }

        /// <summary>
        /// Static form of the same path resolution for callers without a controller; it updates the
        /// static Server but leaves CurrentUrl and every client alone.
        /// </summary>
        public static async Task<string> GetUrl(string apiName)
        {
            string url = "/api/v1/";
            if (!string.IsNullOrWhiteSpace(apiName))
            {
                if (Endpoints != null)
                {
                    if (Endpoints.ContainsKey(apiName))
                    {
                        url = Endpoints[apiName];
                    }
                    else
                    {
                        ErrorHandler.Log(
                            new KeyNotFoundException(
                                "Could not get endpoint for Api controller with name " + apiName),
                            "Endpoint not found in ApiController()");
                    }
                }
            }
            Server = await EndpointManager.GetValidEndpoint(EndpointName);

            if (!Server.EndsWith("/")) Server += "/";

            if (url.Contains("http://")) url = url.Replace("http://mobile.fieldapi.example", "");
            if (url.Contains("https://")) url = url.Replace("https://mobile.fieldapi.example", "");

            if (url.StartsWith("/")) url = url.Remove(0, 1);

            url = Server + url;

            return url;
        }
        /// <summary>
        /// Runs on the thread pool and returns the "response" member of the JSON envelope as T, or
        /// null when the HTTP status is not 200, the envelope status is not OK, or "response" is
        /// absent. The callback gets the raw body with OK before extraction, or with ERR for a
        /// non-OK envelope; on a non-200 status it is not called.
        /// </summary>
        protected async Task<T> ParseApiResponse<T>(HttpResponseMessage resp, Action<string,ApiStatus> callback = null) where T : ApiResponse
        {
            return await Task.Run(async () =>
            {
                if (resp.StatusCode != HttpStatusCode.OK) return null;

                string json = await resp.Content.ReadAsStringAsync();
                ApiResult res = JsonConvert.DeserializeObject<ApiResult>(json);
                if (res != null && res.Status == ApiStatus.OK)
                {
                    if (callback != null)
                        callback(json, res.Status);
                    // The payload is re-serialized from the "response" token so it can be
                    // deserialized as the requested T.
                    var jsonobj = JObject.Parse(json);
                    if (jsonobj != null)
                    {
                        if (jsonobj["response"] != null)
                        {
                            json = jsonobj["response"].ToString();
                            return JsonConvert.DeserializeObject<T>(json);
                        }
                    }
                }
                else
                {
                    if (callback != null)
                        callback(json, ApiStatus.ERR);
                }
                return null;
            });
        }

        /// <summary>
        /// Deserializes the whole string as T with no envelope handling; a null result becomes
        /// default(T).
        /// </summary>
        protected async Task<T> ParseApiResponse<T>(string json)
        {
            return await Task.Run(() =>
            {
                T ret = JsonConvert.DeserializeObject<T>(json);
                if (ret != null)
                    return ret;
                else return default(T);
            });
        }

        /// <summary>
        /// A non-200 status gives InvalidStatus with the HTTP code, or Unauthorized for 401.
        /// Otherwise Status becomes OK only when the payload deserializes, and keeps
        /// GeneralResult's initial value when it does not.
        /// </summary>
        protected async Task<GeneralResult> Parse<T>(HttpResponseMessage resp) where T : ApiResponse
        {
            GeneralResult ret = new GeneralResult();
            if (resp.StatusCode != HttpStatusCode.OK)
            {
                ret.Status = GeneralStatus.InvalidStatus;
                ret.HttpStatus = resp.StatusCode;
                if (resp.StatusCode == HttpStatusCode.Unauthorized)
                    ret.Status = GeneralStatus.Unauthorized;
                return ret;
            }

            T apiresp = await ParseApiResponse<T>(resp);

            if (apiresp != null)
            {
                ret.Response = apiresp;
                if (ret.Response  != null)
                    ret.Status = GeneralStatus.OK;
            }


            return ret;
        }

        /// <summary>
        /// Like Parse&lt;T&gt;, but also saves the full JSON body, envelope included, to file when
        /// the envelope status is OK, so Load&lt;T&gt; can parse it later by the same envelope
        /// rules.
        /// </summary>
        protected async Task<GeneralResult> ParseToFile<T> (HttpResponseMessage resp, string file, bool encrypted=true) where T : ApiResponse
        {
            GeneralResult ret = new GeneralResult();
            if (resp.StatusCode != HttpStatusCode.OK)
            {
                ret.Status = GeneralStatus.InvalidStatus;
                ret.HttpStatus = resp.StatusCode;
                if (resp.StatusCode == HttpStatusCode.Unauthorized)
                    ret.Status = GeneralStatus.Unauthorized;
                return ret;
            }

            // The callback runs before the payload is extracted, so the file is written even when
            // "response" is missing.
            T apiresp = await ParseApiResponse<T>(resp, (json,status) => {
                if (status == ApiStatus.OK)
                    File.WriteAllText(file, json);
            });

            if (apiresp != null)
            {
                ret.Response = apiresp;
                if (ret.Response  != null)
                    ret.Status = GeneralStatus.OK;
            }

            return ret;
        }
        /// <summary>
        /// Reads a file saved by ParseToFile and parses it offline with Parse&lt;T&gt;(string); a
        /// missing file makes File.ReadAllText throw, and nothing here catches it.
        /// </summary>
        public async Task<GeneralResult> Load<T>(string file) where T : ApiResponse
        {
            // BEGIN load the latest file
            string json = File.ReadAllText(file);

            // End load the latest file
            return await Parse<T>(json);
        }

        /// <summary>
        /// Offline form of Parse&lt;T&gt; for a stored body: Status starts as Exception, becomes
        /// Unauthorized when the envelope says UNAUTHORIZED, and becomes OK only when "response"
        /// exists and deserializes to a non-null T. Malformed JSON throws out of this method.
        /// </summary>
        protected async Task<GeneralResult> Parse<T>(string json) where T : ApiResponse
        {
            GeneralResult ret = new GeneralResult();
            ret.Status = GeneralStatus.Exception;

            ApiResult apires = JsonConvert.DeserializeObject<ApiResult>(json);
            if (apires == null)
                return ret;
            if (apires.Status == ApiStatus.UNAUTHORIZED)
                ret.Status = GeneralStatus.Unauthorized;

            if (apires.Status != ApiStatus.OK)
                return ret;

            // Load JSON object into a JObject 
            // which will convert it into a usable object structure
            // that we can fetch the Response field from.
            JObject jsonobj = JObject.Parse(json);

            if (jsonobj != null)
            {
                if (jsonobj["response"] != null)
                {
                    // Response field exists,
                    // convert (downcast) it to string 
                    // since that's what JSONConvert takes.
                    json = jsonobj["response"].ToString();

                    // Now convert it into object of T type.
                    ret.Response = JsonConvert.DeserializeObject<T>(json);
                    if (ret.Response  != null)
                        ret.Status = GeneralStatus.OK;
                }
            }

            return ret;
        }

        /// <summary>
        /// A bare file name such as "a.json" has an empty directory name and is left alone.
        /// </summary>
        public void CreateDirectory(string path)
        {
            string directoryName = System.IO.Path.GetDirectoryName(path);
            if (string.IsNullOrWhiteSpace(directoryName))
                return;
            if (!Directory.Exists(directoryName))
                Directory.CreateDirectory(directoryName);
        }
        /// <summary>
        /// Static, so handlers hear about every controller's reauthorization; raised synchronously
        /// before the stored credentials are replayed.
        /// </summary>
        public static event ReauthorizeHandler Reauthorize;
        public delegate void ReauthorizeHandler();


        /// <summary>
        /// Refreshes Token after a 401 by logging in again with AuthInfo and reason "TOKEN". It
        /// returns false without trying when authentication is off or when called on a
        /// LoginController, so a failing login cannot re-enter itself. On success
        /// ParseLoginResponse has already replaced the static Token and Endpoints.
        /// </summary>
        public async Task<bool> ReauthorizeToken()
        {
            if (!UseAuthentication) return false;
            if (this is LoginController) return false;
            if (Reauthorize != null)
                Reauthorize();
            if (AuthInfo != null)
            {
                using (LoginController login = new LoginController())
                {
                    var res = await login.LoginApp(AuthInfo.Username, AuthInfo.Password, AuthInfo.Platform, AuthInfo.InstallID, AuthInfo.Data, AuthInfo.Version, "TOKEN", "LOCATE");
                    if (res != null && res.Status == LoginStatus.OK)
                    {    // We have a token, we should be ok

                        return true;
                    }
                    else return false;
                }

            }
            else return false;
        }

        /// <summary>
        /// Fetches get, saves the raw envelope to file and returns the parsed payload. A 401 is
        /// retried once after reauthorization; an HttpRequestException invalidates the endpoint and
        /// restarts the whole download, SetupUrl included, while invalidation succeeds and failover
        /// is on.
        /// </summary>
        public async Task<GeneralResult> Download<T>(string file, string get) where T : ApiResponse
        {
            await SetupUrl();

            try
            {
                // Created before the request so the File.WriteAllText in the ParseToFile callback
                // has a folder to write into.
                this.CreateDirectory(file);
                var req = new HttpRequestMessage(HttpMethod.Get, get);
                req.Headers.Add("X-Authorization", Token);
                HttpResponseMessage resp = await SendAsync(req);

                if (resp != null && resp.StatusCode == HttpStatusCode.Unauthorized)
                {
                    // The request is resent only when the new login succeeds; otherwise the 401 is
                    // parsed and reported as Unauthorized.
                    if (await ReauthorizeToken())
                    {
                        resp.Dispose();
                        // A clone is sent because the first message has already been used for a
                        // send.
                        resp = await SendAsync(await HttpExtensions.CloneAsync(req));
                    }
                }

                return await this.ParseToFile<T>(resp, file, true);

            }
            catch (HttpRequestException he)
            {
                ErrorHandler.Log(he, "HTTP EXCEPTION");
                // The recursive call runs SetupUrl again, so the server is resolved afresh after
                // this one is invalidated.
                bool invalidated = EndpointManager.InvalidateEndpoint(EndpointName);
                if (invalidated && UseFailover)
                    return await this.Download<T>(file, get);

                return new GeneralResult() { Status = GeneralStatus.Timeout, Message = "Timed out while connecting to server.\r\nPlease check your internet connection." };

            }
            catch (Exception e)
            {
                ErrorHandler.Log(e, "Exception during ApiController.Download");
            }

            return new GeneralResult() { Status = GeneralStatus.Exception, Message = "An error has occurred.\r\nPlease contact support." };
        }

        /// <summary>
        /// The optional body is attached as JSON content even on a GET. Reauthorization and
        /// failover follow the same steps as Download.
        /// </summary>
        public async Task<GeneralResult> Get<T>(string get = "", string body = "") where T : ApiResponse
        {
            await SetupUrl();
            try
            {
                var req = new HttpRequestMessage(HttpMethod.Get, get);
                req.Headers.Add("X-Authorization", Token);

                if (!String.IsNullOrWhiteSpace(body))
                    req.Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json");

                HttpResponseMessage resp = await SendAsync(req);
                if (resp != null && resp.StatusCode == HttpStatusCode.Unauthorized)
                {
                    if (await ReauthorizeToken())
                    {
                        resp.Dispose();
                        resp = await SendAsync(await HttpExtensions.CloneAsync(req));
                    }
                }

                return await this.Parse<T>(resp);
            }
            catch (HttpRequestException he)
            {
                bool invalidated = EndpointManager.InvalidateEndpoint(EndpointName);
                if (invalidated && UseFailover)
                    return await this.Get<T>(get, body);

                return new GeneralResult() { Status = GeneralStatus.Timeout, Message = "Timed out while connecting to server.\r\nPlease check your internet connection." };

            }
            catch (Exception e)
            {
                ErrorHandler.Log(e, "Exception during ApiController.Download");
            }

            return new GeneralResult() { Status = GeneralStatus.Exception, Message = "An error has occurred.\r\nPlease contact support." };
        }

        /// <summary>
        /// An empty get is passed as a null URI, so the request goes to CurrentUrl itself.
        /// </summary>
        public async Task<GeneralResult> Post<T>(string get = "", string body = "") where T : ApiResponse
        {
            await SetupUrl();
            try
            {
                var req = new HttpRequestMessage(HttpMethod.Post, String.IsNullOrEmpty(get) ? null : get);
                req.Headers.Add("X-Authorization", Token);

                if (!String.IsNullOrWhiteSpace(body))
                    req.Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json");

                HttpResponseMessage resp;
                resp = await SendAsync(req);
                if (resp != null && resp.StatusCode == HttpStatusCode.Unauthorized)
                {
                    if (await ReauthorizeToken())
                    {
                        resp.Dispose();
                        resp = await SendAsync(await HttpExtensions.CloneAsync(req));
                    }
                }

                return await Parse<T>(resp);
            }
            catch (HttpRequestException he)
            {
                bool invalidated = EndpointManager.InvalidateEndpoint(EndpointName);
                if (invalidated && UseFailover)
                    return await this.Post<T>(get, body);

                return new GeneralResult() { Status = GeneralStatus.Timeout, Message = "Timed out while connecting to server.\r\nPlease check your internet connection." };

            }
            catch (Exception e)
            {
                ErrorHandler.Log(e, "Exception during ApiController.Download");
            }

            return new GeneralResult() { Status = GeneralStatus.Exception, Message = "An error has occurred.\r\nPlease contact support." };
        }

        /// <summary>
        /// Ignores the response body: a 200 gives OK, while any other status, including a 401 left
        /// after a failed reauthorization, falls through to the Exception result.
        /// </summary>
        public async Task<GeneralResult> Post(string get = "", string body = "")
        {
            await SetupUrl();
            try
            {
                var req = new HttpRequestMessage(HttpMethod.Post, String.IsNullOrEmpty(get) ? null : get);
                req.Headers.Add("X-Authorization", Token);

                if (!String.IsNullOrWhiteSpace(body))
                    req.Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json");

                HttpResponseMessage resp;
                resp = await SendAsync(req);
                if (resp != null && resp.StatusCode == HttpStatusCode.Unauthorized)
                {
                    if (await ReauthorizeToken())
                    {
                        resp.Dispose();
                        resp = await SendAsync(await HttpExtensions.CloneAsync(req));
                    }
                }

                if (resp.StatusCode == HttpStatusCode.OK) return new GeneralResult() { Status = GeneralStatus.OK };

            }
            catch (HttpRequestException)
            {
                bool invalidated = EndpointManager.InvalidateEndpoint(EndpointName);
                if (invalidated && UseFailover)
                    return await this.Post(get, body);

                return new GeneralResult() { Status = GeneralStatus.Timeout, Message = "Timed out while connecting to server.\r\nPlease check your internet connection." };

            }
            catch (Exception e)
            {
                ErrorHandler.Log(e, "Exception during ApiController.Download");
            }


            return new GeneralResult() { Status = GeneralStatus.Exception, Message = "An error has occurred.\r\nPlease contact support." };
        }


        /// <summary>
        /// Does nothing; http is left as it is.
        /// </summary>
        public void Dispose()
        {

        }
    }
}
