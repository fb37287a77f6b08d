using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel.Configuration;
using System.Xml.Linq;
using Xunit;

namespace MadLinkDataUpdater.Tests
{
    /// <summary>
    /// The stand-in server on a free localhost port, with the data given, and the program's
    /// service endpoints pointed at it.
    /// </summary>
    internal sealed class StandInServer : IDisposable
    {
        private readonly MadLinkServer.Server _server;

        public StandInServer(XElement data)
        {
            Assert.NotNull(TestEnvironment.DataPath);
            var dataFilePath = Path.Combine(TestEnvironment.DataPath, Guid.NewGuid().ToString("N") + ".xml");
            data.Save(dataFilePath);

            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            _server = new MadLinkServer.Server(dataFilePath, port);
            _server.Start();
            PointEndpointsAt(_server.BaseAddress);
        }

        public MadLinkServer.Server Server => _server;

        public void Dispose()
        {
            _server.Dispose();
        }

        private static void PointEndpointsAt(Uri baseAddress)
        {
            // The section that the service model reads is changed in memory; it keeps the
            // section it loaded at the first call.
            var client = (ClientSection)ConfigurationManager.GetSection("system.serviceModel/client");
            foreach (ChannelEndpointElement endpoint in client.Endpoints)
            {
                endpoint.Address = new Uri(baseAddress, endpoint.Name);
            }
        }
    }
}
