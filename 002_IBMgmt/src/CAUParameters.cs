/*
 * Turns a loosely typed Hashtable of string settings into a typed CAUParameters object. Each key
 * is read on its own, and a missing or unparsable value falls back to a default instead of
 * throwing.
 */
using System;
using System.Collections;
using Evritra.Server.Honolulu.Common;

namespace Evritra.Server.Honolulu.IBMgmt.CauPlugin
{
    public class CAUParameters
    {
        public string RootFolderPath { get; set; }
        public LogLevel LogLevel { get; set; }
        public UpdateTypeEnum UpdateType { get; set; }

        public int Simulate { get; set; }
        public bool Force { set; get; }
        public bool IsPermitSuspendBitLocker { set; get; }

        //
        // Load Parameters From Hashtable
        //
        public static CAUParameters LoadFromHashtable(Hashtable hashtable)
        {
            CAUParameters parameters = new CAUParameters();
            // RootFolderPath stays null when the key is absent, and any non-null value is
            // converted with ToString, so it need not be a string.
            if (hashtable["RootFolderPath"] != null)
            {
                parameters.RootFolderPath = hashtable["RootFolderPath"].ToString();
            }

            // update type parameter
            UpdateTypeEnum parsedUpdateType;
            // A missing, non-string or unknown value makes TryParse fail and leaves the enum's
            // zero value, so no error surfaces here. The same holds for LogLevel below.
            Enum.TryParse<UpdateTypeEnum>(hashtable["UpdateType"] as string, out parsedUpdateType);
            parameters.UpdateType = parsedUpdateType;

            // LogLevel parameter
            LogLevel parsedLogLevel;
            Enum.TryParse<LogLevel>(hashtable["LogLevel"] as string, out parsedLogLevel);
            parameters.LogLevel = parsedLogLevel;

            // simulate parameter
            int parsedSimulate = 0;
            string s_simulate = hashtable["Simulate"] as string;
            if (s_simulate != null)
            {
                // An absent key keeps 0, and a present but non-numeric or negative value becomes
                // 60. For example "abc" or "-5" gives 60, while "30" gives 30.
                if (int.TryParse(s_simulate, out parsedSimulate) == false || parsedSimulate < 0)
                {
                    parsedSimulate = 60; //default
                }
            }
            parameters.Simulate = parsedSimulate;

            // Force parameter
            // default is false
            bool parsedForce = false;
            // Only the strings "true" or "false", in any case, change Force. Anything else,
            // including a missing key, leaves it false.
            bool.TryParse(hashtable["Force"] as string, out parsedForce);
            parameters.Force = parsedForce;

            return parameters;
        }
    }
}
