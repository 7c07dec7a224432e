/*
 * Serves paged reads and bulk inserts of Currency rows, where a page is a range of CurrencyId
 * values counted up from the lowest stored id rather than a row offset. GetSearch and GetPage take
 * a page number and a "page-size" request header and turn them into begin and end ids. They return
 * the rows in that id range and report the range and page count in response headers. SetPage can
 * first wipe the table and reset its auto-increment counter, then inserts only incoming currencies
 * whose name and id are new, and reports the resulting min and max ids.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.EntityFrameworkCore;
using DOTNET_projecty_api_2.DataContexts;
using DOTNET_projecty_api_2.Models.Parameters;
using DOTNET_projecty_api_2.Controllers.PAGE;

namespace DOTNET_projecty_api_2.Controllers.Framework
{
    [Route("api/[controller]")]
    [ApiController]
    public class CurrenciesController : Controller
    {
        private readonly DataContext _context;

        /// <summary>
        /// Each request builds a new controller, so this blocks on EnsureCreatedAsync every time to
        /// make sure the schema exists before any query runs.
        /// </summary>
        public CurrenciesController(DataContext context)
        {
            _context = context;
            bool x = _context.Database.EnsureCreatedAsync().Result;
        }

        // GET: api/Currencies/search/issues
        [HttpGet("search/issues")]
        public async Task<IActionResult> GetSearch(string q, string sort, string order,int page)
        {
            // A missing or non-numeric header makes TryParse yield 0, which the next check turns
            // into the default of 100.
            string pageSizeHeader = this.Request.Headers["page-size"].FirstOrDefault();
            // The page here is 1-based, so page=1 gives _page=0 and selects the first id range.
            int _page = page - 1;
            Int32.TryParse(pageSizeHeader, out int _pageSize);
            if (_pageSize <= 0) { _pageSize = 100; }
            Paginators pgr = new Paginators(_pageSize);
            pgr.PageSize = _page;
            // An empty table returns zero headers and an empty CurrencyApi before First() below,
            // which would throw on an empty set.
            if (!_context.Currencies.Any())
            {
                this.Response.Headers.Add("begin-id", 0.ToString());
                this.Response.Headers.Add("end-id", 0.ToString());
                this.Response.Headers.Add("total-pages", 0.ToString());
                return Ok(new CurrencyApi() { items = new Currency[0], total_count = 0 });
            }
            var maxValue = _context.Currencies.OrderByDescending(x => x.CurrencyId).First();
            var minValue = _context.Currencies.OrderBy(x => x.CurrencyId).First();

            // This counts the id span, not the rows: ids 3 through 10 give 8 even if some of those
            // ids were deleted.
            int totalCurrencies = maxValue.CurrencyId - minValue.CurrencyId + 1;
            int min_limit = minValue.CurrencyId;
            int max_limit = maxValue.CurrencyId;
            _page = page - 1;

            // Ceiling division, for example a span of 8 with page size 3 gives (8 + 2) / 3 = 3
            // pages.
            int _totalPage = ((totalCurrencies + _pageSize - 1) / _pageSize);

            // With lowest id 3, page=2 and page size 3: _page is 1, begin_id is 6 and end_id is 9,
            // so ids 6, 7 and 8 are selected because end_id is exclusive.
            int begin_id = min_limit + (_page * _pageSize);
            int end_id = begin_id + _pageSize;

            // Gaps in the ids inside the range return fewer items than the page size.
            List<Currency> results = await this._context.Currencies.Where(x => x.CurrencyId >= begin_id && x.CurrencyId < end_id).ToListAsync();
            this.Response.Headers.Add("Access-Control-Allow-Origin", "*");
            this.Response.Headers.Add("begin-id", begin_id.ToString());
            this.Response.Headers.Add("end-id", end_id.ToString());
            this.Response.Headers.Add("total-pages", _totalPage.ToString());
            await Task.CompletedTask;
            // total_count is the real row count, which can be lower than the id span used for
            // total-pages.
            return Ok(new CurrencyApi() { items = results.ToArray(), total_count = _context.Currencies.Count() });
        }

        // GET: api/Currencies/page
        [HttpGet("page")]
        public async Task<IActionResult> GetPage(int value)
        {
            string pageSizeHeader = this.Request.Headers["page-size"].FirstOrDefault();
            // Unlike GetSearch, value is 0-based here, so value=0 selects the first id range.
            int _page = value;
            Int32.TryParse(pageSizeHeader, out int _pageSize);
            if (_pageSize <= 0) { _pageSize = 100; }
            if (!_context.Currencies.Any())
            {
                this.Response.Headers.Add("begin-id", 0.ToString());
                this.Response.Headers.Add("end-id", 0.ToString());
                this.Response.Headers.Add("total-pages", 0.ToString());
                // This returns a bare list rather than a CurrencyApi wrapper, matching the shape
                // of the non-empty result below.
                return Ok(new List<Currency>());
            }
            var maxValue = _context.Currencies.OrderByDescending(x => x.CurrencyId).First();
            var minValue = _context.Currencies.OrderBy(x => x.CurrencyId).First();

            int totalCurrencies = maxValue.CurrencyId - minValue.CurrencyId + 1;
            int min_limit = minValue.CurrencyId;
            int max_limit = maxValue.CurrencyId;
            _page = value;
            int _totalPage = ((totalCurrencies + _pageSize - 1) / _pageSize);

            // With lowest id 1 and page size 100, value=1 gives begin_id 101 and end_id 201.
            int begin_id = min_limit + (_page * _pageSize);
            int end_id = begin_id + _pageSize;

            List<Currency> results = await this._context.Currencies.Where(x => x.CurrencyId >= begin_id && x.CurrencyId < end_id).ToListAsync();

            this.Response.Headers.Add("begin-id", begin_id.ToString());
            this.Response.Headers.Add("end-id", end_id.ToString());
            this.Response.Headers.Add("total-pages", _totalPage.ToString());

            await Task.CompletedTask;

            return Ok(results);
        }

        // POST: api/Currencies/page
        [HttpPost("page")]
        public async Task<IActionResult> SetPage([FromBody] List<Currency> values, [BindRequired] int value)
        {
            string hbeginid = this.Request.Headers["begin-id"].FirstOrDefault();
            int _beginid = -1;
            // TryParse writes 0 when the header is missing or invalid, so the -1 starting value
            // does not survive a failed parse.
            Int32.TryParse(hbeginid, out _beginid);

            string hendid = this.Request.Headers["end-id"].FirstOrDefault();
            int _endid = -1;
            Int32.TryParse(hendid, out _endid);

            string htotalpage = this.Request.Headers["total-pages"].FirstOrDefault();
            int _totalpage = -1;
            Int32.TryParse(htotalpage, out _totalpage);


            // A value of 0 starts a fresh upload: every row is removed and the key counter is
            // reset before the batch is inserted.
            if (value == 0)
            {
                this.ResetDatabase();
            }

            int res = 0;

            if (values.Count > 0)
            {
                List<Currency> currencies = _context.Currencies.ToList();
                List<string> refCurrencyName = new List<string>();
                List<int> refCurrencyId = new List<int>();
                foreach (var item in currencies)
                {
                    refCurrencyName.Add(item.CurrencyName);
                    refCurrencyId.Add(item.CurrencyId);
                }
                List<Currency> check = new List<Currency>();
                foreach (Currency item in values)
                {
                    // An item is kept only if its name is not taken and its id is either 0, left
                    // for the database to assign, or not already in use. Kept items join the
                    // reference lists, so a repeat inside the same batch is dropped and the first
                    // one wins.
                    if (!refCurrencyName.Contains(item.CurrencyName) && (item.CurrencyId == 0 || !refCurrencyId.Contains(item.CurrencyId))) { refCurrencyName.Add(item.CurrencyName); refCurrencyId.Add(item.CurrencyId); check.Add(item); }
                }

                if (check.Count > 0)
                {
                    this._context.Currencies.AddRange(check);
                    // res is the number of rows written, and stays 0 when nothing new was
                    // accepted.
                    res = await this._context.SaveChangesAsync();
                }
            }
            // The max-id and min-id headers describe the table after the insert, and are both 0
            // when it is empty.
            if (_context.Currencies.Any())
            {
                var maxValue = _context.Currencies.OrderByDescending(x => x.CurrencyId).First();
                int max_limit = maxValue.CurrencyId;
                var minValue = _context.Currencies.OrderBy(x => x.CurrencyId).First();
                int min_limit = minValue.CurrencyId;
                this.Response.Headers.Add("max-id", max_limit.ToString());
                this.Response.Headers.Add("min-id", min_limit.ToString());
            }
            else
            {
                this.Response.Headers.Add("max-id", 0.ToString());
                this.Response.Headers.Add("min-id", 0.ToString());
            }

            await Task.CompletedTask;

            return Ok(res);
        }

        /// <summary>
        /// Deletes the loaded rows and saves, then resets the Currencies key counter to 1 in both
        /// branches.
        /// </summary>
        private void ResetDatabase()
        {
            if (_context.Currencies.Any())
            {
                _context.Currencies.RemoveRange(_context.Currencies.ToList());
                int x = _context.SaveChangesAsync().Result;
                ClearKey<Currency>(1);
            }
            else
            {
                ClearKey<Currency>(1);
            }
        }
        private void ClearKey<T>(int value)
        {
            // The counter is reset only when the provider is MySQL; with any other provider
            // nothing is done.
            if (_context.Database.IsMySql())
            {
                using (var command = _context.Database.GetDbConnection().CreateCommand())
                {
                    var opened = command.Connection.State == System.Data.ConnectionState.Open;
                    // The connection is opened only if it was closed, and the finally block closes
                    // it only in that case, leaving EF's connection state as it was.
                    if (!opened) { command.Connection.Open(); }
                    try
                    {
                        // For Currency with value 1 this runs "ALTER TABLE Currencies
                        // AUTO_INCREMENT = 1;", so the next inserted row can again receive id 1.
                        command.CommandText = string.Format("ALTER TABLE {0} AUTO_INCREMENT = {1};", GetTableName<T>(), value);
                        var result = command.ExecuteScalar();

                    }
                    finally
                    {
                        if (!opened) { command.Connection.Close(); }
                    }
                }

                int x = _context.SaveChangesAsync().Result;
            }
        }
        /// <summary>
        /// Maps an entity type to its fixed table name for the raw SQL above; a type not listed
        /// yields an empty string.
        /// </summary>
        private string GetTableName<T>()
        {
            if (typeof(T) == typeof(Currency)) { return "Currencies"; }
            else if (typeof(T) == typeof(Deposit)) { return "Deposits"; }
            else if (typeof(T) == typeof(Expert)) { return "Experts"; }
            else if (typeof(T) == typeof(Leverage)) { return "Leverages"; }
            else if (typeof(T) == typeof(Period)) { return "Periods"; }
            else if (typeof(T) == typeof(Symbol)) { return "Symbols"; }
            else if (typeof(T) == typeof(TotalDay)) { return "TotalDays"; }

            return string.Empty;
        }

    }
}
