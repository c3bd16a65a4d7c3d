using RALNEVEX.RestAPI;

namespace RALNEVEX
{
    /// <summary>
    /// Who the app is to the portal, and who is signed in. The system token comes from JWTAuth
    /// with the app developer key; a user's token from UserJWTAuth, and its payload says whether
    /// the user is a patient, and which.
    /// </summary>
    public static class Security
    {
        /// <summary>
        /// The portal's address: the SOEURL resource, which App sets from the stored settings.
        /// </summary>
        public static string SOEURL => Application.Current.Resources["SOEURL"].ToString();

        /// <summary>
        /// The code gives the auth server no address of its own: it is the portal.
        /// </summary>
        public static string SOAuthServerURL => SOEURL;

        public static string SOAuthJWTToken { get; private set; }

        public static RALNEVEXSecurity.User CurrentUser { get; private set; }
        public static bool CurrentUserIsPatient { get; private set; }

        public static int CurrentSiteID { get; set; }
        public static string CurrentSitename { get; set; }

        public static int CurrentPatientID { get; set; }
        public static string CurrentPatientInfoDisplay { get; private set; }

        /// <summary>
        /// Fetches the system token, and again only once it has expired; false when the server
        /// refuses.
        /// </summary>
        public static async Task<bool> SOServerAuth()
        {
            if (!string.IsNullOrEmpty(SOAuthJWTToken) && !SOJWT.Utility.IsExpired<TokenPayload>(SOAuthJWTToken))
            {
                return true;
            }

            var response = await CRACMethods.GetSOServerAuth(new CRACRequest.JWTAuthTokenRequest
            {
                APIKey = Application.Current.Resources["SOEAppDeveloperKeyName"].ToString(),
                APISecret = Application.Current.Resources["SOEAppDeveloperKey"].ToString(),
            });
            if (response != null && response.IsSuccess && !string.IsNullOrEmpty(response.JWTToken))
            {
                SOAuthJWTToken = response.JWTToken;
                return true;
            }
            return false;
        }

        public static async Task<bool> TryLogin(string username, string password)
        {
            var response = await RequestUserToken(username, password);
            if (response == null || !response.IsSuccess || string.IsNullOrEmpty(response.JWTToken))
            {
                return false;
            }

            CurrentUser = new RALNEVEXSecurity.User(username, password, response.JWTToken);
            var payload = SOJWT.Utility.GetPayloadFromJWTToken<UserPayload>(response.JWTToken);
            CurrentUserIsPatient = payload.IsPatient;
            if (CurrentUserIsPatient)
            {
                CurrentPatientID = payload.PatientID;
                ChangeCurrentPatient(payload.FirstName, payload.LastName, payload.VisibleID);
            }
            return true;
        }

        /// <summary>
        /// The user's token, renewed with the user's sign-in once it has expired.
        /// </summary>
        public static async Task<string> GetLatestUserAuthToken(RALNEVEXSecurity.User user)
        {
            if (user == null)
            {
                return null;
            }
            if (SOJWT.Utility.IsExpired<TokenPayload>(user.JWTToken))
            {
                var response = await RequestUserToken(user.Username, user.Password);
                if (response != null && response.IsSuccess && !string.IsNullOrEmpty(response.JWTToken))
                {
                    user.JWTToken = response.JWTToken;
                }
            }
            return user.JWTToken;
        }

        public static void ChangeCurrentPatient(string firstName, string lastName, string visibleId)
        {
            CurrentPatientInfoDisplay = lastName + ", " + firstName + " (" + visibleId + ")";
        }

        static Task<CRACResponse.UserJWTAuthResponse> RequestUserToken(string username, string password)
        {
            return CRACMethods.UserJWTAuthRequest(new CRACRequest.UserJWTAuthRequest
            {
                Username = username,
                Password = password,
                AppDeveloperKey = Application.Current.Resources["SOEAppDeveloperKey"].ToString(),
            }, SOEURL);
        }

        class TokenPayload : SOJWT.iPayload
        {
            public string iss { get; set; }
            public long exp { get; set; }
        }

        /// <summary>
        /// What a user's token says of the user.
        /// </summary>
        public class UserPayload : SOJWT.iPayload
        {
            public string iss { get; set; }
            public long exp { get; set; }
            public string Username { get; set; }
            public bool IsPatient { get; set; }
            public int PatientID { get; set; }
            public string FirstName { get; set; }
            public string LastName { get; set; }
            public string VisibleID { get; set; }
        }
    }
}
