/*
 * Entity Framework Core context over PostgreSQL with seven table sets and four view sets. Each
 * instance reads the CryptoDb connection string from the static AppSettings.Configuration when it
 * is configured, so that field must be set before any context is used. Every DateTime property
 * maps to a timestamp column without time zone.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using cryptows.classes;

namespace CryptoDataModel
{
    public class CryptoContext : DbContext
    {
        public DbSet<User> Users {set;get;}
        public DbSet<accMaster> accMaster {set;get;}
        public DbSet<CryptoType> CryptoType {set;get;}
        public DbSet<CryptoHolding> CryptoHolding {set;get;}
        public DbSet<CryptoSales> CryptoSales {set;get;}
        public DbSet<CryptoValueMCap> CryptoValueMCap {set;get;}
        public DbSet<PublicTempData> PublicTempData {set;get;}

        /// <summary>
        /// These types are marked keyless, so they can be queried but no row is tracked or saved
        /// through them.
        /// </summary>
        public DbSet<vwCryptoValue> vwCryptoValue {set;get;}
        public DbSet<vwCryptoHistory> vwCryptoHistory {set;get;}
        public DbSet<vwCryptoValueMCap> vwCryptoValueMCap {set;get;}
        public DbSet<vwPublic> vwPublic {set;get;}

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            optionsBuilder.UseNpgsql(AppSettings.Configuration.GetConnectionString("CryptoDb"));
        }

        // the code writes DateTime.Now and parsed dates, which timestamptz refuses
        protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
        {
            configurationBuilder.Properties<DateTime>().HaveColumnType("timestamp without time zone");
        }
    }
}
