/*
 * Reads a multipart upload stream, checks its MD5 against the caller's value, and stores the saved
 * temporary file under a caller-chosen guid in a static concurrent registry that GetUploadedFile
 * reads. Each temporary file is registered with AppRuntime through addTMP and dropped through
 * deleteTMP with the same name and path, so removing a registry entry also deletes its file.
 * CleanExpiredFiles removes entries older than 300 seconds.
 */
using Evritra.Server.Honolulu.Common.Logging;
using Evritra.Server.Honolulu.Common.Net;
using System;
using System.Collections.Concurrent;
using System.IO;

namespace Evritra.Server.Honolulu.Common.Utility
{
    public class UploadFileUtil
    {
        public static readonly string UPLOAD_FORM_NAME = "lxci_file";

        public class UploadedFile
        {
            public string fileGuid { get; set; }
            public string filePath { get; set; }
            public string fileName { get; set; }

            public DateTime uploadTime { get; set; }
        }

        /// <summary>
        /// Keys compare case-insensitively, so "AB12" and "ab12" name the same upload.
        /// </summary>
        private static ConcurrentDictionary<string, UploadedFile> _tempUploadedFiles = new ConcurrentDictionary<string, UploadedFile>(StringComparer.OrdinalIgnoreCase);

        public static UploadedFile HandleUploadedFile(Stream httpStream, string guid, string md5, string form_name = null)
        {
            if (httpStream == null) { throw new Exception("Invalid request body."); }
            if (string.IsNullOrEmpty(guid) || string.IsNullOrEmpty(md5)) { throw new Exception("guid or md5 should not be empty."); }
            if (string.IsNullOrEmpty(form_name)) { form_name = UPLOAD_FORM_NAME; }

            var tempFile = HttpClient.ParseFormDataFile(httpStream, form_name);
            if (string.IsNullOrEmpty(tempFile.Item1) || !File.Exists(tempFile.Item1)) { throw new Exception("Parse multi/form-data failed."); }
            string _md5 = MiscUtil.md5file(tempFile.Item1);
            // This runs before the MD5 check, so the file is already tracked with an expiry of
            // AppConfig.EXPIRED_SECONDS if a later step fails.
            AppRuntime.GetSingleton().addTMP(Path.GetFileName(tempFile.Item1), null, AppConfig.EXPIRED_SECONDS);
            // Hex digests are compared ignoring case. On a mismatch, the temp file is deleted
            // before the exception is thrown, and any deletion error is ignored.
            if (!string.IsNullOrEmpty(md5) && !md5.Equals(_md5, StringComparison.OrdinalIgnoreCase))
            {
                try { AppRuntime.GetSingleton().deleteTMP(Path.GetFileName(tempFile.Item1), tempFile.Item1); } catch (Exception) { }
                throw new Exception("File MD5 value is not consistent.");
            }
            var fileInfo = new UploadedFile() { fileGuid = guid, filePath = tempFile.Item1, fileName = tempFile.Item2, uploadTime = DateTime.UtcNow };
            if (AddUploadedFile(guid, fileInfo))
            {
                LoggerWacPlugin.GetSingleton().Logger.Info("Save uploaded file {0} at {1} temporary", tempFile.Item2, tempFile.Item1);
                return fileInfo;
            }
            // This is reached only when TryAdd fails, for example when another thread adds the
            // same guid between the removal and the add. The new file is then deleted.
            AppRuntime.GetSingleton().deleteTMP(Path.GetFileName(tempFile.Item1), tempFile.Item1);
            throw new Exception("Failed to save uploaded file.");
        }

        public static bool AddUploadedFile(string guid, UploadedFile uf)
        {
            if (string.IsNullOrEmpty(guid) || uf == null) { return false; }
            // Replacing an entry removes the previous one first, and that also deletes the
            // previous file.
            RemoveUploadedFile(guid);
            return _tempUploadedFiles.TryAdd(guid, uf);
        }

        public static UploadedFile GetUploadedFile(string guid)
        {
            UploadedFile fileData = null;
            // A null guid makes ConcurrentDictionary throw ArgumentNullException instead of
            // returning null.
            if (_tempUploadedFiles.TryGetValue(guid, out fileData))
            {
                return fileData;
            }
            return null;
        }

        public static UploadedFile RemoveUploadedFile(string guid)
        {
            UploadedFile fileData = null;
            if (_tempUploadedFiles.TryRemove(guid, out fileData))
            {
                if (fileData != null)
                {
                    // Deletion errors are swallowed, and the entry is gone from the registry
                    // either way.
                    try { AppRuntime.GetSingleton().deleteTMP(Path.GetFileName(fileData.filePath), fileData.filePath); } catch (Exception) { }
                }
            }
            return fileData;
        }

        public static void CleanExpiredFiles()
        {
            UploadedFile fileData = null;
            // Keys returns a snapshot, so entries can be removed inside the loop. TryGetValue
            // skips guids that other threads removed in the meantime.
            foreach (var fileGuid in _tempUploadedFiles.Keys)
            {
                if (_tempUploadedFiles.TryGetValue(fileGuid, out fileData))
                {
                    // A file uploaded at 10:00:00 is kept by a cleanup at 10:04:59 and removed by
                    // one after 10:05:00. This fixed limit applies whatever
                    // AppConfig.EXPIRED_SECONDS is.
                    if (fileData == null || (DateTime.UtcNow.Subtract(fileData.uploadTime).TotalSeconds > 300))
                    {
                        RemoveUploadedFile(fileGuid);
                    }
                }
            }
        }
    }
}
