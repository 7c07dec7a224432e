/*
 * Tests the endpoints a terminal calls: posting back-test results as text or JSON, deriving return
 * and drawdown from them, serving a live expert its ranked parameters by chart number, replaying
 * the last request for the Swagger page, and helpers for the version, symbol lists and terminal
 * requests. Requests carry terminal data in raw headers, and expert names work with or without
 * .ex5.
 */
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace DOTNET_projecty_api_2.Tests
{
    public class Values2Tests : ApiTest
    {
        /// <summary>
        /// Requests with this Referer are answered from the last stored request of the same method
        /// rather than from their own headers.
        /// </summary>
        private const string Swagger = "Referer: http://localhost/swagger/index.html";

        public Values2Tests(ApiFactory factory) : base(factory)
        {
        }

        [Fact]
        public async Task PostedResultIsStoredAsTextOrJsonString()
        {
            await AddExpert("MyEA.ex5");

            var text = await Send(HttpMethod.Post, "/api/Values2", Result, "text/plain",
                "Expert: MyEA", "Symbol: GBPUSD", "Period: PERIOD_M15", "item: 7");
            // The answer is the host followed by the echoed item.
            Assert.Matches(@"^Host:\S+ Received item:7$", await text.Content.ReadAsStringAsync());
            // The bare name MyEA is answered as MyEA.ex5, and PERIOD_M15 as M15.
            Assert.Equal("MyEA.ex5 GBPUSD M15", Header(text, "Expert") + " " + Header(text, "Symbol") + " " + Header(text, "Period"));

            // The JSON endpoint takes the same text as one JSON string.
            var json = await PostResult("MyEA", "GBPUSD", System.Text.Json.JsonSerializer.Serialize(Result), "/api/Values2/2", "application/json");
            Assert.EndsWith("Received item:7", await json.Content.ReadAsStringAsync());

            var results = await Rows("TestResults");
            Assert.Equal(2, results.Count);
            foreach (var result in results)
            {
                // 300 profit on 10000 over 60 days is 3% in two months, 1.5 a month; drawdown 5.5,
                // 40 trades, 60 days.
                Assert.Equal("1.5 5.5 40 60", result["returnPerMonth"] + " " + result["drawDown"] + " " + result["trade"] + " " + result["testDay"]);
                Assert.Contains("RESULT_ROI=1.50\r\nRESULT_DD=5.50", (string)result["result"]);
                // The run set file lists the inputs as single values, with the posted Lots=0.2 in
                // place of 0.1.
                Assert.EndsWith("InpComment=My EA\r\nLots=0.2\r\nStopLoss=50\r\n", (string)result["runSetfile"]);
            }
            // the expert's set file, with the posted symbol, period and inputs
            var setFile = (string)results[0]["testSetFile"];
            Assert.Contains("[Tester]\r\nExpert=MyEA.ex5\r\nSymbol=GBPUSD\r\nPeriod=M15\r\n", setFile);
            // Only the first field of Lots changes; the remaining fields keep their set-file
            // values.
            Assert.EndsWith("[TesterInputs]\r\nInpComment=My EA\r\nLots=0.2||0.1||0.01||1||N\r\nStopLoss=50||10||5||100||Y\r\n", setFile);
            Assert.DoesNotContain("STAT_", setFile);
        }

        [Fact]
        public async Task DrawDownIsTheLargestAndReturnNeedsTestDays()
        {
            await AddExpert("MyEA.ex5");

            // on a host whose numbers take a decimal comma, the terminal's decimal points read the same
            var culture = CultureInfo.DefaultThreadCurrentCulture;
            // This culture applies to threads with no culture of their own; it is restored in
            // finally so later tests run as before.
            CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("de-DE");
            try
            {
                await PostResult("MyEA", "EURUSD", "STAT_PROFIT=300\r\nSTAT_INITIAL_DEPOSIT=10000\r\nSTAT_EQUITYDD_PERCENT=5.5\r\n"
                    + "STAT_BALANCEDD_PERCENT=7.25\r\nSTAT_EQUITY_DDREL_PERCENT=6\r\nSTAT_BALANCE_DDREL_PERCENT=3\r\n");
            }
            finally
            {
                CultureInfo.DefaultThreadCurrentCulture = culture;
            }

            var result = (await Rows("TestResults")).Single();
            // Drawdown is the largest of the four figures: 7.25 beats 6, 5.5 and 3. With no
            // STAT_TESTDAY, the return is 0.
            Assert.Equal("0 7.25", result["returnPerMonth"] + " " + result["drawDown"]);
            Assert.Contains("RESULT_ROI=0.00\r\nRESULT_DD=7.25", (string)result["result"]);
        }

        [Fact]
        public async Task PostWithoutAKnownExpertStoresNothing()
        {
            await AddExpert("MyEA.ex5");

            // No Expert header gives BAD_REQUEST, and an unknown expert is not received.
            Assert.Equal("BAD_REQUEST", await (await Send(HttpMethod.Post, "/api/Values2", Result)).Content.ReadAsStringAsync());
            Assert.DoesNotContain("Received", await (await PostResult("NoEA", "EURUSD", Result)).Content.ReadAsStringAsync());
            Assert.Empty(await Rows("TestResults"));
        }

        [Fact]
        public async Task LiveExpertGetsItsParametersByChartNumber()
        {
            await SetUpRanking();
            // New results wait 2 days and empty ones 3 hours, counted from TimeLocal.
            await Setting("WAIT_NEW_RESULT_DAY", "2");
            await Setting("WAIT_EMPTY_RESULT_HR", "3");

            // Chart 1 is the symbol ranked 1, EURUSD. The body starts with its stored result and
            // adds ProfitRange, and ExpireAt is 2026.01.01 10:00 + 2 days.
            var found = await Get("/api/Values2", "Expert: MyEA", "ChartNumber: 1", "TimeLocal: " + TimeLocal);
            var body = await found.Content.ReadAsStringAsync();
            Assert.StartsWith("STAT_PROFIT=300\r\n", body);
            Assert.Contains("ProfitRange=1", body);
            Assert.Equal("MyEA.ex5 EURUSD H1 1.5 5.5 40 60 2026.01.03 10:00 NEW_RESULT", string.Join(" ",
                new[] { "Expert", "Symbol", "Period", "ReturnPerMonth", "DrawDown", "Trade", "TestDays", "ExpireAt", "response-type" }.Select(x => Header(found, x))));

            // Chart 2 is GBPUSD, with no result: EMPTY_RESULT, expiring 3 hours after TimeLocal.
            var empty = await Get("/api/Values2", "Expert: MyEA.ex5", "ChartNumber: 2", "TimeLocal: " + TimeLocal);
            Assert.Equal("GBPUSD 2026.01.01 13:00 EMPTY_RESULT", Header(empty, "Symbol") + " " + Header(empty, "ExpireAt") + " " + Header(empty, "response-type"));

            // An unknown chart number or a missing Expert header gives BAD_REQUEST.
            Assert.Equal("BAD_REQUEST", await Text("/api/Values2", "Expert: MyEA", "ChartNumber: 9"));
            Assert.Equal("BAD_REQUEST", await Text("/api/Values2", "ChartNumber: 1"));
        }

        [Fact]
        public async Task SwaggerPageReplaysTheLastRequest()
        {
            // Nothing has been stored yet to replay.
            Assert.Equal("EMPTY_GET_HEADER", await Text("/api/Values2", Swagger));
            Assert.Equal("EMPTY_POST_HEADER", await (await Send(HttpMethod.Post, "/api/Values2", "", "text/plain", Swagger)).Content.ReadAsStringAsync());
            await SetUpRanking();

            // The post from SetUpRanking is the last one stored, so an empty Swagger post stores a
            // second, identical result.
            var replayedPost = await Send(HttpMethod.Post, "/api/Values2", "", "text/plain", Swagger);
            Assert.EndsWith("Received item:7", await replayedPost.Content.ReadAsStringAsync());
            var results = await Rows("TestResults");
            Assert.Equal(2, results.Count);
            Assert.Equal((string)results[0]["result"], (string)results[1]["result"]);

            await Get("/api/Values2", "Expert: MyEA", "ChartNumber: 1");
            var replayedGet = await Get("/api/Values2", Swagger);
            // The replayed GET answers as the chart-1 request for MyEA did.
            Assert.Equal("MyEA.ex5 NEW_RESULT", Header(replayedGet, "Expert") + " " + Header(replayedGet, "response-type"));
        }

        [Fact]
        public async Task TerminalHelpersAnswerTheTerminal()
        {
            // The default text until the VERSION setting exists.
            Assert.Equal("Version 2.0", await Text("/api/Values2/Version"));
            await Setting("VERSION", "3.1");
            Assert.Equal("3.1", await Text("/api/Values2/Version"));

            // Only entries starting with name= are kept, so EURJPY is dropped, leaving 2.
            var symbols = await Send(HttpMethod.Post, "/api/Values2/AllSymbols", "name=EURUSD,name=GBPUSD,EURJPY", "text/plain", "terminalID: T1");
            Assert.Equal("2", await symbols.Content.ReadAsStringAsync());
            Assert.Equal("EURUSD,GBPUSD", await Text("/api/Values2/AllSymbols", "terminalID: T1"));
            // a download request holds the list back once
            await Send(HttpMethod.Post, "/api/Services/REQUEST_DOWNLOAD_ALLSYMBOLS?terminalID=T1&value=true");
            Assert.Equal("EMPTY_RESULT", await Text("/api/Values2/AllSymbols", "terminalID: T1"));
            Assert.Equal("EURUSD,GBPUSD", await Text("/api/Values2/AllSymbols", "terminalID: T1"));

            // T1's first request is created and the second replaces it; T2 has none.
            Assert.Equal("VALUE_CREATED", await Text("/api/Values2/TerminalRequest/SHUTDOWN", "terminalID: T1"));
            Assert.Equal("VALUE_UPDATED", await Text("/api/Values2/TerminalRequest/RESTART", "terminalID: T1"));
            Assert.Equal("EMPTY_RESULT", await Text("/api/Values2/TerminalRequest", "terminalID: T2"));
            // A stored request is handed out once, then NO_REQUEST.
            Assert.Equal("RESTART", await Text("/api/Values2/TerminalRequest", "terminalID: T1"));
            Assert.Equal("NO_REQUEST", await Text("/api/Values2/TerminalRequest", "terminalID: T1"));
        }
    }
}
