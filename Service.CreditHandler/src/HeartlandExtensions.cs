/*
 * Turns the payment request and response objects into XML text through three extension methods,
 * one per message type, each following the same steps. An XmlSerializer for that exact type writes
 * through an XmlWriter into a StringWriter, with the XML declaration left out. Failures are caught
 * and logged rather than thrown, so the caller still gets a string back, which is empty or holds
 * only what was written before the failure.
 */
using Newtonsoft.Json;
using Service.Configuration;
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace Service.CreditHandler
{
    public static class HeartlandExtensions
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public static string ToXml(this HeartlandPortico.PosResponse response)
        {
            // The StringWriter is created outside the try so that any text written before a caught
            // exception can still be returned after the catch block.
            var xmlString = new StringWriter();
            try
            {
                var serializer = new XmlSerializer(typeof(HeartlandPortico.PosResponse));

                // Disposing the XmlWriter at the end of the using block flushes its buffered
                // output into the StringWriter, which must happen before ToString reads it.
                using (var writer = XmlWriter.Create(xmlString, new XmlWriterSettings { OmitXmlDeclaration = true }))
                {
                    serializer.Serialize(writer, response);
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "An unhandled exception has occurred while attempting to save Heartland Portico Response to xml");
            }

            return xmlString.ToString();
        }

        /// <summary>
        /// Same steps as the response overload, applied to the versioned transaction request type.
        /// </summary>
        public static string ToXml(this HeartlandPortico.PosRequestVer10Transaction request)
        {
            var xmlString = new StringWriter();
            try
            {
                var serializer = new XmlSerializer(typeof(HeartlandPortico.PosRequestVer10Transaction));

                using (var writer = XmlWriter.Create(xmlString, new XmlWriterSettings { OmitXmlDeclaration = true }))
                {
                    serializer.Serialize(writer, request);
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "An unhandled exception has occurred while attempting to save Heartland Portico Response to xml");
            }

            return xmlString.ToString();
        }

        /// <summary>
        /// Same steps again, for the outer request wrapper type.
        /// </summary>
        public static string ToXml(this HeartlandPortico.PosRequest request)
        {
            var xmlString = new StringWriter();
            try
            {
                var serializer = new XmlSerializer(typeof(HeartlandPortico.PosRequest));

                using (var writer = XmlWriter.Create(xmlString, new XmlWriterSettings { OmitXmlDeclaration = true }))
                {
                    serializer.Serialize(writer, request);
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "An unhandled exception has occurred while attempting to save Heartland Portico Response to xml");
            }

            return xmlString.ToString();
        }
    }
}
