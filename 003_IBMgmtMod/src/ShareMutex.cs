/*
 * Opens or creates a named system mutex and grants full control to the world (Everyone) SID, so
 * processes running under other accounts can open it too.
 */
using Evritra.Server.Honolulu.Common.Utility;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace Evritra.Server.Honolulu.IBMgmt.Mod
{
	public class ShareMutex : LxciMutex
	{
		private ShareMutex(Mutex mutex, bool createdNew) : base(mutex, createdNew)
		{
		}

		public static ShareMutex Lock(bool initiallyOwned, string name)
		{
			bool createdNew;

			SecurityIdentifier worldSid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
			MutexSecurity securitySettings = new MutexSecurity();
			MutexAccessRule rule = new MutexAccessRule(worldSid, MutexRights.FullControl, AccessControlType.Allow);
			securitySettings.AddAccessRule(rule);

			// createdNew records whether this call created the mutex or opened an existing one.
			// The access rules are applied after the mutex is opened.
			Mutex mutex = new Mutex(initiallyOwned, name, out createdNew);

			mutex.SetAccessControl(securitySettings);

			return new ShareMutex(mutex, createdNew);
		}
	}
}
