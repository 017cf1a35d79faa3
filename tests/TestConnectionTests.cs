/*
 * Runs TestConnectionViewModel against SqlServerStandIn on a local port. Each test checks the
 * result raised through ConnectionTestCompleted and, where relevant, the view model's Message for
 * the login that was given.
 */
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using IxtaTia.Models;
using IxtaTia.Stubs;
using IxtaTia.ViewModels;
using Xunit;

namespace IxtaTia.Tests
{
    public class TestConnectionTests
    {
        /// <summary>
        /// ServerName uses the "host,port" form so the client reaches the chosen port. Awaiting the
        /// TaskCompletionSource catches the result whether the event fires before or after
        /// StartTest returns.
        /// </summary>
        private static async Task<(bool, string)> RunTest(int port, string password)
        {
            var args = new DatabaseConnectionArgs { ServerName = "127.0.0.1," + port, InitialCatalog = "Sales", Username = "installer", Password = password };
            using (var viewModel = new TestConnectionViewModel(args, "SELECT 1"))
            {
                var completed = new TaskCompletionSource<bool>();
                viewModel.ConnectionTestCompleted += (sender, success) => completed.SetResult(success);
                await viewModel.StartTest();
                return (await completed.Task, viewModel.Message);
            }
        }

        [Fact]
        public async Task RightLoginAndDatabaseSucceed()
        {
            // The password contains a semicolon, so success shows it reached the server intact;
            // the listening port is read back from server.Port.
            using (var server = new SqlServerStandIn(0, "installer", "p@ss;w0rd", "Sales"))
            {
                Assert.True((await RunTest(server.Port, "p@ss;w0rd")).Item1);
            }
        }

        [Fact]
        public async Task WrongPasswordFailsWithTheServersMessage()
        {
            using (var server = new SqlServerStandIn(0, "installer", "p@ss;w0rd", "Sales"))
            {
                var (success, message) = await RunTest(server.Port, "wrong");
                Assert.False(success);
                Assert.Contains("Login failed for user 'installer'.", message);
            }
        }

        [Fact]
        public async Task NothingListeningFails()
        {
            // Binding port 0 lets the system pick a free port, and stopping the listener right
            // away leaves nothing answering on it when the test connects.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            Assert.False((await RunTest(port, "p@ss;w0rd")).Item1);
        }
    }
}
