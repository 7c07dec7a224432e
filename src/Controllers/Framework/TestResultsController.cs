/*
 * Serves paged reads and bulk inserts of test results stored through the shared data context. Both
 * GET endpoints read a page size from the "page-size" header and slice by ID range, not by row
 * position. They report the slice in "begin-id", "end-id" and "total-pages" response headers. The
 * POST endpoint can first wipe the table and reset its MySQL auto-increment counter. It then
 * inserts only incoming rows whose IDs are 0 or not yet stored, and reports the stored ID bounds
 * in "max-id" and "min-id" headers.
 */
using System;
using DOTNET_projecty_api_2.DataContexts;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.EntityFrameworkCore;
using System.Threading.Tasks;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using System.Text.Encodings.Web;
using System.Text.Unicode;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Collections.Generic;
using DOTNET_projecty_api_2.Models.TesterResults;
using System.Linq;
using System.Data.Common;

namespace DOTNET_projecty_api_2.Controllers.Framework
{
    [Route("api/[controller]")]
    [ApiController]
    public class TestResultsController : Controller
    {
        /// <summary>
        /// Request-scoped context handed in by dependency injection; every endpoint and helper
        /// below reads and writes through it.
        /// </summary>
        private readonly DataContext _context;

        public TestResultsController(DataContext context)
        {
            _context = context;
            // Blocks until the schema exists, creating it if missing. This runs on every
            // controller instantiation, so the tables exist before any action queries them.
            _ = _context.Database.EnsureCreatedAsync().Result;
        }

        [HttpGet("search/issues")]
        public async Task<IActionResult> GetSearch(string q, string sort, string order, int page)
        {
            // Header is optional; a missing value yields null, which the TryParse below rejects.
            string pageSize = Request.Headers["page-size"].FirstOrDefault();

            // Calculate page
            int _pageNow = page - 1;

            // Calculate page size
            int _pageSize = 0;
            int size = 0;

            if (int.TryParse(pageSize, out size))
            {
                _pageSize = size;
            }
            // Catches a missing or non-numeric header (left at 0) and zero or negative sizes, so
            // the page-count division below never divides by zero.
            if (_pageSize <= 0)
            {
                _pageSize = 10;
            }

            // Check TestResults empty
            if (! _context.TestResults.Any()) {
                // Create headers
                Response.Headers.Add("begin-id", 0.ToString());
                Response.Headers.Add("end-id", 0.ToString());
                Response.Headers.Add("total-pages", 0.ToString());

                return Ok(new TestResultApi() { items = new TestResult[0], total_count = 0 });
            }
            // Calculate range of all test results
            var _getMaxId = _context.TestResults.OrderByDescending(x => x.ID).First();
            var _getMinId = _context.TestResults.OrderBy(x => x.ID).First();

            // Counts the IDs spanned, not the rows stored, so gaps from deleted rows still count
            // toward the page total.
            int _range = _getMaxId.ID - _getMinId.ID + 1;
            int _minRange = _getMinId.ID;
            int _maxRange = _getMaxId.ID;

            // Redefine page 
            _pageNow = page - 1;
            // Ceiling division: with IDs 5..27 and page size 10, the range is 23 and (23 + 9) / 10
            // gives 3 pages.
            int _totalPage = (_range + _pageSize - 1) / _pageSize;


            // Calculate page value
            int begin_id = _minRange + (_pageNow * _pageSize);
            // Here `page` is 1-based: with minimum ID 5 and size 10, page 2 gives begin 15 and end
            // 25 (exclusive). Because slicing is by ID, a page with gaps can return fewer than
            // page-size items.
            int end_id = begin_id + _pageSize;

            // Get page
            List<TestResult> results = await _context.TestResults.Where(x => x.ID >= begin_id && x.ID < end_id).ToListAsync();

            // Create headers
            Response.Headers.Add("begin-id", begin_id.ToString());
            Response.Headers.Add("end-id", end_id.ToString());
            Response.Headers.Add("total-pages", _totalPage.ToString());

            // Finalize operation
            await Task.CompletedTask;

            // Return result
            return Ok(new TestResultApi
            {
                items = results.ToArray(),
                total_count = _context.TestResults.Count()
            });
        }

        /// <summary>
        /// Same ID-range paging as GetSearch, but returns a bare list and takes `value` as a
        /// 0-based page.
        /// </summary>
        [HttpGet("page")]
        public async Task<IActionResult> GetPage(int value)
        {
            string pageSize = Request.Headers["page-size"].FirstOrDefault();

            // Calculate page
            int _pageNow = value;

            // Calculate page size
            int _pageSize = 0;
            int size = 0;

            if (int.TryParse(pageSize, out size))
            {
                _pageSize = size;
            }
            if (_pageSize <= 0)
            {
                _pageSize = 10;
            }

            // Check TestResults empty
            if (!_context.TestResults.Any())
            {
                // Create headers
                Response.Headers.Add("begin-id", 0.ToString());
                Response.Headers.Add("end-id", 0.ToString());
                Response.Headers.Add("total-pages", 0.ToString());

                // The empty case returns an empty list, matching the non-empty return shape below.
                return Ok(new List<TestResult>());
            }
            // Calculate range of all test results
            var _getMaxId = _context.TestResults.OrderByDescending(x => x.ID).First();
            var _getMinId = _context.TestResults.OrderBy(x => x.ID).First();

            int _range = _getMaxId.ID - _getMinId.ID + 1;
            int _minRange = _getMinId.ID;
            int _maxRange = _getMaxId.ID;

            // Redefine page
            _pageNow = value;
            int _totalPage = (_range + _pageSize - 1) / _pageSize;

            // Calculate page value
            int begin_id = _minRange + (_pageNow * _pageSize);
            int end_id = begin_id + _pageSize;

            // Get page
            List<TestResult> results = await _context.TestResults.Where(x => x.ID >= begin_id && x.ID < end_id).ToListAsync();

            // Create headers
            Response.Headers.Add("begin-id", begin_id.ToString());
            Response.Headers.Add("end-id", end_id.ToString());
            Response.Headers.Add("total-pages", _totalPage.ToString());

            // Finalize operation
            await Task.CompletedTask;

            // Return result
            return Ok(results);
        }

