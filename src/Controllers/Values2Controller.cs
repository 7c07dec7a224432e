/*
 * Serves a trading terminal and a Swagger page over HTTP, using the ValuePairs table as a
 * key-value store keyed by terminalID and Name, where the terminalID "NULL" marks rows that are
 * not tied to one terminal. Terminals poll one-shot flags through GetValue to decide whether to
 * list or upload symbols, and they exchange a per-terminal TERMINAL_REQUEST message. The main GET
 * and POST actions first save the headers (and, for POST, the body) of each real request under
 * "NULL" rows. A later call whose Referer is the Swagger page replays those saved values instead
 * of its own. GET returns the stored backtest result with the best monthly return, and the POSTs
 * parse a posted result into a new TestResult row. Every return statement uses Ok, so outcomes are
 * reported in the body text and response headers rather than in the status code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using DOTNET_projecty_api_2.Controllers.ENUM;
using DOTNET_projecty_api_2.DataContexts;
using DOTNET_projecty_api_2.Methods;
using DOTNET_projecty_api_2.Models.Tradings;
using DOTNET_projecty_api_2.Models.Parameters;
using DOTNET_projecty_api_2.Models.TesterResults;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using System.Globalization;

namespace DOTNET_projecty_api_2.Controllers
{
    /// <summary>
    /// Routed as api/Values2; ApiController turns on attribute routing and automatic binding of the
    /// [FromBody] parameter in Post2.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    public class Values2Controller : ControllerBase
    {
        //SETUP
        readonly DataContext _context;

        /// <summary>
        /// The injected context is shared by every action of this request, so entities found and
        /// changed in one step are saved by the next SaveChangesAsync.
        /// </summary>
        public Values2Controller(DataContext context)
        {
            _context = context;
            // Blocks the constructor until the database schema exists; this runs for every request
            // because the controller is created per request.
            var result = _context.Database.EnsureCreatedAsync().Result;
        }
        
        [HttpGet("Version")]
        public async Task<IActionResult> Version()
        {
            // When the database cannot be reached, the NO_SERVER enum name is returned as plain
            // text instead of an error status.
            var isConnected = await _context.Database.CanConnectAsync();
            if(isConnected == false)
            {
                return Ok(Enum_API_MESSAGE.NO_SERVER.ToString());
            }

            // A global VERSION row, when present, overrides the built-in version text; only the
            // first matching row is read.
            if(_context.ValuePairs.Any(x => x.terminalID == "NULL" && x.Name == "VERSION"))
            {
                return Ok(_context.ValuePairs.Where(x => x.terminalID == "NULL" && x.Name == "VERSION").First().Value);
            }
            else
            {
                return Ok("Version 2.0");
            }
            
        }

        //HELP API
        [HttpGet("AllSymbols")]
        public async Task<IActionResult> GetAllSymbols()
        {
            //GET AllSymbols
            try
            {
                //SETUP
                if (Request.Headers.ContainsKey("terminalID"))
                {
                    // FirstOrDefault gives null when the header is present with no value, and the
                    // ToString call below then throws into the catch, which returns the exception
                    // message.
                    var terminalID = Request.Headers["terminalID"].FirstOrDefault();

                    // GetValue resets a "true" flag to "false" as it reads it, so this check
                    // answers true for one call only; while the flag reads true the terminal gets
                    // EMPTY_RESULT instead of the list.
                    var request_download = await IsDownLoadAllSymbols(terminalID.ToString());
                    if(request_download == true)
                    {
                        return Ok(Enum_API_MESSAGE.EMPTY_RESULT.ToString());
                    }

                    if(_context.Symbols.Any())
                    {
                        var _response = _context.Symbols.ToList();
                        // Builds a comma-separated list: for symbols A and B the loop gives
                        // "A,B,", appending "$$" gives "A,B,$$", and removing ",$$" leaves "A,B".
                        string response_string = string.Empty;
                        foreach (var item in _response)
                        {
                            response_string += item.SymbolName + ",";
                        }
                        response_string += "$$";
                        response_string = response_string.Replace(",$$","");
                        
                        await Task.Delay(100);
                        return Ok(response_string);
                    }
                }
                return Ok(Enum_API_MESSAGE.EMPTY_RESULT.ToString());
            }
            catch(Exception ex)
            {
                // Any failure, including a missing database table, is reported as the exception
                // message with HTTP 200.
                return Ok(ex.Message);
            }
        }

        //HELP API
        [HttpPost("AllSymbols")]
        public async Task<IActionResult> PostAllSymbols()
        {
            //POST AllSymbols
            try
            {
                //SETUP
                if (Request.Headers.ContainsKey("terminalID"))
                {
                    var terminalID = Request.Headers["terminalID"].FirstOrDefault();

                    // Same one-shot flag check as the download path, but on the upload flag: a
                    // "true" flag is cleared and the call answers NO_ACTION without reading the
                    // body.
                    var request_upload = await IsUpLoadAllSymbols(terminalID.ToString());
                    if(request_upload == true)
                    {
                        return Ok(Enum_API_MESSAGE.NO_ACTION.ToString());
                    }
                    
                    byte[] requestBytes;
                    using (var streamReader = new MemoryStream())
                    {
                        // Copies the whole raw body through the request's pipe reader into memory,
                        // so the body can be read only once here.
                        await Request.BodyReader.CopyToAsync(streamReader);
                        requestBytes = streamReader.ToArray();
                    }
                    // The body is a comma-separated list decoded as UTF-8, for example
                    // "name=EURUSD,name=GBPUSD".
                    List<string> value_list = Encoding.UTF8.GetString(requestBytes).Split(',').ToList<string>();

                    foreach (var item in value_list)
                    {
                        // Only items with exactly one '=' and the key "name" are used, so
                        // "name=EURUSD" is accepted while "foo=1", "name" and "name=a=b" are
                        // skipped.
                        if(!string.IsNullOrEmpty(item) && item.Split('=')[0] == "name" && item.Split('=').Length == 2)
                        {
                            var symbol = item.Split('=')[1];
                            // Names already stored in Symbols are skipped, so repeated uploads of
                            // the same list do not add those names again.
                            if(!_context.Symbols.Any(x => x.SymbolName == symbol))
                            {
                                _context.Symbols.Add(new Symbol{
                                    SymbolName = symbol
                                });
                            }
                        }
                    }
                    // SaveChangesAsync returns the number of rows written, which is sent back as
                    // text; "0" means every name was already present or none matched.
                    var result = await _context.SaveChangesAsync();   
                    return Ok(result.ToString());
                }
                return Ok(Enum_API_MESSAGE.NO_ACTION.ToString());
            }
            catch(Exception ex)
            {
                return Ok(ex.Message);
            }
        }

        //HELP API
        [HttpGet("TerminalRequest")]
        public async Task<IActionResult> TerminalRequest()
        {
            //Request
            var isConnected = await _context.Database.CanConnectAsync();
            if(isConnected == false)
            {
                return Ok(Enum_API_MESSAGE.NO_SERVER.ToString());
            }

            try
            {
                //SETUP
                if (Request.Headers.ContainsKey("terminalID"))
                {
                    // Casting the header values to string joins multiple values with commas, so
                    // the lookup expects one terminalID value.
                    var terminalID = (string) Request.Headers["terminalID"];

                    // Acts as a mailbox: the stored request for this terminal is returned once and
                    // then overwritten with NO_REQUEST, so later polls get NO_REQUEST until a new
                    // value is posted.
                    if(_context.ValuePairs.Any(x => x.terminalID == terminalID && x.Name == Enum_EXPERT_SERVICE_CONTENT.TERMINAL_REQUEST.ToString())){

                        var id = _context.ValuePairs.Where(x => x.terminalID == terminalID && x.Name == Enum_EXPERT_SERVICE_CONTENT.TERMINAL_REQUEST.ToString()).First().Id;
                        // Find returns the entity already tracked by the query above, so the read
                        // at this step and the write at the next step both work on the same
                        // tracked row.
                        var result = _context.ValuePairs.Find(id).Value;

                        _context.ValuePairs.Find(id).Value = Enum_API_MESSAGE.NO_REQUEST.ToString();
                        await _context.SaveChangesAsync();
                        return Ok(result);
                    }
                }
                // Terminals without the header or without a mailbox row wait 100 ms before getting
                // EMPTY_RESULT.
                await Task.Delay(100);
                return Ok(Enum_API_MESSAGE.EMPTY_RESULT.ToString());
            }
            catch(Exception ex)
            {
                return Ok(ex.Message);
            }
        }

        //HELP API
        [HttpGet("TerminalRequest/{value}")]
        public async Task<IActionResult> TerminalRequest(string value)
        {
            // Sets the mailbox value for the terminal named in the header; the matching GET action
            // later returns it once.
            var isConnected = await _context.Database.CanConnectAsync();
            if(isConnected == false)
            {
                return Ok(Enum_API_MESSAGE.NO_SERVER.ToString());
            }

            try
            {
                //SETUP
                if (Request.Headers.ContainsKey("terminalID"))
                {
                    var terminalID = (string) Request.Headers["terminalID"];

                    if(_context.ValuePairs.Any(x => x.terminalID == terminalID && x.Name == Enum_EXPERT_SERVICE_CONTENT.TERMINAL_REQUEST.ToString())){

                        // Updates the existing mailbox row in place; only the first match is
                        // changed if several rows share the terminal and name.
                        var id = _context.ValuePairs.Where(x => x.terminalID == terminalID && x.Name == Enum_EXPERT_SERVICE_CONTENT.TERMINAL_REQUEST.ToString()).First().Id;
                        _context.ValuePairs.Find(id).Value = value;
                        await _context.SaveChangesAsync();

                        return Ok(Enum_API_MESSAGE.VALUE_UPDATED.ToString());
                    }
                    else
                    {
                        // First message for this terminal creates the row and stamps Last with the
                        // server's local time; updates through the branch above leave Last
                        // unchanged.
                        _context.ValuePairs.Add(new ValuePair(){
                            Name = Enum_EXPERT_SERVICE_CONTENT.TERMINAL_REQUEST.ToString(),
                            terminalID = terminalID,
                            Value = value,
                            Last = DateTime.Now
                        });

                        await _context.SaveChangesAsync();
                        return Ok(Enum_API_MESSAGE.VALUE_CREATED.ToString());
                    }
                }
                // Without a terminalID header nothing is stored.
                return Ok(Enum_API_MESSAGE.NO_ACTION.ToString());
            }
            catch(Exception ex)
            {
                return Ok(ex.Message);
            }
        }

        //HELP REQUEST ACTION / (Get All Symbols)
        private async Task<bool> IsDownLoadAllSymbols(string terminalID)
        {
            // true.ToString().ToUpper() is "TRUE", so a stored "true", "True" or "TRUE" all count;
            // VALUE_NOT_FOUND and exception messages never match and count as false.
            var value = await GetValue(terminalID, Enum_EXPERT_SERVICE_CONTENT.REQUEST_DOWNLOAD_ALLSYMBOLS.ToString());
            return value.ToString().ToUpper() == true.ToString().ToUpper();
        }

        //HELP REQUEST ACTION / (POST All Symbols)
        private async Task<bool> IsUpLoadAllSymbols(string terminalID)
        {
            // Mirrors IsDownLoadAllSymbols for the upload flag row.
            var value = await GetValue(terminalID, Enum_EXPERT_SERVICE_CONTENT.REQUEST_UPLOAD_ALLSYMBOLS.ToString());
            return value.ToString().ToUpper() == true.ToString().ToUpper();
        }

        //HELP REQEUST ACTION / REQUEST VALUE
        private async Task<string> GetValue(string terminalID, string variable)
        {
            // Empty or whitespace terminal IDs fall back to the global "NULL" rows; the whitespace
            // test alone would cover both cases.
            if (string.IsNullOrEmpty(terminalID))
            {
                    terminalID = "NULL";
            }

            if (string.IsNullOrWhiteSpace(terminalID))
            {
                    terminalID = "NULL";
            }

            // Ensures the schema exists before the lookup; the returned flag is not used.
            var check = await _context.Database.EnsureCreatedAsync();
            try{
                // Both the terminal ID and the variable name are upper-cased before comparing, so
                // only rows stored with upper-case terminalID and Name are found here.
                if(_context.ValuePairs.Any(x => x.terminalID == terminalID.ToString().ToUpper() && x.Name == variable.ToString().ToUpper())){

                    var id = _context.ValuePairs.Where(x => x.terminalID == terminalID.ToString().ToUpper() && x.Name == variable.ToString().ToUpper()).First().Id;
                    var result = _context.ValuePairs.Find(id).Value;

                    // Resetting to "false" after reading "true" is what makes the flag one-shot,
                    // while the original "true" is still returned to the caller.
                    if(result.ToString().ToUpper() == true.ToString().ToUpper())
                    {
                        _context.ValuePairs.FindAsync(id).Result.Value = "false";
                        await _context.SaveChangesAsync();
                    }
                    
                    return result;
                }else{
                    return Enum_API_MESSAGE.VALUE_NOT_FOUND.ToString();
                }
            }
            catch(Exception ex){
                // Errors become the returned string, which callers then treat as a false flag.
                return ex.Message;
            }
        }
        //APP HTTP REQUEST
        // GET: api/Values2
        [HttpGet]
        public async Task<IActionResult> Get()
        {
            //CHECK REQUEST
            var request_headers = Request.Headers; //Get request header

            // Without a Referer header this stays empty, so the request is handled as a real
            // terminal call.
            var ReferServer = string.Empty; //Set referser
            if(request_headers.ContainsKey("Referer")){
                ReferServer =  (string) request_headers["Referer"]; //get referer
            }

            //SWAGGER GET REQUEST
            if(ReferServer.EndsWith("/swagger/index.html")){
                //CHECK Whether GET Header's been written or not
                if(_context.ValuePairs.Any(x => x.terminalID == "NULL" && x.Name == "GET_HEADER"))
                {
                    var result = _context.ValuePairs.Where(x => x.terminalID == "NULL" && x.Name == "GET_HEADER").First().Value;

                    //If NULL
                    if(string.IsNullOrEmpty(result)){
                            Response.Headers.Add("response-type",  "BAD_REQUEST");
                            return Ok("BAD_REQUEST");
                    }

                    // The saved JSON maps each header name to an array of values, matching how the
                    // real branch serializes the header collection.
                    var requestDictionary = JsonConvert.DeserializeObject<Dictionary<string, string[]>>(result);
                    // Replaces the incoming request's headers in place, so every header read below
                    // sees the replayed values.
                    request_headers.Clear();
                    foreach (var key in requestDictionary.Keys)
                    {
                            request_headers.Append(key, requestDictionary[key]);
                    }
                    
                    if(request_headers.Count == 0){
                            Response.Headers.Add("response-type",  "BAD_REQUEST");
                            return Ok("BAD_REQUEST");
                    }
                }
                else
                {
                    Response.Headers.Add("response-type", "EMPTY_GET_HEADER");
                    return Ok("EMPTY_GET_HEADER");
                }
            } 
            else 
            {
                //ACTUAL GET REQUEST
                string headerDescription = JsonConvert.SerializeObject(request_headers);

                //SAVE WHOLE GET HEADER
                if(_context.ValuePairs.Any(x => x.terminalID == "NULL" && x.Name == "GET_HEADER"))
                {
                    var id = _context.ValuePairs.Where(x => x.terminalID == "NULL" && x.Name == "GET_HEADER").First().Id;

                    _context.ValuePairs.Find(id).Value = headerDescription;
                    await _context.SaveChangesAsync();
                } 
                else 
                {
                    _context.ValuePairs.Add(new ValuePair(){
                        Name = "GET_HEADER",
                        terminalID = "NULL",
                        Value = headerDescription
                    });
                    await _context.SaveChangesAsync();
                }
            }

            // Expert is the only header that is checked; a missing Expert ends the call with
            // BAD_REQUEST.
            var expert = (string) request_headers["Expert"];

            if(string.IsNullOrEmpty(expert))
            {
                Response.Headers.Add("response-type",  "BAD_REQUEST");
                return Ok("BAD_REQUEST");
            }

            // Normalises the name to the stored form, so "MyEA" becomes "MyEA.ex5" while
            // "MyEA.ex5" is left as is.
            if(!expert.EndsWith(".ex5"))
            {
                expert += ".ex5";
            }

            var chartNumber = (string) request_headers["ChartNumber"];
            var terminalPasName = (string) request_headers["Host"];
            var terminalID = (string) request_headers["terminalID"];
            var _timelocal = (string)request_headers["TimeLocal"];
            var AccountServer = (string)request_headers["AccountServer"];
            var AccountLogin = (string)request_headers["AccountLogin"];

            // Reports this server's address, as given by NetworkMethods.GetIPAddress, to the
            // caller.
            Response.Headers.Add("Host", new NetworkMethods().GetIPAddress());
            Response.Headers.Add("Expert",expert);

            //PARSE DATETIME
            
            var culture = CultureInfo.InvariantCulture;
            // TimeLocal must match "yyyy.MM.dd HH:mm" exactly; a missing or malformed value leaves
            // the server's time in place, which makes the deviation about zero.
            DateTime timelocal = DateTime.Now;
            try{
                timelocal = DateTime.ParseExact(
                    _timelocal,
                    "yyyy.MM.dd HH:mm",
                    culture);
            }
            catch
            {}
        
            // Clock offset of the terminal against the server; if the terminal reads three hours
            // ahead, the deviation is +3 h and every ExpireAt below is shifted by three hours into
            // the terminal's time.
            TimeSpan deviation = (timelocal - DateTime.Now);

            // ChartNumber is matched against the text form of ProfitRange, and among all matches
            // the row with the highest ReturnPerMonth is chosen.
            if(_context.TradingParameters.Any(x => x.Expert == expert && x.ProfitRange.ToString() == chartNumber))
            {
                    //SQL code
                    var tradingParameter = _context.TradingParameters.Where(x => x.Expert == expert && x.ProfitRange.ToString() == chartNumber).OrderByDescending(x => x.ReturnPerMonth).First();

                    //BACKTEST RESULT DATA REQUEST
                    ValuePairsMethod resultData = new ValuePairsMethod(tradingParameter.Result.Split());

                    // ROI and drawdown are read out and written back unchanged, and the values
                    // passed through ValuePairsMethod then fill Result, ReturnPerMonth and
                    // DrawDown of the tracked row for this response.
                    double r = resultData.RESULT_ROI;
                    double d = resultData.RESULT_DD;

                    resultData.RESULT_ROI = r;
                    resultData.RESULT_DD = d;

                    //UPDATE REAL DATA
                    tradingParameter.Result = resultData.GetString();
                    tradingParameter.ReturnPerMonth = resultData.RESULT_ROI;
                    tradingParameter.DrawDown = resultData.RESULT_DD;
                    
                    // Defaults to one day; if the stored text is not a number in the server's
                    // current culture, TryParse sets wait_days to 0, not 1.
                    double wait_days = 1;
                    if(_context.ValuePairs.Any(x => x.terminalID == "NULL" && x.Name == "WAIT_NEW_RESULT_DAY"))
                    {
                        var wait_days_string = _context.ValuePairs.Where(x => x.terminalID == "NULL" && x.Name == "WAIT_NEW_RESULT_DAY").First().Value;
                        double.TryParse(wait_days_string, out wait_days);

                    }

                    // Same rule for the hour wait: default 1, and 0 when the stored text does not
                    // parse.
                    double wait_hours = 1;
                    if(_context.ValuePairs.Any(x => x.terminalID == "NULL" && x.Name == "WAIT_EMPTY_RESULT_HR"))
                    {
                        var wait_hours_string = _context.ValuePairs.Where(x => x.terminalID == "NULL" && x.Name == "WAIT_EMPTY_RESULT_HR").First().Value;
                        double.TryParse(wait_hours_string, out wait_hours);
                    }
                    
                    //RESONSE
                    Response.Headers.Add("Symbol",tradingParameter.Symbol);
                    // Period, Trade and TestDays are copied from the chosen row unchanged.
                    Response.Headers.Add("Period",tradingParameter.Period);
                    Response.Headers.Add("ReturnPerMonth",tradingParameter.ReturnPerMonth.ToString());
                    Response.Headers.Add("DrawDown",tradingParameter.DrawDown.ToString());
                    Response.Headers.Add("Trade",tradingParameter.Trade.ToString());
                    Response.Headers.Add("TestDays",tradingParameter.TestDay.ToString());

                    // NEW_RESULT rows expire after wait_days and any other type after wait_hours;
                    // with one day and a terminal three hours ahead, ExpireAt is server now plus
                    // 27 hours in the TimeLocal format.
                    if(tradingParameter.ResponseType == "NEW_RESULT")
                    {
                        Response.Headers.Add("ExpireAt", DateTime.Now.AddDays(wait_days).AddSeconds(deviation.TotalSeconds).ToString("yyyy.MM.dd HH:mm"));
                    }
                    else
                    {
                        Response.Headers.Add("ExpireAt", DateTime.Now.AddHours(wait_hours).AddSeconds(deviation.TotalSeconds).ToString("yyyy.MM.dd HH:mm"));
                    }
                    
                    //Error Type
                    Response.Headers.Add("response-type",tradingParameter.ResponseType);

                    //Response BackTest Result
                    return Ok(tradingParameter.Result);
                        
            }else{
                // No parameter row for this expert and chart number gives BAD_REQUEST in both the
                // header and the body.
                Response.Headers.Add("response-type",  "BAD_REQUEST");
                return Ok("BAD_REQUEST");
            }
        }

        // POST api/Values2
        [HttpPost]
        public async Task<IActionResult> Post()
        {
            //CHECK REQUEST
            var request_headers = Request.Headers; //Get request header

            // As in Get, a Referer ending with the Swagger page path switches to replaying the
            // saved POST data.
            var ReferServer = string.Empty; //Set referser
            if(request_headers.ContainsKey("Referer")){
                ReferServer =  (string) request_headers["Referer"]; //get referer
            }

            var value = string.Empty;

            //SWAGGER POST REQUEST
            if(ReferServer.EndsWith("/swagger/index.html")){
                //CHECK Whether POST Header's been written or not
                if(_context.ValuePairs.Any(x => x.terminalID == "NULL" && x.Name == "POST_HEADER"))
                {
                    // Replays the headers saved from the last real POST, replacing the incoming
                    // headers in place.
                    var result = _context.ValuePairs.Where(x => x.terminalID == "NULL" && x.Name == "POST_HEADER").First().Value;

                    //If NULL
                    if(string.IsNullOrEmpty(result)){
                            return Ok("BAD_POST_HEADER");
                    }

                    var requestDictionary = JsonConvert.DeserializeObject<Dictionary<string, string[]>>(result);
                    request_headers.Clear();
                    foreach (var key in requestDictionary.Keys)
                    {
                            request_headers.Append(key, requestDictionary[key]);
                    }
                    
                    if(request_headers.Count == 0){
                        return Ok("BAD_POST_HEADER");
                    }
                } 
                else 
                {
                    return Ok("EMPTY_POST_HEADER");
                }

                //CHECK Whether POST Body's been written or not
                if(_context.ValuePairs.Any(x => x.terminalID == "NULL" && x.Name == "POST_BODY"))
                {
                    
                    // The body was stored as a JSON string, so it is deserialized back to the raw
                    // text; an empty or missing body ends the call.
                    var result = _context.ValuePairs.Where(x => x.terminalID == "NULL" && x.Name == "POST_BODY").First().Value;

                    //If NULL
                    if(string.IsNullOrEmpty(result)){
                            return Ok("BAD_POST_BODY");
                    }
                
                    value = JsonConvert.DeserializeObject<string>(result);
                    //If NULL
                    if(string.IsNullOrEmpty(value)){
                            return Ok("BAD_POST_BODY");
                    }
                }
                else 
                {
                    return Ok("EMPTY_POST_BODY");
                }
            } 
            else 
            {
                //ACTUAL POST REQUEST
                string headerDescription = JsonConvert.SerializeObject(request_headers);

                //SAVE WHOLE POST DATA
                if(_context.ValuePairs.Any(x => x.terminalID == "NULL" && x.Name == "POST_HEADER"))
                {
                    var id = _context.ValuePairs.Where(x => x.terminalID == "NULL" && x.Name == "POST_HEADER").First().Id;

                    _context.ValuePairs.Find(id).Value = headerDescription;
                    await _context.SaveChangesAsync();
                } 
                else 
                {
                    _context.ValuePairs.Add(new ValuePair(){
                        Name = "POST_HEADER",
                        terminalID = "NULL",
                        Value = headerDescription
                    });
                    await _context.SaveChangesAsync();
                }

                //SAVE POST BODY
                byte[] requestBytes;
                using (var streamReader = new MemoryStream())
                {
                    // Reads the raw body bytes from the pipe reader, as in PostAllSymbols.
                    await Request.BodyReader.CopyToAsync(streamReader);
                    requestBytes = streamReader.ToArray();
                }

                value = Encoding.UTF8.GetString(requestBytes);
                // Stores the body JSON-encoded as a string so the Swagger branch can decode it
                // with DeserializeObject<string>.
                string body_data = JsonConvert.SerializeObject(value);

                if(_context.ValuePairs.Any(x => x.terminalID == "NULL" && x.Name == "POST_BODY"))
                {
                    var id = _context.ValuePairs.Where(x => x.terminalID == "NULL" && x.Name == "POST_BODY").First().Id;

                    _context.ValuePairs.Find(id).Value = body_data;
                    await _context.SaveChangesAsync();
                } 
                else 
                {
                    _context.ValuePairs.Add(new ValuePair(){
                        Name = "POST_BODY",
                        terminalID = "NULL",
                        Value = body_data
                    });
                    await _context.SaveChangesAsync();
                }
            }

            // Expert is required and normalised to the ".ex5" form, as in Get.
            var expert = (string) request_headers["Expert"];
            if(string.IsNullOrEmpty(expert))
            {
                return Ok("BAD_REQUEST");
            }

            if(!expert.EndsWith(".ex5"))
            {
                expert += ".ex5";
            }

            var symbol = (string) request_headers["Symbol"];

            var period = (string) request_headers["Period"];
            // Strips the prefix so "PERIOD_H1" is stored as "H1"; a missing Period stays null.
            period = period?.Replace("PERIOD_","");

            var terminalPasName = (string) request_headers["Host"];
            var terminalID = (string) request_headers["terminalID"];
            var _timelocal = (string)request_headers["TimeLocal"];

            var itemNo = (string)request_headers["item"];

            var AccountServer = (string)request_headers["AccountServer"];
            var AccountLogin = (string)request_headers["AccountLogin"];

            try
            {
                //Response data extract
                var strings = value.Replace("\r\n","&").Split('&');

                ValuePairsMethod resultData = new ValuePairsMethod(strings);

                // ROI and drawdown pass through ValuePairsMethod unchanged before being copied
                // into the TestResult.
                double r = resultData.RESULT_ROI;
                double d = resultData.RESULT_DD;

                resultData.RESULT_ROI = r;
                resultData.RESULT_DD = d;

                //BACK TEST SET FILE OF EXPERT
                var expertTestSet = _context.Experts.Where(x => x.ExpertName == expert).ToArray().First();

                //Make TestSetFile Name
                TestSetMethods testSetMethods = new TestSetMethods(expertTestSet.SetFile);
                    testSetMethods.Expert = expertTestSet.ExpertName;
                    testSetMethods.Symbol = symbol;
                    testSetMethods.Period = period;

                // The second instance starts from that test set file and takes the posted result
                // lines through UpdateExpertValue, and it supplies both file values stored below.
                TestSetMethods expert_methods = new TestSetMethods(testSetMethods.GetTestSetFile());
                    expert_methods.UpdateExpertValue(strings);

                //SAVE (UPDATE / NEW) TestResult
                TestResult testResult = new TestResult()
                {
                    Expert = expertTestSet.ExpertName,
                    Symbol = symbol,
                    Period = period,
                    ReturnPerMonth =  resultData.RESULT_ROI,
                    DrawDown = resultData.RESULT_DD,
                    TestDay = resultData.STAT_TESTDAY,
                    Trade = (int) resultData.STAT_TRADES,
                    TestSetFile = expert_methods.GetTestSetFile(),
                    RunSetfile = expert_methods.GetRunSetFile(),
                    
                    Result = resultData.GetString(),
                    CreateAt = DateTime.Now
                };
                _context.TestResults.Add(testResult);
                var result = await _context.SaveChangesAsync();

                //RESONSE
                Response.Headers.Add("Host", new NetworkMethods().GetIPAddress());
                Response.Headers.Add("Expert",expert);
                Response.Headers.Add("Symbol",symbol);
                Response.Headers.Add("Period",period);

                // The reply echoes the item header so the caller can match it to what it sent; a
                // missing item header leaves it blank.
                return Ok($"Host:{new NetworkMethods().GetIPAddress()} Received item:{itemNo}");
            }
            catch(Exception ex)
            {
                return Ok(ex.Message);
            }
        }

        // POST api/Values2/2
        [HttpPost("2")]
        public async Task<IActionResult> Post2([FromBody]string value2)
        {
            //CHECK REQUEST
            var request_headers = Request.Headers; //Get request header

            // Same flow as Post, except the body of a real request comes from the model-bound
            // value2 parameter.
            var ReferServer = string.Empty; //Set referser
            if(request_headers.ContainsKey("Referer")){
                ReferServer =  (string) request_headers["Referer"]; //get referer
            }

            var value = string.Empty;

            //SWAGGER POST REQUEST
            if(ReferServer.EndsWith("/swagger/index.html")){
                //CHECK Whether POST Header's been written or not
                if(_context.ValuePairs.Any(x => x.terminalID == "NULL" && x.Name == "POST_HEADER"))
                {
                    // Swagger replay reads the same global POST_HEADER and POST_BODY rows as Post,
                    // so either action can replay data saved by the other.
                    var result = _context.ValuePairs.Where(x => x.terminalID == "NULL" && x.Name == "POST_HEADER").First().Value;

                    //If NULL
                    if(string.IsNullOrEmpty(result)){
                            return Ok("BAD_POST_HEADER");
                    }

                    var requestDictionary = JsonConvert.DeserializeObject<Dictionary<string, string[]>>(result);
                    request_headers.Clear();
                    foreach (var key in requestDictionary.Keys)
                    {
                            request_headers.Append(key, requestDictionary[key]);
                    }
                    
                    if(request_headers.Count == 0){
                        return Ok("BAD_POST_HEADER");
                    }
                } 
                else 
                {
                    return Ok("EMPTY_POST_HEADER");
                }

                //CHECK Whether POST Body's been written or not
                if(_context.ValuePairs.Any(x => x.terminalID == "NULL" && x.Name == "POST_BODY"))
                {
                    
                    var result = _context.ValuePairs.Where(x => x.terminalID == "NULL" && x.Name == "POST_BODY").First().Value;

                    //If NULL
                    if(string.IsNullOrEmpty(result)){
                            return Ok("BAD_POST_BODY");
                    }
                
                    value = JsonConvert.DeserializeObject<string>(result);
                    //If NULL
                    if(string.IsNullOrEmpty(value)){
                            return Ok("BAD_POST_BODY");
                    }
                }
                else 
                {
                    return Ok("EMPTY_POST_BODY");
                }
            } 
            else 
            {
                //ACTUAL POST REQUEST
                string headerDescription = JsonConvert.SerializeObject(request_headers);

                //SAVE WHOLE POST DATA
                if(_context.ValuePairs.Any(x => x.terminalID == "NULL" && x.Name == "POST_HEADER"))
                {
                    var id = _context.ValuePairs.Where(x => x.terminalID == "NULL" && x.Name == "POST_HEADER").First().Id;

                    _context.ValuePairs.Find(id).Value = headerDescription;
                    await _context.SaveChangesAsync();
                } 
                else 
                {
                    _context.ValuePairs.Add(new ValuePair(){
                        Name = "POST_HEADER",
                        terminalID = "NULL",
                        Value = headerDescription
                    });
                    await _context.SaveChangesAsync();
                }

                //SAVE POST BODY
                byte[] requestBytes;
                using (var streamReader = new MemoryStream())
                {
                    await Request.BodyReader.CopyToAsync(streamReader);
                    requestBytes = streamReader.ToArray();
                }

                // Uses the [FromBody] string bound by ASP.NET Core, so the body must be a JSON
                // string such as "\"a=1&b=2\"", and the bytes copied above are not used.
                value = value2;
                // Stored JSON-encoded, like Post, so the Swagger branch decodes it the same way.
                string body_data = JsonConvert.SerializeObject(value);

                if(_context.ValuePairs.Any(x => x.terminalID == "NULL" && x.Name == "POST_BODY"))
                {
                    var id = _context.ValuePairs.Where(x => x.terminalID == "NULL" && x.Name == "POST_BODY").First().Id;

                    _context.ValuePairs.Find(id).Value = body_data;
                    await _context.SaveChangesAsync();
                } 
                else 
                {
                    _context.ValuePairs.Add(new ValuePair(){
                        Name = "POST_BODY",
                        terminalID = "NULL",
                        Value = body_data
                    });
                    await _context.SaveChangesAsync();
                }
            }

            //REQUEST PROCESSING ...

            var expert = (string) request_headers["Expert"];
            if(string.IsNullOrEmpty(expert))
            {
                return Ok("BAD_REQUEST");
            }

            if(!expert.EndsWith(".ex5"))
            {
                expert += ".ex5";
            }

            var symbol = (string) request_headers["Symbol"];

            var period = (string) request_headers["Period"];
            // "PERIOD_" is removed as in Post, and a missing Period stays null.
            period = period?.Replace("PERIOD_","");

            var terminalPasName = (string) request_headers["Host"];
            var terminalID = (string) request_headers["terminalID"];
            var _timelocal = (string)request_headers["TimeLocal"];

            var itemNo = (string)request_headers["item"];

            var AccountServer = (string)request_headers["AccountServer"];
            var AccountLogin = (string)request_headers["AccountLogin"];

            try
            {
                //Response data extract
                var strings = value.Replace("\r\n","&").Split('&');

                ValuePairsMethod resultData = new ValuePairsMethod(strings);

                double r = resultData.RESULT_ROI;
                double d = resultData.RESULT_DD;

                resultData.RESULT_ROI = r;
                resultData.RESULT_DD = d;

                //BACK TEST SET FILE OF EXPERT
                var expertTestSet = _context.Experts.Where(x => x.ExpertName == expert).ToArray().First();

                //Make TestSetFile Name
                TestSetMethods testSetMethods = new TestSetMethods(expertTestSet.SetFile);
                    testSetMethods.Expert = expertTestSet.ExpertName;
                    testSetMethods.Symbol = symbol;
                    testSetMethods.Period = period;

                TestSetMethods expert_methods = new TestSetMethods(testSetMethods.GetTestSetFile());
                    expert_methods.UpdateExpertValue(strings);

                //SAVE (UPDATE / NEW) TestResult
                TestResult testResult = new TestResult()
                {
                    Expert = expertTestSet.ExpertName,
                    Symbol = symbol,
                    Period = period,
                    ReturnPerMonth =  resultData.RESULT_ROI,
                    DrawDown = resultData.RESULT_DD,
                    TestDay = resultData.STAT_TESTDAY,
                    Trade = (int) resultData.STAT_TRADES,
                    TestSetFile = expert_methods.GetTestSetFile(),
                    RunSetfile = expert_methods.GetRunSetFile(),
                    
                    Result = resultData.GetString(),
                    CreateAt = DateTime.Now
                };
                // Adds a new TestResult row per call, as Post does.
                _context.TestResults.Add(testResult);
                var result = await _context.SaveChangesAsync();

                //RESONSE
                Response.Headers.Add("Host", new NetworkMethods().GetIPAddress());
                Response.Headers.Add("Expert",expert);
                Response.Headers.Add("Symbol",symbol);
                Response.Headers.Add("Period",period);

                return Ok($"Host:{new NetworkMethods().GetIPAddress()} Received item:{itemNo}");
            }
            catch(Exception ex)
            {
                return Ok(ex.Message);
            }
        }
    }
}
