/*
 * Checksum algorithms for update files. Unknown is zero and so is the default.
 */
namespace Evritra.Server.Honolulu.Common.Repository
{
    public enum UpdateFileChecksumAlgorithm
    {
        Unknown = 0,
        MD5,
        CRC32,
        SHA1,
        SHA256
    }
}
