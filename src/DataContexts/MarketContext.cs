/*
 * Gives Entity Framework Core access to product and solution entities, with all provider settings
 * supplied by the constructor's options.
 */
using Microsoft.EntityFrameworkCore;
using DOTNET_projecty_api_2.Models.Markets;

namespace DOTNET_projecty_api_2.DataContexts
{
    public class MarketContext : DbContext
    {
        public MarketContext(DbContextOptions<MarketContext> options) : base(options)
        {
        }

        public DbSet<Product> Products { get; set; }

        public DbSet<Solution> Solutions { get; set; }
    }
}
