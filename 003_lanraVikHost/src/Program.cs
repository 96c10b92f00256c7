using System;
using System.ServiceModel;
using System.ServiceModel.Description;

namespace lanraVik.Host
{
    /// <summary>
    /// Hosts the lanraVik service as configured in App.config until Enter is pressed.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            using (ServiceHost host = new ServiceHost(typeof(lanraVik.Service.Service)))
            {
                host.Open();
                foreach (ServiceEndpoint endpoint in host.Description.Endpoints)
                {
                    Console.WriteLine("lanraVik listens on " + endpoint.Address.Uri);
                }
                Console.WriteLine("Press Enter to stop.");
                Console.ReadLine();
            }
        }
    }
}
