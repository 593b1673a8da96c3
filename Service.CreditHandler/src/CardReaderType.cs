/*
 * Maps three card reader models to integer codes that are not contiguous: 1, 2 and 17.
 */
using System.Xml.Serialization;

namespace Service.CreditHandler
{
    public enum CardReaderType
    {
        CARD_READER_MAGTEK_MAGNESAFE = 1,
        CARD_READER_IDTECH_SECUREMAG = 2,
        CARD_READER_INGENICO_TELIUM = 17
    }
}
