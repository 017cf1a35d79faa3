/*
 * Builds the feature list shown to the user: one PackageViewModel for each bundle package that is
 * not a prerequisite, created in the constructor.
 */
using IxtaTia.Models;
using IxtaTia.Navigation;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace IxtaTia.ViewModels
{
    internal class FeaturesViewModel : NavigationModelBase
    {
        private readonly ObservableCollection<PackageViewModel> _packages = new ObservableCollection<PackageViewModel>();
        public IEnumerable<PackageViewModel> Packages { get { return this._packages; } }

        public FeaturesViewModel(NavigationEngine navigationEngine, BootstrapperModel bootstrapperModel)
            : base(navigationEngine, bootstrapperModel)
        {
            UpdatePackages();
        }

        private void UpdatePackages()
        {
            // Clearing first makes the list mirror the current package set instead of appending to
            // it.
            this._packages.Clear();

            foreach (var package in _bootstrapperModel.PackagesControl.Packages())
            {
                if (!package.Value.IsPrerequisite)
                {
                    this._packages.Add(new PackageViewModel(package.Value));
                }
            }
        }
    }
}
