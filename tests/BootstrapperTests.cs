/*
 * Exercises the installer UI against EngineStandIn, which is loaded from
 * BootstrapperApplicationData.xml in the test output directory. Each test builds the application
 * through BootstrapperApplicationFactory, wraps it in a BootstrapperModel and drives view models.
 * It then reads back the engine's variables, planned package states and recorded steps. xUnit
 * creates a new class instance for each test, so every test starts with its own engine, navigation
 * engine and model. CreateDatabasePage registers the database page before the install page, and
 * later navigation and the Views[1] lookup rely on that order.
 */
using System;
using System.IO;
using System.Linq;
using IxtaTia.Models;
using IxtaTia.Navigation;
using IxtaTia.Stubs;
using IxtaTia.ViewModels;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Microsoft.Win32;
using Xunit;

namespace IxtaTia.Tests
{
    public class BootstrapperTests
    {
        /// <summary>
        /// The bundle data is read from the directory the tests run from, so the XML file has to be
        /// copied there with the build output.
        /// </summary>
        private readonly EngineStandIn _engine = new EngineStandIn(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BootstrapperApplicationData.xml"));
        private readonly NavigationEngine _navigationEngine = new NavigationEngine();
        /// <summary>
        /// Set only by CreateDatabasePage; tests that build their own BootstrapperModel leave it
        /// null.
        /// </summary>
        private BootstrapperModel _model;

        // Joins the application to the engine as Burn does, through the factory and the config.
        private BootstrapperApplication CreateApplication()
        {
            // Create takes the command by reference; a default value is enough because no test
            // reads the command afterwards.
            var command = default(Command);
            var application = new BootstrapperApplicationFactory().Create(this._engine, ref command);
            // The engine keeps the created application before any view model or Plan call uses the
            // engine.
            this._engine.Application = application;
            // Create returns an interface-typed value; the cast throws InvalidCastException if the
            // factory builds something not derived from BootstrapperApplication.
            return (BootstrapperApplication)application;
        }

        /// <summary>
        /// The database page goes in at index 0 and the install page at index 1, so Next from the
        /// database page can move on to InstallViewModel.
        /// </summary>
        private DatabaseViewModel CreateDatabasePage()
        {
            this._model = new BootstrapperModel(this.CreateApplication());
            var page = new DatabaseViewModel(this._navigationEngine, this._model);
            this._navigationEngine.Views.Add(page);
            this._navigationEngine.Views.Add(new InstallViewModel(this._navigationEngine, this._model));
            return page;
        }

        /// <summary>
        /// Turns the planned state into its name, so assertions can compare plain strings such as
        /// "Present" and "Absent".
        /// </summary>
        private string PlannedState(string packageId) => this._engine.PlannedStates[packageId].ToString();

        [Fact]
        public void FactoryCreatesTheApplicationNamedInTheConfig()
        {
            Assert.IsType<IxtaTiaApp>(this.CreateApplication());
        }

        /// <summary>
        /// The expected list has four names, leaves out the prerequisite package and follows the
        /// order of the bundle data.
        /// </summary>
        [Fact]
        public void FeaturesListThePackagesByNameWithoutThePrerequisite()
        {
            var page = new FeaturesViewModel(this._navigationEngine, new BootstrapperModel(this.CreateApplication()));

            Assert.Equal(new[] { "SQL Server Express (64-bit) download", "SQL Server Express (32-bit) download", "SQL Server Express", "Sample Application" },
                page.Packages.Select(p => p.DisplayName));
        }

        [Fact]
        public void SqlServerPackagesFollowTheInstallChoice()
        {
            var page = this.CreateDatabasePage();
            // Only the download package that matches the machine's bitness should be planned, so
            // the other one is expected Absent even while SQL Server is being installed.
            string ownDownload = Environment.Is64BitOperatingSystem ? "SQLSERVER_DOWNLOAD_X64_PACKAGE_ID" : "SQLSERVER_DOWNLOAD_X86_PACKAGE_ID";
            string otherDownload = Environment.Is64BitOperatingSystem ? "SQLSERVER_DOWNLOAD_X86_PACKAGE_ID" : "SQLSERVER_DOWNLOAD_X64_PACKAGE_ID";

            this._engine.Plan(LaunchAction.Install);
            Assert.Equal(new[] { "Present", "Present", "Absent", "Present" },
                new[] { ownDownload, "SQLSERVER_INSTALL_PACKAGE_ID", otherDownload, "AppPackage" }.Select(this.PlannedState));

            // Clearing the checkbox must drop both SQL Server packages on the next Plan and write
            // "False" to the bundle variable, while AppPackage stays Present.
            page.InstallSQLServer = false;
            this._engine.Plan(LaunchAction.Install);
            Assert.Equal(new[] { "Absent", "Absent", "Absent", "Present" },
                new[] { ownDownload, "SQLSERVER_INSTALL_PACKAGE_ID", otherDownload, "AppPackage" }.Select(this.PlannedState));
            Assert.Equal("False", this._engine.Variables["UI_DATABASE_INSTALL_SQLSERVER"]);
        }

        [Fact]
        public void AnInstalledInstanceTurnsTheInstallOff()
        {
            // A random suffix keeps the registry value from clashing with real instances or
            // earlier runs; writing under HKLM needs an elevated test process.
            string instance = "IXTATIA" + Guid.NewGuid().ToString("N");
            const string key = "SOFTWARE\\Microsoft\\Microsoft SQL Server\\Instance Names\\SQL";
            using (var instances = Registry.LocalMachine.CreateSubKey(key))
            {
                instances.SetValue(instance, "MSSQL16." + instance);
            }
            try
            {
                // The name is given in lower case and set before the page is built, so detection
                // must find the instance while ignoring case.
                this._engine.Variables["UI_DATABASE_CHECK_SERVER_NAME"] = instance.ToLowerInvariant();
                this.CreateDatabasePage();
                this._engine.Plan(LaunchAction.Install);

                Assert.Equal("False", this._engine.Variables["UI_DATABASE_INSTALL_SQLSERVER"]);
                Assert.Equal("Absent", this.PlannedState("SQLSERVER_INSTALL_PACKAGE_ID"));
            }
            finally
            {
                // The finally block removes the value even when an assertion fails; the key itself
                // is left in place.
                using (var instances = Registry.LocalMachine.OpenSubKey(key, true))
                {
                    instances.DeleteValue(instance);
                }
            }
        }

        /// <summary>
        /// Each property is expected to write straight through to its UI_DATABASE_ variable, with
        /// booleans stored as "True" or "False" text.
        /// </summary>
        [Fact]
        public void TypedDetailsReachTheEngine()
        {
            var page = this.CreateDatabasePage();
            page.InstallSQLServer = false;
            page.ServerName = "db01\\SQLEXPRESS";
            page.InitialCatalog = "Sales";
            page.UseIntegratedSecurity = false;
            page.UserName = "sa";
            page.Password = "secret";
            page.UseTCP = false;
            page.ConnectToDatabase = true;

            Assert.Equal(new[] { "db01\\SQLEXPRESS", "Sales", "False", "sa", "secret", "False", "True" },
                new[] { "SERVER_NAME", "INITIAL_CATALOG", "USE_INTEGRATED_SECURITY", "USER_NAME", "PASSWORD", "USE_TCP", "CONNECT_TO_DB" }
                    .Select(name => this._engine.Variables["UI_DATABASE_" + name]));
        }

        /// <summary>
        /// With InstallSQLServer off, Next needs a server name and a catalog; after switching off
        /// integrated security, a user name alone is not enough to enable it again.
        /// </summary>
        [Fact]
        public void NextWaitsForTheRequiredDetails()
        {
            var page = this.CreateDatabasePage();
            page.InstallSQLServer = false;
            Assert.False(page.NextButtonCommand.CanExecute(null));

            page.ServerName = "db01";
            page.InitialCatalog = "Sales";
            Assert.True(page.NextButtonCommand.CanExecute(null));

            page.UseIntegratedSecurity = false;
            page.UserName = "sa";
            Assert.False(page.NextButtonCommand.CanExecute(null));
        }

        /// <summary>
        /// With UI_DATABASE_TEST_CONNECTION set, Next runs that query against db01, which is
        /// expected to fail here, so the page stays put; without the variable, Next goes straight
        /// to the install page.
        /// </summary>
        [Theory]
        [InlineData("SELECT 1", false)]
        [InlineData(null, true)]
        public void NextNeedsASuccessfulTestOnlyWhenTheBundleAsksForOne(string testCommand, bool movesOn)
        {
            if (testCommand != null)
            {
                this._engine.Variables["UI_DATABASE_TEST_CONNECTION"] = testCommand;
            }
            var page = this.CreateDatabasePage();
            page.InstallSQLServer = false;
            page.ServerName = "db01";
            page.InitialCatalog = "Sales";

            page.NextButtonCommand.Execute(null);

            Assert.Equal(movesOn, this._navigationEngine.CurrentView is InstallViewModel);
        }

        [Fact]
        public void InstallPageListsTheProgramsAndWritesTheirCheckedState()
        {
            // Fields are separated by semicolons, and the sixth field matches IsVisibleToUser in
            // the assertions below. UI_EXE_PROGRAM_3 is left unset, and the expected list shows
            // that program 4 is not picked up after that gap.
            this._engine.Variables["UI_EXE_PROGRAM_1"] = "Start Sample;unchecked;app\\sample.exe;/first;False;True;StartSample";
            this._engine.Variables["UI_EXE_PROGRAM_2"] = "Tools;checked;tools.exe;;True;False;Tools";
            this._engine.Variables["UI_EXE_PROGRAM_4"] = "Skipped;checked;x.exe;;False;True;Skipped";
            var page = new InstallViewModel(this._navigationEngine, new BootstrapperModel(this.CreateApplication()));

            var programs = page.Programs.ToList();
            Assert.Equal(new[] { "Start Sample", "Tools" }, programs.Select(p => p.CheckBoxText));
            Assert.Equal(new[] { false, true }, programs.Select(p => p.IsChecked));
            Assert.Equal(new[] { true, false }, programs.Select(p => p.IsVisibleToUser));

            // Toggling should rewrite only the checked or unchecked field, with every other field
            // left as it was.
            programs[0].IsChecked = true;
            programs[1].IsChecked = false;
            Assert.Equal("Start Sample;checked;app\\sample.exe;/first;False;True;StartSample", this._engine.Variables["UI_EXE_PROGRAM_1"]);
            Assert.Equal("Tools;unchecked;tools.exe;;True;False;Tools", this._engine.Variables["UI_EXE_PROGRAM_2"]);
        }

        /// <summary>
        /// Install is expected to record "Plan Install" and then "Apply", using the database choice
        /// the database page has already written.
        /// </summary>
        [Fact]
        public void InstallPlansTheDatabaseChoiceThenApplies()
        {
            var page = this.CreateDatabasePage();
            page.InstallSQLServer = false;
            var install = (InstallViewModel)this._navigationEngine.Views[1];

            install.InstallCommand.Execute(null);

            Assert.Equal(new[] { "Plan Install", "Apply" }, this._engine.Steps);
            Assert.Equal("Absent", this.PlannedState("SQLSERVER_INSTALL_PACKAGE_ID"));
            Assert.Equal("Present", this.PlannedState("AppPackage"));
        }
    }
}
