/*
 * Carries an inquiry request: session, account and transaction ids, integer type codes for
 * customer, account, bill, card entry and SpField, an amount and a timestamp, plus flags for async
 * handling and returning a picture.
 */
using System;

namespace Service.CreditHandler
{
    public class InquiryDTO
    {
        public string SessionID { get; set; }
        public int CustomerNumber { get; set; }
        public string AccountID { get; set; }
        public int AccountType { get; set; }
        public string TranType { get; set; }
        public int BillType { get; set; }
        public decimal Amount { get; set; }
        public DateTime TranDateTime { get; set; }
        public int SpField { get; set; }
        public bool IsAsync { get; set; }
        public string OneCardTransID { get; set; }
        public bool ReturnPicture { get; set; }
        public int CardEntry { get; set; }
    }
}
