/*
 * Serializes reads, writes and copies of files by holding a LxciMutex obtained for each file's
 * path (through MiscUtil.TransformMutexName) around the file operation. Each method gets the lock,
 * waits on it, runs the File call and releases the lock in a finally block, so the lock is
 * released even when the operation throws. The exception still reaches the caller. A copy locks
 * both the source and the destination before it touches either file.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace Evritra.Server.Honolulu.Common.Utility
{
    public static class FileUtility
    {
        public static string ReadAllTextThreadSafe(string path)
        {
            using (LxciMutex mutex = LxciMutex.GetLxciMutex(false, MiscUtil.TransformMutexName(path)))
            {
                // WaitOne blocks until this caller owns the lock, so the read cannot overlap
                // another locked operation on the same path.
                mutex.WaitOne();
                try
                {
                    return File.ReadAllText(path);
                }
                catch (Exception)
                {
                    throw;
                }
                finally
                {
                    mutex.ReleaseMutex();
                }
            }
        }

        public static void WriteAllTextThreadSafe(string path, string content)
        {
            using (LxciMutex mutex = LxciMutex.GetLxciMutex(false, MiscUtil.TransformMutexName(path)))
            {
                mutex.WaitOne();
                try
                {
                    // The content is always written as UTF-8, whatever encoding the file had
                    // before.
                    File.WriteAllText(path, content, Encoding.UTF8);
                }
                catch (Exception)
                {
                    throw;
                }
                finally
                {
                    mutex.ReleaseMutex();
                }
            }
        }

        public static void CopyFileThreadSafe(string source, string dest, bool overwrite = false)
        {
            // both mutexes are taken in name order, whichever way the copy goes
            string[] names = new[] { MiscUtil.TransformMutexName(source), MiscUtil.TransformMutexName(dest) }.OrderBy(x => x, StringComparer.Ordinal).ToArray();
            using (LxciMutex mutex = LxciMutex.GetLxciMutex(false, names[0]))
            {
                using (LxciMutex mutex2 = LxciMutex.GetLxciMutex(false, names[1]))
                {
                    // Taking the locks in sorted order means two copies running in opposite
                    // directions between the same pair of files cannot each hold one lock while
                    // waiting for the other.
                    mutex.WaitOne();
                    mutex2.WaitOne();
                    try
                    {
                        File.Copy(source, dest, overwrite);
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                    finally
                    {
                        // Both locks are released here whether the copy succeeds or throws.
                        mutex.ReleaseMutex();
                        mutex2.ReleaseMutex();
                    }
                }
            }
        }
    }

}
