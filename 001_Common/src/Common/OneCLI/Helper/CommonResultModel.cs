/*
 * Reads an XML result document whose root is COMMONRESULT into an object with a MESSAGE string and
 * a MODULES array. Each MODULE entry carries a name, a return code and an error message, all kept
 * as strings. Parse reads the XML from a file path and ParseFromString reads it from XML text.
 * Both build a new XmlSerializer on every call.
 */
using System.Xml.Serialization;
using System.IO;

namespace Evritra.Server.Honolulu.Common.OneCLI
{
    [XmlRoot("COMMONRESULT", IsNullable = false)]
    public class CommonResultModel
    {
        /// <summary>
        /// With no array attributes, XmlSerializer expects a MODULES element holding MODULE child
        /// elements; if that element is absent, this stays null.
        /// </summary>
        public MODULE[] MODULES
        { get; set; }

        public string MESSAGE
        { get; set; }

        public static CommonResultModel Parse(string filename)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(CommonResultModel));
            // FileMode.Open throws if the file does not exist, and the using block closes the
            // stream even when Deserialize throws on malformed XML or an unexpected root.
            using (FileStream fs = new FileStream(filename, FileMode.Open))
            {
                return (CommonResultModel)serializer.Deserialize(fs);
            }
        }

        public static CommonResultModel ParseFromString(string xml)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(CommonResultModel));
            using (StringReader reader = new StringReader(xml))
            {
                return (CommonResultModel)serializer.Deserialize(reader);
            }
        }

        public class MODULE
        {
            public string NAME
            { get; set; }

            public string RETURNCODE
            { get; set; }

            public string ERRORMESSAGE
            { get; set; }

            /// <summary>
            /// XmlSerializer needs this parameterless constructor to create MODULE items while
            /// reading.
            /// </summary>
            public MODULE()
            {
            }

            public MODULE(string name, string returnCode, string errorMessage)
            {
                NAME = name;
                RETURNCODE = returnCode;
                ERRORMESSAGE = errorMessage;
            }

            public override string ToString()
            {
                return $"CommonResult: Name ({NAME}), ReturnCode ({RETURNCODE}), ErrorMessage ({ERRORMESSAGE})";
            }
        }
    }
}
