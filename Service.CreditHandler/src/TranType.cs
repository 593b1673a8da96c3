/*
 * Transaction type codes: vend money 4, reload 7, inquiry 12.
 */
using System.Xml.Serialization;

namespace Service.CreditHandler
{
    public enum TranType
    {
        VEND_MONEY = 4,
        RELOAD = 7,
        INQUIRY = 12
    }
}
