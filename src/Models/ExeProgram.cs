namespace IxtaTia.Models
{
    /// <summary>
    /// A program that the bundle offers to run after the install.
    /// </summary>
    public class ExeProgram
    {
        public string CheckBoxText { get; set; }

        public bool IsChecked { get; set; }

        public string Path { get; set; }

        public string ExeParameters { get; set; }

        public bool RunAsAdministrator { get; set; }

        public bool IsVisibleToUser { get; set; }

        public string AutomationId { get; set; }
    }
}
