/*
 * Wraps a REST server's HTTP API in one client object that shares a single HttpClient, the current
 * access token and an optional refresh token across all calls. Nearly every endpoint method builds
 * its request through GetRequest, which adds a LoadComplexity header, can add a MandantenCode
 * header, and before attaching the bearer token calls Login whenever the token is missing or close
 * to expiry. Login either refreshes with the stored refresh token or re-sends the credentials
 * chosen by the login level, and stores the new tokens for later requests. Results come back in
 * several styles: raw body strings or fallback values such as null, false, -1 or Guid.Empty;
 * exceptions from GetFromApi, the vault methods and the file download; or, through ReadResult,
 * null or an ApiException depending on ThrowOnUnsuccess. Dispose cancels pending requests and
 * releases the shared HttpClient.
 */
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using valmetra.Standard.Api.Client.Login;
using valmetra.Standard.Api.Client.Misc;
using valmetra.Standard.Base.Enums;
using valmetra.Standard.Global.API;
using valmetra.Standard.Global.API.FilterStructs;
using valmetra.Standard.Global.Entities.Application;
using valmetra.Standard.Global.Entities.Bewegungsdaten.ERP;
using valmetra.Standard.Global.Entities.Bewegungsdaten.Tickets;
using valmetra.Standard.Global.Entities.Mail;
using valmetra.Standard.Global.Entities.Projekt;
using valmetra.Standard.Global.Entities.Stammdaten;
using valmetra.Standard.Global.Mail;
using valmetra.Standard.Global.Wiki;

namespace valmetra.Standard.Api.Client
{
    /// <summary>
    /// One instance holds one server URL, one set of credentials and one token pair; every request
    /// method on it shares that state.
    /// </summary>
    public class ApiClient : IDisposable
    {
        /// <summary>
        /// Chooses which credential properties the constructor fills and which login route Login
        /// uses when no refresh token is available.
        /// </summary>
        public enum LoginLevel
        {
            User,
            Service,
            Kunde
        }
        /// <summary>
        /// The only transport for every request; it is created in the constructors and disposed in
        /// Dispose, so the instance cannot send after Dispose.
        /// </summary>
        private HttpClient _client;
        /// <summary>
        /// When true, user logins post to api/auth/token instead of api/auth/login, and Login
        /// neither takes the refresh path nor stores a refresh token, so each renewal re-sends the
        /// credentials.
        /// </summary>
        public bool LegacyLogin { get; set; }
        /// <summary>
        /// Seconds of remaining token lifetime below which GetRequest and WikiStoreInlineImage log
        /// in again; with 120, a token that expires in 90 seconds triggers Login before the request
        /// is sent.
        /// </summary>
        public int MinimumTokenTime = 120;
        /// <summary>
        /// Sent as the MandantenCode header on every request whose GetRequest call leaves
        /// attachMandant true.
        /// </summary>
        public int Mandant { get; set; } = 1;
        /// <summary>
        /// Sent as the LoadComplexity header on every request built by GetRequest.
        /// </summary>
        public int LoadComplexity { get; set; } = 1;
        public string Url { get; }
        public string Username { get; }
        public string Application { get; }
        public string ServiceName { get; }
        public LoginLevel ClientLoginLevel { get; }
        /// <summary>
        /// Sent unchanged as the passwordHash field of the user and Kunde login bodies; this class
        /// does not hash it.
        /// </summary>
        private string Passwort { get; }
        private string ServiceToken { get; }
        /// <summary>
        /// Sent with user logins only; the service and Kunde login requests do not carry it.
        /// </summary>
        public string MfaCode { get; }
        /// <summary>
        /// Consulted only by ReadResult; methods that check the status code themselves ignore it.
        /// </summary>
        public bool ThrowOnUnsuccess = false;
        /// <summary>
        /// Replaced on every Login with the returned token, which becomes null when the login
        /// fails, so the next authenticated request tries to log in again.
        /// </summary>
        private string _currentToken = string.Empty;
        /// <summary>
        /// When non-empty and LegacyLogin is false, Login uses the refresh route instead of the
        /// credentials.
        /// </summary>
        private string _refreshToken = string.Empty;

        /// <summary>
        /// Only the credential properties for the chosen level are filled; the others stay null.
        /// The Kunde branch assigns application as passed, so a null argument leaves Application
        /// null there, while the other levels turn it into an empty string.
        /// </summary>
        public ApiClient(string url, string usernameOrServiceName, string passwordOrToken, LoginLevel loginLevel, int mandant, string application = null, string mfaCode = "0")
        {
            Url = url.TrimEnd('/');
            ClientLoginLevel = loginLevel;
            Application = application ?? string.Empty;
            Mandant = mandant;
            MfaCode = mfaCode;
            switch (ClientLoginLevel)
            {
                case LoginLevel.User: Username = usernameOrServiceName; Passwort = passwordOrToken; break;
                case LoginLevel.Service: ServiceName = usernameOrServiceName; ServiceToken = passwordOrToken; break;
                case LoginLevel.Kunde:
                    Username = usernameOrServiceName; //Kunden-Nummer
                    Passwort = passwordOrToken; //Passwort
                    Application = application;
                    break;
            }
            _client = new HttpClient() { BaseAddress = new Uri(Url) };
            // Any request that runs longer than 30 seconds is cancelled by HttpClient; MailSend is
            // the only method that catches that cancellation.
            _client.Timeout = new TimeSpan(0, 0, 0, 30);
        }
        /// <summary>
        /// Sets only the URL and transport; the property initializers still apply, so Mandant and
        /// LoadComplexity are 1, MinimumTokenTime is 120 and ClientLoginLevel holds the enum
        /// default, User.
        /// </summary>
        internal ApiClient(string url)
        {
            Url = url.TrimEnd('/');
            _client = new HttpClient() { BaseAddress = new Uri(Url) };
            _client.Timeout = new TimeSpan(0, 0, 0, 30);
        }


        /// <summary>
        /// Sends the token, so a missing or expiring token makes this call log in first; the result
        /// follows ReadResult, null or an exception on failure.
        /// </summary>
        public async Task<ServerStatus> Status()
        {
            var request = GetRequest("api/status", HttpMethod.Get, null, true);
            var response = await _client.SendAsync(await request);
            return await ReadResult<ServerStatus>(response);
        }

        public async Task<string> StatusDiag(string diagKey)
        {
			
            // Sends neither token nor MandantenCode header; the route already starts with a slash,
            // so GetRequest adds none, and diagKey is appended to the query as given. Only status
            // 200 yields the body; everything else yields null.
            var request = GetRequest("/api/status/diag?key=" + diagKey , HttpMethod.Get, null, false, false);
            var response = await _client.SendAsync(await request);
            if (response.StatusCode == HttpStatusCode.OK)
            {
                return await response.Content.ReadAsStringAsync();
            }
            return null;
        }

        /// <summary>
        /// The SearchJob is serialized with its own ToJson and the raw response body is returned
        /// unparsed; any status other than 200 gives null.
        /// </summary>
        public async Task<string> Search(SearchJob searchJob)
        {
            var req = GetRequest("api/search", HttpMethod.Post, new StringContent(searchJob.ToJson(), Encoding.UTF8, "application/json"));
            var response = await _client.SendAsync(await req);
            if (response.StatusCode == HttpStatusCode.OK)
            {
                return await response.Content.ReadAsStringAsync();
            }
            return null;
        }

        public async Task<string> GetLookups(LookupType lookupType)
        {
            // The enum value is formatted by name into the query string, and the raw body is
            // returned on 200.
            var req = GetRequest($"api/lookup?lookupType={lookupType}", HttpMethod.Get, null);
            var response = await _client.SendAsync(await req);
            if (response.StatusCode == HttpStatusCode.OK)
            {
                return await response.Content.ReadAsStringAsync();
            }
            return null;
        }
        /// <summary>
        /// The response body is read and discarded, and a status other than 200 is ignored, so
        /// callers get no signal whether the cache was cleared.
        /// </summary>
        public async Task InvalidateCache(string typeName)
        {
            var req = GetRequest($"api/cacheservice/invalidate?typeName=" + typeName, HttpMethod.Get, null);
            var response = await _client.SendAsync(await req);
            if (response.StatusCode == HttpStatusCode.OK)
            {
                await response.Content.ReadAsStringAsync();
            }
        }


