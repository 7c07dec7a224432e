/*
 * Exercises settings stored as name/value pairs, their refusal of empty values, and the timed
 * cleaners that delete results and experts outside the policy. The last five entries of Settings
 * are the cleaners' intervals, taken by index, so the list's order matters.
 */
using System;
using System.Threading.Tasks;
using Xunit;

namespace DOTNET_projecty_api_2.Tests
{
    public class ServicesTests : ApiTest
    {
        private static readonly string[] Settings =
        {
            "VERSION", "PASS_CODE", "POST_HEADER", "GET_HEADER", "WAIT_NEW_RESULT_DAY", "WAIT_EMPTY_RESULT_HR",
            "REQUEST_DOWNLOAD_ALLSYMBOLS", "REQUEST_UPLOAD_ALLSYMBOLS", "REQUEST_SHUTDOWN_TERMINAL_ID",
            "RESULT_MIN_REQUIRE_TRADE_PER_MONTH", "RESULT_MIN_REQUIRE_RETURN_PER_MONTH", "RESULT_MAX_REQUIRE_DRAWDOWN",
            "RESULT_LIFE_DAY", "RESULT_OFFSET_LIFE_DAY", "RESULT_REQUIRE_TOTAL_DAY", "RESULT_OFFSET_REQUIRE_TOTAL_DAY",
            "CYCLE_DELETE_EMPTY_EXPERT_HOURS_INTERVAL", "CYCLE_DELETE_RESULTS_EXPIRED_HOURS_INTERVAL",
            "CYCLE_DELETE_LOWER_RESULT_TRADE_PER_MONTH_HOURS_INTERVAL", "CYCLE_DELETE_HIGHER_RESULT_DRAWDOWN_INTERVAL",
            "CYCLE_DELETE_LOWER_RESULT_RETURN_PER_MONTH_HOURS_INTERVAL"
        };

        public ServicesTests(ApiFactory factory) : base(factory)
        {
        }

        [Fact]
        public async Task EachSettingIsStoredInValuePairs()
        {
            foreach (var name in Settings)
            {
                // A new name answers VALUE_CREATED and a repeat VALUE_UPDATED; for names other
                // than PASS_CODE the extra passcode parameter makes no difference.
                Assert.Equal("VALUE_CREATED", await Setting(name, "5"));
                // the pass code changes only with the one it replaces
                Assert.Equal("VALUE_UPDATED", await Setting(name, "6&passcode=5"));
                // Settings with no terminal are stored with the text 'NULL' as terminalID.
                Assert.Equal("6", Sql("SELECT Value FROM ValuePairs WHERE Name = @p0 AND terminalID = 'NULL'", name));
            }
            // POST_BODY takes its value as a JSON string in the body rather than from the query.
            Assert.Equal("VALUE_CREATED", await (await PostJson("/api/Services/POST_BODY", "\"STAT_PROFIT=1\"")).Content.ReadAsStringAsync());
            Assert.Equal("STAT_PROFIT=1", Sql("SELECT Value FROM ValuePairs WHERE Name = 'POST_BODY'"));
            // Version reports the stored VERSION value, here 6.
            Assert.Equal("6", await Text("/api/Services/Version"));
        }

        [Fact]
        public async Task EmptySettingIsNoRequest()
        {
            // Empty and blank values (%20 decodes to a space) answer NO_REQUEST and store no row.
            Assert.Equal("NO_REQUEST", await Setting("VERSION", ""));
            Assert.Equal("NO_REQUEST", await Setting("WAIT_NEW_RESULT_DAY", "%20"));
            Assert.Equal("NO_REQUEST", await (await PostJson("/api/Services/POST_BODY", "\" \"")).Content.ReadAsStringAsync());
            Assert.Equal(0L, Sql("SELECT COUNT(*) FROM ValuePairs"));
        }

        [Fact]
        public async Task CleanersActOnceTheirIntervalHasPassed()
        {
            // The empty-named expert and its tester program are what ClearEmptyExpertName must
            // remove.
            await AddExpert("MyEA.ex5");
            await AddExpert("");
            await PostJson("/api/TesterPrograms/page?value=0", "[{\"programId\":1,\"expert\":\"MyEA.ex5\"},{\"programId\":2,\"expert\":\"\"}]");
            string Row(int id, double ret, double dd, int trade, int age)
            {
                // Every row has 60 test days; age moves createAt back by whole days, written in
                // sortable local-time form.
                return $"{{\"id\":{id},\"returnPerMonth\":{ret},\"drawDown\":{dd},\"trade\":{trade},\"testDay\":60,\"createAt\":\"{DateTime.Now.AddDays(-age):s}\"}}";
            }
            // Row 1 meets every limit set below; rows 2 to 5 each fail one: 10 days old, 2 trades,
            // 50 drawdown, 0.1 return.
            await PostJson("/api/TestResults/page?value=0", "[" + Row(1, 2, 5, 40, 0) + "," + Row(2, 2, 5, 40, 10) + ","
                + Row(3, 2, 5, 2, 0) + "," + Row(4, 2, 50, 40, 0) + "," + Row(5, 0.1, 5, 40, 0) + "]");
            var cleaners = new[] { "ClearEmptyExpertName", "ClearExpiry", "ClearLowTrade", "ClearHighDD", "ClearLowReturn" };
            // Indexes 16 to 20 are the five CYCLE_ interval settings, each set to 1.
            foreach (var name in Settings[16..])
            {
                await Setting(name, "1");
            }

            foreach (var cleaner in cleaners)
            {
                await Get("/api/Services/" + cleaner);
            }
            // Nothing is deleted yet: the intervals were only just written.
            Assert.Equal(5L, Sql("SELECT COUNT(*) FROM TestResults"));
            Assert.Equal(2L, Sql("SELECT COUNT(*) FROM Experts"));

            // with no life day and no drawdown limit set, their cleaners keep every result
            Sql("UPDATE ValuePairs SET Last = Last - INTERVAL 2 HOUR");
            // With Last 2 hours back, an interval of 1 has passed, so these two cleaners run.
            await Get("/api/Services/ClearExpiry");
            await Get("/api/Services/ClearHighDD");
            Assert.Equal(5L, Sql("SELECT COUNT(*) FROM TestResults"));

            await Setting("RESULT_LIFE_DAY", "5");
            await Setting("RESULT_MIN_REQUIRE_TRADE_PER_MONTH", "5");
            await Setting("RESULT_MAX_REQUIRE_DRAWDOWN", "20");
            await Setting("RESULT_MIN_REQUIRE_RETURN_PER_MONTH", "1");
            // Moved back again so each cleaner acts under the new limits: life 5 days removes row
            // 2, 5 trades row 3, 20 drawdown row 4, 1 return row 5.
            Sql("UPDATE ValuePairs SET Last = Last - INTERVAL 2 HOUR");
            foreach (var cleaner in cleaners)
            {
                await Get("/api/Services/" + cleaner);
            }
            // GROUP_CONCAT of the one id left is the text "1"; the empty-named expert is gone from
            // both Experts and TesterPrograms.
            Assert.Equal("1", Sql("SELECT GROUP_CONCAT(ID) FROM TestResults"));
            Assert.Equal("MyEA.ex5", Sql("SELECT GROUP_CONCAT(ExpertName) FROM Experts"));
            Assert.Equal("MyEA.ex5", Sql("SELECT GROUP_CONCAT(Expert) FROM TesterPrograms"));
        }
    }
}
