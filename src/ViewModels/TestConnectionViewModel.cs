using System;
using System.Data.SqlClient;
using System.Threading.Tasks;
using IxtaTia.Models;

namespace IxtaTia.ViewModels
{
    /// <summary>
    /// Connects with the details of the database page and runs the bundle's test SQL, off the UI
    /// thread, then reports the result through ConnectionTestCompleted.
    /// </summary>
    public class TestConnectionViewModel : ViewModelBase, IDisposable
    {
        private readonly SqlConnection _connection;
        private readonly string _testCommand;
        private bool _disposed;

        public TestConnectionViewModel(DatabaseConnectionArgs args, string testCommand)
        {
            var builder = new SqlConnectionStringBuilder
            {
                DataSource = args.ServerName,
                InitialCatalog = args.CreateDatabase ? "master" : args.InitialCatalog,
                IntegratedSecurity = args.IntegratedSecurity,
                Encrypt = args.Encryption
            };
            if (!args.IntegratedSecurity)
            {
                builder.UserID = args.Username;
                builder.Password = args.Password;
            }
            this._connection = new SqlConnection(builder.ConnectionString);
            this._testCommand = testCommand;
        }

        public event EventHandler<bool> ConnectionTestCompleted;

        public bool ClosedByUser { get; set; }

        private string _message;
        public string Message
        {
            get => this._message;
            private set
            {
                this._message = value;
                this.OnPropertyChanged("Message");
            }
        }

        public Task StartTest()
        {
            return Task.Run(() => this.Test());
        }

        private void Test()
        {
            bool success = false;
            try
            {
                this._connection.Open();
                using (var command = new SqlCommand(this._testCommand, this._connection))
                {
                    command.ExecuteNonQuery();
                }
                this.Message = "The connection succeeded.";
                success = true;
            }
            catch (Exception e)
            {
                this.Message = e.Message;
            }

            if (!this._disposed)
            {
                this.ConnectionTestCompleted?.Invoke(this, success);
            }
        }

        public void Dispose()
        {
            this._disposed = true;
            this._connection.Dispose();
        }
    }
}
