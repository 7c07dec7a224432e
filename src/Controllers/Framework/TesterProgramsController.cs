/*
 * Serves a tester-program table over HTTP through Entity Framework, with id-range paging reads,
 * bulk inserts and a generator that rebuilds the table. The two paging reads share one scheme:
 * they take the lowest and highest ProgramId and cut that span into fixed-width id windows, so
 * paging follows key values, not row positions. The insert and generate actions both go through
 * ResetDatabase, which deletes every row and, on MySQL, restarts the key counter at 1 through
 * ClearKey and GetTableName. The generator turns the contents of the lookup tables into rows with
 * ListToString.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using DOTNET_projecty_api_2.DataContexts;
using DOTNET_projecty_api_2.Models.Parameters;
using DOTNET_projecty_api_2.Models.TesterResults;
using DOTNET_projecty_api_2.Models.Tradings;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.EntityFrameworkCore;

namespace DOTNET_projecty_api_2.Controllers.Framework
{
    /// <summary>
    /// Every action reads and writes the TesterPrograms set of the injected DataContext. Paging
    /// state such as the id window and page count goes back to the client only in response headers.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    public class TesterProgramsController : Controller
    {
        // This route url : /api/TesterPrograms
        // -------------------------------------
        private readonly DataContext _context;

        public TesterProgramsController(DataContext context)
        {
            _context = context;
            // The database schema is created if it is missing before any action runs, and the
            // constructor blocks until that check finishes.
            var _isCreate = _context.Database.EnsureCreatedAsync().Result;
        }

        /// <summary>
        /// This route url : /api/TesterPrograms/search/issues
        /// </summary>
        // This route url : /api/TesterPrograms/search/issues
        // ---------------------------------------------------
        [HttpGet("search/issues")]
        public async Task<IActionResult> GetSearch(string q, string sort, string order, int page)
        {
            // A missing or non-numeric page-size header, or a value of zero or less, falls back to
            // 10 rows per page.
            var _pageSizeHeader = Request.Headers["page-size"].FirstOrDefault();
            // The page query value is one-based here, so page=1 is the first window. GetPage takes
            // a zero-based index instead.
            int _pageIndex = page - 1;
            int _pageSize = 10;
            if (Int32.TryParse(_pageSizeHeader, out int _parsed))
                _pageSize = _parsed;
            if (_pageSize <= 0)
                _pageSize = 10;
            // On an empty table the paging headers are all 0 and the body is a wrapper with no
            // items.
            if (!_context.TesterPrograms.Any())
            {
                // Start
                // ----------------------------------------
                Response.Headers.Add("begin-id", 0.ToString());
                // ----------------------------------------
                Response.Headers.Add("end-id", 0.ToString());
                // ----------------------------------------
                Response.Headers.Add("total-pages", 0.ToString());
                // ----------------------------------------

                return Ok(new TesterProgramApi() { items = new TesterProgram[0], total_count = 0 });
            }
            #region GetTotalPage
            // ----------------------------------------
            TesterProgram _last = _context.TesterPrograms.OrderByDescending(x => x.ProgramId).First();
            TesterProgram _first = _context.TesterPrograms.OrderBy(x => x.ProgramId).First();
            // The id span counts every key between the lowest and highest, gaps included. With ids
            // 5..27 the span is 23, so a window holding fewer than page-size rows means there are
            // gaps in the ids.
            int _range = _last.ProgramId - _first.ProgramId + 1;
            int _min = _first.ProgramId;
            int _max = _last.ProgramId;
            _pageIndex = page - 1;
            // This is ceiling division. A span of 23 with page size 10 gives (23+9)/10 = 3 pages.
            int _totalPage = (_range + _pageSize - 1) / _pageSize;
            // The window starts at the lowest id, not at 1. With min 5, page=2 and size 10 the
            // index is 1, so begin is 15 and end is 25, and rows 15..24 are returned.
            int begin_id = _min + (_pageIndex * _pageSize);
            int end_id = begin_id + _pageSize;
            // ----------------------------------------
            List<TesterProgram> results = await _context.TesterPrograms
                                                    .Where(x => (x.ProgramId >= begin_id) && (x.ProgramId < end_id))
                                                    .ToListAsync();
            // Start
            // ----------------------------------------
            Response.Headers.Add("begin-id", begin_id.ToString());
            // ----------------------------------------
            Response.Headers.Add("end-id", end_id.ToString());
            // ----------------------------------------
            Response.Headers.Add("total-pages", _totalPage.ToString());
            // ----------------------------------------
            await Task.CompletedTask;
            // total_count is the real row count, which can be smaller than the id span when keys
            // have gaps.
            return Ok(new TesterProgramApi()
            {
                items = results.ToArray(),
                total_count = _context.TesterPrograms.Count()
            });
            #endregion
        }

        /// <summary>
        /// This route url : /api/TesterPrograms/page?value=0
        /// </summary>
        // This route url : /api/TesterPrograms/page?value=0
        // -------------------------------------
        [HttpGet("page")]
        public async Task<IActionResult> GetPage(int value)
        {
            var _pageSizeHeader = Request.Headers["page-size"].FirstOrDefault();
            // The value query parameter is used directly as a zero-based window index. With min 5
            // and size 10, value=0 covers ids 5..14.
            int _pageIndex = value;
            int _pageSize = 10;
            if (Int32.TryParse(_pageSizeHeader, out int _parsed))
                _pageSize = _parsed;
            if (_pageSize <= 0)
                _pageSize = 10;
            // On an empty table the body is a bare empty list, not the wrapper that GetSearch
            // returns.
            if (!_context.TesterPrograms.Any())
            {
                // Start
                // ----------------------------------------
                Response.Headers.Add("begin-id", 0.ToString());
                // ----------------------------------------
                Response.Headers.Add("end-id", 0.ToString());
                // ----------------------------------------
                Response.Headers.Add("total-pages", 0.ToString());
                // ----------------------------------------

                return Ok(new List<TesterProgram>());
            }
            #region GetTotalPage
            // ----------------------------------------
            TesterProgram _last = _context.TesterPrograms.OrderByDescending(x => x.ProgramId).First();
            TesterProgram _first = _context.TesterPrograms.OrderBy(x => x.ProgramId).First();
            int _range = _last.ProgramId - _first.ProgramId + 1;
            int _min = _first.ProgramId;
            int _max = _last.ProgramId;
            _pageIndex = value;
            int _totalPage = (_range + _pageSize - 1) / _pageSize;
            int begin_id = _min + (_pageIndex * _pageSize);
            int end_id = begin_id + _pageSize;
            // ----------------------------------------
            List<TesterProgram> results = await _context.TesterPrograms
                                                    .Where(x => (x.ProgramId >= begin_id) && (x.ProgramId < end_id))
                                                    .ToListAsync();
            // Start
            // ----------------------------------------
            Response.Headers.Add("begin-id", begin_id.ToString());
            // ----------------------------------------
            Response.Headers.Add("end-id", end_id.ToString());
            // ----------------------------------------
            Response.Headers.Add("total-pages", _totalPage.ToString());
            // ----------------------------------------
            await Task.CompletedTask;
            // The body is a plain list here, with no total count, and the window and page count
            // are sent only in the headers.
            return Ok(results);
            #endregion
        }

        /// <summary>
        /// This route url : /api/TesterPrograms/page?value=0
        /// </summary>
        // This route url : /api/TesterPrograms/page?value=0
        // -------------------------------------
        [HttpPost("page")]
        public async Task<IActionResult> SetPage([FromBody] List<TesterProgram> values, [BindRequired] int value)
        {
            var _b_id = Request.Headers["begin-id"].FirstOrDefault();
            var _e_id = Request.Headers["end-id"].FirstOrDefault();
            var _total = Request.Headers["total-pages"].FirstOrDefault();
            int _bg_id = 0;
            int _en_id = 0;
            int _total_p = 0;
            int _out = 0;
            if (!Int32.TryParse(_b_id, out _out))
                _bg_id = _out;
            if (!Int32.TryParse(_e_id, out _out))
                _en_id = _out;
            if (!Int32.TryParse(_total, out _out))
                _total_p = _out;
            // A value of 0 wipes the whole table before the posted rows are inserted, so it
            // replaces the table. Any other value appends to it.
            if (value == 0)
            {
                ResetDatabase();
            }
            int res = 0;
            // The response body is res, so it stays 0 when the posted list is empty or every item
            // is skipped.
            if (values.Count > 0)
            {
                List<TesterProgram> _programs = _context.TesterPrograms.ToList();
                // The list is filled with the keys already stored so that posted rows with a taken
                // id are skipped.
                List<int> _ids = new List<int>();
                foreach (var item in _programs)
                {
                    _ids.Add(item.ProgramId);
                }
                List<TesterProgram> _newPrograms = new List<TesterProgram>();
                foreach (var item in values)
                {
                    // Items with ProgramId 0 are always inserted and get their key from the
                    // database. A nonzero id is inserted only when it is neither stored already
                    // nor seen earlier in the same batch. Adding 0 to the list has no effect on
                    // later items, since id-0 items skip the check.
                    if (item.ProgramId == 0 || !_ids.Contains(item.ProgramId))
                    {
                        _ids.Add(item.ProgramId);
                        _newPrograms.Add(item);
                    }
                }
                if (_newPrograms.Count > 0)
                {
                    _context.TesterPrograms.AddRange(_newPrograms);
                    // res is the number of entries SaveChangesAsync reports as written.
                    res = await _context.SaveChangesAsync();
                }
            }
            // The max-id and min-id headers report the key span after insertion, and both are 0
            // when the table ended up empty.
            if (_context.TesterPrograms.Any())
            {
                // Start
                // ----------------------------------------
                int max_id = _context.TesterPrograms.OrderByDescending(x => x.ProgramId).First().ProgramId;
                // ----------------------------------------
                int min_id = _context.TesterPrograms.OrderBy(x => x.ProgramId).First().ProgramId;
                // ----------------------------------------
                Response.Headers.Add("max-id", max_id.ToString());
                // ----------------------------------------
                Response.Headers.Add("min-id", min_id.ToString());
                // ----------------------------------------
            }
            else
            {
                // Start
                // ----------------------------------------
                Response.Headers.Add("max-id", 0.ToString());
                // ----------------------------------------
                Response.Headers.Add("min-id", 0.ToString());
            }
            await Task.CompletedTask;
            return Ok(res);
        }

        /// <summary>
        /// This route url : /api/TesterPrograms/generate?passcode=...
        /// </summary>
        // This route url : /api/TesterPrograms/generate?passcode=...
        // -----------------------------------------------------------
        [HttpGet("generate")]
        public async Task<ActionResult> Generate(string passcode)
        {
            // The passcode is checked only when a row named PASS_CODE with terminalID "NULL"
            // exists. Without that row any passcode, or none, passes.
            if (_context.ValuePairs.Any(x => ((x.terminalID == "NULL") && (x.Name == ("PASS_CODE")))))
            {
                var _valuepair = _context.ValuePairs.Where(x => ((x.terminalID == "NULL") && (x.Name == ("PASS_CODE")))).FirstOrDefault();
                // A wrong passcode still answers HTTP 200, with -1 in the body, and nothing is
                // changed.
                if (passcode != _context.ValuePairs.Find(_valuepair.Id).Value)
                {
                    return Ok(-1);
                }
            }

            // Get list of variable
            // ----------------------------------------
            var _experts = _context.Experts.ToList();
            // Each lookup table is read in full. Its name column becomes one list, used either to
            // pick rows or to fill a joined field.
            var _symbols = _context.Symbols.ToList();
            var _currencies = _context.Currencies.ToList();
            var _deposits = _context.Deposits.ToList();
            var _leverages = _context.Leverages.ToList();
            var _periods = _context.Periods.ToList();
            var _totalDays = _context.TotalDays.ToList();
            // ----------------------------------------
            List<string> expertNames = new List<string>();
            List<string> symbolNames = new List<string>();
            List<string> currencyNames = new List<string>();
            List<string> depositNames = new List<string>();
            List<string> leverageNames = new List<string>();
            List<string> periodNames = new List<string>();
            List<string> totalDayNames = new List<string>();
            foreach (var item in _experts)
            {
                expertNames.Add(item.ExpertName);
            }
            foreach (var item in _symbols)
            {
                symbolNames.Add(item.SymbolName);
            }
            foreach (var item in _currencies)
            {
                currencyNames.Add(item.CurrencyName);
            }
            foreach (var item in _deposits)
            {
                depositNames.Add(item.DepositName);
            }
            foreach (var item in _leverages)
            {
                leverageNames.Add(item.LeverageName);
            }
            foreach (var item in _periods)
            {
                periodNames.Add(item.PeriodName);
            }
            foreach (var item in _totalDays)
            {
                totalDayNames.Add(item.TotalDayName);
            }
            // ----------------------------------------
            ResetDatabase();
            // ----------------------------------------
            foreach (var expertName in expertNames)
            {
                // Exactly one row is built per expert and symbol pair, so 3 experts and 4 symbols
                // give 12 rows. If either table is empty, no rows are built at all.
                foreach (var symbolName in symbolNames)
                {
                    TesterProgram _program = new TesterProgram()
                    {
                        Expert = expertName,
                        Symbol = symbolName,
                        Currencies = ListToString(currencyNames),
                        Deposits = ListToString(depositNames),
                        Leverages = ListToString(leverageNames),
                        Periods = ListToString(periodNames),
                        TotalDays = ListToString(totalDayNames),
                        CreateAt = DateTime.Now
                    };
                    _context.TesterPrograms.Add(_program);
                }
            }
            await Task.CompletedTask;
            // The body is the number of rows saved, and the action waits for the save to finish
            // before answering.
            return Ok(_context.SaveChangesAsync().Result);
        }

        #region Supporting
        // Start Support
        // ----------------------------------------
        private void ResetDatabase()
        {
            // Both branches reset the key counter, so ids restart at 1 even when the table was
            // already empty.
            if (_context.TesterPrograms.Any())
            {
                _context.TesterPrograms.RemoveRange(_context.TesterPrograms.ToList());
                // The deletes are saved before the counter is reset, because the table is altered
                // on the same database.
                var _success = _context.SaveChangesAsync().Result;
                ClearKey<TesterProgram>(1);
            }
            else
            {
                ClearKey<TesterProgram>(1);
            }
        }
        // ----------------------------------------
        private void ClearKey<T>(int value)
        {
            // Resetting the key counter only happens on MySQL. On other providers ClearKey does
            // nothing.
            if (_context.Database.IsMySql())
            {
                using (DbCommand command = _context.Database.GetDbConnection().CreateCommand())
                {
                    // The connection is opened here only if it was closed, and closed again only
                    // in that case. An open connection owned by the context stays open.
                    bool conIsOpen = command.Connection.State == System.Data.ConnectionState.Open;
                    if (!conIsOpen) { command.Connection.Open(); }
                    try
                    {
                        // The table name comes from GetTableName, and value is the next key the
                        // table will hand out.
                        command.CommandText = string.Format("ALTER TABLE {0} AUTO_INCREMENT = {1};", GetTableName<T>(), value);
                        var result = command.ExecuteScalar();
                    }
                    finally
                    {
                        if (!conIsOpen) { command.Connection.Close(); }
                    }
                }

                // No entity changes are pending at this point, so this save normally writes
                // nothing.
                var _success = _context.SaveChangesAsync().Result;
            }
        }
        // ----------------------------------------
        private string GetTableName<T>()
        {
            // TesterProgram is the only type mapped here, and any other type gets an empty string.
            if (typeof(T) == typeof(TesterProgram))
                return "TesterPrograms";
            return string.Empty;
        }
        // ----------------------------------------
        private string ListToString(List<string> values)
        {
            // Each item gets a trailing comma, and a marker is added at the end so that the last
            // comma can be removed in one replace.
            string res = string.Empty;
            foreach (var item in values)
            {
                res = res + item + ",";
            }
            res = res + "$$";
            // For ["A","B"] the string builds to "A,B,$$", and removing ",$$" leaves "A,B". An
            // empty list builds to "$$", and the second replace turns it into "".
            return res.Replace(",$$", "").Replace("$$", "");
        }
        #endregion
    }
}
