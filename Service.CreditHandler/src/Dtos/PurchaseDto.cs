/*
 * A purchase request: device serial, external reference, account info and card number, plus an
 * array of ItemDto lines.
 */
namespace Service.CreditHandler
{
    public class PurchaseDto
    {
        public string device_serial_number { get; set; }
        public string external_reference_id { get; set; }
        public ItemDto[] items { get; set; }
        public string account_info { get; set; }
        public string card_number { get; set; }
    }
}
