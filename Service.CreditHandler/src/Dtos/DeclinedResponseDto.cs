/*
 * Carries a decline as a code and a message, both strings.
 */
namespace Service.CreditHandler
{
    public class DeclinedResponseDto
    {
        public string code { get; set; }
        public string message { get; set; }
    }
}
