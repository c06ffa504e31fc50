using System;
using System.ServiceModel;
using System.Threading;

namespace Solberen.Marketing.Host
{
    /// <summary>
    /// Запускает сервис маркетинга по настройкам App.config и работает, пока процесс не остановят.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            using (var host = new ServiceHost(typeof(MarketingService)))
            {
                host.Open();

                foreach (var endpoint in host.Description.Endpoints)
                {
                    Console.WriteLine($"Solberen.Marketing: {endpoint.Address}");
                }

                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
