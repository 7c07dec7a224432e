/*
 * Checks the refresh that ranks each expert's symbols into TradingParameters rows, and the
 * endpoints that read those rows. SetUpRanking seeds experts, symbols, the policy and MyEA's
 * results, then refreshes. The terminal loads return ExpireAt headers worked out from TimeLocal
 * and the waiting settings.
 */
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace DOTNET_projecty_api_2.Tests
{
    public class TradingTests : ApiTest
    {
        public TradingTests(ApiFactory factory) : base(factory)
        {
        }

        [Fact]
        public async Task RefreshRanksEveryExpertsRows()
        {
            await SetUpRanking();
            // Set after refresh; the empty row's load below expires at 10:00 + 3 h = 13:00.
            await Setting("WAIT_EMPTY_RESULT_HR", "3");

            var rows = await Rows("TradingParameters");
            // MyEA's EURUSD, with a result, ranks 1 and GBPUSD, without one, ranks 2. OtherEA has
            // no results but still gets ranges 1 and 2 in no fixed order, hence the sort.
            Assert.Equal(new[] { 1, 2, 3, 4 }, rows.Select(x => (int)x["id"]));
            Assert.Equal(new[] { "MyEA.ex5 EURUSD 1 NEW_RESULT", "MyEA.ex5 GBPUSD 2 EMPTY_RESULT" },
                rows.Where(x => (string)x["expert"] == "MyEA.ex5").Select(x => x["expert"] + " " + x["symbol"] + " " + x["profitRange"] + " " + x["responseType"]));
            Assert.Equal(new[] { 1, 2 }, rows.Where(x => (string)x["expert"] == "OtherEA.ex5").Select(x => (int)x["profitRange"]).OrderBy(x => x));

            Assert.Equal(3, (int)(await Json("/api/TradingParameters/detail?id=3"))["id"]);
            Assert.Equal(2, (int)(await Json("/api/TradingParameters/detailprofitrange?id=2"))["profitRange"]);

            // The body is the stored result and its figures come as headers; with
            // WAIT_NEW_RESULT_DAY unset, ExpireAt is one day after TimeLocal.
            var load = await Get("/api/TradingParameters/load?id=1", "TimeLocal: " + TimeLocal);
            Assert.Contains("STAT_PROFIT=300", await load.Content.ReadAsStringAsync());
            Assert.Equal("MyEA.ex5 EURUSD 1.5 2026.01.02 10:00 NEW_RESULT", string.Join(" ",
                new[] { "Expert", "Symbol", "ReturnPerMonth", "ExpireAt", "response-type" }.Select(x => Header(load, x))));
            var empty = await Get("/api/TradingParameters/load?id=2", "TimeLocal: " + TimeLocal);
            // A row without a result returns only its profit range; the suffix match accepts
            // either expert's name.
            Assert.Equal("ProfitRange=2\r\n", await empty.Content.ReadAsStringAsync());
            Assert.EndsWith("EA.ex5 2026.01.01 13:00 EMPTY_RESULT", Header(empty, "Expert") + " " + Header(empty, "ExpireAt") + " " + Header(empty, "response-type"));

            // Missing ids answer NotFound as text.
            Assert.Equal("NotFound", await Text("/api/TradingParameters/detail?id=9"));
            Assert.Equal("NotFound", await Text("/api/TradingParameters/detailprofitrange?id=9"));
            Assert.Equal("NotFound", await Text("/api/TradingParameters/load?id=9"));
        }

        [Fact]
        public async Task RefreshTakesTheBestResultInsideThePolicy()
        {
            // The second EURUSD result, 600 on 10000 over 60 days or 3% a month, is inside the
            // policy and the best. Each GBPUSD result fails one rule: 30 drawdown over 20, 5
            // trades in two months (2.5 a month) under 5, 30 days outside 60±10, and 100 profit
            // (0.5 a month) under 1.
            await SetUpRanking(
                "EURUSD STAT_PROFIT=300\r\nSTAT_TESTDAY=60\r\nSTAT_INITIAL_DEPOSIT=10000\r\nSTAT_TRADES=40\r\nSTAT_EQUITYDD_PERCENT=5\r\n",
                "EURUSD STAT_PROFIT=600\r\nSTAT_TESTDAY=60\r\nSTAT_INITIAL_DEPOSIT=10000\r\nSTAT_TRADES=40\r\nSTAT_EQUITYDD_PERCENT=5\r\n",
                "GBPUSD STAT_PROFIT=900\r\nSTAT_TESTDAY=60\r\nSTAT_INITIAL_DEPOSIT=10000\r\nSTAT_TRADES=40\r\nSTAT_EQUITYDD_PERCENT=30\r\n",
                "GBPUSD STAT_PROFIT=900\r\nSTAT_TESTDAY=60\r\nSTAT_INITIAL_DEPOSIT=10000\r\nSTAT_TRADES=5\r\nSTAT_EQUITYDD_PERCENT=5\r\n",
                "GBPUSD STAT_PROFIT=900\r\nSTAT_TESTDAY=30\r\nSTAT_INITIAL_DEPOSIT=10000\r\nSTAT_TRADES=40\r\nSTAT_EQUITYDD_PERCENT=5\r\n",
                "GBPUSD STAT_PROFIT=100\r\nSTAT_TESTDAY=60\r\nSTAT_INITIAL_DEPOSIT=10000\r\nSTAT_TRADES=40\r\nSTAT_EQUITYDD_PERCENT=5\r\n");

            var rows = (await Rows("TradingParameters")).Where(x => (string)x["expert"] == "MyEA.ex5");
            // With no GBPUSD result kept, its return stays 0 and its type is EMPTY_RESULT.
            Assert.Equal(new[] { "EURUSD 3 1 NEW_RESULT", "GBPUSD 0 2 EMPTY_RESULT" },
                rows.Select(x => x["symbol"] + " " + x["returnPerMonth"] + " " + x["profitRange"] + " " + x["responseType"]));
        }
    }
}
