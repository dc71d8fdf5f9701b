// STAND-IN for the back end: its record routes (Projekte, Tickets, E-Mail-Vorlagen, Mandanten,
// Benutzer, chat, search, lookups). See StandInServer.cs.
using Newtonsoft.Json.Linq;
using valmetra.Standard.Base.Enums;

namespace valmetra.Standard.Api.Server
{
    public partial class StandInServer
    {
        private void MapRecords(WebApplication app)
        {
            MapCollection(app, "Projekt", "Code", IntKey);
            app.MapGet("api/Projekt/gruppen", () => Json(_seed["ProjektGruppen"]));
            MapCollection(app, "Projekt/Verteiler", "Code", IntKey);
            MapCollection(app, "Projekt/Verteiler/Eintrag", "Code", IntKey);
            app.MapPost("api/Projekt/Verteiler/{code}/Eintrag", async (HttpContext ctx, int code) =>
            {
                var eintrag = await Body(ctx);
                eintrag["VerteilerCode"] = code;
                return Insert(ctx, "Projekt/Verteiler/Eintrag", "Code", IntKey, eintrag);
            });
            MapCollection(app, "ticket", "Id", GuidKey);
            MapCollection(app, "EMailVorlagen", "Id", GuidKey);
            app.MapDelete("api/EMailVorlagen", (HttpContext ctx, string id) => Delete(ctx, "EMailVorlagen", id));

            app.MapGet("api/ansprechpartner/kunde", (int kundenCode) => Json(_seed["Ansprechpartner"].Where(a => (int)a["KundenCode"] == kundenCode)));

            var mandanten = (JArray)_seed["Mandanten"];
            app.MapPost("api/mandant/query", () => Locked(() => Json(mandanten)));
            app.MapPost("api/management/instance", (string name) => Locked(() =>
            {
                if (string.IsNullOrEmpty(name))
                {
                    return Results.BadRequest("name fehlt");
                }
                var code = mandanten.Max(m => (int)m["Code"]) + 1;
                mandanten.Add(new JObject { ["Code"] = code, ["Name"] = name });
                return Json(new { Value = code });
            }));
            app.MapDelete("api/management/instance", (int code) => Locked(() =>
            {
                var mandant = mandanten.FirstOrDefault(m => (int)m["Code"] == code);
                if (mandant == null)
                {
                    return Results.NotFound($"Mandant {code} unbekannt");
                }
                mandant.Remove();
                return Json(new { Message = $"Mandant {code} entfernt" });
            }));

            app.MapGet("api/valmetra/benutzer", () => Locked(() => Json(_users.Select(u => u["username"]))));
            app.MapPost("api/valmetra/benutzer", async Task<IResult> (HttpContext ctx) =>
            {
                var request = await Body(ctx);
                var name = Str(request, "Username");
                if (string.IsNullOrEmpty(name))
                {
                    return Results.BadRequest("Username fehlt");
                }
                return Locked(() =>
                {
                    if (_users.Any(u => (string)u["username"] == name))
                    {
                        return Json(new { Message = $"{name} existiert", Result = CreateUserResultType.UserExists });
                    }
                    _users.Add(new JObject { ["username"] = name, ["passwordHash"] = Str(request, "Passwort"), ["mfaCode"] = "0" });
                    return Json(new { Message = $"{name} angelegt", Result = CreateUserResultType.Success });
                });
            });

            app.MapGet("api/chat/channels", (HttpContext ctx, bool onlyJoined) =>
            {
                var login = LoginOf(ctx);
                return Json(_seed["chatChannels"].Where(c => !onlyJoined || c["Members"].Values<string>().Contains(login)));
            });
            app.MapGet("api/chat/onlineMembers", () => Locked(() => Json(LiveLogins())));

            app.MapPost("api/search", async Task<IResult> (HttpContext ctx) =>
            {
                var text = Str(await Body(ctx), "SearchText") ?? "";
                var prefix = MandantOf(ctx) + "/";
                return Locked(() => Json(_recordRoutes.Select(route => prefix + route).Where(_collections.ContainsKey)
                    .SelectMany(name => _collections[name].Values)
                    .Where(item => item.ToString(Newtonsoft.Json.Formatting.None).Contains(text, StringComparison.OrdinalIgnoreCase))));
            });
            app.MapGet("api/lookup", (string lookupType) => _seed["lookups"][lookupType] is JToken list ? Json(list) : Results.NotFound());
            app.MapGet("api/cacheservice/invalidate", () => Results.Ok());
        }
    }
}
