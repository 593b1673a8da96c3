/*
 * Builds the SOAP bodies for the payment service from two bases: ec2Request puts the username,
 * password and serial number first in every request, and ec2Reply<T> wraps one answer object of an
 * EC2Response type. Every element sits in the single namespace held by ec2.NS, so the wire names
 * depend on that one constant. Each concrete request continues the Order numbering from 3, and
 * each concrete reply only fixes T and its wrapper name.
 */
using System.ServiceModel;

namespace Service.CreditHandler.EPortConnect
{
    /// <summary>
    /// The request and response messages ec2PortType names: each request is wrapped in {op}Request and carries the
    /// operation's parameters, each response in {op}Response carries the answer as its return; the operations no
    /// client calls carry nothing
    /// </summary>
    [MessageContract(IsWrapped = true, WrapperNamespace = ec2.NS)]
    public abstract class ec2Request
    {
        /// <summary>
        /// Orders 0 to 2 place the credentials and device serial ahead of every operation's own
        /// fields, which is why each derived request starts at Order 3.
        /// </summary>
        [MessageBodyMember(Namespace = ec2.NS, Order = 0)] public string username;
        [MessageBodyMember(Namespace = ec2.NS, Order = 1)] public string password;
        [MessageBodyMember(Namespace = ec2.NS, Order = 2)] public string serialNumber;
    }

    /// <summary>
    /// The reply base: each concrete reply supplies its own WrapperName and chooses T, the answer
    /// type carried in the body.
    /// </summary>
    [MessageContract(IsWrapped = true, WrapperNamespace = ec2.NS)]
    public abstract class ec2Reply<T>
    {
        /// <summary>
        /// The @ prefix lets the C# keyword return serve as the field name, so the body element is
        /// named return.
        /// </summary>
        [MessageBodyMember(Namespace = ec2.NS)] public T @return;
    }

    internal static class ec2
    {
        /// <summary>
        /// A const because attribute arguments must be compile-time constants; every request and
        /// reply uses it, so changing it moves all of their elements to another namespace.
        /// </summary>
        public const string NS = "urn:ec2.usatech.com";
    }

    /// <summary>
    /// Sends a transaction id and type with card data, attributes and a result string; the answer
    /// can carry a newPassword.
    /// </summary>
    [MessageContract(WrapperName = "processUpdatesRequest", WrapperNamespace = ec2.NS)]
    public class processUpdatesRequest : ec2Request
    {
        [MessageBodyMember(Namespace = ec2.NS, Order = 3)] public long tranId;
        /// <summary>
        /// An int here, while both charge requests send tranType as a string.
        /// </summary>
        [MessageBodyMember(Namespace = ec2.NS, Order = 4)] public int tranType;
        [MessageBodyMember(Namespace = ec2.NS, Order = 5)] public string cardData;
        [MessageBodyMember(Namespace = ec2.NS, Order = 6)] public string attributes;
        [MessageBodyMember(Namespace = ec2.NS, Order = 7)] public string tranResult;
    }

    [MessageContract(WrapperName = "processUpdatesResponse", WrapperNamespace = ec2.NS)]
    public class processUpdatesResponse : ec2Reply<EC2ProcessUpdatesResponse> { }

    /// <summary>
    /// Unlike the plain lookup, this sends readerType, trackLen and keySerialNumber along with the
    /// track data; the answer is an EC2CardInfo with card and consumer ids and a balance.
    /// </summary>
    [MessageContract(WrapperName = "getCardInfoEncryptedRequest", WrapperNamespace = ec2.NS)]
    public class getCardInfoEncryptedRequest : ec2Request
    {
        [MessageBodyMember(Namespace = ec2.NS, Order = 3)] public int readerType;
        [MessageBodyMember(Namespace = ec2.NS, Order = 4)] public int trackLen;
        [MessageBodyMember(Namespace = ec2.NS, Order = 5)] public string trackData;
        [MessageBodyMember(Namespace = ec2.NS, Order = 6)] public string keySerialNumber;
        [MessageBodyMember(Namespace = ec2.NS, Order = 7)] public string entryType;
        [MessageBodyMember(Namespace = ec2.NS, Order = 8)] public string tranResult;
    }

    /// <summary>
    /// The encrypted and plain card lookups share the EC2CardInfo answer.
    /// </summary>
    [MessageContract(WrapperName = "getCardInfoEncryptedResponse", WrapperNamespace = ec2.NS)]
    public class getCardInfoEncryptedResponse : ec2Reply<EC2CardInfo> { }

    /// <summary>
    /// Only track data, entry type and a result string follow the shared credentials.
    /// </summary>
    [MessageContract(WrapperName = "getCardInfoPlainRequest", WrapperNamespace = ec2.NS)]
    public class getCardInfoPlainRequest : ec2Request
    {
        [MessageBodyMember(Namespace = ec2.NS, Order = 3)] public string trackData;
        [MessageBodyMember(Namespace = ec2.NS, Order = 4)] public string entryType;
        [MessageBodyMember(Namespace = ec2.NS, Order = 5)] public string tranResult;
    }

