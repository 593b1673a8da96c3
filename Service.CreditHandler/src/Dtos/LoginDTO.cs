/*
 * Carries login fields: operator, PIN and terminal identity, with ExpiredInMinutes as a whole
 * number of minutes.
 */
namespace Service.CreditHandler
{
    public class LoginDTO
    {
        public string OperatorID { get; set; }
        public int OriginID { get; set; }
        public string PIN { get; set; }
        public string TerminalID { get; set; }
        public int TerminalType { get; set; }
        public int ExpiredInMinutes { get; set; }
    }
}
