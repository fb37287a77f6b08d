using System;
using System.ServiceModel;
using DrameMex.Wcf.Common;

namespace DrameMex.Wcf.Client
{
    /// <summary>
    /// A client of one of the maker's services, built from the app.config endpoint of its contract.
    /// Every call carries the DrameMexWcfMessageHeader that the callback makes.
    /// </summary>
    public abstract class ServiceProxy<TChannel> : IDisposable where TChannel : class
    {
        private readonly TChannel _channel;
        private readonly ChannelFactory<TChannel> _channelFactory;

        protected ServiceProxy(Func<DrameMexWcfMessageHeader> createHeader)
        {
            _channelFactory = new ChannelFactory<TChannel>("*");
            _channelFactory.Endpoint.Behaviors.Add(new MessageHeaderBehavior(createHeader ?? DrameMexWcfMessageHeader.CreateDefaultHeader));
            _channel = _channelFactory.CreateChannel();
            ClientChannel = (TChannel)new LogonFaultProxy<TChannel>(_channel).GetTransparentProxy();
        }

        public TChannel ClientChannel { get; }

        public Uri ServiceUri => _channelFactory.Endpoint.Address.Uri;

        public void Dispose()
        {
            // A faulted channel can't be closed, only aborted.
            var channel = (ICommunicationObject)_channel;
            try
            {
                if (channel.State == CommunicationState.Faulted)
                {
                    channel.Abort();
                }
                else
                {
                    channel.Close();
                }
            }
            catch
            {
                channel.Abort();
            }

            try
            {
                _channelFactory.Close();
            }
            catch
            {
                _channelFactory.Abort();
            }
        }
    }
}
