/*
 * Describes an advertisement: its text, the dates it runs, the screens it may appear on, and the
 * data file that holds its content.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace DataModel
{
    public class Advertisement
    {
        /// <summary>
        /// The database does not generate this key, so UpsertAdvertisement finds the row by the
        /// given Id.
        /// </summary>
        [Key, DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int Id { get; set; }
        public AdvertisementTypes AdvertisementType { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public bool ScreenSaver { get; set; }
        public bool HomeScreen { get; set; }
        public bool FullScreen { get; set; }
        public bool ShowTitle { get; set; }
        public string ProductId { get; set; }
        public string DataFileGuid { get; set; }
        /// <summary>
        /// Not a column; GetAdvertisements fills it from DataFileGuid.
        /// </summary>
        [NotMapped]
        public DataFile DataFile { get; set; }
    }
}
