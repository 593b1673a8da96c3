/*
 * Helpers for the USAT ePort Connect payment flow. They fix a numeric transaction ID, parse
 * attribute text into key/value pairs, convert card tokens and EC2 response objects to and from
 * XML, and convert between whole cents and decimal currency. GetUSATTransactionID may write back
 * to the transaction, so later reads of TransactionId match the number it returned. The XML
 * writers all work the same way: they serialize without an XML declaration, log any exception, and
 * return whatever text was written. The token reader returns null on failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using DataModel;
using Service.CreditHandler.EPortConnect;

namespace Service.CreditHandler
{
    public static class USATExtensions
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Returns TransactionId as a long and stores a new timestamp when the field is empty or
        /// not numeric. For example, "12345" returns 12345 and leaves the field unchanged, while
        /// "abc" logs an error, stores a fresh timestamp as text and returns it.
        /// </summary>
        public static long GetUSATTransactionID(this TransactionData transaction)
        {
            // The timestamp is computed first as the result for the empty case. A failed TryParse
            // overwrites it with 0, which is why a new timestamp is generated after the parse
            // fails.
            long transactionId = transaction.GenerateTimestamp();
            if (!string.IsNullOrEmpty(transaction.TransactionId))
            {
                if (!long.TryParse(transaction.TransactionId, out transactionId))
                {
                    logger.Error($"GetUSATTransactionID: Failure to read populated transactionId:{transaction.TransactionId} - defaulting to current Timestamp");
                    transactionId = transaction.GenerateTimestamp();
                    transaction.TransactionId = transactionId.ToString();
                }
            }
            else
            {
                transaction.TransactionId = transactionId.ToString();
            }

            return transactionId;
        }

        /// <summary>
        /// Splits on '\n' and keeps only lines with exactly one '='. For example, "a=1\nb=2\nc"
        /// gives {a:1, b:2}, and a line such as "k=x=y" is dropped. A repeated key makes
        /// ToDictionary throw ArgumentException.
        /// </summary>
        public static Dictionary<string, string> USATAttributesToDictionary(this string attributes) {
            return attributes.Split('\n')
                    .Select((x) => x.Split('='))
                    .Where((x) => x.Length == 2)
                    .ToDictionary((x) => x.First(), (x) => x.Last());
        }

        /// <summary>
        /// Any failure, such as null input, malformed XML or an unexpected root element, is logged
        /// and returns null, so callers must check the result before using it.
        /// </summary>
        public static USATCardToken ToUSATCardToken(this string tokenData)
        {
            USATCardToken cardToken = null;

            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(USATCardToken));
                using (var sr = new StringReader(tokenData))
                {
                    using (var xr = System.Xml.XmlReader.Create(sr))
                    {
                        cardToken = (USATCardToken)serializer.Deserialize(xr);                        
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An unhandled exception has occurred while attempting to Load USATCardToken from string");
            }
            return cardToken;
        }

        /// <summary>
        /// On a serialization error the exception is only logged, and the text written so far is
        /// returned, which may be empty, rather than null.
        /// </summary>
        public static string ToXml(this EC2AuthResponse response)
        {
            StringWriter stringWriter = new StringWriter();
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(EC2AuthResponse));
                using (var xw = System.Xml.XmlWriter.Create(stringWriter, new System.Xml.XmlWriterSettings() { OmitXmlDeclaration = true }))
                {
                    serializer.Serialize(xw, response);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An unhandled exception has occurred while attempting to save USAT Eport Connect response to XML");
            }
            return stringWriter.ToString();
        }

        /// <summary>
        /// Same serialize-and-log pattern as the other ToXml overloads, applied to EC2Response.
        /// </summary>
        public static string ToXml(this EC2Response response)
        {
            StringWriter stringWriter = new StringWriter();
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(EC2Response));
                using (var xw = System.Xml.XmlWriter.Create(stringWriter, new System.Xml.XmlWriterSettings() { OmitXmlDeclaration = true }))
                {
                    serializer.Serialize(xw, response);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An unhandled exception has occurred while attempting to save USAT Eport Connect response to XML");
            }
            return stringWriter.ToString();
        }

        /// <summary>
        /// Same pattern for EC2TokenResponse.
        /// </summary>
        public static string ToXml(this EC2TokenResponse response)
        {
            StringWriter stringWriter = new StringWriter();
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(EC2TokenResponse));
                using (var xw = System.Xml.XmlWriter.Create(stringWriter, new System.Xml.XmlWriterSettings() { OmitXmlDeclaration = true }))
                {
                    serializer.Serialize(xw, response);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An unhandled exception has occurred while attempting to save USAT Eport Connect response to XML");
            }
            return stringWriter.ToString();
        }

        /// <summary>
        /// Produces the text that ToUSATCardToken reads back, so the two methods round-trip a token
        /// through XML.
        /// </summary>
        public static string ToXml(this USATCardToken cardToken)
        {
            StringWriter stringWriter = new StringWriter();
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(USATCardToken));
                using (var xw = System.Xml.XmlWriter.Create(stringWriter, new System.Xml.XmlWriterSettings() { OmitXmlDeclaration = true }))
                {
                    serializer.Serialize(xw, cardToken);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An unhandled exception has occurred while attempting to save USAT Card Token Data to XML");
            }
            return stringWriter.ToString();
        }

        /// <summary>
        /// Same pattern for EC2CardInfo.
        /// </summary>
        public static string ToXml(this EC2CardInfo response)
        {
            StringWriter stringWriter = new StringWriter();
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(EC2CardInfo));
                using (var xw = System.Xml.XmlWriter.Create(stringWriter, new System.Xml.XmlWriterSettings() { OmitXmlDeclaration = true }))
                {
                    serializer.Serialize(xw, response);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An unhandled exception has occurred while attempting to save USAT Eport Connect response to XML");
            }
            return stringWriter.ToString();
        }

        /// <summary>
        /// Treats the value as cents: 1999 becomes 19.99 and -5 becomes -0.05.
        /// </summary>
        public static decimal ToCurrency(this long value) => value / 100M;
        /// <summary>
        /// Scales to cents and rounds halves away from zero: 19.995 becomes 1999.5 and then 2000,
        /// and -0.005 becomes -1. A result outside the long range throws OverflowException on the
        /// cast.
        /// </summary>
        public static long ToIntegerCurrency(this decimal value) => (long)Math.Round(100 * value, MidpointRounding.AwayFromZero);
    }


    /// <summary>
    /// XmlSerializer maps the two public properties to child elements by their names, which is the
    /// shape ToUSATCardToken expects to read.
    /// </summary>
    public class USATCardToken
    {
        public string Token { get; set; }
        public string CardId { get; set; }
    }
}
