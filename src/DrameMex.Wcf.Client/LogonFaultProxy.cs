using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.ServiceModel;
using System.ServiceModel.Security;
using System.Threading;

namespace DrameMex.Wcf.Client
{
    /// <summary>
    /// Passes each call on to the channel, and turns a logon that the service refused into the
    /// MessageSecurityException that the callers catch, with the fault inside. The call runs
    /// without the caller's synchronization context: on Mono a call made on the window thread
    /// otherwise waits for that thread, which is blocked in the call, until it times out.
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
            var synchronizationContext = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(null);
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
            finally
            {
                SynchronizationContext.SetSynchronizationContext(synchronizationContext);
            }
        }
    }
}
