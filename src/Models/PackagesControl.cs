using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace IxtaTia.Models
{
    /// <summary>
    /// The packages that Burn describes in BootstrapperApplicationData.xml, beside this assembly.
    /// When the engine plans, a package is planned in the state the UI requested for it, if any.
    /// </summary>
    public class PackagesControl
    {
        private const string DATA_FILE_NAME = "BootstrapperApplicationData.xml";
        private static readonly XNamespace DataNamespace = "http://schemas.microsoft.com/wix/2010/BootstrapperApplicationData";

        private Dictionary<string, Package> _packages;

        public PackagesControl(BootstrapperApplication bootstrapperApplication)
        {
            bootstrapperApplication.PlanPackageBegin += this.OnPlanPackageBegin;
        }

        public Dictionary<string, Package> Packages()
        {
            if (this._packages == null)
            {
                // CodeBase, not Location: the host may run a shadow copy of this assembly.
                string folder = Path.GetDirectoryName(new Uri(typeof(PackagesControl).Assembly.CodeBase).LocalPath);
                XElement data = XElement.Load(Path.Combine(folder, DATA_FILE_NAME));
                var prerequisites = new HashSet<string>(data.Elements(DataNamespace + "WixMbaPrereqInformation")
                    .Select(e => (string)e.Attribute("PackageId")));

                this._packages = data.Elements(DataNamespace + "WixPackageProperties")
                    .Select(e => new Package
                    {
                        Id = (string)e.Attribute("Package"),
                        DisplayName = (string)e.Attribute("DisplayName"),
                        Description = (string)e.Attribute("Description"),
                        IsPrerequisite = prerequisites.Contains((string)e.Attribute("Package"))
                    })
                    .ToDictionary(p => p.Id);
            }
            return this._packages;
        }

        private void OnPlanPackageBegin(object sender, PlanPackageBeginEventArgs e)
        {
            if (this.Packages().TryGetValue(e.PackageId, out Package package) && package.RequestState.HasValue)
            {
                e.State = package.RequestState.Value;
            }
        }
    }
}
