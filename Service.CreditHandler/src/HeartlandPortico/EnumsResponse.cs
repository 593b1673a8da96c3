using System.CodeDom.Compiler;
using System.Xml.Serialization;

namespace Service.CreditHandler.HeartlandPortico
{
    [System.SerializableAttribute()]
    [GeneratedCode("System.Xml", "4.8.4084.0")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://Hps.Exchange.PosGateway")]
    public enum AltPaymentTxnType
    {

        /// <remarks/>
        PAYPAL,
    }

    [System.SerializableAttribute()]
    [GeneratedCode("System.Xml", "4.8.4084.0")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://Hps.Exchange.PosGateway")]
    public enum CardDataTypeTrackDataMethod
    {

        /// <remarks/>
        swipe,

        /// <remarks/>
        proximity,
    }

    [System.SerializableAttribute()]
    [GeneratedCode("System.Xml", "4.8.4084.0")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://Hps.Exchange.PosGateway")]
    public enum CardOnFileType
    {

        /// <remarks/>
        C,

        /// <remarks/>
        M,
    }

    [System.SerializableAttribute()]
    [GeneratedCode("System.Xml", "4.8.4084.0")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://Hps.Exchange.PosGateway")]
    public enum CardTypeType
    {

        /// <remarks/>
        VISA,

        /// <remarks/>
        MC,

        /// <remarks/>
        DISC,

        /// <remarks/>
        AMEX,

        /// <remarks/>
        UnionPay,

        /// <remarks/>
        GIFTCARD,

        /// <remarks/>
        PAYPALECOMMERCE,
    }

    [System.SerializableAttribute()]
    [GeneratedCode("System.Xml", "4.8.4084.0")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://Hps.Exchange.PosGateway")]
    public enum CheckTransactionStatus
    {

        /// <remarks/>
        RequestReceived,

        /// <remarks/>
        Processed,

        /// <remarks/>
        Returned,

        /// <remarks/>
        Voided,

        /// <remarks/>
        Refunded,

        /// <remarks/>
        Reinitiated,

        /// <remarks/>
        Rejected,
    }

    [System.SerializableAttribute()]
    [GeneratedCode("System.Xml", "4.8.4084.0")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://Hps.Exchange.PosGateway")]
    public enum DestinationTypeDataType
    {
        /// <remarks/>
        EMAIL_TO,
    }

    [System.SerializableAttribute()]
    [GeneratedCode("System.Xml", "4.8.4084.0")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://Hps.Exchange.PosGateway")]
    public enum EBTBalanceInquiryType
    {

        /// <remarks/>
        CASH,

        /// <remarks/>
        FOODSTAMP,
    }

    [System.SerializableAttribute()]
    [GeneratedCode("System.Xml", "4.8.4084.0")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://Hps.Exchange.PosGateway")]
    public enum EmploymentType
    {

        /// <remarks/>
        fulltime,

        /// <remarks/>
        parttime,

        /// <remarks/>
        contractor,

        /// <remarks/>
        student,

        /// <remarks/>
        retired,

        /// <remarks/>
        unemployed,

        /// <remarks/>
        other,
    }

    [System.SerializableAttribute()]
    [GeneratedCode("System.Xml", "4.8.4084.0")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://Hps.Exchange.PosGateway")]
    public enum EncodingType
    {

        /// <remarks/>
        base16,

        /// <remarks/>
        base64,
    }

    [System.SerializableAttribute()]
    [GeneratedCode("System.Xml", "4.8.4084.0")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://Hps.Exchange.PosGateway")]
    public enum FundingSourceType
    {

        /// <remarks/>
        [System.Xml.Serialization.XmlEnumAttribute("01")]
        Item01,

        /// <remarks/>
        [System.Xml.Serialization.XmlEnumAttribute("02")]
        Item02,

        /// <remarks/>
        [System.Xml.Serialization.XmlEnumAttribute("03")]
        Item03,

        /// <remarks/>
        [System.Xml.Serialization.XmlEnumAttribute("04")]
        Item04,

        /// <remarks/>
        [System.Xml.Serialization.XmlEnumAttribute("05")]
        Item05,

        /// <remarks/>
        [System.Xml.Serialization.XmlEnumAttribute("06")]
        Item06,
    }

    [System.SerializableAttribute()]
    [GeneratedCode("System.Xml", "4.8.4084.0")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://Hps.Exchange.PosGateway")]
    public enum FundsTransferType
    {

        /// <remarks/>
        VisaOCT,

        /// <remarks/>
        MCMoneySend,
    }

    [System.SerializableAttribute()]
    [GeneratedCode("System.Xml", "4.8.4084.0")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://Hps.Exchange.PosGateway")]
    public enum GenderType
    {

        /// <remarks/>
        male,

        /// <remarks/>
        female,

        /// <remarks/>
        other,

        /// <remarks/>
        [System.Xml.Serialization.XmlEnumAttribute("prefer not to say")]
        prefernottosay,
    }

    [System.SerializableAttribute()]
    [GeneratedCode("System.Xml", "4.8.4084.0")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://Hps.Exchange.PosGateway")]
    public enum GiftCardAliasReqBlock1TypeAction
    {

        /// <remarks/>
        DELETE,

        /// <remarks/>
        ADD,

        /// <remarks/>
        CREATE,
    }
    
    [System.SerializableAttribute()]
    [GeneratedCode("System.Xml", "4.8.4084.0")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://Hps.Exchange.PosGateway")]
    public enum IdentificationType
    {

        /// <remarks/>
        SSN,

        /// <remarks/>
        passport,

        /// <remarks/>
        driverslicense,

        /// <remarks/>
        idcard,
    }
    
    [System.SerializableAttribute()]
    [GeneratedCode("System.Xml", "4.8.4084.0")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://Hps.Exchange.PosGateway", IncludeInSchema=false)]
    public enum ItemChoiceType
    {

        /// <remarks/>
        Alias,

        /// <remarks/>
        CardNbr,

        /// <remarks/>
        TokenValue,

        /// <remarks/>
        TrackData,
    }
}
