/*
 * Drives the database page of an installer wizard. The user either installs a bundled SQL Server
 * or connects to an existing server, and each entry is mirrored into a bootstrapper variable. The
 * constructor fetches every variable it uses, resolves tooltip translations, reads the registered
 * SQL Server instance names from the registry, and then decides which SQL Server packages to
 * request. Changing InstallSQLServer repeats that decision through CheckServerName and
 * ConfigurePackages. The Next command is enabled only while IsAllInfoProvided holds. When a
 * test-connection variable is set, moving on also needs a successful result from the modal dialog
 * that TestConnection shows.
 */
using System;
using IxtaTia.Commands;
using IxtaTia.Models;
using IxtaTia.Navigation;
using IxtaTia.Windows;
using System.Windows;
using System.Windows.Input;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Linq;

namespace IxtaTia.ViewModels
{
    internal class DatabaseViewModel : NavigationModelBase
    {
        public DatabaseViewModel(NavigationEngine navigationEngine, BootstrapperModel bootstrapperModel) 
            : base(navigationEngine, bootstrapperModel)
        {
            this.TitleText = string.Format(Properties.Resources.DlgDatabaseTitle, this._bootstrapperModel.BundleName);

            // Each variable object is fetched once and kept in a field, and the property setters
            // below write into these same objects.
            this._varInstallSqlServer = this._bootstrapperModel.VariablesStore.Get(VAR_INSTALL_SQLSERVER);
            this._varConnectToDb = this._bootstrapperModel.VariablesStore.Get(VAR_CONNECT_TO_DB);

            this._varServerName = this._bootstrapperModel.VariablesStore.Get(VAR_SERVER_NAME);
            this._varInitialCatalog = this._bootstrapperModel.VariablesStore.Get(VAR_INITIAL_CATALOG);
            this._varUserName = this._bootstrapperModel.VariablesStore.Get(VAR_USERNAME);
            this._varPassword = this._bootstrapperModel.VariablesStore.Get(VAR_PASSWORD);

            this._varUseIntegratedSecurity = this._bootstrapperModel.VariablesStore.Get(VAR_USE_INTEGRATED_SECURITY);
            this._varUseTCP = this._bootstrapperModel.VariablesStore.Get(VAR_USE_TCP);

            // The value of UI_DATABASE_CHECK_SERVER_NAME is compared by CheckServerName with the
            // registry instance list, and a match turns off the bundled SQL Server installation.
            this._varCheckServerName = this._bootstrapperModel.VariablesStore.Get(VAR_CHECK_SERVER_NAME);

            // An empty UI_DATABASE_TEST_CONNECTION value lets GetNextView advance without a test;
            // the value is also handed to TestConnectionViewModel.
            this._varTestConnection = this._bootstrapperModel.VariablesStore.Get(VAR_TEST_CONNECTION);

            this._varToolTipInstallSQLServer = this._bootstrapperModel.VariablesStore.Get(VAR_TOOLTIP_INSTALL_SQLSERVER);
            this._varToolTipConnectToDb = this._bootstrapperModel.VariablesStore.Get(VAR_TOOLTIP_CONNECT_TO_DB);
            this._varToolTipCreateDb = this._bootstrapperModel.VariablesStore.Get(VAR_TOOLTIP_CREATE_DB);
            this._varToolTipServerName = this._bootstrapperModel.VariablesStore.Get(VAR_TOOLTIP_SERVER_NAME);
            this._varToolTipInitialCatalog = this._bootstrapperModel.VariablesStore.Get(VAR_TOOLTIP_INITIAL_CATALOG);
            this._varToolTipUseTCP = this._bootstrapperModel.VariablesStore.Get(VAR_TOOLTIP_USE_TCP);

            // A null or empty tooltip source becomes null, and any other value is replaced by its
            // translated text; the result stays on the variable object and VariablesStore.Set is
            // not called for it.
            this._varToolTipInstallSQLServer.Value = String.IsNullOrEmpty(this._varToolTipInstallSQLServer.Value) ? null : BundleTranslationResolver.ResolveTranslation(this._varToolTipInstallSQLServer.Value);
            this._varToolTipConnectToDb.Value = String.IsNullOrEmpty(this._varToolTipConnectToDb.Value) ? null : BundleTranslationResolver.ResolveTranslation(this._varToolTipConnectToDb.Value);
            this._varToolTipCreateDb.Value = String.IsNullOrEmpty(this._varToolTipCreateDb.Value) ? null : BundleTranslationResolver.ResolveTranslation(this._varToolTipCreateDb.Value);
            this._varToolTipServerName.Value = String.IsNullOrEmpty(this._varToolTipServerName.Value) ? null : BundleTranslationResolver.ResolveTranslation(this._varToolTipServerName.Value);
            this._varToolTipInitialCatalog.Value = String.IsNullOrEmpty(this._varToolTipInitialCatalog.Value) ? null : BundleTranslationResolver.ResolveTranslation(this._varToolTipInitialCatalog.Value);
            this._varToolTipUseTCP.Value = String.IsNullOrEmpty(this._varToolTipUseTCP.Value) ? null : BundleTranslationResolver.ResolveTranslation(this._varToolTipUseTCP.Value);

            // Order matters: the instance list must be filled before UpdateInstallSQLServerInfo,
            // because CheckServerName matches against it; InstallSQLServer still has its default
            // true here, so with no match the SQL Server packages for the current OS bitness are
            // requested Present.
            this.GetSQLServerInstanceNames();
            this.UpdateInstallSQLServerInfo();
        }

