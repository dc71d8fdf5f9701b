/*
 * Integration tests for Kunde records through ApiClient: the full insert, read, update, query,
 * count and delete cycle, and the separation of data by Mandant.
 */
using System.Linq;
using System.Threading.Tasks;
using valmetra.Standard.Global.API.FilterStructs;
using valmetra.Standard.Global.Entities.Stammdaten;
using Xunit;

namespace valmetra.Standard.Api.Client.Tests
{
    public class KundeTests : IClassFixture<StandInFixture>
    {
        private readonly StandInFixture _server;

        public KundeTests(StandInFixture server)
        {
            _server = server;
        }

        [Fact]
        public async Task Kunden_InsertReadUpdateQueryCountDelete()
        {
            using (var client = _server.User())
            {
                Assert.True(await client.KundeInsert(new Kunde { Code = 501, Name = "Muster GmbH" }));
                Assert.True(await client.KundeInsert(new Kunde { Code = 502, Name = "Beispiel AG" }));
                // Inserting a second Kunde with an existing Code returns false instead of
                // overwriting the first one.
                Assert.False(await client.KundeInsert(new Kunde { Code = 501, Name = "Doppelt" }));

                Assert.Equal("Muster GmbH", (await client.KundeByCode(501)).Name);
                Assert.True(await client.KundeUpdate(new Kunde { Code = 501, Name = "Muster KG" }));
                // The query returns the stored Kunden in insertion order, with the update applied.
                Assert.Equal(new[] { "Muster KG", "Beispiel AG" }, (await client.KundeQuery(new Filter())).Select(k => k.Name));
                Assert.Equal(2, await client.KundeCount(new Filter()));

                Assert.True(await client.KundeDeleteByCode(502));
                Assert.Null(await client.KundeByCode(502));
                // Deleting a code that is already gone returns false.
                Assert.False(await client.KundeDeleteByCode(502));
            }
        }

        [Fact]
        public async Task Kunden_AreKeptPerMandant()
        {
            // The same login on Mandant 2 must not see a Kunde inserted under Mandant 1, neither
            // in queries nor by code.
            using (var mandant1 = _server.User())
            using (var mandant2 = _server.User(mandant: 2))
            {
                Assert.True(await mandant1.KundeInsert(new Kunde { Code = 601, Name = "Nur Mandant 1" }));

                Assert.DoesNotContain(await mandant2.KundeQuery(new Filter()), k => k.Code == 601);
                Assert.Null(await mandant2.KundeByCode(601));
            }
        }
    }
}
