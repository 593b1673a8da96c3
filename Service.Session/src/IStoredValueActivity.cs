/*
 * Stored value account calls that run in the background. Each reports through one success event
 * and one failure event, and Transaction holds the call last started.
 */
using Service.CreditHandler;
using System;

namespace Service.Session
{
    public interface IStoredValueActivity
    {
        event EventHandler<TransactionData> GetInfoSuccess;
        event EventHandler<TransactionData> GetInfoFailure;
        event EventHandler<TransactionData> RegistrationSuccess;
        event EventHandler<TransactionData> RegistrationFailure;

        TransactionData Transaction { get; }

        void Register(AccountInfo accountInfo, bool logIn);
        /// <summary>
        /// In StoredValueActivity a failed search raises RegistrationFailure, not GetInfoFailure.
        /// </summary>
        void AccountSearch(AccountInfo accountInfo, bool isLoginingToAccount);
        void AddNewCard(TransactionData transaction);
        void UpdateInfo(TransactionData transaction);
        void RecoverPin(AccountInfo accountInfo);
        void GetInfo(bool refresh);
        void SetOffline();
    }
}
