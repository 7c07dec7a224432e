/*
 * Id-and-name records for tester parameters such as symbol, period, deposit and currency, plus an
 * expert record that carries raw file bytes. Each record except Expert has an Api wrapper that
 * pairs an item array with a total_count.
 */
namespace DOTNET_projecty_api_2.Models.Parameters
{
    public class Symbol
    {
        public int SymbolId { get; set; }
        public string SymbolName { get; set; }
    }

    public class Period
    {
        public int PeriodId { get; set; }
        public string PeriodName { get; set; }
    }

    public class TotalDay
    {
        public int TotalDayId { get; set; }
        public string TotalDayName { get; set; }
    }

    public class Leverage
    {
        public int LeverageId { get; set; }
        public string LeverageName { get; set; }
    }

    public class Deposit
    {
        public int DepositId { get; set; }
        public string DepositName { get; set; }
    }

    public class Currency
    {
        public int CurrencyId { get; set; }
        public string CurrencyName { get; set; }
    }

    public class Expert
    {
        public int ExpertId { get; set; }
        public string ExpertName { get; set; }
        /// <summary>
        /// A byte array property with no initializer, so it is null until set.
        /// </summary>
        public byte[] SetFile { get; set; }
    }

    /// <summary>
    /// The lower-case member names carry over as-is to any serializer that keeps property names,
    /// giving the items and total_count fields.
    /// </summary>
    public class SymbolApi
    {
        public Symbol[] items { get; set; }
        /// <summary>
        /// Nothing ties total_count to items.Length, so it can hold a larger overall count than the
        /// array carries.
        /// </summary>
        public int total_count { get; set; }
    }

    public class PeriodApi
    {
        public Period[] items { get; set; }
        public int total_count { get; set; }
    }

    public class TotalDayApi
    {
        public TotalDay[] items { get; set; }
        public int total_count { get; set; }
    }

    public class LeverageApi
    {
        public Leverage[] items { get; set; }
        public int total_count { get; set; }
    }

    public class DepositApi
    {
        public Deposit[] items { get; set; }
        public int total_count { get; set; }
    }

    public class CurrencyApi
    {
        public Currency[] items { get; set; }
        public int total_count { get; set; }
    }
}
