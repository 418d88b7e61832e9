/*
 * Compares the version stored under [misc] ns_version with Program.version and, when they differ,
 * stops linphonec, forces two network settings to "0" and records the new version.
 */
using System;

namespace NativeSoftphoneHandler
{
    class Updates
    {
        public static bool needUpdate()
        {
            ConfigFileHandler.configfile = Program.config;
            string version = ConfigFileHandler.getParameter("misc", "ns_version");

            // A missing key gives null, which also counts as needing an update.
            return version != Program.version;
        }

        public static void doUpdate()
        {
            Console.WriteLine("do update.. ");
            Program.killLinphonec();
            System.Threading.Thread.Sleep(500);
            try
            {
                update106();

                // Reached only when update106 does not throw, so a failed update is tried again on
                // the next check.
                ConfigFileHandler.setParameter("misc", "ns_version", Program.version);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }

        private static void update106()
        {
            // A key that is absent reads as null, so setParameter adds it with "0" at the top of
            // its section.
            if (ConfigFileHandler.getParameter("net", "enable_nat_helper") != "0")
            {
                ConfigFileHandler.setParameter("net", "enable_nat_helper", "0");
            }
            if (ConfigFileHandler.getParameter("sip", "use_rport") != "0")
            {
                ConfigFileHandler.setParameter("sip", "use_rport", "0");
            }
        }
    }
}
