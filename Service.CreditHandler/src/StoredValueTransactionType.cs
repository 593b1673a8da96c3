using System.Xml.Serialization;

namespace Service.CreditHandler
{
    public enum StoredValueTransactionType
    {
        /// <summary>
        /// Each UI alias below shares a value with an upper-case member, so ToString on such a
        /// value may give either name.
        /// </summary>
        LOGIN = 1,
        REGISTER = 2,
        SHOPPING = 3,
        PINRESET = 4,
        UPDATINGINFO = 5,
        EXISTINGACCOUNT = 6,
        ADDINGEXISTINGACCOUNT = 7,

        // the UI's names; the two checkout logins are switched on apart
        Login = LOGIN,
        Register = REGISTER,
        RecoverPin = PINRESET,
        Update = UPDATINGINFO,
        Invalid = EXISTINGACCOUNT,
        LoginWithCheckout = 8,
        CheckoutWithLogin = 9
    }
}
