// Stand-in for System.ServiceProcess (the Windows service manager), which Mono does not implement.
// Only the members Form1 calls. The services belong to the SQL Server stand-in (stubs/sqlserver.py),
// so each call asks it: one text datagram to 127.0.0.1 UDP 1434, one reply.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1, StartPending, StopPending, Running, ContinuePending, PausePending, Paused
    }

    public class ServiceController
    {
        readonly string name;

        public ServiceController(string name)
        {
            this.name = name;
        }

        public ServiceControllerStatus Status
        {
            get { return Parse(ServiceManager.Ask("status " + name)); }
        }

        public void Start()
        {
            ServiceManager.Ask("start " + name);
        }

        public void Stop()
        {
            ServiceManager.Ask("stop " + name);
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime end = DateTime.UtcNow + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.UtcNow >= end)
                {
                    throw new TimeoutException("Time out has expired and the operation has not been completed.");
                }
                Thread.Sleep(250);
            }
        }

        static ServiceControllerStatus Parse(string status)
        {
            return (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), status);
        }
    }

    // the one datagram exchange with the SQL Server stand-in, shared with the WMI stand-in
    static class ServiceManager
    {
        public static string Ask(string command)
        {
            using (UdpClient udp = new UdpClient())
            {
                udp.Client.ReceiveTimeout = 5000;
                byte[] request = Encoding.UTF8.GetBytes(command);
                IPEndPoint from = new IPEndPoint(IPAddress.Loopback, 1434);
                udp.Send(request, request.Length, from);
                string reply = Encoding.UTF8.GetString(udp.Receive(ref from));
                if (reply.StartsWith("error "))
                {
                    throw new InvalidOperationException(reply.Substring(6));
                }
                return reply;
            }
        }
    }
}
