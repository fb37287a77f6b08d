using System;
using System.ServiceModel;
using System.ServiceModel.Security;
using System.Xml.Linq;
using DrameMex.MadLink.Client.Infrastructure.Services;
using DrameMex.MadLink.Core.SupportingTypes.Faults;
using DrameMex.Wcf.Common;
using Xunit;

namespace MadLinkDataUpdater.Tests
{
    public class ServicePlumbingTests
    {
        /// <summary>
        /// New ids for each run, so they cannot clash with records left by other tests.
        /// </summary>
        private static readonly Guid BlockedMachineId = Guid.NewGuid();
        private static readonly Guid ReplacedMachineId = Guid.NewGuid();

        private static XElement CreateData() => new XElement("MadLinkServer",
            new XElement("User", new XAttribute("UserId", 1), new XAttribute("LoginEmailAddress", "user@example.com"), new XAttribute("PasswordHash", "hash"),
                new XElement("Account", new XAttribute("AccountNumber", 42))),
            new XElement("Machine", new XAttribute("MachineId", BlockedMachineId), new XAttribute("IsBlocked", true)),
            new XElement("Machine", new XAttribute("MachineId", ReplacedMachineId), new XAttribute("IsNewMachineIdRequired", true)));

        [Fact]
        public void Proxies_ReachTheStandIn_AndItsErrorsArriveAsTheCallersExpect()
        {
            using (var server = new StandInServer(CreateData()))
            {
                DrameMexWcfMessageHeader.GetMachineIdCallback = () => ReplacedMachineId;
                using (var proxy = new ProgramUpdateServiceProxy())
                {
                    Assert.True(proxy.ClientChannel.IsNewMachineIdRequired(ReplacedMachineId));
                }

                using (var proxy = new MadLinkServiceProxy("user@example.com", "wrong", null))
                {
                    // A wrong password arrives as a MessageSecurityException whose inner
                    // FaultException carries the code InvalidLogonCredentials.
                    var exception = Assert.Throws<MessageSecurityException>(() => proxy.ClientChannel.GetAccountList(1));
                    Assert.Equal("InvalidLogonCredentials", ((FaultException)exception.InnerException).Code.Name);
                }

                // The password given equals the stored PasswordHash value, so this logon succeeds.
                using (var proxy = new MadLinkServiceProxy("user@example.com", "hash", null))
                {
                    Assert.Equal(42, Assert.Single(proxy.ClientChannel.GetAccountList(1)).AccountNumber);
                }

                DrameMexWcfMessageHeader.GetMachineIdCallback = () => BlockedMachineId;
                using (var proxy = new ProgramUpdateServiceProxy())
                {
                    // A blocked machine gets a typed fault whose detail has IsMachineBlocked set.
                    Assert.True(Assert.Throws<FaultException<MadLinkFault>>(() => proxy.ClientChannel.IsProgramUpdateAllowed(Guid.Empty)).Detail.IsMachineBlocked);
                }
            }

            // The server is disposed by now, but the endpoints still point at its address.
            using (var proxy = new ProgramUpdateServiceProxy())
            {
                // Any CommunicationException subtype passes, since the exact type depends on how
                // the connection fails.
                Assert.IsAssignableFrom<CommunicationException>(Assert.ThrowsAny<Exception>(() => proxy.ClientChannel.IsNewMachineIdRequired(null)));
            }
        }
    }
}
