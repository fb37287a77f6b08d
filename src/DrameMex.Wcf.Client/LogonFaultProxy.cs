using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.ServiceModel;
using System.ServiceModel.Security;

namespace DrameMex.Wcf.Client
{
    /// <summary>
    /// Passes each call on to the channel, and turns a logon that the service refused into the
    /// MessageSecurityException that the callers catch, with the fault inside.
    /// </summary>
    internal class LogonFaultProxy<TChannel> : RealProxy
    {
        private const string InvalidLogonCredentials = "InvalidLogonCredentials";
        private readonly TChannel _channel;

        public LogonFaultProxy(TChannel channel)
            : base(typeof(TChannel))
        {
            _channel = channel;
        }

        public override IMessage Invoke(IMessage message)
        {
            var call = (IMethodCallMessage)message;
            try
            {
                var result = call.MethodBase.Invoke(_channel, call.InArgs);
                return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
            }
            catch (TargetInvocationException ex)
            {
                var exception = ex.InnerException;
                if (exception is FaultException fault && fault.Code.Name == InvalidLogonCredentials)
                {
                    exception = new MessageSecurityException(fault.Message, fault);
                }

                return new ReturnMessage(exception, call);
            }
        }
    }
}
