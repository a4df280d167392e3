/*
 * Scope of an update: everything, firmware only, or drivers only.
 */
namespace Evritra.Server.Honolulu.Common
{
    public enum UpdateType
    {
        All,
        Firmware,
        driver
    }
}
