using System;
using System.Collections.Generic;
using System.ServiceModel;
using DrameMex.MadLink.Core.SupportingTypes;
using DrameMex.MadLink.Core.SupportingTypes.Faults;

namespace DrameMex.MadLink.Core.Interfaces
{
    /// <summary>
    /// The data updater service: the rows of the local database's tables.
    /// </summary>
    [ServiceContract]
    public interface IDataUpdaterService
    {
        [OperationContract]
        [FaultContract(typeof(MadLinkFault))]
        bool CanDownloadData(Guid? machineId);

        /// <summary>
        /// The rows of a table, for an account or a user item group where the table is kept per
        /// account or per group.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(MadLinkFault))]
        TableRows GetTableRows(string tableName, int? accountNumber, string userItemGroup);

        /// <summary>
        /// The cost rows changed since the given date, for the accounts of the given users.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(MadLinkFault))]
        TableRows GetWebPortalCostChanges(List<int> userIds, DateTime changedSince);
    }
}
