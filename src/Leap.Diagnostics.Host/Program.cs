using System;
using System.ServiceModel;
using System.Threading;

namespace Leap.Diagnostics.Host
{
    /// <summary>
    /// Hosts the exception logging service, as App.config sets it up, until the process is stopped.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            using (ServiceHost host = new ServiceHost(typeof(Leap.Diagnostics.Service.ExceptionLogger)))
            {
                host.Open();
                Console.WriteLine("Exception logging service listening on " + host.Description.Endpoints[0].Address);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