    [MessageContract(WrapperName = "getCardInfoPlainResponse", WrapperNamespace = ec2.NS)]
    public class getCardInfoPlainResponse : ec2Reply<EC2CardInfo> { }

    /// <summary>
    /// Charges a price for a transaction id; both are longs, so the amount is sent as a whole
    /// number, and the encrypted-data fields come before tranType and attributes.
    /// </summary>
    [MessageContract(WrapperName = "chargeEncryptedRequest", WrapperNamespace = ec2.NS)]
    public class chargeEncryptedRequest : ec2Request
    {
        [MessageBodyMember(Namespace = ec2.NS, Order = 3)] public long tranId;
        [MessageBodyMember(Namespace = ec2.NS, Order = 4)] public long price;
        [MessageBodyMember(Namespace = ec2.NS, Order = 5)] public int readerType;
        [MessageBodyMember(Namespace = ec2.NS, Order = 6)] public int trackLen;
        [MessageBodyMember(Namespace = ec2.NS, Order = 7)] public string trackData;
        [MessageBodyMember(Namespace = ec2.NS, Order = 8)] public string keySerialNumber;
        [MessageBodyMember(Namespace = ec2.NS, Order = 9)] public string entryType;
        [MessageBodyMember(Namespace = ec2.NS, Order = 10)] public string tranType;
        [MessageBodyMember(Namespace = ec2.NS, Order = 11)] public string attributes;
        [MessageBodyMember(Namespace = ec2.NS, Order = 12)] public string tranResult;
    }

    /// <summary>
    /// Both charge replies carry an EC2AuthResponse.
    /// </summary>
    [MessageContract(WrapperName = "chargeEncryptedResponse", WrapperNamespace = ec2.NS)]
    public class chargeEncryptedResponse : ec2Reply<EC2AuthResponse> { }

    /// <summary>
    /// The same charge with plain track data; Order runs only to 9 because readerType, trackLen and
    /// keySerialNumber are absent.
    /// </summary>
    [MessageContract(WrapperName = "chargePlainRequest", WrapperNamespace = ec2.NS)]
    public class chargePlainRequest : ec2Request
    {
        [MessageBodyMember(Namespace = ec2.NS, Order = 3)] public long tranId;
        [MessageBodyMember(Namespace = ec2.NS, Order = 4)] public long price;
        [MessageBodyMember(Namespace = ec2.NS, Order = 5)] public string trackData;
        [MessageBodyMember(Namespace = ec2.NS, Order = 6)] public string entryType;
        [MessageBodyMember(Namespace = ec2.NS, Order = 7)] public string tranType;
        [MessageBodyMember(Namespace = ec2.NS, Order = 8)] public string attributes;
        [MessageBodyMember(Namespace = ec2.NS, Order = 9)] public string tranResult;
    }

    [MessageContract(WrapperName = "chargePlainResponse", WrapperNamespace = ec2.NS)]
    public class chargePlainResponse : ec2Reply<EC2AuthResponse> { }

    /// <summary>
    /// Sends replenishAmount with encrypted track data, plus cardId and consumerId; the answer is
    /// an EC2ReplenishResponse.
    /// </summary>
    [MessageContract(WrapperName = "replenishEncryptedRequest", WrapperNamespace = ec2.NS)]
    public class replenishEncryptedRequest : ec2Request
    {
        [MessageBodyMember(Namespace = ec2.NS, Order = 3)] public long tranId;
        [MessageBodyMember(Namespace = ec2.NS, Order = 4)] public long replenishAmount;
        [MessageBodyMember(Namespace = ec2.NS, Order = 5)] public int readerType;
        [MessageBodyMember(Namespace = ec2.NS, Order = 6)] public int trackLen;
        [MessageBodyMember(Namespace = ec2.NS, Order = 7)] public string trackData;
        [MessageBodyMember(Namespace = ec2.NS, Order = 8)] public string keySerialNumber;
        [MessageBodyMember(Namespace = ec2.NS, Order = 9)] public string entryType;
        [MessageBodyMember(Namespace = ec2.NS, Order = 10)] public int cardId;
        [MessageBodyMember(Namespace = ec2.NS, Order = 11)] public int consumerId;
        [MessageBodyMember(Namespace = ec2.NS, Order = 12)] public string tranResult;
    }

    /// <summary>
    /// Both replenish replies use EC2ReplenishResponse, which extends EC2AuthResponse with
    /// replenishBalanceAmount.
    /// </summary>
    [MessageContract(WrapperName = "replenishEncryptedResponse", WrapperNamespace = ec2.NS)]
    public class replenishEncryptedResponse : ec2Reply<EC2ReplenishResponse> { }

