/*
 * A reload request: card number, external reference, a decimal amount, device serial number and
 * load type.
 */
namespace Service.CreditHandler
{
    public class ReloadDto
    {
        public string card_number { get; set; }
        public string external_reference_id { get; set; }
        public decimal amount { get; set; }
        public string device_serial_number { get; set; }
        public string load_type { get; set; }
    }
}
