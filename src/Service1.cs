/*
 * Hosts the lookup server as a Windows service. OnStart creates a server and runs its blocking
 * start loop on a thread of its own, so the service control manager gets a prompt return. OnStop
 * calls stop, which closes the listener and ends that loop.
 */
using System;
using System.Net.Sockets;
using System.Diagnostics;
using System.ServiceProcess;
using System.Management;
using System.Threading;

namespace CalraNix
{
    public partial class Service1 : ServiceBase
    {
        private server theServer;
        private Thread serverThread;
        private string me = "Pridefen Username Service";

        public Service1()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Lets the service run outside the service control manager; args can be null because
        /// OnStart does not read it.
        /// </summary>
        public void OnDebug()
        {
            OnStart(null);
        }
        protected override void OnStart(string[] args)
        {
            try
            {
                theServer = new server();
                serverThread = new Thread(theServer.start);
                serverThread.Start();
            }
            catch(Exception e)
            {
                // Startup failures go to the Application event log under the service's own name,
                // and that source is created on first use.
                if (!EventLog.SourceExists(me)) {
                    EventLog.CreateEventSource(me,  "Application");
                }
                EventLog.WriteEntry(me, e.Message);
            }
        }

        protected override void OnStop()
        {
            theServer.stop();
        }
    }
}
