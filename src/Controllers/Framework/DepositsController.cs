/*
 * Serves and stores Deposit rows through the injected DataContext as an ASP.NET Core API. The two
 * GET endpoints page by DepositId range rather than by row offset: they read the smallest and
 * largest ID, take a window of page-size IDs counted from the smallest, and report the window
 * bounds and page count in response headers. The POST endpoint can first empty the table and reset
 * its auto-increment counter, then inserts only incoming rows whose name and nonzero ID are new,
 * and returns the saved-row count with the current max and min IDs as headers.
 */
using DOTNET_projecty_api_2.DataContexts;
using DOTNET_projecty_api_2.Models.Parameters;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;

namespace DOTNET_projecty_api_2.Controllers.Framework
{
    [Route("api/[controller]")]
    [ApiController]
    public class DepositsController : Controller
    {
        private readonly DataContext _context;
        public DepositsController(DataContext context)
        {
            _context = context;
            // Runs on every construction of the controller and blocks on the async call; whether
            // the database was newly created is ignored.
            if (!_context.Database.EnsureCreatedAsync().Result) { }
        }
        [HttpGet("search/issues")]
        public async Task<IActionResult> GetSearch(string q, string sort, string order, int page)
        {
            // A missing, unparsable, zero or negative page-size header falls back to 100.
            string pageSizeHeader = Request.Headers["page-size"].FirstOrDefault();
            // Here page is one-based, so page 1 starts at the smallest ID.
            int pageIndex = page - 1;
            int pageSize = 0;
            if (int.TryParse(pageSizeHeader, out int size))
                pageSize = size;
            if (pageSize <= 0)
                pageSize = 100;
            if (!_context.Deposits.Any())
            {
                Response.Headers.Add("begin-id", 0.ToString());
                Response.Headers.Add("end-id", 0.ToString());
                Response.Headers.Add("total-pages", 0.ToString());
                return Ok(new DepositApi() { items = new Deposit[0], total_count = 0 });
            }
            var maxItem = _context.Deposits.OrderByDescending(x => x.DepositId).First();
            var minItem = _context.Deposits.OrderBy(x => x.DepositId).First();
            int maxDepositId = maxItem.DepositId;
            int minDepositId = minItem.DepositId;
            // total is the ID span, not the row count, so gaps left by deleted IDs still count
            // toward pages. Example: IDs 5 to 24 with page size 10 give total 20 and 2 pages; page
            // 2 gives pageIndex 1, begin_id 15, end_id 25.
            int total = maxDepositId - minDepositId + 1;
            int min_id = minDepositId;
            pageIndex = page - 1;
            int _totalPage = (total + pageSize - 1) / pageSize;
            int begin_id = min_id + pageIndex * pageSize;
            int end_id = begin_id + pageSize;

            // The range is half-open, begin_id inclusive and end_id exclusive, so a page holds
            // fewer than pageSize rows wherever IDs are missing.
            var results = await _context.Deposits.Where(x => x.DepositId >= begin_id && x.DepositId < end_id).ToListAsync();
            Response.Headers.Add("begin-id", begin_id.ToString());
            Response.Headers.Add("end-id", end_id.ToString());
            Response.Headers.Add("total-pages", _totalPage.ToString());
            await Task.CompletedTask;
            // total_count is the real number of rows, which can be smaller than the ID span used
            // for total-pages.
            return Ok(new DepositApi { items = results.ToArray(), total_count = _context.Deposits.Count() });
        }
        [HttpGet("page")]
        public async Task<IActionResult> GetPage(int value)
        {
            string pageSizeHeader = Request.Headers["page-size"].FirstOrDefault();
            // Unlike GetSearch, value is zero-based: value 0 starts at the smallest ID.
            int pageIndex = value;
            int pageSize = 0;
            if (int.TryParse(pageSizeHeader, out int size))
                pageSize = size;
            if (pageSize <= 0)
                pageSize = 100;
            if (!_context.Deposits.Any())
            {
                Response.Headers.Add("begin-id", 0.ToString());
                Response.Headers.Add("end-id", 0.ToString());
                Response.Headers.Add("total-pages", 0.ToString());
                // The empty case returns a bare list, matching the non-empty result of this
                // endpoint rather than the DepositApi wrapper.
                return Ok(new List<Deposit>());
            }
            var maxItem = _context.Deposits.OrderByDescending(x => x.DepositId).First();
            var minItem = _context.Deposits.OrderBy(x => x.DepositId).First();
            int maxDepositId = maxItem.DepositId;
            int minDepositId = minItem.DepositId;
            int total = maxDepositId - minDepositId + 1;
            int min_id = minDepositId;
            pageIndex = value;
            int _totalPage = (total + pageSize - 1) / pageSize;
            int begin_id = min_id + pageIndex * pageSize;
            int end_id = begin_id + pageSize;

            var results = await _context.Deposits.Where(x => x.DepositId >= begin_id && x.DepositId < end_id).ToListAsync();
            Response.Headers.Add("begin-id", begin_id.ToString());
            Response.Headers.Add("end-id", end_id.ToString());
            Response.Headers.Add("total-pages", _totalPage.ToString());
            await Task.CompletedTask;
            return Ok(results);
        }

