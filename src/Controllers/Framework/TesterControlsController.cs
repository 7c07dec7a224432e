/*
 * Serves an ASP.NET Core API for a table of TesterControl rows through Entity Framework, using the
 * injected DataContext as the only shared state. Two GET endpoints return slices of the table by
 * Id range, and a POST endpoint bulk-inserts rows, optionally clearing the table first. Generate
 * turns expired TestResult rows into TesterControl rows whose LastTest is DateTime.MinValue. Load
 * then hands out the first row whose LastTest plus the expiry window is in the past, so a row
 * queued by Generate is always returned. Clearing a table on MySQL also resets its AUTO_INCREMENT
 * counter through a raw ALTER TABLE command.
 */
using DOTNET_projecty_api_2.DataContexts;
using DOTNET_projecty_api_2.Methods;
using DOTNET_projecty_api_2.Models.TesterResults;
using DOTNET_projecty_api_2.Models.Tradings;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.EntityFrameworkCore;
using MySqlConnector;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DOTNET_projecty_api_2.Controllers.Framework
{
    [Route("api/[controller]")]
    [ApiController]
    public class TesterControlsController : Controller
    {
        private readonly DataContext _context;

        public TesterControlsController(DataContext context)
        {
            _context = context;
            // Blocks each time the controller is built until the database schema exists, so the
            // queries below never run against missing tables.
            _context.Database.EnsureCreatedAsync().Wait();
        }

        [HttpGet("search/issues")]
        public async Task<IActionResult> GetSearch(string q, string sort, string order, int page)
        {
            // The page size comes from a request header and not from the query string; a missing,
            // non-numeric, zero or negative value falls back to 10.
            var page_size = this.Request.Headers["page-size"].FirstOrDefault();
            // The page parameter here is 1-based, while GetPage takes a 0-based value.
            var _currentPage = page - 1;
            int _pageSize = 0;

            if (int.TryParse(page_size, out int pageSize))
            {
                _pageSize = pageSize;
            }

            if (_pageSize <= 0)
            {
                _pageSize = 10;
            }
            // On an empty table the Id bounds below cannot be read, because First would throw, so
            // zeroed headers and an empty wrapper are returned instead.
            if (!_context.TesterControls.Any())
            {
                this.Response.Headers.Add("begin-id", 0.ToString());
                this.Response.Headers.Add("end-id", 0.ToString());
                this.Response.Headers.Add("total-pages", 0.ToString());
                return Ok(new TesterControlApi() { items = new TesterControl[0], total_count = 0 });
            }

            var maxId = _context.TesterControls.OrderByDescending(x => x.Id).First();
            var minId = _context.TesterControls.OrderBy(x => x.Id).First();
            int totalId = maxId.Id - minId.Id + 1;
            int min_id = minId.Id;
            _currentPage = page - 1;
            // Pages cover Id ranges, not row counts, so gaps in Ids give shorter pages. Example:
            // Ids 5 to 27 with page size 10 give totalId 23 and (23 + 9) / 10 = 3 pages.
            int _totalPage = (totalId + _pageSize - 1) / _pageSize;
            // Continuing the example, page 2 gives _currentPage 1, begin_id 15 and end_id 25, and
            // the query returns Ids 15 to 24 with end_id exclusive.
            int begin_id = min_id + _currentPage * _pageSize;
            int end_id = begin_id + _pageSize;
            List<TesterControl> results = await _context.TesterControls.Where(x => x.Id >= begin_id && x.Id < end_id).ToListAsync();

            this.Response.Headers.Add("begin-id", begin_id.ToString());
            this.Response.Headers.Add("end-id", end_id.ToString());
            this.Response.Headers.Add("total-pages", _totalPage.ToString());

            await Task.CompletedTask;
            return Ok(new TesterControlApi()
            {
                items = results.ToArray(),
                total_count = _context.TesterControls.Count()
            });
        }

        [HttpGet("page")]
        public async Task<IActionResult> GetPage(int value)
        {
            var page_size = this.Request.Headers["page-size"].FirstOrDefault();
            var _currentPage = value;
            int _pageSize = 0;

            if (int.TryParse(page_size, out int pageSize))
            {
                _pageSize = pageSize;
            }

            if (_pageSize <= 0)
            {
                _pageSize = 10;
            }

            if (!_context.TesterControls.Any())
            {
                this.Response.Headers.Add("begin-id", 0.ToString());
                this.Response.Headers.Add("end-id", 0.ToString());
                this.Response.Headers.Add("total-pages", 0.ToString());
                // Unlike GetSearch, this endpoint returns a bare list in both branches, not a
                // TesterControlApi wrapper.
                return Ok(new List<TesterControl>());
            }
            var maxId = _context.TesterControls.OrderByDescending(x => x.Id).First();
            var minId = _context.TesterControls.OrderBy(x => x.Id).First();
            int totalId = maxId.Id - minId.Id + 1;
            int min_id = minId.Id;
            _currentPage = value;
            int _totalPage = (totalId + _pageSize - 1) / _pageSize;
            // The value is used as a 0-based page index, so value 0 starts at the smallest Id.
            int begin_id = min_id + _currentPage * _pageSize;
            int end_id = begin_id + _pageSize;
            List<TesterControl> results = await _context.TesterControls.Where(x => x.Id >= begin_id && x.Id < end_id).ToListAsync();

            this.Response.Headers.Add("begin-id", begin_id.ToString());
            this.Response.Headers.Add("end-id", end_id.ToString());
            this.Response.Headers.Add("total-pages", _totalPage.ToString());

            await Task.CompletedTask;
            return Ok(results);
        }

        /// <summary>
        /// Inserts a batch of rows and reports the current Id bounds in max-id and min-id headers.
        /// The response body is the number of entries saved, or 0 when nothing new was added.
        /// </summary>
        [HttpPost("page")]
        public async Task<IActionResult> SetPage([FromBody] List<TesterControl> values, [BindRequired] int value)
        {
            // A value of 0 empties the table and resets its key counter before inserting, so a
            // caller can send page 0 first to rebuild the table from scratch.
            if (value == 0)
            {
                this.ResetDatabase();
            }

            int res = 0;
            if (values.Count > 0)
            {
                var tempList = _context.TesterControls.ToList();

                List<int> existId = new List<int>();
                foreach (TesterControl item in tempList)
                {
                    existId.Add(item.Id);
                }
                List<TesterControl> data = new List<TesterControl>();
                foreach (TesterControl item in values)
                {
                    // Rows with Id 0 are always added and get keys from the database. A nonzero Id
                    // is added only if no stored row and no earlier row in this batch already has
                    // it, so duplicates are dropped silently.
                    if (item.Id == 0 || !existId.Contains(item.Id))
                    {
                        existId.Add(item.Id);
                        data.Add(item);
                    }
                }

                if (data.Count > 0)
                {
                    _context.TesterControls.AddRange(data);
                    res = await _context.SaveChangesAsync();
                }
            }

            if (_context.TesterControls.Any())
            {
                var max_id = _context.TesterControls.OrderByDescending(x => x.Id).First().Id;
                var min_id = _context.TesterControls.OrderBy(x => x.Id).First().Id;
                this.Response.Headers.Add("max-id", max_id.ToString());
                this.Response.Headers.Add("min-id", min_id.ToString());
            }
            else
            {
                this.Response.Headers.Add("max-id", 0.ToString());
                this.Response.Headers.Add("min-id", 0.ToString());
            }

            await Task.CompletedTask;
            return Ok(res);
        }

        [HttpGet("load")]
        public async Task<IActionResult> Load()
        {
            double waitday = 1;
            // The expiry window in days comes from the ValuePair named RESULTS_EXPIRED_DAY whose
            // terminalID is the literal string "NULL". When it is missing or not a number, the
            // window is 1 day.
            if (_context.ValuePairs.Any(x => x.terminalID == "NULL" && x.Name == "RESULTS_EXPIRED_DAY"))
            {
                var val = _context.ValuePairs.Where(x => x.terminalID == "NULL" && x.Name == "RESULTS_EXPIRED_DAY").First();
                if (!double.TryParse(val.Value, out waitday)) waitday = 1;
            }

            // Rows reset by Generate have LastTest equal to DateTime.MinValue, so they always
            // match this condition. Which row comes first is not fixed by any ordering.
            TesterControl model = await _context.TesterControls.Where(x => x.LastTest.AddDays(waitday) < DateTime.Now).FirstOrDefaultAsync();
            if (model == default)
            {
                // The no-match case still returns status 200, with the string "NotFound" as the
                // body.
                return Ok("NotFound");
            }

            return Ok(model);
        }

        [HttpGet("generate")]
        public async Task<IActionResult> Generate(string passcode)
        {
            // The passcode is checked only when a PASS_CODE setting exists; without one, any
            // passcode passes. A mismatch returns -1 with status 200.
            if (_context.ValuePairs.Any(x => x.terminalID == "NULL" && x.Name == "PASS_CODE"))
            {
                var val = _context.ValuePairs.Where(x => x.terminalID == "NULL" && x.Name == "PASS_CODE").FirstOrDefault();
                var Id = val.Id;
                if (passcode != _context.ValuePairs.Find(Id).Value)
                {
                    return Ok(-1);
                }
            }

            int ret = 0;
            double waitday = 1;
            if (_context.ValuePairs.Any(x => x.terminalID == "NULL" && x.Name == "RESULTS_EXPIRED_DAY"))
            {
                ValuePair val = _context.ValuePairs.Where(x => x.terminalID == "NULL" && x.Name == "RESULTS_EXPIRED_DAY").First();
                if (!double.TryParse(val.Value, out waitday)) waitday = 1;
            }

            // A TestResult counts as expired once CreateAt plus the window is earlier than the
            // current local time.
            if (_context.TestResults.Any(x => x.CreateAt.AddDays(waitday) < DateTime.Now))
            {
                List<TestResult> list = _context.TestResults.Where(x => x.CreateAt.AddDays(waitday) < DateTime.Now).ToList();

                foreach (TestResult item in list)
                {
                    // A result matches a control on Expert, Symbol, Period and the truncated test
                    // day as text. Example: a TestDay of 30.7 compares against TotalDay "30".
                    if (_context.TesterControls.Any(x => x.Expert == item.Expert && x.Symbol == item.Symbol
                        && x.Period == item.Period && x.TotalDay == ((int)item.TestDay).ToString()))
                    {
                        TesterControl model = _context.TesterControls.Where(x => x.Expert == item.Expert && x.Symbol == item.Symbol
                        && x.Period == item.Period && x.TotalDay == ((int)item.TestDay).ToString()).First();
                        model.Expert = item.Expert;
                        model.Symbol = item.Symbol;
                        model.Period = item.Period;
                        model.TotalDay = ((int)item.TestDay).ToString();

                        // Currency, deposit and leverage are read from the result's TestSetFile
                        // through TestSetMethods, so the stored copy always agrees with the file
                        // it came from.
                        TestSetMethods setModel = new TestSetMethods(item.TestSetFile);
                        model.Currency = setModel.Currency;
                        model.Deposit = setModel.Deposit;
                        model.Leverage = setModel.Leverage;
                        model.TestSetFile = item.TestSetFile;
                        // Setting LastTest to DateTime.MinValue queues the row for the next Load
                        // call.
                        model.LastTest = DateTime.MinValue;
                        // Updates are only tracked here and are written by the final
                        // SaveChangesAsync. Inserts are saved right away, so later matches in this
                        // loop can find them.
                        _context.TesterControls.Update(model);
                    }
                    else
                    {
                        TesterControl model = new TesterControl();
                        model.Expert = item.Expert;
                        model.Symbol = item.Symbol;
                        model.Period = item.Period;
                        model.TotalDay = ((int)item.TestDay).ToString();
                        TestSetMethods setModel = new TestSetMethods(item.TestSetFile);
                        model.Currency = setModel.Currency;
                        model.Deposit = setModel.Deposit;
                        model.Leverage = setModel.Leverage;
                        model.TestSetFile = item.TestSetFile;
                        model.LastTest = DateTime.MinValue;
                        model.Id = 0;
                        _context.TesterControls.Add(model);
                        ret += await _context.SaveChangesAsync();
                    }
                }
            }

            // The return value adds up all saved entity counts: the per-insert saves plus this
            // final save of the updates.
            ret += await _context.SaveChangesAsync();
            return Ok(ret);
        }

        /// <summary>
        /// Deletes every TesterControl row and sets its auto-increment counter back to 1, so later
        /// inserts with Id 0 get keys starting at 1.
        /// </summary>
        void ResetDatabase()
        {
            if (_context.TesterControls.Any())
            {
                _context.TesterControls.RemoveRange(_context.TesterControls.ToList());
                int ret = _context.SaveChangesAsync().Result;
                this.ClearKey<TesterControl>(1);
            }
            else
            {
                this.ClearKey<TesterControl>(1);
            }
        }

        /// <summary>
        /// Only MySQL gets the counter reset; on any other provider this method does nothing.
        /// </summary>
        private void ClearKey<T>(int value)
        {
            if (_context.Database.IsMySql())
            {
                using (var command = _context.Database.GetDbConnection().CreateCommand())
                {
                    // Reuses the context's connection. It is opened only if it was closed, and the
                    // finally block closes it only in that case, so a connection EF already holds
                    // open stays open.
                    bool isOpen = command.Connection.State == System.Data.ConnectionState.Open;

                    if (!isOpen)
                    {
                        command.Connection.Open();
                    }

                    try
                    {
                        // The table name and value are built into the SQL text, not passed as
                        // parameters; value comes only from internal callers.
                        command.CommandText = $"ALTER TABLE {this.GetTableName<T>()} AUTO_INCREMENT = {value};";

                        object result = command.ExecuteScalar();
                    }
                    finally
                    {
                        if (!isOpen)
                        {
                            command.Connection.Close();
                        }
                    }
                }
                int ret = _context.SaveChangesAsync().Result;
            }
        }
        /// <summary>
        /// Maps an entity type to the table name used in the ALTER TABLE command. Types other than
        /// TesterControl and OptimizerControl get an empty string.
        /// </summary>
        private string GetTableName<T>()
        {
            if (typeof(T) == typeof(TesterControl))
            {
                return "TesterControls";
            }
            else if (typeof(T) == typeof(OptimizerControl))
            {
                return "OptimizerControls";
            }
            else
            {
                return string.Empty;
            }
        }
    }
}
