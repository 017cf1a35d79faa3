using System;
using System.Windows;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace IxtaTia.Models
{
    /// <summary>
    /// What the pages share of the bootstrapper: the engine, its variables and packages, and the
    /// main window. Applies the plan as soon as the engine has made it.
    /// </summary>
    public class BootstrapperModel
    {
        private const string VAR_BUNDLE_NAME = "WixBundleName";

        // Held as object: a field of a WPF type keeps the class from loading where WPF is missing.
        private object _mainWindow;

        public BootstrapperModel(BootstrapperApplication bootstrapperApplication)
        {
            this.Engine = bootstrapperApplication.Engine;
            this.VariablesStore = new VariablesStore(this.Engine);
            this.PackagesControl = new PackagesControl(bootstrapperApplication);
            bootstrapperApplication.PlanComplete += (sender, e) => this.Engine.Apply(this.WindowHandle);
        }

        public Engine Engine { get; }

        public VariablesStore VariablesStore { get; }

        public PackagesControl PackagesControl { get; }

        public string BundleName => this.VariablesStore.Get(VAR_BUNDLE_NAME).Value;

        /// <summary>
        /// The main window's handle, the parent window of Apply.
        /// </summary>
        public IntPtr WindowHandle { get; set; }

        public Window MainWindow
        {
            get => (Window)this._mainWindow;
            set => this._mainWindow = value;
        }
    }
}
