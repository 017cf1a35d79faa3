namespace IxtaTia.Models
{
    /// <summary>
    /// The connection details that the database page hands to the connection test.
    /// </summary>
    public class DatabaseConnectionArgs
    {
        public string ServerName { get; set; }

        public string InitialCatalog { get; set; }

        public string Username { get; set; }

        public string Password { get; set; }

        public bool IntegratedSecurity { get; set; }

        public bool Encryption { get; set; }

        public bool ConnectToExistingDatabase { get; set; }

        public bool CreateDatabase { get; set; }
    }
}
