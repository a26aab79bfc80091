// Stand-in for Hangfire.SqlServer: SQL Server isn't here, and that package doesn't restore for net48.
// The names that the schedule center uses hand the storage on to Hangfire.PostgreSql.
using System;
using System.Configuration;
using Hangfire.PostgreSql;

namespace Hangfire.SqlServer
{
    public class SqlServerStorageOptions
    {
        public TimeSpan QueuePollInterval { get; set; }
    }

    public static class SqlServerStorageExtensions
    {
        //nameOrConnectionString: the name of a connection string in the config file, or a connection string to PostgreSQL
        public static IGlobalConfiguration<PostgreSqlStorage> UseSqlServerStorage(this IGlobalConfiguration configuration
            , string nameOrConnectionString, SqlServerStorageOptions options)
        {
            string strConnection = ConfigurationManager.ConnectionStrings[nameOrConnectionString]?.ConnectionString ?? nameOrConnectionString;
            return configuration.UsePostgreSqlStorage(objBootstrap => objBootstrap.UseNpgsqlConnection(strConnection)
                , new PostgreSqlStorageOptions
                {
                    QueuePollInterval = options.QueuePollInterval,
                    //Mono's WCF leaves an ambient transaction on its threads, which jobs must not join
                    EnableTransactionScopeEnlistment = false,
                });
        }
    }
}
