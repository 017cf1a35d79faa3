using IxtaTia.Models;

namespace IxtaTia.ViewModels
{
    /// <summary>
    /// One package in the features list.
    /// </summary>
    public class PackageViewModel
    {
        private readonly Package _package;

        public PackageViewModel(Package package)
        {
            this._package = package;
        }

        public string DisplayName => this._package.DisplayName;

        public string Description => this._package.Description;
    }
}
