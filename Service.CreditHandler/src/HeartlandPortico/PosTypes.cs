/*
 * XmlSerializer types for the gateway's request and response XML, all in one namespace. A request
 * nests Header and Transaction under a Ver1.0 element, and its Transaction holds one operation
 * element whose name comes from the ItemChoiceType1 value set beside it; the response mirrors this
 * shape. The choice fields and *Specified flags are read by the serializer, so they must be set to
 * agree with the values they govern.
 */
using System.Xml.Serialization;

namespace Service.CreditHandler.HeartlandPortico
{
    #region Request
    [XmlType(AnonymousType = true, Namespace = "http://Hps.Exchange.PosGateway")]
    [XmlRoot(Namespace = "http://Hps.Exchange.PosGateway")]
    public class PosRequest
    {
        /// <summary>
        /// Ver1.0 is not a valid C# name, so the element name is given here; PosResponse does the
        /// same.
        /// </summary>
        [XmlElement("Ver1.0")]
        public PosRequestVer10 Ver10 { get; set; }
    }

    [XmlType(AnonymousType = true, Namespace = "http://Hps.Exchange.PosGateway")]
    public class PosRequestVer10
    {
        public PosRequestVer10Header Header { get; set; }
        public PosRequestVer10Transaction Transaction { get; set; }
    }

    [XmlType(AnonymousType = true, Namespace = "http://Hps.Exchange.PosGateway")]
    public class PosRequestVer10Header
    {
        /// <summary>
        /// The int fields have no Specified flag, so they are written even when left at zero; null
        /// strings are left out.
        /// </summary>
        public int LicenseId { get; set; }
        public int SiteId { get; set; }
        public int DeviceId { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string DeveloperID { get; set; }
        public string VersionNbr { get; set; }
        public string ClientTxnId { get; set; }
    }

    [XmlType(AnonymousType = true, Namespace = "http://Hps.Exchange.PosGateway")]
    [XmlRoot(Namespace = "http://Hps.Exchange.PosGateway")]
    public class PosRequestVer10Transaction
    {
        /// <summary>
        /// BatchClose and TestCredentials both carry a plain string, so the type alone cannot tell
        /// them apart, and the serializer writes the element named by ItemElementName. Example:
        /// Item set to a PosCreditSaleReqType with ItemElementName = CreditSale gives a CreditSale
        /// element; a value whose type does not match the chosen name makes serialization fail.
        /// </summary>
        [XmlElement("BatchClose", typeof(string))]
        [XmlElement("CreditAccountVerify", typeof(PosCreditAccountVerifyReqType))]
        [XmlElement("CreditAddToBatch", typeof(PosCreditAddToBatchReqType))]
        [XmlElement("CreditAuth", typeof(PosCreditAuthReqType))]
        [XmlElement("CreditReversal", typeof(PosCreditReversalReqType))]
        [XmlElement("CreditSale", typeof(PosCreditSaleReqType))]
        [XmlElement("TestCredentials", typeof(string))]
        [XmlChoiceIdentifier("ItemElementName")]
        public object Item { get; set; }

        /// <summary>
        /// Never written itself; it only steers the choice above and must be set whenever Item is.
        /// </summary>
        [XmlIgnore]
        public ItemChoiceType1 ItemElementName { get; set; }
    }

    /// <summary>
    /// The transaction element names, for requests and responses
    /// </summary>
    [XmlType(Namespace = "http://Hps.Exchange.PosGateway", IncludeInSchema = false)]
    public enum ItemChoiceType1
    {
        /// <summary>
        /// These names must equal the XmlElement names of both choice fields; requests can use all
        /// seven, responses only BatchClose, CreditAuth, CreditReversal and CreditSale.
        /// </summary>
        BatchClose,
        CreditAccountVerify,
        CreditAddToBatch,
        CreditAuth,
        CreditReversal,
        CreditSale,
        TestCredentials,
    }

