/*
 * Serves TotalDay records over HTTP as fixed-size pages keyed by id range, and accepts bulk
 * uploads of them. The read endpoints take the smallest and largest TotalDayId and split that id
 * span into pages. Page size comes from the page-size request header, or 100 when it is missing or
 * not positive. The chosen id window and the page count go back in response headers. The upload
 * endpoint can first empty the table and, on MySQL, reset its auto-increment counter, then inserts
 * only entries whose name and id are not already present.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using DOTNET_projecty_api_2.DataContexts;
using DOTNET_projecty_api_2.Models.Parameters;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.EntityFrameworkCore;

namespace DOTNET_projecty_api_2.Controllers.Framework
{
    [Route("api/[controller]")]
    [ApiController]
    public class TotalDaysController : Controller
    {
        private readonly DataContext _context;

        public TotalDaysController(DataContext context)
        {
            _context = context;
            // Blocks on EnsureCreatedAsync so the schema exists before any action queries
            // TotalDays; this runs each time the controller is constructed.
            _ = _context.Database.EnsureCreatedAsync().Result;
        }
        
        [HttpGet("search/issues")]
        public async Task<IActionResult> GetSearch(string q, string sort, string order, int page)
        {
            string pageSizeHeader = Request.Headers["page-size"].FirstOrDefault();

            // page is one-based here: page 1 becomes pageNum 0, so the first window starts at the
            // smallest id.
            int pageNum = page - 1;
            int pageSize = 0;
            // TryParse leaves pageSize at 0 when the header is absent or not a number, and the
            // next check turns that into 100.
            int.TryParse(pageSizeHeader, out pageSize);
            if (pageSize <= 0)
                pageSize = 100;

            // An empty table returns zeroed headers and an empty wrapper before the First() calls
            // below, which need at least one row.
            if (!_context.TotalDays.Any())
            {
                Response.Headers.Add("begin-id", (0).ToString());
                Response.Headers.Add("end-id", (0).ToString());
                Response.Headers.Add("total-pages", (0).ToString());

                return Ok(new TotalDayApi() { items = new TotalDay[0], total_count = 0 });
            }

            TotalDay _last = _context.TotalDays.OrderByDescending(x => x.TotalDayId).First();
            TotalDay _first = _context.TotalDays.OrderBy(x => x.TotalDayId).First();

            // This is the id span, not the row count, so gaps left by deleted ids still take page
            // slots; ids 5 through 254 give _count 250.
            int _count = _last.TotalDayId - _first.TotalDayId + 1;
            int _start = _first.TotalDayId;
            int _finish = _last.TotalDayId;

            pageNum = page - 1;

            // Ceiling division: _count 250 with pageSize 100 gives (250 + 99) / 100 = 3 pages.
            int _totalPage = ((_count + pageSize - 1) / pageSize);
            // The window is half-open, [begin_id, end_id). With first id 5, page 2 and size 100,
            // begin_id is 105 and end_id is 205. A page past the last id yields an empty list.
            int begin_id = _start + (pageNum * pageSize);
            int end_id = begin_id + pageSize;

            List<TotalDay> results = await _context.TotalDays.
                Where(x => x.TotalDayId >= begin_id && x.TotalDayId < end_id).ToListAsync();

            Response.Headers.Add("begin-id", (begin_id).ToString());
            Response.Headers.Add("end-id", (end_id).ToString());
            Response.Headers.Add("total-pages", (_totalPage).ToString());
            await Task.CompletedTask;
            return Ok(new TotalDayApi()
            {
                items = results.ToArray(),
                total_count = _context.TotalDays.Count(),
            });
        }

        [HttpGet("page")]
        public async Task<IActionResult> GetPage(int value)
         {
            string pageSizeHeader = Request.Headers["page-size"].FirstOrDefault();

            // Unlike GetSearch, value is zero-based here: value 0 is the first page, and the
            // result is a bare list rather than a wrapper.
            int pageNum = value;
            int pageSize = 0;
            int.TryParse(pageSizeHeader, out pageSize);
            if (pageSize <= 0)
                pageSize = 100;

            if (!_context.TotalDays.Any())
            {
                Response.Headers.Add("begin-id", (0).ToString());
                Response.Headers.Add("end-id", (0).ToString());
                Response.Headers.Add("total-pages", (0).ToString());

                return Ok(new List<TotalDay>());

            }

            TotalDay _last = _context.TotalDays.OrderByDescending(x => x.TotalDayId).First();
            TotalDay _first = _context.TotalDays.OrderBy(x => x.TotalDayId).First();

            int _count = _last.TotalDayId - _first.TotalDayId + 1;
            int _start = _first.TotalDayId;
            int _finish = _last.TotalDayId;

            pageNum = value;

            int _totalPage = ((_count + pageSize - 1) / pageSize);
            int begin_id = _start + (pageNum * pageSize);
            int end_id = begin_id + pageSize;

            List<TotalDay> results = await _context.TotalDays.
                Where(x => x.TotalDayId >= begin_id && x.TotalDayId < end_id).ToListAsync();

            Response.Headers.Add("begin-id", (begin_id).ToString());
            Response.Headers.Add("end-id", (end_id).ToString());
            Response.Headers.Add("total-pages", (_totalPage).ToString());
            await Task.CompletedTask;
            return Ok(results);
        }

        [HttpPost("page")]
        public async Task<IActionResult> SetPage([FromBody] List<TotalDay> values, [BindRequired] int value)
        {
            string begin_id = Request.Headers["begin-id"].FirstOrDefault();
            string end_id = Request.Headers["end-id"].FirstOrDefault();
            string total_pages = Request.Headers["total-pages"].FirstOrDefault();

            int _begin_id = 0;
            int _end_id = 0;
            int _total_pages = 0;

            int tmp = 0;
            if (int.TryParse(begin_id, out tmp))
                _begin_id = tmp;
            if (int.TryParse(end_id, out tmp))
                _end_id = tmp;
            if (int.TryParse(total_pages, out tmp))
                _total_pages = tmp;

            if (value == 0) ResetDatabase();

            int res = 0;

            if (values.Count > 0)
            {
                // Existing names and ids are collected so each incoming entry is checked against
                // both the table and entries already accepted from the same body.
                List<TotalDay> currValues = _context.TotalDays.ToList();
                List<string> keys = new List<string>();
                List<int> ids = new List<int>();

                foreach (TotalDay currValue in currValues)
                {
                    keys.Add(currValue.TotalDayName);
                    ids.Add(currValue.TotalDayId);
                }

                List<TotalDay> addValues = new List<TotalDay>();

                foreach (TotalDay value_a in values)
                {
                    // An entry is kept only if its name is new and its id is 0 or not yet used.
                    // Two entries with the same name in one body therefore keep just the first.
                    if (!keys.Contains(value_a.TotalDayName) && (value_a.TotalDayId == 0 || !ids.Contains(value_a.TotalDayId)))
                    {
                        keys.Add(value_a.TotalDayName);
                        ids.Add(value_a.TotalDayId);
                        addValues.Add(value_a);
                    }
                }
                if (addValues.Count > 0)
                {
                    _context.TotalDays.AddRange(addValues);
                    // res is the count SaveChangesAsync reports, and stays 0 when nothing new was
                    // sent.
                    res = await _context.SaveChangesAsync();
                }
            }
            // max-id and min-id report the id bounds after any insert, or 0 for both when the
            // table is empty.
            if (_context.TotalDays.Any())
            {
                int max_val = _context.TotalDays.OrderByDescending(x => x.TotalDayId).First().TotalDayId;
                int min_val = _context.TotalDays.OrderBy(x => x.TotalDayId).First().TotalDayId;

                Response.Headers.Add("max-id", (max_val).ToString());
                Response.Headers.Add("min-id", (min_val).ToString());
            }
            else
            {
                Response.Headers.Add("max-id", (0).ToString());
                Response.Headers.Add("min-id", (0).ToString());
            }

            await Task.CompletedTask;
            return Ok(res);
        }

        /// <summary>
        /// Removes all TotalDay rows by loading and deleting them, then asks ClearKey to restart
        /// the key counter at 1 whether or not rows existed.
        /// </summary>
        private void ResetDatabase()
        {
            if (_context.TotalDays.Any())
            {
                _context.TotalDays.RemoveRange(_context.TotalDays.ToList());
                _ = _context.SaveChangesAsync().Result;

                ClearKey<TotalDay>(1);
            }
            else
            {
                ClearKey<TotalDay>(1);
            }
        }

        private void ClearKey<T>(int value)
        {
            // Only MySQL gets the ALTER TABLE; with other providers the key counter is left as it
            // is.
            if (_context.Database.IsMySql())
            {
                using (DbCommand cmd = _context.Database.GetDbConnection().CreateCommand())
                {
                    // The connection is opened only if it was closed, and closed again in finally,
                    // so an already open connection stays open.
                    bool wasOpen = cmd.Connection.State == ConnectionState.Open;
                    if (!wasOpen) cmd.Connection.Open();
                    try
                    {
                        // For TotalDay with value 1 this gives ALTER TABLE TotalDays
                        // AUTO_INCREMENT = 1;
                        cmd.CommandText = string.Format("ALTER TABLE {0} AUTO_INCREMENT = {1};", GetTableName<T>(), value);
                        var result = cmd.ExecuteScalar();
                    }
                    finally
                    {
                        if (!wasOpen) cmd.Connection.Close();
                    }
                }

                _ = _context.SaveChangesAsync().Result;
            }
        }

        private string GetTableName<T>()
        {
            // Maps each listed entity type to a fixed table name; any other type gives an empty
            // string.
            if (typeof(T) == typeof(Currency))
                return "Currencies";
            if (typeof(T) == typeof(Deposit))
                return "Deposits";
            if (typeof(T) == typeof(Expert))
                return "Experts";
            if (typeof(T) == typeof(Leverage))
                return "Leverages";
            if (typeof(T) == typeof(Period))
                return "Periods";
            if (typeof(T) == typeof(Symbol))
                return "Symbols";
            if (typeof(T) == typeof(TotalDay))
                return "TotalDays";

            return string.Empty;
        }
    }
}
