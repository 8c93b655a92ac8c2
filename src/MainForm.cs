/*
 * Creates or upgrades a database schema for Firebird or MS SQL from a connection string typed by
 * the user. Choosing a type fills in a sample connection string. Each button checks the input,
 * disables the controls and starts a BackgroundWorker, passing the initializer type as its
 * argument. Creation rebuilds the database and runs the creation scripts. An update first probes
 * for tables, a version table and exactly one latest-version row, then either runs the always-run
 * scripts or upgrades from the stored version. Both workers share one completion handler, which
 * turns the controls back on.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.Windows.Forms;
using FirebirdSql.Data.FirebirdClient;
using NHibernate.Criterion;
using OfflineApplication.Business.Data;
using Draveno.Cyrovel.Websbor.OfflineApplication.Business.Business;
using Draveno.Cyrovel.Websbor.OfflineApplication.Business.Data;
using NHibernate;
using NHibernate.Cfg;
using Version = Draveno.Cyrovel.Websbor.OfflineApplication.Business.Business.Version;
using Environment = System.Environment;

namespace OfflineApplication.DbCreatorApp
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// InitializeComponent must run first because it creates both workers. The update worker
        /// reuses dbBuilder_RunWorkerCompleted, so either operation re-enables the controls when it
        /// finishes.
        /// </summary>
        public MainForm()
        {
            InitializeComponent();
            dbBuilder.DoWork += new DoWorkEventHandler(dbBuilder_DoWork);
            dbBuilder.RunWorkerCompleted += new RunWorkerCompletedEventHandler(dbBuilder_RunWorkerCompleted);

            dbUpdater.DoWork += new DoWorkEventHandler(dbUpdater_DoWork);
            dbUpdater.RunWorkerCompleted += new RunWorkerCompletedEventHandler(dbBuilder_RunWorkerCompleted);
        }

        /// <summary>
        /// Returns the text box contents exactly as typed, line breaks included. The sample
        /// templates put each key=value pair on its own line, ending with a semicolon.
        /// </summary>
        private string ConnectionString
        {
            get
            {
                return _connectionStringTextBox.Text;
            }
        }

        /// <summary>
        /// Both buttons pass through this check. It shows an error and returns false when the text
        /// is empty or when no type is selected. SelectedIndex is -1 while the combobox shows only
        /// its prompt text. The text is checked first, so when both are missing only the
        /// connection-string message appears.
        /// </summary>
        private bool CheckCanCreateOrUpdateDb()
        {
            if (String.IsNullOrEmpty(_connectionStringTextBox.Text))
            {
                MessageBox.Show("Не заполнена строка соединения с БД", "Пустая строка подключения", MessageBoxButtons.OK, MessageBoxIcon.Error);

                return false;
            }

            if (_dbTypeComboBox.SelectedIndex == -1)
            {
                MessageBox.Show("Не выбран тип БД", "", MessageBoxButtons.OK, MessageBoxIcon.Error);

                return false;
            }

            return true;
        }

        /// <summary>
        /// Switches all four inputs together so a second operation cannot start while a worker
        /// runs. It is called with false just before RunWorkerAsync and with true in the completion
        /// handler.
        /// </summary>
        private void EnableControls(bool enabled)
        {
            _connectionStringTextBox.Enabled = enabled;
            _createButton.Enabled = enabled;
            _updateButton.Enabled = enabled;
            _dbTypeComboBox.Enabled = enabled;
        }

        private void _createButton_Click(object sender, EventArgs e)
        {
            // The default button is No because recreation wipes an existing database. Validation
            // runs only after Yes, so answering No shows no other message.
            var result = MessageBox.Show("Вы уверены, что хотите создать БД заново? " +
                                          "Если указана существующая БД, то ВСЕ данные в ней будут потеряны. Продолжить?",
                                          "Внимание",
                                          MessageBoxButtons.YesNo,
                                          MessageBoxIcon.Question,
                                          MessageBoxDefaultButton.Button2,
                                          MessageBoxOptions.ServiceNotification);
            if (result == DialogResult.Yes)
            {
                if (!CheckCanCreateOrUpdateDb())
                {
                    return;
                }

                EnableControls(false);

                // Index 0 is the first combobox item (Firebird) and index 1 the second (MS SQL).
                // Keep these checks in step with the item order: an index with no branch starts no
                // worker, so the controls stay disabled.
                if (_dbTypeComboBox.SelectedIndex == 0)
                {
                    dbBuilder.RunWorkerAsync(typeof(FbNetworkInitializer));
                }

                if (_dbTypeComboBox.SelectedIndex == 1)
                {
                    dbBuilder.RunWorkerAsync(typeof(MsSqlInitializer));
                }
            }
        }

        /// <summary>
        /// Uses the same validation and type dispatch as creation, but asks for no confirmation,
        /// since an update keeps the existing data.
        /// </summary>
        private void _updateButton_Click(object sender, EventArgs e)
        {
            if (!CheckCanCreateOrUpdateDb())
            {
                return;
            }

            EnableControls(false);

            if (_dbTypeComboBox.SelectedIndex == 0)
            {
                dbUpdater.RunWorkerAsync(typeof(FbNetworkInitializer));
            }

            if (_dbTypeComboBox.SelectedIndex == 1)
            {
                dbUpdater.RunWorkerAsync(typeof(MsSqlInitializer));
            }
        }

        /// <summary>
        /// Runs for both workers after DoWork returns, whether it returned early or after a caught
        /// error, because DoWork reports every exception itself instead of rethrowing it.
        /// </summary>
        private void dbBuilder_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            EnableControls(true);
        }

        /// <summary>
        /// Any type other than FbNetworkInitializer is treated as MS SQL. The initializer is
        /// registered with Database, the database is recreated, and then the provider's creation
        /// scripts run against the configuration that Configure returns.
        /// </summary>
        private void dbBuilder_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                Type providerType = (Type)e.Argument;
                string connectionString = ConnectionString;

                DataBaseInitializer baseInitializer;
                if (providerType == typeof(FbNetworkInitializer))
                {
                    baseInitializer = new FbNetworkInitializer(connectionString, false);
                }
                else
                {
                    baseInitializer = new MsSqlInitializer(connectionString, false);
                }

                Database.SetDbInitializer(baseInitializer);
                Database.Instance.RecreateDatabase();
                Configuration configuration = baseInitializer.Configure();

                if (providerType == typeof(FbNetworkInitializer))
                {
                    // Firebird scripts are run through FbBaseInitializer, while the initializer
                    // instance was built from FbNetworkInitializer.
                    FbBaseInitializer.ExecuteAllCreateDbScripts(configuration, connectionString);
                }
                else
                {
                    MsSqlInitializer.ExecuteAllCreateDbScripts(configuration, connectionString);
                }

                MessageBox.Show("Структура БД успешно создана.",
                                "Создание структуры БД", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (FbException ex)
            {
                // A Firebird error whose message contains the file-open text gets a short hint to
                // check that the database file exists. Any other FbException shows the full
                // exception text.
                if (ex.Message.Contains("Error while trying to open file"))
                {
                    MessageBox.Show("Ошибка при создании структуры БД, проверьте существования файла БД.",
                                    "Создание структуры БД",
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Error);
                }
                else
                {
                    MessageBox.Show("Ошибка при создании структуры БД: " + ex,
                                 "Создание структуры БД",
                                 MessageBoxButtons.OK,
                                 MessageBoxIcon.Error);
                }
            }
            catch (Exception ex)
            {
                // Every other exception, including MS SQL errors, is shown with its full text.
                MessageBox.Show("Ошибка при создании структуры БД: " + ex,
                                 "Создание структуры БД",
                                 MessageBoxButtons.OK,
                                 MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Chooses the provider's initializer, target schema version and two probe queries. It then
        /// opens a session and checks in order: tables exist, a version row exists, and exactly one
        /// row is flagged latest. A failed check shows a message and stops without changes. After
        /// that it either reports the database as current or upgrades it.
        /// </summary>
        private void dbUpdater_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                Type providerType = (Type)e.Argument;
                string connectionString = ConnectionString;

                DataBaseInitializer baseInitializer;
                int lastDbVersion = 0;
                string versionQuery;
                string tablesQuery;
                if (providerType == typeof (FbNetworkInitializer))
                {
                    baseInitializer = new FbNetworkInitializer(connectionString, false);
                    // Target Firebird schema version. It is compared with the stored DbVersion and
                    // written back after a successful upgrade; MS SQL uses its own value of 8.
                    lastDbVersion = 39;
                    // A row comes back only when a VERSION table exists.
                    versionQuery = "SELECT 1 FROM rdb$relations WHERE rdb$relation_name = 'VERSION'";
                    // Counts user tables only: rdb$system_flag = 0 excludes system relations, and
                    // a null rdb$view_blr excludes views.
                    tablesQuery = "SELECT 1 FROM rdb$relations WHERE rdb$system_flag = 0 AND rdb$view_blr IS NULL";
                }
                else
                {
                    baseInitializer = new MsSqlInitializer(connectionString, false);
                    lastDbVersion = 8;
                    // Names the dbo schema explicitly, as the comment further down explains. An
                    // empty table returns zero rows and is treated as having no version.
                    versionQuery = "SELECT * FROM [dbo].[VERSION]";
                    tablesQuery = "SELECT 1 FROM sys.tables";
                }

                Configuration configuration = baseInitializer.Configure();
                // The Major, Minor and Build of this tool's assembly are compared with the stored
                // latest-version row.
                System.Version version = Assembly.GetExecutingAssembly().GetName().Version;

                // Both the factory and the session are disposed when the block ends, including on
                // the early returns below.
                using (ISessionFactory sessionFactory = configuration.BuildSessionFactory())
                using (ISession session = sessionFactory.OpenSession())
                {
                    // Если в БД нет таблиц выходим с сообщением о том, что структуру БД нужно сначала создать
                    if (session.CreateSQLQuery(tablesQuery).List().Count == 0)
                    {
                        MessageBox.Show("Обновление не выполнено - в БД не определена структура данных, необходимо создать структуру БД.", "Обновление БД", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }

                    // Если таблицы версии нет, то выходим с сообщением о том, что структуру БД нужно сначала создать
                    // т.к. работаем в обход ORM, нужно учесть, что для МС-СКЛ Independence Server необходимо создавать табоицы не в дефолтной, а dbo схеме БД
                    if (session.CreateSQLQuery(versionQuery).List().Count == 0)
                    {
                        MessageBox.Show("Обновление не выполнено - в БД не задана версия, необходимо создать структуру БД.", "Обновление БД", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }

                    // Exactly one IsLatest row is required. Zero rows and several rows get
                    // different messages, and both stop the update.
                    var versions = session.CreateCriteria<Version>().Add(Restrictions.Eq("IsLatest", true)).List<Version>();
                    if (versions == null || versions.Count != 1)
                    {
                        MessageBox.Show((versions == null || versions.Count == 0)
                                            ? "В БД не найдено записи об актуальной версии БД."
                                            : "В БД найдено более одной записи об актуальной версии БД.",
                                        "Обновление БД", MessageBoxButtons.OK,
                                        MessageBoxIcon.Information);
                        return;
                    }

                    // The database counts as current only when DbVersion equals the target and
                    // Major, Minor and Build match the row's Major, Minor and Update. For example,
                    // assembly 2.3.5 with a Firebird row 2.3.5 and DbVersion 39 is current. A
                    // change in the application version alone still takes the upgrade path.
                    if (versions[0].DbVersion == lastDbVersion &&
                        version.Major == versions[0].Major &&
                        version.Minor == versions[0].Minor &&
                        version.Build == versions[0].Update)
                    {
                        // Even a current database gets the always-run scripts before the message
                        // is shown.
                        if (providerType == typeof(FbNetworkInitializer))
                        {
                            FbBaseInitializer.ExecuteAlwaysRunDbScripts(connectionString);
                        }
                        else
                        {
                            MsSqlInitializer.ExecuteAlwaysRunDbScripts(connectionString);
                        }

                        MessageBox.Show("БД уже обновлена до последней версии.", "Обновление БД", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }

                    // The upgrade starts from the stored DbVersion, and only then is lastDbVersion
                    // saved. If a script throws, the save is skipped and the stored version stays
                    // unchanged.
                    if (providerType == typeof(FbNetworkInitializer))
                    {
                        FbBaseInitializer.UpdateDbFromVersion(versions[0].DbVersion, connectionString);
                        DataBaseInitializer.SaveVersionToDatabase(configuration, lastDbVersion);
                    }
                    else
                    {
                        MsSqlInitializer.UpdateDbFromVersion(versions[0].DbVersion, connectionString);
                        DataBaseInitializer.SaveVersionToDatabase(configuration, lastDbVersion);
                    }

                    // Disconnects and closes the session explicitly before the using blocks
                    // dispose it.
                    if (session.IsConnected)
                    {
                        session.Disconnect();
                    }
                    if (session.IsOpen)
                    {
                        session.Close();
                    }
                }

                // Reports the target schema number together with the full assembly version.
                MessageBox.Show(String.Format("БД обновлена до версии №{0} в соответствии версии приложения {1}", lastDbVersion, version), "Обновление БД", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (FbException ex)
            {
                // Uses the same file-open check as creation, with update wording.
                if (ex.Message.Contains("Error while trying to open file"))
                {
                    MessageBox.Show("Ошибка при обновлении структуры БД, проверьте существования файла БД.",
                                    "Обновление БД",
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Error);
                }
                else
                {
                    MessageBox.Show("Ошибка при обновлении структуры БД: " + ex,
                                 "Обновление БД",
                                 MessageBoxButtons.OK,
                                 MessageBoxIcon.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка при обновлении структуры БД: " + ex,
                                 "Обновление БД",
                                 MessageBoxButtons.OK,
                                 MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Replaces whatever the user typed with a sample connection string for the selected type.
        /// Index -1 leaves the text unchanged.
        /// </summary>
        private void _dbTypeComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (_dbTypeComboBox.SelectedIndex == 0)
            {
                // Firebird sample with one key=value pair per line, kept as a starting point for
                // the user to edit.
                _connectionStringTextBox.Text = @"User=SYSDBA;" + Environment.NewLine +
                                                  @"Password=masterkey;" + Environment.NewLine +
                                                  @"Database=OfflineDb;" + Environment.NewLine +
                                                  @"DataSource=localhost;" + Environment.NewLine +
                                                  @"Port=3050;" + Environment.NewLine +
                                                  @"Dialect=3;Charset=WIN1251;Packet Size=8192;ServerType=0;" + Environment.NewLine +
                                                  @"Pooling=true;MinPoolSize=0;MaxPoolSize=50;";
            }

            if (_dbTypeComboBox.SelectedIndex == 1)
            {
                // MS SQL sample in the same one-pair-per-line layout.
                _connectionStringTextBox.Text = @"Data Source=(local);" + Environment.NewLine +
                                                @"Initial Catalog=OfflineDb;" + Environment.NewLine +
                                                @"Persist Security Info=True;" + Environment.NewLine +
                                                @"Max Pool Size=500;" + Environment.NewLine +
                                                @"USER ID=sa;" + Environment.NewLine +
                                                @"PWD=;";
            }
        }
    }
}
