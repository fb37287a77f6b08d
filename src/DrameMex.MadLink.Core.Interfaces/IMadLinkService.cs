using System.Collections.Generic;
using System.ServiceModel;
using DrameMex.MadLink.Core.SupportingTypes;
using DrameMex.MadLink.Core.SupportingTypes.Faults;

namespace DrameMex.MadLink.Core.Interfaces
{
    /// <summary>
    /// The MADLink service: a user's accounts, import configurations and orders.
    /// </summary>
    [ServiceContract]
    public interface IMadLinkService
    {
        [OperationContract]
        [FaultContract(typeof(MadLinkFault))]
        List<Account> GetAccountList(int? userId);

        [OperationContract]
        [FaultContract(typeof(MadLinkFault))]
        List<ImportConfiguration> GetImportConfigurations(int? userId);

        /// <summary>
        /// Places the order and gives its order number.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(MadLinkFault))]
        int SubmitOrder(Order order);
    }
}
