/*
 * Declares the WCF operations a client calls to read and save install configurations, fetch
 * download intervals, check machine ids and update permission, and report system information and
 * last run time. Every operation declares MadLinkFault as its fault detail, so a client receives
 * service errors as FaultException<MadLinkFault>.
 */
using System;
using System.ServiceModel;
using DrameMex.MadLink.Core.SupportingTypes;
using DrameMex.MadLink.Core.SupportingTypes.Faults;

namespace DrameMex.MadLink.Core.Interfaces
{
    /// <summary>
    /// The program update service: install configurations, system information and upgrades.
    /// </summary>
    [ServiceContract]
    public interface IProgramUpdateService
    {
        [OperationContract]
        [FaultContract(typeof(MadLinkFault))]
        MadLinkUpdaterServiceConfiguration GetMadLinkUpdaterServiceConfiguration(Guid? machineId);

        /// <summary>
        /// The query and the stored record share one type, so a client can read a configuration,
        /// change it and send the same object to SaveProgramInstallConfiguration.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(MadLinkFault))]
        ProgramInstallConfiguration GetProgramInstallConfiguration(ProgramInstallConfiguration search);

        [OperationContract]
        [FaultContract(typeof(MadLinkFault))]
        bool IsNewMachineIdRequired(Guid? machineId);

        [OperationContract]
        [FaultContract(typeof(MadLinkFault))]
        bool IsProgramUpdateAllowed(Guid programId);

        [OperationContract]
        [FaultContract(typeof(MadLinkFault))]
        void SaveCustomerSystemInformation(CustomerSystemInformation systemInformation);

        [OperationContract]
        [FaultContract(typeof(MadLinkFault))]
        void SaveProgramInstallConfiguration(ProgramInstallConfiguration configuration);

        [OperationContract]
        [FaultContract(typeof(MadLinkFault))]
        void UpdateLastRunTime(CustomerInstalledSoftware program);
    }
}
