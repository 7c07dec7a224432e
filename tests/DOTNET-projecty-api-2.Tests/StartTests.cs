/*
 * Covers start-up: a first request makes the server build its data database, Swagger is served,
 * the tester option lists come from ComboKeys, and market tables live in their own database. Each
 * test starts with both databases dropped by the base constructor.
 */
using System.Threading.Tasks;
using DOTNET_projecty_api_2.Libraries;
using Xunit;

namespace DOTNET_projecty_api_2.Tests
{
    public class StartTests : ApiTest
    {
        public StartTests(ApiFactory factory) : base(factory)
        {
        }

        [Fact]
        public async Task ServerCreatesItsDatabaseAndServesSwagger()
        {
            // The default version text while no VERSION setting exists; this first request also
            // builds the schema checked next.
            Assert.Equal("Version 2.0", await Text("/api/Services/Version"));
            // Sql connects to the data database, so DATABASE() names it.
            Assert.Equal(1L, Sql("SELECT COUNT(*) FROM information_schema.TABLES WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'TradingParameters'"));

            var page = await Get("/swagger/index.html");
            Assert.True(page.IsSuccessStatusCode);
            Assert.Contains("swagger-ui", await page.Content.ReadAsStringAsync());
            Assert.Contains("/api/Values2", await Text("/swagger/v1/swagger.json"));
        }

        [Fact]
        public void ComboKeysListTheTesterOptionsFromTheEnums()
        {
            // ComboKeys is built directly, with no server or database involved.
            var keys = new ComboKeys();

            Assert.Equal(new[] { "Zero_latency_ideal_execution" }, keys.Delays);
            Assert.Equal(new[] { "Every_tick", "Open_prices_only" }, keys.Modeling);
            Assert.Equal(new[] { "Slow_complete_algorithm" }, keys.OptimizationsSlowComplete);
            Assert.Equal(new[] { "Disabled" }, keys.OptimizationsDisable);
            Assert.Equal(new[] { "Balance_max", "Profit_Factor_max", "Expected_Payoff_max", "Drawdown_min",
                "Recovery_Factor_max", "Sharpe_Ratio_max", "Custom_max", "Complex_Criterion_max" }, keys.Criterias);
        }

        [Theory]
        [InlineData("Products")]
        [InlineData("Solutions")]
        public async Task MarketListsLiveInTheirOwnDatabase(string table)
        {
            // A request first, so the server has built its databases before the list is read.
            await Text("/api/Services/Version");
            Assert.Equal("[]", await Text($"/api/{table}/list"));
            // Add answers with the new id, 1; posting a list with id 1 renames that row, as the
            // read back shows.
            Assert.Equal("1", await (await PostJson($"/api/{table}/add", "{\"name\":\"Robot\"}")).Content.ReadAsStringAsync());
            Assert.Equal("1", await (await PostJson($"/api/{table}/list", "[{\"id\":1,\"name\":\"Robot 2\"}]")).Content.ReadAsStringAsync());

            Assert.Equal("[{\"id\":1,\"name\":\"Robot 2\"}]", await Text($"/api/{table}/list"));
            // The table exists by name in the market schema only.
            Assert.Equal(1L, Sql($"SELECT COUNT(*) FROM information_schema.TABLES WHERE TABLE_SCHEMA = '{ApiFactory.MarketDatabase}' AND TABLE_NAME = @p0", table));
            Assert.Equal(0L, Sql($"SELECT COUNT(*) FROM information_schema.TABLES WHERE TABLE_SCHEMA = '{ApiFactory.DataDatabase}' AND TABLE_NAME = @p0", table));
        }
    }
}
