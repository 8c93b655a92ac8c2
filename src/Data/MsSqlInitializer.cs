using System.Data.SqlClient;
using System.Linq;
using System.Text.RegularExpressions;
using NHibernate.Cfg;
using NHibernate.Dialect;
using NHibernate.Driver;

namespace Draveno.Cyrovel.Websbor.OfflineApplication.Business.Data
{
    /// <summary>
    /// A Microsoft SQL Server database. The tables live in the dbo schema, and the scripts run
    /// over SqlClient's own connection, split into batches at their GO lines.
    /// </summary>
    public class MsSqlInitializer : DataBaseInitializer
    {
        private const int LatestDbVersion = 8;

        public MsSqlInitializer(string connectionString, bool showSql)
            : base(connectionString, showSql)
        {
        }

        protected override void ConfigureProvider(Configuration configuration)
        {
            configuration.DataBaseIntegration(db =>
            {
                db.Dialect<MsSql2008Dialect>();
                db.Driver<SqlClientDriver>();
            });
            configuration.SetProperty(Environment.DefaultSchema, "dbo");
        }

        /// <summary>
        /// Builds the structure and records it as the latest structure version.
        /// </summary>
        public static void ExecuteAllCreateDbScripts(Configuration configuration, string connectionString)
        {
            ExecuteScripts("Create", 0, connectionString);
            SaveVersionToDatabase(configuration, LatestDbVersion);
        }

        public static void ExecuteAlwaysRunDbScripts(string connectionString)
        {
            ExecuteScripts("AlwaysRun", 0, connectionString);
        }

        /// <summary>
        /// Runs the update scripts numbered above <paramref name="dbVersion"/>, in order.
        /// </summary>
        public static void UpdateDbFromVersion(int dbVersion, string connectionString)
        {
            ExecuteScripts("Update", dbVersion, connectionString);
        }

        private static void ExecuteScripts(string set, int aboveNumber, string connectionString)
        {
            using (var connection = new SqlConnection(connectionString))
            {
                connection.Open();
                foreach (string text in ReadScripts("MsSql", set, aboveNumber))
                {
                    foreach (string batch in Regex.Split(text, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase)
                                                  .Where(batch => batch.Trim().Length > 0))
                    {
                        using (var command = new SqlCommand(batch, connection))
                        {
                            command.ExecuteNonQuery();
                        }
                    }
                }
            }
        }
    }
}
