// Replacement of the care portal's REST API (the api/v10/... routes that src/RestAPI/CRACMethods.cs
// calls), for running and testing the app on this machine. The real portal cannot be had here.
// It makes and checks tokens with the project's own SOJWT (src/SOJWT.cs), takes the app key,
// users, sites, patients and device assignments from a seed JSON file, keeps the readings and
// log entries it accepts in memory and prints each one on the console.

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RALNEVEX.PortalStub;

/// <summary>The seed file: who may sign in, and what the portal knows.</summary>
public class Seed
{
    /// <summary>The app key as App.xaml.cs sets it: JWTAuth's APIKey is the name, APISecret and
    /// UserJWTAuth's AppDeveloperKey are the key.</summary>
    public SeedAppKey AppKey { get; set; } = new SeedAppKey();
    /// <summary>HMAC secret of the tokens; a fixed default when absent, so tokens outlive a restart.</summary>
    public string ServerSecret { get; set; }
    /// <summary>Token lifetime in seconds; 0 keeps SOJWT's own two hours.</summary>
    public int TokenLifetimeSeconds { get; set; }
    public List<SeedUser> Users { get; set; } = new List<SeedUser>();
    public List<SeedSite> Sites { get; set; } = new List<SeedSite>();
    public List<SeedPatient> Patients { get; set; } = new List<SeedPatient>();
    /// <summary>Device assignments: serial number → patient id.</summary>
    public Dictionary<string, int> Devices { get; set; } = new Dictionary<string, int>();
}

public class SeedAppKey
{
    public string Name { get; set; }
    public string Key { get; set; }
}

public class SeedUser
{
    public int UserId { get; set; }
    public string Username { get; set; }
    public string Password { get; set; }
    public bool IsPatient { get; set; }
    /// <summary>The patient a patient user is; 0 for staff.</summary>
    public int PatientId { get; set; }
}

public class SeedSite
{
    public int SiteID { get; set; }
    public int Parent_SiteID { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
}

public class SeedPatient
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

/// <summary>Claims of the tokens this server issues (JSON names as written).</summary>
public class TokenPayload : SOJWT.iPayload
{
    public string iss { get; set; }
    public long exp { get; set; }
    /// <summary>"system" (from JWTAuth) or "user" (from UserJWTAuth).</summary>
    public string tokenType { get; set; }
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)] public string username { get; set; }
    public int userId { get; set; }
    public bool isPatient { get; set; }
    /// <summary>The user's own patient id when isPatient, else 0.</summary>
    public int patientId { get; set; }
    // For a patient user: the patient's record, so the app can show "Last, First (VisibleId)".
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)] public string firstName { get; set; }
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)] public string lastName { get; set; }
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)] public string visibleId { get; set; }
    public int siteId { get; set; }
}

/// <summary>A reading accepted on one of the ten reading routes.</summary>
public class AcceptedReading
{
    /// <summary>The route name as the server lists it (e.g. "onetouch", "ForaPremiumV10").</summary>
    public string Route { get; set; }
    public string SerialNumber { get; set; }
    /// <summary>The patient the reading was stored for (resolved from the serial when sent as 0).</summary>
    public int PatientID { get; set; }
    /// <summary>The PatientID the app sent.</summary>
    public int SentPatientID { get; set; }
    public string CaptureDateTime { get; set; }
    public string DeviceType { get; set; }
    public byte[] RawData { get; set; }
    /// <summary>The route's own fields (Glucose, Systolic, ...): long, double, bool or string.</summary>
    public Dictionary<string, object> Values { get; set; }
    /// <summary>The request body as received.</summary>
    public string Body { get; set; }
}

/// <summary>An entry accepted on api/v10/Log.</summary>
public class AcceptedLog
{
    public string SerialNumber { get; set; }
    public string RequestURL { get; set; }
    public int SiteId { get; set; }
    public string SiteName { get; set; }
    public int PatientId { get; set; }
    public string PatientVisibleId { get; set; }
    public byte[] RawData { get; set; }
    public string Body { get; set; }
}

/// <summary>
/// The server. Build(url, seed) makes it, StartAsync starts it; with port 0 in the URL, Url tells
/// the port taken. Readings and Logs give what it accepted, in order.
/// </summary>
public sealed class PortalServer : IAsyncDisposable
{
    public const string DefaultSecret = "RALNEVEX care portal replacement secret";

