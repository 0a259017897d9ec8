/*
 * Reports an updater event as a GET request to a fixed metrics endpoint. The query string carries
 * the action, an optional install flag and each configured app's name and version. Failures are
 * logged instead of thrown.
 */
using System;
using log = Config.Log;

namespace Updater
{
    class Analytics
    {
        /// <summary>
        /// When set, install=true is added to each report.
        /// </summary>
        public static bool InstallationMode = false;

        private static readonly String AnalyticsUrl = "http://vendor.example/api/desktop/metric/log.php";

        public static void Log(String action)
        {
            try
            {
                String url = AnalyticsUrl;

                url = url + "?updater=true";

                if (InstallationMode)
                    url = url + "&install=true";

                url = url + AppString();

                url = url + "&action=" + action;

                // A fresh GUID makes each URL distinct, so caches can't answer with a stored
                // response.
                url = url + "&dontCache=" + Guid.NewGuid();

                Util.HttpRequest(url);
            }
            catch (Exception e)
            {
                log.Error("Failed to report analytics: " + action, e);
            }
        }
        /// <summary>
        /// Apps a 1.2 and b 3.0 give "&amp;a=1.2&amp;b=3.0", in dictionary enumeration order.
        /// </summary>
        private static String AppString()
        {
            String appString = "";
            foreach (var pair in Config.ConfigFile.Apps)
            {
                appString += "&" + pair.Value.Name + "=" + pair.Value.Version;
            }
            return appString;
        }
    }
   
}
