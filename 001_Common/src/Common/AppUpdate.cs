/*
 * Contract for checking an update payload zip and installing it by a chosen method.
 */
using System;

namespace Evritra.Server.Honolulu.Common
{
    public interface AppUpdateIf
    {
        AppUpdate checkUpdate(String payloadZipFilePath);
        void installUpdate(String payloadZipFilePath, String updateMethod, Boolean bQuietOnVersionComparison);
    }
}
