using System.Data.Common;
using Draveno.Cyrovel.Websbor.OfflineApplication.Business.Data;
using FirebirdSql.Data.FirebirdClient;
using NHibernate.Cfg;
using NHibernate.Connection;
using NHibernate.Tool.hbm2ddl;

namespace OfflineApplication.Business.Data
{
    /// <summary>
    /// The offline application's database, reached through the registered initializer.
    /// </summary>
    public class Database
    {
        private static readonly Database _instance = new Database();
        private static DataBaseInitializer _dbInitializer;

        public static Database Instance
        {
            get { return _instance; }
        }

        public static void SetDbInitializer(DataBaseInitializer dbInitializer)
        {
            _dbInitializer = dbInitializer;
        }

        /// <summary>
        /// Drops the tables and sequences that the mapping describes, so that the create scripts
        /// can build them again. The connection is opened here rather than by SchemaExport, so a
        /// provider's own error (such as a missing Firebird file) reaches the caller unwrapped.
        /// Firebird's pooled connections are closed first: an idle one may still hold a statement
        /// on a table, and Firebird refuses to drop a table in use.
        /// </summary>
        public void RecreateDatabase()
        {
            FbConnection.ClearAllPools();
            Configuration configuration = _dbInitializer.Configure();
            using (IConnectionProvider provider = ConnectionProviderFactory.NewConnectionProvider(configuration.Properties))
            using (DbConnection connection = provider.GetConnection())
            {
                new SchemaExport(configuration).Execute(false, true, true, connection, null);
            }
        }
    }
}
