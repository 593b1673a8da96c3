/*
 * Defines account type codes; only RAW, with value 10, exists.
 */
using System.Xml.Serialization;

namespace Service.CreditHandler
{
    public enum AccountType
    {
        RAW = 10
    }
}
