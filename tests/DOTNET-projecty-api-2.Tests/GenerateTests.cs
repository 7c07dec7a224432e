/*
 * Checks the three generate endpoints that expand uploaded parameters and results into work rows,
 * and how the pass code gates them and the database clear. UploadParameters seeds one expert and
 * small parameter lists, so each expected count is a product of their sizes. Optimizer controls
 * are built from tester programs, so programs are generated first; tester controls come from
 * stored test results instead.
 */
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace DOTNET_projecty_api_2.Tests
{
    public class GenerateTests : ApiTest
    {
        public GenerateTests(ApiFactory factory) : base(factory)
        {
        }

        /// <summary>
        /// Sizes: 2 symbols, 2 periods, 2 total days, 2 currencies, 1 deposit, 1 leverage.
        /// </summary>
        private async Task UploadParameters()
        {
            await AddExpert("MyEA.ex5");
            await Upload("Symbols", "symbol", "EURUSD", "GBPUSD");
            await Upload("Periods", "period", "H1", "H4");
            await Upload("TotalDays", "totalDay", "30", "60");
            await Upload("Currencies", "currency", "USD", "EUR");
            await Upload("Deposits", "deposit", "10000");
            await Upload("Leverages", "leverage", "100");
        }

        [Fact]
        public async Task TesterProgramsAreOnePerExpertAndSymbol()
        {
            await UploadParameters();
            await AddExpert("OtherEA.ex5");

            // An empty passcode is accepted while no PASS_CODE is set. There is one program per
            // expert and symbol, 2 × 2 = 4, and each carries the other parameter lists joined with
            // commas.
            Assert.Equal("4", await Text("/api/TesterPrograms/generate?passcode="));

            var programs = await Rows("TesterPrograms");
            Assert.Equal(new[] { "MyEA.ex5 EURUSD", "MyEA.ex5 GBPUSD", "OtherEA.ex5 EURUSD", "OtherEA.ex5 GBPUSD" },
                programs.Select(x => x["expert"] + " " + x["symbol"]));
            Assert.Equal("USD,EUR 10000 100 H1,H4 30,60", programs[0]["currencies"] + " " + programs[0]["deposits"] + " "
                + programs[0]["leverages"] + " " + programs[0]["periods"] + " " + programs[0]["totalDays"]);
        }

        [Fact]
        public async Task OptimizerControlsAreOnePerProgramPeriodAndTotalDay()
        {
            await UploadParameters();
            // Before any tester program exists there is nothing to load.
            Assert.Equal("NotFound", await Text("/api/OptimizerControls/load"));
            await Text("/api/TesterPrograms/generate?passcode=");

            // 1 expert × 2 symbols = 2 programs, each × 2 periods × 2 total days = 8 controls; the
            // first control takes the first currency, deposit and leverage.
            Assert.Equal("8", await Text("/api/OptimizerControls/generate?passcode="));
            // a second run updates the controls it made
            await Text("/api/OptimizerControls/generate?passcode=");

            var controls = await Rows("OptimizerControls");
            Assert.Equal(8, controls.Count);
            Assert.Equal("EURUSD H1 30 USD 10000 100", string.Join(" ", new[] { "symbol", "period", "totalDay", "currency", "deposit", "leverage" }.Select(x => controls[0][x])));
            Assert.Contains("Lots=0.1||0.1||0.01||1||N", (string)controls[0]["testSetFile"]);

            // Load hands out control 1; once every control's LastTest is now, none is offered.
            var load = await Json("/api/OptimizerControls/load");
            Assert.Equal(1, (int)load["id"]);
            Sql("UPDATE OptimizerControls SET LastTest = NOW()");
            Assert.Equal("NotFound", await Text("/api/OptimizerControls/load"));
        }

        [Fact]
        public async Task TesterControlsAreOnePerExpiredResult()
        {
            await AddExpert("MyEA.ex5");
            await PostResult("MyEA", "EURUSD", Result);
            // a second result for the same test, run on another account currency
            await PostResult("MyEA", "EURUSD", Result + "Currency=EUR\r\n");
            // Fresh results yield no control. After CreateAt is moved back two days, the first run
            // reports 2 and a second run 1, yet only one control row exists for the pair.
            Assert.Equal("0", await Text("/api/TesterControls/generate?passcode="));
            Assert.Equal("NotFound", await Text("/api/TesterControls/load"));

            Sql("UPDATE TestResults SET CreateAt = CreateAt - INTERVAL 2 DAY");
            Assert.Equal("2", await Text("/api/TesterControls/generate?passcode="));
            Assert.Equal("1", await Text("/api/TesterControls/generate?passcode="));

            // one control for the test, with the currency of the set file it keeps
            var control = (await Rows("TesterControls")).Single();
            // The later result's Currency=EUR is kept, and its Lots=0.2 replaces only the first
            // field of the set file's Lots line.
            Assert.Contains("Currency=EUR", (string)control["testSetFile"]);
            Assert.Equal("MyEA.ex5 EURUSD H1 60 EUR 10000 100", string.Join(" ", new[] { "expert", "symbol", "period", "totalDay", "currency", "deposit", "leverage" }.Select(x => control[x])));
            Assert.Contains("Lots=0.2||0.1||0.01||1||N", (string)control["testSetFile"]);
            Assert.Equal(1, (int)(await Json("/api/TesterControls/load"))["id"]);
        }

        [Fact]
        public async Task WrongPasscodeIsRefused()
        {
            await UploadParameters();
            // with no pass code set, the database is not cleared
            Assert.Equal("Wrong Passcode!", await Text("/api/Services/ClearDatabase/any"));
            // A pass code is set from none without a passcode; changing it needs the old one,
            // passed here through the unencoded query value.
            Assert.Equal("VALUE_CREATED", await Setting("PASS_CODE", "secret"));
            // a set pass code changes only for whoever gives it
            Assert.Equal("Wrong Passcode!", await Setting("PASS_CODE", "other"));
            Assert.Equal("VALUE_UPDATED", await Setting("PASS_CODE", "secret&passcode=secret"));

            // Each generate endpoint answers -1 on a wrong code and writes nothing.
            Assert.Equal("-1", await Text("/api/TesterPrograms/generate?passcode=wrong"));
            Assert.Equal("-1", await Text("/api/OptimizerControls/generate?passcode=wrong"));
            Assert.Equal("-1", await Text("/api/TesterControls/generate?passcode=wrong"));
            Assert.Equal("Wrong Passcode!", await Text("/api/Services/ClearDatabase/wrong"));
            Assert.Empty(await Rows("TesterPrograms"));

            // With the right code, 1 expert × 2 symbols = 2 programs. The clear then empties the
            // tables and ValuePairs, the pass code included.
            Assert.Equal("2", await Text("/api/TesterPrograms/generate?passcode=secret"));
            Assert.Equal("Database was cleared", await Text("/api/Services/ClearDatabase/secret"));
            Assert.Empty(await Rows("TesterPrograms"));
            Assert.Equal(0L, Sql("SELECT COUNT(*) FROM ValuePairs"));
        }
    }
}
