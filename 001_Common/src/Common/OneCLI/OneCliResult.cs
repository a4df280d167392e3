/*
 * Result categories for OneCLI operations, with Overall as zero.
 */
namespace Evritra.Server.Honolulu.Common.OneCLI
{
    public enum OneCliCommonResultEnum
    {
        Overall = 0,
        Scan,
        Query,
        Compare,
        Flash,
    }
}