        [HttpPost("page")]
        public async Task<IActionResult> SetPage([FromBody] List<Deposit> values, [BindRequired] int value)
        {
            // A value of 0 empties the table and resets its key counter before the new rows are
            // considered.
            if (value == 0)
                ResetDatabase();
            var res = 0;
            if (values.Count > 0)
            {
                // Remove duplicated data
                var data = _context.Deposits.ToList();
                List<string> names = new List<string>();
                List<int> ids = new List<int>();
                foreach (var item in data)
                {
                    names.Add(item.DepositName);
                    ids.Add(item.DepositId);
                }
                List<Deposit> add = new List<Deposit>();
                // An item is skipped when its name already exists or its nonzero ID already
                // exists; items with ID 0 are checked by name only. Accepted items are recorded
                // too, so duplicates inside the same request are also dropped.
                foreach (var item in values)
                    if (!(names.Contains(item.DepositName) || (item.DepositId != 0 && ids.Contains(item.DepositId))))
                    {
                        names.Add(item.DepositName);
                        ids.Add(item.DepositId);
                        add.Add(item);
                    }

                if (add.Count > 0)
                {
                    _context.Deposits.AddRange(add);
                    // res is the number of state entries SaveChangesAsync wrote and stays 0 when
                    // nothing was added.
                    res = await _context.SaveChangesAsync();
                }
            }

            // The headers reflect the table after any insert, or 0 and 0 when it is empty.
            if (_context.Deposits.Any())
            {
                var maxItem = _context.Deposits.OrderByDescending(x => x.DepositId).First();
                var minItem = _context.Deposits.OrderBy(x => x.DepositId).First();
                int maxDepositId = maxItem.DepositId;
                int minDepositId = minItem.DepositId;

                Response.Headers.Add("max-id", maxDepositId.ToString());
                Response.Headers.Add("min-id", minDepositId.ToString());
            }
            else
            {
                Response.Headers.Add("max-id", 0.ToString());
                Response.Headers.Add("min-id", 0.ToString());
            }

            await Task.CompletedTask;
            return Ok(res);
        }
        private void ResetDatabase()
        {
            if (_context.Deposits.Any())
            {
                // Loads every row, marks it deleted and blocks until the delete is saved.
                _context.Deposits.RemoveRange(_context.Deposits.ToList());
                _ = _context.SaveChangesAsync().Result;
                // Both branches reset the counter, so it is reset even when the table was already
                // empty.
                ClearKey<Deposit>();
            }
            else
                ClearKey<Deposit>();
        }
        private void ClearKey<T>(int value = 1)
        {
            // Only MySQL gets the counter reset; for any other provider this method does nothing.
            if (_context.Database.IsMySql())
            {
                using var cmd = _context.Database.GetDbConnection().CreateCommand();
                // The connection is opened here only if EF Core has not opened it, and closed
                // afterwards only in that case, leaving the shared connection as it was found.
                bool mustCloseConnection = (cmd.Connection.State != System.Data.ConnectionState.Open);
                if (mustCloseConnection)
                {
                    cmd.Connection.Open();
                }
                try
                {
                    // With the default value 1 on an emptied table, MySQL hands out ID 1 to the
                    // next inserted row.
                    cmd.CommandText = string.Format("ALTER TABLE {0} AUTO_INCREMENT = {1};", GetTableName<T>(), value);
                    cmd.ExecuteScalar();
                }
                finally
                {
                    if (mustCloseConnection)
                    {
                        cmd.Connection.Close();
                    }
                }
                _ = _context.SaveChangesAsync().Result;
            }
        }
        private string GetTableName<T>()
        {
            // Maps each known entity type to a fixed table name; any other type yields an empty
            // string.
            if (typeof(T) == typeof(Currency))
                return "Currencies";
            else if (typeof(T) == typeof(Deposit))
                return "Deposits";
            else if (typeof(T) == typeof(Expert))
                return "Experts";
            else if (typeof(T) == typeof(Leverage))
                return "Leverages";
            else if (typeof(T) == typeof(Period))
                return "Periods";
            else if (typeof(T) == typeof(Symbol))
                return "Symbols";
            else if (typeof(T) == typeof(TotalDay))
                return "TotalDays";
            return string.Empty;
        }
    }
}
