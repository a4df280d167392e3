namespace Evritra.Server.Honolulu.IBMgmt.Mod.Models
{
    /// <summary>
    /// Type of the server's management controller
    /// </summary>
    public enum ImmType
    {
        IMM2 = 0,
        XCC = 1,
        /// <summary>
        /// 99 marks an unrecognised controller, kept apart from the real values.
        /// </summary>
        INVALID = 99
    }
}
