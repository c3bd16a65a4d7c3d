/*
 * Sends the app's REST calls as JSON POSTs or query-string GETs over one shared HttpClient. Every
 * public call except GetSOServerAuth first awaits Security.SOServerAuth and gives up with null
 * (false for LogToHome) if that fails. Past that point the private PostAsync and GetAsync helpers
 * catch errors, report them through VSAppCenter.TrackError and return a freshly constructed
 * default response instead of throwing. Each Submit method first has LogToHome record the reading
 * on the auth server, looking up the device's patient and site when the reading has no patient id,
 * and posts the reading itself only once that log succeeded.
 */
using Newtonsoft.Json;
using RALNEVEX;
using RALNEVEX.RestAPI;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace RALNEVEX
{
    public static class CRACMethods
    {
        /// <summary>
        /// Static, so one HttpClient is shared by every call. It is created
        /// lazily on the first request and never replaced afterwards.
        /// </summary>
        static HttpClient _hClient { get; set; }

        /// <summary>
        /// Gives the Security.SOEURL host's ServicePoint a connection lease of 1000 * 60 * 30 =
        /// 1,800,000 ms, then assigns a new client to _hClient. It always returns true. Only that
        /// host gets the lease, not Security.SOAuthServerURL, which GetSOServerAuth and LogToHome
        /// post to.
        /// </summary>
        static async Task<bool> CreateNewHttpClient()
        {
            var timeoutMinutes = 30;
            var UrlOfServerForTimeout = new Uri(Security.SOEURL);
            System.Net.ServicePoint ServicePointForTimeout = System.Net.ServicePointManager.FindServicePoint(UrlOfServerForTimeout);
            ServicePointForTimeout.ConnectionLeaseTimeout = (1000 * 60 * timeoutMinutes);

            // Awaiting the task means _hClient is already assigned when this method completes, so
            // the helper's next line can use it.
            return await Task.Run<bool>(() =>
            {
                _hClient = new HttpClient();
                return true;
            });
        }

        /// <summary>
        /// Serializes the request with Json.NET unless ready-made content is passed in data, posts
        /// it, and deserializes the body into TResponse without checking the status code, unlike
        /// GetAsync. The new() constraint lets defaultResponse be built up front. For the
        /// CRACResponse types that is the parameterless constructor, which leaves IsSuccess false,
        /// so a failed call reads as unsuccessful rather than as an exception.
        /// </summary>
        private static async Task<TResponse> PostAsync<TResponse, TRequest>(TRequest request, string urlEndpoint, HttpContent data = null)
            where TResponse : new()

        {
            TResponse defaultResponse = new TResponse();

            if (_hClient == null)
            {
                await CreateNewHttpClient();
            }

            return await Task.Run<TResponse>(async () =>
            {
                try
                {
                    // When data is supplied, request is not serialized and the content is posted
                    // as given.
                    if (data == null)
                    {
                        var serializedRequest = JsonConvert.SerializeObject(request);
                        data = new StringContent(serializedRequest, Encoding.UTF8, "application/json");
                    }
                    var response = await _hClient.PostAsync(urlEndpoint, data);

                    return JsonConvert.DeserializeObject<TResponse>(await response.Content.ReadAsStringAsync());
                }
                catch (System.Exception e)
                {
                    // Any exception from serializing, sending or parsing lands here. It is
                    // reported with an empty property dictionary, and control falls through to
                    // return defaultResponse.
                    VSAppCenter.TrackError(e, new Dictionary<string, string>());
                }

                return defaultResponse;
            });
        }

        /// <summary>
        /// Parses the body only when the status is in the 2xx range. Any other status, and any
        /// exception, returns defaultResponse.
        /// </summary>
        private static async Task<TResponse> GetAsync<TResponse>(string urlEndpoint)
            where TResponse : new()
        {


            TResponse defaultResponse = new TResponse();

            if (_hClient == null)
            {
                await CreateNewHttpClient();
            }

            return await Task.Run<TResponse>(async () =>
            {
                try
                {
                    var response = await _hClient.GetAsync(urlEndpoint);
                    if (response.IsSuccessStatusCode)
                    {
                        return JsonConvert.DeserializeObject<TResponse>(await (response).Content.ReadAsStringAsync());
                    }
                }
                catch (System.Exception e)
                {
                    VSAppCenter.TrackError(e, new Dictionary<string, string>());
                }
                return defaultResponse;
            });
        }

        /// <summary>
        /// Posts the API key and secret to api/v10/JWTAuth on the auth server. new Uri(base,
        /// relative) resolves like a link: a base path ending in /app/ gives /app/api/v10/JWTAuth,
        /// while one ending in /app drops that segment and gives /api/v10/JWTAuth. The configured
        /// URLs therefore need their trailing slash. This is the only public call here that does
        /// not await Security.SOServerAuth first.
        /// </summary>
        public static async Task<CRACResponse.JWTAuthTokenResponse> GetSOServerAuth(CRACRequest.JWTAuthTokenRequest request)
        {
            var endpointUrlPath = "api/v10/JWTAuth";
            var urlEndpoint = new Uri(new Uri(Security.SOAuthServerURL), endpointUrlPath).ToString();

            return await PostAsync<CRACResponse.JWTAuthTokenResponse, CRACRequest.JWTAuthTokenRequest>(request, urlEndpoint);
        }

        /// <summary>
        /// Logs a user in against the address passed as SOEURL, not Security.SOEURL. It returns
        /// null when system authentication fails, but a default UserJWTAuthResponse with IsSuccess
        /// false when the POST itself fails, so callers must handle both.
        /// </summary>
        public static async Task<CRACResponse.UserJWTAuthResponse> UserJWTAuthRequest(CRACRequest.UserJWTAuthRequest request, string SOEURL)
        {
            if (await Security.SOServerAuth())
            {
                var endpointUrlPath = "api/v10/UserJWTAuth";
                var urlEndpoint = new Uri(new Uri(SOEURL), endpointUrlPath).ToString();

                return await PostAsync<CRACResponse.UserJWTAuthResponse, CRACRequest.UserJWTAuthRequest>(request, urlEndpoint);
            }
            return null;
        }

        /// <summary>
        /// With a null author the system token is sent, which is how LogToHome calls it. With an
        /// author, the user's latest token is sent instead, and SystemJWTToken keeps whatever the
        /// caller already put in the request.
        /// </summary>
        public static async Task<CRACResponse.DeviceResponse> DeviceRequest(CRACRequest.DeviceRequest request, RALNEVEXSecurity.User author)
        {
            // Get Authenticate SO server. Need to authenticate first with SO server to get JWT access towken.
            if (await Security.SOServerAuth())
            {
                if (author == null)
                {
                    request.SystemJWTToken = Security.SOAuthJWTToken;
                }
                else
                {
                    request.UserJWTToken = await Security.GetLatestUserAuthToken(author);
                }
                // Both tokens are URL-encoded because they travel in the query string of a GET,
                // which carries no body.
                var endpointUrlPath = $"api/v10/device?SerialNumber={request.SerialNumber}&UserJWTToken={System.Web.HttpUtility.UrlEncode(request.UserJWTToken)}&SystemJWTToken={System.Web.HttpUtility.UrlEncode(request.SystemJWTToken)}";
                var urlEndpoint = new Uri(new Uri(Security.SOEURL), endpointUrlPath).ToString();

                return await GetAsync<CRACResponse.DeviceResponse>(urlEndpoint);
            }
            return null;
        }

        /// <summary>
        /// Posts the serial number and PatientId as a JSON body to api/v10/device/. Unlike
        /// DeviceRequest there is no system-token path, so author's latest token is fetched on
        /// every call.
        /// </summary>
        public static async Task<CRACResponse.DeviceResponse> AssignDeviceRequest(CRACRequest.AssignDeviceRequest request, RALNEVEXSecurity.User author)
        {
            if (await Security.SOServerAuth())
            {
                request.UserJWTToken = await Security.GetLatestUserAuthToken(author);

                var endpointUrlPath = $"api/v10/device/";
                var urlEndpoint = new Uri(new Uri(Security.SOEURL), endpointUrlPath).ToString();

                return await PostAsync<CRACResponse.DeviceResponse, CRACRequest.AssignDeviceRequest>(request, urlEndpoint);
            }
            return null;
        }

        /// <summary>
        /// The SitesRequest object only holds the token, which is then copied into the query
        /// string.
        /// </summary>
        public static async Task<CRACResponse.SitesResponse> SiteRequest(RALNEVEXSecurity.User author)
        {
            if (await Security.SOServerAuth())
            {
                var latestUserAuthToken = await Security.GetLatestUserAuthToken(author);

                var request = new CRACRequest.SitesRequest();
                request.UserJWTToken = latestUserAuthToken;

                var endpointUrlPath = $"api/v10/sites?UserJWTToken={System.Web.HttpUtility.UrlEncode(request.UserJWTToken)}";
                var urlEndpoint = new Uri(new Uri(Security.SOEURL), endpointUrlPath).ToString();

                return await GetAsync<CRACResponse.SitesResponse>(urlEndpoint);
            }
            return null;
        }

        /// <summary>
        /// Same GET pattern as SiteRequest, with SiteId appended as a plain integer after the
        /// encoded token.
        /// </summary>
        public static async Task<CRACResponse.PatientsResponse> PatientRequest(RALNEVEXSecurity.User author, int SiteId)
        {
            if (await Security.SOServerAuth())
            {
                string LatestAuthToken = await Security.GetLatestUserAuthToken(author);

                var endpointUrlPath = $"api/v10/patients?UserJWTToken={System.Web.HttpUtility.UrlEncode(LatestAuthToken)}&SiteId={SiteId}";
                var urlEndpoint = new Uri(new Uri(Security.SOEURL), endpointUrlPath).ToString();

                return await GetAsync<CRACResponse.PatientsResponse>(urlEndpoint);
            }

            return null;
        }

        /// <summary>
        /// Returns true only when the auth server confirms the log. Failed authentication, a failed
        /// device lookup or an unsuccessful log reply all return false, and the Submit methods then
        /// send nothing.
        /// </summary>
        public static async Task<bool> LogToHome(CRACRequest.SubmitDeviceRequirement request, string requestURL)
        {
            // Get Authenticate SO server. Need to authenticate first with SO server to get JWT access token.
            if (await Security.SOServerAuth())
            {
                // RequestURL in this object records the device endpoint the reading will be posted
                // to, while the log itself goes to Security.SOAuthServerURL.
                var logRequest = new CRACRequest.LogRequest();

                //Check if request has Patient id, else device request will return Patient id
                if (request.PatientID > 0)
                {
                    // retrieve latest jwttoken
                    logRequest.SystemJWTToken = Security.SOAuthJWTToken;
                    logRequest.RawData = request.RawData;
                    logRequest.SerialNumber = request.SerialNumber;
                    logRequest.RequestURL = requestURL;
                    // With a known patient no device lookup happens, so fixed -1 values are sent
                    // in place of the site and visible id.
                    logRequest.SiteId = -1;
                    logRequest.SiteName = "-1";
                    logRequest.PatientId = request.PatientID;
                    logRequest.PatientVisibleId = "-1";

                    var endpointUrlPath = $"api/v10/Log";
                    var urlEndpoint = new Uri(new Uri(Security.SOAuthServerURL), endpointUrlPath).ToString();

                    var logResponse = await PostAsync<CRACResponse.LogResponse, CRACRequest.LogRequest>(logRequest, urlEndpoint);
                    // The null check covers a body that Json.NET turns into null. A failed request
                    // instead yields a default LogResponse whose IsSuccess is false.
                    if (logResponse != null && logResponse.IsSuccess)
                    {
                        return true;
                    }
                    // The reading belongs to this patient, so it is not logged under the device's
                    // assignment instead.
                    return false;
                }
                // Reached when PatientID is 0 or below. The serial number is resolved through
                // DeviceRequest with a null author, so the system token is used, and the reply
                // supplies patient and site.
                var deviceRequest = new CRACRequest.DeviceRequest()
                {
                    SerialNumber = request.SerialNumber,
                };

                var deviceResponse = await DeviceRequest(deviceRequest, null);
                if (deviceResponse != null)
                {
                    // A default DeviceResponse, from a failed GET or a non-2xx status, has
                    // IsSuccess false and stops here.
                    if (deviceResponse.IsSuccess)
                    {
                        // retrieve latest jwttoken
                        logRequest.SystemJWTToken = Security.SOAuthJWTToken;
                        logRequest.RawData = request.RawData;
                        logRequest.SerialNumber = request.SerialNumber;
                        logRequest.RequestURL = requestURL;
                        logRequest.SiteId = deviceResponse.SiteID;
                        logRequest.SiteName = deviceResponse.SiteName;
                        // PatientId comes from the device's assignment here, not from
                        // request.PatientID, which was 0 or negative.
                        logRequest.PatientId = deviceResponse.PatientId;
                        logRequest.PatientVisibleId = deviceResponse.VisibleId;

                        var endpointUrlPath = $"api/v10/Log";
                        var urlEndpoint = new Uri(new Uri(Security.SOAuthServerURL), endpointUrlPath).ToString();

                        var logResponse = await PostAsync<CRACResponse.LogResponse, CRACRequest.LogRequest>(logRequest, urlEndpoint);
                        if (logResponse != null && logResponse.IsSuccess)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Posts the ForaPremiumV10Request, meaning Glucose plus the inherited capture time,
        /// serial, raw bytes, patient and device type, to api/v10/ForaPremiumV10 on soeURL. The
        /// same address is passed to LogToHome so the log records where the reading went.
        /// </summary>
        public static async Task<CRACResponse.ForaPremiumV10Response> SubmitForaPremiumV10(CRACRequest.ForaPremiumV10Request request, string soeURL)
        {

            // Get Authenticate SO server. Need to authenticate first with SO server to get JWT access token.
            if (await Security.SOServerAuth())
            {
                var endpointUrlPath = $"api/v10/ForaPremiumV10";
                var urlEndpoint = new Uri(new Uri(soeURL), endpointUrlPath).ToString();

                // LogToHome authenticates again and may call DeviceRequest, which authenticates
                // once more. The reading is posted only after the log succeeded.
                if (await LogToHome(request, urlEndpoint))
                {
                    // The token is read after LogToHome's authentication calls rather than before
                    // them.
                    request.SystemJWTToken = Security.SOAuthJWTToken;

                    return await PostAsync<CRACResponse.ForaPremiumV10Response, CRACRequest.ForaPremiumV10Request>(request, urlEndpoint);
                }
            }

            return null;
        }

        /// <summary>
        /// Same log-then-post sequence for a TrueMetrixAirRequest, whose only own field is Glucose.
        /// </summary>
        public static async Task<CRACResponse.TrueMetrixAirResponse> SubmitTrueMetrixAir(CRACRequest.TrueMetrixAirRequest request, string soeURL)
        {

            // Get Authenticate SO server. Need to authenticate first with SO server to get JWT access token.
            if (await Security.SOServerAuth())
            {
                var endpointUrlPath = $"api/v10/TrueMetrixAir";
                var urlEndpoint = new Uri(new Uri(soeURL), endpointUrlPath).ToString();

                if (await LogToHome(request, urlEndpoint))
                {
                    request.SystemJWTToken = Security.SOAuthJWTToken;

                    return await PostAsync<CRACResponse.TrueMetrixAirResponse, CRACRequest.TrueMetrixAirRequest>(request, urlEndpoint);
                }
            }

            return null;
        }

        /// <summary>
        /// Glucose plus the shared device fields go to api/v10/ReliOnPremierBLU once LogToHome
        /// succeeds.
        /// </summary>
        public static async Task<CRACResponse.ReliOnPremierBLUResponse> SubmitReliOnPremierBLU(CRACRequest.ReliOnPremierBLURequest request, string soeURL)
        {

            // Get Authenticate SO server. Need to authenticate first with SO server to get JWT access token.
            if (await Security.SOServerAuth())
            {
                var endpointUrlPath = $"api/v10/ReliOnPremierBLU";
                var urlEndpoint = new Uri(new Uri(soeURL), endpointUrlPath).ToString();

                if (await LogToHome(request, urlEndpoint))
                {
                    request.SystemJWTToken = Security.SOAuthJWTToken;

                    return await PostAsync<CRACResponse.ReliOnPremierBLUResponse, CRACRequest.ReliOnPremierBLURequest>(request, urlEndpoint);
                }
            }

            return null;
        }

        /// <summary>
        /// The path here is written in lower case, api/v10/onetouch, unlike the model-named paths
        /// of most other devices.
        /// </summary>
        public static async Task<CRACResponse.OneTouchResponse> SubmitOneTouch(CRACRequest.OneTouchRequest request, string soeURL)
        {

            // Get Authenticate SO server. Need to authenticate first with SO server to get JWT access token.
            if (await Security.SOServerAuth())
            {
                var endpointUrlPath = $"api/v10/onetouch";
                var urlEndpoint = new Uri(new Uri(soeURL), endpointUrlPath).ToString();

                if (await LogToHome(request, urlEndpoint))
                {
                    request.SystemJWTToken = Security.SOAuthJWTToken;

                    return await PostAsync<CRACResponse.OneTouchResponse, CRACRequest.OneTouchRequest>(request, urlEndpoint);
                }
            }

            return null;
        }

        /// <summary>
        /// Omron readings carry Systolic, Diastolic, PulseRate and ErroredDate in the posted body.
        /// </summary>
        public static async Task<CRACResponse.OmronResponse> SubmitOmron(CRACRequest.OmronRequest request, string soeURL)
        {

            // Get Authenticate SO server. Need to authenticate first with SO server to get JWT access token.
            if (await Security.SOServerAuth())
            {
                var endpointUrlPath = $"api/v10/omron";
                var urlEndpoint = new Uri(new Uri(soeURL), endpointUrlPath).ToString();

                if (await LogToHome(request, urlEndpoint))
                {
                    request.SystemJWTToken = Security.SOAuthJWTToken;

                    return await PostAsync<CRACResponse.OmronResponse, CRACRequest.OmronRequest>(request, urlEndpoint);
                }
            }

            return null;
        }
        // IGM
        public static async Task<CRACResponse.OhCareLiteIGM_1003FResponse> SubmitOhCareLiteIGM_1003F(CRACRequest.OhCareLiteIGM_1003FRequest request, string soeURL)
        {

            // Get Authenticate SO server. Need to authenticate first with SO server to get JWT access token.
            if (await Security.SOServerAuth())
            {
                // The request's own field is Glucose, posted after the same logging gate.
                var endpointUrlPath = $"api/v10/OhCareLiteIGM_1003F";
                var urlEndpoint = new Uri(new Uri(soeURL), endpointUrlPath).ToString();

                if (await LogToHome(request, urlEndpoint))
                {
                    request.SystemJWTToken = Security.SOAuthJWTToken;

                    return await PostAsync<CRACResponse.OhCareLiteIGM_1003FResponse, CRACRequest.OhCareLiteIGM_1003FRequest>(request, urlEndpoint);
                }
            }

            return null;
        }

        // Blood Pressure Monitor
        public static async Task<CRACResponse.BraviFen51_1490Response> SubmitBraviFen51_1490(CRACRequest.BraviFen51_1490Request request, string soeURL)
        {

            // Get Authenticate SO server. Need to authenticate first with SO server to get JWT access token.
            if (await Security.SOServerAuth())
            {
                // BraviFen51_1490Request adds UserId alongside Systolic, Diastolic and PulseRate,
                // and all four are serialized into the body.
                var endpointUrlPath = $"api/v10/BraviFen51_1490";
                var urlEndpoint = new Uri(new Uri(soeURL), endpointUrlPath).ToString();

                if (await LogToHome(request, urlEndpoint))
                {
                    request.SystemJWTToken = Security.SOAuthJWTToken;

                    return await PostAsync<CRACResponse.BraviFen51_1490Response, CRACRequest.BraviFen51_1490Request>(request, urlEndpoint);
                }
            }

            return null;
        }

        // Thermometer Temperature sensor
        public static async Task<CRACResponse.BraviFenTS42BResponse> SubmitBraviFenTS42B(CRACRequest.BraviFenTS42BRequest request, string soeURL)
        {

            // Get Authenticate SO server. Need to authenticate first with SO server to get JWT access token.
            if (await Security.SOServerAuth())
            {
                // Value is sent with its Source and Unit strings, and no unit conversion happens
                // here.
                var endpointUrlPath = $"api/v10/BraviFenTS42B";
                var urlEndpoint = new Uri(new Uri(soeURL), endpointUrlPath).ToString();

                if (await LogToHome(request, urlEndpoint))
                {
                    request.SystemJWTToken = Security.SOAuthJWTToken;

                    return await PostAsync<CRACResponse.BraviFenTS42BResponse, CRACRequest.BraviFenTS42BRequest>(request, urlEndpoint);
                }
            }

            return null;
        }

        // Weight scale BraviFen51_102. Specific to BraviFen51_102 only
        public static async Task<CRACResponse.BraviFen51_102Response> SubmitBraviFen51_102(CRACRequest.BraviFen51_102Request request, string soeURL)
        {

            // Get Authenticate SO server. Need to authenticate first with SO server to get JWT access token.
            if (await Security.SOServerAuth())
            {
                // Weight is sent with the isLBS flag beside it rather than converted.
                var endpointUrlPath = $"api/v10/BraviFen51_102";
                var urlEndpoint = new Uri(new Uri(soeURL), endpointUrlPath).ToString();

                if (await LogToHome(request, urlEndpoint))
                {
                    request.SystemJWTToken = Security.SOAuthJWTToken;

                    return await PostAsync<CRACResponse.BraviFen51_102Response, CRACRequest.BraviFen51_102Request>(request, urlEndpoint);
                }
            }

            return null;
        }

        // Finger Pulse Oximeter
        public static async Task<CRACResponse.ChoiceMMedMD300CI218Response> SubmitChoiceMMedMD300CI218(CRACRequest.ChoiceMMedMD300CI218Request request, string soeURL)
        {

            // Get Authenticate SO server. Need to authenticate first with SO server to get JWT access token.
            if (await Security.SOServerAuth())
            {
                // SPo2 as a double and Pulse as an int match the columns of the stored
                // ChoiceMMedMD300CI218 row.
                var endpointUrlPath = $"api/v10/ChoiceMMedMD300CI218";
                var urlEndpoint = new Uri(new Uri(soeURL), endpointUrlPath).ToString();

                if (await LogToHome(request, urlEndpoint))
                {
                    request.SystemJWTToken = Security.SOAuthJWTToken;

                    return await PostAsync<CRACResponse.ChoiceMMedMD300CI218Response, CRACRequest.ChoiceMMedMD300CI218Request>(request, urlEndpoint);
                }
            }

            return null;
        }
    }
}
