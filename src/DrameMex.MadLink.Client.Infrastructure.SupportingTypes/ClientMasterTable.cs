namespace DrameMex.MadLink.Client.Infrastructure.SupportingTypes
{
    /// <summary>
    /// The tables of the local database whose downloads are logged in the DownloadLog table.
    /// </summary>
    public enum ClientMasterTable
    {
        Cost,
        DrugFamily,
        DrugFamilyRestriction,
        HistoryPurchaseSummary,
        Item,
        QuantityOnHand,
        ScanCode,
        UserItem
    }
}
