// STAND-IN for the back end: its wiki, vault, file, ERP and mail routes. See StandInServer.cs.
using Newtonsoft.Json.Linq;
using valmetra.Standard.Base.Enums;

namespace valmetra.Standard.Api.Server
{
    public partial class StandInServer
    {
        private void MapContent(WebApplication app)
        {
            MapWiki(app);
            MapVault(app);

            app.MapPost("api/file", async Task<IResult> (HttpContext ctx, string type, string codeOrId) =>
            {
                var file = await UploadedFile(ctx);
                return Locked(() =>
                {
                    Items(ctx, "file")[type + "/" + codeOrId] = file;
                    return Results.Ok();
                });
            });
            app.MapGet("api/file/download", (HttpContext ctx, string type, string codeOrId) => Locked(() =>
                Items(ctx, "file").TryGetValue(type + "/" + codeOrId, out var file)
                    ? Results.File((byte[])file["Data"], "application/octet-stream", (string)file["Name"])
                    : Results.NotFound()));

            foreach (var typ in Enum.GetNames<BzObjType>().Where(t => t != nameof(BzObjType.Bestellanfrage)))
            {
                MapCollection(app, typ, "Code", IntKey);
                app.MapGet($"api/{typ}/create", (int companyCode, SdObjType companyType) =>
                    Json(new { Code = 0, SdObjMemberCode = companyCode, SdObjType = companyType, Positionen = new JArray() }));
                app.MapPost($"api/{typ}/createPosition", async Task<IResult> (HttpContext ctx, ErpPositionsArt positionsArt, int artikelCode, decimal anzahl) =>
                {
                    var positionen = (await Body(ctx))["Positionen"] as JArray ?? new JArray();
                    positionen.Add(JObject.FromObject(new { PositionsArt = positionsArt, ArtikelCode = artikelCode, Anzahl = anzahl }));
                    return Json(positionen);
                });
            }

            app.MapPost("api/mail/send", async Task<IResult> (HttpContext ctx) =>
            {
                var mail = await Body(ctx);
                if (string.IsNullOrEmpty(Str(mail, "To")))
                {
                    return Json(new { ExceptionMessage = "Kein Empfänger angegeben" }, 400);
                }
                Console.WriteLine($"Mail an {Str(mail, "To")}: {Str(mail, "Subject")}");
                return Results.Ok();
            });
            app.MapGet("api/mail/testconfig", (string mailboxToTest) =>
                (mailboxToTest ?? "").Contains('@') ? Results.Ok() : Json(new { ExceptionMessage = $"'{mailboxToTest}' ist kein Postfach" }, 400));
            app.MapGet("api/mail/SearchContacts", (string searchstring) => Json(_seed["Ansprechpartner"]
                .Where(a => ((string)a["Name"] + " " + (string)a["Email"]).Contains(searchstring ?? "", StringComparison.OrdinalIgnoreCase))
                .Select(a => new { Name = (string)a["Name"], Email = (string)a["Email"] })));
            app.MapPost("api/mail/textmarken", async Task<IResult> (HttpContext ctx) =>
            {
                var request = await Body(ctx);
                var html = Str(request, "Html") ?? "";
                foreach (var textmarke in (request.GetValue("Textmarken") as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
                {
                    html = html.Replace("{{" + textmarke.Name + "}}", (string)textmarke.Value);
                }
                return Json(new { Html = html });
            });
        }

        private void MapWiki(WebApplication app)
        {
            app.MapGet("api/wiki/bereich/{id}", (Guid id) =>
                _seed["wikiBereiche"].FirstOrDefault(b => (Guid)b["Id"] == id) is JToken bereich ? Json(bereich) : Results.NotFound());
            MapCollection(app, "wiki/gliederung", "Id", GuidKey);
            app.MapGet("api/wikiview/gliederung/{bereichId}", (HttpContext ctx, Guid bereichId) =>
                Query(ctx, "wiki/gliederung", items => Json(items.Where(g => (Guid)g["BereichId"] == bereichId))));

            MapCollection(app, "wiki/beitrag", "Id", GuidKey);
            app.MapPost("api/wiki/beitrag/content/{id}", async Task<IResult> (HttpContext ctx, string id) =>
            {
                var content = Str(await Body(ctx), "value");
                return ChangeBeitrag(ctx, id, beitrag => beitrag["Content"] = content);
            });
            app.MapPost("api/wiki/beitrag/schlagworte/{id}", async Task<IResult> (HttpContext ctx, string id) =>
            {
                var schlagworte = JArray.Parse(await Text(ctx));
                return ChangeBeitrag(ctx, id, beitrag => beitrag["Schlagworte"] = schlagworte);
            });
            app.MapPut("api/wiki/beitrag/publish/{id}", (HttpContext ctx, string id) => ChangeBeitrag(ctx, id, beitrag => beitrag["Published"] = true));
            app.MapGet("api/wikiview/content/{gliederungId}", (HttpContext ctx, Guid gliederungId) => Query(ctx, "wiki/beitrag", items =>
                items.FirstOrDefault(b => (Guid)b["GliederungId"] == gliederungId && (bool)b["Published"]) is JObject beitrag ? Json(beitrag) : Results.NotFound()));

            app.MapPost("api/File/wikiinline", async Task<IResult> (HttpContext ctx, string beitragId) =>
            {
                var image = await UploadedFile(ctx);
                image["BeitragId"] = beitragId;
                var id = Guid.NewGuid().ToString();
                lock (_lock)
                {
                    Items(ctx, "wiki/image")[id] = image;
                }
                return Json(new { link = $"{ctx.Request.Scheme}://{ctx.Request.Host}/api/wikiview/image/{id}" });
            });
            app.MapGet("api/wikiview/image/{id}", (HttpContext ctx, string id) => Locked(() =>
                Items(ctx, "wiki/image").TryGetValue(id, out var image)
                    ? Results.File((byte[])image["Data"], "application/octet-stream")
                    : Results.NotFound()));
        }

        /// <summary>
        /// The first file of the request's form, as { Name, Data }.
        /// </summary>
        private static async Task<JObject> UploadedFile(HttpContext ctx)
        {
            var file = (await ctx.Request.ReadFormAsync()).Files[0];
            using var data = new MemoryStream();
            await file.CopyToAsync(data);
            return new JObject { ["Name"] = file.FileName, ["Data"] = data.ToArray() };
        }

        private IResult ChangeBeitrag(HttpContext ctx, string id, Action<JObject> change)
        {
            return Locked(() =>
            {
                if (!Items(ctx, "wiki/beitrag").TryGetValue(id, out var beitrag))
                {
                    return Results.NotFound();
                }
                change(beitrag);
                return Json(true);
            });
        }

        /// <summary>
        /// The personal vault is kept per Mandant and login, the shared one per Mandant. A value is
        /// stored as the JSON string the client sends, and answered as a JSON string.
        /// </summary>
        private void MapVault(WebApplication app)
        {
            Func<HttpContext, string, string> vault = (ctx, scope) => scope == "personal" ? "vault/personal/" + LoginOf(ctx) : "vault/shared";
            foreach (var scope in new[] { "personal", "shared" })
            {
                app.MapPut($"api/vault/{scope}/{{name}}", async Task<IResult> (HttpContext ctx, string name) =>
                {
                    var value = (string)JToken.Parse(await Text(ctx));
                    return Locked(() =>
                    {
                        Items(ctx, vault(ctx, scope))[name] = new JObject { ["Value"] = value };
                        return Results.Ok();
                    });
                });
                app.MapGet($"api/vault/{scope}/{{name}}", (HttpContext ctx, string name) => Locked(() =>
                    Items(ctx, vault(ctx, scope)).TryGetValue(name, out var entry)
                        ? Json((string)entry["Value"])
                        : Results.NotFound()));
                app.MapDelete($"api/vault/{scope}/{{name}}", (HttpContext ctx, string name) => Delete(ctx, vault(ctx, scope), name));
            }
            app.MapDelete("api/vault/personal/clear", (HttpContext ctx) => Locked(() =>
            {
                Items(ctx, vault(ctx, "personal")).Clear();
                return Results.Ok();
            }));
            app.MapGet("api/vault/personal/list", (HttpContext ctx) => Locked(() => Json(Items(ctx, vault(ctx, "personal")).Keys)));
        }
    }
}
