/*
 * Opens the real WCF ServiceHost for MarketingService from its configuration and calls it through
 * a client channel. A successful sale goes over the wire, and a service-side refusal reaches the
 * client as a FaultException that carries the service's message text unchanged.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Description;
using Solberen.Marketing;
using Xunit;

namespace Solberen.Tests
{
    public class HostTests
    {
        /// <summary>The host's ServiceHost from its App.config, called by a client with the same binding.</summary>
        [Fact]
        public void TheHostedService_SellsAndReturnsTheCodesMessageAsAFault()
        {
            var w = new World();
            var partner = w.Partner(balance: 100);
            // This product is inserted outside the price list, so selling it takes the failure
            // path.
            var missing = w.Insert(1, "Товар", ("Название", "Кофе"));
            var host = new ServiceHost(typeof(MarketingService));
            host.Open();
            try
            {
                // The client reuses the first configured endpoint's binding and address, so both
                // ends agree without separate client configuration.
                ServiceEndpoint endpoint = host.Description.Endpoints[0];
                var factory = new ChannelFactory<IMarketing>(endpoint.Binding, endpoint.Address);
                var marketing = factory.CreateChannel();

                var sale = marketing.ОформитьПродажу(w.Warehouse, partner, w.Product, DateTime.Now, "test");
                var fault = Assert.ThrowsAny<FaultException>(() => marketing.ОформитьПродажу(w.Warehouse, partner, missing, DateTime.Now, "test"));

                Assert.Equal(partner, w.Get<uint>(sale, "СсылкаНаКонтрагента"));
                // The partner started with 100, and the sale debited the 30 price-list price,
                // leaving 70.
                Assert.Equal(70M, w.Get<decimal>(partner, World.Inner));
                Assert.Equal("Товар отсутствует в прайс-листе!", fault.Message);
                factory.Close();
            }
            finally
            {
                // Closing in finally releases the listening endpoint even when an assertion fails
                // first.
                host.Close();
            }
        }
    }
}
