/*
 * Kinds of file in an update package: metadata variants, payload, history and readme.
 */
namespace Evritra.Server.Honolulu.Common.Repository
{
    public enum UpdateFileType
    {
        XmlMetadata,
        IndexMetadata,
        InventoryMetadata,
        SignatureMetadata,
        Payload,
        History,
        Readme
    }
}
