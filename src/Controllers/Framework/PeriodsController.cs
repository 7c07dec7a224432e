/*
 * An ASP.NET Core API controller that serves Period rows from the Entity Framework DataContext in
 * pages and accepts bulk inserts of new rows. Paging works on the span between the smallest and
 * largest PeriodId, not on the row count. Each page is the half-open id window [begin-id, end-id),
 * so where ids have gaps a page can hold fewer rows than page-size. Page size comes from the
 * "page-size" request header, and the window and page count go back in response headers. The POST
 * can first empty the table and, on MySQL, reset its auto-increment counter, then it adds only
 * entries whose name and id are not yet stored.
 */
using DOTNET_projecty_api_2.DataContexts;
using DOTNET_projecty_api_2.Models.Parameters;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;

namespace DOTNET_projecty_api_2.Controllers.Framework
{
    /// <summary>
    /// The route resolves to api/Periods, so the endpoints are api/Periods/search/issues and
    /// api/Periods/page.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    public class PeriodsController : Controller
    {
        private readonly DataContext _context;

        public PeriodsController(DataContext context)
        {
            _context = context;
            // This blocks on EnsureCreatedAsync in every controller instance, so the schema exists
            // before any query runs; the returned bool is discarded.
            _ = _context.Database.EnsureCreatedAsync().Result;
        }

        /// <summary>
        /// The page parameter is one-based here; q, sort and order do not affect the query.
        /// </summary>
        [HttpGet("search/issues")]
        public async Task<IActionResult> GetSearch(string q, string sort, string order, int page)
        {
            string q_tmp = Request.Headers["page-size"].FirstOrDefault();
            var page_tmp = page - 1;
            int page_size = 0;
            int value = 0;
            // A missing, non-numeric, zero or negative header falls back to a page size of 100.
            if (int.TryParse(q_tmp, out value))
            {
                page_size = value;
            }
            if (page_size <= 0)
            {
                page_size = 100;
            }

            // An empty table returns early with zero headers, which also keeps the First() calls
            // below from throwing on an empty sequence.
            if (!_context.Periods.Any())
            {
                Response.Headers.Add("begin-id", 0.ToString());
                Response.Headers.Add("end-id", 0.ToString());
                Response.Headers.Add("total-pages", 0.ToString());
                return Ok(new PeriodApi() { items = new Period[0], total_count = 0 });
            }

            Period period_last = _context.Periods.OrderByDescending(x => x.PeriodId).First();
            Period period_first = _context.Periods.OrderBy(x => x.PeriodId).First();
            // For example, ids 5 through 27 give a span of 23, even if some ids in between were
            // deleted.
            int max_id_count = period_last.PeriodId - period_first.PeriodId + 1;
            int min_id = period_first.PeriodId;
            int max_id = period_last.PeriodId;

            var page_new = page - 1;
            // This is ceiling division: a span of 23 with a page size of 10 gives (23 + 9) / 10 =
            // 3 pages.
            int _totalPage = (max_id_count + page_size - 1) / page_size;
            // With page 2, page_new is 1, so begin_id is 5 + 10 = 15 and end_id is 25, and rows
            // 15..24 are selected.
            int begin_id = min_id + (page_new) * page_size;
            int end_id = begin_id + page_size;

            List<Period> results =
            await _context.Periods.Where(x => x.PeriodId >= begin_id && x.PeriodId < end_id).ToListAsync();

            Response.Headers.Add("begin-id", begin_id.ToString());
            Response.Headers.Add("end-id", end_id.ToString());
            Response.Headers.Add("total-pages", _totalPage.ToString());
            await Task.CompletedTask;

            // total_count is the real row count, which is smaller than the id span whenever ids
            // have gaps.
            return this.Ok(new PeriodApi() { items = results.ToArray(), total_count = _context.Periods.Count() });
        }
        /// <summary>
        /// Unlike GetSearch, value is a zero-based page index: value 0 with min id 5 and size 10
        /// selects ids 5..14.
        /// </summary>
        [HttpGet("page")]
        public async Task<IActionResult> GetPage(int value)
        {
            string q = Request.Headers["page-size"].FirstOrDefault();
            var page = value;
            int page_size = 0;
            int page_value = 0;
            if (int.TryParse(q, out page_value))
            {
                page_size = page_value;
            }
            if (page_size <= 0)
            {
                page_size = 100;
            }

            if (!_context.Periods.Any())
            {
                Response.Headers.Add("begin-id", 0.ToString());
                Response.Headers.Add("end-id", 0.ToString());
                Response.Headers.Add("total-pages", 0.ToString());
                // This endpoint returns a bare list, not a PeriodApi wrapper, both here and on
                // success.
                return Ok(new List<Period>());
            }

            Period period_last = _context.Periods.OrderByDescending(x => x.PeriodId).First();
            Period period_first = _context.Periods.OrderBy(x => x.PeriodId).First();
            int max_id_count = period_last.PeriodId - period_first.PeriodId + 1;
            int min_id = period_first.PeriodId;
            int max_id = period_last.PeriodId;

            page = value;
            int _totalPage = (max_id_count + page_size - 1) / page_size;
            int begin_id = min_id + (page) * page_size;
            int end_id = begin_id + page_size;

            List<Period> results =
            await _context.Periods.Where(x => x.PeriodId >= begin_id && x.PeriodId < end_id).ToListAsync();

            Response.Headers.Add("begin-id", begin_id.ToString());
            Response.Headers.Add("end-id", end_id.ToString());
            Response.Headers.Add("total-pages", _totalPage.ToString());
            await Task.CompletedTask;

            return this.Ok(results);
        }
        /// <summary>
        /// Because value is BindRequired, a request without it fails model validation under
        /// ApiController before this body runs; value 0 turns the call into a replace of the whole
        /// table.
        /// </summary>
        [HttpPost("page")]
        public async Task<IActionResult> SetPage([FromBody]List<Period> values, [BindRequired] int value)
        {
            int min_id = 0;
            int max_id = 0;

            string q_min = Request.Headers["begin-id"].FirstOrDefault();
            string q_max = Request.Headers["end-id"].FirstOrDefault();
            string q_total = Request.Headers["total-pages"].FirstOrDefault();
            int begin_id = 0;
            int end_id = 0;
            int total = 0;
            if (int.TryParse(q_min, out int q_value))
            {
                begin_id = q_value;
            }
            if (int.TryParse(q_max, out q_value))
            {
                end_id = q_value;
            }
            if (int.TryParse(q_total, out q_value))
            {
                total = q_value;
            }

            // The table is cleared and its key counter reset before any insert, so the posted rows
            // become the only content.
            if (value == 0)
            {
                this.ResetDatabase();
            }

            var res = 0;
            if (values.Count > 0)
            {
                // All stored rows are loaded so that duplicate names and ids can be checked in
                // memory.
                List<Period> list = _context.Periods.ToList();

                List<string> charList = new List<string>();
                List<int> intList = new List<int>();
                foreach (Period item in list)
                {
                    charList.Add(item.PeriodName);
                    intList.Add(item.PeriodId);
                }

                // データをまとめて登録
                List<Period> inList = new List<Period>();
                foreach (Period item in values)
                {
                    // An item is kept only if its name is new and its id is either 0, left for the
                    // database to generate, or unused. Accepted items are added to both lists, so
                    // duplicates within the same request are dropped and the first one wins.
                    if (!charList.Contains(item.PeriodName) && (item.PeriodId == 0 || !intList.Contains(item.PeriodId)))
                    {
                        charList.Add(item.PeriodName);
                        intList.Add(item.PeriodId);
                        inList.Add(item);
                    }
                }
                if (inList.Count > 0)
                {
                    _context.Periods.AddRange(inList);
                    // res holds the number of entities SaveChangesAsync wrote; it stays 0 when
                    // nothing was accepted.
                    res = await _context.SaveChangesAsync();
                }
            }
            // The resulting id bounds go back in the max-id and min-id headers, or 0 for both when
            // the table is empty.
            if (_context.Periods.Any())
            {
                Period period_last = _context.Periods.OrderByDescending(x => x.PeriodId).First();
                Period period_first = _context.Periods.OrderBy(x => x.PeriodId).First();

                max_id = period_last.PeriodId;
                min_id = period_first.PeriodId;

                Response.Headers.Add("max-id", max_id.ToString());
                Response.Headers.Add("min-id", min_id.ToString());
            }
            else
            {
                Response.Headers.Add("max-id", 0.ToString());
                Response.Headers.Add("min-id", 0.ToString());
            }
            await Task.CompletedTask;

            return this.Ok(res);
        }

        /// <summary>
        /// Removes every row by loading and deleting it, then sets the next generated id to 1; the
        /// counter is reset whether or not rows existed.
        /// </summary>
        private void ResetDatabase()
        {
            if (_context.Periods.Any())
            {
                _context.Periods.RemoveRange(_context.Periods.ToList());
                _ = _context.SaveChangesAsync().Result;

                this.ClearKey<Period>(1);
            }
            else
            {
                this.ClearKey<Period>(1);
            }
        }
        /// <summary>
        /// Acts only on the MySQL provider and sends ALTER TABLE ... AUTO_INCREMENT through the
        /// underlying connection. That connection is opened only if it was closed, and closed again
        /// only in that case, so a connection EF already holds open stays open.
        /// </summary>
        private void ClearKey<T>(int value)
        {
            if (_context.Database.IsMySql())
            {
                using (DbCommand cmd = _context.Database.GetDbConnection().CreateCommand())
                {
                    bool isOpen = cmd.Connection.State == ConnectionState.Open;
                    if (!isOpen)
                    {
                        cmd.Connection.Open();
                    }

                    try
                    {
                        // The table name and value are formatted straight into the SQL text, not
                        // passed as parameters.
                        cmd.CommandText = string.Format("ALTER TABLE {0} AUTO_INCREMENT = {1};", GetTableName<T>(), value);
                        object obj = cmd.ExecuteScalar();
                    }
                    finally
                    {
                        if (!isOpen)
                        {
                            cmd.Connection.Close();
                        }
                    }
                }
                _ = _context.SaveChangesAsync().Result;
            }
        }
        /// <summary>
        /// Maps the model types to their fixed table names; any other type yields string.Empty.
        /// </summary>
        private string GetTableName<T>()
        {
            if (typeof(T) == typeof(Currency))
            {
                return "Currencies";
            }
            if (typeof(T) == typeof(Deposit))
            {
                return "Deposits";
            }
            if (typeof(T) == typeof(Expert))
            {
                return "Experts";
            }
            if (typeof(T) == typeof(Leverage))
            {
                return "Leverages";
            }
            if (typeof(T) == typeof(Period))
            {
                return "Periods";
            }
            if (typeof(T) == typeof(Symbol))
            {
                return "Symbols";
            }
            if (typeof(T) == typeof(TotalDay))
            {
                return "TotalDays";
            }
            return string.Empty;
        }
    }
}
