/*
 * A product image of a given type whose bytes live in the data file named by DataFileId.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace DataModel
{
    public class ProductImage
    {
        [Key]
        public int Id { get; set; }
        public string ProductCode { get; set; }
        public string ImageType { get; set; }
        public string MimeType { get; set; }
        public DateTime LastUpdated { get; set; }
        public string DataFileId { get; set; }
        /// <summary>
        /// Not a column; GetProductImage fills it.
        /// </summary>
        [NotMapped]
        public DataFile DataFile { get; set; }
    }
}
