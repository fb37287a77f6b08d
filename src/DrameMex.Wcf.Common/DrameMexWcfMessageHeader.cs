using System;
using System.Runtime.Serialization;

namespace DrameMex.Wcf.Common
{
    /// <summary>
    /// The header sent with every call to the maker's services: who calls, from which machine and
    /// program version.
    /// </summary>
    [DataContract(Namespace = HeaderNamespace)]
    public class DrameMexWcfMessageHeader
    {
        public const string HeaderName = "DrameMexWcfMessageHeader";
        public const string HeaderNamespace = "urn:DrameMex.Wcf";

        public static Func<string> GetApplicationVersionCallback { get; set; }

        public static Func<Guid?> GetMachineIdCallback { get; set; }

        [DataMember]
        public string ApplicationVersion { get; set; }

        [DataMember]
        public Guid? MachineId { get; set; }

        /// <summary>
        /// Sent by the user proxies with UserName, so the service can check the user's logon.
        /// </summary>
        [DataMember]
        public string PasswordHash { get; set; }

        [DataMember]
        public int? UserId { get; set; }

        [DataMember]
        public string UserName { get; set; }

        public static DrameMexWcfMessageHeader CreateDefaultHeader()
        {
            return new DrameMexWcfMessageHeader
            {
                ApplicationVersion = GetApplicationVersionCallback?.Invoke(),
                MachineId = GetMachineIdCallback?.Invoke()
            };
        }
    }
}