    [XmlType(Namespace = "http://Hps.Exchange.PosGateway")]
    public class PosCreditAccountVerifyReqType
    {
        public CreditAccountVerifyBlock1Type Block1 { get; set; }
    }

    [XmlType(Namespace = "http://Hps.Exchange.PosGateway")]
    public class CreditAccountVerifyBlock1Type
    {
        public CardDataType CardData { get; set; }
    }

    [XmlType(Namespace = "http://Hps.Exchange.PosGateway")]
    public class PosCreditAuthReqType
    {
        public CreditAuthReqBlock1Type Block1 { get; set; }
    }

    [XmlType(Namespace = "http://Hps.Exchange.PosGateway")]
    public class CreditAuthReqBlock1Type
    {
        /// <summary>
        /// The serializer writes this decimal with an invariant decimal point, whatever the
        /// machine's culture.
        /// </summary>
        public decimal Amt { get; set; }
        public CardDataType CardData { get; set; }
    }

    [XmlType(Namespace = "http://Hps.Exchange.PosGateway")]
    public class PosCreditSaleReqType
    {
        public CreditSaleReqBlock1Type Block1 { get; set; }
    }

    [XmlType(Namespace = "http://Hps.Exchange.PosGateway")]
    public class CreditSaleReqBlock1Type
    {
        public decimal Amt { get; set; }
        public CardDataType CardData { get; set; }
        /// <summary>
        /// TagData and EMVData are left out of the XML while null, so a sale can be sent with card
        /// data alone.
        /// </summary>
        public TagDataType TagData { get; set; }
        public EMVDataType EMVData { get; set; }
    }

    [XmlType(Namespace = "http://Hps.Exchange.PosGateway")]
    public class PosCreditAddToBatchReqType
    {
        /// <summary>
        /// A long, the same type as the GatewayTxnId in the response header.
        /// </summary>
        public long GatewayTxnId { get; set; }
    }

    [XmlType(Namespace = "http://Hps.Exchange.PosGateway")]
    public class PosCreditReversalReqType
    {
        public CreditReversalReqBlock1Type Block1 { get; set; }
    }

    [XmlType(Namespace = "http://Hps.Exchange.PosGateway")]
    public class CreditReversalReqBlock1Type
    {
        public string ClientTxnId { get; set; }
        public decimal Amt { get; set; }
    }
    #endregion

    #region Card and EMV data
    [XmlType(Namespace = "http://Hps.Exchange.PosGateway")]
    public class CardDataType
    {
        /// <summary>
        /// TrackData is the only element allowed, so no choice field is needed; any other object
        /// type here makes serialization fail.
        /// </summary>
        [XmlElement("TrackData", typeof(CardDataTypeTrackData))]
        public object Item { get; set; }

        public EncryptionDataType EncryptionData { get; set; }
    }

    [XmlType(AnonymousType = true, Namespace = "http://Hps.Exchange.PosGateway")]
    public class CardDataTypeTrackData
    {
        [XmlAttribute]
        public CardDataTypeTrackDataMethod method { get; set; }

        /// <summary>
        /// Serializer convention: the method attribute is written only while methodSpecified is
        /// true, and reading sets it to true when the attribute is present.
        /// </summary>
        [XmlIgnore]
        public bool methodSpecified { get; set; }

        /// <summary>
        /// The track string becomes the element's text, with method as its attribute.
        /// </summary>
        [XmlText]
        public string Value { get; set; }
    }

    [XmlType(Namespace = "http://Hps.Exchange.PosGateway")]
    public class EncryptionDataType
    {
        public string Version { get; set; }
        public string EncryptedTrackNumber { get; set; }
        public string KTB { get; set; }
        public string KSN { get; set; }
    }

    [XmlType(Namespace = "http://Hps.Exchange.PosGateway")]
    public class TagDataType
    {
        public TagDataTypeTagValues TagValues { get; set; }
    }

