/*
 * Exposes the optimizer-control queue over HTTP: paged reads, bulk inserts with an optional wipe,
 * handing out the next control that is due for testing, and building controls from tester
 * programs. Paging works on Id ranges, not row offsets, so each read first finds the smallest and
 * largest Id and slices from the smallest. Settings such as the expiry window and the passcode
 * come from ValuePairs rows whose terminalID is the literal "NULL". Generate resets LastTest to
 * DateTime.MinValue, which makes those rows due at once in Load. SetPage with value 0 empties the
 * table and, on MySQL only, restarts the auto-increment counter before inserting.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.ChangeTracking;

using DOTNET_projecty_api_2.DataContexts;
using DOTNET_projecty_api_2.Models.TesterResults;

namespace DOTNET_projecty_api_2.Controllers.Framework
{
    [Route("api/[controller]")]
    [ApiController]
    public class OptimizerControlsController : Controller
    {
        /// <summary>
        /// One DataContext per controller instance; every action and both reset helpers share it,
        /// so tracked changes from one step are saved by the next SaveChanges call.
        /// </summary>
        private readonly DataContext _context;

        public OptimizerControlsController(DataContext context)
        {
            _context = context;
            // Creates the database and its tables if they do not exist yet, blocking on each
            // controller construction; the returned flag is not used.
            var status = _context.Database.EnsureCreatedAsync().Result;
        }
        [HttpGet("search/issues")]
        public async Task<IActionResult> GetSearch(string q, string sort, string order, int page)
        {
            // The page size comes from a "page-size" request header; a missing, non-numeric, zero
            // or negative value falls back to 10.
            string pageSizeHeader = Request.Headers["page-size"].FirstOrDefault();
            int page_size = 0;
            // page is one-based here, so page 1 maps to page index 0.
            int pageNumber = page - 1;
            int value = 0;
            if (int.TryParse(pageSizeHeader, out value))
                page_size = value;

            if (page_size <= 0)
                page_size = 10;

            // An empty table is answered early with zeroed headers, which also avoids First()
            // throwing on the queries below.
            if (!_context.OptimizerControls.Any())
            {
                this.Response.Headers.Add("begin-id", 0.ToString());
                this.Response.Headers.Add("end-id", 0.ToString());
                this.Response.Headers.Add("total-pages", 0.ToString());
                return Ok(new OptimizerControlApi() { items = new OptimizerControl[0], total_count = 0 });
            }

            var max = _context.OptimizerControls.OrderByDescending(x => x.Id).First();
            var min = _context.OptimizerControls.OrderBy(x => x.Id).First();
            // Counts the Id span, not the rows: min 5 and max 27 give 23 even if some Ids in
            // between are missing, so a page can hold fewer than page_size items.
            int totalCount = max.Id - min.Id + 1;
            int begin_id = min.Id;
            int end_id = max.Id;

            pageNumber = page - 1;
            // Ceiling division: 23 Ids with page_size 10 give (23 + 9) / 10 = 3 pages.
            int _totalPage = (totalCount + page_size - 1) / page_size;

            // Example: min Id 5, page_size 10, page 2 gives begin 15 and end 25, so Ids 15 through
            // 24 are returned; end is exclusive.
            int begin = begin_id + (pageNumber * page_size);
            int end = begin + page_size;

            var results = await _context.OptimizerControls.Where(x => x.Id >= begin && x.Id < end).ToListAsync();

            this.Response.Headers.Add("begin-id", begin.ToString());
            this.Response.Headers.Add("end-id", end.ToString());
            // Paging details go back in headers because the body only holds the items and a count.
            this.Response.Headers.Add("total-pages", _totalPage.ToString());

            await Task.CompletedTask;
            return Ok(new OptimizerControlApi()
            {
                items = results.ToArray(),
                total_count = _context.OptimizerControls.Count()
            });
        }
        /// <summary>
        /// Same Id-range paging as the search action, but value is a zero-based page index and the
        /// body is the bare list of controls.
        /// </summary>
        [HttpGet("page")]
        public async Task<IActionResult> GetPage(int value)
        {
            string pageSizeHeader = Request.Headers["page-size"].FirstOrDefault();
            int pageNumber = value;
            int page_size = 0;
            int iValue = 0;
            if (int.TryParse(pageSizeHeader, out iValue))
                page_size = iValue;

            if (page_size <= 0)
                page_size = 10;

            if (!_context.OptimizerControls.Any())
            {
                this.Response.Headers.Add("begin-id", 0.ToString());
                this.Response.Headers.Add("end-id", 0.ToString());
                this.Response.Headers.Add("total-pages", 0.ToString());
                // An empty table yields an empty JSON array with all three headers set to 0.
                return Ok(new List<OptimizerControl>());
            }

            var max = _context.OptimizerControls.OrderByDescending(x => x.Id).First();
            var min = _context.OptimizerControls.OrderBy(x => x.Id).First();
            int totalCount = max.Id - min.Id + 1;
            int begin_id = min.Id;
            int end_id = max.Id;

            pageNumber = value;
            int _totalPage = (totalCount + page_size - 1) / page_size;

            // value 0 starts at the smallest Id; value 1 with page_size 10 starts ten Ids higher.
            int begin = begin_id + (pageNumber * page_size);
            int end = begin + page_size;

            var results = await _context.OptimizerControls.Where(x => x.Id >= begin && x.Id < end).ToListAsync();

            this.Response.Headers.Add("begin-id", begin.ToString());
            this.Response.Headers.Add("end-id", end.ToString());
            this.Response.Headers.Add("total-pages", _totalPage.ToString());

            await Task.CompletedTask;
            return Ok(results);
        }
        /// <summary>
        /// Inserts a batch of controls and returns the number of rows saved; value is required and
        /// 0 means clear the table first.
        /// </summary>
        [HttpPost("page")]
        public async Task<IActionResult> SetPage([FromBody] List<OptimizerControl> values, [BindRequired] int value)
        {
            string str1 = this.Request.Headers["begin-id"].FirstOrDefault();
            string str2 = this.Request.Headers["end-id"].FirstOrDefault();
            string str3 = this.Request.Headers["total-pages"].FirstOrDefault();
            int value1 = 0;
            int value2 = 0;
            int value3 = 0;
            int result = 0;

            if (int.TryParse(str1, out result))
                value1 = result;
            if (int.TryParse(str2, out result))
                value2 = result;
            if (int.TryParse(str3, out result))
                value3 = result;
            // With value 0 every existing row is removed before the batch is inserted, so the
            // batch replaces the table.
            if (value == 0)
            {
                ResetDatabase();
            }

            int res = 0;
            if (values.Count > 0)
            {
                // The current Ids are loaded once so the batch can be checked in memory rather
                // than one query per item.
                List<OptimizerControl> controls = _context.OptimizerControls.ToList();
                List<int> ids = new List<int>();
                foreach (OptimizerControl control in controls)
                {
                    ids.Add(control.Id);
                }
                List<OptimizerControl> newControls = new List<OptimizerControl>();
                foreach (OptimizerControl control in values)
                {
                    // Id 0 means a new row whose key the database assigns, so it is always added;
                    // a non-zero Id is skipped if it is already stored or appeared earlier in the
                    // same batch.
                    if (control.Id == 0 || !ids.Contains(control.Id))
                    {
                        ids.Add(control.Id);
                        newControls.Add(control);
                    }
                }
                if (newControls.Count > 0)
                {
                    _context.OptimizerControls.AddRange(newControls);
                    // res stays 0 when the batch is empty or every item was a duplicate, since
                    // nothing is saved then.
                    res = await _context.SaveChangesAsync();
                }
            }

            // The response reports the resulting Id bounds in max-id and min-id headers, both 0
            // when the table is empty.
            if (_context.OptimizerControls.Any())
            {
                int id_max = _context.OptimizerControls.OrderByDescending(x => x.Id).First().Id;
                int id_min = _context.OptimizerControls.OrderBy(x => x.Id).First().Id;

                this.Response.Headers.Add("max-id", id_max.ToString());
                this.Response.Headers.Add("min-id", id_min.ToString());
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
        /// Returns one control whose last test is older than the expiry window, or the string
        /// "NotFound" with status 200 when none is due.
        /// </summary>
        [HttpGet("load")]
        public async Task<IActionResult> Load()
        {
            // The window defaults to 1 day; a RESULTS_EXPIRED_DAY setting overrides it, and an
            // unparsable value falls back to 1.
            double waitday = 1.0;
            if (_context.ValuePairs.Any(x => x.terminalID == "NULL" && x.Name == "RESULTS_EXPIRED_DAY"))
            {
                DOTNET_projecty_api_2.Models.Tradings.ValuePair valuePair = _context.ValuePairs.Where(x => x.terminalID == "NULL" && x.Name == "RESULTS_EXPIRED_DAY").First();
                if (!double.TryParse(valuePair.Value, out waitday)) waitday = 1.0;
            }
            // A row is due once LastTest plus the window has passed: with a window of 1 day, a
            // test run yesterday morning is due today, and LastTest = DateTime.MinValue is always
            // due.
            OptimizerControl optimizerControl = await _context.OptimizerControls
                .Where(x => x.LastTest.AddDays(waitday) < DateTime.Now)
                .FirstOrDefaultAsync();

            if (optimizerControl == null)
            {
                return Ok("NotFound");
            }

            return Ok(optimizerControl);
        }
        /// <summary>
        /// Rebuilds the control list from tester programs: one control per program, period and
        /// test-day combination, updated if it exists, added otherwise; returns the saved row count
        /// or -1 on a passcode mismatch.
        /// </summary>
        [HttpGet("generate")]
        public async Task<IActionResult> Generate(string passcode)
        {
            // The passcode is checked only when a PASS_CODE setting exists; without it any caller
            // may generate.
            if (_context.ValuePairs.Any(x => x.terminalID == "NULL" && x.Name == "PASS_CODE"))
            {
                int id = _context.ValuePairs.Where(x => x.terminalID == "NULL" && x.Name == "PASS_CODE").FirstOrDefault().Id;

                if (passcode != (_context.ValuePairs.Find(id)).Value)
                {
                    return Ok(-1);
                }
            }

            if (_context.TesterPrograms.Any())
            {
                List<TesterProgram> programs = _context.TesterPrograms.ToList();
                  
                foreach (var item in programs)
                {
                    // Programs whose Expert name has no matching Experts row are skipped without
                    // error.
                    if (_context.Experts.Any(x => x.ExpertName == item.Expert))
                    {
                        DOTNET_projecty_api_2.Models.Parameters.Expert _expert = _context.Experts.Where(x => x.ExpertName == item.Expert).First();
                        // Periods and TotalDays accept comma- or line-separated lists; "H1\r\nH4"
                        // and "H1,H4" both give two periods, and every period is paired with every
                        // day entry.
                        string[] periods = item.Periods.Replace("\r\n", ",").Split(',');
                        for (int period_i = 0; period_i < periods.Length; period_i++)
                        {
                            string period = periods[period_i];
                            string[] days = item.TotalDays.Replace("\r\n", ",").Split(',');

                            for (int days_i = 0; days_i < days.Length; days_i++)
                            {
                                string testday = days[days_i];
                                // A control is identified by expert, symbol, period and test-day
                                // together; a match is updated in place instead of duplicated.
                                if (_context.OptimizerControls.Any(x => x.Expert == item.Expert && x.Symbol == item.Symbol &&
                                (x.Period == period) && x.TotalDay == testday))
                                {
                                    OptimizerControl optimizerControl = _context.OptimizerControls.Where(x => x.Expert == item.Expert && x.Symbol == item.Symbol && (x.Period == period) && x.TotalDay == testday).First();
                                    optimizerControl.Expert = item.Expert;
                                    optimizerControl.Symbol = item.Symbol;
                                    optimizerControl.Period = period;
                                    optimizerControl.TotalDay = testday;
                                    // An existing control rebuilds its test settings from its own
                                    // stored TestSetFile, while a new control below starts from
                                    // the expert's SetFile.
                                    DOTNET_projecty_api_2.Methods.TestSetMethods testSetMethods = new DOTNET_projecty_api_2.Methods.TestSetMethods(
                                        optimizerControl.TestSetFile);
                                    optimizerControl.Currency = testSetMethods.Currency;
                                    optimizerControl.Deposit = testSetMethods.Deposit;
                                    optimizerControl.Leverage = testSetMethods.Leverage;
                                    optimizerControl.TestSetFile = testSetMethods.GetTestSetFile();
                                    // Clearing LastTest makes the regenerated control due again in
                                    // Load.
                                    optimizerControl.LastTest = DateTime.MinValue;
                                    _context.OptimizerControls.Update(optimizerControl);
                                }
                                else
                                {
                                    OptimizerControl optimizerControl = new OptimizerControl()
                                    {
                                        Expert = item.Expert,
                                        Symbol = item.Symbol,
                                        Period = period,
                                        TotalDay = testday,
                                        LastTest = DateTime.MinValue
                                    };
                                    DOTNET_projecty_api_2.Methods.TestSetMethods testSetMethods = new DOTNET_projecty_api_2.Methods.TestSetMethods(
                                        _expert.SetFile);
                                    optimizerControl.Currency = testSetMethods.Currency;
                                    optimizerControl.Deposit = testSetMethods.Deposit;
                                    optimizerControl.Leverage = testSetMethods.Leverage;
                                    optimizerControl.TestSetFile = testSetMethods.GetTestSetFile();

                                    // Id 0 lets the database assign the key when the batch is
                                    // saved.
                                    optimizerControl.Id = 0;
                                    _context.OptimizerControls.Add(optimizerControl);
                                }
                            }
                        }
                    }
                }
            }

            // All adds and updates from the loops are saved together in one call, so res counts
            // every affected row.
            var res = await _context.SaveChangesAsync();
            return Ok(res);
        }
        /// <summary>
        /// Empties the OptimizerControls table and then restarts its key counter at 1, whether or
        /// not the table had rows.
        /// </summary>
        private void ResetDatabase()
        {
            if (_context.OptimizerControls.Any())
            {
                _context.OptimizerControls.RemoveRange(_context.OptimizerControls.ToList<OptimizerControl>());
                // The rows must be deleted before the auto-increment reset, since MySQL will not
                // set the counter below the current largest key.
                _ = _context.SaveChangesAsync().Result;
                this.ClearKey<OptimizerControl>(1);
            }
            else
            {
                this.ClearKey<OptimizerControl>(1);
            }
        }
        /// <summary>
        /// Runs ALTER TABLE ... AUTO_INCREMENT on MySQL only; on other providers it does nothing,
        /// so keys continue from their old values.
        /// </summary>
        private void ClearKey<T>(int value)
        {
            if (_context.Database.IsMySql())
            {
                using (DbCommand command = _context.Database.GetDbConnection().CreateCommand())
                {
                    // The command uses the context's own connection, so it is opened only if
                    // needed and closed again only if it was opened here, leaving an already-open
                    // connection as it was.
                    bool wasOpen = command.Connection.State == System.Data.ConnectionState.Open;
                    if (!wasOpen) command.Connection.Open();
                    try
                    {
                        command.CommandText = String.Format("ALTER TABLE {0} AUTO_INCREMENT = {1};", GetTableName<T>(), value);
                        var result = command.ExecuteScalar();
                    }
                    finally
                    {
                        if (!wasOpen) command.Connection.Close();
                    }
                }
                _ = _context.SaveChangesAsync().Result;
            }

        }
        /// <summary>
        /// Maps an entity type to its table name for the raw SQL in ClearKey; only OptimizerControl
        /// has a mapping.
        /// </summary>
        private string GetTableName<T>()
        {
            if (typeof(T) == typeof(OptimizerControl))
                return "OptimizerControls";

            return String.Empty;
        }
    }
}
