using Evritra.Server.Honolulu.Common.Net;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Net.Http;
using System.Security.Authentication;

namespace Evritra.Server.Honolulu.Common.Net
{
    [Serializable]
    public class InvalidFormDataException : System.Exception
    {
        public InvalidFormDataException(String msg) : base(msg)
        {
        }
    }

    [Serializable]
    public class HttpRequestBodyEntry
    {
        // 0 - String type, 1 - file type. types other than String is added for scalability
        // String - textual data is stored in string,
        // File - For files, data is the file location. It serves as the backup solution
        public int type;
        public String data;

        // generic name of the key entry
        // For HTTP multi-part form, name represents the form name, 
        // For JSON, name represents the key name
        public String name;

        // Applicable to HTTP multi-file form only. the remote file name of the file
        public String filename;

        // used for files, file content is loaded into memory
        public byte[] bData = null;

        // length of content in the bData buffer
        public int bLength = 0;



        /// <summary>
        /// These are readonly fields, not const, so they cannot be used as switch case labels.
        /// </summary>
        public static readonly int DataType_String = 0;
        public static readonly int DataType_File = 1;

        public HttpRequestBodyEntry()
        {
        }
    }
}