    /// <summary>
    /// Sends no track data: the card is named only by cardId and consumerId, with a long
    /// replenishAmount and a transaction id.
    /// </summary>
    [MessageContract(WrapperName = "replenishCashRequest", WrapperNamespace = ec2.NS)]
    public class replenishCashRequest : ec2Request
    {
        [MessageBodyMember(Namespace = ec2.NS, Order = 3)] public long tranId;
        [MessageBodyMember(Namespace = ec2.NS, Order = 4)] public long replenishAmount;
        [MessageBodyMember(Namespace = ec2.NS, Order = 5)] public int cardId;
        [MessageBodyMember(Namespace = ec2.NS, Order = 6)] public int consumerId;
        [MessageBodyMember(Namespace = ec2.NS, Order = 7)] public string tranResult;
    }

    [MessageContract(WrapperName = "replenishCashResponse", WrapperNamespace = ec2.NS)]
    public class replenishCashResponse : ec2Reply<EC2ReplenishResponse> { }

    /// <summary>
    /// Sends a batch total and batchId with card data; the answer is the base EC2Response, so only
    /// a code, message and serial number come back.
    /// </summary>
    [MessageContract(WrapperName = "batchRequest", WrapperNamespace = ec2.NS)]
    public class batchRequest : ec2Request
    {
        [MessageBodyMember(Namespace = ec2.NS, Order = 3)] public long tranId;
        [MessageBodyMember(Namespace = ec2.NS, Order = 4)] public long batchAmount;
        [MessageBodyMember(Namespace = ec2.NS, Order = 5)] public string tranResult;
        [MessageBodyMember(Namespace = ec2.NS, Order = 6)] public string batchId;
        [MessageBodyMember(Namespace = ec2.NS, Order = 7)] public string cardData;
    }

    [MessageContract(WrapperName = "batchResponse", WrapperNamespace = ec2.NS)]
    public class batchResponse : ec2Reply<EC2Response> { }

    /// <summary>
    /// Sends encrypted card data with billingZip and attributes; the answer adds tokenHex and
    /// cardId to the base fields.
    /// </summary>
    [MessageContract(WrapperName = "tokenizeEncryptedRequest", WrapperNamespace = ec2.NS)]
    public class tokenizeEncryptedRequest : ec2Request
    {
        [MessageBodyMember(Namespace = ec2.NS, Order = 3)] public long tranId;
        [MessageBodyMember(Namespace = ec2.NS, Order = 4)] public int readerType;
        [MessageBodyMember(Namespace = ec2.NS, Order = 5)] public int trackLen;
        [MessageBodyMember(Namespace = ec2.NS, Order = 6)] public string trackData;
        [MessageBodyMember(Namespace = ec2.NS, Order = 7)] public string keySerialNumber;
        [MessageBodyMember(Namespace = ec2.NS, Order = 8)] public string billingZip;
        [MessageBodyMember(Namespace = ec2.NS, Order = 9)] public string attributes;
        [MessageBodyMember(Namespace = ec2.NS, Order = 10)] public string tranResult;
    }

    [MessageContract(WrapperName = "tokenizeEncryptedResponse", WrapperNamespace = ec2.NS)]
    public class tokenizeEncryptedResponse : ec2Reply<EC2TokenResponse> { }

    /// <summary>
    /// Sends a cardId with track data and attributes; as with batch, only the base answer comes
    /// back.
    /// </summary>
    [MessageContract(WrapperName = "untokenizeRequest", WrapperNamespace = ec2.NS)]
    public class untokenizeRequest : ec2Request
    {
        [MessageBodyMember(Namespace = ec2.NS, Order = 3)] public int cardId;
        [MessageBodyMember(Namespace = ec2.NS, Order = 4)] public string trackData;
        [MessageBodyMember(Namespace = ec2.NS, Order = 5)] public string attributes;
    }

    [MessageContract(WrapperName = "untokenizeResponse", WrapperNamespace = ec2.NS)]
    public class untokenizeResponse : ec2Reply<EC2Response> { }

    // the operations no client calls
    public class replenishPlainRequest { }
    public class replenishPlainResponse { }
    public class tokenizePlainRequest { }
    public class tokenizePlainResponse { }
    public class getCardIdPlainRequest { }
    public class getCardIdPlainResponse { }
    public class getCardIdEncryptedRequest { }
    public class getCardIdEncryptedResponse { }
    public class cashRequest { }
    public class cashResponse { }
    public class authEncryptedRequest { }
    public class authEncryptedResponse { }
    public class authPlainRequest { }
    public class authPlainResponse { }
    public class uploadFileRequest { }
    public class uploadFileResponse { }
    public class uploadDeviceInfoRequest { }
    public class uploadDeviceInfoResponse { }
    public class retokenizeRequest { }
    public class retokenizeResponse { }
}
