/*
 * Puts every page endpoint through one script: an empty search, an upload that replaces the table,
 * an appending upload that skips duplicates, paged and searched reads, and a reset. Parameter
 * tables check both id and name for duplicates; work tables check only their key column.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace DOTNET_projecty_api_2.Tests
{
    public class PageTests : ApiTest
    {
        public PageTests(ApiFactory factory) : base(factory)
        {
        }

        /// <summary>
        /// Posts the rows as a JSON array and checks the count of rows the server reports as added.
        /// </summary>
        private async Task<HttpResponseMessage> Page(string table, int value, string rows, string expected)
        {
            var response = await PostJson($"/api/{table}/page?value={value}", "[" + rows + "]");
            Assert.Equal(expected, await response.Content.ReadAsStringAsync());
            return response;
        }

        private async Task ReadPages(string table, string key, params int[] ids)
        {
            // an upload without its value is refused and empties nothing
            Assert.Equal(HttpStatusCode.BadRequest, (await PostJson($"/api/{table}/page", "[]")).StatusCode);

            // ids 1 to 3 on pages of two are two pages
            var response = await Get($"/api/{table}/page?value=1", "page-size: 2");
            // The table holds ids 1, 2 and 3. GET pages count from 0, so value=1 with 2 a page is
            // the second page, holding only id 3; the expected begin-id is 3, end-id 5, and the
            // page count is ceil(3/2) = 2.
            Assert.Equal(new[] { "3", "5", "2" }, new[] { Header(response, "begin-id"), Header(response, "end-id"), Header(response, "total-pages") });
            var page = System.Text.Json.Nodes.JsonNode.Parse(await response.Content.ReadAsStringAsync()).AsArray();
            Assert.Equal(new[] { 3 }, page.Select(x => (int)x[key]));

            // Search pages count from 1: page 1 of size 2 holds ids 1 and 2, while total_count
            // reports all 3 rows.
            var searched = await Get($"/api/{table}/search/issues?page=1", "page-size: 2");
            var search = System.Text.Json.Nodes.JsonNode.Parse(await searched.Content.ReadAsStringAsync());
            Assert.Equal("2", Header(searched, "total-pages"));
            Assert.Equal(new[] { 1, 2 }, search["items"].AsArray().Select(x => (int)x[key]));
            Assert.Equal(3, (int)search["total_count"]);
        }

        private async Task SearchEmpty(string table)
        {
            var search = await Json($"/api/{table}/search/issues?page=1");
            Assert.Empty(search["items"].AsArray());
            Assert.Equal(0, (int)search["total_count"]);
        }

        [Theory]
        [InlineData("Symbols", "symbol")]
        [InlineData("Periods", "period")]
        [InlineData("TotalDays", "totalDay")]
        [InlineData("Leverages", "leverage")]
        [InlineData("Deposits", "deposit")]
        [InlineData("Currencies", "currency")]
        public async Task ParameterTableUploadsAndReadsPages(string table, string field)
        {
            // Parameter rows carry both <field>Id and <field>Name.
            string Row(int id, string name)
            {
                return $"{{\"{field}Id\":{id},\"{field}Name\":\"{name}\"}}";
            }

            await SearchEmpty(table);
            var first = await Page(table, 0, Row(1, "A") + "," + Row(2, "B"), "2");
            Assert.Equal("2", Header(first, "max-id"));
            Assert.Equal("1", Header(first, "min-id"));
            // a row whose id or name is already there is skipped
            await Page(table, 1, Row(2, "C") + "," + Row(3, "A") + "," + Row(3, "D"), "1");
            // Of the appended rows, id 2 and name A already exist, so only 3/D goes in, leaving
            // ids 1 to 3.
            await ReadPages(table, field + "Id");

            // value=0 empties the table and starts the ids again at 1; rows without ids all go in
            var reset = await Page(table, 0, $"{{\"{field}Name\":\"E\"}},{{\"{field}Name\":\"F\"}}", "2");
            // After the table is emptied, the id-less rows are numbered 1 and 2.
            Assert.Equal("2", Header(reset, "max-id"));
        }

        [Theory]
        [InlineData("TesterPrograms", "programId")]
        [InlineData("OptimizerControls", "id")]
        [InlineData("TesterControls", "id")]
        [InlineData("TestResults", "id")]
        [InlineData("TradingParameters", "id")]
        public async Task WorkTableUploadsAndReadsPages(string table, string key)
        {
            string Row(int id)
            {
                // Work rows need only their key plus expert and symbol.
                return $"{{\"{key}\":{id},\"expert\":\"MyEA.ex5\",\"symbol\":\"EURUSD\"}}";
            }

            await SearchEmpty(table);
            var first = await Page(table, 0, Row(1) + "," + Row(2), "2");
            Assert.Equal("2", Header(first, "max-id"));
            // a row whose id is already there is skipped
            await Page(table, 1, Row(2) + "," + Row(3), "1");
            // Id 2 repeats and is skipped; only 3 is added, so the ids are 1 to 3.
            await ReadPages(table, key);

            // value=0 empties the table, and the two id-less rows are numbered again from 1.
            var reset = await Page(table, 0, $"{{\"expert\":\"MyEA.ex5\"}},{{\"expert\":\"MyEA.ex5\"}}", "2");
            Assert.Equal("2", Header(reset, "max-id"));
        }
    }
}
