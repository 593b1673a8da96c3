/*
 * Carries one account's id, an active flag and three balances: available, current and points.
 */
namespace Service.CreditHandler
{
    public class AccountDetailsDto
    {
        public string account_Id { get; set; }
        public decimal available_balance { get; set; }
        public bool active { get; set; }
        public decimal points_balance { get; set; }
        public decimal current_balance { get; set; }
    }
}
