/*
 * Data shapes for tester runs: a program record keyed by ProgramId, optimizer and tester control
 * rows with the same fields, and test result rows. Each has an Api wrapper that holds an item
 * array and a total_count.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace DOTNET_projecty_api_2.Models.TesterResults
{
    public class TesterProgram
    {
        /// <summary>
        /// [Key] is needed because ProgramId matches neither Id nor TesterProgramId, the names
        /// Entity Framework would pick up as the key by convention.
        /// </summary>
        [Key]
        public int ProgramId { get; set; }
        public string Expert { get; set; }
        public string Symbol { get; set; }
        public string Currencies { get; set; }
        public string Deposits { get; set; }
        public string Leverages { get; set; }
        public string Periods { get; set; }
        public string TotalDays { get; set; }
        public DateTime CreateAt { get; set; }
    }

    /// <summary>
    /// OptimizerControl and TesterControl declare the same fields with the same names and types, so
    /// values can be copied one by one between them.
    /// </summary>
    public class OptimizerControl
    {
        public int Id { get; set; }
        public string Expert { get; set; }
        public string Symbol { get; set; }
        public string Period { get; set; }
        public string TotalDay { get; set; }
        public string Currency { get; set; }
        public string Deposit { get; set; }
        public string Leverage { get; set; }
        public string TestSetFile { get; set; }
        /// <summary>
        /// LastTest is a non-nullable DateTime, so an unset value is DateTime.MinValue rather than
        /// null.
        /// </summary>
        public DateTime LastTest { get; set; }
    }

    public class TesterControl
    {
        public int Id { get; set; }
        public string Expert { get; set; }
        public string Symbol { get; set; }
        public string Period { get; set; }
        public string TotalDay { get; set; }
        public string Currency { get; set; }
        public string Deposit { get; set; }
        public string Leverage { get; set; }
        public string TestSetFile { get; set; }
        public DateTime LastTest { get; set; }
    }

    public class TestResult
    {
        public int ID { get; set; }
        public string Expert { get; set; }
        public string Symbol { get; set; }
        public string Period { get; set; }
        public double ReturnPerMonth { get; set; }
        public double DrawDown { get; set; }
        public int Trade { get; set; }
        /// <summary>
        /// TestDay is a double, so it can hold part days, while Trade holds a whole-number count.
        /// </summary>
        public double TestDay { get; set; }
        public string TestSetFile { get; set; }
        /// <summary>
        /// Watch the casing: RunSetfile has a lower-case f, while TestSetFile has an upper-case F.
        /// </summary>
        public string RunSetfile { get; set; }
        public string Result { get; set; }
        public DateTime CreateAt { get; set; }
    }

    public class TesterProgramApi
    {
        public TesterProgram[] items { get; set; }
        public int total_count { get; set; }
    }

    public class OptimizerControlApi
    {
        public OptimizerControl[] items { get; set; }
        public int total_count { get; set; }
    }

    public class TesterControlApi
    {
        public TesterControl[] items { get; set; }
        public int total_count { get; set; }
    }

    public class TestResultApi
    {
        public TestResult[] items { get; set; }
        public int total_count { get; set; }
    }
}
