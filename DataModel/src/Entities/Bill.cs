using System;
using System.ComponentModel.DataAnnotations;

namespace DataModel.Entities
{
    /// <summary>
    /// A bill or coin in the cash box; collected when its CollectionDate is set, posted once the back office has it
    /// </summary>
    public class Bill
    {
        [Key]
        public int Id { get; set; }
        public decimal Denomination { get; set; }
        public DateTime? CollectionDate { get; set; }
        public bool Posted { get; set; }
    }
}
