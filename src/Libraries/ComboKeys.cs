/*
 * Builds string arrays of enum member names for selection lists. Each getter reads one enum's
 * names, and most of them drop a fixed set of those names. The rest then pass through a cleanup
 * that keeps only the text before any '=' and strips square brackets and backticks. Nothing is
 * cached, so every read rebuilds the array.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DOTNET_projecty_api_2.Libraries
{
    public class ComboKeys
    {
        public string[] Delays
        {
            get
            {
                var names = Enum.GetNames(typeof(ENUM_ExecutionDelay)).ToList();
                // List.Remove drops the first match and silently ignores a name the enum does not
                // define, so these removals never throw if the enum changes.
                names.Remove("Random_Delay");
                names.Remove("ms_2");
                names.Remove("ms_1");
                names.Remove("ms_5");
                names.Remove("ms_10");
                names.Remove("ms_20");
                names.Remove("ms_50");
                names.Remove("ms_100");
                names.Remove("ms_500");
                names.Remove("ms_1000");

                var output = this.KillNull(names);
                return output.ToArray();
            }
        }

        public string[] Modeling
        {
            get
            {
                var names = Enum.GetNames(typeof(ENUM_Model)).ToList();
                names.Remove("Every_tick_based_on_real_ticks");
                names.Remove("Math_calculations");
                names.Remove("OHLC_1_minute");

                var output = this.KillNull(names);
                return output.ToArray();
            }
        }

        /// <summary>
        /// Removes three optimisation modes, and whatever other names the enum defines stay in the
        /// result.
        /// </summary>
        public string[] OptimizationsSlowComplete
        {
            get
            {
                var names = Enum.GetNames(typeof(ENUM_OptimisationMode)).ToList();
                names.Remove("Disabled");
                names.Remove("All_symbols_selected_in_Market_Watch");
                names.Remove("Fast_genetic_based_algorithm");

                var output = this.KillNull(names);
                return output.ToArray();
            }
        }

        public string[] OptimizationsDisable
        {
            get
            {
                var names = Enum.GetNames(typeof(ENUM_OptimisationMode)).ToList();
                names.Remove("Slow_complete_algorithm");
                names.Remove("All_symbols_selected_in_Market_Watch");
                names.Remove("Fast_genetic_based_algorithm");

                var output = this.KillNull(names);
                return output.ToArray();
            }
        }

        /// <summary>
        /// Filters nothing and returns every criterion name after cleanup.
        /// </summary>
        public string[] Criterias
        {
            get
            {
                var names = Enum.GetNames(typeof(ENUM_OptimisationCriteria)).ToList();

                var output = this.KillNull(names);
                return output.ToArray();
            }
        }

        /// <summary>
        /// Array wrapper over the list overload, converting in and out.
        /// </summary>
        private string[] killNull(string[] inputs)
        {
            return this.KillNull(inputs.ToList()).ToArray();
        }

        /// <summary>
        /// Null or empty entries are skipped. Each other entry keeps only its text before the first
        /// '=' and loses every '[', ']' and '`', so "[ab]=1" becomes "ab". Input order is kept.
        /// </summary>
        private List<string> KillNull(List<string> inputs)
        {
            List<string> resultlist = new();
            foreach (var value in inputs)
            {
                if (!String.IsNullOrEmpty(value))
                {
                    resultlist.Add(value.Split('=')[0].Replace("[", "").Replace("]", "").Replace("`", ""));
                }
            }

            return resultlist;
        }
    }
}
