// Self-host console of the epbws web service (IIS can't be had here): a ServiceHost for
// ClientService.epbws with the endpoint (address, basicHttpBinding) of App.config's
// system.serviceModel. Runs until Enter, or until killed when standard input is not a terminal.
using System;
using System.ServiceModel;
using System.Threading;

namespace ClientServiceHost
{
    public static class Program
    {
        public static void Main()
        {
            using (var host = new ServiceHost(typeof(ClientService.epbws)))
            {
                host.Open();
                foreach (var endpoint in host.Description.Endpoints)
                    Console.WriteLine("epbws listening on " + endpoint.Address.Uri);

                if (Console.IsInputRedirected)
                    new ManualResetEvent(false).WaitOne();
                else
                    Console.ReadLine();
                host.Close();
            }
        }
    }
}
