// A stand-in for the maker's servers, which can't be had: what every service of it does on each
// call, reading the DrameMexWcfMessageHeader, refusing blocked machines and bad logons.
using System;
using System.Linq;
using System.ServiceModel;
using System.Xml.Linq;
using DrameMex.MadLink.Core.SupportingTypes.Faults;
using DrameMex.Wcf.Common;

namespace MadLinkServer
{
    public abstract class ServiceBase
    {
        protected ServiceBase(Server server)
        {
            Server = server;
        }

        protected Server Server { get; }

        protected static DrameMexWcfMessageHeader Header
        {
            get
            {
                var headers = OperationContext.Current?.IncomingMessageHeaders;
                var index = headers?.FindHeader(DrameMexWcfMessageHeader.HeaderName, DrameMexWcfMessageHeader.HeaderNamespace) ?? -1;
                return index < 0 ? new DrameMexWcfMessageHeader() : headers.GetHeader<DrameMexWcfMessageHeader>(index);
            }
        }

        /// <summary>
        /// The Machine element of the data file for this id, or null.
        /// </summary>
        protected XElement FindMachine(Guid? machineId)
        {
            return Server.Data.Elements("Machine").FirstOrDefault(m => machineId != null && (Guid?)m.Attribute("MachineId") == machineId);
        }

        /// <summary>
        /// Prints the call, and refuses a machine that the data marks blocked.
        /// </summary>
        protected void BeginCall(string operation, object detail = null)
        {
            var header = Header;
            Console.WriteLine($"{DateTime.Now:HH:mm:ss} {operation}{(detail == null ? null : ": " + detail)} [machine {header.MachineId}, version {header.ApplicationVersion}{(header.UserName == null ? null : ", user " + header.UserName)}]");
            if ((bool?)FindMachine(header.MachineId)?.Attribute("IsBlocked") == true)
            {
                throw new FaultException<MadLinkFault>(new MadLinkFault { IsMachineBlocked = true, Message = "This machine is blocked." }, "This machine is blocked.");
            }
        }

        /// <summary>
        /// The User element whose logon the header carries; a wrong pair is refused with the fault
        /// code InvalidLogonCredentials.
        /// </summary>
        protected XElement GetLoggedOnUser()
        {
            var header = Header;
            var user = Server.Data.Elements("User").FirstOrDefault(u =>
                string.Equals((string)u.Attribute("LoginEmailAddress"), header.UserName, StringComparison.OrdinalIgnoreCase) &&
                (string)u.Attribute("PasswordHash") == header.PasswordHash);
            if (user == null)
            {
                Console.WriteLine($"  refused logon of {header.UserName}");
                throw new FaultException<MadLinkFault>(new MadLinkFault { Message = "Invalid logon credentials." },
                    new FaultReason("Invalid logon credentials."), new FaultCode("InvalidLogonCredentials"));
            }

            return user;
        }
    }
}
