/*
 * Defines the reply objects Json.NET fills from the server's JSON, all derived from aResponse.
 * Each type has a status-taking constructor and a parameterless one that passes NotFound. Json.NET
 * and the new() constraint in PostAsync and GetAsync use the parameterless one, so a failed call,
 * or a reply whose JSON omits IsSuccess, ends with IsSuccess false. CRACMethods branches on
 * IsSuccess and on null, not on ReturnStatus.
 */
using System.Collections.Generic;
using System.Net;

namespace RALNEVEX.RestAPI
{
    public partial class CRACResponse
    {
        public CRACResponse()
        {
        }

        /// <summary>
        /// Only OK and Unauthorized set anything here. OK gives Error an empty string and
        /// Unauthorized gives "Unauthorized", while any other status, NotFound included, leaves
        /// Error null and ReturnStatus at its enum default of 0.
        /// </summary>
        public class aResponse : iResponse
        {
            public string Error { get; set; }
            /// <summary>
            /// Anyone may set the status, but the getter is internal, so only code in this assembly
            /// can read it back.
            /// </summary>
            public HttpStatusCode ReturnStatus { internal get; set; }

            public aResponse(HttpStatusCode returnStatus)
            {
                switch (returnStatus)
                {
                    case HttpStatusCode.OK:
                        SetStatus(returnStatus, "");
                        break;
                    case HttpStatusCode.Unauthorized:
                        SetStatus(returnStatus, "Unauthorized");
                        break;
                    default:
                        break;
                }
            }
            /// <summary>
            /// Sets both fields together, and can also be called after construction to record a
            /// status the constructor does not handle.
            /// </summary>
            public void SetStatus(HttpStatusCode returnStatus, string error)
            {
                Error = error;
                ReturnStatus = returnStatus;
            }
        }

        /// <summary>
        /// An OK status also sets IsSuccess here. For example, new
        /// JWTAuthTokenResponse(HttpStatusCode.OK) has Error "" and IsSuccess true, whereas new
        /// JWTAuthTokenResponse() has Error null and IsSuccess false until JSON sets it.
        /// </summary>
        public class JWTAuthTokenResponse : aResponse
        {
            public string JWTToken { get; set; }
            public bool IsSuccess { get; set; }
            public JWTAuthTokenResponse(HttpStatusCode returnStatus) : base(returnStatus)
            {
                if (returnStatus == HttpStatusCode.OK)
                {
                    IsSuccess = true;
                }
            }
            public JWTAuthTokenResponse() : base(HttpStatusCode.NotFound) { }
        }

        /// <summary>
        /// Unlike the token replies, none of the device reply constructors sets IsSuccess. Even new
        /// OneTouchResponse(HttpStatusCode.OK) reports false until deserialized JSON supplies true.
        /// </summary>
        public class OneTouchResponse : aResponse
        {
            public bool IsSuccess { get; set; }
            public OneTouchResponse(HttpStatusCode returnStatus) : base(returnStatus)
            {
            }
            public OneTouchResponse() : base(HttpStatusCode.NotFound) { }
        }

        public class OhCareLiteIGM_1003FResponse : aResponse
        {
            public bool IsSuccess { get; set; }
            public OhCareLiteIGM_1003FResponse(HttpStatusCode returnStatus) : base(returnStatus)
            {
            }
            public OhCareLiteIGM_1003FResponse() : base(HttpStatusCode.NotFound) { }
        }
        public class ReliOnPremierBLUResponse : aResponse
        {
            public bool IsSuccess { get; set; }
            public ReliOnPremierBLUResponse(HttpStatusCode returnStatus) : base(returnStatus)
            {
            }
            public ReliOnPremierBLUResponse() : base(HttpStatusCode.NotFound) { }
        }

        public class TrueMetrixAirResponse : aResponse
        {
            public bool IsSuccess { get; set; }
            public TrueMetrixAirResponse(HttpStatusCode returnStatus) : base(returnStatus)
            {
            }
            public TrueMetrixAirResponse() : base(HttpStatusCode.NotFound) { }
        }

        /// <summary>
        /// A null from SubmitForaPremiumV10 means authentication or logging failed, while this
        /// object with IsSuccess false means the final POST did not succeed.
        /// </summary>
        public class ForaPremiumV10Response : aResponse
        {
            public bool IsSuccess { get; set; }
            public ForaPremiumV10Response(HttpStatusCode returnStatus) : base(returnStatus)
            {
            }
            public ForaPremiumV10Response() : base(HttpStatusCode.NotFound) { }
        }

