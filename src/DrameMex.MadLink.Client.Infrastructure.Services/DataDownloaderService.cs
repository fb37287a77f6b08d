using System;
using System.Collections.Generic;
using DrameMex.Wcf.Common;

namespace DrameMex.MadLink.Client.Infrastructure.Services
{
    public class DataDownloaderService
    {
        private readonly UserAccount _user;

        public DataDownloaderService()
        {
        }

        public DataDownloaderService(UserAccount user)
        {
            _user = user ?? throw new ArgumentNullException(nameof(user));
        }

        public void UpdateAccountQuantityOnHand(IProgress<string> progress) => throw new NotImplementedException();

        public void UpdateCosts(int accountNumber, IProgress<string> progress) => throw new NotImplementedException();

        public void UpdateDrugFamilyList(IProgress<string> progress) => throw new NotImplementedException();

        public void UpdateDrugRestrictionList(IProgress<string> progress) => throw new NotImplementedException();

        public void UpdateHistoryPurchaseSummaryItems(int accountNumber, IProgress<string> progress) => throw new NotImplementedException();

        public void UpdateItemQuantityOnHand(IProgress<string> progress) => throw new NotImplementedException();

        public void UpdateItems(IProgress<string> progress) => throw new NotImplementedException();

        public void UpdateItemSearchData(IProgress<string> progress) => throw new NotImplementedException();

        public void UpdateScanCodes(IProgress<string> progress) => throw new NotImplementedException();

        public void UpdateUserItems(string userItemGroup, IProgress<string> progress) => throw new NotImplementedException();

        public void UpdateWebPortalCosts(List<int> userIds, DateTime changedSince, IProgress<string> progress) => throw new NotImplementedException();

        public void UpdateWeCareSearchItems(IProgress<string> progress) => throw new NotImplementedException();
    }
}