        /// <summary>
        /// Reads the token without validating its signature and returns its exp claim as a
        /// DateTime. Null comes back for an empty or unreadable token or one without exp; an exp of
        /// 86400 yields the epoch plus one day.
        /// </summary>
        public static DateTime? TokenExpires(string token)
        {
            var handler = new JwtSecurityTokenHandler();
            if (string.IsNullOrEmpty(token) || !handler.CanReadToken(token)) return null;
            var jwttoken = handler.ReadJwtToken(token);
            if (jwttoken.Payload.Exp != null)
            {
                // The epoch is built without a DateTimeKind; TokenIsValid subtracts
                // DateTime.UtcNow from the result, so the value is treated as UTC there.
                DateTime value = new DateTime(1970, 1, 1, 0, 0, 0);
                return value.AddSeconds(jwttoken.Payload.Exp.Value);
            }
            return null;
        }

        /// <summary>
        /// API-Login
        /// </summary>
        /// <returns>Bei null ist bei der Anmeldung ein Fehler aufgetreten</returns>
        public async Task<AuthResult> Login()
        {
            // Called by GetRequest and WikiStoreInlineImage whenever the token is close to expiry,
            // and can also be called directly; exceptions from the refresh request are not caught
            // here and reach the caller.
            AuthResult result = null;
            if (!LegacyLogin && !string.IsNullOrEmpty(_refreshToken))
                result = await RefreshLogin();
            else
                switch (ClientLoginLevel)
                {
                    // The login helpers send their requests with attachToken false, which keeps
                    // GetRequest from calling Login again while a login is in progress.
                    case LoginLevel.User:
                        result = await LoginAsUser();
                        break;
                    case LoginLevel.Service:
                        result = await LoginAsService();
                        break;
                    case LoginLevel.Kunde:
                        result = await LoginAsKunde();
                        break;
                }

            // A failed login leaves the token null, so TokenIsValid fails on the next request and
            // another login is attempted.
            _currentToken = result?.Token;
            //Keinen RefreshToken erlauben, wenn graphQL abgefragt wird.
            if (!LegacyLogin)
                _refreshToken = result?.RefreshToken;

            return result;
        }

        private async Task<AuthResult> LoginAsUser()
        {
            AuthResult result = null;
            AuthUserRequest authRequest = new AuthUserRequest() { username = Username, passwordHash = Passwort, application = Application, mfaCode = MfaCode };
            // The route depends on LegacyLogin, while the body is the same for both routes. Only
            // this helper uses ConfigureAwait(false).
            var request = GetRequest(LegacyLogin ? "api/auth/token" : "api/auth/login", HttpMethod.Post, new StringContent(authRequest.ToJson(), Encoding.UTF8, "application/json"), false, false);
            var response = await _client.SendAsync(await request).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.OK)
            {
                // A 200 response whose parsed token is empty still counts as a failure and yields
                // null.
                var loginResult = AuthResult.Read(await response.Content.ReadAsStringAsync());
                if (!string.IsNullOrEmpty(loginResult.Token))
                {
                    result = loginResult;
                }
            }
            return result;
        }

        private async Task<AuthResult> LoginAsService()
        {
            AuthResult result = null;
            // Service accounts authenticate with a name and key instead of a username and
            // password, and they never send the MFA code.
            AuthServiceRequest authRequest = new AuthServiceRequest() { ServiceName = ServiceName, AuthKey = ServiceToken };
            var request = GetRequest("api/auth/service", HttpMethod.Post, new StringContent(authRequest.ToJson(), Encoding.UTF8, "application/json"), false, false);
            var response = await _client.SendAsync(await request);
            if (response.StatusCode == HttpStatusCode.OK)
            {
                var loginResult = AuthResult.Read(await response.Content.ReadAsStringAsync());
                if (!string.IsNullOrEmpty(loginResult.Token))
                {
                    result = loginResult;
                }
            }
            return result;
        }

        private async Task<AuthResult> LoginAsKunde()
        {
            AuthResult result = null;
            AuthKundeRequest authRequest = new AuthKundeRequest() { Username = Username, PasswordHash = Passwort, Application = Application };
            // Kunde logins use api/auth/token whatever LegacyLogin holds, and they send no MFA
            // code.
            var request = GetRequest("api/auth/token", HttpMethod.Post, new StringContent(authRequest.ToJson(), Encoding.UTF8, "application/json"), false, false);
            var response = await _client.SendAsync(await request);
            if (response.StatusCode == HttpStatusCode.OK)
            {
                var loginResult = AuthResult.Read(await response.Content.ReadAsStringAsync());
                if (!string.IsNullOrEmpty(loginResult.Token))
                {
                    result = loginResult;
                }
            }
            return result;
        }

