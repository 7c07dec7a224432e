/*
 * An HTTP API that stores named settings as rows in the ValuePairs table and runs cleanup jobs
 * over expert, tester-program and test-result records. Every setter endpoint checks its input and
 * then calls Set_ValuePair, which upper-cases the name and terminal ID, stores a missing terminal
 * as "NULL", and inserts or updates the row. The cleanup endpoints first ask IsCycleOver whether
 * the hour interval stored for that job has elapsed, and that check restarts the interval. They
 * then read a threshold with GetDouble and delete the matching rows. The PASS_CODE row under
 * terminal "NULL" guards both ClearDatabase and any change of the passcode itself.
 */
using DOTNET_projecty_api_2.Controllers.ENUM;
using DOTNET_projecty_api_2.DataContexts;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System.Linq;
using System.Threading.Tasks;

namespace DOTNET_projecty_api_2.Controllers
{
    /// <summary>
    /// Routes resolve to api/Services/&lt;template&gt;, for example api/Services/VERSION. Setters
    /// take their arguments from the query string unless an attribute says otherwise.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    public class ServicesController : ControllerBase
    {
        /// <summary>
        /// The injected context is used by every endpoint and helper. Nothing in this class
        /// disposes it.
        /// </summary>
        private readonly DataContext _context;

        /*
        ░██████╗███████╗████████╗██╗░░░██╗██████╗░
        ██╔════╝██╔════╝╚══██╔══╝██║░░░██║██╔══██╗
        ╚█████╗░█████╗░░░░░██║░░░██║░░░██║██████╔╝
        ░╚═══██╗██╔══╝░░░░░██║░░░██║░░░██║██╔═══╝░
        ██████╔╝███████╗░░░██║░░░╚██████╔╝██║░░░░░
        ╚═════╝░╚══════╝░░░╚═╝░░░░╚═════╝░╚═╝░░░░░
        
        ░██████╗███████╗██████╗░██╗░░░██╗██╗░█████╗░███████╗
        ██╔════╝██╔════╝██╔══██╗██║░░░██║██║██╔══██╗██╔════╝
        ╚█████╗░█████╗░░██████╔╝╚██╗░██╔╝██║██║░░╚═╝█████╗░░
        ░╚═══██╗██╔══╝░░██╔══██╗░╚████╔╝░██║██║░░██╗██╔══╝░░
        ██████╔╝███████╗██║░░██║░░╚██╔╝░░██║╚█████╔╝███████╗
        ╚═════╝░╚══════╝╚═╝░░╚═╝░░░╚═╝░░░╚═╝░╚════╝░╚══════╝
        */

        public ServicesController(DataContext context)
        {
            // Keep the context before the blocking call below, because that call reaches the
            // database through it.
            _context = context;
            // Waits synchronously for the database to be created each time the controller is
            // constructed, so a fresh database has its schema before any action queries
            // ValuePairs.
            _ = _context.Database.EnsureCreatedAsync().Result;
        }

        /// <summary>
        /// Stores the global VERSION setting. The GET Version endpoint later reads it back under
        /// terminal "NULL".
        /// </summary>
        [HttpPost("VERSION")]
        public async Task<IActionResult> Set_Version(string value)
        {
            // Null and empty values are answered with NO_REQUEST as a 200 response rather than an
            // error status.
            if (string.IsNullOrEmpty(value))
                return Ok(Enum_API_MESSAGE.NO_REQUEST.ToString());
            // Catches values made only of whitespace, such as "   ", which pass the check above.
            if (string.IsNullOrWhiteSpace(value))
                return Ok(Enum_API_MESSAGE.NO_REQUEST.ToString());
            // The empty terminal ID makes Set_ValuePair store the row under terminal "NULL". That
            // is the key the passcode and version lookups search for.
            string back = await Set_ValuePair(
                Enum_API_VARIABLE.VERSION.ToString(),
                "",
                value
                );
            return Ok(back);
        }

        /// <summary>
        /// Replaces the global PASS_CODE. When a PASS_CODE row exists, the caller must supply its
        /// current value in passcode. When no row exists, the first call sets the passcode without
        /// any check.
        /// </summary>
        [HttpPost("PASS_CODE")]
        public async Task<IActionResult> Set_Passcode(string value, string passcode)
        {
            if (string.IsNullOrEmpty(value))
                return Ok(Enum_API_MESSAGE.NO_REQUEST.ToString());
            if (string.IsNullOrWhiteSpace(value))
                return Ok(Enum_API_MESSAGE.NO_REQUEST.ToString());
            // Looks for the literal upper-case "NULL" and "PASS_CODE". These match the way
            // Set_ValuePair writes the row.
            var passCode = _context.ValuePairs.FirstOrDefault(x => x.terminalID == "NULL" && x.Name == "PASS_CODE");
            // An exact, case-sensitive string comparison. A null passcode argument fails it
            // whenever a stored passcode exists.
            if (passCode != null && passcode != passCode.Value)
                return Ok("Wrong Passcode!");
            // Reached only when no passcode is stored yet or the supplied one matched. The
            // response is VALUE_CREATED on the first set and VALUE_UPDATED afterwards.
            string back = await Set_ValuePair(
                Enum_API_VARIABLE.PASS_CODE.ToString(),
                "",
                value
                );
            return Ok(back);
        }

        /// <summary>
        /// Stores the global POST_HEADER text under terminal "NULL", using the same validation as
        /// VERSION.
        /// </summary>
        [HttpPost("POST_HEADER")]
        public async Task<IActionResult> Set_PostHeader(string value)
        {
            if (string.IsNullOrEmpty(value))
                return Ok(Enum_API_MESSAGE.NO_REQUEST.ToString());
            if (string.IsNullOrWhiteSpace(value))
                return Ok(Enum_API_MESSAGE.NO_REQUEST.ToString());
            string back = await Set_ValuePair(
                Enum_API_VARIABLE.POST_HEADER.ToString(),
                "",
                value
                );
            return Ok(back);
        }

        /// <summary>
        /// Unlike the other setters, the value comes from the request body. With [FromBody] string,
        /// the body is expected to be a JSON string literal such as "\"text\"".
        /// </summary>
        [HttpPost("POST_BODY")]
        public async Task<IActionResult> Set_PostBody([FromBody] string value)
        {
            if (string.IsNullOrEmpty(value))
                return Ok(Enum_API_MESSAGE.NO_REQUEST.ToString());
            if (string.IsNullOrWhiteSpace(value))
                return Ok(Enum_API_MESSAGE.NO_REQUEST.ToString());
            string back = await Set_ValuePair(
                Enum_API_VARIABLE.POST_BODY.ToString(),
                "",
                value
                );
            return Ok(back);
        }

        /// <summary>
        /// Stores the global GET_HEADER text under terminal "NULL".
        /// </summary>
        [HttpPost("GET_HEADER")]
        public async Task<IActionResult> Set_GetHeader(string value)
        {
            if (string.IsNullOrEmpty(value))
                return Ok(Enum_API_MESSAGE.NO_REQUEST.ToString());
            if (string.IsNullOrWhiteSpace(value))
                return Ok(Enum_API_MESSAGE.NO_REQUEST.ToString());
            string back = await Set_ValuePair(
                Enum_API_VARIABLE.GET_HEADER.ToString(),
                "",
                value
                );
            return Ok(back);
        }

        /// <summary>
        /// This and the next four setters are scoped to a terminal. A blank terminalID falls back
        /// to the shared "NULL" row.
        /// </summary>
        [HttpPost("WAIT_NEW_RESULT_DAY")]
        public async Task<IActionResult> Set_WaitNewResultDay(string terminalID, string value)
        {
            if (string.IsNullOrEmpty(value))
                return Ok(Enum_API_MESSAGE.NO_REQUEST.ToString());
            if (string.IsNullOrWhiteSpace(value))
                return Ok(Enum_API_MESSAGE.NO_REQUEST.ToString());
            // Rows are keyed by name and terminal, so the same setting can hold a different value
            // for each terminal.
            string back = await Set_ValuePair(
                Enum_EXPERT_SERVICE_CONTENT.WAIT_NEW_RESULT_DAY.ToString(),
                terminalID,
                value
                );
            return Ok(back);
        }

        /// <summary>
        /// Stores WAIT_EMPTY_RESULT_HR for the given terminal, or under "NULL" when no terminal is
        /// given.
        /// </summary>
        [HttpPost("WAIT_EMPTY_RESULT_HR")]
        public async Task<IActionResult> Set_WaitEmptyResultHr(string terminalID, string value)
        {
            if (string.IsNullOrEmpty(value))
                return Ok(Enum_API_MESSAGE.NO_REQUEST.ToString());
            if (string.IsNullOrWhiteSpace(value))
                return Ok(Enum_API_MESSAGE.NO_REQUEST.ToString());
            string back = await Set_ValuePair(
                Enum_EXPERT_SERVICE_CONTENT.WAIT_EMPTY_RESULT_HR.ToString(),
                terminalID,
                value
                );
            return Ok(back);
        }

        /// <summary>
        /// Stores the REQUEST_DOWNLOAD_ALLSYMBOLS flag as text. No other code here reads it.
        /// </summary>
        [HttpPost("REQUEST_DOWNLOAD_ALLSYMBOLS")]
        public async Task<IActionResult> Set_REQUEST_DOWNLOAD_ALLSYMBOLS(string terminalID, string value)
        {
            if (string.IsNullOrEmpty(value))
                return Ok(Enum_API_MESSAGE.NO_REQUEST.ToString());
            if (string.IsNullOrWhiteSpace(value))
                return Ok(Enum_API_MESSAGE.NO_REQUEST.ToString());
            string back = await Set_ValuePair(
                Enum_EXPERT_SERVICE_CONTENT.REQUEST_DOWNLOAD_ALLSYMBOLS.ToString(),
                terminalID,
                value
                );
            return Ok(back);
        }

        /// <summary>
        /// Stores the REQUEST_UPLOAD_ALLSYMBOLS flag per terminal.
        /// </summary>
        [HttpPost("REQUEST_UPLOAD_ALLSYMBOLS")]
        public async Task<IActionResult> Set_REQUEST_UPLOAD_ALLSYMBOLS(string terminalID, string value)
        {
            if (string.IsNullOrEmpty(value))
                return Ok(Enum_API_MESSAGE.NO_REQUEST.ToString());
            if (string.IsNullOrWhiteSpace(value))
                return Ok(Enum_API_MESSAGE.NO_REQUEST.ToString());
            string back = await Set_ValuePair(
                Enum_EXPERT_SERVICE_CONTENT.REQUEST_UPLOAD_ALLSYMBOLS.ToString(),
                terminalID,
                value
                );
            return Ok(back);
        }

        /// <summary>
        /// Stores the REQUEST_SHUTDOWN_TERMINAL_ID value per terminal. This code only records it.
        /// </summary>
        [HttpPost("REQUEST_SHUTDOWN_TERMINAL_ID")]
        public async Task<IActionResult> Set_REQUEST_SHUTDOWN_TERMINAL_ID(string terminalID, string value)
        {
            if (string.IsNullOrEmpty(value))
                return Ok(Enum_API_MESSAGE.NO_REQUEST.ToString());
            if (string.IsNullOrWhiteSpace(value))
                return Ok(Enum_API_MESSAGE.NO_REQUEST.ToString());
            string back = await Set_ValuePair(
                Enum_EXPERT_SERVICE_CONTENT.REQUEST_SHUTDOWN_TERMINAL_ID.ToString(),
                terminalID,
                value
                );
            return Ok(back);
        }

        /// <summary>
        /// From here on the setters skip the empty-value checks, so null or blank values are stored
        /// as they come. A non-numeric value later reads as 0 through GetDouble.
        /// </summary>
        [HttpPost("RESULT_MIN_REQUIRE_TRADE_PER_MONTH")]
        public async Task<IActionResult> Set_RESULT_MIN_REQUIRE_TRADE_PER_MONTH(string terminalID, string value)
        {
            // ClearLowTrade reads this threshold only under terminal "NULL", so only a call with
            // no terminalID changes that job.
            var back = await Set_ValuePair(
                Enum_TRADING_POLICY.RESULT_MIN_REQUIRE_TRADE_PER_MONTH.ToString(),
                terminalID,
                value
                );
            return Ok(back);
        }

        /// <summary>
        /// This threshold is read by ClearLowReturn under terminal "NULL".
        /// </summary>
        [HttpPost("RESULT_MIN_REQUIRE_RETURN_PER_MONTH")]
        public async Task<IActionResult> Set_RESULT_MIN_REQUIRE_RETURN_PER_MONTH(string terminalID, string value)
        {
            var back = await Set_ValuePair(
                Enum_TRADING_POLICY.RESULT_MIN_REQUIRE_RETURN_PER_MONTH.ToString(),
                terminalID,
                value
                );
            return Ok(back);
        }

        /// <summary>
        /// ClearHighDD reads this threshold and skips deletion while it is 0 or less.
        /// </summary>
        [HttpPost("RESULT_MAX_REQUIRE_DRAWDOWN")]
        public async Task<IActionResult> Set_RESULT_MAX_REQUIRE_DRAWDOWN(string terminalID, string value)
        {
            var back = await Set_ValuePair(
                Enum_TRADING_POLICY.RESULT_MAX_REQUIRE_DRAWDOWN.ToString(),
                terminalID,
                value
                );
            return Ok(back);
        }

        /// <summary>
        /// ClearExpiry reads this value as the number of days a test result is kept.
        /// </summary>
        [HttpPost("RESULT_LIFE_DAY")]
        public async Task<IActionResult> Set_RESULT_LIFE_DAY(string terminalID, string value)
        {
            var back = await Set_ValuePair(
                Enum_TRADING_POLICY.RESULT_LIFE_DAY.ToString(),
                terminalID,
                value
                );
            return Ok(back);
        }

        /// <summary>
        /// Stores RESULT_OFFSET_LIFE_DAY. No cleanup job in this class reads it.
        /// </summary>
        [HttpPost("RESULT_OFFSET_LIFE_DAY")]
        public async Task<IActionResult> Set_RESULT_OFFSET_LIFE_DAY(string terminalID, string value)
        {
            var back = await Set_ValuePair(
                Enum_TRADING_POLICY.RESULT_OFFSET_LIFE_DAY.ToString(),
                terminalID,
                value
                );
            return Ok(back);
        }

        /// <summary>
        /// Stores RESULT_REQUIRE_TOTAL_DAY per terminal. This class does not read it.
        /// </summary>
        [HttpPost("RESULT_REQUIRE_TOTAL_DAY")]
        public async Task<IActionResult> Set_RESULT_REQUIRE_TOTAL_DAY(string terminalID, string value)
        {
            var back = await Set_ValuePair(
                Enum_TRADING_POLICY.RESULT_REQUIRE_TOTAL_DAY.ToString(),
                terminalID,
                value
                );
            return Ok(back);
        }

        /// <summary>
        /// Stores RESULT_OFFSET_REQUIRE_TOTAL_DAY per terminal. This class does not read it.
        /// </summary>
        [HttpPost("RESULT_OFFSET_REQUIRE_TOTAL_DAY")]
        public async Task<IActionResult> Set_RESULT_OFFSET_REQUIRE_TOTAL_DAY(string terminalID, string value)
        {
            var back = await Set_ValuePair(
                Enum_TRADING_POLICY.RESULT_OFFSET_REQUIRE_TOTAL_DAY.ToString(),
                terminalID,
                value
                );
            return Ok(back);
        }

        /// <summary>
        /// The interval, in hours, between runs of ClearEmptyExpertName. Setting it also resets its
        /// timestamp, so the next run is due one full interval from now.
        /// </summary>
        [HttpPost("CYCLE_DELETE_EMPTY_EXPERT_HOURS_INTERVAL")]
        public async Task<IActionResult> Set_CYCLE_DELETE_EMPTY_EXPERT_HOURS_INTERVAL(string terminalID, string value)
        {
            var back = await Set_ValuePair(
                Enum_DATABASE_REFRESH.CYCLE_DELETE_EMPTY_EXPERT_HOURS_INTERVAL.ToString(),
                terminalID,
                value
                );
            return Ok(back);
        }

        /// <summary>
        /// The hour interval for ClearExpiry. It is read only under terminal "NULL".
        /// </summary>
        [HttpPost("CYCLE_DELETE_RESULTS_EXPIRED_HOURS_INTERVAL")]
        public async Task<IActionResult> Set_CYCLE_DELETE_RESULTS_EXPIRED_HOURS_INTERVAL(string terminalID, string value)
        {
            var back = await Set_ValuePair(
                Enum_DATABASE_REFRESH.CYCLE_DELETE_RESULTS_EXPIRED_HOURS_INTERVAL.ToString(),
                terminalID,
                value
                );
            return Ok(back);
        }

        /// <summary>
        /// The hour interval for ClearLowTrade.
        /// </summary>
        [HttpPost("CYCLE_DELETE_LOWER_RESULT_TRADE_PER_MONTH_HOURS_INTERVAL")]
        public async Task<IActionResult> Set_CYCLE_DELETE_LOWER_RESULT_TRADE_PER_MONTH_HOURS_INTERVAL(string terminalID, string value)
        {
            var back = await Set_ValuePair(
                Enum_DATABASE_REFRESH.CYCLE_DELETE_LOWER_RESULT_TRADE_PER_MONTH_HOURS_INTERVAL.ToString(),
                terminalID,
                value
                );
            return Ok(back);
        }

        /// <summary>
        /// The interval for ClearHighDD. IsCycleOver treats the number as hours, like the other
        /// cycle values.
        /// </summary>
        [HttpPost("CYCLE_DELETE_HIGHER_RESULT_DRAWDOWN_INTERVAL")]
        public async Task<IActionResult> Set_CYCLE_DELETE_HIGHER_RESULT_DRAWDOWN_INTERVAL(string terminalID, string value)
        {
            var back = await Set_ValuePair(
                Enum_DATABASE_REFRESH.CYCLE_DELETE_HIGHER_RESULT_DRAWDOWN_INTERVAL.ToString(),
                terminalID,
                value
                );
            return Ok(back);
        }

        /// <summary>
        /// The hour interval for ClearLowReturn.
        /// </summary>
        [HttpPost("CYCLE_DELETE_LOWER_RESULT_RETURN_PER_MONTH_HOURS_INTERVAL")]
        public async Task<IActionResult> Set_CYCLE_DELETE_LOWER_RESULT_RETURN_PER_MONTH_HOURS_INTERVAL(string terminalID, string value)
        {
            var back = await Set_ValuePair(
                Enum_DATABASE_REFRESH.CYCLE_DELETE_LOWER_RESULT_RETURN_PER_MONTH_HOURS_INTERVAL.ToString(),
                terminalID,
                value
                );
            return Ok(back);
        }

        /// <summary>
        /// Inserts or updates the ValuePairs row for the pair (upper-cased name, upper-cased
        /// terminal) and returns VALUE_UPDATED or VALUE_CREATED. If a query or save throws, the
        /// exception message is returned instead of throwing.
        /// </summary>
        private async Task<string> Set_ValuePair(string variable, string terminalID, string value)
        {
            // A missing terminal becomes the literal "NULL". Global settings share that one key,
            // which other methods query directly.
            if (string.IsNullOrEmpty(terminalID))
                terminalID = "NULL";
            // Whitespace-only terminal IDs also map to "NULL", so "  " and "" address the same
            // row.
            if (string.IsNullOrWhiteSpace(terminalID))
                terminalID = "NULL";
            // Creates the schema if it is absent. This matters after ClearDatabase has dropped it.
            await _context.Database.EnsureCreatedAsync();
            try
            {
                // Both stored columns are compared with upper-cased inputs. "version" and
                // "VERSION" therefore hit the same row, while rows written in lower case by other
                // code would not match.
                if (_context.ValuePairs.Any(x => x.terminalID == terminalID.ToString().ToUpper() && x.Name == variable.ToString().ToUpper()))
                {
                    // Only the first match is updated. If duplicate rows exist for a name and
                    // terminal, the others are left unchanged.
                    var id = _context.ValuePairs.Where(x => x.terminalID == terminalID.ToString().ToUpper() && x.Name == variable.ToString().ToUpper()).First().Id;
                    _context.ValuePairs
                        .Find(id).Value = value;
                    // Last records the local time of the write. IsCycleOver adds the interval to
                    // it to decide when a job is due.
                    _context.ValuePairs.Find(id).Last = System.DateTime.Now;
                    int rows = await _context.SaveChangesAsync();
                    return Enum_API_MESSAGE.VALUE_UPDATED.ToString();
                }
                else
                {
                    // A new row stores the same upper-cased keys that the lookup above compares
                    // against.
                    _context.ValuePairs
                        .Add(new Models.Tradings.ValuePair()
                        {
                            Name = variable.ToString().ToUpper(),
                            terminalID = terminalID.ToString().ToUpper(),
                            Value = value,
                            Last = System.DateTime.Now
                        });

                    // The row count is not checked. A save that throws is reported through the
                    // catch below.
                    int rows = await _context
                        .SaveChangesAsync();
                    return Enum_API_MESSAGE.VALUE_CREATED.ToString();
                }
            }
            catch (System.Exception ex)
            {
                // Any exception becomes the reply text, so callers see the message with a 200
                // status.
                return ex.Message;
            }
        }

        /// <summary>
        /// Returns true when the hour interval stored in the row's Value has passed since its Last
        /// timestamp, and then rewrites the row so that Last becomes now. A missing row or a
        /// non-numeric value yields false, so the job never runs until the setting exists. Example:
        /// Value "24" and Last at 08:00 give false until 08:00 the next day, then true once, then
        /// false for another 24 hours.
        /// </summary>
        private async Task<bool> IsCycleOver(string variable, string terminalID)
        {
            if (string.IsNullOrEmpty(terminalID))
                terminalID = "NULL";
            if (string.IsNullOrWhiteSpace(terminalID))
                terminalID = "NULL";
            await _context.Database.EnsureCreatedAsync();
            // The starting value is replaced by TryParse before it is used. On a failed parse the
            // method returns false anyway.
            var outDouble = 1.0;
            if (_context.ValuePairs.Any(x => x.terminalID == terminalID.ToString().ToUpper() && x.Name == variable.ToString().ToUpper()))
            {
                var item = _context.ValuePairs.Where(x => x.terminalID == terminalID.ToString().ToUpper() && x.Name == variable.ToString().ToUpper()).First();
                // TryParse uses the current culture, so a value like "1.5" depends on the server's
                // number format.
                if (!double.TryParse(item.Value, out outDouble)) return false;
                // A negative or zero interval makes the check true on every call.
                var res = item.Last.AddHours(outDouble) <= System.DateTime.Now;
                // Writing the parsed number back refreshes Last and restarts the cycle. The stored
                // text may change form, for example "24.0" becomes "24".
                if (res is true) await Set_ValuePair(variable.ToString().ToUpper(), terminalID.ToString().ToUpper(), outDouble.ToString());
                return res;
            }
            // With no interval row stored, the cleanup job is always skipped.
            return false;
        }

        /// <summary>
        /// Returns the numeric value of a setting. A missing row, text that does not parse, or any
        /// exception all give 0.0, so callers cannot tell an unset setting from an explicit zero.
        /// </summary>
        private async Task<double> GetDouble(string terminalID, string variable)
        {
            if (string.IsNullOrEmpty(terminalID))
                terminalID = "NULL";
            if (string.IsNullOrWhiteSpace(terminalID))
                terminalID = "NULL";
            await _context.Database.EnsureCreatedAsync();
            try
            {
                if (_context.ValuePairs.Any(x => x.terminalID == terminalID.ToString().ToUpper() && x.Name == variable.ToString().ToUpper()))
                {
                    var id = _context.ValuePairs.Where(x => x.terminalID == terminalID.ToString().ToUpper() && x.Name == variable.ToString().ToUpper()).First().Id;
                    var value = _context.ValuePairs.Find(id).Value;
                    double outDouble = 0.0;
                    // Parsing follows the current culture, like IsCycleOver.
                    if (double.TryParse(value, out outDouble)) return outDouble;
                }
                // Reached when no row exists or parsing failed.
                return 0.0;
            }
            catch (System.Exception)
            {
                return 0.0;
            }
        }

        /// <summary>
        /// Reports the stored VERSION setting, or the built-in text when none is stored.
        /// </summary>
        [HttpGet("Version")]
        public async Task<IActionResult> Version()
        {
            // Checks connectivity first, so an unreachable database answers "NO SERVER" instead of
            // throwing on the query below.
            var connected = await _context.Database.CanConnectAsync();
            if (!connected)
                return Ok("NO SERVER");
            // Only the global row under terminal "NULL" counts. VERSION rows stored for a specific
            // terminal are ignored.
            if (_context.ValuePairs.Any(x => x.terminalID == "NULL" && x.Name == "VERSION"))
            {
                return Ok(_context.ValuePairs.Where(x => x.terminalID == "NULL" && x.Name == "VERSION").First().Value);
            }
            // Fallback when no VERSION row has been stored.
            return Ok("Version 2.0");
        }

        /// <summary>
        /// Drops and re-creates the whole database after checking the passcode given in the route.
        /// Without a stored PASS_CODE it always refuses.
        /// </summary>
        [HttpGet("ClearDatabase/{passcode}")]
        public async Task<IActionResult> ClearDatabase(string passcode)
        {
            // The passcode must already exist under terminal "NULL". The check is an exact,
            // case-sensitive match.
            if (_context.ValuePairs.Any(x => x.terminalID == "NULL" && x.Name == "PASS_CODE"))
            {
                var id = _context.ValuePairs.Where(x => x.terminalID == "NULL" && x.Name == "PASS_CODE").FirstOrDefault().Id;
                if (passcode != _context.ValuePairs.Find(id).Value)
                {
                    return Ok("Wrong Passcode!");
                }
            }
            else
            {
                // With no passcode row, clearing is refused with the same message as a mismatch.
                return Ok("Wrong Passcode!");
            }
            string message = string.Empty;
            try
            {
                // Deletion errors are collected rather than returned, so the attempt to re-create
                // still runs.
                await _context.Database.EnsureDeletedAsync();
            }
            catch (System.Exception ex)
            {
                // Messages are joined with CRLF so that a later creation error can be appended
                // after them.
                message = message + ex.Message + "\r\n";
            }

            try
            {
                // EnsureCreatedAsync returns false when the database already exists, for example
                // when the deletion above failed. That case is reported as a failure.
                var success = await _context.Database.EnsureCreatedAsync();
                if (success == true)
                {
                    // The fresh context has no pending changes at this point. After this, no
                    // PASS_CODE row exists, so the next PASS_CODE post is accepted without a
                    // check.
                    await _context.SaveChangesAsync();
                    return Ok("Database was cleared");
                }
                else
                {
                    // The reply carries any deletion error followed by this text.
                    return Ok(message = message + "Fail to create database parameter.");
                }
            }
            catch (System.Exception ex)
            {
                return Ok(message = message + ex.Message);
            }
        }

        /*
        ░█████╗░░█████╗░███╗░░██╗░██████╗████████╗░█████╗░███╗░░██╗████████╗
        ██╔══██╗██╔══██╗████╗░██║██╔════╝╚══██╔══╝██╔══██╗████╗░██║╚══██╔══╝
        ██║░░╚═╝██║░░██║██╔██╗██║╚█████╗░░░░██║░░░███████║██╔██╗██║░░░██║░░░
        ██║░░██╗██║░░██║██║╚████║░╚═══██╗░░░██║░░░██╔══██║██║╚████║░░░██║░░░
        ╚█████╔╝╚█████╔╝██║░╚███║██████╔╝░░░██║░░░██║░░██║██║░╚███║░░░██║░░░
        ░╚════╝░░╚════╝░╚═╝░░╚══╝╚═════╝░░░░╚═╝░░░╚═╝░░╚═╝╚═╝░░╚══╝░░░╚═╝░░░

        ░█████╗░██╗░░░░░███████╗░█████╗░███╗░░██╗███████╗██████╗░░██████╗
        ██╔══██╗██║░░░░░██╔════╝██╔══██╗████╗░██║██╔════╝██╔══██╗██╔════╝
        ██║░░╚═╝██║░░░░░█████╗░░███████║██╔██╗██║█████╗░░██████╔╝╚█████╗░
        ██║░░██╗██║░░░░░██╔══╝░░██╔══██║██║╚████║██╔══╝░░██╔══██╗░╚═══██╗
        ╚█████╔╝███████╗███████╗██║░░██║██║░╚███║███████╗██║░░██║██████╔╝
        ░╚════╝░╚══════╝╚══════╝╚═╝░░╚═╝╚═╝░░╚══╝╚══════╝╚═╝░░╚═╝╚═════╝░
        */

        [HttpGet("ClearEmptyExpertName")]
        public async Task ClearEmptyExpertName()
        {
            // The interval name is read under terminal "NULL" because IsCycleOver receives an
            // empty terminal.
            var variableName = Enum_DATABASE_REFRESH.CYCLE_DELETE_EMPTY_EXPERT_HOURS_INTERVAL.ToString();
            // A due cycle is reset before any deletion runs, so a deletion that fails still waits
            // a full interval before it is tried again.
            var isCycleOver = await IsCycleOver(variableName, "");
            if (isCycleOver)
            {
                #region Expert Clear
                // Removes Experts whose ExpertName is null or empty, and saves before handling the
                // tester programs.
                if (_context.Experts.Any(x => string.IsNullOrEmpty(x.ExpertName)))
                {
                    var emptyExperts = _context.Experts.Where(x => string.IsNullOrEmpty(x.ExpertName)).ToList();
                    _context.Experts.RemoveRange(emptyExperts.ToArray());
                    await _context.SaveChangesAsync();
                }

                // Removes TesterPrograms whose Expert is null or empty, as a separate save.
                if (_context.TesterPrograms.Any(x => string.IsNullOrEmpty(x.Expert)))
                {
                    var emptyPrograms = _context.TesterPrograms.Where(x => string.IsNullOrEmpty(x.Expert)).ToList();
                    _context.TesterPrograms.RemoveRange(emptyPrograms.ToArray());
                    await _context.SaveChangesAsync();
                }
                #endregion
            }
        }

        /// <summary>
        /// Deletes test results older than RESULT_LIFE_DAY days, at most once per stored interval.
        /// </summary>
        [HttpGet("ClearExpiry")]
        public async Task ClearExpiry()
        {
            var variableName = Enum_DATABASE_REFRESH.CYCLE_DELETE_RESULTS_EXPIRED_HOURS_INTERVAL.ToString();
            var isCycleOver = await IsCycleOver(variableName, "");
            if (isCycleOver)
            {
                #region Test Result Expiry
                // Blocks on the task instead of awaiting it. A missing setting reads as 0.
                var RESULT_LIFE_DAY = GetDouble("", Enum_TRADING_POLICY.RESULT_LIFE_DAY.ToString()).Result;
                // With no positive lifetime, nothing is deleted, but IsCycleOver has already
                // restarted the interval.
                if (RESULT_LIFE_DAY <= 0) return;
                try
                {
                    // Example: with a lifetime of 30 days, a result created 40 days ago has
                    // CreateAt plus 30 equal to 10 days ago, which is before now, so it is
                    // removed. Query or save errors are swallowed below.
                    var results = _context.TestResults.Where(x => x.CreateAt.AddDays(RESULT_LIFE_DAY) < System.DateTime.Now).ToList();
                    _context.TestResults.RemoveRange(results.ToArray());
                    await _context.SaveChangesAsync();
                }
                catch (System.Exception)
                {
                }
                #endregion
            }
        }

        /// <summary>
        /// Deletes test results whose trade rate, scaled to a 30-day month, is below the stored
        /// minimum.
        /// </summary>
        [HttpGet("ClearLowTrade")]
        public async Task ClearLowTrade()
        {
            var variableName = Enum_DATABASE_REFRESH.CYCLE_DELETE_LOWER_RESULT_TRADE_PER_MONTH_HOURS_INTERVAL.ToString();
            var isCycleOver = await IsCycleOver(variableName, "");
            if (isCycleOver)
            {
                #region Result Lower Trade

                // There is no guard on this value. An unset minimum reads as 0, so only rows whose
                // computed rate is negative are removed.
                var RESULT_MIN_REQUIRE_TRADE_PER_MONTH = GetDouble("", Enum_TRADING_POLICY.RESULT_MIN_REQUIRE_TRADE_PER_MONTH.ToString()).Result;
                try
                {
                    // Example: 120 trades over 60 test days gives 120 / 60 * 30 = 60 per month.
                    // With a minimum of 80 that row is deleted, and with a minimum of 50 it stays.
                    // Any exception, including from this query, is swallowed.
                    var results = _context.TestResults.Where(x =>
                    (x.Trade / (x.TestDay) * 30) < RESULT_MIN_REQUIRE_TRADE_PER_MONTH)
                        .ToArray();
                    _context.TestResults.RemoveRange(results);

                    await _context.SaveChangesAsync();
                }
                catch (System.Exception)
                {
                }

                #endregion
            }
        }

        /// <summary>
        /// Deletes test results whose DrawDown exceeds the stored maximum, at most once per
        /// interval.
        /// </summary>
        [HttpGet("ClearHighDD")]
        public async Task ClearHighDD()
        {
            var variableName = Enum_DATABASE_REFRESH.CYCLE_DELETE_HIGHER_RESULT_DRAWDOWN_INTERVAL.ToString();
            var isCycleOver = await IsCycleOver(variableName, "");
            if (isCycleOver)
            {
                #region Result High Drawdown

                var RESULT_MAX_REQUIRE_DRAWDOWN = GetDouble("", Enum_TRADING_POLICY.RESULT_MAX_REQUIRE_DRAWDOWN.ToString()).Result;
                // A zero or unset maximum disables deletion for this cycle.
                if (RESULT_MAX_REQUIRE_DRAWDOWN <= 0) return;
                try
                {
                    // The comparison is strictly greater. Example: with a maximum of 20, a
                    // DrawDown of 25 is removed and a DrawDown of exactly 20 stays.
                    var results = _context.TestResults.Where(x =>
                    (x.DrawDown) > RESULT_MAX_REQUIRE_DRAWDOWN)
                        .ToArray();
                    _context.TestResults.RemoveRange(results);

                    await _context.SaveChangesAsync();
                }
                catch (System.Exception)
                {
                }

                #endregion
            }
        }

        /// <summary>
        /// Deletes test results whose ReturnPerMonth is below the stored minimum.
        /// </summary>
        [HttpGet("ClearLowReturn")]
        public async Task ClearLowReturn()
        {
            var variableName = Enum_DATABASE_REFRESH.CYCLE_DELETE_LOWER_RESULT_RETURN_PER_MONTH_HOURS_INTERVAL.ToString();
            var isCycleOver = await IsCycleOver(variableName, "");
            if (isCycleOver)
            {
                #region Result Lower Return

                var RESULT_MIN_REQUIRE_RETURN_PER_MONTH = GetDouble("", Enum_TRADING_POLICY.RESULT_MIN_REQUIRE_RETURN_PER_MONTH.ToString()).Result;
                try
                {
                    // With no stored minimum the threshold is 0, so only negative returns are
                    // removed. Example: with a minimum of 5, a result returning 3 per month is
                    // deleted and one returning 5 stays.
                    var results = _context.TestResults.Where(x =>
                      x.ReturnPerMonth < RESULT_MIN_REQUIRE_RETURN_PER_MONTH)
                        .ToArray();
                    _context.TestResults.RemoveRange(results);

                    await _context.SaveChangesAsync();
                }
                catch (System.Exception)
                {
                }

                #endregion
            }
        }
    }
}