        #region 1P databases specific vars
        /// <summary>
        /// The three package constants are used directly as package keys in UpdatePackageState, not
        /// as variable names.
        /// </summary>
        private const string VAR_DOWNLOAD_SQLSERVER_X64_PACKAGE_ID = "SQLSERVER_DOWNLOAD_X64_PACKAGE_ID";
        private const string VAR_DOWNLOAD_SQLSERVER_X86_PACKAGE_ID = "SQLSERVER_DOWNLOAD_X86_PACKAGE_ID";
        private const string VAR_INSTALL_SQLSERVER_PACKAGE_ID = "SQLSERVER_INSTALL_PACKAGE_ID";
        private const string VAR_INSTALL_SQLSERVER = "UI_DATABASE_INSTALL_SQLSERVER";
        const string VAR_SERVER_NAME = "UI_DATABASE_SERVER_NAME";
        const string VAR_INITIAL_CATALOG = "UI_DATABASE_INITIAL_CATALOG";
        const string VAR_USERNAME = "UI_DATABASE_USER_NAME";
        const string VAR_PASSWORD = "UI_DATABASE_PASSWORD";
        const string VAR_USE_INTEGRATED_SECURITY = "UI_DATABASE_USE_INTEGRATED_SECURITY";
        const string VAR_USE_TCP = "UI_DATABASE_USE_TCP";
        const string VAR_CHECK_SERVER_NAME = "UI_DATABASE_CHECK_SERVER_NAME";
        const string VAR_TEST_CONNECTION = "UI_DATABASE_TEST_CONNECTION";
        const string VAR_CONNECT_TO_DB = "UI_DATABASE_CONNECT_TO_DB";

        const string VAR_TOOLTIP_INSTALL_SQLSERVER = "UI_DATABASE_TOOLTIP_INSTALL_SQLSERVER";
        const string VAR_TOOLTIP_CONNECT_TO_DB = "UI_DATABASE_TOOLTIP_CONNECT_TO_DB";
        const string VAR_TOOLTIP_CREATE_DB = "UI_DATABASE_TOOLTIP_CREATE_DB";
        const string VAR_TOOLTIP_SERVER_NAME = "UI_DATABASE_TOOLTIP_SERVER_NAME";
        const string VAR_TOOLTIP_INITIAL_CATALOG = "UI_DATABASE_TOOLTIP_INITIAL_CATALOG";
        const string VAR_TOOLTIP_USE_TCP = "UI_DATABASE_TOOLTIP_USE_TCP";


