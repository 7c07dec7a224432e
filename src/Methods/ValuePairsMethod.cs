/*
 * Wraps tester statistic lines in a key/value map and reads them as doubles through named STAT_
 * properties, each missing key reading as zero. Two results are derived from those statistics: a
 * 30-day return on the initial deposit and the largest of four drawdown percentages. SetValue can
 * extend the map, which can then be emitted as CRLF-joined text or as an array of key=value
 * strings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DOTNET_projecty_api_2.Methods
{
    public class ValuePairsMethod
    {
        /// <summary>
        /// Keys are stored verbatim under the default case-sensitive comparer, so lookups must
        /// match the statistic names exactly.
        /// </summary>
        private Dictionary<string, string> _valuepairs = new();

        public ValuePairsMethod(string[] valuepairs)
        {
            var output = valuepairs.ToList();
            foreach (var value in output)
            {
                // Comment lines and lines without exactly one '=' are skipped, and when a key
                // repeats the last line wins.
                if (!value.StartsWith(";") && value.Split('=').Length == 2)
                {
                    if (this._valuepairs.Keys.Contains(value.Split('=')[0]))
                    {
                        this._valuepairs[value.Split('=')[0]] = value.Split('=')[1];
                    }
                    else
                    {
                        this._valuepairs.Add(value.Split('=')[0], value.Split('=')[1]);
                    }
                }
            }
        }

        /// <summary>
        /// Each STAT_ property below is a direct Getdouble lookup. It returns 0 when the key is
        /// missing and throws FormatException when the text is not an invariant-culture number such
        /// as "1234.56".
        /// </summary>
        public double STAT_BALANCEMIN
        {
            get
            {
                return Getdouble("STAT_BALANCEMIN");
            }
        }

        public double STAT_BALANCE_DD
        {
            get
            {
                return Getdouble("STAT_BALANCE_DD");
            }
        }

        public double STAT_BALANCEDD_PERCENT
        {
            get
            {
                return Getdouble("STAT_BALANCEDD_PERCENT");
            }
        }

        public double STAT_BALANCE_DD_RELATIVE
        {
            get
            {
                return Getdouble("STAT_BALANCE_DD_RELATIVE");
            }
        }

        public double STAT_BALANCE_DDREL_PERCENT
        {
            get
            {
                return Getdouble("STAT_BALANCE_DDREL_PERCENT");
            }
        }

        public double STAT_EQUITYMIN
        {
            get
            {
                return Getdouble("STAT_EQUITYMIN");
            }
        }

        public double STAT_EQUITY_DD
        {
            get
            {
                return Getdouble("STAT_EQUITY_DD");
            }
        }

        public double STAT_EQUITYDD_PERCENT
        {
            get
            {
                return Getdouble("STAT_EQUITYDD_PERCENT");
            }
        }

        public double STAT_EQUITY_DD_RELATIVE
        {
            get
            {
                return Getdouble("STAT_EQUITY_DD_RELATIVE");
            }
        }

        public double STAT_EQUITY_DDREL_PERCENT
        {
            get
            {
                return Getdouble("STAT_EQUITY_DDREL_PERCENT");
            }
        }

        public double STAT_TRADES
        {
            get
            {
                return Getdouble("STAT_TRADES");
            }
        }

        public double STAT_PROFIT_TRADES
        {
            get
            {
                return Getdouble("STAT_PROFIT_TRADES");
            }
        }

        public double STAT_LOSS_TRADES
        {
            get
            {
                return Getdouble("STAT_LOSS_TRADES");
            }
        }

        public double STAT_SHORT_TRADES
        {
            get
            {
                return Getdouble("STAT_SHORT_TRADES");
            }
        }

        public double STAT_LONG_TRADES
        {
            get
            {
                return Getdouble("STAT_LONG_TRADES");
            }
        }

        public double STAT_PROFIT_SHORTTRADES
        {
            get
            {
                return Getdouble("STAT_PROFIT_SHORTTRADES");
            }
        }

        public double STAT_PROFIT_LONGTRADES
        {
            get
            {
                return Getdouble("STAT_PROFIT_LONGTRADES");
            }
        }

        public double STAT_CONPROFITMAX_TRADES
        {
            get
            {
                return Getdouble("STAT_CONPROFITMAX_TRADES");
            }
        }

        public double STAT_MAX_CONPROFIT_TRADES
        {
            get
            {
                return Getdouble("STAT_MAX_CONPROFIT_TRADES");
            }
        }

        public double STAT_CONLOSSMAX_TRADES
        {
            get
            {
                return Getdouble("STAT_CONLOSSMAX_TRADES");
            }
        }

        public double STAT_MAX_CONLOSS_TRADES
        {
            get
            {
                return Getdouble("STAT_MAX_CONLOSS_TRADES");
            }
        }

        public double STAT_WITHDRAWAL
        {
            get
            {
                return Getdouble("STAT_WITHDRAWAL");
            }
        }

        public double STAT_INITIAL_DEPOSIT
        {
            get
            {
                return Getdouble("STAT_INITIAL_DEPOSIT");
            }
        }

        public double STAT_PROFIT
        {
            get
            {
                return Getdouble("STAT_PROFIT");
            }
        }

        public double STAT_GROSS_PROFIT
        {
            get
            {
                return Getdouble("STAT_GROSS_PROFIT");
            }
        }

        public double STAT_GROSS_LOSS
        {
            get
            {
                return Getdouble("STAT_GROSS_LOSS");
            }
        }

        /// <summary>
        /// Average daily profit is scaled to 30 days and taken as a percentage of the initial
        /// deposit. Profit 600 over 60 test days with deposit 1000 gives 600/60*30/1000*100 = 30.
        /// Zero or missing test days or deposit yields 0 instead of dividing by zero.
        /// </summary>
        public double RESULT_ROI
        {
            get
            {
                if (this.STAT_TESTDAY > 0 && this.STAT_INITIAL_DEPOSIT > 0)
                {
                    return (STAT_PROFIT / STAT_TESTDAY) * 30 / STAT_INITIAL_DEPOSIT * 100;
                }
                else
                {
                    return 0;
                }
            }
            // The setter only stores a formatted string under RESULT_ROI. The getter never reads
            // that entry and always recomputes from the statistics.
            set
            {
                // The alignment "00" is zero, so no padding is added. Values are written with two
                // decimals and a '.' separator, so 30 becomes "30.00".
                this.SetValue("RESULT_ROI", String.Format(CultureInfo.InvariantCulture, "{0,00:0.00}", value));
            }
        }

        /// <summary>
        /// Starts from the equity drawdown percent and keeps the largest of the four percentages,
        /// so 12.5, 8, 15 and 3 give 15. Missing statistics count as 0.
        /// </summary>
        public double RESULT_DD
        {
            get
            {
                double outputvalue = this.STAT_EQUITYDD_PERCENT;
                outputvalue = this.STAT_EQUITY_DDREL_PERCENT > outputvalue ? this.STAT_EQUITY_DDREL_PERCENT : outputvalue;
                outputvalue = this.STAT_BALANCEDD_PERCENT > outputvalue ? this.STAT_BALANCEDD_PERCENT : outputvalue;
                outputvalue = this.STAT_BALANCE_DDREL_PERCENT > outputvalue ? this.STAT_BALANCE_DDREL_PERCENT : outputvalue;
                return outputvalue;
            }
            set
            {
                this.SetValue("RESULT_DD", String.Format(CultureInfo.InvariantCulture, "{0,00:0.00}", value));
            }
        }

        /// <summary>
        /// Test length in days as stored under STAT_TESTDAY, used as the divisor in RESULT_ROI.
        /// </summary>
        public double STAT_TESTDAY
        {
            get
            {
                return Getdouble("STAT_TESTDAY");
            }
        }

        /// <summary>
        /// Invariant culture keeps '.' as the decimal separator whatever the server's locale.
        /// </summary>
        public double Getdouble(string key)
        {
            if (this._valuepairs.Keys.Contains(key))
            {
                return double.Parse(this._valuepairs[key], CultureInfo.InvariantCulture);
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Returns the raw text, or an empty string when the key is missing.
        /// </summary>
        public string GetValue(string key)
        {
            if (this._valuepairs.Keys.Contains(key))
            {
                return this._valuepairs[key];
            }
            else
            {
                return String.Empty;
            }
        }

        /// <summary>
        /// Inserts or overwrites, so it can add keys such as RESULT_ROI that were absent from the
        /// input.
        /// </summary>
        public void SetValue(string key, string value)
        {
            if (this._valuepairs.Keys.Contains(key))
            {
                this._valuepairs[key] = value;
            }
            else
            {
                this._valuepairs.Add(key, value);
            }
        }

        /// <summary>
        /// Joins every entry as a key=value line ending in CRLF, including values added through
        /// SetValue.
        /// </summary>
        public string GetString()
        {
            string resultstring = String.Empty;
            foreach (var pair in this._valuepairs)
            {
                resultstring += String.Format("{0}={1}\r\n", pair.Key, pair.Value);
            }

            return resultstring;
        }

        /// <summary>
        /// Same entries without line endings, in the key=value shape the constructor accepts, so
        /// the output can seed another instance.
        /// </summary>
        public string[] GetValuePairs()
        {
            List<string> VALUEPAIRS = new();
            foreach (var pair in this._valuepairs)
            {
                VALUEPAIRS.Add(String.Format("{0}={1}", pair.Key, pair.Value));
            }

            return VALUEPAIRS.ToArray();
        }
    }
}
