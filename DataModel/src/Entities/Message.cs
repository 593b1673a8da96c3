using System;
using System.ComponentModel.DataAnnotations;

namespace DataModel
{
    /// <summary>
    /// A message for the back office: with a recipient it is a message, without one an event.
    /// Sale is the sale as JSON, Attachments the ids of data files, comma-separated.
    /// </summary>
    public class Message
    {
        [Key]
        public int Id { get; set; }
        public MessageTypes MessageType { get; set; }
        public DateTime MessageTime { get; set; }
        public string Recipient { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public string Sale { get; set; }
        public string Attachments { get; set; }
        public bool Sent { get; set; }
    }
}
