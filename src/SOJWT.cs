/*
 * Builds and checks HS256 JSON Web Tokens with base64url segments and Newtonsoft JSON. HS256 joins
 * a cached header and a cached payload with a dot, signs that text with HMAC-SHA256 under the API
 * secret, and appends the signature as the third segment. Utility encodes the segments and stamps
 * iss and a two-hour exp into the payload. It also decodes a payload back out of a token for
 * expiry checks.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Diagnostics.Metrics;
using System.Linq;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Reflection.Metadata;
using System.Security.Cryptography;
using System.Text;

namespace RALNEVEX
{
    public class SOJWT
    {
        /// <summary>
        /// Shared UTF-8 encoder for every string-to-byte step, so the signed bytes are the same
        /// when a token is created and when it is validated.
        /// </summary>
        public static UTF8Encoding encoding = new UTF8Encoding();
        #region Utility Class
        public static class Utility
        {
            public static string StringToBase64String(string plainText)
            {
                return ByteToBase64String(encoding.GetBytes(plainText));
            }

            public static string ByteToBase64String(byte[] bytes)
            {
                // Maps '/' to '_' and '+' to '-' and drops the '=' padding. A 32-byte HMAC hash
                // gives 44 Base64 characters ending in one '=', so 43 remain.
                return Convert.ToBase64String(bytes).Replace("/", "_").Replace("+", "-").TrimEnd('=');
            }

            public static string GetHeader(string algorithm)
            {
                return StringToBase64String(JsonConvert.SerializeObject(new JWTHeader
                {
                    alg = algorithm,
                    typ = "JWT"
                }));
            }

            public static string GetPayload(iPayload payload, string apiKey)
            {
                payload.iss = apiKey;
                // Writes iss and exp into the caller's payload object itself before serialising
                // it; exp becomes now plus two hours.
                payload.exp = GetUnixTimeStamp();
                return StringToBase64String(JsonConvert.SerializeObject(payload));
            }

            public static long GetUnixTimeStamp(int hours = 2)
            {
                long unixStartTicks;
                unixStartTicks = new DateTime(1970, 1, 1).Ticks;
                // Gives whole Unix seconds measured from the 1970 tick count; with the default
                // hours = 2 the value is the current Unix time plus 7200.
                return (DateTime.UtcNow.AddHours(hours).Ticks - unixStartTicks) / TimeSpan.TicksPerSecond;
            }

            public static T GetPayloadFromJWTToken<T>(string jwtToken)
            {
                var parts = jwtToken.Split('.');
                if (parts.Length >= 3)
                {
                    // decode the payload
                    var base64 = parts[1].Replace('-', '+').Replace('_', '/');
                    // Restores the stripped padding. (Length * 3) % 4 adds 0, 2 or 1 '=' for
                    // remainders 0, 2 and 3, so a 22-character segment gets 66 % 4 = 2 and becomes
                    // 24 characters.
                    base64 = base64.PadRight(base64.Length + (base64.Length * 3) % 4, '=');
                    var bytes = Convert.FromBase64String(base64);
                    try
                    {
                        return JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(bytes, 0, bytes.Length));
                    }
                    catch (Exception ex)
                    {
                        
                    }
                }
                return default(T);
            }

            public static bool IsExpired<T>(string jwtToken)
            {
                // T must implement iPayload, since the decoded object is cast to it. exp is read
                // as UTC seconds, and the token counts as expired once that time is earlier than
                // now.
                return UnixTimeStampToDateTime(((iPayload)GetPayloadFromJWTToken<T>(jwtToken)).exp) < DateTime.UtcNow;
            }

            public static DateTime UnixTimeStampToDateTime(double unixTimeStamp)
            {
                var unixTimeSpan = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                unixTimeSpan = unixTimeSpan.AddSeconds(unixTimeStamp).ToUniversalTime();
                return unixTimeSpan;
            }

        }
        #endregion

        #region HS256
        /// <summary>
        /// HS256
        /// </summary>
        public class HS256
        {
            #region Properties
            private iPayload customPayload { get; set; }
            private string apiKey { get; set; }
            private string apiSecret { get; set; }
            private string _header { get; set; }
            private string Header
            {
                get
                {
                    if (string.IsNullOrEmpty(_header))
                    {
                        _header = Utility.GetHeader("HS256");
                    }
                    return _header;
                }
            }
            private string _payload {get; set; }
            /// <summary>
            /// The payload is built on first read and kept, so repeated GetToken calls on one
            /// instance reuse the same exp instead of getting a fresh two-hour window.
            /// </summary>
            private string Payload
            {
                get
                {
                    if (string.IsNullOrEmpty(_payload))
                    {
                        _payload = Utility.GetPayload(customPayload, apiKey);
                    }
                    return _payload;
                }
            }
            #endregion
            #region Constructor
            /// <summary>
            /// Creates instance of HS256
            /// </summary>
            /// <param name="apiKey"></param>
            /// <param name="apiSecret"></param>
            /// <param name="customPayload"></param>
            public HS256(string apiKey, string apiSecret, iPayload customPayload)
            {
                this.apiKey = apiKey;
                this.apiSecret = apiSecret;
                this.customPayload = customPayload;
            }
            #endregion
            #region Signature
            /// <summary>
            /// Generates the JWT token
            /// </summary>
            /// <returns></returns>
            public string GetToken()
            {
                // Reading Header and Payload fills their caches; the signature covers exactly this
                // 'header.payload' text.
                string token = Header + "." + Payload;
                var signature = GetHMAC256Signature(token, apiSecret);
                return token + "." + signature;
            }
            /// <summary>
            /// Generates the HMAC256 signature
            /// </summary>
            /// <param name="message"></param>
            /// <param name="apiSecret"></param>
            /// <returns></returns>
            public static string GetHMAC256Signature(string message, string apiSecret)
            {
                var key = encoding.GetBytes(apiSecret);
                var data = encoding.GetBytes(message);
                using (var hmac = new HMACSHA256(key))
                {
                    // Keyed with the UTF-8 bytes of the secret; the hash is base64url-encoded
                    // without padding, like the other segments.
                    return Utility.ByteToBase64String(hmac.ComputeHash(data));
                }
            }
            #endregion
            #region Token Validation
            /// <summary>
            /// Validates the generated token with environment API Secret
            /// </summary>
            /// <param name="token"></param>
            /// <returns></returns>
            public static bool IsValidToken(string token, string apiSecret)
            {
                try
                {
                    var parts = token.Split('.').ToList();
                    // Any other segment count returns false, as does any exception, such as Split
                    // on a null token.
                    if (parts.Count == 3)
                    {
                        var signature = parts[2];
                        var checkToken = parts[0] + "." + parts[1];
                        var checkSignature = GetHMAC256Signature(checkToken, apiSecret);
                        // Only the third segment is compared with the signature recomputed over
                        // the first two; exp is not examined.
                        return signature == checkSignature;
                    }
                }
                catch (Exception ex)
                {

                }
                return false;
            }
            #endregion
        }
        #endregion

        #region Interfaces
        public interface iPayload
        {
            string iss { get; set; }
            long exp { get; set; }
        }
        #endregion

        #region Models
        private class JWTHeader
        {
            public string alg { get; set; }
            public string typ { get; set; }
        }
        #endregion
    }
}