    /// <summary>The ten reading routes and the fields each adds to the common ones.</summary>
    public static readonly IReadOnlyDictionary<string, string[]> ReadingRoutes =
        new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["ForaPremiumV10"] = new[] { "Glucose" },
            ["TrueMetrixAir"] = new[] { "Glucose" },
            ["ReliOnPremierBLU"] = new[] { "Glucose" },
            ["onetouch"] = new[] { "Glucose" },
            ["omron"] = new[] { "Systolic", "Diastolic", "PulseRate", "ErroredDate" },
            ["OhCareLiteIGM_1003F"] = new[] { "Glucose" },
            ["BraviFen51_1490"] = new[] { "Systolic", "Diastolic", "PulseRate", "UserId" },
            ["BraviFenTS42B"] = new[] { "Value", "Source", "Unit" },
            ["BraviFen51_102"] = new[] { "Weight", "isLBS" },
            ["ChoiceMMedMD300CI218"] = new[] { "SPo2", "Pulse" },
        };

    readonly object gate = new object();
    readonly Dictionary<string, int> devices;
    readonly List<AcceptedReading> readings = new List<AcceptedReading>();
    readonly List<AcceptedLog> logs = new List<AcceptedLog>();

    public Seed Seed { get; }
    public string Secret { get; }
    /// <summary>Token lifetime in seconds; 0 keeps SOJWT's own two hours. May be changed while running.</summary>
    public int TokenLifetimeSeconds { get; set; }
    public WebApplication App { get; }

    /// <summary>The address it listens on (after start, with the real port when 0 was asked), ending in "/".</summary>
    public string Url => App.Urls.FirstOrDefault()?.TrimEnd('/') + "/";

    public IReadOnlyList<AcceptedReading> Readings { get { lock (gate) return readings.ToArray(); } }
    public IReadOnlyList<AcceptedLog> Logs { get { lock (gate) return logs.ToArray(); } }
    /// <summary>Current assignments, serial number → patient id.</summary>
    public IReadOnlyDictionary<string, int> Assignments { get { lock (gate) return new Dictionary<string, int>(devices, StringComparer.OrdinalIgnoreCase); } }

    /// <summary>seed: a path to a seed JSON file, or the JSON itself (text starting with '{').</summary>
    public static PortalServer Build(string url, string seed) => Build(url, LoadSeed(seed));

    public static PortalServer Build(string url, Seed seed) => new PortalServer(url, seed);

    /// <summary>Builds and starts; url such as "http://127.0.0.1:0" takes a free port (see Url).</summary>
    public static async Task<PortalServer> StartAsync(string url, string seed)
    {
        var server = Build(url, seed);
        await server.StartAsync();
        return server;
    }

    public Task StartAsync() => App.StartAsync();
    public Task StopAsync() => App.StopAsync();
    public async ValueTask DisposeAsync() => await App.DisposeAsync();

    public static Seed LoadSeed(string pathOrJson)
    {
        var json = pathOrJson.TrimStart().StartsWith("{") ? pathOrJson : File.ReadAllText(pathOrJson);
        return JsonConvert.DeserializeObject<Seed>(json);
    }

    PortalServer(string url, Seed seed)
    {
        Seed = seed ?? throw new ArgumentNullException(nameof(seed));
        if (string.IsNullOrEmpty(seed.AppKey?.Name) || string.IsNullOrEmpty(seed.AppKey?.Key))
            throw new ArgumentException("The seed needs appKey.name and appKey.key.");
        Secret = string.IsNullOrEmpty(seed.ServerSecret) ? DefaultSecret : seed.ServerSecret;
        TokenLifetimeSeconds = seed.TokenLifetimeSeconds;
        devices = new Dictionary<string, int>(seed.Devices ?? new Dictionary<string, int>(), StringComparer.OrdinalIgnoreCase);
        seed.Users ??= new List<SeedUser>();
        seed.Sites ??= new List<SeedSite>();
        seed.Patients ??= new List<SeedPatient>();

        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = Array.Empty<string>(),
            ContentRootPath = AppContext.BaseDirectory,
        });
        builder.WebHost.UseUrls(url);
        builder.Logging.ClearProviders();
        builder.Logging.AddConsole();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        App = builder.Build();
        App.Lifetime.ApplicationStarted.Register(() => Print($"care portal API replacement listening on {Url}"));

        // Routing matches paths case-insensitively, and "device/" as "device". Each handler is
        // passed as a Delegate so that the IResult it returns is written to the response.
        App.MapPost("api/v10/JWTAuth", (Func<HttpContext, Task<IResult>>)JwtAuth);
        App.MapPost("api/v10/UserJWTAuth", (Func<HttpContext, Task<IResult>>)UserJwtAuth);
        App.MapGet("api/v10/device", (Func<HttpContext, IResult>)DeviceGet);
        App.MapPost("api/v10/device", (Func<HttpContext, Task<IResult>>)DevicePost);
        App.MapGet("api/v10/sites", (Func<HttpContext, IResult>)SitesGet);
        App.MapGet("api/v10/patients", (Func<HttpContext, IResult>)PatientsGet);
        App.MapPost("api/v10/Log", (Func<HttpContext, Task<IResult>>)LogPost);
        foreach (var route in ReadingRoutes)
            App.MapPost("api/v10/" + route.Key, (Func<HttpContext, Task<IResult>>)(ctx => ReadingPost(ctx, route.Key, route.Value)));
    }

    // ---- tokens ----

    /// <summary>Makes a token with SOJWT.HS256 (iss = app key name, exp = now + lifetime).</summary>
    public string IssueToken(TokenPayload payload)
    {
        var token = new SOJWT.HS256(Seed.AppKey.Name, Secret, payload).GetToken();
        if (TokenLifetimeSeconds > 0)
        {
            // SOJWT always stamps two hours; for a set lifetime, sign the same claims with that exp.
            payload.exp = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + TokenLifetimeSeconds;
            var unsigned = SOJWT.Utility.GetHeader("HS256") + "." + SOJWT.Utility.StringToBase64String(JsonConvert.SerializeObject(payload));
            token = unsigned + "." + SOJWT.HS256.GetHMAC256Signature(unsigned, Secret);
        }
        return token;
    }

    /// <summary>Checks signature (SOJWT.HS256 with this server's secret), issuer, expiry and kind
    /// ("system", "user" or null for either). Returns the claims, or null with the reason.</summary>
    public TokenPayload CheckToken(string token, string kind, out string error)
    {
        error = null;
        if (string.IsNullOrEmpty(token)) { error = "Missing token"; return null; }
        if (!SOJWT.HS256.IsValidToken(token, Secret)) { error = "Invalid token"; return null; }
        TokenPayload p;
        try { p = SOJWT.Utility.GetPayloadFromJWTToken<TokenPayload>(token); }
        catch (Exception) { p = null; }
        if (p == null || p.iss != Seed.AppKey.Name) { error = "Invalid token"; return null; }
        if (SOJWT.Utility.UnixTimeStampToDateTime(p.exp) < DateTime.UtcNow) { error = "Token expired"; return null; }
        if (kind != null && p.tokenType != kind) { error = $"Not a {kind} token"; return null; }
        return p;
    }

    // ---- routes ----

    async Task<IResult> JwtAuth(HttpContext ctx)
    {
        var (b, bad) = await Body(ctx);
        if (bad != null) return bad;
        if (Str(b, "APIKey") != Seed.AppKey.Name || Str(b, "APISecret") != Seed.AppKey.Key)
            return Fail(401, "Unknown API key or secret");
        var token = IssueToken(new TokenPayload { tokenType = "system" });
        return Ok(new { JWTToken = token, IsSuccess = true, Error = "" });
    }

    async Task<IResult> UserJwtAuth(HttpContext ctx)
    {
        var (b, bad) = await Body(ctx);
        if (bad != null) return bad;
        if (Str(b, "AppDeveloperKey") != Seed.AppKey.Key)
            return Fail(401, "Unknown app developer key");
        var name = Str(b, "Username");
        var password = Str(b, "Password");
        var user = Seed.Users.FirstOrDefault(u => string.Equals(u.Username, name, StringComparison.OrdinalIgnoreCase) && u.Password == password);
        if (user == null || string.IsNullOrEmpty(name))
            return Fail(401, "Wrong user name or password");
        var payload = new TokenPayload { tokenType = "user", username = user.Username, userId = user.UserId, isPatient = user.IsPatient };
        if (user.IsPatient)
        {
            payload.patientId = user.PatientId;
            var patient = FindPatient(user.PatientId);
            if (patient != null)
            {
                payload.firstName = patient.FirstName;
                payload.lastName = patient.LastName;
                payload.visibleId = patient.VisibleID;
                payload.siteId = patient.SiteID;
            }
        }
        return Ok(new { JWTToken = IssueToken(payload), IsSuccess = true, Error = "" });
    }

    IResult DeviceGet(HttpContext ctx)
    {
        var q = ctx.Request.Query;
        string userToken = q["UserJWTToken"], systemToken = q["SystemJWTToken"], serial = q["SerialNumber"];
        string error;
        var who = !string.IsNullOrEmpty(userToken) ? CheckToken(userToken, "user", out error) : CheckToken(systemToken, "system", out error);
        if (who == null) return Fail(401, error);
        if (string.IsNullOrEmpty(serial)) return Fail(400, "Missing SerialNumber");
        return Ok(DeviceReply(serial));
    }

    async Task<IResult> DevicePost(HttpContext ctx)
    {
        var (b, bad) = await Body(ctx);
        if (bad != null) return bad;
        var who = CheckToken(Str(b, "UserJWTToken"), "user", out var error);
        if (who == null) return Fail(401, error);
        var serial = Str(b, "SerialNumber");
        if (string.IsNullOrEmpty(serial)) return Fail(400, "Missing SerialNumber");
        if (!Int(b, "PatientId", out var patientId)) return Fail(400, "Missing PatientId");
        lock (gate)
        {
            devices.TryGetValue(serial, out var current);
            if (patientId <= 0)
            {
                if (who.isPatient && current > 0 && current != who.patientId)
                    return Fail(403, "A patient can un-assign only their own devices");
                devices.Remove(serial);
                Print($"DEVICE {serial} un-assigned (was patient {current}) by {who.username}");
            }
            else
            {
                if (FindPatient(patientId) == null) return Fail(400, $"Unknown patient {patientId}");
                if (who.isPatient && patientId != who.patientId)
                    return Fail(403, "A patient can assign devices only to themselves");
                devices[serial] = patientId;
                Print($"DEVICE {serial} assigned to patient {patientId} by {who.username}");
            }
            return Ok(DeviceReply(serial));
        }
    }

    IResult SitesGet(HttpContext ctx)
    {
        var who = CheckToken(ctx.Request.Query["UserJWTToken"], "user", out var error);
        if (who == null) return Fail(401, error);
        var sites = who.isPatient ? Seed.Sites.Where(s => s.SiteID == FindPatient(who.patientId)?.SiteID) : Seed.Sites;
        return Ok(new { Sites = sites.ToList(), IsSuccess = true, Error = "" });
    }

    IResult PatientsGet(HttpContext ctx)
    {
        var who = CheckToken(ctx.Request.Query["UserJWTToken"], "user", out var error);
        if (who == null) return Fail(401, error);
        if (!int.TryParse(ctx.Request.Query["SiteId"], out var siteId)) return Fail(400, "Missing SiteId");
        var patients = Seed.Patients.Where(p => p.SiteID == siteId && (!who.isPatient || p.PatientID == who.patientId));
        return Ok(new { Patients = patients.ToList(), IsSuccess = true, Error = "" });
    }

    async Task<IResult> LogPost(HttpContext ctx)
    {
        var (b, bad) = await Body(ctx);
        if (bad != null) return bad;
        var who = CheckToken(Str(b, "SystemJWTToken"), "system", out var error);
        if (who == null) return Fail(401, error);
        var entry = new AcceptedLog
        {
            SerialNumber = Str(b, "SerialNumber"),
            RequestURL = Str(b, "RequestURL"),
            SiteName = Str(b, "SiteName"),
            PatientVisibleId = Str(b, "PatientVisibleId"),
            Body = b.ToString(Formatting.None),
        };
        Int(b, "SiteId", out var siteId); entry.SiteId = siteId;
        Int(b, "PatientId", out var patientId); entry.PatientId = patientId;
        if (!Bytes(b, "RawData", out var raw)) return Fail(400, "RawData is not base64");
        entry.RawData = raw;
        if (string.IsNullOrEmpty(entry.SerialNumber)) return Fail(400, "Missing SerialNumber");
        if (entry.PatientId <= 0) return Fail(400, $"Device {entry.SerialNumber} is not assigned to a patient");
        if (FindPatient(entry.PatientId) == null) return Fail(400, $"Unknown patient {entry.PatientId}");
        lock (gate) logs.Add(entry);
        Print($"LOG serial={entry.SerialNumber} patient={entry.PatientId} visibleId={entry.PatientVisibleId} site={entry.SiteId}/{entry.SiteName} url={entry.RequestURL} raw={RawText(raw)}");
        return Ok(new { IsSuccess = true, Error = "" });
    }

    async Task<IResult> ReadingPost(HttpContext ctx, string route, string[] fields)
    {
        var (b, bad) = await Body(ctx);
        if (bad != null) return bad;
        var who = CheckToken(Str(b, "SystemJWTToken"), "system", out var error);
        if (who == null) return Fail(401, error);
        var r = new AcceptedReading
        {
            Route = route,
            SerialNumber = Str(b, "SerialNumber"),
            CaptureDateTime = Str(b, "CaptureDateTime"),
            DeviceType = Str(b, "DeviceType"),
            Values = new Dictionary<string, object>(),
            Body = b.ToString(Formatting.None),
        };
        if (string.IsNullOrEmpty(r.SerialNumber)) return Fail(400, "Missing SerialNumber");
        if (string.IsNullOrEmpty(r.CaptureDateTime)) return Fail(400, "Missing CaptureDateTime");
        if (!Bytes(b, "RawData", out var raw)) return Fail(400, "RawData is not base64");
        r.RawData = raw;
        foreach (var f in fields)
        {
            var v = b.GetValue(f, StringComparison.OrdinalIgnoreCase) as JValue;
            if (v == null || v.Type == JTokenType.Null) return Fail(400, $"Missing {f}");
            r.Values[f] = v.Value;
        }
        Int(b, "PatientID", out var sent);
        r.SentPatientID = sent;
        r.PatientID = sent;
        if (r.PatientID <= 0)
        {
            lock (gate) { devices.TryGetValue(r.SerialNumber, out var assigned); r.PatientID = assigned; }
            if (r.PatientID <= 0) return Fail(400, $"Device {r.SerialNumber} is not assigned to a patient");
        }
        if (FindPatient(r.PatientID) == null) return Fail(400, $"Unknown patient {r.PatientID}");
        lock (gate) readings.Add(r);
        var values = string.Join(" ", fields.Select(f => $"{f}={r.Values[f]}"));
        Print($"READING {route} serial={r.SerialNumber} patient={r.PatientID} time=\"{r.CaptureDateTime}\" type=\"{r.DeviceType}\" {values} raw={RawText(raw)}");
        return Ok(new { IsSuccess = true, Error = "" });
    }

    // ---- helpers ----

    object DeviceReply(string serial)
    {
        int patientId;
        lock (gate) devices.TryGetValue(serial, out patientId);
        var p = patientId > 0 ? FindPatient(patientId) : null;
        var site = p == null ? null : Seed.Sites.FirstOrDefault(s => s.SiteID == p.SiteID);
        return new
        {
            PatientId = patientId,
            Firstname = p?.FirstName,
            Lastname = p?.LastName,
            VisibleId = p?.VisibleID,
            SiteID = p?.SiteID ?? 0,
            SiteName = site?.Name,
            IsSuccess = true,
            Error = "",
        };
    }

    SeedPatient FindPatient(int id) => Seed.Patients.FirstOrDefault(p => p.PatientID == id);

    static async Task<(JObject, IResult)> Body(HttpContext ctx)
    {
        try
        {
            using var reader = new StreamReader(ctx.Request.Body);
            var text = await reader.ReadToEndAsync();
            if (JToken.Parse(text) is JObject o) return (o, null);
        }
        catch (Exception) { }
        return (null, Fail(400, "The body is not a JSON object"));
    }

    static string Str(JObject o, string name)
    {
        var t = o.GetValue(name, StringComparison.OrdinalIgnoreCase);
        return t == null || t.Type == JTokenType.Null ? null : t.ToString();
    }

    static bool Int(JObject o, string name, out int value)
    {
        value = 0;
        var s = Str(o, name);
        return s != null && int.TryParse(s, out value);
    }

    static bool Bytes(JObject o, string name, out byte[] value)
    {
        value = null;
        var s = Str(o, name);
        if (s == null) return true;
        try { value = Convert.FromBase64String(s); return true; }
        catch (FormatException) { return false; }
    }

    static string RawText(byte[] raw) => raw == null ? "none" : raw.Length + " bytes";

    static IResult Ok(object body) => Json(200, body);

    static IResult Fail(int status, string error) => Json(status, new { IsSuccess = false, Error = error });

    static IResult Json(int status, object body) =>
        Results.Content(JsonConvert.SerializeObject(body), "application/json; charset=utf-8", null, status);

    static void Print(string line) => Console.WriteLine("[portal] " + line);
}
