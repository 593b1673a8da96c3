/*
 * Names card entry methods as integer codes 0 through 4, 0 unspecified.
 */
using System.Xml.Serialization;

namespace Service.CreditHandler
{
    public enum CardEntryType
    {
        UNSPECIFIED = 0,
        CARD_NOT_PRESENT = 1,
        SWIPE = 2,
        CHIP = 3,
        CONTACTLESS = 4
    }
}
