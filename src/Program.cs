/*
 * Runs the updater as a single instance across all sessions. It takes a global named mutex without
 * waiting and exits quietly if another process holds it. With ownership it creates the update
 * manager and main form, links each to the other, runs the message loop, and releases the mutex
 * afterwards.
 */
using System;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;

namespace VXL1_16P_FirmwareUpdater
{
    static class Program
    {
        private const string MutexName = @"Global\Ralleria/VXL1-16PUpdater";

        /// <summary>
        /// アプリケーションのメイン エントリ ポイントです。
        /// </summary>
        [STAThread]
        static void Main()
        {
            // Full control for the world SID lets processes of any user account open the same
            // global mutex.
            MutexAccessRule account = new MutexAccessRule(
                new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                MutexRights.FullControl, AccessControlType.Allow);
            MutexSecurity security = new MutexSecurity();
            security.AddAccessRule(account);

            bool createdNew;
            // The security is handed to the constructor: SetAccessControl afterwards is not
            // supported everywhere the program runs.
            using (Mutex mutex = new Mutex(false, MutexName, out createdNew, security))
            {
                bool hasOwnership = false;
                try
                {
                    try
                    {
                        // A zero timeout tests for ownership without blocking.
                        hasOwnership = mutex.WaitOne(0, false);
                    }
                    catch (AbandonedMutexException)
                    {
                        // A previous holder exited without releasing the mutex, and the wait still
                        // grants ownership, so this run goes on.
                        hasOwnership = true;
                    }

                    if (hasOwnership == false)
                    {
                        return;
                    }

                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);

                    UpdateManager manager = new UpdateManager();

                    MainForm form = new MainForm(manager);
                    // The form takes the manager in its constructor. The manager gets the form
                    // afterwards so its device and status callbacks have a target.
                    manager.SetMainForm(form);

                    Application.Run(form);
                }
                finally
                {
                    // Releasing a mutex this thread does not own would throw, so release happens
                    // only after a successful acquire.
                    if (hasOwnership)
                    {
                        mutex.ReleaseMutex();
                    }
                }
            }
        }
    }
}
