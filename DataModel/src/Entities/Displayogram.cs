/*
 * Describes a display layout used on certain days between a start and end time, with the products
 * it shows by row and position.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace DataModel
{
    public class Displayogram
    {
        [Key]
        public int Id { get; set; }
        public string Days { get; set; }
        public bool Default { get; set; }
        public TimeSpan StartTime { get; set; }
        public TimeSpan EndTime { get; set; }
        /// <summary>
        /// UpsertDisplayograms saves these together with their parent.
        /// </summary>
        public List<DisplayogramSelection> Selections { get; set; }
    }

    public class DisplayogramSelection
    {
        [Key]
        public int Id { get; set; }
        public string AlternateName { get; set; }
        public int Position { get; set; }
        public string ProductCode { get; set; }
        public int Row { get; set; }
    }
}