    [XmlType(AnonymousType = true, Namespace = "http://Hps.Exchange.PosGateway")]
    public class TagDataTypeTagValues
    {
        /// <summary>
        /// There is no Specified flag, so source is always written, and with chip as its only value
        /// it always reads chip.
        /// </summary>
        [XmlAttribute]
        public TagDataTypeTagValuesSource source { get; set; }

        [XmlText]
        public string Value { get; set; }
    }

    [XmlType(AnonymousType = true, Namespace = "http://Hps.Exchange.PosGateway")]
    public enum TagDataTypeTagValuesSource
    {
        chip,
    }

    [XmlType(Namespace = "http://Hps.Exchange.PosGateway")]
    public class EMVDataType
    {
        public emvChipConditionType EMVChipCondition { get; set; }

        /// <summary>
        /// False by default, so EMVChipCondition is omitted until this is set to true.
        /// </summary>
        [XmlIgnore]
        public bool EMVChipConditionSpecified { get; set; }
    }

    [XmlType(Namespace = "http://Hps.Exchange.PosGateway")]
    public enum emvChipConditionType
    {
        /// <summary>
        /// Enum members go to the XML spelled exactly as named, so renaming one changes the value
        /// sent.
        /// </summary>
        CHIP_FAILED_PREV_SUCCESS,
        CHIP_FAILED_PREV_FAILED,
    }
    #endregion

    #region Response
    [XmlType(AnonymousType = true, Namespace = "http://Hps.Exchange.PosGateway")]
    [XmlRoot(Namespace = "http://Hps.Exchange.PosGateway")]
    public class PosResponse
    {
        [XmlElement("Ver1.0")]
        public PosResponseVer10 Ver10 { get; set; }
    }

    [XmlType(AnonymousType = true, Namespace = "http://Hps.Exchange.PosGateway")]
    public class PosResponseVer10
    {
        public PosResponseVer10Header Header { get; set; }
        public PosResponseVer10Transaction Transaction { get; set; }
    }

    [XmlType(AnonymousType = true, Namespace = "http://Hps.Exchange.PosGateway")]
    public class PosResponseVer10Header
    {
        /// <summary>
        /// These header results are separate from the per-operation RspCode in AuthRspStatusType;
        /// one reply can carry both.
        /// </summary>
        public int GatewayRspCode { get; set; }
        public string GatewayRspMsg { get; set; }
        public long GatewayTxnId { get; set; }
        public int BatchId { get; set; }
    }

    [XmlType(AnonymousType = true, Namespace = "http://Hps.Exchange.PosGateway")]
    public class PosResponseVer10Transaction
    {
        [XmlElement("BatchClose", typeof(PosBatchCloseRspType))]
        [XmlElement("CreditAuth", typeof(AuthRspStatusType))]
        [XmlElement("CreditReversal", typeof(AuthRspStatusType))]
        [XmlElement("CreditSale", typeof(AuthRspStatusType))]
        [XmlChoiceIdentifier("ItemElementName")]
        public object Item { get; set; }

        /// <summary>
        /// On read, the serializer sets this to the element it found. CreditAuth, CreditReversal
        /// and CreditSale all yield an AuthRspStatusType, so only this value tells them apart.
        /// </summary>
        [XmlIgnore]
        public ItemChoiceType1 ItemElementName { get; set; }
    }

    [XmlType(Namespace = "http://Hps.Exchange.PosGateway")]
    public class AuthRspStatusType
    {
        public string RspCode { get; set; }
        public string RspText { get; set; }
        public string AuthCode { get; set; }
        public string CardType { get; set; }
    }

    [XmlType(Namespace = "http://Hps.Exchange.PosGateway")]
    public class PosBatchCloseRspType
    {
        public int BatchId { get; set; }
        public int BatchSeqNbr { get; set; }
        public decimal TotalAmt { get; set; }
    }
    #endregion
}
