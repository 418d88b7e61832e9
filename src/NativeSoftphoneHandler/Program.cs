/*
 * Checks for and applies a config update first, then forwards each line read from standard input
 * through one PipeClient until input ends. It then writes an empty string so that the last answer
 * can arrive before the client is closed. The static helpers report a failed connection on
 * standard output and kill processes by name, and config holds the settings path, which Updates
 * reads.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace NativeSoftphoneHandler
{
    class Program
    {
        static void Main()
        {
            // The update runs before the pipe client exists, so no line is forwarded until the
            // config has been migrated.
            if (Updates.needUpdate()) Updates.doUpdate();

            PipeClient pipeClient = new PipeClient();
            string lineRead;
            // ReadLine returns null only at end of input, for example when the caller closes
            // standard input.
            while ((lineRead = Console.ReadLine()) != null)
            {
                pipeClient.write(lineRead);
            }
            // wait for the last answer
            pipeClient.write("");
            pipeClient.close();
        }

        #region public methods
        public static void writeConnectFailed()
        {
            Console.WriteLine("connect failed");
        }

        public static void killLinphonec()
        {
            killProcesses("linphonec");
        }

        /// <summary>
        /// kill the "has stopped working" windows of a crashed linphonec
        /// </summary>
        public static void killAppCrashWindows()
        {
            killProcesses("WerFault");
        }
        #endregion

        #region private methods
        private static void killProcesses(string name)
        {
            // This kills every process with that name, including ones this program did not start,
            // and does nothing when none is found.
            foreach (Process process in Process.GetProcessesByName(name))
            {
                process.Kill();
            }
        }
        #endregion

        #region fields
        /// <summary>
        /// On Linux, .NET resolves ApplicationData from XDG_CONFIG_HOME, which lets a caller
        /// redirect this path.
        /// </summary>
        public static string config = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "linphonerc");
        public static string version = "1.0.6";
        #endregion
    }
}
