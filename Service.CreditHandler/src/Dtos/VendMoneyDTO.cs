/*
 * Carries a vend money request: session, account and transaction ids, integer type codes, a
 * decimal amount, a Units count with its UnitMode flag, a timestamp, an async flag and a card
 * entry code.
 */
using System;

namespace Service.CreditHandler
{
    public class VendMoneyDTO
    {
        public string SessionID { get; set; }
        public int CustomerNumber { get; set; }
        public string AccountID { get; set; }
        public int AccountType { get; set; }
        public string TranType { get; set; }
        public string ProcessingType { get; set; }
        public string OneCardTransID { get; set; }
        public int BillType { get; set; }
        public decimal Amount { get; set; }
        public int Units { get; set; }
        public bool UnitMode { get; set; }
        public DateTime TranDateTime { get; set; }
        public bool IsAsync { get; set; }
        public int CardEntry { get; set; }
    }
}
