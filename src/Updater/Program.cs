/*
 * Runs one update pass. It fetches the update list from the configured URL, and for each listed
 * app newer than its config entry it runs an AppUpdater and blocks until that updater reports
 * SUCCESS or FAIL, so apps update one after another. Each outcome goes to Analytics. Successful
 * apps are then written to the config in one batch, and the shortcuts are rebuilt. Any exception,
 * including one raised by a single malformed entry, ends the whole pass and is logged as "Update
 * failed".
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Xml;
using Config;

namespace Updater
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            try
            {
                // An empty app list marks a first install. This must be set before the first
                // Analytics.Log call, because that call reports it.
                Analytics.InstallationMode = ConfigFile.Apps.Count == 0;

                XmlDocument updates = new XmlDocument();
                updates.LoadXml(Util.HttpRequest(ConfigFile.UpdateCheckUrl));

                List<App> updatedApps = new List<App>();
                foreach (XmlElement app in updates.SelectNodes("//updates/app"))
                {
                    UpdateEntry update = new UpdateEntry(app.GetAttribute("name"), new Version(app.GetAttribute("version")),
                        app.GetAttribute("url"), bool.Parse(app.GetAttribute("merge")));

                    // An app missing from the config compares against App.New's version 0.0, so it
                    // is always installed. An equal version is skipped: fl_same 1.0 against 1.0 is
                    // never downloaded.
                    if (update.UpdateVersion <= update.CurrentAppEntry.Version)
                        continue;

                    AppUpdater updater = new AppUpdater(update);
                    AppUpdater.STATE finalState = AppUpdater.STATE.DIDNT_START;
                    ManualResetEvent finished = new ManualResetEvent(false);
                    // Only a terminal state releases the wait, and it is captured for the log line
                    // below, for example "fl_nw_SUCCESS".
                    updater.OnStateChanged += (sender, e) =>
                    {
                        if (e.State == AppUpdater.STATE.SUCCESS || e.State == AppUpdater.STATE.FAIL)
                        {
                            finalState = e.State;
                            finished.Set();
                        }
                    };
                    updater.StartUpdate();
                    finished.WaitOne();

                    Analytics.Log(update.AppName + "_" + finalState);
                    if (finalState == AppUpdater.STATE.SUCCESS)
                        updatedApps.Add(new App(update.AppName, update.UpdateVersion, update.FinalPath));
                }

                if (updatedApps.Count > 0)
                {
                    ConfigFile.Update(updatedApps.ToArray());
                    TorroLixShortcuts.Update();
                }
            }
            catch (Exception e)
            {
                Log.Error("Update failed", e);
            }
        }
    }
}
