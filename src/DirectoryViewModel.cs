/*
 * Lets the user choose the install directory, which is held in the bootstrapper variable
 * UI_DIRECTORY_INSTALL_PATH. DirectoryPath reads that variable directly and stores it through
 * VariablesStore.Set on each real change. The path found at construction is kept so that
 * ReturnToBaseDirectoryPathCommand can restore it, and ChangeDirectoryCommand applies a
 * folder-browser selection through the same setter.
 */
using IxtaTia.Commands;
using IxtaTia.Models;
using IxtaTia.Navigation;
using IxtaTia.Properties;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;

namespace IxtaTia.ViewModels
{
    public class DirectoryViewModel : NavigationModelBase
    {
        private IBootstrapperVariable _directoryPath;

        public DirectoryViewModel(NavigationEngine navigationEngine, BootstrapperModel bootstrapperModel)
            : base(navigationEngine, bootstrapperModel)
        {
            _directoryPath = _bootstrapperModel.VariablesStore.Get(VAR_TARGET_DIRECTORY);
            // The setter compares with the fetched variable's Value, so when GetVariableValue
            // returns the same text nothing is written; the starting path is then saved as the
            // reset target.
            this.DirectoryPath = _bootstrapperModel.VariablesStore.GetVariableValue(VAR_TARGET_DIRECTORY);
            this._tempBasePath = this.DirectoryPath;
            this.TitleText= Properties.Resources.DirectoryTitle;
            this.ChangeDirectoryButtonText = Resources.DlgDirectoryChangeDirectory;
        }

        /// <summary>
        /// call dialog to change directory
        /// </summary>
        void ChangeDirectory()
        {
            // The result of ShowDialog is not checked: DirectoryPath changes only when
            // SelectedPath is non-empty, and the using block disposes the dialog.
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                dialog.Description = string.Format(Resources.DlgDirectorySelectDestination,
                    this._bootstrapperModel.BundleName);
                dialog.ShowDialog();
                if (!string.IsNullOrEmpty(dialog.SelectedPath))
                    this.DirectoryPath = dialog.SelectedPath;
            }
        }

        #region HigherLayers
        private const string VAR_TARGET_DIRECTORY = "UI_DIRECTORY_INSTALL_PATH";


        #region Supporting Properties
        private ICommand _changeDirectoryCommand;
        /// <summary>
        /// COmmand for Directory Chnage Button
        /// </summary>
        public ICommand ChangeDirectoryCommand
        {
            get
            {
                if (this._changeDirectoryCommand == null)
                {
                    this._changeDirectoryCommand = new RelayCommand(
                        p =>
                        {
                            this.ChangeDirectory();
                        });
                }
                return this._changeDirectoryCommand;
            }
        }
        private ICommand _returnToBaseDirectoryPathCommand;
        /// <summary>
        /// Returns bootstrapper UI to default path
        /// </summary>
        public ICommand ReturnToBaseDirectoryPathCommand
        {
            get
            {
                if (this._returnToBaseDirectoryPathCommand == null)
                {
                    this._returnToBaseDirectoryPathCommand = new RelayCommand(
                        p =>
                        {
                            this.ReturnToBaseDirectoryPath();
                        });
                }
                return this._returnToBaseDirectoryPathCommand;
            }
        }



        /// <summary>
        /// returns bootstrapper UI to default path
        /// </summary>
        private void ReturnToBaseDirectoryPath()
        {
            // Goes through the DirectoryPath setter, so the restored path is stored and announced
            // like any user choice.
            this.DirectoryPath = this._tempBasePath;
        }


        #endregion

        #region Properties

        private string _changedirectorybuttonText = string.Empty;
        /// <summary>
        /// Text content of ChangeDirectoryButton 
        /// </summary>
        public string ChangeDirectoryButtonText
        {
            get => this._changedirectorybuttonText;
            set
            {
                this._changedirectorybuttonText = value;
                base.OnPropertyChanged("ChangeDirectoryButtonText");
            }
        }
        /// <summary>
        /// Set to the starting path in the constructor; the empty initial value is replaced before
        /// any use.
        /// </summary>
        private string _tempBasePath = string.Empty;
        /// <summary>
        /// Full Install Path
        /// </summary>
        public string DirectoryPath
        {
            get =>_directoryPath.Value;
            set
            {
                // The equality guard skips the store write, the notification and the requery when
                // the path is unchanged, for example when the current folder is picked again.
                if (_directoryPath.Value != value)
                {
                    _directoryPath.Value = value;
                    _bootstrapperModel.VariablesStore.Set(_directoryPath);

                    base.OnPropertyChanged("DirectoryPath");
                    // The requery runs on the UI dispatcher so that command CanExecute states are
                    // re-evaluated for the new path.
                    IxtaTiaApp.Dispatcher.Invoke(() => CommandManager.InvalidateRequerySuggested());

                }

            }
        }


        #endregion


        #endregion
    }
}
