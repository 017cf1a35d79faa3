using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Input;
using IxtaTia.Commands;
using IxtaTia.Models;
using IxtaTia.Navigation;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace IxtaTia.ViewModels
{
    /// <summary>
    /// The last page: the programs to run after the install, from the bundle variables
    /// UI_EXE_PROGRAM_1, UI_EXE_PROGRAM_2, ..., and the Install button.
    /// </summary>
    internal class InstallViewModel : NavigationModelBase
    {
        private const string VAR_EXE_PROGRAM = "UI_EXE_PROGRAM_";

        private readonly ObservableCollection<ExeProgramViewModel> _programs = new ObservableCollection<ExeProgramViewModel>();
        public IEnumerable<ExeProgramViewModel> Programs { get { return this._programs; } }

        public InstallViewModel(NavigationEngine navigationEngine, BootstrapperModel bootstrapperModel)
            : base(navigationEngine, bootstrapperModel)
        {
            // A value reads CheckBoxText;checked|unchecked;Path;ExeParameters;RunAsAdministrator;IsVisibleToUser;AutomationId.
            for (int i = 1; ; i++)
            {
                string variableName = VAR_EXE_PROGRAM + i;
                string value = this._bootstrapperModel.VariablesStore.Get(variableName).Value;
                if (string.IsNullOrEmpty(value))
                {
                    break;
                }

                string[] fields = value.Split(';');
                var program = new ExeProgram
                {
                    CheckBoxText = fields[0],
                    IsChecked = fields[1] == "checked",
                    Path = fields[2],
                    ExeParameters = fields[3],
                    RunAsAdministrator = bool.Parse(fields[4]),
                    IsVisibleToUser = bool.Parse(fields[5]),
                    AutomationId = fields[6]
                };
                this._programs.Add(new ExeProgramViewModel(program, this._bootstrapperModel, variableName));
            }
        }

        private ICommand _installCommand;
        public ICommand InstallCommand
        {
            get
            {
                if (this._installCommand == null)
                {
                    this._installCommand = new RelayCommand(
                        p => this._bootstrapperModel.Engine.Plan(LaunchAction.Install));
                }
                return this._installCommand;
            }
        }
    }
}
