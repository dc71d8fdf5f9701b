/*
 * Integration tests for further record types reached through ApiClient: Projekte and their
 * Gruppen, Projekt-Verteiler and their Einträge, tickets, e-mail templates, Ansprechpartner,
 * Mandanten, users, chat, search and lookups. Most tests run a create, read, update, query, count
 * and delete cycle and end by checking that the deleted record reads as null. InstanceCreate and
 * InstanceDelete report failure in their result's Message and CreateUser in its Result, which the
 * tests inspect instead of expecting exceptions. The class shares one server from StandInFixture
 * across its tests.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using valmetra.Standard.Base.Enums;
using valmetra.Standard.Global.API;
using valmetra.Standard.Global.API.FilterStructs;
using valmetra.Standard.Global.Entities.Bewegungsdaten.Tickets;
using valmetra.Standard.Global.Entities.Mail;
using valmetra.Standard.Global.Entities.Projekt;
using valmetra.Standard.Global.Entities.Stammdaten;
using Xunit;

namespace valmetra.Standard.Api.Client.Tests
{
    public class RecordTests : IClassFixture<StandInFixture>
    {
        private readonly StandInFixture _server;

        public RecordTests(StandInFixture server)
        {
            _server = server;
        }

        [Fact]
        public async Task Projekte_InsertReadUpdateQueryCountDelete_AndGruppen()
        {
            using (var client = _server.User())
            {
                Assert.True(await client.InsertProjektAsync(new Projekt { Code = 10, Name = "Umbau", GruppeCode = 1 }));
                // The update replaces both the name and the group of the Projekt with Code 10.
                Assert.True(await client.UpdateProjektAsync(new Projekt { Code = 10, Name = "Umbau Halle", GruppeCode = 2 }));
                Assert.Equal("Umbau Halle", (await client.GetProjektByCodeAsync(10)).Name);
                Assert.Equal(10, (await client.QueryProjekteAsync(new Filter())).Single().Code);
                Assert.Equal(1, await client.CountProjekteAsync(new Filter()));
                Assert.True(await client.DeleteProjektByCodeAsync(10));
                Assert.Null(await client.GetProjektByCodeAsync(10));
                // The Projekt groups are a fixed list that the server returns in this order.
                Assert.Equal(new[] { "Intern", "Kundenprojekte" }, (await client.GetProjektGruppenAsync()).Select(g => g.Name));
            }
        }

        [Fact]
        public async Task ProjektVerteiler_AndTheirEintraege()
        {
            using (var client = _server.User())
            {
                Assert.True(await client.InsertProjektVerteilerAsync(new ProjektVerteiler { Code = 3, ProjektCode = 10, Name = "Bauleitung" }));
                Assert.True(await client.UpdateProjektVerteilerAsync(new ProjektVerteiler { Code = 3, ProjektCode = 10, Name = "Bauleitung Nord" }));
                Assert.Equal("Bauleitung Nord", (await client.GetProjektVerteilerByCodeAsync(3)).Name);

                // The Eintrag is inserted without a VerteilerCode; passing Verteiler 3 as a
                // separate argument links it, as the read below shows.
                Assert.True(await client.InsertProjektVerteilerEintragByProjektVerteilerCodeAsync(new ProjektVerteilerEintrag { Code = 7, Email = "a@example.com" }, 3));
                Assert.Equal(3, (await client.GetProjektVerteilerEintragByCodeAsync(7)).VerteilerCode);
                Assert.True(await client.UpdateProjektVerteilerEintragAsync(new ProjektVerteilerEintrag { Code = 7, VerteilerCode = 3, Email = "b@example.com" }));
                Assert.Equal("b@example.com", (await client.GetProjektVerteilerEintragByCodeAsync(7)).Email);

                Assert.True(await client.DeleteProjektVerteilerEintragByCodeAsync(7));
                Assert.Null(await client.GetProjektVerteilerEintragByCodeAsync(7));
                // The Eintrag is removed before its Verteiler.
                Assert.True(await client.DeleteProjektVerteilerByCodeAsync(3));
                Assert.Null(await client.GetProjektVerteilerByCodeAsync(3));
            }
        }

        [Fact]
        public async Task Tickets_InsertReadUpdateQueryCountDelete()
        {
            using (var client = _server.User())
            {
                // The server assigns the ticket's Guid, so the update and the reads use the
                // returned id.
                var id = await client.TicketInsert(new Ticket { Titel = "Drucker", Beschreibung = "druckt nicht" });
                Assert.NotEqual(Guid.Empty, id);
                Assert.True(await client.TicketUpdate(new Ticket { Id = id, Titel = "Drucker", Beschreibung = "Toner leer" }));
                Assert.Equal("Toner leer", (await client.TicketById(id)).Beschreibung);
                Assert.Equal(id, (await client.TicketQuery(new Filter())).Single().Id);
                // QueryTickets returns the response as text, unlike the typed TicketQuery, so a
                // plain substring check is used.
                Assert.Contains("Toner leer", await client.QueryTickets(new Filter()));
                Assert.Equal(1, await client.TicketCount(new Filter()));

                Assert.True(await client.TicketDeleteById(id));
                Assert.Null(await client.TicketById(id));
            }
        }

        [Fact]
        public async Task EMailVorlagen_InsertReadUpdateQueryCountDelete()
        {
            using (var client = _server.User())
            {
                Assert.True(await client.InsertEMailVorlageAsync(new EMailVorlage { Id = "angebot", Name = "Angebot", Betreff = "Ihr Angebot", Html = "<p>Hallo</p>" }));
                // A template inserted without an Id is still accepted, which is why the query and
                // the count below both report two.
                Assert.True(await client.InsertEMailVorlageAsync(new EMailVorlage { Name = "Rechnung" }));
                Assert.True(await client.UpdateEMailVorlageAsync(new EMailVorlage { Id = "angebot", Name = "Angebot", Betreff = "Unser Angebot" }));
                Assert.Equal("Unser Angebot", (await client.GetEMailVorlageByIdAsync("angebot")).Betreff);
                Assert.Equal(2, (await client.QueryEMailVorlagenAsync(new Filter())).Count);
                Assert.Equal(2, await client.CountEMailVorlagenAsync(new Filter()));

                Assert.True(await client.DeleteEMailVorlageAsync("angebot"));
                Assert.Null(await client.GetEMailVorlageByIdAsync("angebot"));
            }
        }

        [Fact]
        public async Task ListAnsprechpartnerKunde_GivesThatKundesAnsprechpartner()
        {
            using (var client = _server.User())
            {
                // The Ansprechpartner of Kunde 10001 are expected in exactly this order.
                Assert.Equal(new[] { "Eva Berg", "Jan Roth" }, (await client.ListAnsprechpartnerKunde(10001)).Select(a => a.Name));
            }
        }

        [Fact]
        public async Task Mandanten_ListCreateDelete()
        {
            using (var client = _server.User())
            {
                Assert.Equal(new[] { 1, 2 }, (await client.ListMandant()).Select(m => m.Code));

                var created = await client.InstanceCreate("Dritter");
                // InstanceCreate returns the new Mandant code in Value; with Mandanten 1 and 2
                // present, the next one is 3.
                Assert.Equal(3, created.Value);
                Assert.Contains(await client.ListMandant(), m => m.Code == 3 && m.Name == "Dritter");
                // An empty name is rejected, and the failure shows up as the status name in
                // Message rather than as an exception.
                Assert.Contains("BadRequest", (await client.InstanceCreate("")).Message);

                Assert.NotNull(await client.InstanceDelete(3));
                Assert.DoesNotContain(await client.ListMandant(), m => m.Code == 3);
                // A second delete of the same Mandant reports NotFound in Message.
                Assert.Contains("NotFound", (await client.InstanceDelete(3)).Message);
            }
        }

        [Fact]
        public async Task Benutzer_ListAndCreate()
        {
            using (var client = _server.User())
            {
                // BenutzerList returns JSON text; matching the quoted name avoids hits on longer
                // names that contain it.
                Assert.Contains("\"anna\"", await client.BenutzerList(false));

                Assert.Equal(CreateUserResultType.Success, (await client.CreateUser(new EditUserDataRequest { Username = "neu", Passwort = "geheim" })).Result);
                // Logging in as the new user proves that the password was stored.
                using (var neu = _server.User("neu", "geheim"))
                {
                    Assert.NotNull(await neu.Login());
                }
                Assert.Contains("\"neu\"", await client.BenutzerList(false));
                Assert.Equal(CreateUserResultType.UserExists, (await client.CreateUser(new EditUserDataRequest { Username = "neu", Passwort = "x" })).Result);
                // An existing name yields UserExists and an empty name UnknownError.
                Assert.Equal(CreateUserResultType.UnknownError, (await client.CreateUser(new EditUserDataRequest { Username = "", Passwort = "x" })).Result);
            }
        }

        [Fact]
        public async Task Chat_ChannelsAndOnlineMembers()
        {
            using (var client = _server.User())
            {
                // true limits the list to the channels the user has joined; false lists all of
                // them, including Vertrieb.
                var joined = await client.ChatGetChannels(true);
                Assert.Contains("Allgemein", joined);
                Assert.DoesNotContain("Vertrieb", joined);
                Assert.Contains("Vertrieb", await client.ChatGetChannels(false));

                var online = await client.ChatOnlineMembers();
                // The current user appears among the online members, anna does not.
                Assert.Contains("\"demo\"", online);
                Assert.DoesNotContain("\"anna\"", online);
            }
        }

        [Fact]
        public async Task Search_Lookups_InvalidateCache()
        {
            using (var client = _server.User())
            {
                await client.KundeInsert(new Kunde { Code = 77, Name = "Findbar OHG" });
                await client.KundeInsert(new Kunde { Code = 78, Name = "Andere GmbH" });

                // The search result contains only Kunden matching the search text, so the second
                // Kunde must not appear.
                var found = await client.Search(new SearchJob { SearchText = "Findbar" });
                Assert.Contains("Findbar OHG", found);
                Assert.DoesNotContain("Andere GmbH", found);

                Assert.Contains("Frau", await client.GetLookups(LookupType.Anrede));
                // A lookup type without entries gives null.
                Assert.Null(await client.GetLookups(LookupType.Land));
                // No assertion follows; the call only has to complete without an exception.
                await client.InvalidateCache("Kunde");
            }
        }
    }
}
