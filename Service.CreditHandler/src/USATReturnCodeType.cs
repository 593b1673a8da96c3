/*
 * Return codes are numbered contiguously from 0 to 11. Because RES_FAILED is 0, an uninitialized
 * field of this type reads as failure.
 */
using System.Xml.Serialization;

namespace Service.CreditHandler
{
    public enum USATReturnCodeType
    {
        RES_FAILED = 0,
        RES_OK = 1,
        RES_APPROVED = 2,
        RES_DECLINED = 3,
        RES_PARTIALLY_APPROVED = 4,
        RES_OK_NO_UPDATE = 5,
        RES_OK_UPLOAD_FILE = 6,
        RES_RESTRICTED_DEBIT_CARD_TYPE = 7,
        RES_RESTRICTED_PAYMENT_METHOD = 8,
        RES_CVV_MISMATCH = 9,
        RES_AVS_MISMATCH = 10,
        RES_CVV_AND_AVS_MISMATCH = 11
    }
}
