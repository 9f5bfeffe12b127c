/*
 * Reads application switches and server settings from the config file's appSettings section. The
 * boolean flags are read once by static field initializers. Each flag is true only when its value
 * equals "true" ignoring case, and a default applies when the key is absent. FakeFacade and the
 * string properties read the config again on every access.
 */
using System;
using System.Configuration;

namespace JalteNix
{
    public static class AppSettings
    {
        public static bool UseSampleData = (ConfigurationManager.AppSettings["usesampledata"] ?? "false").ToLower() == "true";
        public static bool IsUpdaterDisabled = (ConfigurationManager.AppSettings["updater_disabled"] ?? "false").ToLower() == "true";
        /// <summary>
        /// Unlike the other flags, a missing single_instance key yields true.
        /// </summary>
        public static bool IsSingleInstance = (ConfigurationManager.AppSettings["single_instance"] ?? "true").ToLower() == "true";
        public static bool DoLogNormalEvents = (ConfigurationManager.AppSettings["do_log_normal_events"] ?? "false").ToLower() == "true";
        public static bool DebugSyncManIntervals = (ConfigurationManager.AppSettings["debug_syncman_intervals"] ?? "false").ToLower() == "true";
        public static bool DoNotDeleteLogs = (ConfigurationManager.AppSettings["do_not_delete_logs"] ?? "false").ToLower() == "true";

        public static FakeFacadeOptions FakeFacade
        {
            get
            {
                var val = (ConfigurationManager.AppSettings["fake_facade"] ?? "false").ToLower();
                // Matches the lowered fake_facade value; "true" and "nologin" both mean NoLogin,
                // and a missing key or any unlisted value means Real.
                switch (val)
                {
                    case "questions":
                        return FakeFacadeOptions.Questions;
                    case "auto":
                        return FakeFacadeOptions.AutoLogin;
                    case "nologin":
                    case "true":
                        return FakeFacadeOptions.NoLogin;
                    default:
                        return FakeFacadeOptions.Real;
                }
            }
        }

        public static string UpdateUrl { get { return ConfigurationManager.AppSettings["update_url"] ?? "https://updates.example/update-release/updaterinfo.tru"; } }
        /// <summary>
        /// Missing host names come back as empty strings, while the three certificate settings
        /// below return null when their keys are absent.
        /// </summary>
        public static string RegServerHostName { get { return ConfigurationManager.AppSettings["reg_server_hostname"] ?? ""; } }
        public static string StorageServerHostName { get { return ConfigurationManager.AppSettings["storage_server_hostname"] ?? ""; } }
        public static string ZenlavoRootCA { get { return ConfigurationManager.AppSettings["zenlavo_root_ca"]; } }
        public static string ZenlavoRegCA { get { return ConfigurationManager.AppSettings["zenlavo_reg_ca"]; } }
        public static string ZenlavoSSLCerts { get { return ConfigurationManager.AppSettings["zenlavo_ssl_certs"]; } }

        public enum FakeFacadeOptions
        {
            Real,
            Questions,
            NoLogin,
            AutoLogin,
        }

    }
}
