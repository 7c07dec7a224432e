/*
 * Runs the real web application in memory against two MySQL test databases and drives it through
 * HTTP requests and direct SQL. The factory replaces both connection strings. One factory instance
 * is shared by every class in the "api" collection, and parallel runs are off, so tests use the
 * same server one at a time. Each test's constructor drops both databases before it creates its
 * client. The helpers send raw "Name: value" headers, seed experts, parameter tables and settings,
 * and read tables back as JSON pages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using MySqlConnector;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DOTNET_projecty_api_2.Tests
{
    // The real Program, pointed at databases of the tests' own.
    public class ApiFactory : WebApplicationFactory<Program>
    {
        /// <summary>
        /// Ends in "Database=" so a database name can be appended; with an empty name, Run connects
        /// to the server with no default database, which the drops in the constructor need.
        /// </summary>
        public const string ServerConnection = "Server=localhost;Port=3306;User=user;Password=password;Database=";
        public const string DataDatabase = "projecty_test";
        public const string MarketDatabase = "projecty_market_test";

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            // Later configuration sources win over earlier ones, so these keys point both contexts
            // at the test databases and quieten logging.
            builder.ConfigureAppConfiguration((context, config) =>
            {
                config.AddInMemoryCollection(new Dictionary<string, string>
                {
                    ["ConnectionStrings:DataContext"] = ServerConnection + DataDatabase,
                    ["ConnectionStrings:MarketContext"] = ServerConnection + MarketDatabase,
                    ["Logging:LogLevel:Default"] = "Warning"
                });
            });
        }
    }

    [CollectionDefinition("api")]
    public class ApiCollection : ICollectionFixture<ApiFactory>
    {
    }

    [Collection("api")]
    public abstract class ApiTest
    {
        /// <summary>
        /// Terminal-local time sent in the TimeLocal header; ExpireAt headers are computed from it,
        /// e.g. 3 hours of WAIT_EMPTY_RESULT_HR give 2026.01.01 13:00.
        /// </summary>
        public const string TimeLocal = "2026.01.01 10:00";

        // An MT5 .set file as a terminal saves it.
        public const string SetFile = "[Tester]\r\nExpert=MyEA.ex5\r\nSymbol=EURUSD\r\nPeriod=H1\r\nOptimization=0\r\nModel=1\r\n"
            + "FromDate=2024.01.01\r\nToDate=2024.03.01\r\nForwardMode=0\r\nDeposit=10000\r\nCurrency=USD\r\nProfitInPips=0\r\n"
            + "Leverage=100\r\nExecutionMode=0\r\nOptimizationCriterion=0\r\n[TesterInputs]\r\nInpComment=My EA\r\nLots=0.1||0.1||0.01||1||N\r\n"
            + "StopLoss=50||10||5||100||Y\r\n";

        // A back-test result as a terminal posts it.
        public const string Result = "STAT_PROFIT=300\r\nSTAT_TESTDAY=60\r\nSTAT_INITIAL_DEPOSIT=10000\r\nSTAT_TRADES=40\r\n"
            + "STAT_EQUITYDD_PERCENT=5.5\r\nLots=0.2\r\n";

        protected readonly HttpClient Client;

        /// <summary>
        /// xUnit builds a new instance for each test, so this runs before every test. Pools are
        /// cleared after the drop so no connection opened before it is handed out again; the tables
        /// return only once the server handles a request.
        /// </summary>
        protected ApiTest(ApiFactory factory)
        {
            Run("", $"DROP DATABASE IF EXISTS {ApiFactory.DataDatabase}; DROP DATABASE IF EXISTS {ApiFactory.MarketDatabase};");
            MySqlConnection.ClearAllPools();
            Client = factory.CreateClient();
        }

        private static object Run(string database, string sql, params object[] values)
        {
            using (var connection = new MySqlConnection(ApiFactory.ServerConnection + database))
            {
                connection.Open();
                using (var command = new MySqlCommand(sql, connection))
                {
                    for (int i = 0; i < values.Length; i++)
                    {
                        command.Parameters.AddWithValue("@p" + i, values[i]);
                    }
                    return command.ExecuteScalar();
                }
            }
        }

        protected static object Sql(string sql, params object[] values)
        {
            return Run(ApiFactory.DataDatabase, sql, values);
        }

        /// <summary>
        /// Headers are split at the first ": " only, so a value may hold more colons, as the
        /// Referer URL does; a header without ": " makes pair[1] throw IndexOutOfRangeException.
        /// TryAddWithoutValidation passes names such as "page-size" through as given.
        /// </summary>
        protected async Task<HttpResponseMessage> Send(HttpMethod method, string url, string body = null, string contentType = "text/plain", params string[] headers)
        {
            var request = new HttpRequestMessage(method, url);
            if (body != null)
            {
                request.Content = new StringContent(body, Encoding.UTF8, contentType);
            }
            foreach (var header in headers)
            {
                var pair = header.Split(": ", 2);
                request.Headers.TryAddWithoutValidation(pair[0], pair[1]);
            }
            return await Client.SendAsync(request);
        }

        protected Task<HttpResponseMessage> Get(string url, params string[] headers)
        {
            return Send(HttpMethod.Get, url, null, null, headers);
        }

        protected Task<HttpResponseMessage> PostJson(string url, string json)
        {
            return Send(HttpMethod.Post, url, json, "application/json");
        }

        /// <summary>
        /// Reads the body whatever the status, so answers such as NotFound or BAD_REQUEST are
        /// checked by their text.
        /// </summary>
        protected async Task<string> Text(string url, params string[] headers)
        {
            return await (await Get(url, headers)).Content.ReadAsStringAsync();
        }

        protected async Task<JsonNode> Json(string url, params string[] headers)
        {
            return JsonNode.Parse(await Text(url, headers));
        }

        protected static string Header(HttpResponseMessage response, string name)
        {
            return response.Headers.TryGetValues(name, out var values) ? values.First() : null;
        }

        /// <summary>
        /// The value goes into the query unencoded, so "6&amp;passcode=5" adds a passcode parameter
        /// and "%20" arrives as a space.
        /// </summary>
        protected async Task<string> Setting(string name, string value)
        {
            var response = await Send(HttpMethod.Post, $"/api/Services/{name}?value={value}");
            return await response.Content.ReadAsStringAsync();
        }

        // An expert goes in by SQL, as the README shows.
        protected async Task AddExpert(string name)
        {
            // The data database was dropped by the constructor; this request lets the server
            // create it again so the Experts table exists before the INSERT.
            await Get("/api/Services/Version");
            Sql("INSERT INTO Experts (ExpertName, SetFile) VALUES (@p0, @p1)", name, Encoding.UTF8.GetBytes(SetFile));
        }

        protected async Task Upload(string table, string field, params string[] names)
        {
            // Ids run 1..n in order and names are not JSON-escaped; value=0 makes the upload
            // replace the table, and the server answers with the number of rows added.
            var rows = names.Select((name, i) => $"{{\"{field}Id\":{i + 1},\"{field}Name\":\"{name}\"}}");
            var response = await PostJson($"/api/{table}/page?value=0", "[" + string.Join(",", rows) + "]");
            Assert.Equal(names.Length.ToString(), await response.Content.ReadAsStringAsync());
        }

        protected async Task<HttpResponseMessage> PostResult(string expert, string symbol, string body, string url = "/api/Values2", string contentType = "text/plain")
        {
            // Period and item are fixed; the server echoes the item back as "Received item:7".
            return await Send(HttpMethod.Post, url, body, contentType,
                "Expert: " + expert, "Symbol: " + symbol, "Period: PERIOD_H1", "item: 7");
        }

        protected async Task<JsonArray> Rows(string table)
        {
            return (JsonArray)await Json($"/api/{table}/page?value=0", "page-size: 100");
        }

        // Two experts, two symbols, the policy, and one result of MyEA on EURUSD inside it; then refresh.
        protected async Task SetUpRanking(params string[] results)
        {
            // The policy asks for 60±10 test days, at most 20 drawdown, and at least 1 return and
            // 5 trades a month. Each result is "SYMBOL body", split at its first space. The
            // default Result on EURUSD makes 300 on 10000 over 60 days, 3% in two months or 1.5 a
            // month, inside the policy.
            await AddExpert("MyEA.ex5");
            await AddExpert("OtherEA.ex5");
            await Upload("Symbols", "symbol", "EURUSD", "GBPUSD");
            await Setting("RESULT_REQUIRE_TOTAL_DAY", "60");
            await Setting("RESULT_OFFSET_REQUIRE_TOTAL_DAY", "10");
            await Setting("RESULT_MAX_REQUIRE_DRAWDOWN", "20");
            await Setting("RESULT_MIN_REQUIRE_RETURN_PER_MONTH", "1");
            await Setting("RESULT_MIN_REQUIRE_TRADE_PER_MONTH", "5");
            foreach (var result in results.Length == 0 ? new[] { "EURUSD " + Result } : results)
            {
                var parts = result.Split(' ', 2);
                await PostResult("MyEA", parts[0], parts[1]);
            }
            // Refresh answers with its row count: 2 experts × 2 symbols = 4.
            Assert.Equal("4", await Text("/api/TradingParameters/refresh"));
        }
    }
}