        /// <summary>
        /// Installing SQL Server, integrated security and TCP all start switched on; none of the
        /// backing fields is seeded from its variable in the constructor.
        /// </summary>
        private bool _installSQLServer = true;
        private bool _useIntergratedSecurity = true;
        private bool _useTCP = true;

        private IBootstrapperVariable _varInstallSqlServer;
        private IBootstrapperVariable _varServerName;
        private IBootstrapperVariable _varInitialCatalog;
        private IBootstrapperVariable _varUserName;
        private IBootstrapperVariable _varPassword;
        private IBootstrapperVariable _varUseIntegratedSecurity;
        private IBootstrapperVariable _varUseTCP;
        private IBootstrapperVariable _varCheckServerName;
        private IBootstrapperVariable _varTestConnection;
        private IBootstrapperVariable _varConnectToDb;

        private IBootstrapperVariable _varToolTipInstallSQLServer;
        private IBootstrapperVariable _varToolTipConnectToDb;
        private IBootstrapperVariable _varToolTipCreateDb;
        private IBootstrapperVariable _varToolTipServerName;
        private IBootstrapperVariable _varToolTipInitialCatalog;
        private IBootstrapperVariable _varToolTipUseTCP;

        public IBootstrapperVariable VarServerName
        {
            get => this._varServerName;
        }

        public IBootstrapperVariable VarInitialCatalog
        {
            get => this._varInitialCatalog;
        }

        public IBootstrapperVariable VarUserName
        {
            get => this._varUserName;
        }

        public IBootstrapperVariable VarPassword
        {
            get => this._varPassword;
        }

        public IBootstrapperVariable VarUseIntegratedSecurity
        {
            get => this._varUseIntegratedSecurity;
        }

        public IBootstrapperVariable VarUseTCP
        {
            get => this._varUseTCP;
        }

        public IBootstrapperVariable VarTestConnection
        {
            get => this._varTestConnection;
        }

        public IBootstrapperVariable VarConnectToDb
        {
            get => this._varConnectToDb;
        }

        public BootstrapperModel BootstrapperModel
        {
            get => this._bootstrapperModel;
        }

        /// <summary>
        /// Setting this re-runs the install decision and the package requests at once and refreshes
        /// the enabled state of the dependent controls; UI_DATABASE_INSTALL_SQLSERVER itself is
        /// written by CheckServerName, not here.
        /// </summary>
        public bool InstallSQLServer
        {
            get => this._installSQLServer;
            set
            {
                this._installSQLServer = value;
                this.UpdateInstallSQLServerInfo();
                OnPropertyChanged("IsNamePasswordEnabled");
                OnPropertyChanged("InstallSQLServer");
                OnPropertyChanged("IsCustomDatabaseEnabled");
            }
        }

        private bool _createDatabase;
        /// <summary>
        /// CreateDatabase has no variable of its own; it affects only IsInitialCatalogEnabled,
        /// IsAllInfoProvided and the arguments given to the test dialog.
        /// </summary>
        public bool CreateDatabase
        {
            get => this._createDatabase;
            set
            {
                this._createDatabase = value;
                OnPropertyChanged("CreateDatabase");
                OnPropertyChanged("IsInitialCatalogEnabled");
                OnPropertyChanged("IsAllInfoProvided");
            }
        }

        private bool _connectToDatabase;
        public bool ConnectToDatabase
        {
            get => this._connectToDatabase;
            set
            {
                this._connectToDatabase = value;
                this._varConnectToDb.Value = value.ToString();
                // invisible for user -> bool to string convert layer
                OnPropertyChanged("ConnectToDatabase");
                OnPropertyChanged("IsAllInfoProvided");
            }
        }

