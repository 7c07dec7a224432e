/*
 * Parses a trading parameter's Result text into a key/value map and exposes ProfitRange as an
 * integer view of one entry. It can render the map back into key=value lines.
 */
using System;
using System.Collections.Generic;
using DOTNET_projecty_api_2.Models.Tradings;

namespace DOTNET_projecty_api_2.Methods
{
    public class TradeParameterMethod
    {
        private TradingParameter _tradingparameter;
        private Dictionary<string, string> _results = new();

        public TradeParameterMethod(TradingParameter value)
        {
            this._tradingparameter = value;
            // A null or empty Result leaves the map empty. Entries may be separated by CRLF or
            // commas, but a lone '\r' or '\n' does not separate them.
            if (!String.IsNullOrEmpty(this._tradingparameter.Result))
            {
                var allsection = this._tradingparameter.Result.Replace("\r\n", ",");
                var outputs = allsection.Split(',');
                foreach (var section in outputs)
                {
                    // Entries need at least one '=', and only the first two fields are used, so
                    // "a=1=2" stores "1". A later duplicate key overwrites the earlier value.
                    if (section.Split('=').Length > 1)
                    {
                        if (!_results.ContainsKey(section.Split('=')[0]))
                        {
                            _results.Add(section.Split('=')[0], section.Split('=')[1]);
                        }
                        else
                        {
                            _results[section.Split('=')[0]] = section.Split('=')[1];
                        }
                    }
                }
            }
        }

        public int ProfitRange
        {
            get
            {
                if (!this._results.ContainsKey("ProfitRange"))
                {
                    return 0;
                }
                else
                {
                    // Returns 0 when the key is absent, and int.Parse throws FormatException for a
                    // non-integer value.
                    return int.Parse(this._results["ProfitRange"]);
                }
            }
            set
            {
                if (!this._results.ContainsKey("ProfitRange"))
                {
                    this._results.Add("ProfitRange", value.ToString());
                }
                else
                {
                    this._results["ProfitRange"] = value.ToString();
                }
            }
        }

        /// <summary>
        /// Rebuilds the text from the map, so a ProfitRange set here appears in it. Nothing is
        /// written back to the TradingParameter passed in.
        /// </summary>
        public string Result
        {
            get
            {
                string results = String.Empty;
                var keys = this._results.Keys;
                foreach (var key in keys)
                {
                    results += String.Format("{0}={1}\r\n", key, this._results[key]);
                }

                return results;
            }
        }
    }
}
