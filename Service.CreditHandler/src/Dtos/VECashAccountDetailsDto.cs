/*
 * An account holder: contact details and preferences, a password, an active flag, a double balance
 * and the holder's card accounts as an array of VECashAccountDto.
 */
namespace Service.CreditHandler
{
    public class VECashAccountDetailsDto
    {
        public string Id { get; set; }
        public string Token { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string PhoneNumber { get; set; }
        public string Password { get; set; }
        public bool UseEmail { get; set; }
        public bool UsePhone { get; set; }
        public bool Active { get; set; }
        public double CurrentBalance { get; set; }
        public VECashAccountDto[] Accounts { get; set; }
    }
}
