/*
 * Answers TCP requests that name an IP address with the Windows user logged on at that machine.
 * start reads settings from the registry, listens, and hands each accepted client to a thread-pool
 * worker, addressLookup. The worker reads length-prefixed requests and replies until the client
 * ends. identifyUser queries WMI on the remote machine and returns a serialized Response. The
 * threads field is shared across these threads as a count of free worker slots, and stop ends the
 * accept loop by closing the listener.
 */
using log4net;
using Microsoft.Win32;
using System;
using System.Management;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Linq;
using System.Web.Script.Serialization;

namespace CalraNix
{
    class server
    {
        private static readonly ILog logger = LogManager.GetLogger("com.pridefen");
        /// <summary>
        /// Free worker slots. start waits while this is zero or less and takes one slot per
        /// accepted connection; each worker gives its slot back when it finishes.
        /// </summary>
        private int threads = 30;
        private int protocolVersion = 1;
        /// <summary>
        /// Milliseconds (two minutes) a worker waits for request bytes before the read throws and
        /// the connection is dropped.
        /// </summary>
        private int streamReadTimeout = 120000;
        private int backlog = 30;
        /// <summary>
        /// Volatile because stop sets it on the service thread while the wait loop in start reads
        /// it on the server thread.
        /// </summary>
        private volatile bool stopping = false;

        private TcpListener listener;

        public void start()
        {
            int portNumber = 5000;

            logger.Info("Server starting...");

            try
            {
                // All settings are optional. A missing key, or a value of the wrong type or out of
                // range, keeps the defaults (port 5000, 30 slots, backlog 30).
                RegistryKey config = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Pridefen Networks\Pridefen Username Service");
                if (null != config)
                {
                    object val = config.GetValue("PortNumber");
                    if (null != val && RegistryValueKind.DWord == config.GetValueKind("PortNumber"))
                    {
                        portNumber = (int)val;
                    }
                    val = config.GetValue("MaxThreads");
                    if (null != val && RegistryValueKind.DWord == config.GetValueKind("MaxThreads") && (int)val > 0)
                    {
                        threads = (int)val;
                    }
                    val = config.GetValue("MaxBacklog");
                    if (null != val && RegistryValueKind.DWord == config.GetValueKind("MaxBacklog") && (int)val >= 0)
                    {
                        backlog = (int)val;
                    }
                    // The presence of the Debug value, any type, activates debug logging
                    if (null != config.GetValue("Debug"))
                    {
                        ((log4net.Repository.Hierarchy.Logger)logger.Logger).Level = log4net.Core.Level.Debug;
                    }
                    config.Close();
                }
            }
            catch (Exception e)
            {
                // A registry failure is logged but does not stop startup; values read before the
                // error are kept.
                logger.ErrorFormat("Failed to access registry: {0}", e.Message);
            }
            logger.InfoFormat("Listening on port {0} using {1} threads with a permitted backlog of {2} connections", portNumber, threads, backlog);

            try
            {
                listener = new TcpListener(IPAddress.Any, portNumber);
                listener.Start(backlog);

                while (true)
                {
                    // While every slot is in use, poll once a second until a worker frees one or
                    // stop is called.
                    while (threads <= 0 && !stopping)
                    {
                        Thread.Sleep(1000);
                    }

                    // Blocks until a client connects. Once stop closes the listener socket this
                    // throws, and the catch below ends start.
                    TcpClient client = listener.AcceptTcpClient();
                    logger.Debug("New connection received");
                    // Lock just this connection into one thread
                    Interlocked.Decrement(ref threads);
                    ThreadPool.QueueUserWorkItem(addressLookup,client);
                }
            }
            catch (Exception e)
            {
                logger.ErrorFormat("Exception polling socket: {0}", e.Message);
            }
        }

        public void stop()
        {
            stopping = true;
            Interlocked.Exchange(ref threads, 0);
            if (null != listener)
            {
                // Closing the underlying socket is what unblocks AcceptTcpClient in start.
                listener.Server.Close();
            }
        }

        /// <summary>
        /// Serialized to JSON by identifyUser: status 200 with the user name, or 500 with an error
        /// text.
        /// </summary>
        public class Response
        {
            public int status;
            public string message;
        }

