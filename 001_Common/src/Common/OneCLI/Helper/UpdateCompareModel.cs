/*
 * Reads an XML document whose root is COMPARISON into a tree of nested types. Comparison holds
 * XMLVERSION and CONTENT, whose PACKAGES array lists each update with its ids, component,
 * installed version and new version. Parse reads a file path and ParseFromString reads XML text.
 * Each builds its own serializer for the Comparison type. The outer class only hosts these helpers
 * and types.
 */
using System.Xml.Serialization;
using System.IO;

namespace Evritra.Server.Honolulu.Common.OneCLI
{
    public class UpdateCompareModel
    {
        public static Comparison Parse(string filename)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(Comparison));
            // Opening a missing file throws, and the using block releases the stream on both
            // success and failure.
            using (FileStream fs = new FileStream(filename, FileMode.Open))
            {
                return (Comparison)serializer.Deserialize(fs);
            }
        }

        public static Comparison ParseFromString(string xml)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(Comparison));
            using (StringReader reader = new StringReader(xml))
            {
                return (Comparison)serializer.Deserialize(reader);
            }
        }

        /// <summary>
        /// The root mapping sits on the nested Comparison type because the serializer is created
        /// for that type, not for UpdateCompareModel.
        /// </summary>
        [XmlRoot("COMPARISON", IsNullable = false)]
        public class Comparison
        {
            public string XMLVERSION
            { get; set; }

            public CONTENT CONTENT
            { get; set; }
        }

        public class CONTENT
        {
            /// <summary>
            /// XmlSerializer expects a PACKAGES element with PACKAGE children here.
            /// </summary>
            public PACKAGE[] PACKAGES
            { get; set; }
        }

        public class PACKAGE
        {
            public string NAME
            { get; set; }

            /// <summary>
            /// Because SELECTED and REBOOT are ints, their element text must parse as integers or
            /// Deserialize throws. If either element is missing, its value stays 0.
            /// </summary>
            public int SELECTED
            { get; set; }

            public string MACROPACKAGEID
            { get; set; }

            public string UPDATEID
            { get; set; }

            public int REBOOT
            { get; set; }

            public string COMPONENT
            { get; set; }

            public string INSTALLEDVERSION
            { get; set; }

            public string NEWVERSION
            { get; set; }
        }
    }
}
