/*
 * Terminal type codes; only THIRD_PARTY, with value 51, is defined.
 */
using System.Xml.Serialization;

namespace Service.CreditHandler
{
    public enum TerminalType
    {
        THIRD_PARTY = 51
    }
}
