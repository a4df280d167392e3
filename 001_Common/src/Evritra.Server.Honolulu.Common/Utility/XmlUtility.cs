/*
 * Extension methods that load an XmlDocument from a file's text and save it back, with saving
 * serialized through a named mutex derived from the file path.
 */
using System.Xml;

namespace Evritra.Server.Honolulu.Common.Utility
{
    public static class XmlUtility
    {
        /// <summary>
        /// Returns the same instance it loaded into, so the call can be chained after construction.
        /// </summary>
        public static XmlDocument LoadXmlThreadSafe(this XmlDocument document, string path)
        {
            document.LoadXml(FileUtility.ReadAllTextThreadSafe(path));
            return document;
        }

        public static void SaveXmlThreadSafe(this XmlDocument document, string path)
        {
            // The mutex name comes from the path, so saves to the same path under the same name
            // wait for each other.
            using (LxciMutex mutex = LxciMutex.GetLxciMutex(false, MiscUtil.TransformMutexName(path)))
            {
                mutex.WaitOne();
                try
                {
                    document.Save(path);
                }
                catch
                {
                    throw;
                }
                finally
                {
                    // Runs whether or not Save throws, so the mutex is always released before
                    // disposal.
                    mutex.ReleaseMutex();
                }
            }
        }
    }
}
