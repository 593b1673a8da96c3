/*
 * A named configuration value that the repository reads and writes.
 */
using System.ComponentModel.DataAnnotations;

namespace DataModel.Entities
{
    public class Setting
    {
        [Key]
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
