/*
 * Defines the answer types as a small hierarchy. Every answer gets its return code, message and
 * serial number from EC2Response, and each subtype adds only its operation's fields.
 * EC2ReplenishResponse extends EC2AuthResponse, so a replenish answer can stand wherever an auth
 * answer is expected.
 */
using System.Xml.Serialization;

namespace Service.CreditHandler.EPortConnect
{
    /// <summary>
    /// ePort Connect's answers, with the members the clients read
    /// </summary>
    public class EC2Response
    {
        public int returnCode { get; set; }
        public string returnMessage { get; set; }
        public string serialNumber { get; set; }
    }

    /// <summary>
    /// Adds only newPassword to the base answer.
    /// </summary>
    public class EC2ProcessUpdatesResponse : EC2Response
    {
        public string newPassword { get; set; }
    }

    public class EC2CardInfo : EC2Response
    {
        public int cardId { get; set; }
        public int consumerId { get; set; }
        /// <summary>
        /// A long rather than a decimal, so the balance arrives as a whole number.
        /// </summary>
        public long balanceAmount { get; set; }
        public string attributes { get; set; }
    }

    [XmlInclude(typeof(EC2ReplenishResponse))]   // the replenish answer is logged through this type's ToXml
    public class EC2AuthResponse : EC2Response
    {
        public int actionCode { get; set; }
        public long newTranId { get; set; }
        public int cardId { get; set; }
        public string attributes { get; set; }
    }

    public class EC2ReplenishResponse : EC2AuthResponse
    {
        /// <summary>
        /// The only field a replenish answer adds to an auth answer.
        /// </summary>
        public long replenishBalanceAmount { get; set; }
    }

    public class EC2TokenResponse : EC2Response
    {
        public string tokenHex { get; set; }
        public int cardId { get; set; }
    }
}
