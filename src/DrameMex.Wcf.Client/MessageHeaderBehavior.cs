/*
 * One instance acts as both the endpoint behavior and the message inspector. When the channel
 * factory applies the behavior, ApplyClientBehavior registers the same instance as an inspector.
 * From then on, BeforeSendRequest adds a header from the callback to each outgoing request. The
 * interfaces' other members do nothing.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using DrameMex.Wcf.Common;

namespace DrameMex.Wcf.Client
{
    /// <summary>
    /// Adds the DrameMexWcfMessageHeader to each request.
    /// </summary>
    internal class MessageHeaderBehavior : IEndpointBehavior, IClientMessageInspector
    {
        private readonly Func<DrameMexWcfMessageHeader> _createHeader;

        public MessageHeaderBehavior(Func<DrameMexWcfMessageHeader> createHeader)
        {
            _createHeader = createHeader;
        }

        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
        }

        public void AfterReceiveReply(ref Message reply, object correlationState)
        {
        }

        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
            clientRuntime.MessageInspectors.Add(this);
        }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
        }

        /// <summary>
        /// The callback runs once per request, so each header holds the values current at send
        /// time. Returning null passes no correlation state to AfterReceiveReply.
        /// </summary>
        public object BeforeSendRequest(ref Message request, IClientChannel channel)
        {
            request.Headers.Add(MessageHeader.CreateHeader(DrameMexWcfMessageHeader.HeaderName,
                DrameMexWcfMessageHeader.HeaderNamespace, _createHeader()));
            return null;
        }

        public void Validate(ServiceEndpoint endpoint)
        {
        }
    }
}
