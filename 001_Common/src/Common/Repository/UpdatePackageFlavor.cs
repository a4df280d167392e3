/*
 * Packaging styles of an update package. Legacy is zero and so is the default.
 */
namespace Evritra.Server.Honolulu.Common.Repository
{
    public enum UpdatePackageFlavor
    {
        Legacy = 0,
        Labrador,
        Unknown,
        FQRU,
        UDP
    }
}
