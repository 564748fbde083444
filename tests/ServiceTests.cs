/*
 * Runs the username service in-process against a throwaway registry and checks its TCP protocol
 * from loopback clients. Start rewrites the service's registry key from a per-test callback and
 * then starts the service through OnDebug, so each test's settings are read at start-up. Clients
 * send a 1 byte, a length byte and an ASCII address, and read back a length-prefixed JSON reply;
 * several requests may share one connection. The WMI lookups go through the System.Management
 * stub, fed by the hosts file that one test names in WMI_HOSTS. Each test stops the service in
 * finally so the next can bind its port.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using log4net;
using Microsoft.Win32;
using Xunit;

namespace CalraNix.Tests
{
    // The tests share port 5000, the registry key and the log level, so they run one at a time.
    public class ServiceTests
    {
        /// <summary>
        /// Deleted and recreated under LocalMachine by every Start, so no setting carries over from
        /// one test to the next.
        /// </summary>
        private const string KeyPath = @"SOFTWARE\Pridefen Networks\Pridefen Username Service";

        static ServiceTests()
        {
            // Mono keeps its registry in the folder this variable names; the static constructor
            // sets it before Start first touches Registry, giving each run a fresh, empty store.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "calranix-registry-" + Guid.NewGuid()));
        }

        private static Service1 Start(Action<RegistryKey> settings)
        {
            Registry.LocalMachine.DeleteSubKeyTree(KeyPath, false);
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(KeyPath))
            {
                settings(key);
            }
            Service1 service = new Service1();
            service.OnDebug();
            return service;
        }

        // Mono closes the listener a moment after Stop() returns.
        private static bool Stop(Service1 service, int port)
        {
            // The service counts as stopped only if a new connection to its port is then refused;
            // an accepted connection makes this return false.
            service.Stop();
            Thread.Sleep(500);
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    client.Connect(IPAddress.Loopback, port);
                }
            }
            catch (SocketException)
            {
                return true;
            }
            return false;
        }

        private static NetworkStream Connect(int port)
        {
            // A refused connect is retried every 100 ms while attempt is below 50, which gives the
            // listener about 5 seconds to come up; the 51st refusal fails the filter and
            // propagates.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    TcpClient client = new TcpClient();
                    client.Connect(IPAddress.Loopback, port);
                    client.ReceiveTimeout = 10000;
                    return client.GetStream();
                }
                catch (SocketException) when (attempt < 50)
                {
                    Thread.Sleep(100);
                }
            }
        }

        private static void Send(NetworkStream stream, string address)
        {
            byte[] request = new byte[] { 1, (byte)address.Length }.Concat(Encoding.ASCII.GetBytes(address)).ToArray();
            stream.Write(request, 0, request.Length);
        }

        private static string Receive(NetworkStream stream)
        {
            // The reply carries a one-byte length, so it holds at most 255 bytes; Read may return
            // fewer than asked, hence the loop.
            int length = stream.ReadByte();
            byte[] reply = new byte[length];
            for (int read = 0; read < length; )
            {
                read += stream.Read(reply, read, length - read);
            }
            return Encoding.UTF8.GetString(reply);
        }

        private static string Ask(NetworkStream stream, string address)
        {
            Send(stream, address);
            return Receive(stream);
        }

        [Fact]
        public void RejectsBadRequestsAndStopClosesThePort()
        {
            Service1 service = Start(key => { });
            try
            {
                NetworkStream stream = Connect(5000);
                Assert.Equal("{\"status\":500,\"message\":\"Not a valid IP address\"}", Ask(stream, "not-an-ip"));
                // A first byte other than 1 ends the session: the service closes the connection,
                // so the next read sees end of stream.
                stream.WriteByte(2);
                Assert.Equal(-1, stream.ReadByte());
            }
            finally
            {
                Assert.True(Stop(service, 5000));
            }
        }

        [Fact]
        public void LooksUpTheUserThroughWmi()
        {
            string hosts = Path.GetTempFileName();
            File.WriteAllText(hosts, "192.0.2.10 PRIDEFEN\\alice\n192.0.2.11 PRIDEFEN\\bob\n192.0.2.12\n");
            Environment.SetEnvironmentVariable("WMI_HOSTS", hosts);
            Service1 service = Start(key => { });
            try
            {
                NetworkStream stream = Connect(5000);
                Assert.Equal("{\"status\":200,\"message\":\"PRIDEFEN\\\\alice\"}", Ask(stream, "192.0.2.10"));
                Assert.Equal("{\"status\":200,\"message\":\"PRIDEFEN\\\\bob\"}", Ask(stream, "192.0.2.11"));
                Assert.Equal("{\"status\":500,\"message\":\"No user logged on at that address\"}", Ask(stream, "192.0.2.12"));
                // Only the status is checked for the unlisted host.
                Assert.StartsWith("{\"status\":500,", Ask(stream, "192.0.2.13"));
                stream.Close();
            }
            finally
            {
                Stop(service, 5000);
            }
        }

        [Fact]
        public void PortNumberMovesTheListenerAndDebugTurnsOnDebugLogging()
        {
            // Cast to the hierarchy Logger so its own Level can be read and, in finally, reset to
            // null, letting later tests inherit the parent level again.
            log4net.Repository.Hierarchy.Logger pridefen = (log4net.Repository.Hierarchy.Logger)LogManager.GetLogger("com.pridefen").Logger;
            Service1 service = Start(key =>
            {
                key.SetValue("PortNumber", 5001, RegistryValueKind.DWord);
                key.SetValue("Debug", "yes");
            });
            try
            {
                Assert.NotNull(Ask(Connect(5001), "not-an-ip"));
                Assert.Equal(log4net.Core.Level.Debug, pridefen.Level);
            }
            finally
            {
                Stop(service, 5001);
                pridefen.Level = null;
            }
        }

        [Fact]
        public void PortNumberOfAnotherKindIsIgnored()
        {
            // A string value is stored as RegistryValueKind.String, not a DWord, and the listener
            // is expected to stay on 5000.
            Service1 service = Start(key => key.SetValue("PortNumber", "5001"));
            try
            {
                Assert.NotNull(Ask(Connect(5000), "not-an-ip"));
            }
            finally
            {
                Stop(service, 5000);
            }
        }

        [Fact]
        public void MaxThreadsMakesTheNextConnectionWait()
        {
            Service1 service = Start(key => key.SetValue("MaxThreads", 1, RegistryValueKind.DWord));
            try
            {
                NetworkStream first = Connect(5000);
                Assert.NotNull(Ask(first, "not-an-ip"));
                NetworkStream second = Connect(5000);
                Send(second, "not-an-ip");
                // With one worker busy on the first connection, the second request must get no
                // reply in 1.5 seconds.
                Thread.Sleep(1500);
                Assert.False(second.DataAvailable);
                // A request with an empty address on the first connection is expected to free the
                // only worker, after which the second connection is answered.
                first.WriteByte(1);
                first.WriteByte(0);
                Assert.NotNull(Receive(second));
                second.WriteByte(1);
                second.WriteByte(0);
                // Gives the service time to act on the second connection's empty request before
                // Stop runs.
                Thread.Sleep(2000);
            }
            finally
            {
                Stop(service, 5000);
            }
        }
    }
}