        /// <summary>
        /// `value` is a required query parameter; 0 clears the table and resets its key before the
        /// posted rows are inserted.
        /// </summary>
        [HttpPost("page")]
        public async Task<IActionResult> SetPage([FromBody] List<TestResult> values, [BindRequired] int value)
        {
            string STR_begin_id = Request.Headers["begin-id"].FirstOrDefault();
            string STR_end_id = Request.Headers["end-id"].FirstOrDefault();
            string STR_total_pages = Request.Headers["total-pages"].FirstOrDefault();

            // Convert data
            int INT_STR_begin_id = 0;
            int INT_STR_end_id = 0;
            int INT_STR_total_pages = 0;

            int temp_int = 0;

            if (! int.TryParse(STR_begin_id, out temp_int))
            {
                INT_STR_begin_id = temp_int;
            }
            if (! int.TryParse(STR_end_id, out temp_int))
            {
                INT_STR_end_id = temp_int;
            }
            if (! int.TryParse(STR_total_pages, out temp_int))
            {
                INT_STR_total_pages = temp_int;
            }

            // Reset database
            if (value == 0)
            {
                // Runs before the diff below, so after a reset every posted row counts as new.
                ResetDatabase();
            }

            // Check diff
            int res = 0;
            if (values.Count > 0)
            {
                // Get all test results
                List<TestResult> getTestResults = _context.TestResults.ToList();
                // Snapshot of stored IDs used to skip rows that already exist.
                List<int> getTestResults_id = new List<int>();
                foreach (var i in getTestResults)
                {
                    getTestResults_id.Add(i.ID);
                }

                // Get diff
                List<TestResult> results_diff = new List<TestResult>();
                foreach (var i in values)
                {
                    // Validate diff
                    if (i.ID == 0 || !getTestResults_id.Contains(i.ID))
                    {
                        getTestResults_id.Add(i.ID);
                        results_diff.Add(i);
                    }
                }

                // Check diff
                if (results_diff.Count > 0)
                {
                    // Add passed test results
                    _context.TestResults.AddRange(results_diff);

                    // Save state
                    res = await _context.SaveChangesAsync();
                }
            }

            // Calculate range of all test results
            if (_context.TestResults.Any())
            {
                // Bounds are read after the insert, so the headers reflect the table including the
                // rows just added.
                var _getMaxId = _context.TestResults.OrderByDescending(x => x.ID).First();
                var _getMinId = _context.TestResults.OrderBy(x => x.ID).First();

                int max_id = _getMaxId.ID;
                int min_id = _getMinId.ID;

                Response.Headers.Add("max-id", max_id.ToString());
                Response.Headers.Add("min-id", min_id.ToString());
            }
            else
            {
                // An empty table reports both bounds as 0.
                Response.Headers.Add("max-id", 0.ToString());
                Response.Headers.Add("min-id", 0.ToString());
            }

            // Finalize operation
            await Task.CompletedTask;

            // Return result
            return Ok(res);
        }


        // Reset Database
        void ResetDatabase()
        {
            // Clear database
            if (_context.TestResults.Any())
            {
                // Delete TestResults
                _context.TestResults.RemoveRange(_context.TestResults.ToList());
                // Blocks on the save so the rows are gone before the counter is reset.
                _ = _context.SaveChangesAsync().Result;

                // Clear key
                ClearKey<TestResult>(1);
            }
            else
            {
                // Clear key
                ClearKey<TestResult>(1);
            }
        }

        // Reset auto-increment key
        void ClearKey<T>(int value)
        {
            // Check provider
            if (_context.Database.IsMySql())
            {
                using (var command = _context.Database.GetDbConnection().CreateCommand())
                {
                    // Remembers whether the context already had the connection open, so the
                    // finally block closes it only if this method opened it.
                    bool wasOpen = command.Connection.State == System.Data.ConnectionState.Open;
                    if (!wasOpen) command.Connection.Open();
                    try
                    {
                        // Query string
                        command.CommandText = String.Format("ALTER TABLE {0} AUTO_INCREMENT = {1};", GetTableName<T>(), value);

                        // Execute query
                        var result = command.ExecuteScalar();
                    }
                    finally
                    {
                        if (!wasOpen) command.Connection.Close();
                    }
                }

                // Save state
                _ = _context.SaveChangesAsync().Result;
            }
        }

        // Get table name
        string GetTableName<T>()
        {
            // Maps the entity type to its table name; any other type yields an empty string.
            if (typeof(T) == typeof(Models.TesterResults.TestResult))
            {
                return "TestResults";
            }
            else
            {
                return String.Empty;
            }
        }
    }
}
