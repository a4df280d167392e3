namespace Evritra.Server.Honolulu.IBMgmt.CauPlugin
{
    public interface ICauUpdateOptions
    {
        //General option
        string JobId { get; }        

        string MachineName { get; }

        bool IsPermitSuspendBitLocker { get; }

        /// <summary>
        /// Force is the only option with a setter, so it alone can change after the options object
        /// exists.
        /// </summary>
        bool Force { get; set; }

        int Simulate { get; }
       
        string InBandLogFolderPath { get; }

        string InBandOneCLIExePath { get;  }

        string InBandModulePath { get; }

        //The following paths are used to store data and log on node
        string InBandRepositoryPath { get; }
    }
}
