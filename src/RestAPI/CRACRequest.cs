/*
 * Groups the request objects the REST client sends. Json.NET turns POSTed ones into JSON bodies,
 * with property names as keys, while the GET methods copy their fields into query strings. Device
 * readings share SubmitDeviceRequirement, which carries the system token and the fields LogToHome
 * copies into its LogRequest. Each device class adds only its own measurements.
 */
using RALNEVEX.DataModels.Models;

namespace RALNEVEX.RestAPI
{
    public class CRACRequest
    {
        public CRACRequest()
        {
        }

        public class UserJWTTokenRequirement
        {
            public string UserJWTToken { get; set; }
        }

        public class SystemJWTTokenRequirement
        {
            public string SystemJWTToken { get; set; }
        }

        // Device authentication request
        public class JWTAuthTokenRequest
        {
            /// <summary>
            /// Posted as JSON to api/v10/JWTAuth by GetSOServerAuth.
            /// </summary>
            public string APIKey { get; set; }
            public string APISecret { get; set; }
        }

        /// <summary>
        /// Its fields match BaseModelProperties without Id and IsUploaded. PatientID decides
        /// LogToHome's path: above 0 the reading is logged under that patient, and at 0 or below
        /// the serial number is looked up to find one.
        /// </summary>
        public class SubmitDeviceRequirement : SystemJWTTokenRequirement
        {
            public string CaptureDateTime { get; set; }
            public string SerialNumber { get; set; }
            public byte[] RawData { get; set; }
            public int PatientID { get; set; }
            public string DeviceType { get; set; }
        }

        /// <summary>
        /// Built only by LogToHome. SiteId, SiteName and PatientVisibleId hold -1 or "-1" when the
        /// reading already had a patient, and the device lookup's values otherwise.
        /// </summary>
        public class LogRequest : SystemJWTTokenRequirement
        {
            public string SerialNumber { get; set; }
            public string RequestURL { get; set; }
            public int SiteId { get; set; }
            public string SiteName { get; set; }
            public int PatientId { get; set; }
            public string PatientVisibleId { get; set; }
            public byte[] RawData { get; set; }
        }

        // Foramedic Premium v10
        public class ForaPremiumV10Request : SubmitDeviceRequirement
        {
            public int Glucose { get; set; }
        }

        // One Touch Verio IQ
        public class OneTouchRequest : SubmitDeviceRequirement
        {
            public int Glucose { get; set; }
        }


        // Relion Premier BLU
        public class ReliOnPremierBLURequest : SubmitDeviceRequirement
        {
            public int Glucose { get; set; }
        }

        // True Metrix Air
        public class TrueMetrixAirRequest : SubmitDeviceRequirement
        {
            public int Glucose { get; set; }
        }

        // OhCare Lite IGM_1003F
        public class OhCareLiteIGM_1003FRequest : SubmitDeviceRequirement
        {
            public int Glucose { get; set; }
        }

        // Omron 10 series wireless
        public class OmronRequest : SubmitDeviceRequirement
        {
            public int Systolic { get; set; }
            public int Diastolic { get; set; }
            public int PulseRate { get; set; }
            public bool ErroredDate { get; set; }
        }

        // BraviFen 51_1490
        public class BraviFen51_1490Request : SubmitDeviceRequirement
        {
            public int Systolic { get; set; }
            public int Diastolic { get; set; }
            public int PulseRate { get; set; }
            public int UserId { get; set; }
        }

        // BraviFen TS42B
        public class BraviFenTS42BRequest : SubmitDeviceRequirement
        {
            public double Value { get; set; }
            public string Source { get; set; }
            public string Unit { get; set; }
        }

        // BraviFen 51_102
        public class BraviFen51_102Request : SubmitDeviceRequirement
        {
            public double Weight { get; set; }
            public bool isLBS { get; set; }
        }

        // ChoiceMMedMD300CI218
        public class ChoiceMMedMD300CI218Request : SubmitDeviceRequirement
        {
            public double SPo2 { get; set; }
            public int Pulse { get; set; }
        }


        // User  authentication request
        public class UserJWTAuthRequest
        {
            /// <summary>
            /// Sent as a JSON body by UserJWTAuthRequest, so the password travels in the body and
            /// not in the URL.
            /// </summary>
            public string Username { get; set; }
            public string Password { get; set; }
            public string AppDeveloperKey { get; set; }
        }

        /// <summary>
        /// Carries both tokens because CRACMethods.DeviceRequest fills only one of them, the system
        /// token when no user is given, and then encodes both into the GET query.
        /// </summary>
        public class DeviceRequest : UserJWTTokenRequirement
        {
            public string SerialNumber { get; set; }
            public string SystemJWTToken { get; set; }
        }

        public class AssignDeviceRequest : UserJWTTokenRequirement
        {
            public string SerialNumber { get; set; }
            public int PatientId { get; set; }
        }

        /// <summary>
        /// Has no fields of its own. SiteRequest sets only the inherited token and sends it in the
        /// query string.
        /// </summary>
        public class SitesRequest : UserJWTTokenRequirement
        {
        }

        public class PatientsRequest : UserJWTTokenRequirement
        {
        }
    }
}
