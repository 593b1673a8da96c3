using System.ComponentModel.DataAnnotations;

namespace DataModel
{
    public class Product
    {
        [Key]
        public string Code { get; set; }
        public string Name { get; set; }
        public decimal Price { get; set; }
        public string Area { get; set; }
        public bool TempLocked { get; set; }
    }
}
