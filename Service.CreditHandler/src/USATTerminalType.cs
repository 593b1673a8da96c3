/*
 * Terminal kinds: 1 for card swipe or proximity, 2 for e-commerce.
 */
using System.Xml.Serialization;

namespace Service.CreditHandler
{
    public enum USATTerminalType
    {
        CARDSWIPE_PROXIMITY = 1,
        ECOMMERCE = 2
    }
}
