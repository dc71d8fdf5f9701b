/*
 * Integration tests for ApiClient's authentication against the server run by StandInFixture. They
 * cover login at each level and in legacy mode, rejected credentials, renewal through a refresh
 * token, clients built from an existing token, local token inspection, the status endpoints and
 * the throwing mode. Each test builds its own client, logs in and confirms the outcome with a
 * follow-up call. One server and its state are shared by every test of the class.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using valmetra.Standard.Global.API.FilterStructs;
using Xunit;

namespace valmetra.Standard.Api.Client.Tests
{
    public class AuthTests : IClassFixture<StandInFixture>
    {
        private readonly StandInFixture _server;

        public AuthTests(StandInFixture server)
        {
            _server = server;
        }

        [Theory]
        [InlineData(ApiClient.LoginLevel.User, "demo", "demo", false)]
        [InlineData(ApiClient.LoginLevel.User, "demo", "demo", true)]
        [InlineData(ApiClient.LoginLevel.Service, "importer", "importer-key", false)]
        [InlineData(ApiClient.LoginLevel.Kunde, "10001", "kunde", false)]
        public async Task Login_GivesTokenThatDataCallsUse(ApiClient.LoginLevel level, string name, string password, bool legacy)
        {
            // The last constructor argument is the Mandant number. LegacyLogin switches the client
            // to its older login route, and both routes must yield a token that works.
            using (var client = new ApiClient(_server.Url, name, password, level, 1) { LegacyLogin = legacy })
            {
                var result = await client.Login();

                Assert.True(ApiClient.TokenIsValid(result.Token));
                // A data call after login shows that the client sends the issued token with later
                // requests.
                Assert.NotNull(await client.KundeQuery(new Filter()));
            }
        }

        [Fact]
        public async Task Login_WrongPassword_GivesNullAndNoData()
        {
            using (var client = _server.User("demo", "falsch"))
            {
                Assert.Null(await client.Login());
                // Without a successful login, data calls return null rather than throwing, because
                // ThrowOnUnsuccess is left off.
                Assert.Null(await client.KundeQuery(new Filter()));
            }
        }

        [Fact]
        public async Task ShortLivedToken_IsRenewedThroughRefreshToken_WhichIsThenSpent()
        {
            using (var client = _server.User())
            using (var http = new HttpClient())
            {
                var first = await client.Login();
                // Requiring 7200 seconds of remaining lifetime exceeds the roughly one-hour token,
                // so the next call must renew it with the refresh token from the first login.
                // Reusing that refresh token afterwards must give 401, so it is accepted only
                // once.
                client.MinimumTokenTime = 7200;

                Assert.NotNull(await client.Status());

                var body = new StringContent("{\"RefreshToken\":\"" + first.RefreshToken + "\"}", Encoding.UTF8, "application/json");
                var reuse = await http.PutAsync(_server.Url + "/api/auth/RefreshToken", body);
                Assert.Equal(HttpStatusCode.Unauthorized, reuse.StatusCode);
            }
        }

        [Fact]
        public async Task FromTokenAndFromRefreshToken_CallTheServer()
        {
            using (var client = _server.User())
            {
                var result = await client.Login();
                using (var fromToken = ApiClient.FromToken(result.Token, _server.Url))
                using (var fromRefreshToken = ApiClient.FromRefreshToken(result.RefreshToken, _server.Url))
                {
                    Assert.NotNull(await fromToken.KundeQuery(new Filter()));
                    Assert.NotNull(await fromRefreshToken.Status());
                }
            }
        }

        [Fact]
        public async Task TokenExpiresAndTokenIsValid_ReadTheIssuedToken()
        {
            using (var client = _server.User())
            {
                var token = (await client.Login()).Token;

                var expires = ApiClient.TokenExpires(token).Value;
                // The issued token lives about an hour; the window from 3500 to 3600 seconds
                // allows for time spent since login.
                Assert.InRange((expires - DateTime.UtcNow).TotalSeconds, 3500, 3600);
                Assert.True(ApiClient.TokenIsValid(token));
                // With 7200 seconds demanded, a token with under an hour left counts as invalid.
                Assert.False(ApiClient.TokenIsValid(token, 7200));
                // A string that cannot be read as a token gives null instead of an exception.
                Assert.Null(ApiClient.TokenExpires("kein-token"));
            }
        }

        [Fact]
        public async Task Status_AndStatusDiagWithRightAndWrongKey()
        {
            using (var client = _server.User())
            {
                Assert.False(string.IsNullOrEmpty((await client.Status()).Version));
                Assert.Contains("items", await client.StatusDiag("stand-in-diag"));
                // A wrong diagnostic key returns null rather than an error.
                Assert.Null(await client.StatusDiag("falsch"));
            }
        }

        [Fact]
        public async Task ThrowOnUnsuccess_FailedReadResultThrowsWithStatusCode()
        {
            using (var client = _server.User("demo", "falsch"))
            {
                client.ThrowOnUnsuccess = true;

                // With ThrowOnUnsuccess set, the failed call raises ApiException carrying the HTTP
                // status, here 401 because the password is wrong.
                var ex = await Assert.ThrowsAsync<ApiException>(() => client.Status());
                Assert.Equal(HttpStatusCode.Unauthorized, ex.StatusCode);
            }
        }
    }
}
