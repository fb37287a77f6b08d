// A stand-in for the maker's servers, which can't be had: the hosts of the four services, all on
// one localhost port.
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Xml.Linq;
using DrameMex.Answer.Logging.Submission;
using DrameMex.MadLink.Core.Interfaces;

namespace MadLinkServer
{
    public class Server : IDisposable
    {
        private readonly List<ServiceHost> _hosts = new List<ServiceHost>();
        private UpdateFileServer _updateFileServer;

        public Server(string dataFilePath, int port)
        {
            Data = XDocument.Load(dataFilePath).Root;
            BaseAddress = new Uri($"http://localhost:{port}/");
        }

        public Uri BaseAddress { get; }

        public DataUpdaterService DataUpdaterService { get; private set; }

        public LogSubmissionService LogSubmissionService { get; private set; }

        public MadLinkService MadLinkService { get; private set; }

        public ProgramUpdateService ProgramUpdateService { get; private set; }

        /// <summary>
        /// The data file's root element; the services read it and keep what clients save in
        /// memory.
        /// </summary>
        public XElement Data { get; }

        public void Dispose()
        {
            _updateFileServer?.Dispose();
            foreach (var host in _hosts)
            {
                try
                {
                    host.Close();
                }
                catch
                {
                    host.Abort();
                }
            }
        }

        public void Start()
        {
            AddHost<IProgramUpdateService>(ProgramUpdateService = new ProgramUpdateService(this), "ProgramUpdateService");
            AddHost<ILogSubmissionService>(LogSubmissionService = new LogSubmissionService(this), "LogSubmissionService");
            AddHost<IDataUpdaterService>(DataUpdaterService = new DataUpdaterService(this), "DataUpdaterService");
            AddHost<IMadLinkService>(MadLinkService = new MadLinkService(this), "MadLinkService");
            _updateFileServer = new UpdateFileServer(this);
        }

        private void AddHost<TContract>(object service, string name)
        {
            var host = new ServiceHost(service);
            host.Description.Behaviors.Find<ServiceBehaviorAttribute>().InstanceContextMode = InstanceContextMode.Single;
            host.AddServiceEndpoint(typeof(TContract), new BasicHttpBinding { MaxReceivedMessageSize = 64 * 1024 * 1024 }, new Uri(BaseAddress, name));
            host.Open();
            _hosts.Add(host);
        }
    }
}
