/*
 * Parses an INI-style tester settings file into two key/value dictionaries. Lines after a [Tester]
 * header and before [TesterInputs] go to the tester settings, and lines after [TesterInputs] go to
 * the expert inputs. Callers then adjust values through the named properties, the generic get/set
 * helpers or UpdateExpertValue. They render the state back out as a full test file with both
 * section headers, a tester-only file, or a run file holding each expert input's first field. The
 * two dictionaries and the captured Expert line are the shared state every method reads or writes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace DOTNET_projecty_api_2.Methods
{
    public class TestSetMethods
    {
        /// <summary>
        /// Tester-section settings and expert inputs, keyed by the text before '='. Expert values
        /// may carry extra fields joined by "||".
        /// </summary>
        private Dictionary<string, string> opsettparams = new(),
                                           expertparams = new();

        /// <summary>
        /// Decodes the bytes as UTF-8, then parses them exactly as the string constructor does.
        /// </summary>
        public TestSetMethods(byte[] DefaultSetFile)
        {
            bool tester = false,
                 testerinputs = false;
            // Splitting on both '\r' and '\n' leaves an empty entry inside each CRLF pair. Those
            // entries and the header lines contain no '=' and fall through the checks below.
            var inputs = Encoding.UTF8.GetString(DefaultSetFile).Split('\r', '\n');
            for (int i = 0; i < inputs.Length; i++)
            {
                // Headers match case-insensitively, but the flags are never cleared. Once
                // [TesterInputs] is seen, every later key line is an expert input even if another
                // [Tester] follows. Lines before the first [Tester] header are dropped.
                if (inputs[i].ToLower() == "[Tester]".ToLower())
                {
                    tester = true;
                }
                if (inputs[i].ToLower() == "[TesterInputs]".ToLower())
                {
                    testerinputs = true;
                }
                // Only uncommented lines with exactly one '=' are kept, so "A=1" is stored while
                // "A=1=2" and ";A=1" are ignored.
                if (inputs[i].Split('=').Length == 2 && !inputs[i].StartsWith(";"))
                {
                    if (tester && !testerinputs)
                    {
                        // Dictionary.Add throws ArgumentException if the same key appears twice
                        // within a section.
                        opsettparams.Add(inputs[i].Split('=')[0], inputs[i].Split('=')[1]);
                        if (inputs[i].StartsWith("Expert="))
                        {
                            // Keeps the whole Expert line for the header comment of each generated
                            // file.
                            expertinfo = inputs[i];
                        }
                    }
                    // The non-short-circuit '&' gives the same result as '&&' for two bools. The
                    // [Tester] flag must also be set for inputs to be collected.
                    if (tester & testerinputs)
                    {
                        expertparams.Add(inputs[i].Split('=')[0], inputs[i].Split('=')[1]);
                    }
                }
            }
        }

        /// <summary>
        /// Same parsing as the byte-array constructor, applied to already decoded text.
        /// </summary>
        public TestSetMethods(string DefaultSetFile)
        {
            bool tester = false,
                 testerinputs = false;
            var inputs = DefaultSetFile.Split('\r', '\n');
            for (int i = 0; i < inputs.Length; i++)
            {
                if (inputs[i].ToLower() == "[Tester]".ToLower())
                {
                    tester = true;
                }
                if (inputs[i].ToLower() == "[TesterInputs]".ToLower())
                {
                    testerinputs = true;
                }
                if (inputs[i].Split('=').Length == 2 && !inputs[i].StartsWith(";"))
                {
                    if (tester && !testerinputs)
                    {
                        opsettparams.Add(inputs[i].Split('=')[0], inputs[i].Split('=')[1]);
                        if (inputs[i].StartsWith("Expert="))
                        {
                            expertinfo = inputs[i];
                        }
                    }
                    if (tester & testerinputs)
                    {
                        expertparams.Add(inputs[i].Split('=')[0], inputs[i].Split('=')[1]);
                    }
                }
            }
        }

        /// <summary>
        /// Stays null when no Expert= line was parsed, and String.Format then renders it as an
        /// empty string in the header comments.
        /// </summary>
        private string expertinfo { get; set; }

        /// <summary>
        /// Builds a run file: a comment header, then one line per expert input holding only the
        /// value's first field.
        /// </summary>
        public string GetRunSetFile()
        {
            string context = String.Empty;
            context += String.Format(";Run-setfile {0} create by NetCoreOptimizerMVC\r\n", this.expertinfo);
            foreach (var pair in this.expertparams)
            {
                // Turning "||" into '=' and splitting keeps the first field. So
                // "0.1||0.01||0.01||1||Y" is written as "0.1", and a plain "10" stays "10".
                context += String.Format("{0}={1}\r\n", pair.Key, pair.Value.Replace("||", "=").Split('=')[0]);
            }

            return context;
        }

        /// <summary>
        /// Writes the tester settings under a comment header, but without a [Tester] section line.
        /// </summary>
        public string GetOptimizerSettFile()
        {
            string context = String.Empty;
            context += String.Format(";OptimizerSettFile {0} create by NetCoreOptimizerMVC\r\n", this.expertinfo);
            foreach (var pair in this.opsettparams)
            {
                context += String.Format("{0}={1}\r\n", pair.Key, pair.Value);
            }

            return context;
        }

        /// <summary>
        /// Only this output carries both section headers, so the constructors can reparse it into
        /// the same two dictionaries. Entries follow dictionary enumeration order.
        /// </summary>
        public string GetTestSetFile()
        {
            string context = String.Empty;
            context += String.Format(";Test-setfile {0} create by NetCoreOptimizerMVC\r\n", this.expertinfo);
            context += "[Tester]\r\n";
            foreach (var pair in this.opsettparams)
            {
                context += String.Format("{0}={1}\r\n", pair.Key, pair.Value);
            }
            context += "[TesterInputs]\r\n";
            foreach (var pair in this.expertparams)
            {
                context += String.Format("{0}={1}\r\n", pair.Key, pair.Value);
            }

            return context;
        }

        /// <summary>
        /// Applies "key=value" lines to whichever dictionaries already hold the key, possibly both.
        /// Comment lines, lines without exactly one '=' and unknown keys are ignored, so this never
        /// adds entries.
        /// </summary>
        public void UpdateExpertValue(string[] Valuepairs)
        {
            for (int i = 0; i < Valuepairs.Length; i++)
            {
                if (!Valuepairs[i].StartsWith(";"))
                {
                    var outputs = Valuepairs[i].Split('=');
                    if (outputs.Length == 2)
                    {
                        // Expert inputs go through UpdateValue so any extra "||" fields survive,
                        // while tester settings are replaced whole.
                        if (expertparams.Keys.Contains(outputs[0]))
                        {
                            var inputvalue = expertparams[outputs[0]];
                            expertparams[outputs[0]] = UpdateValue(inputvalue, outputs[1]);
                        }
                        if (opsettparams.Keys.Contains(outputs[0]))
                        {
                            opsettparams[outputs[0]] = outputs[1];
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Replaces only the first of five "||"-separated fields, so "0.1||0.01||0.01||1||Y" with
        /// Value "0.2" becomes "0.2||0.01||0.01||1||Y". Any other field count, such as a bare "10",
        /// is replaced entirely by Value.
        /// </summary>
        private string UpdateValue(string Encode_Value, string Value)
        {
            var inputs = Encode_Value.Replace("||", "=").Split('=');
            if (inputs.Length == 5)
            {
                return String.Format("{0}||{1}||{2}||{3}||{4}",
                    Value,
                    inputs[1],
                    inputs[2],
                    inputs[3],
                    inputs[4]);
            }
            else
            {
                return Value;
            }
        }

        /// <summary>
        /// Raw expert inputs as key=value lines with no header or section line.
        /// </summary>
        public string Getexpertparams()
        {
            string context = String.Empty;
            foreach (var pair in this.expertparams)
            {
                context += String.Format("{0}={1}\r\n", pair.Key, pair.Value);
            }

            return context;
        }

        public string Getopsettparams()
        {
            string context = String.Empty;
            foreach (var pair in this.opsettparams)
            {
                context += String.Format("{0}={1}\r\n", pair.Key, pair.Value);
            }

            return context;
        }

        /// <summary>
        /// Returns the live dictionary, not a copy, so a caller's edits change what the file
        /// builders write.
        /// </summary>
        public Dictionary<string, string> GetexpertparamsDictionary()
        {
            return this.expertparams;
        }

        public Dictionary<string, string> GetopsettparamsDictionary()
        {
            return this.opsettparams;
        }

        /// <summary>
        /// The named properties map onto fixed tester keys through GetOpsett and SetOpsett. They
        /// read an empty string when a key is absent and add the key on first set.
        /// </summary>
        public string Expert
        {
            get
            {
                string Key = "Expert";
                return this.GetOpsett(Key);
            }
            set
            {
                string Key = "Expert";
                this.SetOpsett(Key, value);
            }
        }

        public string Symbol
        {
            get
            {
                string Key = "Symbol";
                return this.GetOpsett(Key);
            }
            set
            {
                string Key = "Symbol";
                this.SetOpsett(Key, value);
            }
        }

        public string Period
        {
            get
            {
                string Key = "Period";
                return this.GetOpsett(Key);
            }
            set
            {
                string Key = "Period";
                this.SetOpsett(Key, value);
            }
        }

        /// <summary>
        /// Writing only on a change means that assigning an empty string to a missing key leaves it
        /// absent instead of adding it.
        /// </summary>
        public string ForwardMode
        {
            get
            {
                string Key = "ForwardMode";
                return this.GetOpsett(Key);
            }
            set
            {
                string Key = "ForwardMode";
                if (this.GetOpsett(Key) != value)
                {
                    this.SetOpsett(Key, value);
                }
            }
        }

        public string FromDate
        {
            get
            {
                string Key = "FromDate";
                return this.GetOpsett(Key);
            }
            set
            {
                string Key = "FromDate";
                if (this.GetOpsett(Key) != value)
                {
                    this.SetOpsett(Key, value);
                }
            }
        }

        public string ToDate
        {
            get
            {
                string Key = "ToDate";
                return this.GetOpsett(Key);
            }
            set
            {
                string Key = "ToDate";
                if (this.GetOpsett(Key) != value)
                {
                    this.SetOpsett(Key, value);
                }
            }
        }

        public string ProfitInPips
        {
            get
            {
                string Key = "ProfitInPips";
                return this.GetOpsett(Key);
            }
            set
            {
                string Key = "ProfitInPips";
                this.SetOpsett(Key, value);
            }
        }

        /// <summary>
        /// Parses FromDate and ToDate as yyyy.MM.dd and returns the span in days, so a 30-day gap
        /// gives "30" and a ToDate before FromDate gives a negative count. A missing or differently
        /// formatted date makes ParseExact throw FormatException.
        /// </summary>
        public string TotalDay
        {
            get
            {
                var culture = CultureInfo.InvariantCulture;
                var fromdatetime = DateTime.ParseExact(this.FromDate, "yyyy.MM.dd", culture);
                var todatetime = DateTime.ParseExact(this.ToDate, "yyyy.MM.dd", culture);
                var totalday = (todatetime - fromdatetime).TotalSeconds / 60 / 60 / 24;

                return totalday.ToString();
            }
        }

        /// <summary>
        /// Delay, Modeling and Criteria use keys named differently from the properties:
        /// ExecutionMode, Model and OptimizationCriterion.
        /// </summary>
        public string Delay
        {
            get
            {
                string Key = "ExecutionMode";
                return this.GetOpsett(Key);
            }
            set
            {
                string Key = "ExecutionMode";
                this.SetOpsett(Key, value);
            }
        }

        public string Modeling
        {
            get
            {
                string Key = "Model";
                return this.GetOpsett(Key);
            }
            set
            {
                string Key = "Model";
                this.SetOpsett(Key, value);
            }
        }

        public string Currency
        {
            get
            {
                string Key = "Currency";
                return this.GetOpsett(Key);
            }
            set
            {
                string Key = "Currency";
                this.SetOpsett(Key, value);
            }
        }

        public string Leverage
        {
            get
            {
                string Key = "Leverage";
                return this.GetOpsett(Key);
            }
            set
            {
                string Key = "Leverage";
                this.SetOpsett(Key, value);
            }
        }

        public string Optimization
        {
            get
            {
                string Key = "Optimization";
                return this.GetOpsett(Key);
            }
            set
            {
                string Key = "Optimization";
                this.SetOpsett(Key, value);
            }
        }

        public string Criteria
        {
            get
            {
                string Key = "OptimizationCriterion";
                return this.GetOpsett(Key);
            }
            set
            {
                string Key = "OptimizationCriterion";
                this.SetOpsett(Key, value);
            }
        }

        public string Deposit
        {
            get
            {
                string Key = "Deposit";
                return this.GetOpsett(Key);
            }
            set
            {
                string Key = "Deposit";
                this.SetOpsett(Key, value);
            }
        }

        public string WebApiServer
        {
            get
            {
                string Key = "WebApiServer";
                return this.GetExpertparam(Key);
            }
            set
            {
                string Key = "WebApiServer";
                var outputvalue = value.ToLower().Replace("http://", "").Replace("https://", "");
                this.SetExpertparam(Key, outputvalue);
            }
        }

        /// <summary>
        /// Lookups return an empty string for a missing key instead of throwing, and the setters
        /// below insert or overwrite, so callers need no existence checks.
        /// </summary>
        public string GetOpsett(string key)
        {
            if (opsettparams.Keys.Contains(key))
            {
                return opsettparams[key];
            }
            else
            {
                return String.Empty;
            }
        }

        public void SetOpsett(string key, string value)
        {
            if (opsettparams.Keys.Contains(key))
            {
                opsettparams[key] = value;
            }
            else
            {
                opsettparams.Add(key, value);
            }
        }

        public string GetExpertparam(string key)
        {
            if (expertparams.Keys.Contains(key))
            {
                return expertparams[key];
            }
            else
            {
                return String.Empty;
            }
        }

        public void SetExpertparam(string key, string value)
        {
            if (expertparams.Keys.Contains(key))
            {
                expertparams[key] = value;
            }
            else
            {
                expertparams.Add(key, value);
            }
        }
    }
}
