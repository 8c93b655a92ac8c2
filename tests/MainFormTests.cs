/*
 * Drives the window's create and update handlers end to end against live databases. Each test
 * picks a database type, invokes handlers by name through Click and compares the message-box texts
 * it returns. Tests then inspect or alter the VERSION table through their own NHibernate session,
 * built from the window's connection string. The tests share those databases, so parallel runs are
 * disabled for the assembly. Tests that need a known structure first create or recreate it.
 */
using System.Linq;
using Draveno.Cyrovel.Websbor.OfflineApplication.Business.Data;
using NHibernate;
using NHibernate.Criterion;
using OfflineApplication.Business.Data;
using Xunit;
using Version = Draveno.Cyrovel.Websbor.OfflineApplication.Business.Business.Version;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DbCreatorApp.Tests
{
    /// <summary>
    /// The window's jobs against the hosts that setup.sh starts: the Firebird server (type 0)
    /// and the SQL Server stand-in (type 1), with the sample connection strings.
    /// </summary>
    public class MainFormTests
    {
        private const string Created = "Создание структуры БД: Структура БД успешно создана.";

        [Fact]
        public void PickingATypeFillsItsSampleConnectionString()
        {
            using (var window = new Window())
            {
                window.PickType(0);
                Assert.Contains("Database=OfflineDb;", window.ConnectionString);
                window.PickType(1);
                Assert.Contains("Initial Catalog=OfflineDb;", window.ConnectionString);
            }
        }

        [Theory]
        [InlineData(0, 39)]
        [InlineData(1, 8)]
        public void CreateUpdateFromAnOlderVersionAndCreateAgain(int type, int latestDbVersion)
        {
            using (var window = new Window())
            {
                window.PickType(type);
                // Create first shows a warning box, which Caption reduces to its caption, and then
                // the success box.
                Assert.Equal(new[] { "Внимание", Created }, window.Click("_createButton_Click").Select(Caption).ToArray());
                Assert.Equal(new[] { "Обновление БД: БД уже обновлена до последней версии." }, window.Click("_updateButton_Click"));

                // With DbVersion put back to 1, the next update runs the Update scripts numbered 2
                // and up. For Firebird, that leaves the single IsLatest row at 39.
                Sql(window, "update VERSION set DbVersion = 1");
                string box = Assert.Single(window.Click("_updateButton_Click"));
                Assert.StartsWith("Обновление БД: БД обновлена до версии №" + latestDbVersion + " ", box);
                Assert.Equal(latestDbVersion, Assert.Single(LatestVersions(window)).DbVersion);
                // Creating again over an existing structure must still end in the success box.
                Assert.Equal(Created, window.Click("_createButton_Click").Last());
            }
        }

        [Theory]
        [InlineData("", 0, "Пустая строка подключения: Не заполнена строка соединения с БД")]
        [InlineData("User=SYSDBA;", -1, ": Не выбран тип БД")]
        public void CreateChecksItsInput(string connectionString, int type, string expected)
        {
            using (var window = new Window())
            {
                window.PickType(type);
                window.ConnectionString = connectionString;
                Assert.Equal(expected, window.Click("_createButton_Click").Last());
            }
        }

        [Fact]
        public void CreateOnAMissingFirebirdFileAsksToCheckTheFile()
        {
            using (var window = new Window())
            {
                window.PickType(0);
                window.ConnectionString = window.ConnectionString.Replace("Database=OfflineDb", "Database=/var/lib/firebird/3.0/data/missing.fdb");
                Assert.Equal("Создание структуры БД: Ошибка при создании структуры БД, проверьте существования файла БД.",
                             window.Click("_createButton_Click").Last());
            }
        }

        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        public void UpdateOnAnEmptyDatabaseAsksToCreateTheStructure(int type)
        {
            using (var window = new Window())
            {
                window.PickType(type);
                Database.SetDbInitializer(Initializer(window));
                // RecreateDatabase drops the mapped tables, VERSION among them, so the update
                // finds no record of a structure version.
                Database.Instance.RecreateDatabase();
                Assert.StartsWith("Обновление БД: Обновление не выполнено - в БД не определена структура данных",
                                  Assert.Single(window.Click("_updateButton_Click")));
            }
        }

        [Fact]
        public void UpdateWithSeveralLatestVersionsStops()
        {
            using (var window = new Window())
            {
                window.PickType(0);
                Assert.Equal(Created, window.Click("_createButton_Click").Last());
                using (ISession session = Session(window))
                using (ITransaction transaction = session.BeginTransaction())
                {
                    // This is a second row flagged IsLatest beside the one that create saved, so
                    // the update must stop rather than pick one.
                    session.Save(new Version { DbVersion = 39, IsLatest = true });
                    transaction.Commit();
                }
                Assert.Equal(new[] { "Обновление БД: В БД найдено более одной записи об актуальной версии БД." }, window.Click("_updateButton_Click"));
            }
        }

        private static string Caption(string box)
        {
            // A box whose text starts with the warning caption is compared by its caption alone.
            return box.StartsWith("Внимание: ") ? "Внимание" : box;
        }

        private static DataBaseInitializer Initializer(Window window)
        {
            // The type is told from the connection string: the first test shows that only the SQL
            // Server sample carries Initial Catalog.
            return window.ConnectionString.Contains("Initial Catalog")
                       ? (DataBaseInitializer)new MsSqlInitializer(window.ConnectionString, false)
                       : new FbNetworkInitializer(window.ConnectionString, false);
        }

        private static ISession Session(Window window)
        {
            // Each call builds a new session factory; callers dispose only the session.
            return Initializer(window).Configure().BuildSessionFactory().OpenSession();
        }

        private static void Sql(Window window, string sql)
        {
            using (ISession session = Session(window))
            {
                session.CreateSQLQuery(sql).ExecuteUpdate();
            }
        }

        private static Version[] LatestVersions(Window window)
        {
            using (ISession session = Session(window))
            {
                return session.CreateCriteria<Version>().Add(Restrictions.Eq("IsLatest", true)).List<Version>().ToArray();
            }
        }
    }
}
