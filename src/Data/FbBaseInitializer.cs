/*
 * Configures NHibernate for Firebird and runs the embedded Firebird scripts over one FbConnection
 * per call. The Create scripts build the structure, and then the latest structure version is saved
 * through NHibernate. The AlwaysRun scripts run in full, and the Update scripts run only from
 * above the stored version. Each script text is parsed by FbScript and executed as its own batch,
 * in number order, on the connection that all scripts of the set share.
 */
using FirebirdSql.Data.FirebirdClient;
using FirebirdSql.Data.Isql;
using NHibernate.Cfg;
using NHibernate.Dialect;
using NHibernate.Driver;

namespace Draveno.Cyrovel.Websbor.OfflineApplication.Business.Data
{
    /// <summary>
    /// A Firebird database. The scripts run over FirebirdClient's own connection.
    /// </summary>
    public abstract class FbBaseInitializer : DataBaseInitializer
    {
        /// <summary>
        /// Saved as DbVersion after the Create scripts, so a later UpdateDbFromVersion from that
        /// value runs only Update scripts numbered above it.
        /// </summary>
        private const int LatestDbVersion = 39;

        protected FbBaseInitializer(string connectionString, bool showSql)
            : base(connectionString, showSql)
        {
        }

        protected override void ConfigureProvider(Configuration configuration)
        {
            configuration.DataBaseIntegration(db =>
            {
                db.Dialect<FirebirdDialect>();
                db.Driver<FirebirdClientDriver>();
            });
        }

        /// <summary>
        /// Builds the structure and records it as the latest structure version.
        /// </summary>
        public static void ExecuteAllCreateDbScripts(Configuration configuration, string connectionString)
        {
            // Scripts numbered 0 are not run, since ReadScripts keeps only numbers above
            // aboveNumber.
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
            using (var connection = new FbConnection(connectionString))
            {
                foreach (string text in ReadScripts("Firebird", set, aboveNumber))
                {
                    var script = new FbScript(text);
                    // Parse splits the text into separate statements before they are appended to
                    // the batch.
                    script.Parse();
                    var batch = new FbBatchExecution(connection);
                    batch.AppendSqlStatements(script);
                    batch.Execute();
                }
            }
        }
    }
}
