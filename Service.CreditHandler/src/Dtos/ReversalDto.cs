/*
 * A reversal request naming the new and original external reference ids, the original transaction
 * type and device serial.
 */
namespace Service.CreditHandler
{
    public class ReversalDto
    {
        public string external_reference_id { get; set; }
        public string original_external_reference_id { get; set; }
        public string original_transaction_type { get; set; }
        public string device_serial_number { get; set; }
    }
}
