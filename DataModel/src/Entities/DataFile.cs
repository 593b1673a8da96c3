using System.ComponentModel.DataAnnotations;

namespace DataModel
{
    /// <summary>
    /// A file (image, video, snapshot) kept in the database under its guid
    /// </summary>
    public class DataFile
    {
        [Key]
        public string Id { get; set; }
        public byte[] Data { get; set; }
    }
}
