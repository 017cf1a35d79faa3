using System.Windows.Input;
using IxtaTia.Commands;
using IxtaTia.Models;
using IxtaTia.ViewModels;

namespace IxtaTia.Navigation
{
    /// <summary>
    /// A page of the wizard: its title and the Next button that moves on to the following page.
    /// </summary>
    public class NavigationModelBase : ViewModelBase
    {
        protected NavigationEngine _navigationEngine;
        protected BootstrapperModel _bootstrapperModel;

        public NavigationModelBase(NavigationEngine navigationEngine, BootstrapperModel bootstrapperModel)
        {
            this._navigationEngine = navigationEngine;
            this._bootstrapperModel = bootstrapperModel;
        }

        private string _titleText;
        public string TitleText
        {
            get => this._titleText;
            set
            {
                this._titleText = value;
                this.OnPropertyChanged("TitleText");
            }
        }

        private ICommand _nextButtonCommand;
        public virtual ICommand NextButtonCommand
        {
            get
            {
                if (this._nextButtonCommand == null)
                {
                    this._nextButtonCommand = new RelayCommand(
                        p => this._navigationEngine.GetNextView(),
                        p => this._navigationEngine.IsNextView());
                }
                return this._nextButtonCommand;
            }
        }
    }
}
