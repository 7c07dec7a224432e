/*
 * Exposes a REST API over the Symbols table of the data context, reading it in fixed-size pages of
 * ids and writing batches of new symbols. Both read endpoints take the page size from a page-size
 * request header, defaulting to 100. They turn a page number into a half-open id range that starts
 * at the smallest stored SymbolId, and they report that range and the page count in begin-id,
 * end-id and total-pages response headers. The write endpoint can first empty the table and, on
 * MySQL, reset its auto-increment counter through ClearKey and GetTableName. It then inserts only
 * symbols whose name and id are not yet taken, and reports min-id and max-id headers.
 */
using DOTNET_projecty_api_2.DataContexts;
using DOTNET_projecty_api_2.Models.Parameters;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace DOTNET_projecty_api_2.Controllers.Framework
{
    [Route("api/[controller]")]
    [ApiController]
    public class SymbolsController : Controller
    {
        private readonly DataContext _context;

        public SymbolsController(DataContext context)
        {
            _context = context;
            // Creates the database schema if it does not exist, blocking until that finishes;
            // because a controller is built for each request, this check runs on every request.
            _ = _context.Database.EnsureCreatedAsync().Result;
        }

        #region HttpGet

        /// <summary>
        /// Pages here are one-based, so page 1 starts at the smallest stored SymbolId.
        /// </summary>
        [HttpGet("search/issues")]
        public async Task<IActionResult> GetSearch(string q, string sort, string order, int page)
        {
            int sizeValue;
            string item = Request.Headers["page-size"].FirstOrDefault();
            int value = page - 1;
            int beforevalue = 0;
            int aftervalue = 0;
            // A missing, non-numeric, zero or negative page-size header leaves sizeValue at 0 or
            // below, so the default of 100 is used.
            if(int.TryParse(item, out aftervalue))
            {
                beforevalue = aftervalue;
            }
            sizeValue = beforevalue;
            if (sizeValue <= 0)
            {
                sizeValue = 100;
            }
            // An empty table returns zero headers and an empty result early, because the First
            // calls below would throw on no rows.
            if (!_context.Symbols.Any())
            {
                Response.Headers.Add("begin-id", 0.ToString());
                Response.Headers.Add("end-id", 0.ToString());
                Response.Headers.Add("total-pages", 0.ToString());
                return Ok(new SymbolApi() { items = new Symbol[0], total_count = 0 });
            }
            Symbol max = _context.Symbols.OrderByDescending(x => x.SymbolId).First();
            Symbol min = _context.Symbols.OrderBy(x => x.SymbolId).First();
            // Pages cover spans of ids, not rows. With ids 5 to 254 and a size of 100, idRange is
            // 250 and total pages is (250+99)/100 = 3. Gaps in the ids leave some pages with fewer
            // items.
            int idRange = max.SymbolId - min.SymbolId + 1;
            int beginValue = min.SymbolId;
            int endValue = max.SymbolId;
            value = page - 1;
            int _totalPage = (idRange + sizeValue - 1) / sizeValue;
            // With that data, page 2 gives value 1, begin_id 105 and end_id 205. The end_id is
            // exclusive.
            int begin_id = beginValue + (value * sizeValue);
            int end_id = begin_id + sizeValue;
            List<Symbol> results = await _context.Symbols.Where(x => x.SymbolId >= begin_id && x.SymbolId < end_id).ToListAsync();
            Response.Headers.Add("begin-id", begin_id.ToString());
            Response.Headers.Add("end-id", end_id.ToString());
            Response.Headers.Add("total-pages", _totalPage.ToString());
            await Task.CompletedTask;
            // total_count is the number of stored rows, which differs from idRange whenever the
            // ids have gaps.
            return Ok(new SymbolApi
            {
                items = results.ToArray(),
                total_count = _context.Symbols.Count()
            });
        }

        /// <summary>
        /// Uses the same paging as GetSearch, but value is zero-based: value 0 is the first page
        /// and value 1 starts at min + sizeValue. It returns the bare list rather than a SymbolApi
        /// wrapper.
        /// </summary>
        [HttpGet("page")]
        public async Task<IActionResult> GetPage(int value)
        {
            int sizeValue;
            string item = Request.Headers["page-size"].FirstOrDefault();
            int temp = value;
            int beforevalue = 0;
            int aftervalue = 0;
            if (int.TryParse(item, out aftervalue))
            {
                beforevalue = aftervalue;
            }
            sizeValue = beforevalue;
            if (sizeValue <= 0)
            {
                sizeValue = 100;
            }
            if (!_context.Symbols.Any())
            {
                Response.Headers.Add("begin-id", 0.ToString());
                Response.Headers.Add("end-id", 0.ToString());
                Response.Headers.Add("total-pages", 0.ToString());
                return Ok(new List<Symbol>());
            }
            Symbol max = _context.Symbols.OrderByDescending(x => x.SymbolId).First();
            Symbol min = _context.Symbols.OrderBy(x => x.SymbolId).First();
            int idRange = max.SymbolId - min.SymbolId + 1;
            int beginValue = min.SymbolId;
            int endValue = max.SymbolId;
            value = temp;
            int _totalPage = (idRange + sizeValue - 1) / sizeValue;
            int begin_id = beginValue + (value * sizeValue);
            int end_id = begin_id + sizeValue;
            List<Symbol> results = await _context.Symbols.Where(x => x.SymbolId >= begin_id && x.SymbolId < end_id).ToListAsync();
            Response.Headers.Add("begin-id", begin_id.ToString());
            Response.Headers.Add("end-id", end_id.ToString());
            Response.Headers.Add("total-pages", _totalPage.ToString());
            await Task.CompletedTask;
            return Ok(results);
        }

        #endregion

        /// <summary>
        /// Inserts a batch of symbols. The value parameter must be supplied, and a value of 0
        /// empties the table first. The method returns the number of rows SaveChangesAsync wrote,
        /// which is 0 when nothing new was added.
        /// </summary>
        [HttpPost("page")]
        public async Task<IActionResult> SetPage([FromBody] List<Symbol> values, [BindRequired] int value)
        {
            int val;
            string item1 = Request.Headers["begin-id"].FirstOrDefault(); 
            string item2 = Request.Headers["end-id"].FirstOrDefault();
            string item3 = Request.Headers["total-pages"].FirstOrDefault();
            int beforevalue = 0;
            int aftervalue = 0;
            
            int beginId, endId;
            int totalPage;

            if (!int.TryParse(item1, out aftervalue))
                beforevalue = aftervalue;
            beginId = beforevalue;
            if (!int.TryParse(item2, out aftervalue))
                beforevalue = aftervalue;
            endId = beforevalue;
            if (!int.TryParse(item3, out aftervalue))
                beforevalue = aftervalue;
            totalPage = beforevalue;

            // With value 0, the existing symbols are deleted and, on MySQL, the id counter
            // restarts at 1 before the new batch is inserted.
            if (value == 0) ResetDatabase();

            val = 0;

            if(values.Count > 0)
            {
                // The names and ids of the stored symbols seed the duplicate check below.
                List<Symbol> existedSymbols = _context.Symbols.ToList();
                List<string> names = new List<string>();
                List<int> ids = new List<int>();

                foreach (Symbol item in existedSymbols)
                {
                    names.Add(item.SymbolName);
                    ids.Add(item.SymbolId);
                }

                List<Symbol> addSymbols = new List<Symbol>();

                foreach (Symbol item in values)
                {
                    // A symbol is kept only if its name is new and its id is either 0, which
                    // leaves the database to assign one, or not already in use. Adding each kept
                    // entry to names and ids also drops repeats within the same batch.
                    if(!names.Contains(item.SymbolName) && (item.SymbolId == 0 || !ids.Contains(item.SymbolId)))
                    {
                        names.Add(item.SymbolName);
                        ids.Add(item.SymbolId);
                        addSymbols.Add(item);
                    }
                }

                if(addSymbols.Count > 0)
                {
                    _context.Symbols.AddRange(addSymbols);
                    val = await _context.SaveChangesAsync();
                }
            }

            // max-id and min-id report the stored id span after the insert, or 0 and 0 when the
            // table is empty.
            if (_context.Symbols.Any())
            {
                int maxId = _context.Symbols.OrderByDescending(x => x.SymbolId).First().SymbolId;
                int minId = _context.Symbols.OrderBy(x => x.SymbolId).First().SymbolId;

                Response.Headers.Add("max-id", maxId.ToString());
                Response.Headers.Add("min-id", minId.ToString());
            }
            else
            {
                Response.Headers.Add("max-id", 0.ToString());
                Response.Headers.Add("min-id", 0.ToString());
            }

            await Task.CompletedTask;
            return Ok(val);
        }

        /// <summary>
        /// Removes every symbol row and then resets the auto-increment counter to 1; the reset runs
        /// whether or not any rows existed.
        /// </summary>
        private void ResetDatabase()
        {
            if (_context.Symbols.Any())
            {
                _context.Symbols.RemoveRange(_context.Symbols.ToList());
                _ = _context.SaveChangesAsync().Result;
                ClearKey<Symbol>(1);
            }
            else ClearKey<Symbol>(1);
        }

        /// <summary>
        /// Runs ALTER TABLE with AUTO_INCREMENT = value on the table for T, but only when the
        /// provider is MySQL; other providers do nothing. The connection is opened only if it was
        /// closed and is closed again afterwards, so a connection the context already holds open
        /// stays open.
        /// </summary>
        private void ClearKey<T>(int value)
        {
            if (_context.Database.IsMySql()) // MySQL
            {
                using (var command = _context.Database.GetDbConnection().CreateCommand())
                {
                    bool isAlreadyOpen = command.Connection.State == ConnectionState.Open;

                    if (!isAlreadyOpen)
                    {
                        command.Connection.Open();
                    }
                    try
                    {
                        command.CommandText = string.Format("ALTER TABLE {0} AUTO_INCREMENT = {1};", GetTableName<T>(), value);
                        var val = command.ExecuteScalar();
                    }
                    finally
                    {
                        if (!isAlreadyOpen)
                        {
                            command.Connection.Close();
                        }
                    }
                }
                _ = _context.SaveChangesAsync().Result;
            }
        }

        /// <summary>
        /// Maps the entity types this context stores to their table names; any other type gives an
        /// empty string.
        /// </summary>
        private string GetTableName<T>()
        {
            if (typeof(T) == typeof(Currency))
            {
                return "Currencies";
            }
            else if (typeof(T) == typeof(Deposit))
            {
                return "Deposits";
            }
            else if (typeof(T) == typeof(Expert))
            {
                return "Experts";
            }
            else if (typeof(T) == typeof(Leverage))
            {
                return "Leverages";
            }
            else if (typeof(T) == typeof(Period))
            {
                return "Periods";
            }
            else if (typeof(T) == typeof(Symbol))
            {
                return "Symbols";
            }
            else if (typeof(T) == typeof(TotalDay))
            {
                return "TotalDays";
            }
            else return string.Empty;
        }

    }
}
