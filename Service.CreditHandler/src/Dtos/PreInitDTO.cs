/*
 * Pairs a session id with a transaction timestamp and nothing else.
 */
using System;

namespace Service.CreditHandler
{
    public class PreInitDTO
    {
        public string SessionID { get; set; }
        public DateTime TranDateTime { get; set; }
    }
}
