/*
 * Performs login, logout and push-token registration on the same server selection as
 * ApiController. Each call turns its arguments into a flat string dictionary, serializes it as the
 * JSON body and posts it to a path relative to the URL SetupUrl builds. When the server reports
 * authentication, ParseLoginResponse stores the new Token and Endpoints in ApiController's static
 * fields, which every other controller then uses. Connection failures invalidate the endpoint and
 * repeat the call while failover applies.
 */
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Text;
using System.Collections.Generic;
using PolarisApi;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace QuataNex
{
    /// <summary>
    /// The base ReauthorizeToken returns false for instances of this type, so a 401 here is never
    /// answered with another login.
    /// </summary>
    public class LoginController : ApiController
    {
        /// <summary>
        /// Sends the current Token with the logout body; the reply goes through login parsing, so a
        /// reply marked authenticated would overwrite Token again.
        /// </summary>
        public async Task<LoginResult> Logout(string installID, string username, string platform, string application = "LOCATE")
        {
            Dictionary<string, string> d = new Dictionary<string, string>();
            d.Add("Username", username);
            d.Add("Application", application);
            d.Add("Platform", platform);
            d.Add("InstallID", installID);

            try
            {
                await SetupUrl();
                string data = JsonConvert.SerializeObject(d);
                HttpRequestMessage msg = new HttpRequestMessage(HttpMethod.Post, "logout");
                msg.Content = new StringContent(data,
                                        Encoding.UTF8,
                                        "application/json");
                msg.Headers.Add("X-Authorization", Token);
                HttpResponseMessage resp = await SendAsync(msg);

                return await ParseLoginResponse(resp);

            }
            catch (HttpRequestException he)
            {
                bool invalidated = EndpointManager.InvalidateEndpoint(EndpointName);
                if (invalidated && UseFailover)
                    return await this.Logout(installID, username, platform, application);


                return new LoginResult() { Status = LoginStatus.Timeout, Message = "Timed out while connecting to server.\r\nPlease check your internet connection." };

            }
            catch (System.Exception e)
            {
                ErrorHandler.Log(e, "Exception during LoginController.Logout");
            }
            return new LoginResult() { Status = LoginStatus.Exception, Message = "An error has occurred.\r\nPlease contact support." };
        }

        /// <summary>
        /// User-initiated login: InitiatedBy "USER" and Reason "AUTH".
        /// </summary>
        public async Task<LoginResult> LoginUser(string username, string password, string platform, string installID, DeviceData device, string version,  string application = "LOCATE")
        {
            return await Login(username, password, platform, installID, device, version,  "USER", "AUTH", application);
        }

        /// <summary>
        /// App-initiated login with a caller-chosen reason; ReauthorizeToken passes "TOKEN".
        /// </summary>
        public async Task<LoginResult> LoginApp(string username, string password, string platform, string installID, DeviceData device, string version, string reason = "STATUS", string application = "LOCATE")
        {
            return await Login(username, password, platform, installID, device, version, "APP", reason, application);
        }

        /// <summary>
        /// Posts the push token without an X-Authorization header and reports only whether the HTTP
        /// status was 200; the body is not parsed.
        /// </summary>
        public async Task<bool> RegisterPushToken(string installID, string token, string pushService = "FCM")
        {
            Dictionary<string, string> d = new Dictionary<string, string>();
            d.Add("InstallID", installID);
            d.Add("PushToken", token);
            d.Add("PushService",pushService);

            try
            {
                await SetupUrl();
                string data = JsonConvert.SerializeObject(d);
                HttpRequestMessage msg = new HttpRequestMessage(HttpMethod.Post, "registerpush");
                msg.Content = new StringContent(data,
                                        Encoding.UTF8,
                                        "application/json");
                HttpResponseMessage resp = await http.SendAsync(msg);

                return (resp.StatusCode == HttpStatusCode.OK);

            }
            catch (HttpRequestException he)
            {
                bool invalidated = EndpointManager.InvalidateEndpoint(EndpointName);
                if (invalidated && UseFailover)
                    return await this.RegisterPushToken(installID, token, pushService);


                return false;

            }
            catch (System.Exception e)
            {
                ErrorHandler.Log(e, "Exception during LoginController.RegisterPushToken");
            }
            return false;
        }

        /// <summary>
        /// Device keys are added only when device is non-null; a null property inside it is
        /// serialized as a JSON null. No X-Authorization header is sent.
        /// </summary>
        private async Task<LoginResult> Login(string username, string password, string platform, string installID, DeviceData device, string version, string initiatedBy = "USER", string reason = "AUTH", string application = "LOCATE")
        {
            // Every key is distinct, so Dictionary.Add cannot throw on a duplicate here.
            Dictionary<string, string> d = new Dictionary<string, string>();
            d.Add("Username", username);
            d.Add("Password", password);
            d.Add("Application", application);
            d.Add("Platform", platform);
            d.Add("InstallID", installID);

            d.Add("Version", version);

            d.Add("InitiatedBy", initiatedBy);
            d.Add("Reason", reason);

            if (device != null)
            {
                d.Add("DeviceModel", device.Model);
                d.Add("DeviceManufacturer", device.Manufacturer);
                d.Add("DeviceName", device.Name);
                d.Add("DeviceVersion", device.Version);
                d.Add("DevicePlatform", device.Platform);
                d.Add("DeviceIdiom", device.Idiom);
            }

            try
            {
                await SetupUrl();
                string data = JsonConvert.SerializeObject(d);
                HttpRequestMessage msg = new HttpRequestMessage(HttpMethod.Post, "login");
                msg.Content = new StringContent(data,
                                        Encoding.UTF8,
                                        "application/json");
                HttpResponseMessage resp = await http.SendAsync(msg);

                return await ParseLoginResponse(resp);

            }
            catch (HttpRequestException he)
            {
                bool invalidated = EndpointManager.InvalidateEndpoint(EndpointName);
                // Failover repeats the full login, URL building included, as long as
                // InvalidateEndpoint reports that it dropped an endpoint.
                if (invalidated && UseFailover)
                    return await this.Login(username, password, platform, installID, device, version, initiatedBy, reason, application);


                return new LoginResult() { Status = LoginStatus.Timeout, Message = "Timed out while connecting to server.\r\nPlease check your internet connection." };

            }
            catch (System.Exception e)
            {
                ErrorHandler.Log(e, "Exception during LoginController.Login");
            }
            return new LoginResult() { Status = LoginStatus.Exception, Message = "An error has occurred.\r\nPlease contact support." };
        }

        /// <summary>
        /// Non-200 or an envelope that does not deserialize stays InvalidStatus; envelope OK with
        /// Authenticated gives OK, without it InvalidCredentials; any other envelope status gives
        /// Exception, and for ERR the server's message is copied when "response" is an object.
        /// </summary>
        private async Task<LoginResult> ParseLoginResponse(HttpResponseMessage resp)
        {
            LoginResult ret = new LoginResult();
            ret.Status = LoginStatus.InvalidStatus;
            if (resp.StatusCode != HttpStatusCode.OK)
            {
                ret.Status = LoginStatus.InvalidStatus;
                return ret;
            }

            string json = await resp.Content.ReadAsStringAsync();
            ApiResult res = JsonConvert.DeserializeObject<ApiResult>(json);



            if (res != null)
            {
                if (res.Status == ApiStatus.OK)
                {
                    var jsonp = JObject.Parse(json);
                    // Only the "response" member holds the LoginResponse; the outer envelope
                    // carries the status.
                    var lr = JsonConvert.DeserializeObject<LoginResponse>(jsonp["response"].ToString());

                    if (lr != null)
                    {
                        ret.Response = lr;
                        if (lr.Authenticated)
                        {
                            ret.Status = LoginStatus.OK;
                            // Every controller's later requests and SetupUrl lookups read these
                            // static values.
                            ApiController.Token = lr.Token;
                            ApiController.Endpoints = lr.Endpoints; // Save the endpoint information in API controller
                        }
                        else ret.Status = LoginStatus.InvalidCredentials;
                    }
                }
                else
                {
                    ret.Status = LoginStatus.Exception;
                    if (res.Status == ApiStatus.ERR)
                    {
                        var jsonerr = JObject.Parse(json);
                        ApiErrorResponse err = null;
                        // The Type check skips error payloads that are strings or other non-object
                        // tokens, which cannot be read as ApiErrorResponse.
                        if (jsonerr["response"] != null && jsonerr["response"].Type == JTokenType.Object)
                            err = JsonConvert.DeserializeObject<ApiErrorResponse>(jsonerr["response"].ToString());
                        if (err != null) ret.Message = err.Message;
                    }
                    
                }
            }

            return ret;
        }
    }

}