        public class OmronResponse : aResponse
        {
            public bool IsSuccess { get; set; }
            public OmronResponse(HttpStatusCode returnStatus) : base(returnStatus)
            {
            }
            public OmronResponse() : base(HttpStatusCode.NotFound) { }
        }

        public class BraviFen51_1490Response : aResponse
        {
            public bool IsSuccess { get; set; }
            public BraviFen51_1490Response(HttpStatusCode returnStatus) : base(returnStatus)
            {
            }
            public BraviFen51_1490Response() : base(HttpStatusCode.NotFound) { }
        }

        public class BraviFenTS42BResponse : aResponse
        {
            public bool IsSuccess { get; set; }
            public BraviFenTS42BResponse(HttpStatusCode returnStatus) : base(returnStatus)
            {
            }
            public BraviFenTS42BResponse() : base(HttpStatusCode.NotFound) { }
        }

        public class BraviFen51_102Response : aResponse
        {
            public bool IsSuccess { get; set; }
            public BraviFen51_102Response(HttpStatusCode returnStatus) : base(returnStatus)
            {
            }
            public BraviFen51_102Response() : base(HttpStatusCode.NotFound) { }
        }

        public class ChoiceMMedMD300CI218Response : aResponse
        {
            public bool IsSuccess { get; set; }
            public ChoiceMMedMD300CI218Response(HttpStatusCode returnStatus) : base(returnStatus)
            {
            }
            public ChoiceMMedMD300CI218Response() : base(HttpStatusCode.NotFound) { }
        }

        /// <summary>
        /// Same OK rule as JWTAuthTokenResponse. JWTToken comes only from the server's JSON, since
        /// no constructor sets it.
        /// </summary>
        public class UserJWTAuthResponse : aResponse
        {
            public string JWTToken { get; set; }
            public bool IsSuccess { get; set; }
            public UserJWTAuthResponse(HttpStatusCode returnStatus) : base(returnStatus)
            {
                if (returnStatus == HttpStatusCode.OK)
                {
                    IsSuccess = true;
                }
            }
            public UserJWTAuthResponse() : base(HttpStatusCode.NotFound) { }
        }

        /// <summary>
        /// Sites stays null unless the JSON contains it, including on every failure path that
        /// returns the default object.
        /// </summary>
        public class SitesResponse : aResponse
        {
            public List<SiteResponse> Sites { get; set; }
            public bool IsSuccess { get; set; }

            public SitesResponse(HttpStatusCode returnStatus) : base(returnStatus)
            { }
            public SitesResponse() : base(HttpStatusCode.NotFound) { }

            public class SiteResponse
            {
                public int ID { get; set; }
                public int SiteID { get; set; }
                public int Parent_SiteID { get; set; }
                public string Name { get; set; }
                public string Description { get; set; }
            }
        }

        /// <summary>
        /// Filled by PatientRequest for one SiteId. Like Sites, Patients is null on the default
        /// object.
        /// </summary>
        public class PatientsResponse : aResponse
        {
            public List<PatientResponse> Patients { get; set; }
            public bool IsSuccess { get; set; }

            public PatientsResponse(HttpStatusCode returnStatus) : base(returnStatus)
            { }
            public PatientsResponse() : base(HttpStatusCode.NotFound) { }

            public class PatientResponse
            {
                public int PatientID { get; set; }
                public int SiteID { get; set; }
                public int Author_UserID { get; set; }
                public string VisibleID { get; set; }
                public string FirstName { get; set; }
                public string LastName { get; set; }
                public string Gender { get; set; }
                public string Email { get; set; }
                public string DOB { get; set; }
            }
        }

        /// <summary>
        /// LogToHome reads IsSuccess, PatientId, SiteID, SiteName and VisibleId from this reply to
        /// fill its LogRequest. The name fields are not used there.
        /// </summary>
        public class DeviceResponse : aResponse
        {
            public int PatientId { get; set; }
            public string Lastname { get; set; }
            public string Firstname { get; set; }
            public string VisibleId { get; set; }
            public int SiteID { get; set; }
            public string SiteName { get; set; }
            public bool IsSuccess { get; set; }
            public DeviceResponse(HttpStatusCode returnStatus) : base(returnStatus) { }
            public DeviceResponse() : base(HttpStatusCode.NotFound) { }
        }

        /// <summary>
        /// Only IsSuccess is read, by LogToHome, which treats false or a null reply as a failed log
        /// and so stops the reading from being submitted.
        /// </summary>
        public class LogResponse : aResponse
        {
            public bool IsSuccess { get; set; }
            public LogResponse(HttpStatusCode returnStatus) : base(returnStatus) { }
            public LogResponse() : base(HttpStatusCode.NotFound) { }
        }
    }
}
