using System;
using System.ComponentModel.DataAnnotations;

namespace DataModel
{
    /// <summary>
    /// A slot of the planogram; an inactive record is the change waiting to be filled
    /// </summary>
    public class PlanogramSlot
    {
        [Key]
        public int Id { get; set; }
        public bool Active { get; set; }
        public int SlotNum { get; set; }
        public int Par { get; set; }
        public DateTime FillDate { get; set; }
        public string ProductCode { get; set; }
        public DateTime LastUpdated { get; set; }
    }
}
