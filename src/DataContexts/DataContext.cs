/*
 * Exposes thirteen entity sets for the parameter, tester-result and trading models through one
 * Entity Framework Core context. Each DbSet property is a queryable, change-tracked table for its
 * entity type, and edits made through it are written back when the caller saves the context.
 */
using Microsoft.EntityFrameworkCore;
using DOTNET_projecty_api_2.Models.Parameters;
using DOTNET_projecty_api_2.Models.TesterResults;

namespace DOTNET_projecty_api_2.DataContexts
{
    public class DataContext : DbContext
    {
        /// <summary>
        /// Provider and connection settings arrive in the options and go to the base class
        /// unchanged, so this class configures nothing itself.
        /// </summary>
        public DataContext(DbContextOptions<DataContext> options) : base(options)
        {
        }

        public DbSet<Symbol> Symbols { get; set; }

        public DbSet<Period> Periods { get; set; }

        public DbSet<TotalDay> TotalDays { get; set; }

        public DbSet<Leverage> Leverages { get; set; }

        public DbSet<Deposit> Deposits { get; set; }

        public DbSet<Currency> Currencies { get; set; }

        public DbSet<Expert> Experts { get; set; }

        public DbSet<TesterProgram> TesterPrograms { get; set; }

        public DbSet<OptimizerControl> OptimizerControls { get; set; }

        public DbSet<TesterControl> TesterControls { get; set; }

        public DbSet<TestResult> TestResults { get; set; }

        public DbSet<Models.Tradings.ValuePair> ValuePairs { get; set; }

        public DbSet<Models.Tradings.TradingParameter> TradingParameters { get; set; }
    }
}
