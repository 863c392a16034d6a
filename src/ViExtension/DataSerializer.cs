/*
 * Converts data-contract objects to XML text and back with DataContractSerializer; MessageHub uses
 * ToXml for outgoing message bodies and FromXml to rebuild each subscriber's object from a
 * received body.
 */
using System.IO;
using System.Runtime.Serialization;
using System.Xml;

namespace BrimerelFisher.Xcalibur.Service.ImplAcquisition.ViExtension
{
    internal static class DataSerializer
    {
        /// <summary>
        /// The serializer is built for the object's runtime type, so a null argument throws at
        /// GetType before any XML is written.
        /// </summary>
        public static string ToXml(object dataContractToBeSerialized)
        {
            var serializer = new DataContractSerializer(dataContractToBeSerialized.GetType());
            using (var stringWriter = new StringWriter())
            {
                using (var xmlWriter = new XmlTextWriter(stringWriter))
                {
                    serializer.WriteObject(xmlWriter, dataContractToBeSerialized);
                    return stringWriter.ToString();
                }
            }
        }

        public static object FromXml(string xmlDataContract, System.Type dataType)
        {
            var serializer = new DataContractSerializer(dataType);
            using (var stringReader = new StringReader(xmlDataContract))
            {
                // With DTDs prohibited, a document that carries one makes reading throw instead of
                // being processed, and the null resolver keeps external resources from being
                // loaded.
                using (var xmlReader = new XmlTextReader(stringReader) { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null })
                {
                    return serializer.ReadObject(xmlReader);
                }
            }
        }
    }
}
