/*
 * Integration tests of the portfolio endpoints: coin list, buying and selling, held values,
 * statistics and the per-holding coin view. Each test makes its own user and its own coin type
 * with chosen market rows, so expected figures stay exact however many other rows the database
 * holds. Most tests start from BuyFourSellOne and check the figures that one purchase, one sale
 * and two market rows produce.
 */
using System.Net;
using CryptoDataModel;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CryptoColdWallet.Tests
{
    public class PortfolioTests : ApiTest
    {
        public PortfolioTests(WebApplicationFactory<Program> factory) : base(factory) { }

        // a coin type of the test's own, with a market row for each (days ago, price)
        private static string NewCoin(params (int daysAgo, decimal price)[] values)
        {
            // "test-" plus 32 hex digits; Substring(5, 6) takes the first six of those digits as
            // the symbol.
            string id = "test-" + Guid.NewGuid().ToString("N");
            using var db = new CryptoContext();
            db.CryptoType.Add(new CryptoType { id = id, name = "Test " + id, symbol = id.Substring(5, 6) });
            foreach (var (daysAgo, price) in values)
            {
                // Local time, matching the timestamp columns without time zone.
                DateTime date = DateTime.Now.AddDays(-daysAgo);
                // last_updated is the Unix seconds of the same moment, using the local offset.
                db.CryptoValueMCap.Add(new CryptoValueMCap { id = id, name = "Test", symbol = "TST", rank = 1000, price_aud = price,
                    valueDate = date, last_updated = new DateTimeOffset(date).ToUnixTimeSeconds() });
            }
            db.SaveChanges();
            return id;
        }

        /// <summary>
        /// The yyyy-MM-dd HH:mm form that AddCoin and SellCoin accept as a date.
        /// </summary>
        private static string DaysAgo(int days) => DateTime.Now.AddDays(-days).ToString("yyyy-MM-dd HH:mm");

        private Task<HttpResponseMessage> AddCoin(string token, string coin, string pdate, string qnt = "4", string price = "100")
        {
            return Post("AddCoin", new mdlCoinPurchase { tokenstring = token, coin = coin, pdate = pdate, qnt = qnt, price = price });
        }

        private Task<HttpResponseMessage> SellCoin(string token, int holdingId)
        {
            // Every sale is 1 at 120, dated ten days ago.
            return Post("SellCoin", new mdlCoinSale { tokenstring = token, holdingId = holdingId, sdate = DaysAgo(10), qnt = "1", price = "120" });
        }

        // buys 4 at 100 thirty days ago and sells 1 at 120 ten days ago; the coin stood at 140 twenty days ago and stands at 150 now
        private async Task<(string token, int holdingId)> BuyFourSellOne()
        {
            string token = (string)(await LogIn())["tokenstring"];
            Assert.Equal(HttpStatusCode.OK, (await AddCoin(token, NewCoin((20, 140), (0, 150)), DaysAgo(30))).StatusCode);
            // The user's only holding, read from the first CryptoValues row.
            int holdingId = (int)(await Get("CryptoValues?tokenstring=" + token))[0]["holdingid"];
            Assert.Equal(HttpStatusCode.OK, (await SellCoin(token, holdingId)).StatusCode);
            return (token, holdingId);
        }

        private static void AssertPoints(JToken history, params (decimal value, decimal profit)[] expected)
        {
            // Sorting by value makes the check independent of the order the endpoint gives the
            // points.
            var points = history.Select(p => ((decimal)p["currentValue"], (decimal)p["profit"])).OrderBy(p => p.Item1);
            Assert.Equal(expected, points);
        }

        [Fact]
        public async Task CoinList_GivesCoinTypesByName()
        {
            // Only the relative order of four known names is checked, because the tests keep
            // adding "Test ..." coins.
            var names = (await Get("CoinList")).Select(c => (string)c["name"]).ToList();
            Assert.True(names.IndexOf("Bitcoin") < names.IndexOf("Bitcoin Cash"));
            Assert.True(names.IndexOf("Bitcoin Cash") < names.IndexOf("Ethereum"));
            Assert.True(names.IndexOf("Ethereum") < names.IndexOf("Ripple"));
        }

        [Fact]
        public async Task AddCoin_FirstPurchaseOnEmptyTablesCreatesTheAccount_NextOneUsesIt()
        {
            // Empties accounts, holdings and sales for every user, so the first purchase meets
            // empty tables.
            using (var db = new CryptoContext())
                db.Database.ExecuteSqlRaw("TRUNCATE \"accMaster\", \"CryptoHolding\", \"CryptoSales\"");
            var login = await LogIn();
            string token = (string)login["tokenstring"];
            string coin = NewCoin();

            Assert.Equal(HttpStatusCode.OK, (await AddCoin(token, coin, DaysAgo(1))).StatusCode);
            // A second purchase must reuse the account; Single below fails if two were made.
            Assert.Equal(HttpStatusCode.OK, (await AddCoin(token, coin, DaysAgo(1))).StatusCode);

            using (var db = new CryptoContext())
            {
                var account = db.accMaster.Single(a => a.Client == (int)login["id"]);
                Assert.Equal(5, account.AccType);
                // Both purchases are separate holdings on the one account.
                Assert.Equal(2, db.CryptoHolding.Count(h => h.AccNo == account.AccNo && h.CointType == coin));
            }
            // a coin with no market row yet is worth 0
            var holdings = await Get("CryptoValues?tokenstring=" + token);
            Assert.Equal(2, holdings.Count());
            Assert.All(holdings, h => Assert.Equal(0m, (decimal)h["currentValue"]));
        }

        [Fact]
        public async Task AddCoin_RefusesMissingTokenAndBadDate()
        {
            string token = (string)(await LogIn())["tokenstring"];

            var noToken = await AddCoin("", "bitcoin", DaysAgo(1));
            Assert.Equal(HttpStatusCode.BadRequest, noToken.StatusCode);
            // An empty token gives "invalid data", while a date that won't parse gives "save
            // failed", so the message shows which check refused.
            Assert.Equal("invalid data", await noToken.Content.ReadAsStringAsync());

            var badDate = await AddCoin(token, "bitcoin", "not a date");
            Assert.Equal(HttpStatusCode.BadRequest, badDate.StatusCode);
            Assert.Equal("save failed", await badDate.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task SellCoin_SellsOwnHolding_RefusesAnotherClients()
        {
            var (token, holdingId) = await BuyFourSellOne();
            // 4 bought minus 1 sold leaves 3.
            Assert.Equal(3m, (decimal)(await Get("CryptoValues?tokenstring=" + token))[0]["qnty"]);

            string other = (string)(await LogIn())["tokenstring"];
            // The other user holds a coin too, so the refusal comes from ownership, not from
            // having no holdings.
            await AddCoin(other, "bitcoin", DaysAgo(1));
            var refused = await SellCoin(other, holdingId);
            Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
            Assert.Equal("save failed", await refused.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task CryptoValues_GivesHeldValueAndProfit()
        {
            var (token, _) = await BuyFourSellOne();
            var holding = (await Get("CryptoValues?tokenstring=" + token)).Single();
            // 3 held: a purchase value of 3 × 100 = 300 and a current value of 3 × 150 = 450, so a
            // profit of 150, which is 150 / 300 = 0.5.
            Assert.Equal(150m, (decimal)holding["latestvalue"]);
            Assert.Equal(300m, (decimal)holding["purchaseValue"]);
            Assert.Equal(450m, (decimal)holding["currentValue"]);
            Assert.Equal(150m, (decimal)holding["profitValue"]);
            Assert.Equal(0.5m, (decimal)holding["profitPerc"]);
        }

        [Fact]
        public async Task CryptoStats_GivesHeldSoldAndTotalProfitOverFourteenDays()
        {
            var (token, _) = await BuyFourSellOne();
            var stats = await Get("CryptoStats?tokenstring=" + token);
            // The total is the value still held, 450.
            Assert.Equal(450m, (decimal)stats["totalValue"]);
            var coin = stats["coinStats"].Single();
            Assert.Equal(new[] { 3m, 300m, 450m, 150m }, new[] { "qnty", "purchasevalue", "currentValue", "profit" }.Select(k => (decimal)coin[k]));
            // Over fourteen days only the market row from now falls in: 3 × 150 = 450, a profit of
            // 150.
            AssertPoints(stats["coinHistory"], (450m, 150m));

            var totals = stats["cstats"];
            // Sold: 1 × 120 = 120 against 1 × 100 = 100, so 20 and 0.2. Invested: 4 × 100 = 400.
            // Total profit: 150 + 20 = 170, and 170 / 400 = 0.425.
            var expected = new Dictionary<string, decimal> {
                ["hold_val"] = 450, ["hold_Purchased"] = 300, ["hold_profit"] = 150, ["hold_profitperc"] = 0.5m,
                ["sold_val"] = 120, ["sold_Purchased"] = 100, ["sold_profit"] = 20, ["sold_profitperc"] = 0.2m,
                ["tot_invested"] = 400, ["tot_profit"] = 170, ["tot_profitperc"] = 0.425m };
            Assert.All(expected, e => Assert.Equal(e.Value, (decimal)totals[e.Key]));
        }

        [Fact]
        public async Task CryptoStatsPeriod_CoversTheGivenDays()
        {
            var (token, _) = await BuyFourSellOne();
            var stats = await Get("CryptoStatsPeriod?tokenstring=" + token + "&NoDays=30");
            // Thirty days also take in the row from twenty days ago: 3 × 140 = 420, a profit of
            // 120. The point uses the quantity held now, not the 4 held then.
            AssertPoints(stats["coinHistory"], (420m, 120m), (450m, 150m));
        }

        [Fact]
        public async Task GetCoinView_GivesMarketHistoryAndTransactionsWithSaleProfit()
        {
            var (token, holdingId) = await BuyFourSellOne();
            // GetCoinView is a POST whose body carries the holding id.
            var view = await Read(await Post("GetCoinView", new CryptoCoinViewParam { tokenstring = token, holdingid = holdingId }));
            Assert.Equal(150m, (decimal)view["mcap"]["price_aud"]);
            // The coin's market prices come in date order, not sorted here.
            Assert.Equal(new[] { 140m, 150m }, view["coinHistory"].Select(p => (decimal)p["currentValue"]));
            AssertPoints(view["coinPortFolioHistory"], (420m, 120m), (450m, 150m));

            // The purchase comes first and the sale second.
            var buy = view["transactions"][0];
            var sale = view["transactions"][1];
            Assert.Equal((1, 4m, 100m), ((int)buy["buysell"], (decimal)buy["qnty"], (decimal)buy["price"]));
            // Sale profit is 1 × (120 − 100) = 20, and 20 / 100 = 0.2.
            Assert.Equal((0, 1m, 120m, 20m, 0.2m), ((int)sale["buysell"], (decimal)sale["qnty"], (decimal)sale["price"], (decimal)sale["profit"], (decimal)sale["profitperc"]));
        }
    }
}
