/*
 * Deserialized by GetToken to obtain the token and its expiry.
 */
namespace Service.CreditHandler
{
    public class TokenResponseDto
    {
        public string Token { get; set; }

        public string ExpirationUTC { get; set; }
        
        public string TokenId { get; set; }
    }
}
