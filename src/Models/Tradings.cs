/*
 * Trading data shapes: a name/value pair tied to a terminalID with a Last timestamp, and a trading
 * parameter record. The record has every TestResult field plus ProfitRange and ResponseType, and
 * comes with an Api wrapper.
 */
using System;

namespace DOTNET_projecty_api_2.Models.Tradings
{
    public class ValuePair
    {
        public int Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// The terminal id is kept as a string, so it is compared as text and not as a number.
        /// </summary>
        public string terminalID { get; set; }
        public string Value { get; set; }
        public DateTime Last { get; set; }
    }

    public class TradingParameter
    {
        public int ID { get; set; }
        public string Expert { get; set; }
        public string Symbol { get; set; }
        public string Period { get; set; }
        public double ReturnPerMonth { get; set; }
        public double DrawDown { get; set; }
        public int Trade { get; set; }
        public double TestDay { get; set; }
        public string TestSetFile { get; set; }
        public string RunSetfile { get; set; }
        public string Result { get; set; }
        public DateTime CreateAt { get; set; }
        /// <summary>
        /// ProfitRange and ResponseType are the only fields that TestResult does not have.
        /// </summary>
        public int ProfitRange { get; set; }
        public string ResponseType { get; set; }
    }

    public class TradingParameterApi
    {
        public TradingParameter[] items { get; set; }
        public int total_count { get; set; }
    }
}
