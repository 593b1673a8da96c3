/*
 * Calls a SOAP service through a WCF channel, one method per operation. Every method copies its
 * flat arguments into that operation's request message object, sends it through the ClientBase
 * channel and returns the message's @return member, so callers never build request objects. Each
 * call carries the username, password and serialNumber itself; the client keeps no credentials or
 * session of its own. The binding and endpoint given to the constructor decide the transport and
 * address for all calls.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace Service.CreditHandler.EPortConnect
{
    /// <summary>
    /// The ePort Connect client: each operation the clients call, with its parameters flattened
    /// </summary>
    public class ec2PortTypeClient : ClientBase<ec2PortType>
    {
        /// <summary>
        /// The binding and address go straight to ClientBase with no checks here, so a wrong
        /// binding or address shows up as an exception from the first operation called.
        /// </summary>
        public ec2PortTypeClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress) { }

        /// <summary>
        /// Here tranType is an int, while chargeEncrypted and chargePlain take it as a string, so a
        /// value cannot be passed between these operations without conversion.
        /// </summary>
        public EC2ProcessUpdatesResponse processUpdates(string username, string password, string serialNumber, long tranId, int tranType, string cardData, string attributes, string tranResult) =>
            Channel.processUpdates(new processUpdatesRequest { username = username, password = password, serialNumber = serialNumber, tranId = tranId, tranType = tranType, cardData = cardData, attributes = attributes, tranResult = tranResult }).@return;

        /// <summary>
        /// The encrypted variant adds readerType, trackLen and keySerialNumber to the track data;
        /// getCardInfoPlain below takes only trackData and entryType, and both return EC2CardInfo.
        /// </summary>
        public EC2CardInfo getCardInfoEncrypted(string username, string password, string serialNumber, int readerType, int trackLen, string trackData, string keySerialNumber, string entryType, string tranResult) =>
            Channel.getCardInfoEncrypted(new getCardInfoEncryptedRequest { username = username, password = password, serialNumber = serialNumber, readerType = readerType, trackLen = trackLen, trackData = trackData, keySerialNumber = keySerialNumber, entryType = entryType, tranResult = tranResult }).@return;

        public EC2CardInfo getCardInfoPlain(string username, string password, string serialNumber, string trackData, string entryType, string tranResult) =>
            Channel.getCardInfoPlain(new getCardInfoPlainRequest { username = username, password = password, serialNumber = serialNumber, trackData = trackData, entryType = entryType, tranResult = tranResult }).@return;

        /// <summary>
        /// price is a long and is passed on as given; nothing here converts or rounds it.
        /// </summary>
        public EC2AuthResponse chargeEncrypted(string username, string password, string serialNumber, long tranId, long price, int readerType, int trackLen, string trackData, string keySerialNumber, string entryType, string tranType, string attributes, string tranResult) =>
            Channel.chargeEncrypted(new chargeEncryptedRequest { username = username, password = password, serialNumber = serialNumber, tranId = tranId, price = price, readerType = readerType, trackLen = trackLen, trackData = trackData, keySerialNumber = keySerialNumber, entryType = entryType, tranType = tranType, attributes = attributes, tranResult = tranResult }).@return;

        public EC2AuthResponse chargePlain(string username, string password, string serialNumber, long tranId, long price, string trackData, string entryType, string tranType, string attributes, string tranResult) =>
            Channel.chargePlain(new chargePlainRequest { username = username, password = password, serialNumber = serialNumber, tranId = tranId, price = price, trackData = trackData, entryType = entryType, tranType = tranType, attributes = attributes, tranResult = tranResult }).@return;

        /// <summary>
        /// cardId and consumerId are ints here, as in replenishCash and untokenize, while tranId is
        /// a long.
        /// </summary>
        public EC2ReplenishResponse replenishEncrypted(string username, string password, string serialNumber, long tranId, long replenishAmount, int readerType, int trackLen, string trackData, string keySerialNumber, string entryType, int cardId, int consumerId, string tranResult) =>
            Channel.replenishEncrypted(new replenishEncryptedRequest { username = username, password = password, serialNumber = serialNumber, tranId = tranId, replenishAmount = replenishAmount, readerType = readerType, trackLen = trackLen, trackData = trackData, keySerialNumber = keySerialNumber, entryType = entryType, cardId = cardId, consumerId = consumerId, tranResult = tranResult }).@return;

        public EC2ReplenishResponse replenishCash(string username, string password, string serialNumber, long tranId, long replenishAmount, int cardId, int consumerId, string tranResult) =>
            Channel.replenishCash(new replenishCashRequest { username = username, password = password, serialNumber = serialNumber, tranId = tranId, replenishAmount = replenishAmount, cardId = cardId, consumerId = consumerId, tranResult = tranResult }).@return;

        /// <summary>
        /// batchId is a string, and the result is the plain EC2Response, as with untokenize.
        /// </summary>
        public EC2Response batch(string username, string password, string serialNumber, long tranId, long batchAmount, string tranResult, string batchId, string cardData) =>
            Channel.batch(new batchRequest { username = username, password = password, serialNumber = serialNumber, tranId = tranId, batchAmount = batchAmount, tranResult = tranResult, batchId = batchId, cardData = cardData }).@return;

        /// <summary>
        /// billingZip is sent by this operation alone; the result is an EC2TokenResponse.
        /// </summary>
        public EC2TokenResponse tokenizeEncrypted(string username, string password, string serialNumber, long tranId, int readerType, int trackLen, string trackData, string keySerialNumber, string billingZip, string attributes, string tranResult) =>
            Channel.tokenizeEncrypted(new tokenizeEncryptedRequest { username = username, password = password, serialNumber = serialNumber, tranId = tranId, readerType = readerType, trackLen = trackLen, trackData = trackData, keySerialNumber = keySerialNumber, billingZip = billingZip, attributes = attributes, tranResult = tranResult }).@return;

        /// <summary>
        /// untokenize is the one operation here that takes no tranResult, and it takes no tranId
        /// either.
        /// </summary>
        public EC2Response untokenize(string username, string password, string serialNumber, int cardId, string trackData, string attributes) =>
            Channel.untokenize(new untokenizeRequest { username = username, password = password, serialNumber = serialNumber, cardId = cardId, trackData = trackData, attributes = attributes }).@return;
    }
}
