using System.ComponentModel.DataAnnotations;

namespace DataModel
{
    /// <summary>
    /// A named figure, such as the bytes a network interface received
    /// </summary>
    public class Stats
    {
        [Key]
        public string Key { get; set; }
        public string Value { get; set; }
    }
}
