/*
 * A promotion with its adjustment, active dates, days and times, and the products it covers, each
 * with its own adjustment.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace DataModel
{
    public class Promotion
    {
        [Key]
        public int Id { get; set; }
        public string PromotionCode { get; set; }
        public decimal Adjustment { get; set; }
        public string Days { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public TimeSpan StartTime { get; set; }
        public TimeSpan EndTime { get; set; }
        public string Categories { get; set; }
        public string Title { get; set; }
        public DateTime LastUpdated { get; set; }
        public PromotionTypes PromotionTypeId { get; set; }
        /// <summary>
        /// UpsertPromos saves these with the promotion, and GetPromos loads them through Include.
        /// </summary>
        public List<PromotionProduct> PromotionProducts { get; set; }
    }

    public class PromotionProduct
    {
        [Key]
        public int Id { get; set; }
        /// <summary>
        /// RemovePromos deletes products by this id before it deletes the promotion.
        /// </summary>
        public int PromotionId { get; set; }
        public string ProductCode { get; set; }
        public decimal Adjust { get; set; }
    }
}
