/*
 * Integration tests for ApiClient's content endpoints: wiki Bereiche, Gliederungen and Beiträge,
 * the personal and shared vault, file upload and download, Lieferscheine and the other BzObjType
 * documents, and mail functions. Each test creates its data through the client, reads it back and
 * checks both the returned values and the error behaviour for missing or rejected input. All tests
 * in the class share one server from StandInFixture, so data written by one test stays visible to
 * the others.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using valmetra.Standard.Base.Enums;
using valmetra.Standard.Global.Entities.Bewegungsdaten.ERP;
using valmetra.Standard.Global.Mail;
using valmetra.Standard.Global.Wiki;
using Xunit;

namespace valmetra.Standard.Api.Client.Tests
{
    public class ContentTests : IClassFixture<StandInFixture>
    {
        /// <summary>
        /// Fixed wiki Bereich id that the server is expected to know; its content contains the word
        /// Handbuch.
        /// </summary>
        private static readonly Guid Bereich = Guid.Parse("5b1c7a52-3f0e-4d7b-9c11-2f6a8d0e4b21");
        private readonly StandInFixture _server;

        public ContentTests(StandInFixture server)
        {
            _server = server;
        }

        [Fact]
        public async Task Wiki_BereichAndGliederungen()
        {
            // ohneLogin uses a wrong password, so it never holds a valid token; it shows which
            // reads succeed without login.
            using (var client = _server.User())
            using (var ohneLogin = _server.User("demo", "falsch"))
            {
                Assert.Contains("Handbuch", await client.WikiGetBereich(Bereich));

                var erste = await client.WikiCreateGliederung(new Gliederung { BereichId = Bereich, Titel = "Einstieg" });
                // WikiCreateGliederung and WikiInsertGliederung both return the new Gliederung's
                // Guid, used as its id in the calls below.
                var zweite = await client.WikiInsertGliederung(new Gliederung { BereichId = Bereich, Titel = "Abläufe" });
                Assert.NotEqual(Guid.Empty, zweite);
                Assert.Equal("Einstieg", (await client.WikiGetGliederung(erste)).Titel);
                // The update returns the number of changed entries, 1 for the existing id.
                Assert.Equal(1, await client.WikiUpdateGliederung(new Gliederung { Id = erste, BereichId = Bereich, Titel = "Erste Schritte" }));

                // The cascade is read through the client without login and must already show the
                // renamed title and the second Gliederung.
                var kaskade = await ohneLogin.WikiGetGliederungKaskade(Bereich);
                Assert.Contains("Erste Schritte", kaskade);
                Assert.Contains("Abläufe", kaskade);

                Assert.True(await client.WikiDeleteGliederung(zweite));
                // After deletion a lookup by the same id gives null.
                Assert.Null(await client.WikiGetGliederung(zweite));
            }
        }

        [Fact]
        public async Task Wiki_BeitragIsReadableOnceItIsPublished_AndInlineImageIsServed()
        {
            using (var client = _server.User())
            using (var http = new HttpClient())
            {
                var gliederung = await client.WikiInsertGliederung(new Gliederung { BereichId = Bereich, Titel = "Drucker" });
                var beitrag = await client.WikiCreateBeitrag(new Beitrag { GliederungId = gliederung, Titel = "Toner wechseln" });
                Assert.True(await client.WikiSetBeitragContent("<p>Klappe öffnen</p>", beitrag));
                await client.WikiSetSchlagwörter(new[] { "Drucker", "Toner" }, beitrag);

                // A Beitrag that has content but is not yet published is not returned for its
                // Gliederung. Only after WikiPublishContent do the content and the Schlagworte set
                // above come back.
                Assert.Null(await client.WikiGetBeitragByGliederung(gliederung));
                Assert.True(await client.WikiPublishContent(beitrag));
                var gelesen = await client.WikiGetBeitragByGliederung(gliederung);
                Assert.Equal("<p>Klappe öffnen</p>", gelesen.Content);
                Assert.Equal(new[] { "Drucker", "Toner" }, gelesen.Schlagworte);

                // Arbitrary bytes; the test only checks that they come back unchanged.
                var bild = new byte[] { 137, 80, 78, 71, 1, 2, 3 };
                var link = await client.WikiStoreInlineImage("bild.png", bild, beitrag.ToString());
                // The returned link is fetched with a plain HttpClient carrying no token, so the
                // stored image must be reachable by its URL alone.
                Assert.Equal(bild, await http.GetByteArrayAsync(link));
            }
        }

        /// <summary>
        /// Payload for the vault tests; the list member checks that collections round-trip as well
        /// as plain values.
        /// </summary>
        private class Notiz
        {
            public string Titel { get; set; }
            public int Anzahl { get; set; }
            public List<string> Tags { get; set; }
        }

        [Fact]
        public async Task Vault_PersonalAndShared()
        {
            using (var demo = _server.User())
            using (var anna = _server.User("anna", "anna"))
            {
                // The title holds a quote, a newline and a backslash, so serialization must escape
                // them for the value to survive storing and reading.
                var notiz = new Notiz { Titel = "Tor \"Ost\"\nC:\\Lager", Anzahl = 3, Tags = new List<string> { "a", "b" } };
                await demo.PutInPersonalVaultAsync("notiz", notiz);
                await demo.PutInSharedVaultAsync("gemeinsam", notiz);

                var gelesen = await demo.GetFromPersonalVaultAsync<Notiz>("notiz");
                Assert.Equal((notiz.Titel, notiz.Anzahl), (gelesen.Titel, gelesen.Anzahl));
                Assert.Equal(notiz.Tags, gelesen.Tags);
                // Listing the personal vault yields its keys, here only notiz, since the shared
                // entry is kept separately.
                Assert.Equal(new object[] { "notiz" }, await demo.ListPersonalVault());
                Assert.Equal(3, (await anna.GetFromSharedVaultAsync<Notiz>("gemeinsam")).Anzahl);
                // Another user cannot read demo's personal entry. Assert.ThrowsAsync<Exception>
                // matches only the exact type Exception, not a subclass of it.
                await Assert.ThrowsAsync<Exception>(() => anna.GetFromPersonalVaultAsync<Notiz>("notiz"));

                await demo.DeleteFromSharedVaultAsync("gemeinsam");
                // Once deleted, the shared entry is gone for other users as well.
                await Assert.ThrowsAsync<Exception>(() => anna.GetFromSharedVaultAsync<Notiz>("gemeinsam"));
                await demo.DeleteFromPersonalVaultAsync("notiz");
                await Assert.ThrowsAsync<Exception>(() => demo.GetFromPersonalVaultAsync<Notiz>("notiz"));

                await demo.PutInPersonalVaultAsync("eins", 1);
                // Clearing removes every personal key, leaving an empty list.
                await demo.ClearPersonalVault();
                Assert.Empty(await demo.ListPersonalVault());
            }
        }

        [Fact]
        public async Task Files_UploadThenDownloadByCodeAndGuid()
        {
            using (var client = _server.User())
            {
                var daten = Encoding.UTF8.GetBytes("Lieferbedingungen");
                var ticket = Guid.NewGuid();
                // Uploads address their target by a string code, either a Kunde number or a ticket
                // Guid as text. Downloads take the same target as an int or a Guid.
                Assert.True(await client.UploadFile(FileRequestType.Kunde, "501", "agb.txt", daten));
                Assert.True(await client.UploadFile(FileRequestType.Ticket, ticket.ToString(), "foto.jpg", new byte[] { 1, 2 }));

                var datei = await client.DownloadFile(FileRequestType.Kunde, 501);
                Assert.Equal(daten, datei.Data);
                // The original file name is kept together with the data.
                Assert.Equal("agb.txt", datei.Filename);
                Assert.Equal(new byte[] { 1, 2 }, (await client.DownloadFile(FileRequestType.Ticket, ticket)).Data);

                // With no file stored for this Projekt the download throws ApiException with 404,
                // even though ThrowOnUnsuccess is not set.
                var ex = await Assert.ThrowsAsync<ApiException>(() => client.DownloadFile(FileRequestType.Projekt, 1));
                Assert.Equal(HttpStatusCode.NotFound, ex.StatusCode);
            }
        }

        [Fact]
        public async Task Lieferschein_CreateWithPositionInsertUpdateLoad()
        {
            // German culture uses a comma as the decimal separator, so quantities such as 2.5 must
            // reach the server and come back unchanged whatever the current culture is.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            using (var client = _server.User())
            {
                var lieferschein = await client.LieferscheinCreate(10001, SdObjType.Kunde);
                // A freshly created Lieferschein has Code 0 until it is inserted, and it carries
                // the partner code and type passed in.
                Assert.Equal((0, 10001, SdObjType.Kunde), (lieferschein.Code, lieferschein.SdObjMemberCode, lieferschein.SdObjType));
                // LieferscheinCreatePosition returns the whole position list with the new position
                // appended, so its result replaces Positionen. The reload at the end shows both
                // positions, 2.5 and 1, in that order.
                lieferschein.Positionen = await client.LieferscheinCreatePosition(lieferschein, ErpPositionsArt.Artikel, 42, 2.5m);
                Assert.Equal(42, lieferschein.Positionen.Single().ArtikelCode);

                lieferschein.Code = await client.LieferscheinInsert(lieferschein);
                Assert.True(lieferschein.Code > 0);
                lieferschein.Positionen = await client.LieferscheinCreatePosition(lieferschein, ErpPositionsArt.Text, 0, 1);
                // The update returns the number of changed documents, 1 here.
                Assert.Equal(1, await client.LieferscheinUpdate(lieferschein));

                var geladen = await client.BzObjectLoad<Lieferschein>(lieferschein.Code);
                Assert.Equal(new[] { 2.5m, 1m }, geladen.Positionen.Select(p => p.Anzahl));
            }
        }

        [Fact]
        public async Task BzObjects_EverySupportedType_AndUnsupportedOrUnknown()
        {
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            using (var client = _server.User())
            {
                var codes = new Dictionary<BzObjType, int>();
                // Every BzObjType except Bestellanfrage goes through create, position, insert and
                // update. Bestellanfrage is checked separately below because CreateBzObject
                // rejects it with NotSupportedException.
                foreach (var typ in Enum.GetValues<BzObjType>().Where(t => t != BzObjType.Bestellanfrage))
                {
                    var beleg = await client.CreateBzObject(typ, 7, SdObjType.Lieferant);
                    Assert.Equal(typ, beleg.BzObjType);
                    beleg.Positionen = await client.BzObjectCreatePosition(beleg, ErpPositionsArt.Artikel, 5, 0.5m);
                    // The inserted code is stored on the document, so the following update targets
                    // it, and it is also kept per type for the loads below.
                    beleg.Code = codes[typ] = await client.BzObjectInsert(beleg);
                    // Changing the partner code to 8 before the update lets the loads below
                    // confirm that the update was stored.
                    beleg.SdObjMemberCode = 8;
                    Assert.Equal(1, await client.BzObjectUpdate(beleg));
                }

                var rechnung = await client.BzObjectLoad<Rechnung>(codes[BzObjType.Rechnung]);
                Assert.Equal((8, 5, 0.5m), (rechnung.SdObjMemberCode, rechnung.Positionen.Single().ArtikelCode, rechnung.Positionen.Single().Anzahl));
                Assert.Equal(8, (await client.BzObjectLoad<Angebot>(codes[BzObjType.Angebot])).SdObjMemberCode);

                await Assert.ThrowsAsync<NotSupportedException>(() => client.CreateBzObject(BzObjType.Bestellanfrage, 7, SdObjType.Kunde));
                // Loading an unknown code throws ApiException with 404.
                var ex = await Assert.ThrowsAsync<ApiException>(() => client.BzObjectLoad<Auftrag>(999));
                Assert.Equal(HttpStatusCode.NotFound, ex.StatusCode);
            }
        }

        [Fact]
        public async Task Mail_SendTestconfigSearchContactsTextmarken()
        {
            using (var client = _server.User())
            {
                await client.MailSend(new SendMailRequest { To = "eva.berg@example.com", Subject = "Termin", Body = "Hallo" });
                // A mail without a recipient is rejected, and the ApiException message carries the
                // server's error text.
                var ex = await Assert.ThrowsAsync<ApiException>(() => client.MailSend(new SendMailRequest { Subject = "Ohne Empfänger" }));
                Assert.Contains("Kein Empfänger angegeben", ex.Message);

                await client.MailTestconfig("info@example.com");
                // A value that is not a mail address makes the configuration test fail with
                // ApiException.
                await Assert.ThrowsAsync<ApiException>(() => client.MailTestconfig("kein-postfach"));

                Assert.Equal(new[] { "Eva Berg" }, (await client.MailSearchContacts("berg")).Select(c => c.Name));

                var textmarken = new Dictionary<string, string> { ["Name"] = "Eva", ["Termin"] = "Montag" };
                // Every occurrence of a placeholder is replaced, here Name twice.
                var gefuellt = await client.MailFillTextmarken(new FillHtmlTextmarkenRequest { Html = "<p>Hallo {{Name}}, bis {{Termin}}, {{Name}}</p>", Textmarken = textmarken });
                Assert.Equal("<p>Hallo Eva, bis Montag, Eva</p>", gefuellt.Html);
            }
        }
    }
}
