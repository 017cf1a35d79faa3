using System.Windows.Interop;
using System.Windows.Threading;
using IxtaTia;
using IxtaTia.Models;
using IxtaTia.Navigation;
using IxtaTia.ViewModels;
using IxtaTia.Views;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

[assembly: BootstrapperApplication(typeof(IxtaTiaApp))]

namespace IxtaTia
{
    /// <summary>
    /// The bootstrapper application that Burn creates and runs: shows the wizard and quits the
    /// engine when the window is closed or the install has ended.
    /// </summary>
    public class IxtaTiaApp : BootstrapperApplication
    {
        public static Dispatcher Dispatcher { get; private set; }

        protected override void Run()
        {
            IxtaTiaApp.Dispatcher = Dispatcher.CurrentDispatcher;
            var bootstrapperModel = new BootstrapperModel(this);

            var navigationEngine = new NavigationEngine();
            navigationEngine.Views.Add(new FeaturesViewModel(navigationEngine, bootstrapperModel));
            navigationEngine.Views.Add(new DirectoryViewModel(navigationEngine, bootstrapperModel));
            navigationEngine.Views.Add(new DatabaseViewModel(navigationEngine, bootstrapperModel));
            navigationEngine.Views.Add(new InstallViewModel(navigationEngine, bootstrapperModel));

            int exitCode = 0;
            this.ApplyComplete += (sender, e) =>
            {
                exitCode = e.Status;
                IxtaTiaApp.Dispatcher.InvokeShutdown();
            };

            var mainWindow = new MainWindow { DataContext = navigationEngine };
            mainWindow.Closed += (sender, e) => IxtaTiaApp.Dispatcher.InvokeShutdown();
            bootstrapperModel.MainWindow = mainWindow;
            mainWindow.Show();
            bootstrapperModel.WindowHandle = new WindowInteropHelper(mainWindow).Handle;

            this.Engine.Detect();
            Dispatcher.Run();
            this.Engine.Quit(exitCode);
        }
    }
}