        /// <summary>
        /// Exchanges the stored refresh token for a new token pair through a PUT; the DeviceType
        /// value is a fixed string that identifies this client class to the server.
        /// </summary>
        public async Task<AuthResult> RefreshLogin()
        {
            try
            {
                AuthResult result = null;
                AuthRefreshRequest authRequest = new AuthRefreshRequest() { Application = Application, RefreshToken = _refreshToken, DeviceType = "valmetra.Standard.Api.Client.ApiClient" };
                // Sent without a bearer token, since the refresh token in the body is the
                // credential here.
                var request = GetRequest("api/auth/RefreshToken", HttpMethod.Put, new StringContent(authRequest.ToJson(), Encoding.UTF8, "application/json"), false, false);
                var response = await _client.SendAsync(await request);
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    var loginResult = AuthResult.Read(await response.Content.ReadAsStringAsync());
                    if (!string.IsNullOrEmpty(loginResult.Token))
                    {
                        result = loginResult;
                    }
                }
                // Null means the server answered with a status other than 200 or with an empty
                // token; Login then stores null for both tokens.
                return result;
            }
            catch (Exception)
            {
                //eine Exception wird absichtlich durchgereicht. Sie enthält die Antwort Meldung des Servers
                //Fehler - meistens wird der (abgelaufende) Refresh-Token als ungültig gemeldet.
                throw;
            }
        }


        /// <summary>
        /// A token counts as valid only when its expiry is known and lies more than
        /// minimumValidSeconds in the future: with the default 120, 300 seconds left gives true,
        /// while 100 seconds left, an unreadable token or a token without exp gives false.
        /// </summary>
        public static bool TokenIsValid(string token, int minimumValidSeconds = 120)
        {
            if (string.IsNullOrEmpty(token))
                return false;
            var expire = TokenExpires(token);
            if (expire != null && ((DateTime)expire - DateTime.UtcNow).TotalSeconds > minimumValidSeconds)
                return true;
            return false;
        }


        /// <summary>
        /// Uses filter.ToString() as the JSON body, whereas TicketQuery serializes the Filter with
        /// JsonConvert; the raw body comes back on 200, otherwise null.
        /// </summary>
        public async Task<string> QueryTickets(Filter filter)
        {
            var req = GetRequest("api/ticket/query", HttpMethod.Post, new StringContent(filter.ToString(), Encoding.UTF8, "application/json"));
            var response = await _client.SendAsync(await req);
            if (response.StatusCode == HttpStatusCode.OK)
            {
                return await response.Content.ReadAsStringAsync();
            }
            return null;
        }

        /// <summary>
        /// Every request built here carries LoadComplexity. The token is renewed through Login when
        /// needed, and the route is resolved against the base URL by plain string concatenation.
        /// </summary>
        private async Task<HttpRequestMessage> GetRequest(string route, HttpMethod method, HttpContent content, bool attachToken = true, bool attachMandant = true)
        {
            var request = new HttpRequestMessage();
            request.Headers.Add("LoadComplexity", LoadComplexity.ToString());
            // Routes may be given with or without a leading slash; both forms give the same URI.
            if (!route.StartsWith("/"))
                route = "/" + route;
            request.RequestUri = new Uri(_client.BaseAddress.OriginalString + route);
            request.Method = method;
            request.Content = content;
            if (attachToken)
            {
                // The token is checked before each request, so an expiring token is renewed right
                // before it is attached; if Login fails the header carries whatever _currentToken
                // then holds.
                if (!TokenIsValid(_currentToken, MinimumTokenTime))
                    await Login();
                request.Headers.Authorization = new AuthenticationHeaderValue("bearer", _currentToken);
            }
            // Login requests and a few public read routes pass false here and go without the
            // MandantenCode header.
            if (attachMandant)
                request.Headers.Add("MandantenCode", Mandant.ToString());
            return request;
        }

        /// <summary>
        /// Serializes with Newtonsoft's default settings; the Filter, Vorlage, Projekt, Ticket and
        /// Kunde methods all build their bodies here.
        /// </summary>
        private StringContent ToStringContent(object obj)
        {
            return new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(obj), Encoding.UTF8, "application/json");
        }

        public async Task<string> ChatGetChannels(bool onlyJoinedChannels)
        {
            // The bool is formatted as True or False in the query, and the raw body is returned on
            // 200.
            var req = GetRequest($"api/chat/channels?onlyJoined={onlyJoinedChannels}", HttpMethod.Get, null);
            var response = await _client.SendAsync(await req);
            if (response.StatusCode == HttpStatusCode.OK)
            {
                return await response.Content.ReadAsStringAsync();
            }
            return null;
        }

        public async Task<string> ChatOnlineMembers()
        {
            // Returns the raw JSON body on status 200 and null otherwise.
            var req = GetRequest("api/chat/onlineMembers", HttpMethod.Get, null);
            var response = await _client.SendAsync(await req);
            if (response.StatusCode == HttpStatusCode.OK)
            {
                return await response.Content.ReadAsStringAsync();
            }
            return null;
        }

        public async Task<string> BenutzerList(bool onlyJoinedChannels)
        {
            // Fetches the user list as a raw JSON string, or null when the status is not 200.
            var req = GetRequest($"api/valmetra/benutzer", HttpMethod.Get, null);
            var response = await _client.SendAsync(await req);
            if (response.StatusCode == HttpStatusCode.OK)
            {
                return await response.Content.ReadAsStringAsync();
            }
            return null;
        }

        public async Task<string> WikiGetBereich(Guid bereichId)
        {
            // This GET carries an empty JSON string as its body; the raw response is returned on
            // 200.
            var req = GetRequest($"api/wiki/bereich/{bereichId }", HttpMethod.Get, new StringContent("", Encoding.UTF8, "application/json"));
            var response = await _client.SendAsync(await req);
            if (response.StatusCode == HttpStatusCode.OK)
            {
                return await response.Content.ReadAsStringAsync();
            }
            return null;
        }

        public async Task<string> WikiGetGliederungKaskade(Guid bereichId)
        {
            // Sent without token or MandantenCode header, so it works before any login has
            // happened.
            var req = GetRequest($"api/wikiview/gliederung/{bereichId}", HttpMethod.Get, null, false, false);
            var response = await _client.SendAsync(await req);
            if (response.StatusCode == HttpStatusCode.OK)
            {
                return await response.Content.ReadAsStringAsync();
            }
            return null;
        }

        /// <summary>
        /// Löscht die Gliederung.
        /// </summary>
        public async Task<bool> WikiDeleteGliederung(Guid gliederungId)
        {
            // Any 2xx status counts as success; the body is not read.
            var response = await _client.SendAsync(await GetRequest($"api/wiki/gliederung/{gliederungId}", HttpMethod.Delete, null));
            return response.IsSuccessStatusCode;
        }

        public async Task<Guid> WikiCreateBeitrag(IBeitrag beitrag)
        {
			var request = GetRequest("api/wiki/beitrag", HttpMethod.Post, new StringContent(JsonConvert.SerializeObject(beitrag), Encoding.UTF8, "application/json"));
            var response = await _client.SendAsync(await request);
            if (response.StatusCode == HttpStatusCode.OK)
            {
                // ParseGuid strips the quotes of the JSON string; a body that is not a GUID throws
                // instead of returning Guid.Empty.
                return ParseGuid(await response.Content.ReadAsStringAsync());
            }
            return Guid.Empty;
        }

        public async Task<bool> WikiSetBeitragContent(string content, Guid beitragId)
        {
            // The content is wrapped as {"value": content}. Convert.ToBoolean accepts the bodies
            // "true" and "false" in any case, and other text throws FormatException.
            var request = GetRequest("api/wiki/beitrag/content/" + beitragId, HttpMethod.Post, new StringContent(JsonConvert.SerializeObject(new { value = content }), Encoding.UTF8, "application/json"));
            var response = await _client.SendAsync(await request);
            if (response.StatusCode == HttpStatusCode.OK)
            {
                return Convert.ToBoolean(await response.Content.ReadAsStringAsync());
            }
            return false;
        }
		
		
		public async Task WikiSetSchlagwörter(IEnumerable<string> schlagwörter, Guid beitragId)
        {
			// The keywords are sent as a JSON array; the response body is read and discarded, and
			// a status other than 200 is ignored.
			var request = GetRequest("api/wiki/beitrag/schlagworte/" + beitragId, HttpMethod.Post, new StringContent(JsonConvert.SerializeObject(schlagwörter), Encoding.UTF8, "application/json"));
            var response = await _client.SendAsync(await request);
            if (response.StatusCode == HttpStatusCode.OK)
            {
                await response.Content.ReadAsStringAsync();
            }
        }
		
        public async Task<Guid> WikiInsertGliederung(IGliederung gliederung)
        {
            var request = GetRequest("api/wiki/gliederung", HttpMethod.Post, new StringContent(JsonConvert.SerializeObject(gliederung), Encoding.UTF8, "application/json"));

            var response = await _client.SendAsync(await request);
            if (response.StatusCode == HttpStatusCode.OK)
            {
                string result = await response.Content.ReadAsStringAsync();
                // The server returns the GUID as a JSON string, so the quotes are removed before
                // parsing; an empty body gives Guid.Empty, but text that is not a GUID makes
                // Guid.Parse throw.
                if (!string.IsNullOrEmpty(result))
                    result = result.Replace("\"", "");
                return string.IsNullOrEmpty(result) ? Guid.Empty : Guid.Parse(result);
            }
            return Guid.Empty;
        }

        public async Task<int> WikiUpdateGliederung(IGliederung gliederung)
        {
            var request = GetRequest($"api/wiki/gliederung", HttpMethod.Put, new StringContent(JsonConvert.SerializeObject(gliederung), Encoding.UTF8, "application/json"));
            var response = await _client.SendAsync(await request);

            if (response.StatusCode == HttpStatusCode.OK)
            {
                // The body must be a bare integer; a status other than 200 yields 0, which the
                // caller cannot tell apart from a reply of 0.
                return Convert.ToInt32(await response.Content.ReadAsStringAsync());
            }
            return 0;
        }

        public async Task<IGliederung> WikiGetGliederung(Guid id)
        {
            var req = GetRequest($"api/wiki/gliederung/{id}" , HttpMethod.Get, null);
            var response = await _client.SendAsync(await req);
            // Deserializes into the concrete Gliederung class because Newtonsoft cannot create an
            // instance of the interface type.
            return await ReadResult<Global.Wiki.Gliederung>(response);
        }

        public async Task<IBeitrag> WikiGetBeitragByGliederung(Guid gliederungId)
        {
            // Sent without token or MandantenCode header, like WikiGetGliederungKaskade.
            var req = GetRequest($"api/wikiview/content/{gliederungId}", HttpMethod.Get, null,false,false);
            var response = await _client.SendAsync(await req);
            return await ReadResult<Global.Wiki.Beitrag>(response);
        }

        public async Task<Guid> WikiCreateGliederung(IGliederung gliederung)
        {
			// Sends the same POST as WikiInsertGliederung; unlike it, an empty body here makes
			// ParseGuid throw instead of returning Guid.Empty.
			var req = GetRequest("api/wiki/gliederung", HttpMethod.Post, new StringContent(JsonConvert.SerializeObject(gliederung), Encoding.UTF8, "application/json"));
            var response = await _client.SendAsync(await req);
            if (response.StatusCode == HttpStatusCode.OK)
            {
                return ParseGuid(await response.Content.ReadAsStringAsync());
            }
            return Guid.Empty;
        }

        /// <summary>
        /// Dient dem Publish des Inhalts
        /// </summary>
        /// <param name="beitragId"></param>
        public async Task<bool> WikiPublishContent(Guid beitragId)
        {
            // The PUT has no body, and bool.Parse accepts only "true" or "false" in any case;
            // other text throws.
            var request = GetRequest("api/wiki/beitrag/publish/" + beitragId, HttpMethod.Put, null);
            var response = await _client.SendAsync(await request);
            if (response.StatusCode == HttpStatusCode.OK)
            {
                return bool.Parse(await response.Content.ReadAsStringAsync());
            }
            return false;
        }

        public async Task<string> WikiStoreInlineImage(string filename, byte[] data, string beitragId)
        {
            // The multipart boundary is built from the current time in invariant format, so it
            // differs between calls.
            using (MultipartFormDataContent content = new MultipartFormDataContent("Upload----" + DateTime.Now.ToString(
                CultureInfo.InvariantCulture)))
            {
                // Only the file name part is sent: "/tmp/pics/a.png" becomes "a.png", used as both
                // the form field name and the file name.
                string name = Path.GetFileName(filename);
                content.Add(new StreamContent(new MemoryStream(data)), name, name);

                // The request is built without GetRequest, so it carries neither LoadComplexity
                // nor MandantenCode, and the token renewal is repeated by hand below.
                HttpRequestMessage request = new HttpRequestMessage()
                {
                    RequestUri = new Uri(_client.BaseAddress.OriginalString + "/api/File/wikiinline?beitragId=" + beitragId),
                    Method = HttpMethod.Post,
                    Content = content
                };
                if (!TokenIsValid(_currentToken, MinimumTokenTime))
                    await Login();
                request.Headers.Authorization = new AuthenticationHeaderValue("bearer", _currentToken);

                using (HttpResponseMessage message = await _client.SendAsync(request))
                {

                    // The body is read whatever the status code; the link field is returned, or an
                    // empty string when the body deserializes to null.
                    var input = await message.Content.ReadAsStringAsync();
                    return JsonConvert.DeserializeObject<InsertImageInfo>(input)?.link ?? string.Empty;
                }
            }
        }

        public async Task<Lieferschein> LieferscheinCreate(int sdObjMemberCode, SdObjType sdObjType)
        {
            // GetFromApi prefixes "api/", so a call with code 5 requests
            // api/Lieferschein/create?companyCode=5&companyType= followed by the enum name, and
            // any status other than 200 throws ApiException.
            return await GetFromApi<Lieferschein>("Lieferschein/create",
                queryParams: new[]
                {
                    $"companyCode={sdObjMemberCode}",
                    $"companyType={sdObjType}"
                }, method: HttpMethod.Get);
        }
        public async Task<List<Position>> LieferscheinCreatePosition(Lieferschein lieferschein, ErpPositionsArt art, int artikelCode, decimal anzahl)
        {
            // One query entry holds all three pairs already joined with &. The quantity is
            // formatted invariantly, so 2.5 is sent as 2.5 and never as 2,5, and the current
            // Lieferschein goes in the POST body.
            return await GetFromApi<List<Position>>("Lieferschein/createPosition",
                jsonBody: JsonConvert.SerializeObject(lieferschein),
                queryParams: new[]
                {
                    $"positionsArt={art}&artikelCode={artikelCode}&anzahl={anzahl.ToString(CultureInfo.InvariantCulture)}"
                }, method: HttpMethod.Post);
        }
        public async Task<int> LieferscheinInsert(Lieferschein lieferschein)
        {
            // POSTs the document to api/Lieferschein and returns the integer from the response
            // body, throwing ApiException on any status other than 200.
            return await GetFromApi<int>("Lieferschein",
                jsonBody: JsonConvert.SerializeObject(lieferschein), method: HttpMethod.Post);
        }
        public async Task<int> LieferscheinUpdate(Lieferschein lieferschein)
        {
            // Same as LieferscheinInsert but with PUT, which the route uses for updates.
            return await GetFromApi<int>("Lieferschein",
                jsonBody: JsonConvert.SerializeObject(lieferschein), method: HttpMethod.Put);
        }
        public async Task<BzObject> CreateBzObject(BzObjType bzObjType, int sdObjMemberCode, SdObjType sdObjType)
        {
            // Each case deserializes into its own concrete class, so the returned BzObject has the
            // runtime type of the requested kind; Bestellanfrage and any unlisted kind throw
            // NotSupportedException before a request is sent.
            switch (bzObjType)
            {
                case BzObjType.Angebot: return await GetFromApi<Angebot>($"{GetErpRoute(bzObjType)}/create", queryParams:
                        new[]
                        {
                            $"companyCode={sdObjMemberCode}",
                            $"companyType={sdObjType}"
                        }, method: HttpMethod.Get);
                case BzObjType.Auftrag: return await GetFromApi<Auftrag>($"{GetErpRoute(bzObjType)}/create", queryParams:
                        new[]
                        {
                            $"companyCode={sdObjMemberCode}",
                            $"companyType={sdObjType}"
                        }, method: HttpMethod.Get);
                case BzObjType.Bestellung: return await GetFromApi<Bestellung>($"{GetErpRoute(bzObjType)}/create", queryParams:
                        new[]
                        {
                            $"companyCode={sdObjMemberCode}",
                            $"companyType={sdObjType}"
                        }, method: HttpMethod.Get);
                case BzObjType.Bestellanfrage: throw new NotSupportedException();
                case BzObjType.Eingangslieferschein: return await GetFromApi<Eingangslieferschein>($"{GetErpRoute(bzObjType)}/create", queryParams:
                        new[]
                        {
                            $"companyCode={sdObjMemberCode}",
                            $"companyType={sdObjType}"
                        }, method: HttpMethod.Get);
                case BzObjType.Kalkulation: return await GetFromApi<Kalkulation>($"{GetErpRoute(bzObjType)}/create", queryParams:
                        new[]
                        {
                            $"companyCode={sdObjMemberCode}",
                            $"companyType={sdObjType}"
                        }, method: HttpMethod.Get);
                case BzObjType.Lieferschein: return await GetFromApi<Lieferschein>($"{GetErpRoute(bzObjType)}/create", queryParams:
                        new[]
                        {
                            $"companyCode={sdObjMemberCode}",
                            $"companyType={sdObjType}"
                        }, method: HttpMethod.Get);
                case BzObjType.Rechnung: return await GetFromApi<Rechnung>($"{GetErpRoute(bzObjType)}/create", queryParams:
                        new[]
                        {
                            $"companyCode={sdObjMemberCode}",
                            $"companyType={sdObjType}"
                        }, method: HttpMethod.Get);
                default: throw new NotSupportedException();
            }
        }
        public async Task<int> BzObjectInsert(BzObject bzObject)
        {
            // The route comes from the object's own BzObjType, so an Angebot is posted to
            // api/Angebot; kinds GetErpRoute does not support throw NotSupportedException.
            return await GetFromApi<int>(GetErpRoute(bzObject.BzObjType) ?? "",
                jsonBody: JsonConvert.SerializeObject(bzObject), method: HttpMethod.Post);
        }
        public async Task<int> BzObjectUpdate(BzObject bzObject)
        {
            // Same route as BzObjectInsert but sent as PUT.
            return await GetFromApi<int>(GetErpRoute(bzObject.BzObjType) ?? "",
                jsonBody: JsonConvert.SerializeObject(bzObject), method: HttpMethod.Put);
        }
        public async Task<T> BzObjectLoad<T>(int code)
        {
            // T must be a BzObject subclass with a parameterless constructor;
            // BzObjectLoad<Rechnung>(42) requests GET api/Rechnung/42.
            var route = GetErpRoute<T>();
            return await GetFromApi<T>($"{route}/{code}", method: HttpMethod.Get);
        }

        public async Task<List<Position>> BzObjectCreatePosition(BzObject bzObject, ErpPositionsArt art, int artikelCode, decimal anzahl)
        {
            // Same query layout and invariant quantity formatting as LieferscheinCreatePosition,
            // with the route taken from the object's kind.
            return await GetFromApi<List<Position>>(GetErpRoute(bzObject.BzObjType) + "/createPosition",
                jsonBody: JsonConvert.SerializeObject(bzObject),
                queryParams: new[]
                {
                    $"positionsArt={art}&artikelCode={artikelCode}&anzahl={anzahl.ToString(CultureInfo.InvariantCulture)}"
                }, method: HttpMethod.Post);
        }

        /// <summary>
        /// Maps each supported kind to the controller segment used in the routes; every supported
        /// name equals the enum member's name.
        /// </summary>
        private string GetErpRoute(BzObjType bzObjType)
        {
            switch (bzObjType)
            {
                case BzObjType.Angebot: return "Angebot";
                case BzObjType.Auftrag: return "Auftrag";
                case BzObjType.Bestellung: return "Bestellung";
                case BzObjType.Bestellanfrage: throw new NotSupportedException();
                case BzObjType.Eingangslieferschein: return "Eingangslieferschein";
                case BzObjType.Kalkulation: return "Kalkulation";
                case BzObjType.Lieferschein: return "Lieferschein";
                case BzObjType.Rechnung: return "Rechnung";
                default: throw new NotSupportedException();
            }
        }
        private string GetErpRoute<T>()
        {
            // A throwaway instance is created only to read its BzObjType; a T that does not derive
            // from BzObject fails on the cast, and a T without a parameterless constructor fails
            // in Activator.
            var bzObj = (BzObject)Activator.CreateInstance(typeof(T));
            return GetErpRoute(bzObj.BzObjType);
        }

        public async Task<T> GetFromPersonalVaultAsync<T>(string name)
        {
            return await GetFromVaultAsync<T>(name, true);
        }

        public async Task<T> GetFromSharedVaultAsync<T>(string name)
        {
            return await GetFromVaultAsync<T>(name, false);
        }

        private async Task<T> GetFromVaultAsync<T>(string name, bool personal)
        {
            // The vault name is placed into the path as given, and the personal flag picks the
            // personal or shared store.
            var request = await GetRequest($"api/vault/{(personal ? "personal" : "shared")}/{name}", HttpMethod.Get, null);
            var response = await _client.SendAsync(request);
            if (response.StatusCode == HttpStatusCode.OK)
            {
                var resStr = await response.Content.ReadAsStringAsync();
                //Die Antwort beinhaltet Anführungszeichen.
                // Example: the body "{\"a\":1}" becomes {"a":1} before it is deserialized into T.
                resStr = JsonConvert.DeserializeObject<string>(resStr);
                // The second pass turns the unwrapped JSON text into T, matching the quoted form
                // that PutInVaultAsync writes.
                return JsonConvert.DeserializeObject<T>(resStr);
            }
            else
            {
                // Any status other than 200 throws, and the response object travels along in
                // Data["HttpResponse"] for callers that need the status or body.
                var ex = new Exception($"failed");
                ex.Data.Add("HttpResponse", response);
                throw ex;
            }
        }

        public async Task PutInPersonalVaultAsync(string name, object obj)
        {
            await PutInVaultAsync(name, obj, true);
        }

        public async Task PutInSharedVaultAsync(string name, object obj)
        {
            await PutInVaultAsync(name, obj, false);
        }

        private async Task PutInVaultAsync(string name, object obj, bool personal)
        {
            // The serialized JSON is wrapped as one JSON string literal: {"a":1} becomes
            // "{\"a\":1}", which GetFromVaultAsync unwraps again before deserializing.
            var serializedObj = JsonConvert.SerializeObject(obj);
            //Einfache Anführungszeichen reichen nicht, die Server API erwartet Escaped Anführungszeichen.
            serializedObj = serializedObj.Replace("\\", "\\\\");
            // Quotes are escaped after backslashes; in the reverse order the backslashes added
            // before each quote would be doubled again and the stored text would no longer decode.
            serializedObj = serializedObj.Replace("\"","\\\"");
            serializedObj = "\"" + serializedObj + "\"";

            var content = new StringContent(serializedObj, Encoding.UTF8, "application/json");
            var request = await GetRequest($"api/vault/{(personal ? "personal" : "shared")}/{name}", HttpMethod.Put, content);
            var response = await _client.SendAsync(request);
            // Only status 200 counts as success; the error message includes the response body, and
            // the response is attached in Data["HttpResponse"].
            if (response.StatusCode != HttpStatusCode.OK)
            {
                var reason = await response.Content.ReadAsStringAsync();
                var ex = new Exception($"failed : {reason}");
                ex.Data.Add("HttpResponse", response);
                throw ex;
            }
        }

        public async Task DeleteFromPersonalVaultAsync(string name)
        {
            await DeleteFromVaultAsync(name, true);
        }

        public async Task DeleteFromSharedVaultAsync(string name)
        {
            await DeleteFromVaultAsync(name, false);
        }

        private async Task DeleteFromVaultAsync(string name, bool personal)
        {
            var request = await GetRequest($"api/vault/{(personal ? "personal" : "shared")}/{name}", HttpMethod.Delete, null);
            var response = await _client.SendAsync(request);
            // Any status other than exactly 200, including other 2xx codes, throws with the
            // response in Data["HttpResponse"].
            if (response.StatusCode != HttpStatusCode.OK)
            {
                var ex = new Exception($"failed");
                ex.Data.Add("HttpResponse", response);
                throw ex;
            }
        }

        public async Task ClearPersonalVault()
        {
            // Clears the whole personal vault with one DELETE; failure is reported the same way as
            // in DeleteFromVaultAsync.
            var request = await GetRequest($"api/vault/personal/clear", HttpMethod.Delete, null);
            var response = await _client.SendAsync(request);
            if (response.StatusCode != HttpStatusCode.OK)
            {
                var ex = new Exception($"failed");
                ex.Data.Add("HttpResponse", response);
                throw ex;
            }
        }

        public async Task<List<object>> ListPersonalVault()
        {
            var request = await GetRequest($"api/vault/personal/list", HttpMethod.Get, null);
            var response = await _client.SendAsync(request);
            if (response.StatusCode == HttpStatusCode.OK)
            {
                // Entries are deserialized as object, so JSON objects and arrays arrive as
                // Newtonsoft JObject and JArray instances, not as typed classes.
                return JsonConvert.DeserializeObject<List<object>>(await response.Content.ReadAsStringAsync());
            }
            else
            {
                var ex = new Exception($"failed");
                ex.Data.Add("HttpResponse", response);
                throw ex;
            }
        }


        public async Task MailSend(SendMailRequest sendMailRequest)
        {
            try
            {
                var content = new StringContent(sendMailRequest.ToJson(), Encoding.UTF8, "application/json");
                var req = await GetRequest("api/mail/send", HttpMethod.Post, content);
                var res = await _client.SendAsync(req);
                // A failed send throws ApiException carrying the reason phrase, body and status;
                // the catch below handles only cancellation, so this exception reaches the caller.
                if (!res.IsSuccessStatusCode)
                {
                    throw new ApiException("An Error has Occured: " + res.ReasonPhrase, null, await res.Content.ReadAsStringAsync(), res.StatusCode);
                }
            }
            catch (OperationCanceledException exC)
            {
                // Cancellations are told apart by their exact message text: the two messages below
                // are swallowed and the method returns as if it had succeeded, and any other
                // cancellation is rethrown with its message and inner exception.
                if (exC.Message.Equals("The operation was canceled."))
                {
                    //wird schon gewegbehandelt, throw nicht rethoen im Aufrufer

                }
                else if (exC.Message.Equals("The request was canceled due to the configured HttpClient."))
                {
                    //passiert wenn der client tiemout hat, wird schon gewegbehandelt, dokumentation zu sehen unter ("Request canceled due to timeout")
                }
                else
                {
                    throw new OperationCanceledException(exC.Message, exC.InnerException);
                }
            }
        }

        public async Task MailTestconfig(string smtpAddressToTest = "")
        {
            // The address is URL-encoded, so the default empty string sends an empty mailboxToTest
            // value; a non-success status throws ApiException.
            var req = await GetRequest("api/mail/testconfig?mailboxToTest=" + WebUtility.UrlEncode(smtpAddressToTest), HttpMethod.Get, null);
            var res = await _client.SendAsync(req);
            if (!res.IsSuccessStatusCode)
            {
                throw new ApiException("An Error has Occured: " + res.ReasonPhrase, null, await res.Content.ReadAsStringAsync(), res.StatusCode);
            }
        }

        public async Task<List<MailSearchContactsResultItem>> MailSearchContacts(string searchString)
        {
            // URL-encoding turns spaces and reserved characters into safe query text, for example
            // "a b" becomes "a+b".
            var req = await GetRequest("api/mail/SearchContacts?searchstring=" + WebUtility.UrlEncode(searchString), HttpMethod.Get, null);
            var res = await _client.SendAsync(req);
            return await ReadResult<List<MailSearchContactsResultItem>>(res);
        }

        public async Task<FillHtmlTextmarkenResponse> MailFillTextmarken(FillHtmlTextmarkenRequest fillHtmlTextmarkenReq)
        {
            // The request serializes itself with ToJson, and the response follows ReadResult.
            var content = new StringContent(fillHtmlTextmarkenReq.ToJson(), Encoding.UTF8, "application/json");
            var req = await GetRequest("api/mail/textmarken", HttpMethod.Post, content);
            var res = await _client.SendAsync(req);
            return await ReadResult<FillHtmlTextmarkenResponse>(res);
        }


        #region EMailVorlagen

        public async Task<EMailVorlage> GetEMailVorlageByIdAsync(string id)
        {
            // The id is appended to the path as given, and the result follows ReadResult.
            var req = await GetRequest("api/EMailVorlagen/" + id, HttpMethod.Get, null);
            var res = await _client.SendAsync(req);
            return await ReadResult<EMailVorlage>(res);
        }

        public async Task<IList<EMailVorlage>> QueryEMailVorlagenAsync(Filter filter)
        {
            // Unlike QueryTickets, the Filter is serialized with JsonConvert here instead of its
            // ToString.
            var req = await GetRequest("api/EMailVorlagen/query", HttpMethod.Post, ToStringContent(filter));
            var res = await _client.SendAsync(req);
            return await ReadResult<List<EMailVorlage>>(res);
        }

        public async Task<int> CountEMailVorlagenAsync(Filter filter)
        {
            var req = await GetRequest("api/EMailVorlagen/count", HttpMethod.Post, ToStringContent(filter));
            var res = await _client.SendAsync(req);
            // -1 signals failure, so callers can tell it apart from a real count of 0.
            if (res.IsSuccessStatusCode)
            {
                return JsonConvert.DeserializeObject<int>(await res.Content.ReadAsStringAsync());
            }
            return -1;
        }

        public async Task<bool> UpdateEMailVorlageAsync(EMailVorlage vorlage)
        {
            // Only the success flag of the status code is returned; the response body is ignored.
            var req = await GetRequest("api/EMailVorlagen", HttpMethod.Put, ToStringContent(vorlage));
            var res = await _client.SendAsync(req);
            if (res.IsSuccessStatusCode)
            {
                return true;
            }
            return false;
        }


        public async Task<bool> InsertEMailVorlageAsync(EMailVorlage vorlage)
        {
            // Any 2xx status counts as a successful insert; the body is not read.
            var req = await GetRequest("api/EMailVorlagen", HttpMethod.Post, ToStringContent(vorlage));
            var res = await _client.SendAsync(req);
            if (res.IsSuccessStatusCode)
            {
                return true;
            }
            return false;
        }


        public async Task<bool> DeleteEMailVorlageAsync(string id)
        {
            // The id goes into the query string as given instead of the path.
            var req = await GetRequest("api/EMailVorlagen?id=" + id, HttpMethod.Delete, null);
            var res = await _client.SendAsync(req);
            if (res.IsSuccessStatusCode)
            {
                return true;
            }
            return false;
        }

        #endregion

        #region Mandanten

        public async Task<List<Mandant>> ListMandant()
        {
            // The shared empty filter's ToString text is the body, so the query returns every
            // Mandant the server allows; a status other than 200 throws ApiException.
            return await GetFromApi<List<Mandant>>("mandant/query",
                jsonBody: _emptyFilter.ToString(), method: HttpMethod.Post);
        }


        #endregion

        #region Projekte

        public async Task<Projekt> GetProjektByCodeAsync(int code)
        {
            // Returns null on failure whatever ThrowOnUnsuccess holds, since ReadResult is not
            // used.
            var req = await GetRequest($"api/Projekt/{code}", HttpMethod.Get, null);
            var res = await _client.SendAsync(req);
            if (res.IsSuccessStatusCode)
            {
                return JsonConvert.DeserializeObject<Projekt>(await res.Content.ReadAsStringAsync());
            }
            else
            {
                return null;
            }
        }



        /// <summary>
        /// Löscht ein Projekt. Projekt muss vorher einen Gültigen JWT Token übergeben
        /// </summary>       
        /// <returns>True or false, wenn es nicht gelöscht wurde</returns>
        public async Task<bool> DeleteProjektByCodeAsync(int code)
        {
            // Any 2xx status counts as deleted.
            var req = await GetRequest($"api/Projekt/{code}", HttpMethod.Delete, null);
            var res = await _client.SendAsync(req);
            if (res.IsSuccessStatusCode)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Erstell ein Projekt . Der Projekt  muss vorher einen Gültigen JWT Token übergeben
        /// </summary>       
        /// <returns>True or false</returns>
        public async Task<bool> InsertProjektAsync(Projekt projekt)
        {
            // The route ends with a slash; GetRequest keeps it as given.
            var req = await GetRequest($"api/Projekt/", HttpMethod.Post, ToStringContent(projekt));
            var res = await _client.SendAsync(req);
            if (res.IsSuccessStatusCode)
            {
                return true;
            }
            else
            {
                return false;
            }
        }


        /// <summary>
        /// Updated ein Projekt. Projekt muss vorher einen Gültigen JWT Token übergeben
        /// </summary>       
        /// <returns>True or false, wenn es nicht abgearbeitet werden konnte</returns>
        public async Task<bool> UpdateProjektAsync(Projekt projekt)
        {
            // Same route as InsertProjektAsync; PUT selects the update.
            var req = await GetRequest($"api/Projekt/", HttpMethod.Put, ToStringContent(projekt));
            var res = await _client.SendAsync(req);
            if (res.IsSuccessStatusCode)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Counts the projekt based on filters.  
        /// </summary>
        public async Task<int> CountProjekteAsync(Filter filter)
        {
            // -1 stands for a failed request, so 0 remains a real count.
            var req = await GetRequest($"api/Projekt/count", HttpMethod.Post, ToStringContent(filter));
            var res = await _client.SendAsync(req);
            if (res.IsSuccessStatusCode)
            {
                return JsonConvert.DeserializeObject<int>(await res.Content.ReadAsStringAsync());
            }
            else
            {
                return -1;
            }
        }


        /// <summary>
        /// Query all the projekt based on filters.  
        /// </summary>
        public async Task<IList<Projekt>> QueryProjekteAsync(Filter filter)
        {
            // The result follows ReadResult: null or ApiException on failure, depending on
            // ThrowOnUnsuccess.
            var req = await GetRequest($"api/Projekt/query", HttpMethod.Post, ToStringContent(filter));
            var res = await _client.SendAsync(req);
            return await ReadResult<List<Projekt>>(res);


        }

        #endregion


        #region Projektgruppen

        /// <summary>
        ///  Query all Projektruppen.. Projekt muss vorher einen Gültigen JWT Token übergeben
        /// </summary>
        public async Task<IList<ProjektGruppe>> GetProjektGruppenAsync()
        {
            // Returns every group the server sends, with the failure handling of ReadResult.
            var req = await GetRequest($"api/Projekt/gruppen", HttpMethod.Get, null);
            var res = await _client.SendAsync(req);
            return await ReadResult<List<ProjektGruppe>>(res);

        }

        #endregion

        #region Verteilerlisten

        public async Task<ProjektVerteiler> GetProjektVerteilerByCodeAsync(int code)
        {
            // The result follows ReadResult, so failure yields null unless ThrowOnUnsuccess is
            // set.
            var req = await GetRequest($"api/Projekt/Verteiler/{code}", HttpMethod.Get, null);
            var res = await _client.SendAsync(req);
            return await ReadResult<ProjektVerteiler>(res);
        }



        /// <summary>
        /// Löscht ein Projekt-Verteiler. Projekt-Verteiler muss vorher einen Gültigen JWT Token übergeben
        /// </summary>       
        /// <returns>True or false, wenn es nicht gelöscht wurde</returns>
        public async Task<bool> DeleteProjektVerteilerByCodeAsync(int code)
        {
            // Any 2xx status counts as deleted.
            var req = await GetRequest($"api/Projekt/Verteiler/{code}", HttpMethod.Delete, null);
            var res = await _client.SendAsync(req);
            if (res.IsSuccessStatusCode)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Erstell ein Verteiler . Verteiler  muss vorher einen Gültigen JWT Token übergeben
        /// </summary>       
        /// <returns>True or false</returns>
        public async Task<bool> InsertProjektVerteilerAsync(ProjektVerteiler projektverteiler)
        {
            // Any 2xx status counts as created; no code or id of the new entry is returned.
            var req = await GetRequest($"api/Projekt/Verteiler", HttpMethod.Post, ToStringContent(projektverteiler));
            var res = await _client.SendAsync(req);
            if (res.IsSuccessStatusCode)
            {
                return true;
            }
            else
            {
                return false;
            }
        }


        /// <summary>
        /// Updated ein Verteiler. Verteiler muss vorher einen Gültigen JWT Token übergeben
        /// </summary>       
        /// <returns>True or false, wenn es nicht abgearbeitet werden konnte</returns>
        public async Task<bool> UpdateProjektVerteilerAsync(ProjektVerteiler projektverteiler)
        {
            // Sent as PUT to the route used for inserts; only the success flag is returned.
            var req = await GetRequest($"api/Projekt/Verteiler", HttpMethod.Put, ToStringContent(projektverteiler));
            var res = await _client.SendAsync(req);
            if (res.IsSuccessStatusCode)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        #endregion

        #region Verteilerlisten/Eintrag

        public async Task<ProjektVerteilerEintrag> GetProjektVerteilerEintragByCodeAsync(int code)
        {
            // The result follows ReadResult, so failure yields null unless ThrowOnUnsuccess is
            // set.
            var req = await GetRequest($"api/Projekt/Verteiler/Eintrag/{code}", HttpMethod.Get, null);
            var res = await _client.SendAsync(req);
            return await ReadResult<ProjektVerteilerEintrag>(res);

        }



        /// <summary>
        /// Löscht ein Projekt-Verteiler-Eintrag. Projekt-Verteiler-Eintrag muss vorher einen Gültigen JWT Token übergeben
        /// </summary>       
        /// <returns>True or false, wenn es nicht gelöscht wurde</returns>
        public async Task<bool> DeleteProjektVerteilerEintragByCodeAsync(int code)
        {
            // Any 2xx status counts as deleted.
            var req = await GetRequest($"api/Projekt/Verteiler/Eintrag/{code}", HttpMethod.Delete, null);
            var res = await _client.SendAsync(req);
            if (res.IsSuccessStatusCode)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Erstell ein Verteiler-Eintrag . Verteiler-Eintrag  muss vorher einen Gültigen JWT Token übergeben
        /// </summary>       
        /// <returns>True or false</returns>
        public async Task<bool> InsertProjektVerteilerEintragByProjektVerteilerCodeAsync(ProjektVerteilerEintrag projektverteilereintrag, int projektCode)
        {
            // The projektCode parameter fills the path segment between Verteiler and Eintrag, so
            // the entry is posted under that Verteiler code.
            var req = await GetRequest($"api/Projekt/Verteiler/{projektCode}/Eintrag", HttpMethod.Post, ToStringContent(projektverteilereintrag));
            var res = await _client.SendAsync(req);
            if (res.IsSuccessStatusCode)
            {
                return true;
            }
            else
            {
                return false;
            }
        }



        /// <summary>
        /// Updated ein Verteiler-Eintrag... Projekt-Verteiler-Eintrag muss vorher einen Gültigen JWT Token übergeben
        /// </summary>       
        /// <returns>True or false, wenn es nicht abgearbeitet werden konnte</returns>
        public async Task<bool> UpdateProjektVerteilerEintragAsync(ProjektVerteilerEintrag projektverteilereintrag)
        {
            // Any 2xx status counts as updated.
            var req = await GetRequest($"api/Projekt/Verteiler/Eintrag", HttpMethod.Put, ToStringContent(projektverteilereintrag));
            var res = await _client.SendAsync(req);
            if (res.IsSuccessStatusCode)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        #endregion

        #region FileController

        public async Task<DownloadFileResult> DownloadFile(FileRequestType type, int code)
        {
            // Both public overloads reduce the key to text and share the private download.
            return await DownloadFile(type, code.ToString());
        }

        public async Task<DownloadFileResult> DownloadFile(FileRequestType type, Guid id)
        {
            // The Guid is formatted in its default hyphenated form for the query.
            return await DownloadFile(type, id.ToString());
        }

        private async Task<DownloadFileResult> DownloadFile(FileRequestType type, string codeOrId)
        {
            // The enum type is formatted by name, and codeOrId is placed in the query as given.
            var request = await GetRequest($"api/file/download?type={type}&codeOrId={codeOrId}", HttpMethod.Get, null);
            var response = await _client.SendAsync(request);

            if (response.StatusCode == HttpStatusCode.OK)
            {
                var file = new DownloadFileResult();
                file.Data = await response.Content.ReadAsByteArrayAsync();
                // The file name comes from the Content-Disposition header, or an empty string when
                // the header or its file name is missing.
                file.Filename = response.Content.Headers.ContentDisposition?.FileName ?? "";
                return file;
            }

            // Any status other than 200 throws ApiException with the status and response body.
            throw new ApiException($"Request auf 'api/file' fehlgeschlagen mit HttpStatusCode: {response.StatusCode}", null, await response.Content.ReadAsStringAsync(), response.StatusCode);
        }

        public async Task<bool> UploadFile(FileRequestType type, string codeOrId, string filename, byte[] data)
        {
            // The boundary is built from the current time like in WikiStoreInlineImage, and the
            // stream and content are disposed after the response arrives.
            using (var content = new MultipartFormDataContent("Upload----" + DateTime.Now.ToString(CultureInfo.InvariantCulture)))
            {
                using (var memStream = new MemoryStream(data))
                {
                    // The file name is used as both the form field name and the file name.
                    content.Add(new StreamContent(memStream), filename, filename);
                    var request = await GetRequest($"api/file?type={type}&codeOrId={codeOrId}", HttpMethod.Post, content);
                    var response = await _client.SendAsync(request);
                    // Any 2xx status counts as uploaded; the body is not read.
                    return response.IsSuccessStatusCode;
                }
            }
        }

        #endregion

        #region Ticket

        public async Task<Ticket> TicketById(Guid id)
        {
            var req = await GetRequest($"api/ticket/{id}", HttpMethod.Get, null);
            var res = await _client.SendAsync(req);
            // The result follows ReadResult, so failure yields null unless ThrowOnUnsuccess is
            // set.
            return await ReadResult<Ticket>(res);
        }

        public async Task<bool> TicketDeleteById(Guid id)
        {
            // Any 2xx status counts as deleted.
            var req = await GetRequest($"api/ticket/{id}", HttpMethod.Delete, null);
            var res = await _client.SendAsync(req);
            if (res.IsSuccessStatusCode)
            {
                return true;
            }
            return false;
        }

        public async Task<Guid> TicketInsert(Ticket ticket)
        {
            var req = await GetRequest($"api/ticket/", HttpMethod.Post, ToStringContent(ticket));
            var res = await _client.SendAsync(req);
            if (res.IsSuccessStatusCode)
            {
                string content = await res.Content.ReadAsStringAsync();
                // The server returns the id as a JSON string, so the surrounding quotes are
                // removed; TryParse leaves Guid.Empty when the rest is not a GUID, the same value
                // a failed request gives.
                var strippedContent = content.Trim('"');
                Guid.TryParse(strippedContent, out var result);
                return result;
            }
            return Guid.Empty;
        }

        public async Task<bool> TicketUpdate(Ticket ticket)
        {
            // Any 2xx status counts as updated; the body is ignored.
            var req = await GetRequest($"api/ticket/", HttpMethod.Put, ToStringContent(ticket));
            var res = await _client.SendAsync(req);
            if (res.IsSuccessStatusCode)
            {
                return true;
            }
            return false;

        }

        public async Task<int> TicketCount(Filter filter)
        {
            // -1 signals a failed request, keeping 0 as a real count.
            var req = await GetRequest($"api/ticket/count", HttpMethod.Post, ToStringContent(filter));
            var res = await _client.SendAsync(req);
            if (res.IsSuccessStatusCode)
            {
                return JsonConvert.DeserializeObject<int>(await res.Content.ReadAsStringAsync());
            }
            else
            {
                return -1;
            }

        }

        public async Task<IList<Ticket>> TicketQuery(Filter filter)
        {
            // Serializes the Filter with JsonConvert, unlike QueryTickets, which sends
            // filter.ToString() to the same route.
            var req = await GetRequest($"api/ticket/query", HttpMethod.Post, ToStringContent(filter));
            var res = await _client.SendAsync(req);
            return await ReadResult<List<Ticket>>(res);

        }
        #endregion

        #region Kunden

        public async Task<Kunde> KundeByCode(int code)
        {
            // Returns null on failure whatever ThrowOnUnsuccess holds, since ReadResult is not
            // used.
            var req = await GetRequest($"api/kunde/{code}", HttpMethod.Get, null);
            var res = await _client.SendAsync(req);
            if (res.IsSuccessStatusCode)
            {
                return JsonConvert.DeserializeObject<Kunde>(await res.Content.ReadAsStringAsync());
            }
            else
            {
                return null;
            }
        }

        public async Task<bool> KundeDeleteByCode(int code)
        {
            // Any 2xx status counts as deleted.
            var req = await GetRequest($"api/kunde/{code}", HttpMethod.Delete, null);
            var res = await _client.SendAsync(req);
            if (res.IsSuccessStatusCode)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        public async Task<bool> KundeInsert(Kunde kunde)
        {
            // Any 2xx status counts as created; no code of the new Kunde is returned.
            var req = await GetRequest($"api/kunde/", HttpMethod.Post, ToStringContent(kunde));
            var res = await _client.SendAsync(req);
            if (res.IsSuccessStatusCode)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        public async Task<bool> KundeUpdate(Kunde kunde)
        {
            // Same route as KundeInsert; PUT selects the update.
            var req = await GetRequest($"api/kunde/", HttpMethod.Put, ToStringContent(kunde));
            var res = await _client.SendAsync(req);
            if (res.IsSuccessStatusCode)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        public async Task<int> KundeCount(Filter filter)
        {
            // -1 signals a failed request, keeping 0 as a real count.
            var req = await GetRequest($"api/kunde/count", HttpMethod.Post, ToStringContent(filter));
            var res = await _client.SendAsync(req);
            if (res.IsSuccessStatusCode)
            {
                return JsonConvert.DeserializeObject<int>(await res.Content.ReadAsStringAsync());
            }
            else
            {
                return -1;
            }
        }

        public async Task<IList<Kunde>> KundeQuery(Filter filter)
        {
            var req = await GetRequest($"api/kunde/query", HttpMethod.Post, ToStringContent(filter));
            var res = await _client.SendAsync(req);
            // Failure returns null directly, so ThrowOnUnsuccess has no effect here.
            if (res.IsSuccessStatusCode)
            {
                return JsonConvert.DeserializeObject<List<Kunde>>(await res.Content.ReadAsStringAsync());
            }
            else
            {
                return null;
            }
        }

        #endregion

        #region Ansprechpartner

        #region Kunde

        public async Task<IList<KundenAnsprechpartner>> ListAnsprechpartnerKunde(int kundenCode)
        {
            // The customer code goes into the query; failure returns null rather than an empty
            // list.
            var req = await GetRequest($"api/ansprechpartner/kunde?kundenCode={kundenCode}", HttpMethod.Get, null);
            var res = await _client.SendAsync(req);
            if (res.IsSuccessStatusCode)
            {
                return JsonConvert.DeserializeObject<List<KundenAnsprechpartner>>(await res.Content.ReadAsStringAsync());
            }
            else
            {
                return null;
            }
        }

        #endregion

        #endregion

        #region Management

        public async Task<SimpleResponse<int>> InstanceCreate(string name)
        {
            // The name is URL-encoded into the query, and the POST has no body.
            var req = await GetRequest("api/management/instance?name=" + WebUtility.UrlEncode(name), HttpMethod.Post, null);
            var res = await _client.SendAsync(req);
            if (res.IsSuccessStatusCode)
            {
                return JsonConvert.DeserializeObject<SimpleResponse<int>>(await res.Content.ReadAsStringAsync());
            }
            else
            {
                // On failure a new response carries the status code and body in Message, and its
                // other members keep their defaults.
                var result = new SimpleResponse<int>();
                result.Message = $"StatusCode: {res.StatusCode}. Body: {await res.Content.ReadAsStringAsync()}";
                return result;
            }
        }

        public async Task<DefaultResponse> InstanceDelete(int code)
        {
            // Failure is reported in the returned object's Message instead of by an exception.
            var req = await GetRequest($"api/management/instance?code={code}", HttpMethod.Delete, null);
            var res = await _client.SendAsync(req);
            if (res.IsSuccessStatusCode)
            {
                return JsonConvert.DeserializeObject<DefaultResponse>(await res.Content.ReadAsStringAsync());
            }
            else
            {
                return new DefaultResponse { Message = $"StatusCode: {res.StatusCode}. Body: {await res.Content.ReadAsStringAsync()}" };
            }
        }

        #endregion

        #region Benutzer

        public async Task<ICreateUserResponse> CreateUser(EditUserDataRequest request)
        {
            // Posts to the same route that BenutzerList reads with GET.
            var req = await GetRequest("api/valmetra/benutzer", HttpMethod.Post, ToStringContent(request));
            var res = await _client.SendAsync(req);
            if (res.IsSuccessStatusCode)
            {
                // Deserializes into the private CreateUserResponse because Newtonsoft cannot
                // create an instance of the interface type.
                return JsonConvert.DeserializeObject<CreateUserResponse>(await res.Content.ReadAsStringAsync());
            }
            else
            {
                // A failed call still returns a response, with Result set to UnknownError and the
                // status code and body in Message.
                return new CreateUserResponse { Message = $"API StatusCode: {res.StatusCode}. Message: {await res.Content.ReadAsStringAsync()}", Result = CreateUserResultType.UnknownError };
            }
        }

        /// <summary>
        /// Concrete carrier for ICreateUserResponse, needed for deserialization and for building
        /// the failure result.
        /// </summary>
        private class CreateUserResponse : ICreateUserResponse
        {
            public string Message { get; set; }
            public CreateUserResultType Result { get; set; }
        }

        #endregion

        #region helper functions

        private async Task<T> GetFromApi<T>(string route, string jsonBody = null, IEnumerable<string> queryParams = null, HttpMethod method = null)
        {
            // With no method given the request is a GET.
            method = method ?? HttpMethod.Get;
            // Query entries are joined with & behind one ?; a null or empty list adds nothing.
            string queryString = queryParams?.Any() == true ? "?" + string.Join("&", queryParams) : "";
            // The api/ prefix is added unless present in any letter case: "Lieferschein" becomes
            // "api/Lieferschein", while "API/x" stays as is.
            var nativeRoute = route.ToLower().StartsWith("api/") ? route : "api/" + route;
            route = nativeRoute + queryString;

            jsonBody = jsonBody ?? string.Empty;//StringContent kann offenbar nicht null sein.
            // GET and DELETE go without a body; every other method sends jsonBody as JSON, even
            // when it is empty.
            var request = (method == HttpMethod.Get || method == HttpMethod.Delete)
                ? GetRequest(route, method, null)
                : GetRequest(route, method, new StringContent(jsonBody, Encoding.UTF8, "application/json"));
            var response = await _client.SendAsync(await request);

            // Only status 200 is deserialized; other 2xx codes fall through to the exception.
            if (response.StatusCode == HttpStatusCode.OK)
            {
                return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync());
            }

            // The message names the route without its query string, and the exception carries the
            // response body and status code.
            throw new ApiException($"Request auf '{nativeRoute}' fehlgeschlagen mit HttpStatusCode: {response.StatusCode}", null, await response.Content.ReadAsStringAsync(), response.StatusCode);
        }

        /// <summary>
        /// Central reader for many endpoint methods: on a non-success status it throws ApiException
        /// only when ThrowOnUnsuccess is set and otherwise returns null; a success body is
        /// deserialized into T.
        /// </summary>
        public async Task<T> ReadResult<T>(HttpResponseMessage response) where T : class
        {
            if (!response.IsSuccessStatusCode)
            {
                if (ThrowOnUnsuccess)
                {
                    // Reading the body is guarded, so a response without content gives an empty
                    // string in the exception.
                    throw new ApiException(response.ReasonPhrase, null, response.Content != null ? await response.Content.ReadAsStringAsync() : string.Empty, response.StatusCode);
                }
                return null;
            }
            return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync());
        }

        #endregion

        /// <summary>
        /// Only the server URL and the current token are set; every other member keeps its default
        /// value.
        /// </summary>
        public static ApiClient FromToken(string token, string url)
        {
            // No credentials are stored, so when this token comes within MinimumTokenTime of
            // expiry, Login runs with the default level User and unset credentials.
            ApiClient client = new ApiClient(url);
            client._currentToken = token;
            return client;
        }

        /// <summary>
        /// Only the server URL and the refresh token are set. The first authenticated request then
        /// takes the refresh path in Login, because LegacyLogin is false by default.
        /// </summary>
        public static ApiClient FromRefreshToken(string token, string url)
        {
            // The refresh token is set but the current token stays empty, so the first
            // authenticated request calls Login, and Mandant stays at its default of 1.
            ApiClient client = new ApiClient(url);
            client._refreshToken = token;
            return client;
        }

        #region static Members

        /// <summary>
        /// Ist statisch und reuasble um nicht jedes mal einen erstellen zu müssen
        /// </summary>
        private static Filter _emptyFilter = new Filter();

        /// <summary>
        /// All double quotes are removed before parsing, so a JSON string reply like "\"…\"" parses
        /// as the bare GUID; any other text throws FormatException.
        /// </summary>
        private Guid ParseGuid(string input)
        {
            return Guid.Parse(input.Replace("\"", ""));
        }
        #endregion

        public void Dispose()
        {
            // Pending requests are cancelled first, so their awaiting callers see cancellation
            // before the client is released.
            _client.CancelPendingRequests();
            _client.Dispose();
        }

        private class TokenDetails
        {
            public long exp;
        }

        /// <summary>
        /// Shape of the inline-image upload reply; only link is read, and its lowercase name
        /// matches the JSON field.
        /// </summary>
        private class InsertImageInfo
        {
            public string link { get; set; }
        }
    }
}