        private void addressLookup(Object stateInfo)
        {
            TcpClient client = (TcpClient)stateInfo;
            // Built once so that every log line for this connection carries the client's address
            // and port.
            string id = string.Format("{0} port {1}", ((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString(), ((IPEndPoint)client.Client.RemoteEndPoint).Port);
            NetworkStream stream = null;

            logger.DebugFormat("Commencing connection from {0}", id);
            try
            {
                stream = client.GetStream();
                // Simple, dirty datagram IO, because we know how much data we're sending/receiving
                byte[] bytes = new byte[client.ReceiveBufferSize];

                stream.ReadTimeout = streamReadTimeout;

                // Service multiple requests until the client disconnects or we encounter an error
                while (true)
                {
                    // Each request is a version byte, a length byte, then that many bytes of ASCII
                    // address text; for example, version 1, length 11, then 11 address characters.
                    // End of stream (-1) passes this check and is caught by the length read below.
                    int protocol = stream.ReadByte();
                    if (protocol > protocolVersion)
                    {
                        throw new ApplicationException(String.Format("Received version {0}, but only support <= {1}", protocol, protocolVersion));
                    }

                    int bytesRemaining = stream.ReadByte();
                    // Zero size, client has closed
                    if (0 == bytesRemaining)
                    {
                        break;
                    }
                    if (-1 == bytesRemaining)
                    {
                        throw new ApplicationException("Socket lost reading preamble");
                    }

                    // Now read the rest
                    int bytesRead = 0;
                    // Read may return fewer bytes than asked for, so keep reading until the
                    // announced length has arrived. A return of 0 means the peer closed
                    // mid-request.
                    while (bytesRemaining > 0)
                    {
                        int n = stream.Read(bytes, bytesRead, bytesRemaining);

                        if (0 == n)
                        {
                            throw new ApplicationException("Socket lost reading IP address");
                        }

                        bytesRead += n;
                        bytesRemaining -= n;
                    }
                    // Lookup the IP address and return it as JSON
                    string response = identifyUser(Encoding.ASCII.GetString(bytes.Take(bytesRead).ToArray()));

                    // Send a response prefixed with the length
                    byte[] reply = Encoding.UTF8.GetBytes(response);
                    // The length goes out as one byte, so a reply must be at most 255 bytes. A
                    // longer one makes Convert.ToByte throw, and the connection ends through the
                    // catch below.
                    stream.WriteByte(Convert.ToByte(reply.Length));
                    stream.Write(reply, 0, reply.Length);

                }
                stream.Close();
            }
            catch (Exception e)
            {
                // Every failure, including a read timeout, lands here and closes the connection.
                logger.ErrorFormat("Exception talking to {0}: {1}", id, e.Message);
                try
                {
                    // If GetStream itself failed, stream is null, and the resulting exception is
                    // swallowed here as well.
                    stream.Close();
                }
                catch (Exception)
                {
                    // Ignore, ended up closing twice
                }
            }
            // Reached on both normal and failed exits, returning the slot that start took for this
            // connection.
            Interlocked.Increment(ref threads);
            logger.DebugFormat("Completed connection from {0}", id);
        }

        private string identifyUser(string ip)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            // Returned as is only if nothing below replaces it.
            Response response = new Response { status = 500, message = "The impossible just happened" };
            try
            {
                IPAddress address;
                if (!IPAddress.TryParse(ip, out address))
                {
                    throw new ApplicationException("Not a valid IP address");
                }
                // Connect reaches the cimv2 namespace on the target machine using the identity the
                // service runs as, so that account needs remote WMI access there.
                string scopeurl = @"\\" + address.ToString() + @"\root\cimv2";
                logger.DebugFormat("Mapping using scope {0}", scopeurl);
                ManagementScope scope = new ManagementScope(scopeurl);
                
                scope.Connect();
                ObjectQuery query = new ObjectQuery(
                    "SELECT UserName FROM Win32_ComputerSystem");

                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query))
                using (ManagementObjectCollection queryCollection = searcher.Get())
                {
                    // Exactly one computer-system row is expected; any other count becomes a 500
                    // reply naming the count.
                    if (1 == queryCollection.Count)
                    {
                        foreach (ManagementObject m in queryCollection)
                        {
                            using (m)
                            {
                                // A null UserName means no interactive user is logged on, which is
                                // reported as an error rather than as an empty name.
                                if (null == m["UserName"])
                                {
                                    throw new ApplicationException("No user logged on at that address");
                                }
                                response = new Response { status = 200, message = m["UserName"].ToString() };
                            }
                        }
                    }
                    else
                    {
                        throw new ApplicationException(queryCollection.Count.ToString() + " users at that address");
                    }
                }

            }
            catch (Exception e)
            {
                // Logged only at debug level; the client receives the error text in the reply.
                logger.DebugFormat("Mapping failed: {0}", e.Message);
                response = new Response { status = 500, message = e.Message };
                // The reply's length is sent in one byte: shorten a long message until the reply fits
                while (Encoding.UTF8.GetByteCount(serializer.Serialize(response)) > byte.MaxValue)
                {
                    // For example, a 300-byte serialized reply loses one character per pass until
                    // it is 255 bytes or less.
                    response.message = response.message.Substring(0, response.message.Length - 1);
                }
            }
            return serializer.Serialize(response);
        }
    }
}
