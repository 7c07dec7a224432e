/*
 * Serves the TradingParameters table over HTTP. It pages through rows by ID window with paging
 * headers, bulk-inserts rows, looks rows up by ID or by ProfitRange rank, and returns a stored
 * result with expiry headers for a client. Refresh rebuilds the whole table from TestResults: it
 * reads policy thresholds through GetDouble, wipes the table with ResetDatabase, inserts one row
 * per expert and symbol with IDs counted up from 1, and then calls Sort to rank rows per expert.
 * Load and DetailsProfitRange look rows up by that rank, so they rely on Refresh having run. The
 * injected DataContext is the only state the actions share.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using DOTNET_projecty_api_2.Controllers.ENUM;
using DOTNET_projecty_api_2.DataContexts;
using DOTNET_projecty_api_2.Methods;
using DOTNET_projecty_api_2.Models.Parameters;
using DOTNET_projecty_api_2.Models.TesterResults;
using DOTNET_projecty_api_2.Models.Tradings;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.EntityFrameworkCore;

namespace DOTNET_projecty_api_2.Controllers.Framework
{
    [Route("api/[controller]")]
    [ApiController]
    public class TradingParametersController : Controller
    {
        private readonly DataContext _context;

        public TradingParametersController(DataContext context)
        {
            this._context = context;
            // Creates the schema if it is missing before any action runs; a constructor cannot
            // await, so the task is blocked on here.
            this._context.Database.EnsureCreatedAsync().Wait();
        }


        #region GetSearch

        [HttpGet("search/issues")]
        public async Task<IActionResult> GetSearch(string q, string sort, string order, int page)
        {
            // The page size comes from the "page-size" request header; a missing, non-numeric,
            // zero or negative value falls back to 10.
            var i_pagesize_raw = Request.Headers["page-size"].FirstOrDefault();

            // Here page is 1-based, so page=1 gives current_page 0; GetPage treats its value as
            // already 0-based.
            var current_page = page - 1;
            var page_size = 0;
            var tempval = 0;
            if (int.TryParse(i_pagesize_raw, out tempval))
            {
                page_size = tempval;
            }
            if (page_size <= 0)
            {
                page_size = 10;
            }

            // With an empty table, the lowest and highest ID lookups below would return null, so
            // the action answers with zeroed headers and an empty wrapper first.
            if (!_context.TradingParameters.Any())
            {
                Response.Headers.Add("begin-id", 0.ToString());
                Response.Headers.Add("end-id", 0.ToString());
                Response.Headers.Add("total-pages", 0.ToString());
                return Ok(new TradingParameterApi() { items = new TradingParameter[0], total_count = 0 });
            }

            var id_max = _context.TradingParameters.OrderByDescending(x => x.ID).FirstOrDefault();
            var id_min = _context.TradingParameters.OrderBy(x => x.ID).FirstOrDefault();
            var min = id_min.ID;
            var max = id_max.ID;
            // Pages are windows over the ID range, not row counts: with IDs 5..27 and page_size
            // 10, between is 23 and total pages is (23+9)/10 = 3.
            var between = max - min + 1;
            var _totalPage = (between + page_size - 1) / page_size;

            current_page = page - 1;
            // Continuing that example, page=2 gives begin_id 5+10=15 and end_id 25, and the query
            // takes IDs 15..24. Where IDs have gaps, a page holds fewer than page_size rows.
            int begin_id = min + current_page * page_size;
            int end_id = begin_id + page_size;

            var results = await _context.TradingParameters.Where(x => x.ID >= begin_id && x.ID < end_id).ToListAsync();


            Response.Headers.Add("begin-id", begin_id.ToString());
            Response.Headers.Add("end-id", end_id.ToString());
            Response.Headers.Add("total-pages", _totalPage.ToString());

            await Task.CompletedTask;

            // total_count is the real row count, which can be smaller than the ID span used for
            // total-pages.
            return Ok(new TradingParameterApi
            {
                items = results.ToArray(),
                total_count = _context.TradingParameters.Count()
            });
        }

        #endregion

        #region 顯示下一頁

        [HttpGet("page")]
        public async Task<IActionResult> GetPage(int value)
        {

            var i_pagesize_raw = Request.Headers["page-size"].FirstOrDefault();
            // value is the 0-based page index: value 0 starts at the lowest ID, and value 1 starts
            // page_size IDs above it.
            var current_page = value;
            var page_size = 0;
            var tempval = 0;
            if (int.TryParse(i_pagesize_raw, out tempval))
            {
                page_size = tempval;
            }
            if (page_size <= 0)
            {
                page_size = 10;
            }

            if (!_context.TradingParameters.Any())
            {
                Response.Headers.Add("begin-id", 0.ToString());
                Response.Headers.Add("end-id", 0.ToString());
                Response.Headers.Add("total-pages", 0.ToString());
                // On an empty table this returns a bare empty list, whereas GetSearch returns a
                // TradingParameterApi wrapper.
                return Ok(new List<TradingParameter>());
            }

            var id_max = _context.TradingParameters.OrderByDescending(x => x.ID).FirstOrDefault();
            var id_min = _context.TradingParameters.OrderBy(x => x.ID).FirstOrDefault();
            var min = id_min.ID;
            var max = id_max.ID;
            var between = max - min + 1;
            var _totalPage = (between + page_size - 1) / page_size;

            current_page = value;
            int begin_id = min + current_page * page_size;
            int end_id = begin_id + page_size;

            var results = await _context.TradingParameters.Where(x => x.ID >= begin_id && x.ID < end_id).ToListAsync();

            Response.Headers.Add("begin-id", begin_id.ToString());
            Response.Headers.Add("end-id", end_id.ToString());
            Response.Headers.Add("total-pages", _totalPage.ToString());

            await Task.CompletedTask;

            return Ok(results);
        }
        #endregion

        #region 設置UploadValuePair
        [HttpPost("page")]
        public async Task<IActionResult> SetPage([FromBody] List<TradingParameter> values, [BindRequired] int value)
        {
            var i_beginid_raw = Request.Headers["begin-id"].FirstOrDefault();
            var i_endid_raw = Request.Headers["end-id"].FirstOrDefault();
            var i_totalpages_raw = Request.Headers["total-pages"].FirstOrDefault();
            var current_beginid = 0;
            var current_endid = 0;
            var current_totalpage = 0;
            var tempval = 0;


            if (int.TryParse(i_beginid_raw, out tempval))
            {
                current_beginid = tempval;
            }


            if (int.TryParse(i_endid_raw, out tempval))
            {
                current_endid = tempval;
            }

            if (int.TryParse(i_totalpages_raw, out tempval))
            {
                current_totalpage = tempval;
            }

            // value 0 empties the table and resets its auto-increment before the insert, so that
            // call replaces the contents instead of appending.
            if (value == 0)
            {
                this.ResetDatabase();
            }

            int res = 0;

            if (values.Count > 0)
            {
                // Collects the IDs already stored, so incoming rows whose ID exists are skipped
                // rather than updated.
                var origin =
                    _context.TradingParameters.ToList();
                var listkey = new List<int>();
                foreach (var o in origin)
                {
                    listkey.Add(o.ID);
                }

                var listvalues = new List<TradingParameter>();
                foreach (var v in values)
                {
                    // ID 0 always passes; any other ID is kept once. With stored IDs {1,2} and
                    // incoming IDs 2,3,3,0,0, the rows added are 3, 0 and 0.
                    if (v.ID == 0 || !listkey.Contains(v.ID))
                    {
                        listkey.Add(v.ID);
                        listvalues.Add(v);
                    }
                }
                if (listvalues.Count > 0)
                {
                    this._context.TradingParameters.AddRange(listvalues);
                    // res is the number of rows SaveChangesAsync wrote; it stays 0 when nothing
                    // new was posted.
                    res = await this._context.SaveChangesAsync();
                }

            }


            // Reports the ID bounds after the insert so the caller can work out the paging range;
            // both are 0 for an empty table.
            if (_context.TradingParameters.Any())
            {
                var max = _context.TradingParameters.OrderByDescending(x => x.ID).FirstOrDefault().ID;
                var min = _context.TradingParameters.OrderBy(x => x.ID).FirstOrDefault().ID;

                Response.Headers.Add("max-id", max.ToString());
                Response.Headers.Add("min-id", min.ToString());
            }
            else
            {
                Response.Headers.Add("max-id", 0.ToString());
                Response.Headers.Add("min-id", 0.ToString());
            }
            await Task.CompletedTask;
            return Ok(res);
        }
        #endregion

        #region DetailsProfitRange ByPRofitRange
        [HttpGet("detailprofitrange")]
        public async Task<IActionResult> DetailsProfitRange(int? id)
        {
            // A missing id, like a missing row, gives a 200 response with the text "NotFound"
            // rather than a 404.
            if (id == null)
            {
                return Ok("NotFound");
            }
            // ProfitRange is the per-expert rank set by Sort, so several experts can share one
            // rank; FirstOrDefaultAsync has no ordering here and returns whichever matching row
            // comes first.
            var tradingParameter = await _context.TradingParameters
                .FirstOrDefaultAsync(m => m.ProfitRange == id);
            if (tradingParameter == null)
            {
                return Ok("NotFound");
            }
            return Ok(tradingParameter);
        }
        #endregion

        #region Details
        [HttpGet("detail")]
        public async Task<IActionResult> Details(int? id)
        {
            if (id == null)
            {
                return Ok("NotFound");
            }
            // Looks up by primary key; the absent cases are answered the same way as in
            // DetailsProfitRange.
            var tradingParameter = await _context.TradingParameters
                .FirstOrDefaultAsync(m => m.ID == id);
            if (tradingParameter == null)
            {
                return Ok("NotFound");
            }
            return Ok(tradingParameter);
        }
        #endregion



        #region Load
        [HttpGet("load")]
        public async Task<IActionResult> Load(int? id)
        {
            if (id == null)
            {
                return Ok("NotFound");
            }
            // Same rank lookup as DetailsProfitRange; the chosen row supplies the headers and body
            // below.
            var tradingParameter = await _context.TradingParameters
                .Where(x => x.ProfitRange == id).FirstOrDefaultAsync();

            if (tradingParameter == null)
            {
                return Ok("NotFound");
            }

            // TimeLocal is the client's clock in "yyyy.MM.dd HH:mm" form. Without the header,
            // server time is used, and a value that fails to parse is ignored, so destinationDate
            // stays at server time.
            var timeLocal = DateTime.Now.ToString("yyyy.MM.dd HH:mm");
            if (this.Request.Headers.ContainsKey("TimeLocal"))
            {
                timeLocal = (string)this.Request.Headers["TimeLocal"];
            }

            var culture = System.Globalization.CultureInfo.InvariantCulture;
            var destinationDate = DateTime.Now;

            try
            {
                destinationDate = DateTime.ParseExact(timeLocal, "yyyy.MM.dd HH:mm", culture);
            }
            catch { }

            // timebetween is the client's offset from the server clock; adding it to ExpireAt
            // states the expiry in the client's own time.
            var timebetween = destinationDate - DateTime.Now;
            double time_new_day = 1;

            // Waits for NEW_RESULT rows default to 1 day. When the WAIT_NEW_RESULT_DAY pair exists
            // but does not parse, TryParse writes 0 into time_new_day.
            if (_context.ValuePairs.Any(x => x.terminalID == "NULL" && x.Name == "WAIT_NEW_RESULT_DAY"))
            {
                var temp = _context.ValuePairs.Where(x => x.terminalID == "NULL" && x.Name == "WAIT_NEW_RESULT_DAY").First().Value;
                double.TryParse(temp, out time_new_day);
            }

            // Waits for other response types default to 1 hour, read from WAIT_EMPTY_RESULT_HR; an
            // unparsable stored value gives 0 in the same way.
            double time_empty_hour = 1;
            if (_context.ValuePairs.Any(x => x.terminalID == "NULL" && x.Name == "WAIT_EMPTY_RESULT_HR"))
            {
                var temp = _context.ValuePairs.Where(x => x.terminalID == "NULL" && x.Name == "WAIT_EMPTY_RESULT_HR").First().Value;

                double.TryParse(temp, out time_empty_hour);
            }


            // Host carries the address from NetworkMethods.GetIPAddress; the other headers copy
            // the ranked row's metrics.
            Response.Headers.Add("Host", new NetworkMethods().GetIPAddress());
            Response.Headers.Add("Expert", tradingParameter.Expert);
            Response.Headers.Add("Symbol", tradingParameter.Symbol);
            Response.Headers.Add("Period", tradingParameter.Period);

            Response.Headers.Add("ReturnPerMonth", tradingParameter.ReturnPerMonth.ToString());
            Response.Headers.Add("DrawDown", tradingParameter.DrawDown.ToString());
            Response.Headers.Add("Trade", tradingParameter.Trade.ToString());
            Response.Headers.Add("TestDays", tradingParameter.TestDay.ToString());
            // Example: with server time 10:00 and the client at 12:00, an EMPTY_RESULT row with a
            // 1-hour wait expires at 10:00+1h+2h, sent as 13:00.
            if (tradingParameter.ResponseType == "NEW_RESULT")
            {
                Response.Headers.Add("ExpireAt", DateTime.Now.AddDays(time_new_day).AddSeconds(timebetween.TotalSeconds).ToString("yyyy.MM.dd HH:mm"));
            }
            else
            {
                Response.Headers.Add("ExpireAt", DateTime.Now.AddHours(time_empty_hour).AddSeconds(timebetween.TotalSeconds).ToString("yyyy.MM.dd HH:mm"));
            }

            Response.Headers.Add("response-type", tradingParameter.ResponseType);
            // The body is the Result text that Sort built for this row.
            return Ok(tradingParameter.Result);
        }
        #endregion

        #region 刷新結果集 Refresh EA Policy
        [HttpGet("refresh")]
        public async Task<IActionResult> Refresh()
        {
            // Each expert is matched against each symbol. Every pair reached gets one row, either
            // the best passing test or an empty placeholder.
            var pairs = await _context.Symbols.ToListAsync();

            var experts = await _context.Experts.ToListAsync();

            //交易利潤
            var RESULT_MIN_REQUIRE_TRADE_PER_MONTH = Enum_TRADING_POLICY.RESULT_MIN_REQUIRE_TRADE_PER_MONTH.ToString();
            var RESULT_MIN_REQUIRE_RETURN_PER_MONTH = Enum_TRADING_POLICY.RESULT_MIN_REQUIRE_RETURN_PER_MONTH.ToString();
            var RESULT_MAX_REQUIRE_DRAWDOWN = Enum_TRADING_POLICY.RESULT_MAX_REQUIRE_DRAWDOWN.ToString();

            // An empty terminal ID makes GetDouble read the shared "NULL" terminal; a missing or
            // unparsable threshold reads as 0.
            var v_RESULT_MIN_REQUIRE_TRADE = GetDouble("", RESULT_MIN_REQUIRE_TRADE_PER_MONTH).Result;
            var v_RESULT_MIN_REQUIRE_RETURN_PER_MONTH = GetDouble("", RESULT_MIN_REQUIRE_RETURN_PER_MONTH).Result;
            var v_RESULT_MAX_REQUIRE_DRAWDOWN = GetDouble("", RESULT_MAX_REQUIRE_DRAWDOWN).Result;

            //總交易天數
            var RESULT_REQUIRE_TOTAL_DAY = Enum_TRADING_POLICY.RESULT_REQUIRE_TOTAL_DAY.ToString();
            var RESULT_OFFSET_REQUIRE_TOTAL_DAY = Enum_TRADING_POLICY.RESULT_OFFSET_REQUIRE_TOTAL_DAY.ToString();

            var v_RESULT_REQUIRE_TOTAL_DAY = GetDouble("", RESULT_REQUIRE_TOTAL_DAY).Result;
            var v_RESULT_OFFSET_REQUIRE_TOTAL_DAY = GetDouble("", RESULT_OFFSET_REQUIRE_TOTAL_DAY).Result;

            // The test-day window is open at both ends: a requirement of 180 with an offset of 10
            // accepts TestDay 171 to 189 for whole days, since the bounds 170 and 190 are
            // excluded.
            var totaldayfrom = v_RESULT_REQUIRE_TOTAL_DAY - v_RESULT_OFFSET_REQUIRE_TOTAL_DAY;
            var totaldayto = v_RESULT_REQUIRE_TOTAL_DAY + v_RESULT_OFFSET_REQUIRE_TOTAL_DAY;

            var RESULT_LIFE_DAY = Enum_TRADING_POLICY.RESULT_LIFE_DAY.ToString();
            var RESULT_OFFSET_LIFE_DAY = Enum_TRADING_POLICY.RESULT_OFFSET_LIFE_DAY.ToString();

            var v_RESULT_LIFE_DAY = GetDouble("", RESULT_LIFE_DAY).Result;
            var v_RESULT_OFFSET_LIFE_DAY = GetDouble("", RESULT_OFFSET_LIFE_DAY).Result;

            // The table is wiped and its key reset before the rebuild, so old rows and old ranks
            // do not mix with the new ones.
            if (_context.TradingParameters.Any())
            {
                ResetDatabase();
            }
            // nextId runs across all experts, so the rebuilt IDs are 1..N with no gaps, which
            // suits the ID-window paging above.
            var nextId = 0;

            #region 逐個EA開始過濾，最接近目標的
            foreach (var expert in experts)
            {
                var list_newresult = new List<TradingParameter>();
                var listedSymbols = new List<String>();

                //拿所有幣對來做過濾
                foreach (var item in pairs)
                {

                    // An AggregateException while handling one symbol is caught, and that symbol
                    // is skipped for this expert.
                    try
                    {
                        // A test must fall inside the day window, stay under the drawdown limit,
                        // beat the monthly return and reach the monthly trade count, worked out as
                        // Trade/TestDay*30. Passing tests are ordered by ReturnPerMonth, highest
                        // first.
                        var filter_list = _context.TestResults
                            .Where(x =>
                                x.Symbol == item.SymbolName &&
                                x.Expert == expert.ExpertName &&
                                x.TestDay > totaldayfrom &&
                                x.TestDay < totaldayto &&
                                x.DrawDown < v_RESULT_MAX_REQUIRE_DRAWDOWN &&
                                x.ReturnPerMonth > v_RESULT_MIN_REQUIRE_RETURN_PER_MONTH &&
                                (((x.Trade / x.TestDay) * 30) > v_RESULT_MIN_REQUIRE_TRADE)
                            ).OrderByDescending(x => x.ReturnPerMonth).ToList();

                        if (filter_list.Count > 0)
                        {
                            // The top test is copied; its ID comes from TestResults and is
                            // replaced by the numbering loop further down.
                            var filterresult = From(filter_list.First());
                            filterresult.ResponseType = Enum_API_MESSAGE.NEW_RESULT.ToString();
                            filterresult.CreateAt = DateTime.Now;
                            list_newresult.Add(filterresult);

                            listedSymbols.Add(item.SymbolName);
                        }


                        // When no test passed, a placeholder with period W1 and response type
                        // EMPTY_RESULT is added, so this expert still has a row for this symbol.
                        if (!listedSymbols.Contains(item.SymbolName))
                        {
                            var emptyresult = From(new TestResult { Period = "W1", Expert = expert.ExpertName, Symbol = item.SymbolName });
                            emptyresult.ResponseType = Enum_API_MESSAGE.EMPTY_RESULT.ToString();
                            emptyresult.CreateAt = DateTime.Now;
                            list_newresult.Add(emptyresult);
                            
                            listedSymbols.Add(item.SymbolName);
                        }

                    }
                    catch (AggregateException) { }
                }
                #endregion

                for (var i = 0; i < list_newresult.Count; i++)
                {
                    // IDs are set explicitly, in insertion order, before saving.
                    list_newresult[i].ID = ++nextId;
                }

                // Rows are saved one expert at a time, so a failure partway through leaves the
                // experts already saved in the table.
                _context.TradingParameters.AddRange(list_newresult);
                await this._context.SaveChangesAsync();
            }

            // Ranks are assigned only after every expert's rows are stored.
            await Sort();

            var finalCount = _context.TradingParameters.Count();


            // Returns the number of rows after the rebuild.
            return Ok(finalCount);
        }
        #endregion
        private bool TradingParameterExists(int id)
        {
            return _context.TradingParameters.Any(e => e.ID == id);
        }

        /// <summary>
        /// Copies a test result into a parameter row. ProfitRange starts at 0 and stays there until
        /// Sort ranks the row.
        /// </summary>
        private TradingParameter From(TestResult value)
        {
            return new TradingParameter
            {
                ID = value.ID,
                Expert = value.Expert,
                Symbol = value.Symbol,
                Period = value.Period,
                ReturnPerMonth = value.ReturnPerMonth,
                DrawDown = value.DrawDown,
                Trade = value.Trade,
                TestDay = value.TestDay,
                CreateAt = value.CreateAt,
                Result = value.Result,
                TestSetFile = value.TestSetFile,
                RunSetfile = value.RunSetfile,
                ProfitRange = 0
            };
        }

        /// <summary>
        /// Reads a numeric setting from ValuePairs. It returns 0 when the pair is missing, when its
        /// value does not parse, or when any exception is thrown, so a stored 0 looks the same as
        /// no setting.
        /// </summary>
        private async Task<double> GetDouble(string terminalID, string variable)
        {
            // Empty and whitespace-only terminal IDs both map to the shared "NULL" terminal.
            if (String.IsNullOrEmpty(terminalID))
            {
                terminalID = "NULL";
            }
            if (String.IsNullOrWhiteSpace(terminalID))
            {
                terminalID = "NULL";
            }
            await _context.Database.EnsureCreatedAsync();

            try
            {
                // Both keys are upper-cased before comparison, so the stored terminal IDs and
                // names have to be upper-case to match.
                if (_context.ValuePairs.Any(x => x.terminalID == terminalID.ToString().ToUpper() && x.Name == variable.ToString().ToUpper()))
                {
                    // The first match's Id is then loaded through Find, which can come from rows
                    // the context already tracks.
                    int index = _context.ValuePairs.Where(x => x.terminalID == terminalID.ToString().ToUpper() && x.Name == variable.ToString().ToUpper()).First().Id;
                    var data = _context.ValuePairs.Find(index);
                    var temp = data.Value;
                    var doubleVariable = 0.0;
                    if (Double.TryParse(temp, out doubleVariable))
                    {
                        return doubleVariable;
                    }
                    else
                    {
                        return 0;
                    }
                }
                return 0;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Ranks each expert's rows by ReturnPerMonth, highest first as rank 1, and rebuilds each
        /// row's Result from a TradeParameterMethod made from that row. Rows whose expert is not in
        /// Experts keep their current rank.
        /// </summary>
        private async Task<int> Sort()
        {
            var experts = await _context.Experts.ToListAsync();
            foreach (var item in experts)
            {

                var list = await _context.TradingParameters.Where(x => x.Expert == item.ExpertName).OrderByDescending(s => s.ReturnPerMonth).ToArrayAsync();

                for (var i = 0; i < list.Length; i++)
                {
                    // For example, returns of 5, 9 and 7 give ranks 3, 1 and 2.
                    list[i].ProfitRange = i + 1;

                    var strategy_param = new TradeParameterMethod(list[i]);
                    strategy_param.ProfitRange = list[i].ProfitRange;
                    list[i].Result = strategy_param.Result;
                }
                _context.TradingParameters.UpdateRange(list);
            }
            // All experts' changes are written in one save, and the count of rows written is
            // returned.
            var count = await _context.SaveChangesAsync();
            return count;
        }


        /// <summary>
        /// Deletes every row and resets the key counter to 1, whether or not there were rows, so
        /// the next inserts can start at ID 1.
        /// </summary>
        private void ResetDatabase()
        {

            if (_context.TradingParameters.Any())
            {
                _context.TradingParameters.RemoveRange(_context.TradingParameters.ToList());
                _ = _context.SaveChangesAsync().Result;
                ClearKey<TradingParameter>(1);
            }
            else
            {
                ClearKey<TradingParameter>(1);
            }
        }

        /// <summary>
        /// Sets the table's AUTO_INCREMENT through raw SQL, and only on MySQL; on other providers
        /// it does nothing.
        /// </summary>
        private void ClearKey<T>(int value)
        {
            if (this._context.Database.IsMySql())
            {

                using (DbCommand command = this._context.Database.GetDbConnection().CreateCommand())
                {
                    // Opens the connection only if EF had it closed, and closes it again in
                    // finally, leaving an already open connection as it was.
                    bool wasOpened = (command.Connection.State == System.Data.ConnectionState.Open);
                    if (!wasOpened) command.Connection.Open();
                    try
                    {
                        command.CommandText = string.Format("ALTER TABLE {0} AUTO_INCREMENT = {1};", GetTableName<T>(), value);
                        var result = command.ExecuteScalar();
                    }
                    finally
                    {
                        if (!wasOpened) command.Connection.Close();
                    }
                }
                _ = this._context.SaveChangesAsync().Result;
            }
        }

        /// <summary>
        /// Maps a row type to the table name that the ALTER TABLE statement needs. Only
        /// TradingParameter is mapped.
        /// </summary>
        private string GetTableName<T>()
        {
            if (typeof(T) == typeof(TradingParameter))
            {
                return "TradingParameters";
            }
            return String.Empty;
        }
    }
}
