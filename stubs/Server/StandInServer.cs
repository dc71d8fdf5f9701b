// STAND-IN for the back end that ApiClient talks to. The real server can't be had here, so this
// in-memory ASP.NET Core minimal API answers the routes the client calls, with the data seeded in
// seed.json. It is not the real server: nothing is persisted, and filters are not evaluated.
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace valmetra.Standard.Api.Server
{
    public partial class StandInServer
    {
        private static readonly string[] OpenRoutes = { "/api/auth/", "/api/status/diag", "/api/wikiview/" };

        private readonly JObject _seed;
        private readonly JArray _users;
        private readonly int _tokenSeconds;
        private readonly SymmetricSecurityKey _signingKey = new SymmetricSecurityKey(RandomNumberGenerator.GetBytes(32));
        private readonly object _lock = new object();
        // Refresh token -> login name; a refresh token is removed when it is used.
        private readonly Dictionary<string, string> _refreshTokens = new Dictionary<string, string>();
        // Login name -> expiry of the newest token issued to it.
        private readonly Dictionary<string, DateTime> _tokenExpiries = new Dictionary<string, DateTime>();
        // "Mandant/route" -> key -> stored item.
        private readonly Dictionary<string, Dictionary<string, JObject>> _collections = new Dictionary<string, Dictionary<string, JObject>>();
        // The routes of the record collections that MapCollection serves; search looks only in these.
        private readonly HashSet<string> _recordRoutes = new HashSet<string>();

        private StandInServer(JObject seed)
        {
            _seed = seed;
            _users = (JArray)seed["users"];
            _tokenSeconds = (int)seed["tokenSeconds"];
        }

        /// <summary>
        /// Builds the stand-in from the usual host arguments (such as --urls); the caller starts it.
        /// </summary>
        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
            var app = builder.Build();
            var server = new StandInServer(JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json"))));
            app.Use(server.CheckToken);
            server.MapCore(app);
            server.MapRecords(app);
            server.MapContent(app);
            return app;
        }

        private void MapCore(WebApplication app)
        {
            app.MapPost("api/auth/login", async (HttpContext ctx) => FindUser(await Body(ctx)) is string user ? Issue(user) : Results.Unauthorized());
            app.MapPost("api/auth/token", async (HttpContext ctx) =>
            {
                var body = await Body(ctx);
                var login = FindUser(body) ?? Find(_seed["customerLogins"], body, "Username", "PasswordHash");
                return login != null ? Issue(login) : Results.Unauthorized();
            });
            app.MapPost("api/auth/service", async (HttpContext ctx) => Find(_seed["services"], await Body(ctx), "ServiceName", "AuthKey") is string service ? Issue(service) : Results.Unauthorized());
            app.MapPut("api/auth/RefreshToken", async (HttpContext ctx) =>
            {
                var refreshToken = Str(await Body(ctx), "RefreshToken") ?? "";
                lock (_lock)
                {
                    return _refreshTokens.Remove(refreshToken, out var login) ? Issue(login) : Results.Unauthorized();
                }
            });

            app.MapGet("api/status", () => Json(new { Version = typeof(StandInServer).Assembly.GetName().Version.ToString(), ServerTime = DateTime.Now }));
            app.MapGet("api/status/diag", (string key) =>
            {
                if (key != (string)_seed["diagKey"])
                {
                    return Results.StatusCode(403);
                }
                lock (_lock)
                {
                    return Results.Text($"collections: {_collections.Count}, items: {_collections.Values.Sum(c => c.Count)}, logins with a live token: {LiveLogins().Count}");
                }
            });

            MapCollection(app, "kunde", "Code", IntKey);
        }

        #region Auth

        private async Task CheckToken(HttpContext ctx, RequestDelegate next)
        {
            var path = ctx.Request.Path.Value ?? "";
            if (OpenRoutes.Any(route => path.StartsWith(route, StringComparison.OrdinalIgnoreCase)) || LoginOf(ctx) != null)
            {
                await next(ctx);
                return;
            }
            ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
        }

        /// <summary>
        /// The login name (sub) of the request's valid bearer token, else null.
        /// </summary>
        private string LoginOf(HttpContext ctx)
        {
            var header = ctx.Request.Headers.Authorization.ToString();
            if (!header.StartsWith("bearer ", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            try
            {
                var parameters = new TokenValidationParameters
                {
                    ValidateIssuer = false,
                    ValidateAudience = false,
                    IssuerSigningKey = _signingKey,
                    ClockSkew = TimeSpan.Zero
                };
                var principal = new JwtSecurityTokenHandler { MapInboundClaims = false }.ValidateToken(header.Substring(7), parameters, out _);
                return principal.FindFirst(JwtRegisteredClaimNames.Sub)?.Value;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private IResult Issue(string login)
        {
            var expires = DateTime.UtcNow.AddSeconds(_tokenSeconds);
            var token = new JwtSecurityToken(
                claims: new[] { new Claim(JwtRegisteredClaimNames.Sub, login) },
                expires: expires,
                signingCredentials: new SigningCredentials(_signingKey, SecurityAlgorithms.HmacSha256));
            var refreshToken = Guid.NewGuid().ToString("N");
            lock (_lock)
            {
                _refreshTokens[refreshToken] = login;
                _tokenExpiries[login] = expires;
            }
            return Json(new { Token = new JwtSecurityTokenHandler().WriteToken(token), RefreshToken = refreshToken });
        }

        private List<string> LiveLogins()
        {
            return _tokenExpiries.Where(t => t.Value > DateTime.UtcNow).Select(t => t.Key).ToList();
        }

        private string FindUser(JObject body)
        {
            return Find(_users, body, "username", "passwordHash", "mfaCode");
        }

        /// <summary>
        /// The name (first field) of the entry whose fields all equal the body's, else null.
        /// </summary>
        private string Find(JToken entries, JObject body, params string[] fields)
        {
            lock (_lock)
            {
                var entry = entries.Children<JObject>().FirstOrDefault(e => fields.All(f => (string)e[f] == Str(body, f)));
                return (string)entry?[fields[0]];
            }
        }

        #endregion

        #region Generic collections

        private static JToken IntKey(Dictionary<string, JObject> items)
        {
            return items.Keys.Select(int.Parse).DefaultIfEmpty().Max() + 1;
        }

        private static JToken GuidKey(Dictionary<string, JObject> items)
        {
            return Guid.NewGuid().ToString();
        }

        /// <summary>
        /// The routes every collection has: insert, update, get, delete, query and count, kept
        /// per Mandant under the key field keyName; newKey gives a key where the item has none.
        /// </summary>
        private void MapCollection(WebApplication app, string route, string keyName, Func<Dictionary<string, JObject>, JToken> newKey)
        {
            _recordRoutes.Add(route.ToLowerInvariant());
            app.MapPost("api/" + route, async Task<IResult> (HttpContext ctx) => Insert(ctx, route, keyName, newKey, await Body(ctx)));
            app.MapPut("api/" + route, async (HttpContext ctx) =>
            {
                var item = await Body(ctx);
                var key = item.GetValue(keyName)?.ToString() ?? "";
                lock (_lock)
                {
                    var items = Items(ctx, route);
                    if (!items.ContainsKey(key))
                    {
                        return Results.NotFound();
                    }
                    items[key] = item;
                    return Json(1);
                }
            });
            app.MapGet("api/" + route + "/{key}", (HttpContext ctx, string key) =>
                Locked(() => Items(ctx, route).TryGetValue(key, out var item) ? Json(item) : Results.NotFound()));
            app.MapDelete("api/" + route + "/{key}", (HttpContext ctx, string key) => Delete(ctx, route, key));
            app.MapPost("api/" + route + "/query", (HttpContext ctx) => Query(ctx, route, items => Json(items)));
            app.MapPost("api/" + route + "/count", (HttpContext ctx) => Query(ctx, route, items => Json(items.Count)));
        }

        private IResult Insert(HttpContext ctx, string route, string keyName, Func<Dictionary<string, JObject>, JToken> newKey, JObject item)
        {
            lock (_lock)
            {
                var items = Items(ctx, route);
                var key = item.GetValue(keyName);
                if (key == null || new[] { "", "0", Guid.Empty.ToString() }.Contains(key.ToString()))
                {
                    item[keyName] = key = newKey(items);
                }
                else if (items.ContainsKey(key.ToString()))
                {
                    return Results.Conflict();
                }
                items[key.ToString()] = item;
                return Json(key);
            }
        }

        private IResult Delete(HttpContext ctx, string route, string key)
        {
            return Locked(() => Items(ctx, route).Remove(key) ? Results.Ok() : Results.NotFound());
        }

        private IResult Query(HttpContext ctx, string route, Func<List<JObject>, IResult> answer)
        {
            return Locked(() => answer(Items(ctx, route).Values.ToList()));
        }

        /// <summary>
        /// The items of one collection for the request's Mandant (1 where the header is missing).
        /// Callers hold _lock.
        /// </summary>
        private Dictionary<string, JObject> Items(HttpContext ctx, string route)
        {
            var name = MandantOf(ctx) + "/" + route.ToLowerInvariant();
            if (!_collections.TryGetValue(name, out var items))
            {
                _collections[name] = items = new Dictionary<string, JObject>();
            }
            return items;
        }

        #endregion

        #region Helpers

        private IResult Locked(Func<IResult> answer)
        {
            lock (_lock)
            {
                return answer();
            }
        }

        private static int MandantOf(HttpContext ctx)
        {
            return int.TryParse(ctx.Request.Headers["MandantenCode"], out var mandant) ? mandant : 1;
        }

        private static async Task<string> Text(HttpContext ctx)
        {
            using var reader = new StreamReader(ctx.Request.Body);
            return await reader.ReadToEndAsync();
        }

        private static async Task<JObject> Body(HttpContext ctx)
        {
            return JObject.Parse(await Text(ctx));
        }

        private static string Str(JObject obj, string name)
        {
            return obj.GetValue(name, StringComparison.OrdinalIgnoreCase)?.ToString();
        }

        private static IResult Json(object value, int statusCode = StatusCodes.Status200OK)
        {
            return Results.Content(JsonConvert.SerializeObject(value), "application/json", statusCode: statusCode);
        }

        #endregion
    }
}
