/*
 * xUnit calls InitializeAsync before the first test of a class and DisposeAsync after its last, so
 * Url is only usable in between. User builds an ApiClient for that address with the given login
 * and Mandant.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using valmetra.Standard.Api.Server;
using Xunit;

namespace valmetra.Standard.Api.Client.Tests
{
    /// <summary>
    /// Starts the stand-in server in-process on a free port for one test class.
    /// </summary>
    public class StandInFixture : IAsyncLifetime
    {
        private WebApplication _app;

        public string Url { get; private set; }

        public async Task InitializeAsync()
        {
            // Port 0 lets the system choose a free port. The actual address is known only after
            // StartAsync, so Url is read afterwards.
            _app = StandInServer.Build(new[] { "--urls", "http://127.0.0.1:0" });
            await _app.StartAsync();
            Url = _app.Urls.First();
        }

        public async Task DisposeAsync()
        {
            await _app.DisposeAsync();
        }

        public ApiClient User(string name = "demo", string password = "demo", int mandant = 1)
        {
            return new ApiClient(Url, name, password, ApiClient.LoginLevel.User, mandant);
        }
    }
}