        public bool UseIntegratedSecurity
        {
            get => this._useIntergratedSecurity;
            set
            {
                this._useIntergratedSecurity = value;
                this._varUseIntegratedSecurity.Value = value.ToString();
                OnPropertyChanged("UseIntegratedSecurity");
                OnPropertyChanged("IsNamePasswordEnabled");
            }
        }

        private string _serverName;
        /// <summary>
        /// The string setters copy each entry straight into its variable, null included, and raise
        /// IsAllInfoProvided so that bindings re-read it.
        /// </summary>
        public string ServerName
        {
            get => this._serverName;
            set
            {
                this._serverName = value;
                this._varServerName.Value = value;
                OnPropertyChanged("ServerName");
                OnPropertyChanged("IsAllInfoProvided");
            }
        }

        private string _initialCatalog;
        public string InitialCatalog
        {
            get => this._initialCatalog;
            set
            {
                this._initialCatalog = value;
                this._varInitialCatalog.Value = value;
                OnPropertyChanged("InitialCatalog");
                OnPropertyChanged("IsAllInfoProvided");
            }
        }

        private string _userName;
        public string UserName
        {
            get => this._userName;
            set
            {
                this._userName = value;
                this._varUserName.Value = value;
                OnPropertyChanged("UserName");
                OnPropertyChanged("IsAllInfoProvided");
            }
        }

        private string _password;
        public string Password
        {
            get => this._password;
            set
            {
                this._password = value;
                this._varPassword.Value = value;
                OnPropertyChanged("Password");
                OnPropertyChanged("IsAllInfoProvided");
            }
        }
        /// <summary>
        /// UseTCP reaches the test dialog inverted: true here means Encryption false.
        /// </summary>
        public bool UseTCP
        {
            get => this._useTCP;
            set
            {
                this._useTCP = value;
                this._varUseTCP.Value = value.ToString();
                OnPropertyChanged("UseTCP");
            }
        }

        public string ToolTipInstallSQLServer
        {
            get => this._varToolTipInstallSQLServer.Value;
        }
        public string ToolTipConnectToDb
        {
            get => this._varToolTipConnectToDb.Value;
        }
        public string ToolTipCreateDb
        {
            get => this._varToolTipCreateDb.Value;
        }
        public string ToolTipServerName
        {
            get => this._varToolTipServerName.Value;
        }
        public string ToolTipInitialCatalog
        {
            get => this._varToolTipInitialCatalog.Value;
        }
        public string ToolTipUseTCP
        {
            get => this._varToolTipUseTCP.Value;
        }

        /// <summary>
        /// Name and password are editable only when integrated security and bundled installation
        /// are both off; for example, InstallSQLServer false with UseIntegratedSecurity true gives
        /// false.
        /// </summary>
        public bool IsNamePasswordEnabled => !this._useIntergratedSecurity && !this._installSQLServer;
        public bool IsCustomDatabaseEnabled => !this._installSQLServer;
        /// <summary>
        /// While a new database is to be created the catalog field is disabled, and
        /// IsAllInfoProvided then ignores InitialCatalog.
        /// </summary>
        public bool IsInitialCatalogEnabled => !this.CreateDatabase;
        /// <summary>
        /// Always true while SQL Server is being installed. Otherwise it needs a non-blank server,
        /// a non-blank catalog unless CreateDatabase is set, and, without integrated security, a
        /// non-blank user name and password. Example: with InstallSQLServer false, ServerName "db",
        /// CreateDatabase false and InitialCatalog "", okCatalog is false, so the result is false;
        /// setting CreateDatabase true with integrated security makes it true.
        /// </summary>
        public bool IsAllInfoProvided
        {
            get
            { 
                bool okServer = !String.IsNullOrWhiteSpace(this.ServerName);
                bool okCatalog = !this.IsInitialCatalogEnabled || !String.IsNullOrWhiteSpace(this.InitialCatalog);
                bool okUserName = this.UseIntegratedSecurity || !String.IsNullOrWhiteSpace(this.UserName);
                bool okPassword = this.UseIntegratedSecurity || !String.IsNullOrWhiteSpace(this.Password);
                bool okLogin = this.UseIntegratedSecurity || (okUserName && okPassword);

                return this.InstallSQLServer || (okServer && okCatalog && okLogin);
            }
        }
        #endregion

