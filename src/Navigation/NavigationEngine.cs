using System.Collections.Generic;
using IxtaTia.ViewModels;

namespace IxtaTia.Navigation
{
    /// <summary>
    /// The wizard's pages in order and the one that is shown.
    /// </summary>
    public class NavigationEngine : ViewModelBase
    {
        private int _currentIndex;

        public List<NavigationModelBase> Views { get; } = new List<NavigationModelBase>();

        public NavigationModelBase CurrentView => this.Views[this._currentIndex];

        public bool IsNextView()
        {
            return this._currentIndex + 1 < this.Views.Count;
        }

        public void GetNextView()
        {
            if (this.IsNextView())
            {
                this._currentIndex++;
                this.OnPropertyChanged("CurrentView");
            }
        }
    }
}
