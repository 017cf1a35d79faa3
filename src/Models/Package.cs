using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace IxtaTia.Models
{
    /// <summary>
    /// A package of the bundle. RequestState is null until the UI asks for a state of its own.
    /// </summary>
    public class Package
    {
        public string Id { get; set; }

        public string DisplayName { get; set; }

        public string Description { get; set; }

        public bool IsPrerequisite { get; set; }

        public RequestState? RequestState { get; set; }
    }
}
