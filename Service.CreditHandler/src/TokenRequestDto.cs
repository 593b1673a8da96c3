/*
 * Body serialized as JSON by GetToken to request a token.
 */
namespace Service.CreditHandler
{
    public class TokenRequestDto
    {
        public string Usr { get; set; }

        public string Pwd { get; set; }

        public string ExpirationUTC { get; set; }

        public string TokenId { get; set; }
    }
}
