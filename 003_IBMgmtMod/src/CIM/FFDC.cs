/*
 * Triggers an FFDC collection through IpmiKcs, waits for it to finish, then pulls the resulting
 * archive over SFTP into the local service data folder and returns its local path. The method
 * polls the collection status and asks ServerInventory which ImmType the host reports. That type
 * decides the SFTP account, remote folder and file extension. Any failure is logged and turned
 * into a null return, so callers only need to check for null.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Evritra.Server.Honolulu.Common;
using Evritra.Server.Honolulu.Common.Logging;
using Evritra.Server.Honolulu.IBMgmt.Mod.Models;
using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Sftp;
using Wbem;

namespace Evritra.Server.Honolulu.IBMgmt.Mod.CIM
{
    public class FFDC
    {
        /// <summary>
        /// Resolved once, when the class is first used; every downloaded archive is written into
        /// this folder.
        /// </summary>
        private static string ServiceDataPath = InBandModules.GetIBMgmtServiceDataPath(null);

        public static string CollectFFDCDataFileToServer(WbemClient client)
        {
            string username;
            string password;

            var watch = DateTime.Now;

            var totalTime = 0;    // seconds
            var freq = 3;         // interval to query IPMI status (seconds)
            var maxTime = 15 * 60; // seconds
            string DownloadedFile = null;
            ConnectionInfo connection = null;
            string filepath;
            string fileextension = ".tzz";

            try
            {
                IpmiKcs.GetSingleton().StartFfdcCollection();

                // With a 3-second step the loop keeps sleeping while totalTime is at most 900, so
                // it ends after at most 301 waits (903 seconds). After that it moves on to the
                // download whether or not collection reported completion.
                do
                {
                    Thread.Sleep(freq * 1000);
                    totalTime += freq;
                } while (!IpmiKcs.GetSingleton().IsFfdcCollectionComplete() && totalTime <= maxTime);

                username = client.Username;
                password = client.Password;

                // /download/ffdc/
                ImmType immType = ServerInventory.GetImmType(client);
                LoggerWacPlugin.GetSingleton().Logger.Info(string.Format("immtype = {0}", immType));

                // IMM2 logs in with a separate download account from IpmiKcs instead of the
                // client's credentials; if none is returned, both strings stay empty and login is
                // tried with them.
                if (immType == ImmType.IMM2)
                {
                    string banjoUserName = "";
                    string banjoPassword = "";

                    var banjo_info = IpmiKcs.GetSingleton().GetSftpDownloadAccount();
                    if (banjo_info != null)
                    {
                        banjoUserName = banjo_info.Item1;
                        banjoPassword = banjo_info.Item2;
                    }

                    filepath = "/download/ffdc/";
                    username = banjoUserName;
                    password = banjoPassword;
                    fileextension = ".tgz";

                    var keyboardInteractiveAuthenticationMethod = new KeyboardInteractiveAuthenticationMethod(username);
                    var passwordAuthenticationMethod = new PasswordAuthenticationMethod(username, password);
                    // Gives the password to every prompt whose text contains "Password" in any
                    // letter case; other prompts are left unanswered.
                    keyboardInteractiveAuthenticationMethod.AuthenticationPrompt += ((sender, e) =>
                    {
                        foreach (var prompt in e.Prompts)
                        {
                            if (prompt.Request.IndexOf("Password", StringComparison.CurrentCultureIgnoreCase) != -1)
                            {
                                prompt.Response = password;
                            }
                        }
                    });

                    AuthenticationMethod[] authenticationMethods = new AuthenticationMethod[]
                        { passwordAuthenticationMethod, keyboardInteractiveAuthenticationMethod };

                    connection = new ConnectionInfo(client.Hostname, 115, username, authenticationMethods);
                }
                else if (immType == ImmType.XCC)
                {
                    // XCC keeps the client's own credentials and the default ".tzz" extension, and
                    // only the folder differs from IMM2.
                    filepath = "/download/ffdc/imm_dump/";
                    connection = new PasswordConnectionInfo(client.Hostname, 115, username, password);
                }
                else
                {
                    LoggerWacPlugin.GetSingleton().Logger.Info("Got incompatible imm type.");
                    // Any other type ends here with null, since DownloadedFile has not been set
                    // yet.
                    return DownloadedFile;
                }

                using (var sftp = new SftpClient(connection))
                {
                    var stopWatch = DateTime.Now;

                    SftpFile downloadedFile = null;
                    sftp.Connect();

                    var files = sftp.ListDirectory(filepath).ToArray();

                    // Takes the first entry, in the server's listing order, whose name ends with
                    // the expected extension; if several archives exist, only that one is fetched.
                    for (var i = 0; i < files.Length; i++)
                    {
                        if (files[i].Name.EndsWith(fileextension))
                        {
                            downloadedFile = files[i];
                            break;
                        }
                    }

                    if (downloadedFile != null)
                    {
                        DownloadedFile = Path.Combine(ServiceDataPath, downloadedFile.Name);

                        // FileMode.Create overwrites a local file of the same name left by an
                        // earlier run.
                        using (var newfile = File.Open(DownloadedFile, FileMode.Create))
                        {
                            var downloadWatch = DateTime.Now;
                            sftp.DownloadFile(downloadedFile.FullName, newfile);
                        }
                    }
                    sftp.Disconnect();
                }

                // Null here means the remote folder held no matching file.
                return DownloadedFile;
            }
            catch (Exception e)
            {
                // Connection, login or transfer failures end up at the null return below, even
                // when a local file was already created.
                LoggerWacPlugin.GetSingleton().Logger.Info($"Exception at Collect FFDC Data File To Server: {e.Message}{e.StackTrace}");
            }

            return null;
        }
    }
}
