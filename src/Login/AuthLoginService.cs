/*
 * Defines the JSON request and response shapes for login, token refresh and service
 * authentication. Only AuthResult has behaviour: it reads a token pair from a response string.
 */
using Newtonsoft.Json;

namespace valmetra.Standard.Api.Client.Login
{
    internal class AuthKundeRequest
    {
        public string Application { get; set; }
        public string Username { get; set; }
        public string PasswordHash { get; set; }
    }

    internal class AuthRefreshRequest
    {
        /// <summary>
        /// Defaults to empty strings so an unset field serializes as empty text rather than null.
        /// </summary>
        public string RefreshToken { get; set; } = string.Empty;
        public string DeviceType { get; set; } = string.Empty;
        public string Application { get; set; } = string.Empty;
    }

    public class AuthResult
    {
        public string Token { get; set; }
        public string RefreshToken { get; set; }

        public static AuthResult Read(string value)
        {
            try
            {
                return JsonConvert.DeserializeObject<AuthResult>(value);
            }
            catch
            {
                // Malformed or null input gives null instead of an exception, so callers must
                // check the result.
                return null;
            }
        }
    }

    public class AuthServiceRequest
    {
        public string ServiceName { get; set; }
        public string AuthKey { get; set; }
    }

    public class AuthUserRequest
    {
        public string username { get; set; }
        public string passwordHash { get; set; }
        public string application { get; set; }
        public string mfaCode { get; set; }
    }
}
