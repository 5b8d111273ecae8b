/*
 * Integration tests of the market endpoints. UpdateMcap adds rows fetched from the market service,
 * PublicCryptoValues lists the top ten coins with their history, and PublicCoinView gives one
 * coin's newest row and this month's history. Extra old rows are seeded with raw SQL straight into
 * CryptoValueMCap, which shows the endpoints pick the newest rows.
 */
using CryptoDataModel;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace CryptoColdWallet.Tests
{
    // against the coin-market stand-in (stubs/coinmarket.py) that run.sh starts: bitcoin ranks first, at 92000 USD x 1.52
    public class MarketTests : ApiTest
    {
        public MarketTests(WebApplicationFactory<Program> factory) : base(factory) { }

        [Fact]
        public async Task UpdateMcap_StoresTheServicesTickers()
        {
            using var db = new CryptoContext();
            // Counted first, because earlier tests and runs leave bitcoin rows behind.
            int before = db.CryptoValueMCap.Count(v => v.id == "bitcoin");

            Assert.True((await Client.GetAsync("api/Crypto/UpdateMcap")).IsSuccessStatusCode);

            // Ordering by recid, descending, puts the row just stored first.
            var stored = db.CryptoValueMCap.Where(v => v.id == "bitcoin").OrderByDescending(v => v.recid).ToList();
            Assert.Equal(before + 1, stored.Count);
            Assert.Equal((1, 139840m, "BTC"), (stored[0].rank, stored[0].price_aud, stored[0].symbol));
        }

        [Fact]
        public async Task PublicCryptoValues_GivesTopTenCoinsWithTheirHistory()
        {
            // 200 older hourly rows: the history keeps the newest
            InsertRows("bitcoin", 200, "1 hour");
            // The update runs after seeding, so the newest bitcoin row is the service's ticker
            // rather than a seeded row.
            await Client.GetAsync("api/Crypto/UpdateMcap");
            var coins = await Get("PublicCryptoValues");
            Assert.Equal(10, coins.Count());
            Assert.Equal("bitcoin", (string)coins[0]["mcap"]["id"]);
            Assert.All(coins, c => Assert.NotEmpty(c["coinHistory"]));
            // The last history point is the newest row, at the service's price, not the seeded
            // price of 1.
            Assert.Equal(139840m, (decimal)coins[0]["coinHistory"].Last()["currentValue"]);
        }

        // inserts count market rows of the coin at price 1, one step apart, the newest one step before now
        private static void InsertRows(string coin, int count, string step)
        {
            using var db = new CryptoContext();
            // ExecuteSql turns the interpolated step, coin and count into parameters, hence the
            // CAST of the step text to interval. With 200 and "1 hour", generate_series makes rows
            // 1 to 200 hours old.
            db.Database.ExecuteSql($"INSERT INTO \"CryptoValueMCap\" (\"valueDate\", id, name, symbol, rank, price_aud, market_cap_aud, last_updated) SELECT now() - g * CAST({step} AS interval), {coin}, '', '', 99, 1, 1, 1 FROM generate_series(1, {count}) g");
        }

        [Fact]
        public async Task PublicCryptoValues_IsEmptyBeforeAnyUpdate()
        {
            using (var db = new CryptoContext())
                db.Database.ExecuteSqlRaw("UPDATE \"PublicTempData\" SET jsondata = '[]'");
            Assert.Empty(await Get("PublicCryptoValues"));
        }

        [Fact]
        public async Task PublicCoinView_GivesNewestRowAndThisMonthsHistory()
        {
            // a row from this month a year ago stays out
            InsertRows("ethereum", 1, "1 year");
            await Client.GetAsync("api/Crypto/UpdateMcap");
            var view = await Get("PublicCoinView?coin=ethereum");
            // The newest row comes from the service, not from the seeded row at price 1.
            Assert.Equal(4712m, (decimal)view["mcap"]["price_aud"]);
            var history = view["coinHistory"];
            Assert.NotEmpty(history);
            // Characters 3 to 9 of valueDate are read as MM/yyyy, so every point must be in the
            // current month and year, which keeps out the row seeded a year back.
            Assert.All(history, p => Assert.Equal(DateTime.Now.ToString("MM/yyyy"), ((string)p["valueDate"]).Substring(3, 7)));
        }
    }
}
