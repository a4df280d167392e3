/*
 * Plain property classes with no logic, nesting as model, then updates, then OEM data, then
 * per-software inventory entries and a fix identifier; any property may be null unless set.
 */
namespace Evritra.Server.Honolulu.Common.Repository
{
    public class LabradorModel
    {
        public LabradorUpdate[] Updates { get; set; }
    }

    public class LabradorUpdate
    {
        /// <summary>
        /// This is a single string, separate from the structured entry array under Oem.Inventory;
        /// the two are not linked by code.
        /// </summary>
        public string Inventory { get; set; }
        public LabradorOem Oem { get; set; }
        public string Locations { get; set; }
        public string AuthenticitySignature { get; set; }
        public string Payload { get; set; }
    }

    public class LabradorOem
    {
        public LabradorInventory[] Inventory { get; set; }
        public LabradorFixId FixId { get; set; }
    }

    public class LabradorInventory
    {
        public string SoftwareId { get; set; }
        public string Version { get; set; }
        public string OperatingSystem { get; set; }
        public string Payload { get; set; }
    }

    public class LabradorFixId
    {
        public string DsNumber { get; set; }
        public string Name { get; set; }
    }
}
