/*
 * Plain property bags that carry data between the kiosk and the back office. The Received types
 * are what the kiosk is sent: the provisioning reply, products with up to four taxes, planogram
 * slots, displayograms, image and advertisement details, promotions and weather. The Sent types
 * are what it reports: the provisioning request, metadata, sales, reloads, cash collections,
 * messages and events. They hold no logic of their own. Slots, selections, images, promotions and
 * sale items point at a product by its code, and advertisements point at files by a Guid.
 */
using System;
using System.Collections.Generic;
using DataModel;

namespace Service.Middleware
{
    #region Received
    public class ProvisionResponseDTO
    {
        public string activationCode { get; set; }
        public string apiKey { get; set; }
        public string name { get; set; }
    }

    /// <summary>
    /// One product; Code is the key that slots, displayogram selections, images, promotions and
    /// sale items carry as ProductCode.
    /// </summary>
    public class ProductDTO
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public decimal Cost { get; set; }
        public string Area { get; set; }
        public decimal Deposit { get; set; }
        public decimal Discount { get; set; }
        public decimal Fee { get; set; }
        public decimal Price { get; set; }
        /// <summary>
        /// Four tax slots side by side: TaxRate1, TaxID1 and TaxName1 belong together, and so on
        /// through 4, the same pairing ToSaleItem uses on a cart product.
        /// </summary>
        public decimal TaxRate1 { get; set; }
        public decimal TaxRate2 { get; set; }
        public decimal TaxRate3 { get; set; }
        public decimal TaxRate4 { get; set; }
        public string TaxID1 { get; set; }
        public string TaxID2 { get; set; }
        public string TaxID3 { get; set; }
        public string TaxID4 { get; set; }
        public string TaxName1 { get; set; }
        public string TaxName2 { get; set; }
        public string TaxName3 { get; set; }
        public string TaxName4 { get; set; }
        public bool HotButton { get; set; }
        public string CategoryCode { get; set; }
        public string Category { get; set; }
        public List<string> Barcodes { get; set; }
    }

    public class PlanogramSlotDTO
    {
        public int SlotNum { get; set; }
        public int Par { get; set; }
        public string ProductCode { get; set; }
    }

    public class DisplayogramDTO
    {
        /// <summary>
        /// Days is a plain string, not flags, so its format is whatever the sender uses; the same
        /// holds for PromotionDTO.Days.
        /// </summary>
        public string Days { get; set; }
        public bool Default { get; set; }
        /// <summary>
        /// The window is two TimeSpan values with no date part.
        /// </summary>
        public TimeSpan StartTime { get; set; }
        public TimeSpan EndTime { get; set; }
        public List<DisplayogramSelectionDTO> Selections { get; set; }
    }

    public class DisplayogramSelectionDTO
    {
        public string AlternateName { get; set; }
        public int Position { get; set; }
        public string ProductCode { get; set; }
        public int Row { get; set; }
    }

    public class ProductImageDTO
    {
        public string ProductCode { get; set; }
        public string ImageType { get; set; }
        public string MimeType { get; set; }
        /// <summary>
        /// Only the image's details travel here; its bytes come as a DataFileDTO.
        /// </summary>
        public DateTime LastUpdated { get; set; }
    }

    public class AdvertisementDTO
    {
        public int Id { get; set; }
        public int PlacementType { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public bool ScreenSaver { get; set; }
        public bool HomeScreen { get; set; }
        public bool FullScreen { get; set; }
        public bool ShowTitle { get; set; }
        public string ProductId { get; set; }
        /// <summary>
        /// Points at its content by the same kind of Guid that DataFileDTO carries.
        /// </summary>
        public Guid DataFileGuid { get; set; }
    }

    public class PromotionDTO
    {
        public string Id { get; set; }
        public string Title { get; set; }
        /// <summary>
        /// A nullable double, while each product's Adjust is a non-null decimal, so combining them
        /// needs a null check and a conversion.
        /// </summary>
        public double? Adjustment { get; set; }
        public string Days { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public TimeSpan StartTime { get; set; }
        public TimeSpan EndTime { get; set; }
        public string Categories { get; set; }
        public int PromotionTypeId { get; set; }
        /// <summary>
        /// An array here, where the other types use List.
        /// </summary>
        public PromotionProductDTO[] Products { get; set; }
        public DateTime LastUpdated { get; set; }
    }

    public class PromotionProductDTO
    {
        public string ProductCode { get; set; }
        public decimal Adjust { get; set; }
    }

    /// <summary>
    /// The back office's weather for the kiosk's location; the kiosk only holds it
    /// </summary>
    public class WeatherDTO
    {
    }
    #endregion

    #region Sent
    public class ProvisionRequestDTO
    {
        public int equipmentTypeId { get; set; }
        public string teamViewerId { get; set; }
        public string tag { get; set; }
    }

    public class MetadataDTO
    {
        public string TeamViewerId { get; set; }
        public string MacAddress { get; set; }
        public string Tag { get; set; }
        public string Version { get; set; }
        public string Temperatures { get; set; }
    }

    public class SaleDTO
    {
        /// <summary>
        /// Sent times are DateTimeOffset and keep the kiosk's offset from UTC, while received times
        /// are plain DateTime.
        /// </summary>
        public DateTimeOffset TransactionDateOffset { get; set; }
        public string TransactionId { get; set; }
        public bool TieredPricing { get; set; }
        public int PaymentTypeId { get; set; }
        /// <summary>
        /// In the Sale that ToSale builds, the grand total is the sum over items of (Price −
        /// Discount + Fee + Deposit + Tax1..4) × Quantity. For example, two units at 2.00 − 0.50 +
        /// 0.10 + 0 + 0.11 give 3.42.
        /// </summary>
        public decimal GrandTotal { get; set; }
        public List<SaleItemDTO> SaleItems { get; set; }
    }

    public class SaleItemDTO
    {
        /// <summary>
        /// Holds the same fields as the SaleItem that ToSaleItems builds, one per product code with
        /// Quantity counting its cart entries, plus a promotion id and a barcode.
        /// </summary>
        public string PromotionId { get; set; }
        public decimal Deposit { get; set; }
        public decimal Discount { get; set; }
        public decimal Fee { get; set; }
        public decimal Price { get; set; }
        public string ProductCode { get; set; }
        public string ProductName { get; set; }
        public int Quantity { get; set; }
        /// <summary>
        /// In SaleItem the tax is per unit, not per line: (Price − Discount + Fee) × rate, rounded
        /// to 2 places away from zero. For example, 1.60 × 0.07 = 0.112 gives 0.11.
        /// </summary>
        public decimal Tax1 { get; set; }
        public decimal Tax2 { get; set; }
        public decimal Tax3 { get; set; }
        public decimal Tax4 { get; set; }
        public decimal TaxRate1 { get; set; }
        public decimal TaxRate2 { get; set; }
        public decimal TaxRate3 { get; set; }
        public decimal TaxRate4 { get; set; }
        public string TaxID1 { get; set; }
        public string TaxID2 { get; set; }
        public string TaxID3 { get; set; }
        public string TaxID4 { get; set; }
        public string ScannedBarcode { get; set; }
    }

    public class ReloadDTO
    {
        public DateTimeOffset TransactionDateOffset { get; set; }
        public string TransactionId { get; set; }
        public decimal ReloadAmount { get; set; }
        public string PaymentTransactionId { get; set; }
        public int PaymentTypeId { get; set; }
    }

    public class CollectionDTO
    {
        public DateTimeOffset CollectionDateOffset { get; set; }
        public string TransactionId { get; set; }
        /// <summary>
        /// There is no total field: each entry pairs a denomination with its count, so 3 of 5.00
        /// stands for 15.00.
        /// </summary>
        public List<CollectionDenominationDTO> Denominations { get; set; }
    }

    public class CollectionDenominationDTO
    {
        public decimal Denomination { get; set; }
        public int Quantity { get; set; }
    }

    public class MessageDTO
    {
        /// <summary>
        /// MessageTypes comes from DataModel, the only use of that namespace in these types.
        /// </summary>
        public MessageTypes MessageType { get; set; }
        public DateTimeOffset MessageTimeOffset { get; set; }
        public string Recipient { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public SaleDTO Sale { get; set; }
    }

    public class EventDTO
    {
        public DateTimeOffset EventTimeOffset { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public SaleDTO Sale { get; set; }
        public DataFileDTO[] Attachments { get; set; }
    }
    #endregion

    /// <summary>
    /// A file both ways: an event's attachment, a downloaded file or product image
    /// </summary>
    public class DataFileDTO
    {
        public Guid DataFileGuid { get; set; }
        public byte[] Data { get; set; }
        public string MimeType { get; set; }
        public string Filename { get; set; }
    }
}