        #region SQLServer instances

        /// <summary>
        /// Stays empty when the registry key is absent, and CheckServerName then simply follows
        /// InstallSQLServer.
        /// </summary>
        private List<string> sqlServerInstanceNames = new List<string>(); 

        /// <summary>
        /// Opens the 64-bit view of HKLM; each value name under Instance Names\SQL is an instance
        /// name. Names are appended on each call, so a repeat call adds duplicates, which do not
        /// change the case-insensitive match in CheckServerName.
        /// </summary>
        public void GetSQLServerInstanceNames()
        {
            string sqlServerStandardKey = "SOFTWARE\\Microsoft\\Microsoft SQL Server\\Instance Names\\SQL";
            using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var key = hklm.OpenSubKey(sqlServerStandardKey))
            {
                if(key != null)
                    this.sqlServerInstanceNames.AddRange(key.GetValueNames());         
            }
        }

        /// <summary>
        /// Finds the package whose key equals packageKey and requests Present or Absent for it; an
        /// entry whose Value is null is left alone.
        /// </summary>
        private void UpdatePackageState(string packageKey, bool installPackage)
        {
            var package = this._bootstrapperModel
                    .PackagesControl
                    .Packages()
                    .FirstOrDefault(p => p.Key == packageKey);

            if (package.Value != null)
            {
                package.Value.RequestState = installPackage ? RequestState.Present : RequestState.Absent;
            }

        }

        /// <summary>
        /// Only the download package that matches the OS bitness follows installPackage, and the
        /// other one is requested Absent. Example: on a 64-bit OS with installPackage true, the x64
        /// download becomes Present, the x86 download Absent and the install package Present.
        /// </summary>
        public void ConfigurePackages(bool installPackage)
        {
            if (Environment.Is64BitOperatingSystem)
            {
                this.UpdatePackageState(VAR_DOWNLOAD_SQLSERVER_X64_PACKAGE_ID, installPackage);
                this.UpdatePackageState(VAR_DOWNLOAD_SQLSERVER_X86_PACKAGE_ID, false);
            }
            else
            {
                this.UpdatePackageState(VAR_DOWNLOAD_SQLSERVER_X64_PACKAGE_ID, false);
                this.UpdatePackageState(VAR_DOWNLOAD_SQLSERVER_X86_PACKAGE_ID, installPackage);
            }
            this.UpdatePackageState(VAR_INSTALL_SQLSERVER_PACKAGE_ID, installPackage);
        }

        /// <summary>
        /// Returns whether SQL Server should be installed and stores it in
        /// UI_DATABASE_INSTALL_SQLSERVER as "True" or "False" through VariablesStore.Set. A
        /// non-empty check name that matches a registered instance ignoring case, such as
        /// "SQLEXPRESS" against "sqlexpress", yields false even while InstallSQLServer is true; the
        /// property itself is not changed.
        /// </summary>
        private bool CheckServerName()
        {
            if (this._varCheckServerName.Value != "" && this.sqlServerInstanceNames.Any(name => name.Equals(this._varCheckServerName.Value, StringComparison.OrdinalIgnoreCase)))
            {
                this._varInstallSqlServer.Value = "False";
                this._bootstrapperModel.VariablesStore.Set(this._varInstallSqlServer);
                return false;
            }
            this._varInstallSqlServer.Value = this.InstallSQLServer ? "True" : "False";
            this._bootstrapperModel.VariablesStore.Set(this._varInstallSqlServer);
            return this.InstallSQLServer;
        }

