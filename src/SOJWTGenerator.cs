/*
 * Produces and checks HS256 JSON Web Tokens in one class: a lazily built header and payload are
 * joined by a dot, signed with HMAC-SHA256 under the secret, and the signature is appended. The
 * Base64 helper here keeps the '=' padding. GetToken therefore trims it from the signature and
 * GetPayload trims it from the payload, while the header segment is left as encoded.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using Newtonsoft.Json;

namespace RALNEVEX;

public class SOJWTGenerator
{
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
                _header = GetHeader();
            }
            return _header;
        }
    }
    private string _payload { get; set; }
    private string Payload
    {
        get
        {
            // Built once per instance on first read, so the exp written by GetPayload stays fixed
            // for every later GetToken call.
            if (string.IsNullOrEmpty(_payload))
            {
                _payload = GetPayload();
            }
            return _payload;
        }
    }

    public SOJWTGenerator(string apiKey, string apiSecret, iPayload customPayload)
    {
        this.apiKey = apiKey;
        this.apiSecret = apiSecret;
        this.customPayload = customPayload;
    }

    private static UTF8Encoding encoding = new UTF8Encoding();

    public string GetToken()
    {
        string token = Header + "." + Payload;
        var signature = GetHMAC256Signature(token, apiSecret);
        return token + "." + signature.TrimEnd('=');
    }

    public static bool IsValidToken(string token, string apiSecret)
    {
        try
        {
            var parts = token.Split('.').ToList();
            if (parts.Count == 3)
            {
                var signature = parts[2];
                var checkToken = parts[0] + "." + parts[1];
                // The recomputed signature is trimmed of '=' the same way GetToken trims it, so a
                // token from GetToken compares equal; exp is not checked.
                var checkSignature = GetHMAC256Signature(checkToken, apiSecret).TrimEnd('=');
                return signature == checkSignature;
            }
        }
        catch (Exception ex)
        {

        }
        return false;

    }

    private static string GetHMAC256Signature(string message, string secret)
    {
        var key = encoding.GetBytes(secret);
        var data = encoding.GetBytes(message);
        using (var hmac = new HMACSHA256(key))
        {
            return ByteToBase64String(hmac.ComputeHash(data));
        }
    }


    public static T GetPayloadFromJWTToken<T>(string jwtToken)
    {
        var parts = jwtToken.Split('.');
        if (parts.Length >= 3)
        {
            // decode the payload
            var base64 = parts[1].Replace('-', '+').Replace('_', '/');
            byte[] bytes;
            try
            {
                // Tries two '=' first, which completes segments whose length leaves a remainder of
                // 2 when divided by 4. A segment whose length is already a multiple of 4 fails
                // that attempt and decodes unpadded in the catch.
                bytes = Convert.FromBase64String(base64 + "==");
            }
            catch (Exception ex)
            {
                bytes = Convert.FromBase64String(base64);
            }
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
        // T must implement iPayload, because the decoded object is cast to it before exp is read
        // as Unix seconds and compared with the current UTC time.
        return UnixTimeStampToDateTime(((iPayload)GetPayloadFromJWTToken<T>(jwtToken)).exp) < DateTime.UtcNow;
    }

    private static DateTime UnixTimeStampToDateTime(double unixTimeStamp)
    {
        var unixTimeSpan = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        unixTimeSpan = unixTimeSpan.AddSeconds(unixTimeStamp).ToUniversalTime();
        return unixTimeSpan;
    }


    private string GetHeader()
    {
        return StringToBase64String(JsonConvert.SerializeObject(new JWTHeader
        {
            alg = "HS256",
            typ = "JWT"
        }));
    }

    private string GetPayload()
    {
        customPayload.iss = apiKey;
        // Sets the expiry to two hours after now in Unix seconds and copies the API key into iss,
        // changing the caller's payload object before it is serialised.
        customPayload.exp = GetUnixTimeStamp();
        return StringToBase64String(JsonConvert.SerializeObject(customPayload)).TrimEnd('=');
    }

    private long GetUnixTimeStamp(int hours = 2)
    {
        long unixStartTicks;
        unixStartTicks = new DateTime(1970, 1, 1).Ticks;
        return (DateTime.UtcNow.AddHours(hours).Ticks - unixStartTicks) / TimeSpan.TicksPerSecond;
    }

    private static string StringToBase64String(string plainText)
    {
        return ByteToBase64String(encoding.GetBytes(plainText));
    }

    private static string ByteToBase64String(byte[] bytes)
    {
        // Only swaps '/' and '+' for the URL-safe '_' and '-'; the padding stays, and callers that
        // need it gone trim it themselves.
        return Convert.ToBase64String(bytes).Replace("/", "_").Replace("+", "-");
    }

    public interface iPayload
    {
        string iss { get; set; }
        long exp { get; set; }
    }

    private class JWTHeader
    {
        public string alg { get; set; }
        public string typ { get; set; }
    }

}
