/*
 * Predicate over an update package's files that returns true or false for the whole set.
 */
namespace Evritra.Server.Honolulu.Common.Repository
{
    public delegate bool SystemUpdateFilterDelegate(UpdatePackage.UpdateFile[] files);
}