        /// <summary>
        /// Called from the constructor and from every InstallSQLServer change, so the variable and
        /// the package requests follow the current choice.
        /// </summary>
        private void UpdateInstallSQLServerInfo()
        {
            bool installSqlServer = this.CheckServerName();
            this.ConfigurePackages(installSqlServer);
        }

        #endregion

        #region TestConnection

        /// <summary>
        /// Starts false, so when UI_DATABASE_TEST_CONNECTION is non-empty, Next does nothing until
        /// a test has succeeded.
        /// </summary>
        private bool _connectionSuccess;

        /// <summary>
        /// With bundled installation there is nothing to test, so success is set directly.
        /// Otherwise the flag is reset to false, and Dispatcher.Invoke blocks until the dialog work
        /// on the UI thread returns, so the flag holds the final outcome when this method returns.
        /// </summary>
        public void TestConnection()
        {
            if (this.InstallSQLServer)
            {
                this._connectionSuccess = true;
                return;
            }
            this._connectionSuccess = false;
            IxtaTiaApp.Dispatcher.Invoke(() => this.ShowTestConnectionPromptAction());
        }


        /// <summary>
        /// The dialog reports its outcome through ConnectionTestCompleted. Any exception, including
        /// one thrown while building the view, is logged at Error level instead of being passed on.
        /// </summary>
        private void ShowTestConnectionPromptAction()
        {
            try
            {
                // The value of the test-connection variable goes in as the second argument, and
                // the view model is disposed once the dialog has closed.
                using (var testConnection = new TestConnectionViewModel(new DatabaseConnectionArgs()
                {
                    ServerName = this.ServerName,
                    InitialCatalog = this.InitialCatalog,
                    Username = this.UserName,
                    Password = this.Password,
                    IntegratedSecurity = this.UseIntegratedSecurity,
                    Encryption = !this.UseTCP,
                    ConnectToExistingDatabase = this.ConnectToDatabase,
                    CreateDatabase = this.CreateDatabase
                }, this._varTestConnection.Value))
                {
                    testConnection.ConnectionTestCompleted += (sender, args) => _connectionSuccess = args;

                    var testConnectionView = new TestConnection(testConnection)
                    {
                        Owner = this._bootstrapperModel.MainWindow,
                        WindowStartupLocation = WindowStartupLocation.CenterOwner
                    };
                    testConnectionView.ShowDialog();
                    // This check runs after ShowDialog returns, so it overrides any success the
                    // event reported.
                    if (testConnection.ClosedByUser) this._connectionSuccess = false;
                }
            }
            catch (Exception e)
            {
                this._bootstrapperModel.Engine.Log(LogLevel.Error,
                    String.Format("Cannot show test connection window. Exception - {0}", e.Message));
            }
        }

        #endregion

        #region Navigation

        /// <summary>
        /// An empty test-connection variable skips the check. Otherwise navigation happens only
        /// after a successful TestConnection, and a failed or missing test leaves the page in place
        /// without any message.
        /// </summary>
        public void GetNextView()
        {
            if (String.IsNullOrEmpty(this._varTestConnection.Value)) 
            {
                this._navigationEngine.GetNextView();
            }
            else if (this._connectionSuccess) 
            {
                this._navigationEngine.GetNextView();
            }
        }

        #endregion

        #region Higher Level Stuff

        private ICommand _databaseNextButtonCommand;
        /// <summary>
        /// Built once and cached. CanExecute needs a following view and IsAllInfoProvided, and
        /// Execute goes through GetNextView, which can still stay on the page when a connection
        /// test is required.
        /// </summary>
        public override ICommand NextButtonCommand
        {
            get
            {
                if (this._databaseNextButtonCommand == null)
                {
                    this._databaseNextButtonCommand = new RelayCommand(
                        p =>
                        {
                            this.GetNextView();
                        },
                        p =>
                        {
                            return this._navigationEngine.IsNextView() && IsAllInfoProvided;
                        });
                }
                return this._databaseNextButtonCommand;
            }
        }

        #endregion
    }
}
