using System.Collections.Generic;
using System.IO;
using System.Linq;
using NHibernate;
using NHibernate.Cfg;
using Version = Draveno.Cyrovel.Websbor.OfflineApplication.Business.Business.Version;

namespace Draveno.Cyrovel.Websbor.OfflineApplication.Business.Data
{
    /// <summary>
    /// Builds the NHibernate configuration of one database provider and holds what the providers
    /// share: the embedded scripts and the record of the structure version.
    /// </summary>
    public abstract class DataBaseInitializer
    {
        private const string ScriptsPrefix = "OfflineApplication.DbCreatorApp.Scripts.";

        private readonly string _connectionString;
        private readonly bool _showSql;

        /// <param name="showSql">Writes the SQL that NHibernate sends to the console.</param>
        protected DataBaseInitializer(string connectionString, bool showSql)
        {
            _connectionString = connectionString;
            _showSql = showSql;
        }

        /// <summary>
        /// Sets the provider's dialect and driver, and whatever else it needs.
        /// </summary>
        protected abstract void ConfigureProvider(Configuration configuration);

        public Configuration Configure()
        {
            var configuration = new Configuration();
            configuration.DataBaseIntegration(db =>
            {
                db.ConnectionString = _connectionString;
                db.LogSqlInConsole = _showSql;
            });
            ConfigureProvider(configuration);
            configuration.AddAssembly(typeof(Version).Assembly);
            return configuration;
        }

        /// <summary>
        /// Stores this program's version and the given structure version as the one and only
        /// row flagged IsLatest.
        /// </summary>
        public static void SaveVersionToDatabase(Configuration configuration, int dbVersion)
        {
            System.Version version = typeof(DataBaseInitializer).Assembly.GetName().Version;

            using (ISessionFactory sessionFactory = configuration.BuildSessionFactory())
            using (ISession session = sessionFactory.OpenSession())
            using (ITransaction transaction = session.BeginTransaction())
            {
                session.CreateQuery("update Version set IsLatest = :notLatest where IsLatest = :latest")
                       .SetParameter("notLatest", false)
                       .SetParameter("latest", true)
                       .ExecuteUpdate();
                session.Save(new Version
                {
                    Major = version.Major,
                    Minor = version.Minor,
                    Update = version.Build,
                    DbVersion = dbVersion,
                    IsLatest = true
                });
                transaction.Commit();
            }
        }

        /// <summary>
        /// The texts of the embedded scripts Scripts/{provider}/{set}/, each file named from its
        /// number, whose number is above <paramref name="aboveNumber"/>, in the order of their
        /// numbers.
        /// </summary>
        protected static IEnumerable<string> ReadScripts(string provider, string set, int aboveNumber)
        {
            var assembly = typeof(DataBaseInitializer).Assembly;
            string prefix = ScriptsPrefix + provider + "." + set + ".";

            return assembly.GetManifestResourceNames()
                           .Where(name => name.StartsWith(prefix))
                           .Select(name => new { name, number = int.Parse(new string(name.Substring(prefix.Length).TakeWhile(char.IsDigit).ToArray())) })
                           .Where(script => script.number > aboveNumber)
                           .OrderBy(script => script.number)
                           .Select(script =>
                           {
                               using (var reader = new StreamReader(assembly.GetManifestResourceStream(script.name)))
                               {
                                   return reader.ReadToEnd();
                               }
                           })
                           .ToList();
        }
    }
}
